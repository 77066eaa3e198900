/*
 * Splits a six-digit hex colour string into an int array of red, green and blue.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        /// <summary>
        /// 将十六进制颜色（"#2C3E50" 或 "2C3E50"）拆分为 RGB 分量 {R, G, B}。
        /// </summary>
        private static int[] ConvertHexToRgb(string hexColor)
        {
            string hex = (hexColor ?? string.Empty).Trim().TrimStart('#');
            // Null, three-digit or eight-digit input fails the length check, and so does any
            // non-hex text.
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
            {
                throw new Exception("颜色格式无效：" + hexColor);
            }
            // For "#2C3E50", value is 0x2C3E50, which gives 0x2C=44, 0x3E=62 and 0x50=80.
            return new[] { (value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF };
        }
    }
}
