/*
 * Converts colors to and from "R,G,B" text. ParseColorFromString relies on TryParseRgb, which
 * splits on commas, needs exactly three parts and checks each with TryParseColorPart; any failure
 * gives black. ColorToRgbString writes the same format, so its output parses back.
 */
using System;

namespace Miravik.Excel
{
    public class ColorFunction
    {
        /// <summary>
        /// 从字符串解析颜色（支持 RGB 格式，如 "255,0,0"）
        /// </summary>
        public static System.Drawing.Color ParseColorFromString(string colorString)
        {
            if (TryParseRgb(colorString, out var rgbColor))
            {
                return rgbColor;
            }
            // A bad string and "0,0,0" both end up black here; call TryParseRgb to tell them
            // apart.
            return System.Drawing.Color.Black;
        }

        /// <summary>
        /// 尝试将 "R,G,B" 字符串解析为颜色
        /// </summary>
        public static bool TryParseRgb(string colorString, out System.Drawing.Color color)
        {
            color = System.Drawing.Color.Black;

            if (string.IsNullOrWhiteSpace(colorString))
            {
                return false;
            }

            var parts = colorString.Split(',');
            // Both "1,2" and "10,20,30,40" fail here, so an alpha part is not accepted.
            if (parts.Length != 3)
            {
                return false;
            }

            // Evaluation stops at the first part that fails to parse.
            if (!TryParseColorPart(parts[0], out var r) ||
                !TryParseColorPart(parts[1], out var g) ||
                !TryParseColorPart(parts[2], out var b))
            {
                return false;
            }

            color = System.Drawing.Color.FromArgb(r, g, b);
            return true;
        }

        /// <summary>
        /// 解析单个颜色分量
        /// </summary>
        private static bool TryParseColorPart(string value, out int result)
        {
            result = 0;

            if (!int.TryParse((value ?? string.Empty).Trim(), out var intValue))
            {
                return false;
            }

            // "256" parses as an integer but is rejected here, so FromArgb only receives values
            // from 0 to 255.
            if (intValue < 0 || intValue > 255)
            {
                return false;
            }

            result = intValue;
            return true;
        }

        /// <summary>
        /// 将颜色转换为字符串（RGB 格式）
        /// </summary>
        public static string ColorToRgbString(System.Drawing.Color color)
        {
            // Alpha is dropped, so a semi-transparent color comes back opaque after parsing.
            return $"{color.R},{color.G},{color.B}";
        }

    }
}
