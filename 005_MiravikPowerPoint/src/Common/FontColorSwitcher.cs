/*
 * Recolours text, solid fills and outlines in PowerPoint so slides can move between dark and light
 * backgrounds. Apply resolves the options, parses both target colours, collects shapes for the
 * chosen scope, then walks each shape (recursing into groups and table cells) and runs every
 * colour through MapColor, which keeps saturated accent colours and replaces colours beyond the
 * light or dark luminance threshold. Counts and failures accumulate in one FontColorResult, whose
 * message ShowResult shows as information or, when nothing changed, as a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Miravik.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Miravik.PowerPoint.Common
{
    /// <summary>
    /// 一键修改颜色信息的参数：范围、方式、明暗阈值（亮度 0–255）与目标颜色、要改的部分。
    /// </summary>
    public class FontColorOptions
    {
        /// <summary>selection（选中的形状或文字）、slide（当前幻灯片）、all（全部幻灯片）。</summary>
        public string Scope { get; set; }

        /// <summary>swap（浅色改深色、深色改浅色）、toDark（只把浅色改成深色）、toLight（只把深色改成浅色）。</summary>
        public string Mode { get; set; }

        /// <summary>深色改成的浅色（#RRGGBB）。</summary>
        public string LightTargetColor { get; set; }

        /// <summary>浅色改成的深色（#RRGGBB）。</summary>
        public string DarkTargetColor { get; set; }

        /// <summary>亮度不低于此值的颜色算浅色。</summary>
        public int LightThreshold { get; set; }

        /// <summary>亮度不高于此值的颜色算深色。</summary>
        public int DarkThreshold { get; set; }

        public bool ChangeText { get; set; }

        public bool ChangeFill { get; set; }

        public bool ChangeOutline { get; set; }

        /// <summary>保留强调色：饱和度高的彩色不改。</summary>
        public bool PreserveAccentColors { get; set; }

        /// <summary>
        /// With thresholds 200 and 60, colours of middle luminance (above 60 and below 200) are
        /// never changed; by default only text is recoloured.
        /// </summary>
        public static FontColorOptions Default()
        {
            return new FontColorOptions
            {
                Scope = "selection",
                Mode = "swap",
                LightTargetColor = "#FFFFFF",
                DarkTargetColor = "#000000",
                LightThreshold = 200,
                DarkThreshold = 60,
                ChangeText = true,
                ChangeFill = false,
                ChangeOutline = false,
                PreserveAccentColors = true
            };
        }
    }

    /// <summary>
    /// 一键修改颜色信息的结果。
    /// </summary>
    public class FontColorResult
    {
        /// <summary>检查过的文字字符数。</summary>
        public int ScannedCharacters { get; set; }

        public int ChangedCharacters { get; set; }

        public int ChangedFills { get; set; }

        public int ChangedOutlines { get; set; }

        /// <summary>
        /// Counts each shape and each character whose recolouring threw; changes made before the
        /// exception stay in place.
        /// </summary>
        public int Failures { get; set; }

        /// <summary>
        /// Failures and scanned characters are not included, so a run that only had failures still
        /// reports no change.
        /// </summary>
        public int TotalChanges => ChangedCharacters + ChangedFills + ChangedOutlines;

        public string Message { get; set; }
    }

    /// <summary>
    /// 按明暗阈值切换文字、填充和轮廓的颜色（深色背景与浅色背景之间互换配色）。
    /// </summary>
    public static class FontColorSwitcher
    {
        /// <summary>HSL 饱和度不低于此值且亮度居中的颜色算强调色。</summary>
        private const double AccentSaturation = 0.35;

        public static FontColorResult Apply(FontColorOptions options)
        {
            options = options ?? FontColorOptions.Default();
            var result = new FontColorResult();
            // Both targets are parsed before any shape is touched, so an invalid colour throws
            // without changing anything.
            int lightTarget = ParseOfficeRgb(options.LightTargetColor, "浅色目标颜色");
            int darkTarget = ParseOfficeRgb(options.DarkTargetColor, "深色目标颜色");

            foreach (Shape shape in CollectShapes(options.Scope))
            {
                ProcessShape(shape, options, lightTarget, darkTarget, result);
            }

            result.Message = result.TotalChanges == 0
                ? $"没有需要修改的颜色（检查了 {result.ScannedCharacters} 个字符）"
                : $"已修改 {result.ChangedCharacters} 个字符、{result.ChangedFills} 个填充、{result.ChangedOutlines} 个轮廓的颜色"
                  + (result.Failures > 0 ? $"，{result.Failures} 处失败" : "");
            return result;
        }

        public static void ShowResult(FontColorResult result)
        {
            if (result == null) return;
            if (result.TotalChanges > 0) InfoBox.ShowInfo(result.Message);
            else InfoBox.ShowWarning(result.Message);
        }

        /// <summary>
        /// 返回的颜色值为 Office RGB（红色在低字节）；null 表示不改。
        /// </summary>
        internal static int? MapColor(int officeRgb, FontColorOptions options, int lightTarget, int darkTarget)
        {
            // Office RGB stores red in the low byte and blue in the third byte.
            int r = officeRgb & 0xFF, g = (officeRgb >> 8) & 0xFF, b = (officeRgb >> 16) & 0xFF;
            if (options.PreserveAccentColors && IsAccent(r, g, b)) return null;
            // Weighted luminance on the 0–255 scale; e.g. white gives 255 and, with the default
            // options, maps to the dark target, while (128,128,128) gives 128 and stays.
            double luminance = 0.299 * r + 0.587 * g + 0.114 * b;
            // Any mode other than toLight enables the dark direction and any other than toDark the
            // light one, so an unrecognised mode acts like swap.
            bool toDark = options.Mode != "toLight";
            bool toLight = options.Mode != "toDark";
            // Comparing with the target avoids reporting a change for a colour that already equals
            // it; when the thresholds overlap, the dark direction is tried first.
            if (toDark && luminance >= options.LightThreshold && officeRgb != darkTarget) return darkTarget;
            if (toLight && luminance <= options.DarkThreshold && officeRgb != lightTarget) return lightTarget;
            return null;
        }

        private static bool IsAccent(int r, int g, int b)
        {
            double max = Math.Max(r, Math.Max(g, b)) / 255.0, min = Math.Min(r, Math.Min(g, b)) / 255.0;
            double lightness = (max + min) / 2;
            // Greys (max equal to min) and near-black or near-white colours are never accents,
            // which also keeps the saturation divisor away from zero.
            if (max == min || lightness <= 0.1 || lightness >= 0.9) return false;
            // Example: pure red (255,0,0) has lightness 0.5 and saturation 1, which is at least
            // 0.35, so it is kept when accents are preserved.
            double saturation = (max - min) / (1 - Math.Abs(2 * lightness - 1));
            return saturation >= AccentSaturation;
        }

        private static int ParseOfficeRgb(string hex, string name)
        {
            string value = (hex ?? string.Empty).Trim().TrimStart('#');
            // Exactly six hex digits after an optional '#' are required; e.g. "#FF8000" parses to
            // 0xFF8000 and is reordered to 0x0080FF, with red moved to the low byte.
            if (value.Length != 6 || !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            {
                throw new ArgumentException(name + "格式无效：" + hex);
            }
            // #RRGGBB → Office RGB（红色在低字节）
            return ((rgb >> 16) & 0xFF) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16);
        }

        private static List<Shape> CollectShapes(string scope)
        {
            var app = PptHandler.Instance.pptApp;
            var shapes = new List<Shape>();
            // Scope "all" takes every slide, "slide" the slide shown in the active window, and any
            // other value, null included, the current selection.
            if (scope == "all")
            {
                foreach (Slide slide in app.ActivePresentation.Slides)
                    foreach (Shape shape in slide.Shapes) shapes.Add(shape);
            }
            else if (scope == "slide")
            {
                Slide slide = (Slide)app.ActiveWindow.View.Slide;
                foreach (Shape shape in slide.Shapes) shapes.Add(shape);
            }
            else
            {
                var selection = app.ActiveWindow.Selection;
                // With a text selection the whole containing shapes are processed, so text outside
                // the selected characters is recoloured too; with nothing usable selected the
                // method throws before any change.
                if (selection.Type == PpSelectionType.ppSelectionText)
                {
                    // 文字选区按所在形状处理
                    foreach (Shape shape in selection.ShapeRange) shapes.Add(shape);
                }
                else if (PowerPointSelectionGuard.TryGetShapeRange(selection, out ShapeRange range))
                {
                    for (int i = 1; i <= range.Count; i++) shapes.Add(range[i]);
                }
                else
                {
                    throw new InvalidOperationException("请先选择形状或文字");
                }
            }
            return shapes;
        }

        private static void ProcessShape(Shape shape, FontColorOptions options, int lightTarget, int darkTarget, FontColorResult result)
        {
            try
            {
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    // Only the group's members are processed; the return skips the group's own
                    // fill, line and text.
                    for (int i = 1; i <= shape.GroupItems.Count; i++) ProcessShape(shape.GroupItems[i], options, lightTarget, darkTarget, result);
                    return;
                }
                // Only visible solid fills are mapped; gradient, pattern and picture fills are
                // left alone.
                if (options.ChangeFill && shape.Fill.Visible == MsoTriState.msoTrue && shape.Fill.Type == MsoFillType.msoFillSolid)
                {
                    int? fill = MapColor(shape.Fill.ForeColor.RGB, options, lightTarget, darkTarget);
                    if (fill.HasValue) { shape.Fill.ForeColor.RGB = fill.Value; result.ChangedFills++; }
                }
                if (options.ChangeOutline && shape.Line.Visible == MsoTriState.msoTrue)
                {
                    int? line = MapColor(shape.Line.ForeColor.RGB, options, lightTarget, darkTarget);
                    if (line.HasValue) { shape.Line.ForeColor.RGB = line.Value; result.ChangedOutlines++; }
                }
                if (!options.ChangeText) return;
                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    Table table = shape.Table;
                    // Rows and columns are 1-based; a failure while reaching one cell's text ends
                    // the whole table through the outer catch and counts as one failure.
                    for (int r = 1; r <= table.Rows.Count; r++)
                        for (int c = 1; c <= table.Columns.Count; c++)
                            ProcessText(table.Cell(r, c).Shape.TextFrame.TextRange, options, lightTarget, darkTarget, result);
                }
                else if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
                {
                    ProcessText(shape.TextFrame.TextRange, options, lightTarget, darkTarget, result);
                }
            }
            catch (Exception ex)
            {
                result.Failures++;
                LogHelper.Warn("修改形状颜色失败：" + ex.Message);
            }
        }

        private static void ProcessText(TextRange textRange, FontColorOptions options, int lightTarget, int darkTarget, FontColorResult result)
        {
            string text = textRange.Text;
            if (string.IsNullOrEmpty(text)) return;
            // 按单字符处理：一段文字里可能混有不同颜色
            for (int i = 1; i <= text.Length; i++)
            {
                try
                {
                    // Characters is 1-based; each character has its own try, so one failure is
                    // counted and logged without stopping the rest.
                    TextRange character = textRange.Characters(i, 1);
                    // Counted only after the character range is obtained, so a character whose
                    // range can't be read counts as a failure but not as scanned.
                    result.ScannedCharacters++;
                    int? color = MapColor(character.Font.Color.RGB, options, lightTarget, darkTarget);
                    if (color.HasValue)
                    {
                        character.Font.Color.RGB = color.Value;
                        result.ChangedCharacters++;
                    }
                }
                catch (Exception ex)
                {
                    result.Failures++;
                    LogHelper.Warn("修改字符颜色失败：" + ex.Message);
                }
            }
        }
    }
}
