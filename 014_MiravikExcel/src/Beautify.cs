/*
 * Converts between Excel column letters and 1-based column numbers, parses RGB text into a Color,
 * and tests a string against a regular expression; each static method stands on its own.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel
{
    public class Beautify
    {

        public static Color StringToColor(string rgb)
        {
            Color color;
            if (ColorFunction.TryParseRgb(rgb, out color))
            {
                return color;
            }
            // Input that ColorFunction.TryParseRgb rejects falls back to black instead of
            // throwing.
            return Color.Black;
        }
        //列Name-Index
        public static int ToIndex(string columnName)
        {
            if (string.IsNullOrWhiteSpace(columnName) || !Regex.IsMatch(columnName.Trim().ToUpper(), "^[A-Z]+$"))
            {
                throw new Exception("invalid parameter");
            }
            int index = 0;
            char[] chars = columnName.Trim().ToUpper().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Reads the letters as bijective base 26 with A=1, so "AB" gives 1*26 + 2 = 28;
                // the input is trimmed and upper-cased first.
                index += ((int)chars[i] - 65 + 1) * (int)Math.Pow(26, chars.Length - i - 1);
            }
            return index;
        }

        //把列数变换为excel中的列号
        public static string IntToString(int number)
        {
            int intA = number;
            string str = string.Empty;
            while (intA > 0)
            {
                // Inverse of ToIndex: 28 gives remainder 1 ('B'), then 1 gives 0 ('A'), so "AB";
                // zero or negative input returns an empty string.
                int intShang = (intA - 1) % 26;
                str = Convert.ToChar(65 + intShang).ToString() + str;
                intA = (intA - intShang) / 26;
            }
            return str;
        }

        public static bool BoolString(string boolString, string regularExpression)
        {
            return Regex.IsMatch(boolString, regularExpression);
        }

    }
}
