/*
 * Converts colours between the forms used for spreadsheet output: hex strings, "r,g,b" text,
 * System.Drawing.Color, named or Chinese colour names, and packed integers. The integer forms put
 * red in the low byte, green in the middle byte and blue in the high byte. The HSL pair uses the
 * same packing, with hue, saturation and lightness each scaled to 0–255. ParseColor maps Chinese
 * names through a case-insensitive table and returns dark grey on any error. The hex and "r,g,b"
 * parsers, by contrast, throw on malformed input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Miravik.Common
{
    public class ColorHelper
    {
        /// <summary>
        /// 常见中文颜色名称 → 十六进制
        /// </summary>
        private static readonly Dictionary<string, string> _cnColorMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"红", "#FF0000"}, {"红色", "#FF0000"},
            {"绿", "#00FF00"}, {"绿色", "#00FF00"},
            {"蓝", "#0000FF"}, {"蓝色", "#0000FF"},
            {"黄", "#FFFF00"}, {"黄色", "#FFFF00"},
            {"黑", "#000000"}, {"黑色", "#000000"},
            {"白", "#FFFFFF"}, {"白色", "#FFFFFF"},
            {"灰", "#808080"}, {"灰色", "#808080"},
            {"橙", "#FFA500"}, {"橙色", "#FFA500"},
            {"紫", "#800080"}, {"紫色", "#800080"}
        };
        /// <summary>
        /// 获取Excel 颜色值
        /// </summary>
        /// <param name="red"></param>
        /// <param name="green"></param>
        /// <param name="blue"></param>
        /// <returns></returns>
        public static int GetExcelColorFromRGB(int red, int green, int blue)
        {
            // 在 Excel 中，颜色值的位运算方式是不同的 
            // 具体的位运算方式依赖于你的目标平台和语言 - blue << 16 | green << 8 | red
            return (blue << 16) | (green << 8) | red;
        }
        /// <summary>
        /// 返回RGB颜色值的字符串形式
        /// </summary>
        /// <param name="red"></param>
        /// <param name="green"></param>
        /// <param name="blue"></param>
        /// <returns></returns>
        public static string GetExcelColorFromRGBStr(int red, int green, int blue)
        {
            // Returns the packed value as decimal text: (255,0,0) gives "255" and (0,0,255) gives
            // "16711680". Components are not range-checked, so a value above 255 spills into the
            // next byte.
            return GetExcelColorFromRGB(red,green,blue).ToString();
        }
        /// <summary>
        /// 获取Excel 颜色值
        /// </summary>
        /// <param name="hexColor"></param>
        /// <returns></returns>
        public static int GetExcelColorFromRGB(string hexColor)
        {
            // 删除可能存在的 '#' 符号
            if (hexColor.StartsWith("#"))
            {
                // Only one leading '#' is removed; the rest must hold at least six hex digits or
                // Substring throws, and any characters after the sixth are ignored.
                hexColor = hexColor.Substring(1);
            }
            // 将 "F0F0F0" 转换为 RGB 格式
            int red = int.Parse(hexColor.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            // "#F0F0F0" gives 240 for each channel, which packs to 15790320.
            int green = int.Parse(hexColor.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            int blue = int.Parse(hexColor.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);

            // 在 Excel 中，颜色值的位运算方式是不同的 
            // 具体的位运算方式依赖于你的目标平台和语言 - blue << 16 | green << 8 | red
            return (blue << 16) | (green << 8) | red;
        }
        /// <summary>
        /// 返回RGB颜色值的字符串形式
        /// </summary>
        /// <param name="hexColor"></param>
        /// <returns></returns>
        public static string GetExcelColorFromRGBStr(string hexColor)
        {
            // Nothing is caught, so a null or short hex string throws here as it does in the
            // integer overload.
            return GetExcelColorFromRGB(hexColor).ToString();
        }

        /// <summary>
        /// 解析（格式：红,绿,蓝）
        /// </summary>
        /// <param name="colorString">为"红,绿,蓝"格式如：百搭墙面：MenColor：253,224,146</param>
        /// <returns>返回设置的颜色</returns>
        public static Color ParseColorFromString(string colorString)
        {
            // 解析从Excel中读取的颜色字符串
            string[] colorComponents = colorString.Split(',');
            // Exactly three comma-separated parts are required; two or four parts return Black
            // instead of throwing.
            if (colorComponents.Length == 3)
            {
                // int.Parse throws on a non-numeric part, and Color.FromArgb throws for a value
                // outside 0–255; only a wrong part count is handled without an exception.
                int r = int.Parse(colorComponents[0]);
                int g = int.Parse(colorComponents[1]);
                int b = int.Parse(colorComponents[2]);

                return Color.FromArgb(r, g, b);
            }
            else
            {
                // 解析失败，返回默认颜色（或者根据需求处理）
                return Color.Black;
            }
        }
        /// <summary>
        /// 通过color解析成‘红,绿,蓝’形式
        /// </summary>
        /// <returns>返回解析的字符串</returns>
        public static string ColorToRgbString(Color color)
        {
            // Produces the format that ParseColorFromString reads back; the alpha channel is
            // dropped.
            return $"{color.R},{color.G},{color.B}";
        }

        /// <summary>
        /// 解析颜色字符串为 System.Drawing.Color
        /// 支持格式：#AARRGGBB, #RRGGBB, 颜色名称（如red, blue）, 中文颜色名称（如红色）
        /// </summary>
        public static Color ParseColor(string color)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(color))
                {
                    // 默认深灰色（适合Excel的非背景用途）
                    return ColorTranslator.FromHtml("#333333");
                }

                // 去掉前后空格
                color = color.Trim();

                // 0.先查中文颜色名
                if (_cnColorMap.TryGetValue(color, out string mapped))
                {
                    // Keys match regardless of case and map to #RRGGBB, which the hex branch below
                    // then parses.
                    color = mapped; // 转换成标准颜色名或HEX再继续解析
                }

                // 1.识别带透明通道的ARGB格式：#AARRGGBB
                if (color.StartsWith("#"))
                {
                    // A nine-character string is read as #AARRGGBB: characters 3 to 8 are kept, so
                    // "#80FF0000" becomes "#FF0000" and the alpha is discarded.
                    if (color.Length == 9)
                    {
                        // 忽略透明度，只取RGB
                        var color_value = "#" + color.Substring(3, 6);
                        return ColorTranslator.FromHtml(color_value);
                    }
                    else
                    {
                        // Other '#' forms, such as #RRGGBB, are left to ColorTranslator.FromHtml.
                        return ColorTranslator.FromHtml(color);
                    }
                }

                //2 通过颜色名称获取颜色
                return ColorTranslator.FromHtml(color);
            }
            catch
            {
                // Any parse failure, including an unknown colour name, returns the same dark grey
                // as blank input.
                return ColorTranslator.FromHtml("#333333");
            }
        }

        /// <summary>
        /// 将颜色从RGB转为HSL
        /// </summary>
        /// <param name="r"></param>
        /// <param name="g"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static int Rgb2Hsl(int r, int g, int b)
        {
            var hh = 0;
            var ss = 0;
            var ll = 0;
            // Channels are scaled to 0–1 before the HSL formulas, and the results are scaled back
            // by 255 and truncated by the int casts.
            var rh = r / 255f;
            var gh = g / 255f;
            var bh = b / 255f;
            var max = System.Math.Max(rh, System.Math.Max(gh, bh));
            var min = System.Math.Min(rh, System.Math.Min(gh, bh));
            var diff = max - min;
            var l = (max + min) / 2;
            // Grey input has max equal to min, so hue and saturation stay 0 and only lightness is
            // set.
            if (diff != 0)
            {
                ss = (int)((l < 0.5 ? diff / (max + min) : diff / (2 - max - min)) * 255);
                if (max == rh)
                {
                    // The hue formula depends on which channel is largest; adding 6 when green is
                    // below blue keeps a red-sector hue from going negative.
                    hh = (int)(((gh - bh) / diff + (gh < bh ? 6 : 0)) / 6 * 255);
                }
                else if (max == gh)
                {
                    hh = (int)(((bh - rh) / diff + 2) / 6 * 255);
                }
                else
                {
                    hh = (int)(((rh - gh) / diff + 4) / 6 * 255);
                }
            }
            ll = (int)(l * 255);
            // Packs hue in the low byte, saturation next and lightness highest. Pure red (255,0,0)
            // gives l = 0.5, s = 255, h = 0, and lightness 127 after truncation, so the result is
            // 255*256 + 127*65536 = 8388352.
            return hh + ss * 256 + ll * 256 * 256;
        }

        // <Summary>
        // HSL转RGB
        // </Summary>
        public static int Hsl2Rgb(int h, int s, int l)
        {
            var rr = 0f;
            var gg = 0f;
            var bb = 0f;
            var hh = h / 255f;
            var ss = s / 255f;
            var ll = l / 255f;

            // Zero saturation means grey, so the lightness value is copied into all three bytes.
            if (ss == 0)
            {
                var val = (int)(ll * 255);
                return val + val * 256 + val * 256 * 256;
            }

            // q is the upper and p the lower channel bound; the red and blue channels sample the
            // hue shifted by one third in each direction, and green samples it unshifted.
            var q = ll < 0.5 ? ll * (1 + ss) : ll + ss - ll * ss;
            var p = 2 * ll - q;
            rr = Hue2Rgb(p, q, hh + 0.33333333f);
            gg = Hue2Rgb(p, q, hh);
            bb = Hue2Rgb(p, q, hh - 0.33333333f);
            // Red goes in the low byte and blue in the high byte, the same order that
            // GetExcelColorFromRGB produces.
            return (int)(rr * 255) + (int)(gg * 255) * 256 + (int)(bb * 255) * 256 * 256;
        }

        // <Summary>
        // 根据色相计算单个RGB分量
        // </Summary>
        public static float Hue2Rgb(float p, float q, float t)
        {
            // t is wrapped into 0–1 by at most one step, which covers the ±1/3 offsets that
            // Hsl2Rgb passes in.
            if (t < 0)
            {
                t += 1;
            }
            if (t > 1)
            {
                t -= 1;
            }
            // Piecewise hue curve: the value rises from p to q below 1/6, stays at q up to 1/2,
            // falls back to p by 2/3, and is p after that.
            if (t < 0.16666667f)
            {
                return p + (q - p) * 6 * t;
            }
            if (t < 0.5f)
            {
                return q;
            }
            return t < 0.6666667f ? p + (q - p) * (0.6666667f - t) * 6 : p;
        }
    }
}
