/*
 * Turns a list item's integer position into display text in a chosen NumberEnum style.
 * FormatNumberText picks the style and calls the letter, Chinese, circled or Roman converter. It
 * can drop the surrounding punctuation, and it wraps the result in the prefix and suffix. Every
 * converter returns plain decimal digits for zero and negative input. The Chinese, circled and
 * Roman converters also fall back to digits or a parenthesized form above their range, so every
 * call returns some text.
 */
using System.Text;
using Miravik.Model.Enum;

namespace Miravik.Common
{
    public static class NumberGenerate
    {
        /// <summary>
        /// 格式化编号文本
        /// </summary>
        /// <param name="number">编号数字</param>
        /// <param name="numberStyle">编号样式</param>
        /// <param name="prefix">前缀</param>
        /// <param name="suffix">后缀</param>
        /// <param name="removeSymbols">是否移除符号（使用列表格式时）</param>
        /// <returns>格式化后的编号文本</returns>
        public static string FormatNumberText(int number, NumberEnum numberStyle, string prefix = "", string suffix = "", bool removeSymbols = false)
        {
            string numberText = "";
            
            // With removeSymbols set, each case yields only the bare value: digits for the Arabic
            // and circled styles, and the numeral, letters or Roman form otherwise. For example, 3
            // in Num1 gives "(3)" normally and "3" with removeSymbols.
            switch (numberStyle)
            {
                case NumberEnum.Num: // 阿拉伯数字 1.
                    numberText = removeSymbols ? number.ToString() : $"{number}.";
                    break;
                    
                case NumberEnum.Num1: // 阿拉伯数字加括号 (1)
                    numberText = removeSymbols ? number.ToString() : $"({number})";
                    break;
                    
                case NumberEnum.Num2: // 阿拉伯数字加右括号 1)
                    numberText = removeSymbols ? number.ToString() : $"{number})";
                    break;
                    
                // Above 50, ToCircleNumber itself returns "(n)", so 51 looks the same as the Num1
                // style.
                case NumberEnum.Num9: // ①②③④⑤
                    numberText = removeSymbols ? number.ToString() : ToCircleNumber(number);
                    break;
                    
                // Both Chinese styles pass false, so they render simplified numerals; 12 becomes
                // "十二、" here.
                case NumberEnum.Chinese: // 简体一二三四五
                    numberText = removeSymbols ? ToChineseNumber(number, false) : ToChineseNumber(number, false) + "、";
                    break;
                    
                // The parentheses are the full-width forms, giving "（十二）" for 12.
                case NumberEnum.Chinese1: // （一）（二）（三）（四）（五）
                    numberText = removeSymbols ? ToChineseNumber(number, false) : $"（{ToChineseNumber(number, false)}）";
                    break;
                    
                // Letters continue past Z in spreadsheet-column style, so 27 gives "AA.".
                case NumberEnum.En: // A B C D（大写）
                    numberText = removeSymbols ? ToLetterNumber(number, true) : ToLetterNumber(number, true) + ".";
                    break;
                    
                case NumberEnum.En1: // a b c d（小写）
                    numberText = removeSymbols ? ToLetterNumber(number, false) : ToLetterNumber(number, false) + ".";
                    break;
                    
                // ToRomanNumber returns plain digits above 3999, so 4000 gives "4000.".
                case NumberEnum.En3: // I II III IV（大写罗马数字）
                    numberText = removeSymbols ? ToRomanNumber(number, true) : ToRomanNumber(number, true) + ".";
                    break;
                    
                case NumberEnum.En4: // i ii iii（小写罗马数字）
                    numberText = removeSymbols ? ToRomanNumber(number, false) : ToRomanNumber(number, false) + ".";
                    break;
                    
                // The number itself is not converted; only the ideographic comma is appended, as
                // in "4、".
                case NumberEnum.Chinese2: // 1、2、3、4、
                    numberText = removeSymbols ? number.ToString() : $"{number}、";
                    break;
                    
                case NumberEnum.En2: // a) b) c) d)
                    numberText = removeSymbols ? ToLetterNumber(number, false) : ToLetterNumber(number, false) + ")";
                    break;
                    
                // Any other NumberEnum value formats exactly like Num.
                default:
                    numberText = removeSymbols ? number.ToString() : $"{number}.";
                    break;
            }
            
            // In C#, a null prefix or suffix concatenates as nothing, so only the numbered text
            // remains.
            return prefix + numberText + suffix;
        }
        
        /// <summary>
        /// 将数字转换为字母（支持无限字母，Excel列风格）
        /// </summary>
        /// <param name="number">数字</param>
        /// <param name="uppercase">是否大写</param>
        /// <returns>字母表示</returns>
        public static string ToLetterNumber(int number, bool uppercase = true)
        {
            // Zero and negatives have no letter form and come back as digits, e.g. -3 gives "-3".
            if (number <= 0)
                return number.ToString();
                
            string result = "";
            // Bijective base 26: the body takes one letter per pass and the update divides by 26.
            // Trace for 28: n=27, remainder 1, "B"; then n=1, which becomes 0, remainder 0, "A";
            // so the result is "AB".
            for (int n = number; n > 0; n = n / 26)
            {
                // Subtracting one first maps 1..26 onto 0..25, so multiples of 26 end in Z instead
                // of carrying. For 26: n=25, remainder 25, "Z", then 25/26=0 ends the loop.
                n -= 1;
                int remainder = n % 26;
                // 65 and 97 are the code points of 'A' and 'a'. Each letter is prepended because
                // the remainders come out least significant first.
                result = ((char)((uppercase ? 65 : 97) + remainder)).ToString() + result;
            }
            return result;
        }
        
        /// <summary>
        /// 转换为中文数字
        /// </summary>
        /// <param name="number">数字</param>
        /// <param name="traditional">是否繁体</param>
        /// <returns>中文数字</returns>
        public static string ToChineseNumber(int number, bool traditional = false)
        {
            // Zero and negatives return as digits here, so the converters below receive only
            // positive values from this path.
            if (number <= 0)
                return number.ToString();
                
            if (traditional)
            {
                return ConvertToTraditionalChinese(number);
            }
            else
            {
                return ConvertToSimplifiedChinese(number);
            }
        }
        
        /// <summary>
        /// 转换为简体中文数字（支持9999以内的数字）
        /// </summary>
        /// <param name="number">数字</param>
        /// <returns>简体中文数字</returns>
        private static string ConvertToSimplifiedChinese(int number)
        {
            if (number == 0)
                return "零";
                
            if (number < 0)
                return "负" + ConvertToSimplifiedChinese(-number);
                
            // Each array index equals its digit value; slot 0 is a placeholder so the indices line
            // up.
            string[] digits = { "", "一", "二", "三", "四", "五", "六", "七", "八", "九" };
            
            if (number < 10)
                return digits[number];
                
            // 10 to 19 omit a leading one, so 15 gives "十五" rather than "一十五".
            if (number < 20)
            {
                if (number == 10)
                    return "十";
                return "十" + digits[number % 10];
            }
            
            if (number < 100)
            {
                // Two-digit numbers: 40 gives "四十" and 47 gives "四十七".
                return digits[number / 10] + "十" + (number % 10 == 0 ? "" : digits[number % 10]);
            }
            
            if (number < 1000)
            {
                // A remainder below 10 needs a zero marker for the empty tens place, so 105 gives
                // "一百零五". Larger remainders recurse, so 234 becomes "二百" followed by "三十四".
                return digits[number / 100] + "百" + 
                       (number % 100 == 0 ? "" : 
                        (number % 100 < 10 ? "零" + digits[number % 10] : ConvertToSimplifiedChinese(number % 100)));
            }
            
            if (number < 10000)
            {
                // A remainder below 100 gets one zero marker before the recursive tail: 1005 gives
                // "一千零五" and 1050 gives "一千零五十". 1234 recurses on 234.
                return digits[number / 1000] + "千" + 
                       (number % 1000 == 0 ? "" : 
                        (number % 1000 < 100 ? "零" + ConvertToSimplifiedChinese(number % 1000) : ConvertToSimplifiedChinese(number % 1000)));
            }
            
            // 大于等于10000的情况，返回原始数字字符串
            return number.ToString();
        }
        
        /// <summary>
        /// 转换为繁体中文数字（支持9999以内的数字）
        /// </summary>
        /// <param name="number">数字</param>
        /// <returns>繁体中文数字</returns>
        private static string ConvertToTraditionalChinese(int number)
        {
            if (number == 0)
                return "零";
                
            if (number < 0)
                return "負" + ConvertToTraditionalChinese(-number);
                
            // The formal characters replace the simplified ones, and the branches below mirror
            // ConvertToSimplifiedChinese step for step, so a change to one should be matched in
            // the other.
            string[] digits = { "", "壹", "貳", "參", "肆", "伍", "陸", "柒", "捌", "玖" };
            
            if (number < 10)
                return digits[number];
                
            if (number < 20)
            {
                if (number == 10)
                    return "拾";
                return "拾" + digits[number % 10];
            }
            
            if (number < 100)
            {
                return digits[number / 10] + "拾" + (number % 10 == 0 ? "" : digits[number % 10]);
            }
            
            if (number < 1000)
            {
                return digits[number / 100] + "佰" + 
                       (number % 100 == 0 ? "" : 
                        (number % 100 < 10 ? "零" + digits[number % 10] : ConvertToTraditionalChinese(number % 100)));
            }
            
            if (number < 10000)
            {
                return digits[number / 1000] + "仟" + 
                       (number % 1000 == 0 ? "" : 
                        (number % 1000 < 100 ? "零" + ConvertToTraditionalChinese(number % 1000) : ConvertToTraditionalChinese(number % 1000)));
            }
            
            // 大于等于10000的情况，返回原始数字字符串
            return number.ToString();
        }
        
        /// <summary>
        /// 将数字转换为带圈数字
        /// </summary>
        /// <param name="number">数字</param>
        /// <returns>带圈数字</returns>
        public static string ToCircleNumber(int number)
        {
            if (number <= 0)
                return number.ToString();
                
            // 使用Unicode带圈数字（1-20）
            if (number >= 1 && number <= 20)
            {
                // Circled 1 to 20 sit on consecutive code points from U+2460, so 5 maps to U+2464.
                return char.ConvertFromUtf32(0x2460 + number - 1);
            }
            
            // 使用Unicode带圈数字（21-35）
            if (number >= 21 && number <= 35)
            {
                // 21 to 35 continue in another block starting at U+3251, so 35 maps to U+325F.
                return char.ConvertFromUtf32(0x3251 + number - 21);
            }
            
            // 使用Unicode带圈数字（36-50）
            if (number >= 36 && number <= 50)
            {
                // 36 to 50 start at U+32B1, so 50 maps to U+32BF.
                return char.ConvertFromUtf32(0x32B1 + number - 36);
            }
            
            // 如果超出范围，使用带括号的数字
            return $"({number})";
        }
        
        /// <summary>
        /// 将数字转换为罗马数字
        /// </summary>
        /// <param name="number">数字</param>
        /// <param name="uppercase">是否大写</param>
        /// <returns>罗马数字</returns>
        public static string ToRomanNumber(int number, bool uppercase = true)
        {
            if (number <= 0)
                return number.ToString();
            
            // 罗马数字最大到3999，超过则返回阿拉伯数字
            if (number > 3999)
                return number.ToString();
                
            // Only values from 1 to 3999 reach the converter.
            return ConvertToRoman(number, uppercase);
        }
        
        /// <summary>
        /// 转换为罗马数字
        /// </summary>
        /// <param name="number">数字</param>
        /// <param name="uppercase">是否大写</param>
        /// <returns>罗马数字</returns>
        private static string ConvertToRoman(int number, bool uppercase)
        {
            // 罗马数字映射表
            string[] romanNumerals;
            // Both tables run in descending value order and include the subtractive pairs such as
            // CM and IV. Symbols and values must stay aligned index by index.
            int[] values;
            
            if (uppercase)
            {
                romanNumerals = new string[] { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
                values = new int[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            }
            else
            {
                romanNumerals = new string[] { "m", "cm", "d", "cd", "c", "xc", "l", "xl", "x", "ix", "v", "iv", "i" };
                values = new int[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            }
            
            StringBuilder result = new StringBuilder();
            
            // Greedy subtraction takes the largest value that still fits. 1994 gives M (994 left),
            // CM (94), XC (4), IV, so the result is "MCMXCIV".
            for (int i = 0; i < values.Length; i++)
            {
                while (number >= values[i])
                {
                    result.Append(romanNumerals[i]);
                    number -= values[i];
                }
            }
            
            return result.ToString();
        }
    }
}
