/*
 * Classifies cell text. IsNumeric checks whether a value parses as a double under the invariant
 * culture, and IsDateTime tests a string against number pairs joined by '-' or '/'. IsDateTimeText
 * and IsDateTimeFormula first strip a leading apostrophe or an ="..." wrapper, then pass the inner
 * text to IsDateTime.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ClipWiseUDF.NewUDFComponent
{
    public class FormatterHelper
    {
        /// <summary>
        /// NumberStyles.Any also accepts signs, thousands separators, currency symbols and
        /// exponents, so "1,000" counts as numeric.
        /// </summary>
        public static bool IsNumeric(object expression) =>
            Double.TryParse(Convert.ToString(expression), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out _);

        public static bool IsDateTime(string str)
        {
            bool ret = false;
            if (str == null) return ret;
            int len = str.Length;
            // Strings shorter than three characters, such as "1/", are rejected before the regex
            // runs.
            if (len < 3) return ret;

            ret = Regex.IsMatch(str,
                @"^(([1-9]|1[0-2])(\-|\/)([1-9]|1[0-2]))|(([1,3,5,7,8]|1[0,2])(\-|\/)(1[3-9]|2[0-9]|[3][0-1]))|(([4,6,9]|11)(\-|\/)(1[3-9]|2[0-9]|[3]0))|(2(\-|\/)(1[3-9]|2[0-8]))|((1[3-9]|2[0-9]|[3][0-1])(\-|\/)([1,3,5,7,8]|1[0,2]))|((1[3-9]|2[0-9]|30)(\-|\/)([4,6,9]|11))|((1[3-9]|2[0-8])(\-|\/)2)|(31(\-|\/)([4,6,9]|11))|((29|3[0-1])(\-|\/)2)|((3[2-9]|[4-9][0-9])(\-|\/)([1-9]|1[0-2]))|((19[0-9][0-9]|[2-9][0-9][0-9][0-9])(\-|\/)([1-9]|1[0-2]))$");

            return ret;
        }

        public static bool IsDateTimeText(string sChar)
        {
            bool ret = false;
            if (sChar == null) return ret;
            int len = sChar.Length;
            // The minimum is three characters for IsDateTime plus one for the apostrophe.
            if (len < 4) return ret;

            if (sChar.Substring(0, 1) == "'")
            {
                ret = IsDateTime(sChar.Substring(1, len - 1));
            }
            return ret;
        }

        public static bool IsDateTimeFormula(string str)
        {
            bool ret = false;
            if (str == null) return ret;
            int len = str.Length;
            if (len < 6) return ret;

            // For example, ="1/2" has length 6, and Substring(2, 3) yields 1/2.
            if (str.Substring(0, 2) == "=\"" && str.Substring(len - 1, 1) == "\"")
            {
                ret = IsDateTime(str.Substring(2, len - 3));
            }
            return ret;
        }
    }
}
