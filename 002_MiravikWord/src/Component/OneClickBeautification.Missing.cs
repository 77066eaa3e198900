/*
 * Applies a beautification style configuration to a Word table. It first tries to write the
 * configuration into a table style named after the configuration and attach that style. If that
 * throws, it clears the borders and switches to direct formatting. The advanced styling pass is
 * told which path was taken. After that, header detection decides which rows the optional
 * zebra-column shading and negative-number coloring cover.
 */
using System;
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    public partial class OneClickBeautification
    {
        /// <summary>
        /// 按样式配置美化表格：先把配置写入按配置内容命名的 Word 表格样式并套用（边框取自表格样式），
        /// 再直接设置表头、数据区、汇总行的颜色；写表格样式失败时改为全部直接设置。
        /// 随后按配置加隔列底纹与负数颜色；applyColumnRules 时再套用按列类型的数字格式与对齐规则。
        /// </summary>
        private static void ApplyStyleToTable(Table table, JToken styleConfig, bool applyColumnRules)
        {
            if (table == null || styleConfig == null)
            {
                return;
            }

            bool directFormatFallback = false;
            try
            {
                Document doc = table.Range.Document;
                // The name depends on the configuration content, so tables beautified with the
                // same configuration share one style.
                string styleName = GetManagedTableStyleName(styleConfig);
                Style tableStyle = null;
                // Looks for an existing style by its local name so the style is updated and reused
                // rather than added a second time.
                foreach (Style style in doc.Styles)
                {
                    if (style.NameLocal == styleName)
                    {
                        tableStyle = style;
                        break;
                    }
                }
                if (tableStyle == null)
                {
                    tableStyle = doc.Styles.Add(styleName, WdStyleType.wdStyleTypeTable);
                }

                ConfigureTableStyle(tableStyle, styleConfig);
                table.Style = tableStyle;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("表格样式写入失败，改为直接设置格式：" + ex.Message);
                directFormatFallback = true;
                // Borders are cleared because the fallback path no longer gets them from a table
                // style.
                ClearAllTableBorders(table);
            }

            ApplyAdvancedTableStyles(table, styleConfig, applyColumnRules, directFormatFallback);

            bool headerEnabled = GetBoolValue(styleConfig, "headerEnabled", false);
            WordHeaderInfo headerInfo = DetectTableHeader(table, headerEnabled);
            // When a header is detected but headers are disabled in the config, the detected
            // header rows are treated as data, so shading and negative coloring include them.
            if (!headerEnabled && headerInfo.HasHeader)
            {
                headerInfo.DataStartRow = headerInfo.HeaderStartRow;
                headerInfo.HasHeader = false;
            }

            if (GetBoolValue(styleConfig, "zebraColumnEnabled", false))
            {
                ApplyZebraColumnStyle(table, styleConfig, headerInfo);
            }

            // An empty or missing color skips the negative-value pass.
            string negativeFontColor = GetStringValue(styleConfig, "negativeFontColor", string.Empty);
            if (!string.IsNullOrEmpty(negativeFontColor))
            {
                ApplyNegativeValueColor(table, negativeFontColor, headerInfo);
            }
        }
    }
}
