/*
 * Converts a color to and from an "R,G,B" string of three decimal numbers, such as "255,0,0" for
 * red. Input without exactly three comma-separated parts gives Color.Black, while non-numeric or
 * out-of-range parts throw.
 */
using System.Drawing;

namespace Miravik.Controls
{
    public class ColorFunction
    {
        public static Color ParseColorFromString(string colorString)
        {
            string[] parts = colorString.Split(',');
            if (parts.Length == 3)
            {
                int red = int.Parse(parts[0]);
                int green = int.Parse(parts[1]);
                int blue = int.Parse(parts[2]);

                return Color.FromArgb(red, green, blue);
            }
            else
            {
                return Color.Black;

            }
        }

        public static string ColorToRgbString(Color color)
        {
            return $"{color.R},{color.G},{color.B}";
        }
    }
}
