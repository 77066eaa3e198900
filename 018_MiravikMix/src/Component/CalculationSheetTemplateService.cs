/*
 * Reads calculation-sheet colors and column definitions from the INI file named by
 * IniFunction.FileName, and checks them before use. LoadConfiguration reads each color with a
 * built-in default and normalises it to #RRGGBB. It then reads consecutive Column keys and parses
 * each comma-separated entry, falling back to a built-in eight-column layout when none are set.
 * GetSelectedTemplate copies the columns into a new template. ValidateConfiguration and
 * ValidateTemplate are separate checks that throw InvalidOperationException, so bad colors or
 * columns are reported only when those are called.
 */
using Miravik.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Miravik.Mix.Component
{
    /// <summary>
    /// 读取与检查计算表格的设置（设置文件 IniFunction.FileName）：
    ///   [CalculationSheetStyle] FontColor / BackgroundColor / CommentColor / CodeColor = "R,G,B"（或 #RRGGBB）；
    ///   [CalculationSheet] Column1…ColumnN = "表头,宽度,对齐,类型,说明"，类型为 计算式 / 结果 / 代号 或空。
    /// 未设置的项用插件首次启动时写入的默认值。
    /// </summary>
    public static class CalculationSheetTemplateService
    {
        private const string StyleSection = "CalculationSheetStyle";
        private const string ColumnSection = "CalculationSheet";
        /// <summary>
        /// Caps the keys read at Column1 through Column99.
        /// </summary>
        private const int MaxColumns = 99;
        /// <summary>
        /// Anchored match: '#' followed by exactly six hex digits, so shorthand like "#FFF" or an
        /// alpha channel is rejected.
        /// </summary>
        private static readonly Regex HtmlColorPattern = new Regex("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Used only when no Column1 is set. Its fifth, sixth and seventh entries carry the
        /// formula, result and code types, and every width lies in 1 to 255, so this layout passes
        /// ValidateTemplate.
        /// </summary>
        private static readonly string[] DefaultColumns =
        {
            "序号,6,居中,,",
            "工程名称,15,居中,,",
            "特征描述,15,居中,,",
            "单位,10,居中,,",
            "计算公式,30,左,计算式,",
            "计算结果,10,右,结果,计算结果的描述",
            "代号,8,居中,代号,",
            "备注,10,左,,"
        };

        public static CalculationSheetConfiguration LoadConfiguration()
        {
            string file = IniFunction.FileName;
            // The "R,G,B" defaults pass through ToHtmlColor; for example "0,102,64" becomes
            // "#006640".
            var configuration = new CalculationSheetConfiguration
            {
                FontColor = ToHtmlColor(Read(StyleSection, "FontColor", "255,255,255", file)),
                BackgroundColor = ToHtmlColor(Read(StyleSection, "BackgroundColor", "0,102,64", file)),
                CommentColor = ToHtmlColor(Read(StyleSection, "CommentColor", "0,0,255", file)),
                CodeColor = ToHtmlColor(Read(StyleSection, "CodeColor", "255,0,0", file))
            };

            var entries = new List<string>();
            for (int index = 1; index <= MaxColumns; index++)
            {
                // 列设置须连续编号，遇到第一个空的 ColumnN 即停止。
                string entry = Read(ColumnSection, "Column" + index, "", file);
                // A blank or missing ColumnN ends the scan, so Column4 is ignored when Column3 is
                // empty.
                if (string.IsNullOrWhiteSpace(entry)) break;
                entries.Add(entry);
            }
            if (entries.Count == 0)
            {
                // The defaults apply only when nothing was read. Even one configured column
                // suppresses all of them, and a partial list can then fail ValidateTemplate for a
                // missing role.
                entries.AddRange(DefaultColumns);
            }
            configuration.Columns = entries.Select(ParseColumn).ToList();
            return configuration;
        }

        /// <summary>
        /// 按设置生成列模板；configuration 为 null 时读取当前设置。
        /// </summary>
        public static CalculationSheetTemplate GetSelectedTemplate(CalculationSheetConfiguration configuration)
        {
            // A null argument triggers a fresh read of the settings file.
            CalculationSheetConfiguration source = configuration ?? LoadConfiguration();
            var template = new CalculationSheetTemplate();
            // A null Columns list yields an empty template, which ValidateTemplate rejects.
            foreach (CalculationSheetTemplate.Column column in source.Columns ?? new List<CalculationSheetTemplate.Column>())
            {
                // Null columns are dropped, so the column numbers in ValidateTemplate messages
                // count only the non-null columns.
                if (column == null) continue;
                // New Column objects are created, so editing the template does not change the
                // configuration's columns.
                template.Columns.Add(new CalculationSheetTemplate.Column
                {
                    Title = column.Title,
                    Width = column.Width,
                    Alignment = column.Alignment,
                    Role = column.Role,
                    Description = column.Description
                });
            }
            return template;
        }

        /// <summary>颜色必须是 #RRGGBB；不合格时抛出 InvalidOperationException。</summary>
        public static void ValidateConfiguration(CalculationSheetConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new InvalidOperationException("计算表格设置为空。");
            }
            RequireColor(configuration.FontColor, "表头文字颜色");
            RequireColor(configuration.BackgroundColor, "表头背景颜色");
            RequireColor(configuration.CommentColor, "注释颜色");
            RequireColor(configuration.CodeColor, "代号颜色");
        }

        /// <summary>
        /// 模板须有列，每列有表头与 0～255 的宽度，且计算式、结果、代号列各恰有一个；
        /// 不合格时抛出 InvalidOperationException。
        /// </summary>
        public static void ValidateTemplate(CalculationSheetTemplate template)
        {
            if (template == null || template.Columns.Count == 0)
            {
                throw new InvalidOperationException("计算表格没有设置列，请在设置中配置计算表格列。");
            }
            for (int index = 0; index < template.Columns.Count; index++)
            {
                CalculationSheetTemplate.Column column = template.Columns[index];
                if (column == null || string.IsNullOrWhiteSpace(column.Title))
                {
                    throw new InvalidOperationException("计算表格第" + (index + 1) + "列没有表头。");
                }
                // The negated form also rejects a NaN width, because NaN > 0 is false. Any width
                // in the range (0, 255] passes.
                if (!(column.Width > 0 && column.Width <= 255))
                {
                    throw new InvalidOperationException("计算表格“" + column.Title + "”列的宽度无效（应为 1～255）。");
                }
            }
            // Role counts are checked only after every column has passed the title and width
            // checks.
            RequireOne(template, CalculationSheetTemplate.FormulaRole, "计算式");
            RequireOne(template, CalculationSheetTemplate.ResultRole, "结果");
            RequireOne(template, CalculationSheetTemplate.CodeRole, "代号");
        }

        private static void RequireOne(CalculationSheetTemplate template, string role, string typeName)
        {
            // A column whose role is empty, null or unrecognised counts toward none of the three
            // roles.
            int count = template.Columns.Count(c => c.Role == role);
            if (count != 1)
            {
                throw new InvalidOperationException("计算表格列设置中“" + typeName + "”类型的列应恰有一个，当前有 " + count + " 个。");
            }
        }

        private static void RequireColor(string value, string name)
        {
            // Values that ToHtmlColor could not convert, such as "300,0,0", fail here with the raw
            // text in the message.
            if (string.IsNullOrEmpty(value) || !HtmlColorPattern.IsMatch(value))
            {
                throw new InvalidOperationException("计算表格" + name + "设置无效：" + value);
            }
        }

        /// <summary>
        /// Returns the default when there is no file name, or when the reader returns null.
        /// </summary>
        private static string Read(string section, string key, string defaultValue, string file)
        {
            // 没有设置文件时用默认值。
            if (string.IsNullOrEmpty(file))
            {
                return defaultValue;
            }
            string value = IniFunction.getString(section, key, defaultValue, file);
            return value ?? defaultValue;
        }

        private static CalculationSheetTemplate.Column ParseColumn(string entry)
        {
            // Splits on every comma, so a title or description cannot contain one. Fields after
            // the fifth are ignored.
            string[] parts = entry.Split(',');
            // Missing trailing fields read as empty; for example "Title,10" gives an empty
            // alignment, role and description.
            string Part(int index) => index < parts.Length ? parts[index].Trim() : string.Empty;
            double width;
            // 宽度不是数值时按 10。
            if (!double.TryParse(Part(1), NumberStyles.Float, CultureInfo.InvariantCulture, out width))
            {
                // Width text that invariant-culture parsing cannot read, such as an empty field,
                // becomes 10.
                width = 10;
            }
            string role;
            // The type must match one of the three labels exactly. Anything else, even "formula",
            // gives an empty role.
            switch (Part(3))
            {
                case "计算式": role = CalculationSheetTemplate.FormulaRole; break;
                case "结果": role = CalculationSheetTemplate.ResultRole; break;
                case "代号": role = CalculationSheetTemplate.CodeRole; break;
                default: role = string.Empty; break;
            }
            return new CalculationSheetTemplate.Column
            {
                Title = Part(0),
                Width = width,
                Alignment = Part(2),
                Role = role,
                Description = Part(4)
            };
        }

        /// <summary>"R,G,B" → "#RRGGBB"；已是 #RRGGBB 的原样返回；无法识别的原样返回（检查时报错）。</summary>
        private static string ToHtmlColor(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (HtmlColorPattern.IsMatch(text))
            {
                // Upper-cased, so "#00ff00" is stored as "#00FF00".
                return text.ToUpperInvariant();
            }
            string[] parts = text.Split(',');
            // Exactly three parts are required; "0,102" or "0,0,0,0" is returned unchanged.
            if (parts.Length == 3)
            {
                var channels = new int[3];
                for (int index = 0; index < 3; index++)
                {
                    // A channel that is not an integer, or lies outside 0 to 255, makes the method
                    // return the trimmed input.
                    if (!int.TryParse(parts[index].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out channels[index])
                        || channels[index] < 0 || channels[index] > 255)
                    {
                        return text;
                    }
                }
                // X2 gives two uppercase hex digits per channel: "255,0,0" becomes "#FF0000".
                return "#" + channels[0].ToString("X2") + channels[1].ToString("X2") + channels[2].ToString("X2");
            }
            return text;
        }
    }
}
