/*
 * Parses Chinese numerals into a long by scanning characters left to right: digit characters set a
 * pending digit, and unit characters fold it into running totals at three levels (below ten
 * thousand, the 万 level, and 亿/兆 and above). DigitValue maps both the everyday and the financial
 * digit forms to 0–9 and returns -1 for anything else, and a character that is neither a digit nor
 * a known unit makes the parse throw.
 */
using System;

namespace Miravik.Common
{
    public static partial class RMBHelper
    {
        /// <summary>
        /// 中文数字（小写一二三…十百千万亿兆，或大写壹贰叁…拾佰仟，含零/〇/两）转为整数，
        /// 如 “三千零五” → 3005，“壹万贰仟” → 12000，“十五” → 15。无法识别的字符抛出 FormatException。
        /// </summary>
        public static long ConvertChineseNumberToLong(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new FormatException("中文数字为空。");
            }

            long total = 0;      // 已结束的“亿/兆”级以上部分
            long section = 0;    // 当前万以内与“万”级部分
            long group = 0;      // 当前千以内部分
            long digit = 0;      // 最近读到的一位数
            bool hasDigit = false;

            foreach (char c in text.Trim())
            {
                int d = DigitValue(c);
                if (d >= 0)
                {
                    digit = d;
                    hasDigit = true;
                    continue;
                }

                switch (c)
                {
                    case '十':
                    case '拾':
                        // A 十 with no digit before it counts as one ten, so "十五" gives 10 here and
                        // then 5, for 15.
                        group += (hasDigit ? digit : 1) * 10;
                        break;
                    case '百':
                    case '佰':
                        group += digit * 100;
                        break;
                    case '千':
                    case '仟':
                        group += digit * 1000;
                        break;
                    case '万':
                        // Everything read so far below this level is scaled by ten thousand; e.g.
                        // "壹万贰仟" gives section 10000 here, then group 2000, for 12000.
                        section = (section + group + digit) * 10000;
                        group = 0;
                        break;
                    case '亿':
                        total = (total + section + group + digit) * 100000000L;
                        section = 0;
                        group = 0;
                        break;
                    case '兆':
                        total = (total + section + group + digit) * 1000000000000L;
                        section = 0;
                        group = 0;
                        break;
                    default:
                        throw new FormatException("无法识别的中文数字：" + c);
                }

                // The unit consumes the digit, so a zero such as the one in "三千零五" only holds its
                // place: 3000, then 0, then 5, for 3005.
                digit = 0;
                hasDigit = false;
            }

            // A trailing digit with no unit after it is added as ones.
            return total + section + group + digit;
        }

        private static int DigitValue(char c)
        {
            switch (c)
            {
                case '零':
                case '〇':
                    return 0;
                case '一':
                case '壹':
                    return 1;
                case '二':
                case '两':
                case '贰':
                    return 2;
                case '三':
                case '叁':
                    return 3;
                case '四':
                case '肆':
                    return 4;
                case '五':
                case '伍':
                    return 5;
                case '六':
                case '陆':
                    return 6;
                case '七':
                case '柒':
                    return 7;
                case '八':
                case '捌':
                    return 8;
                case '九':
                case '玖':
                    return 9;
                default:
                    return -1;
            }
        }
    }
}
