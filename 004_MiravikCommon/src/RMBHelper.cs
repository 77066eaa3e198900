/*
 * Spells a decimal string as Chinese financial numerals or as English words. Split parses the text
 * once and returns the sign and the integer and fraction digit strings; the integer part is then
 * spelled by place value (four-digit sections in Chinese, three-digit groups in English), and the
 * fraction is read digit by digit after 点 or Point.
 */
using System;
using System.Globalization;
using System.Text;

namespace Miravik.Common
{
    /// <summary>数值转中文大写 / 英文（不带单位），如 123.45 → 壹佰贰拾叁点肆伍 / One Hundred Twenty-Three Point Four Five。</summary>
    public static partial class RMBHelper
    {
        private const string CnDigits = "零壹贰叁肆伍陆柒捌玖";
        private static readonly string[] CnUnits = { "", "拾", "佰", "仟" };
        private static readonly string[] CnSections = { "", "万", "亿", "万亿", "亿亿" };
        private static readonly string[] EnOnes = { "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
            "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
        private static readonly string[] EnTens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
        private static readonly string[] EnScales = { "", " Thousand", " Million", " Billion", " Trillion", " Quadrillion", " Quintillion" };

        public static string GetCnString(string number)
        {
            Split(number, out bool negative, out string integer, out string fraction);
            var sb = new StringBuilder(negative ? "负" : "");
            bool zeroPending = false;
            for (int i = 0; i < integer.Length; i++)
            {
                int pos = integer.Length - 1 - i, d = integer[i] - '0';
                if (d == 0) zeroPending = true;
                else
                {
                    // A run of zeros collapses into a single 零 written only before the next
                    // non-zero digit, so trailing zeros add nothing; e.g. 100010 gives 壹拾万零壹拾.
                    if (zeroPending && sb.Length > (negative ? 1 : 0)) sb.Append('零');
                    zeroPending = false;
                    sb.Append(CnDigits[d]).Append(CnUnits[pos % 4]);
                }
                // A section name (万, 亿, …) is added at each four-digit boundary only when the up
                // to four digits ending here are not all zero, so 100000000 gives 壹亿 with no 万.
                if (pos % 4 == 0 && pos > 0 && integer.Substring(Math.Max(0, i - 3), Math.Min(4, i + 1)).Trim('0').Length > 0)
                    sb.Append(CnSections[pos / 4]);
            }
            // An integer part of exactly 0 writes nothing in the loop, so it is written here as 零.
            if (integer == "0") sb.Append('零');
            if (fraction.Length > 0)
            {
                sb.Append('点');
                foreach (char c in fraction) sb.Append(CnDigits[c - '0']);
            }
            return sb.ToString();
        }

        public static string GetEnString(string number)
        {
            Split(number, out bool negative, out string integer, out string fraction);
            string words = "";
            for (int scale = 0; integer.Length > 0; scale++)
            {
                int take = Math.Min(3, integer.Length);
                int group = int.Parse(integer.Substring(integer.Length - take));
                integer = integer.Substring(0, integer.Length - take);
                // Groups are taken from the right, and each non-zero one is put in front with its
                // scale; e.g. 1002000 skips 000, adds Two Thousand, then gives One Million Two
                // Thousand.
                if (group > 0) words = EnGroup(group) + EnScales[scale] + (words.Length > 0 ? " " + words : "");
            }
            if (words.Length == 0) words = EnOnes[0];
            if (negative) words = "Minus " + words;
            if (fraction.Length > 0)
            {
                words += " Point";
                foreach (char c in fraction) words += " " + EnOnes[c - '0'];
            }
            return words;
        }

        private static string EnGroup(int n)
        {
            string s = n >= 100 ? EnOnes[n / 100] + " Hundred" : "";
            n %= 100;
            if (n == 0) return s;
            // Values below twenty use the single-word table; otherwise tens and units are joined
            // with a hyphen, so 342 gives Three Hundred Forty-Two.
            string rest = n < 20 ? EnOnes[n] : EnTens[n / 10] + (n % 10 > 0 ? "-" + EnOnes[n % 10] : "");
            return s.Length > 0 ? s + " " + rest : rest;
        }

        private static void Split(string number, out bool negative, out string integer, out string fraction)
        {
            decimal value = decimal.Parse(number.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture);
            negative = value < 0;
            // The format drops trailing fractional zeros, so "-1,200.50" parsed with
            // NumberStyles.Any yields negative, "1200" and "5".
            string text = Math.Abs(value).ToString("0.############################", CultureInfo.InvariantCulture);
            int dot = text.IndexOf('.');
            integer = dot < 0 ? text : text.Substring(0, dot);
            fraction = dot < 0 ? "" : text.Substring(dot + 1);
        }
    }
}
