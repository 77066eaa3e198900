/*
 * Applies a style configuration to a Word table in two ways. GetManagedTableStyleName and
 * ConfigureTableStyle put the settings on a Word table Style, using the conditional formats for
 * the first row, odd and even row bands, the last row, even column bands and the first and last
 * columns. ApplyAdvancedTableStyles formats the table itself: it detects the header/data split,
 * redraws borders from either the numeric mainBorders option or the separate outer and inner
 * flags, then passes the regions to ApplyHeaderStyle, ApplyDataStyle, ApplyTotalRowStyle and, when
 * asked, the column-rule adapter. Its applyDirectFormatFallback flag decides whether those helpers
 * also draw header, inner and total-row borders.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    public partial class OneClickBeautification
    {
        /// <summary>
        /// Derives a style name from the configuration itself. The compact JSON text is hashed with
        /// SHA-256, and the first 12 bytes become 24 lowercase hex digits after the "IxmeZoStyle_"
        /// prefix. Identical JSON text gives the same name, while the same settings in a different
        /// property order give a different hash. A null configuration hashes the empty string.
        /// </summary>
        private static string GetManagedTableStyleName(JToken styleConfig)
        {
            string json = styleConfig == null ? string.Empty : styleConfig.ToString(Newtonsoft.Json.Formatting.None);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(json));
                var builder = new System.Text.StringBuilder(32);
                for (int i = 0; i < 12; i++)
                {
                    builder.Append(hash[i].ToString("x2"));
                }
                return "IxmeZoStyle_" + builder.ToString();
            }
        }

        /// <summary>
        /// Writes the configuration into a Word table style rather than into cells. The font colour
        /// is set first because it can be set even when tableStyle.Table is null; in that case
        /// nothing else is configured. Each conditional section logs and carries on when it fails,
        /// while an error outside them is logged and rethrown to the caller.
        /// </summary>
        private static void ConfigureTableStyle(Style tableStyle, JToken styleConfig)
        {
            try
            {
                string dataFontColor = GetStringValue(styleConfig, "dataFontColor", "#000000");
                tableStyle.Font.Color = HexToWdColor(dataFontColor);

                if (tableStyle.Table == null)
                    return;

                // mainBorders, when present, overrides the outer and inner flags. 0 draws a 0.5 pt
                // single outline, removes inner lines and underlines the first row. 1 draws single
                // lines inside and out. 2 removes every line except the first-row underline. Any
                // other value removes all lines. When absent it reads as -1, and the flag branch
                // below runs instead.
                int mainBorders = GetIntValue(styleConfig, "mainBorders", -1);
                if (mainBorders != -1)
                {
                    var lineStyle = WdLineStyle.wdLineStyleSingle;
                    var lineWidth = WdLineWidth.wdLineWidth050pt;
                    switch (mainBorders)
                    {
                        case 0:
                            tableStyle.Table.Borders.OutsideLineStyle = lineStyle;
                            tableStyle.Table.Borders.OutsideLineWidth = lineWidth;
                            tableStyle.Table.Borders.InsideLineStyle = WdLineStyle.wdLineStyleNone;
                            // The underline is the bottom border of the first-row condition, so it
                            // follows wherever Word applies that condition, not a fixed row index.
                            try
                            {
                                var headerCondition = tableStyle.Table.Condition(WdConditionCode.wdFirstRow);
                                if (headerCondition != null)
                                {
                                    headerCondition.Borders[WdBorderType.wdBorderBottom].LineStyle = lineStyle;
                                    headerCondition.Borders[WdBorderType.wdBorderBottom].LineWidth = lineWidth;
                                }
                            }
                            catch { }
                            break;
                        case 1:
                            tableStyle.Table.Borders.OutsideLineStyle = lineStyle;
                            tableStyle.Table.Borders.OutsideLineWidth = lineWidth;
                            tableStyle.Table.Borders.InsideLineStyle = lineStyle;
                            tableStyle.Table.Borders.InsideLineWidth = lineWidth;
                            break;
                        case 2:
                            tableStyle.Table.Borders.OutsideLineStyle = WdLineStyle.wdLineStyleNone;
                            tableStyle.Table.Borders.InsideLineStyle = WdLineStyle.wdLineStyleNone;
                            try
                            {
                                var headerCondition = tableStyle.Table.Condition(WdConditionCode.wdFirstRow);
                                if (headerCondition != null)
                                {
                                    headerCondition.Borders[WdBorderType.wdBorderBottom].LineStyle = lineStyle;
                                    headerCondition.Borders[WdBorderType.wdBorderBottom].LineWidth = lineWidth;
                                }
                            }
                            catch { }
                            break;
                        default:
                            tableStyle.Table.Borders.OutsideLineStyle = WdLineStyle.wdLineStyleNone;
                            tableStyle.Table.Borders.InsideLineStyle = WdLineStyle.wdLineStyleNone;
                            break;
                    }
                }
                else
                {
                    // In the flag branch the outer border gets only a line style and keeps the
                    // style's existing width; any enabled style other than "double" becomes
                    // single. Inner lines get both style and width, but only when enabled with a
                    // style other than "none"; otherwise they are removed.
                    if (GetBoolValue(styleConfig, "outerBorderEnabled", false))
                    {
                        WdLineStyle outerLineStyle = BorderStyleToWordLineStyle(GetStringValue(styleConfig, "outerBorderStyle", "solid"));
                        tableStyle.Table.Borders.OutsideLineStyle = outerLineStyle;
                    }
                    else
                    {
                        tableStyle.Table.Borders.OutsideLineStyle = WdLineStyle.wdLineStyleNone;
                    }

                    bool innerBordersEnabled = GetBoolValue(styleConfig, "innerBordersEnabled", false);
                    string innerStyle = GetStringValue(styleConfig, "innerBordersStyle", "none");
                    if (innerBordersEnabled && innerStyle != "none")
                    {
                        tableStyle.Table.Borders.InsideLineStyle = BorderStyleToWordLineStyle(innerStyle);
                        tableStyle.Table.Borders.InsideLineWidth = BorderStyleToWordLineWidth(innerStyle);
                    }
                    else
                    {
                        tableStyle.Table.Borders.InsideLineStyle = WdLineStyle.wdLineStyleNone;
                    }
                }

                // 表头条件样式
                if (GetBoolValue(styleConfig, "headerEnabled", false))
                {
                    // Header fill and font colours go onto the first-row condition, falling back
                    // to #F3F4F6 and #000000 when the keys are missing. A failure here only logs a
                    // warning, and the remaining sections still run.
                    try
                    {
                        string headerFillColor = GetStringValue(styleConfig, "headerFillColor", "#F3F4F6");
                        string headerFontColor = GetStringValue(styleConfig, "headerFontColor", "#000000");
                        var headerCondition = tableStyle.Table.Condition(WdConditionCode.wdFirstRow);
                        if (headerCondition != null)
                        {
                            headerCondition.Shading.BackgroundPatternColor = HexToWdColor(headerFillColor);
                            headerCondition.Font.Color = HexToWdColor(headerFontColor);
                            LogHelper.Info("表头样式已设置: 背景色=" + headerFillColor + ", 字体颜色=" + headerFontColor);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("设置表头样式失败: " + ex.Message);
                    }
                }

                // 隔行着色
                if (GetBoolValue(styleConfig, "zebraStripeEnabled", false))
                {
                    // With striping on, odd bands get the plain data fill and even bands the
                    // stripe colour. With one-row bands, the second, fourth and sixth banded rows
                    // are tinted.
                    try
                    {
                        string stripeColor = GetStringValue(styleConfig, "zebraStripeColor", "#F0F0F0");
                        string dataFillColor = GetStringValue(styleConfig, "dataFillColor", "#FFFFFF");
                        var oddCondition = tableStyle.Table.Condition(WdConditionCode.wdOddRowBanding);
                        if (oddCondition != null)
                        {
                            oddCondition.Shading.BackgroundPatternColor = HexToWdColor(dataFillColor);
                            LogHelper.Info("隔行着色已设置（奇数行）: " + dataFillColor);
                        }
                        var evenCondition = tableStyle.Table.Condition(WdConditionCode.wdEvenRowBanding);
                        if (evenCondition != null)
                        {
                            evenCondition.Shading.BackgroundPatternColor = HexToWdColor(stripeColor);
                            LogHelper.Info("隔行着色已设置（偶数行）: " + stripeColor);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("设置隔行着色失败: " + ex.Message);
                    }
                }
                else
                {
                    // With striping off, both band conditions are reset to automatic and then both
                    // given the data fill, so every banded row carries the same colour. Each step
                    // has its own try, so a failure in one does not block the next. ApplyDataStyle
                    // also paints the data fill directly on the rows.
                    try
                    {
                        string dataFillColor = GetStringValue(styleConfig, "dataFillColor", "#FFFFFF");
                        try
                        {
                            var oddCondition = tableStyle.Table.Condition(WdConditionCode.wdOddRowBanding);
                            if (oddCondition != null)
                                oddCondition.Shading.BackgroundPatternColor = WdColor.wdColorAutomatic;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("清除奇数行条件样式失败: " + ex.Message);
                        }
                        try
                        {
                            var evenCondition = tableStyle.Table.Condition(WdConditionCode.wdEvenRowBanding);
                            if (evenCondition != null)
                                evenCondition.Shading.BackgroundPatternColor = WdColor.wdColorAutomatic;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("清除偶数行条件样式失败: " + ex.Message);
                        }

                        // dataFillColor is empty only when the key exists with an empty or null
                        // value, since the fallback is #FFFFFF. In that case both bands stay
                        // automatic.
                        if (!string.IsNullOrEmpty(dataFillColor))
                        {
                            try
                            {
                                var oddCondition = tableStyle.Table.Condition(WdConditionCode.wdOddRowBanding);
                                if (oddCondition != null)
                                    oddCondition.Shading.BackgroundPatternColor = HexToWdColor(dataFillColor);
                                var evenCondition = tableStyle.Table.Condition(WdConditionCode.wdEvenRowBanding);
                                if (evenCondition != null)
                                    evenCondition.Shading.BackgroundPatternColor = HexToWdColor(dataFillColor);
                                LogHelper.Info("数据区域纯背景色已设置（通过条件样式）: " + dataFillColor);
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn("通过条件样式设置纯背景色失败: " + ex.Message);
                                LogHelper.Info("数据区域纯背景色将通过ApplyDataStyle方法设置: " + dataFillColor);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("设置数据区域纯背景色失败: " + ex.Message);
                    }
                }

                // 汇总行
                if (GetBoolValue(styleConfig, "hasTotalRow", false))
                {
                    // The last-row condition gets bold whenever this section runs. It gets a top
                    // rule only when totalRowBorderStyle is not "none": "thick" with #000000 gives
                    // a single black 3 pt line, and "double" a 0.5 pt double line.
                    try
                    {
                        string totalRowFillColor = GetStringValue(styleConfig, "totalRowFillColor", "#F0F9FF");
                        string totalRowFontColor = GetStringValue(styleConfig, "totalRowFontColor", "#000000");
                        string totalRowBorderStyle = GetStringValue(styleConfig, "totalRowBorderStyle", "none");
                        string totalRowBorderColor = GetStringValue(styleConfig, "totalRowBorderColor", "#000000");
                        var totalCondition = tableStyle.Table.Condition(WdConditionCode.wdLastRow);
                        if (totalCondition != null)
                        {
                            totalCondition.Shading.BackgroundPatternColor = HexToWdColor(totalRowFillColor);
                            totalCondition.Font.Color = HexToWdColor(totalRowFontColor);
                            totalCondition.Font.Bold = -1;
                            if (totalRowBorderStyle != "none")
                            {
                                WdLineStyle totalLineStyle = BorderStyleToWordLineStyle(totalRowBorderStyle);
                                WdLineWidth totalLineWidth = BorderStyleToWordLineWidth(totalRowBorderStyle);
                                WdColor totalBorderColor = HexToWdColor(totalRowBorderColor);
                                totalCondition.Borders[WdBorderType.wdBorderTop].LineStyle = totalLineStyle;
                                totalCondition.Borders[WdBorderType.wdBorderTop].LineWidth = totalLineWidth;
                                totalCondition.Borders[WdBorderType.wdBorderTop].Color = totalBorderColor;
                            }
                            LogHelper.Info("汇总行样式已设置: 背景色=" + totalRowFillColor + ", 字体颜色=" + totalRowFontColor + ", 边框样式=" + totalRowBorderStyle);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("设置汇总行样式失败: " + ex.Message);
                    }
                }

                // 隔列着色
                if (GetBoolValue(styleConfig, "zebraColumnEnabled", false))
                {
                    // Only the even column bands are given zebraColumnColor; the odd column bands
                    // are not changed here.
                    try
                    {
                        string zebraColumnColor = GetStringValue(styleConfig, "zebraColumnColor", "#F0F0F0");
                        var columnCondition = tableStyle.Table.Condition(WdConditionCode.wdEvenColumnBanding);
                        if (columnCondition != null)
                        {
                            columnCondition.Shading.BackgroundPatternColor = HexToWdColor(zebraColumnColor);
                            LogHelper.Info("隔列着色已设置: " + zebraColumnColor);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("设置隔列着色失败: " + ex.Message);
                    }
                }

                // 首列
                if (GetBoolValue(styleConfig, "firstColumnEnabled", false))
                {
                    // Bold is only switched on, never off: with firstColumnBold false, the
                    // condition's existing bold setting stays as it is.
                    try
                    {
                        string firstColFillColor = GetStringValue(styleConfig, "firstColumnFillColor", "#F9FAFB");
                        string firstColFontColor = GetStringValue(styleConfig, "firstColumnFontColor", "#000000");
                        var firstColumnCondition = tableStyle.Table.Condition(WdConditionCode.wdFirstColumn);
                        if (firstColumnCondition != null)
                        {
                            firstColumnCondition.Shading.BackgroundPatternColor = HexToWdColor(firstColFillColor);
                            firstColumnCondition.Font.Color = HexToWdColor(firstColFontColor);
                            if (GetBoolValue(styleConfig, "firstColumnBold", false))
                            {
                                firstColumnCondition.Font.Bold = -1;
                            }
                            LogHelper.Info("首列样式已设置: 背景色=" + firstColFillColor + ", 字体颜色=" + firstColFontColor);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("设置首列样式失败: " + ex.Message);
                    }
                }

                // 尾列
                if (GetBoolValue(styleConfig, "lastColumnEnabled", false))
                {
                    // The last-column condition gets fill and font colour only; this method never
                    // sets bold on it.
                    try
                    {
                        string lastColFillColor = GetStringValue(styleConfig, "lastColumnFillColor", "#FFF5F5");
                        string lastColFontColor = GetStringValue(styleConfig, "lastColumnFontColor", "#000000");
                        var lastColumnCondition = tableStyle.Table.Condition(WdConditionCode.wdLastColumn);
                        if (lastColumnCondition != null)
                        {
                            lastColumnCondition.Shading.BackgroundPatternColor = HexToWdColor(lastColFillColor);
                            lastColumnCondition.Font.Color = HexToWdColor(lastColFontColor);
                            LogHelper.Info("尾列样式已设置: 背景色=" + lastColFillColor + ", 字体颜色=" + lastColFontColor);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn("设置尾列样式失败: " + ex.Message);
                    }
                }

                LogHelper.Info("表格样式高级属性已配置（表头、隔行着色、首列尾列等）");
            }
            catch (Exception ex)
            {
                LogHelper.Error("配置表格样式属性失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 应用高级表格样式（边框、隔行变色、表头、行/列样式）
        /// </summary>
        private static void ApplyAdvancedTableStyles(Table table, JToken styleConfig, bool applyColumnRules = true, bool applyDirectFormatFallback = false)
        {
            // Formats the table directly in a fixed order: header detection, borders, header
            // colours, data colours, total row, then column rules. The total row is styled after
            // the data rows, so its fill replaces the data fill on that row. Every failure is
            // logged and swallowed, leaving whatever was applied up to that point.
            try
            {
                bool headerEnabled = GetBoolValue(styleConfig, "headerEnabled", false);
                WordHeaderInfo headerMetrics = DetectTableHeader(table, headerEnabled);
                // Detection runs with the style's header setting. If the style has no header but
                // the detector still found one, the header rows are folded into the data region
                // and HasHeader is cleared. Example: header rows 1–2 and data 3–20 become data
                // 1–20, so those rows are striped and coloured like data.
                bool originallyHere = headerEnabled;
                if (!originallyHere && headerMetrics.HasHeader)
                {
                    headerMetrics.DataStartRow = headerMetrics.HeaderStartRow;
                    headerMetrics.HasHeader = false;
                }

                // 应用表格主边框（在应用任何样式之前先清除所有边框）
                int borderOption = GetIntValue(styleConfig, "mainBorders", -1);
                // With mainBorders present, every border type in the enum is first set to none on
                // the table, diagonals included, and types the table rejects are skipped. The
                // chosen option then draws single lines in outerBorderColor, or in black when that
                // key's text is empty.
                if (borderOption != -1)
                {
                    WdColor borderColor = WdColor.wdColorBlack;
                    string strBorderColor = GetStringValue(styleConfig, "outerBorderColor", "#000000");
                    if (!string.IsNullOrEmpty(strBorderColor))
                    {
                        borderColor = HexToWdColor(strBorderColor);
                    }

                    foreach (WdBorderType borderType in Enum.GetValues(typeof(WdBorderType)))
                    {
                        try
                        {
                            table.Borders[borderType].LineStyle = WdLineStyle.wdLineStyleNone;
                        }
                        catch
                        {
                        }
                    }

                    switch (borderOption)
                    {
                        case 3: // none
                            break;
                        case 0: // 上下边框
                            {
                                // Option 0 draws only the top and bottom edges.
                                Border borderTop = table.Borders[WdBorderType.wdBorderTop];
                                borderTop.LineStyle = WdLineStyle.wdLineStyleSingle;
                                borderTop.Color = borderColor;
                                Border borderBottom = table.Borders[WdBorderType.wdBorderBottom];
                                borderBottom.LineStyle = WdLineStyle.wdLineStyleSingle;
                                borderBottom.Color = borderColor;

                                // The bottom of the last header row is added only when a header
                                // was kept and that row exists. A header folded into the data
                                // above gets no underline. If Rows indexing fails, as it does on
                                // tables with vertically merged cells, the empty catch skips the
                                // underline.
                                if (!headerMetrics.HasHeader || table.Rows.Count < headerMetrics.HeaderEndRow)
                                    break;
                                try // 如果表格有表头
                                {
                                    Border borderHeader = table.Rows[headerMetrics.HeaderEndRow].Borders[WdBorderType.wdBorderBottom];
                                    borderHeader.LineStyle = WdLineStyle.wdLineStyleSingle;
                                    borderHeader.Color = borderColor;
                                }
                                catch
                                {
                                }
                            }
                            break;
                        case 1: // 全部边框（外边框+内边框）
                            {
                                // Option 1 draws all four outside edges and both inside
                                // directions, then removes diagonal lines at table level and again
                                // cell by cell.
                                table.Borders[WdBorderType.wdBorderTop].LineStyle = WdLineStyle.wdLineStyleSingle;
                                table.Borders[WdBorderType.wdBorderTop].Color = borderColor;
                                table.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleSingle;
                                table.Borders[WdBorderType.wdBorderBottom].Color = borderColor;
                                table.Borders[WdBorderType.wdBorderLeft].LineStyle = WdLineStyle.wdLineStyleSingle;
                                table.Borders[WdBorderType.wdBorderLeft].Color = borderColor;
                                table.Borders[WdBorderType.wdBorderRight].LineStyle = WdLineStyle.wdLineStyleSingle;
                                table.Borders[WdBorderType.wdBorderRight].Color = borderColor;
                                table.Borders[WdBorderType.wdBorderHorizontal].LineStyle = WdLineStyle.wdLineStyleSingle;
                                table.Borders[WdBorderType.wdBorderHorizontal].Color = borderColor;
                                table.Borders[WdBorderType.wdBorderVertical].LineStyle = WdLineStyle.wdLineStyleSingle;
                                table.Borders[WdBorderType.wdBorderVertical].Color = borderColor;
                                table.Borders[WdBorderType.wdBorderDiagonalDown].LineStyle = WdLineStyle.wdLineStyleNone;
                                table.Borders[WdBorderType.wdBorderDiagonalUp].LineStyle = WdLineStyle.wdLineStyleNone;

                                // 清除单元格对角线
                                Range tableRange = null;
                                Cells cells = null;
                                try
                                {
                                    tableRange = table.Range;
                                    cells = tableRange.Cells;
                                    for (int count = cells.Count, index = 1; index <= count; index++)
                                    {
                                        Cell cell = null;
                                        Border diagonalDown = null;
                                        Border diagonalUp = null;
                                        try
                                        {
                                            cell = cells[index];
                                            diagonalDown = cell.Borders[WdBorderType.wdBorderDiagonalDown];
                                            diagonalUp = cell.Borders[WdBorderType.wdBorderDiagonalUp];
                                            diagonalDown.LineStyle = WdLineStyle.wdLineStyleNone;
                                            diagonalUp.LineStyle = WdLineStyle.wdLineStyleNone;
                                        }
                                        catch
                                        {
                                        }
                                        finally
                                        {
                                            try { if (diagonalUp != null) Marshal.ReleaseComObject(diagonalUp); } catch { }
                                            try { if (diagonalDown != null) Marshal.ReleaseComObject(diagonalDown); } catch { }
                                            try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                                        }
                                    }
                                }
                                finally
                                {
                                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                                }
                            }
                            break;
                        case 2: // 仅表头下横线
                            {
                                // Option 2 draws only the header underline. With no kept header it
                                // leaves the table without any lines, the same as option 3.
                                if (!headerMetrics.HasHeader || table.Rows.Count < headerMetrics.HeaderEndRow)
                                    break;
                                try // 如果表格有表头
                                {
                                    Border borderHeader = table.Rows[headerMetrics.HeaderEndRow].Borders[WdBorderType.wdBorderBottom];
                                    borderHeader.LineStyle = WdLineStyle.wdLineStyleSingle;
                                    borderHeader.Color = borderColor;
                                }
                                catch
                                {
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // 外边框样式
                    if (GetBoolValue(styleConfig, "outerBorderEnabled", false))
                    {
                        // An enabled outer border here keeps the table's current line style and
                        // width. Disabling it removes all four outside edges.
                        string outerBorderColor = GetStringValue(styleConfig, "outerBorderColor", "#000000");

                        // 只应用颜色，不重复添加边框样式
                        if (!string.IsNullOrEmpty(outerBorderColor))
                        {
                            WdColor outerColor = HexToWdColor(outerBorderColor);
                            table.Borders[WdBorderType.wdBorderTop].Color = outerColor;
                            table.Borders[WdBorderType.wdBorderBottom].Color = outerColor;
                            table.Borders[WdBorderType.wdBorderLeft].Color = outerColor;
                            table.Borders[WdBorderType.wdBorderRight].Color = outerColor;
                        }
                    }
                    else
                    {
                        table.Borders[WdBorderType.wdBorderTop].LineStyle = WdLineStyle.wdLineStyleNone;
                        table.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone;
                        table.Borders[WdBorderType.wdBorderLeft].LineStyle = WdLineStyle.wdLineStyleNone;
                        table.Borders[WdBorderType.wdBorderRight].LineStyle = WdLineStyle.wdLineStyleNone;
                    }

                    // 内边框样式
                    bool innerBordersEnabled = GetBoolValue(styleConfig, "innerBordersEnabled", false);
                    // Inner lines follow the same pattern. They are recoloured only when enabled
                    // with a style other than "none" and a non-empty colour; otherwise both inside
                    // directions are removed.
                    string innerStyle = GetStringValue(styleConfig, "innerBordersStyle", "none");
                    string innerColor = GetStringValue(styleConfig, "innerBordersColor", "#000000");

                    if (innerBordersEnabled && innerStyle != "none" && !string.IsNullOrEmpty(innerColor))
                    {
                        WdColor innerRgb = HexToWdColor(innerColor);
                        table.Borders[WdBorderType.wdBorderHorizontal].Color = innerRgb;
                        table.Borders[WdBorderType.wdBorderVertical].Color = innerRgb;
                    }
                    else
                    {
                        table.Borders[WdBorderType.wdBorderHorizontal].LineStyle = WdLineStyle.wdLineStyleNone;
                        table.Borders[WdBorderType.wdBorderVertical].LineStyle = WdLineStyle.wdLineStyleNone;
                    }
                }

                // Header colours are applied only when the style enables a header and one was
                // detected. skipBorder is the inverse of applyDirectFormatFallback, so the
                // headerBorderStyle underline is drawn only in fallback mode.
                if (originallyHere && headerMetrics.HasHeader)
                {
                    ApplyHeaderStyle(table, styleConfig, headerMetrics, !applyDirectFormatFallback);
                }

                // 应用数据区域样式
                ApplyDataStyle(table, styleConfig, headerMetrics, !applyDirectFormatFallback, !applyDirectFormatFallback);

                // 应用汇总行样式
                if (GetBoolValue(styleConfig, "hasTotalRow", false))
                {
                    // ApplyDataStyle above gets the same inverse flag for both border arguments,
                    // so outside fallback mode it touches no inner borders at all. The total row
                    // is styled only when hasTotalRow is set, and it is the last data row.
                    ApplyTotalRowStyle(table, styleConfig, headerMetrics, !applyDirectFormatFallback);
                }

                if (applyColumnRules)
                {
                    // The column rules get the header information as adjusted above, so a header
                    // folded into the data is treated as data by them too.
                    TryApplyBeautifulTableAdaptToWordTable(table, styleConfig, headerMetrics);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用高级表格样式失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns quietly when any input is null. Otherwise it converts the header information
        /// back into a partition for WordTableBeautifyAdaptColumnRulesOnly.
        /// </summary>
        private static void TryApplyBeautifulTableAdaptToWordTable(Table table, JToken styleConfig, WordHeaderInfo hi)
        {
            if (table == null || styleConfig == null || hi == null)
                return;

            WordTableBeautifyAdaptColumnRulesOnly.ApplyWithStyleConfig(table, styleConfig, HeaderInfoToPartition(hi));
        }

        /// <summary>
        /// The reverse of PartitionToWordHeaderInfo for the index fields. The Row objects in
        /// HeaderRow and HeaderRows are not carried over.
        /// </summary>
        private static WordTableBeautifyHeaderPartition HeaderInfoToPartition(WordHeaderInfo hi)
        {
            return new WordTableBeautifyHeaderPartition
            {
                HasHeader = hi.HasHeader,
                HeaderStartRow = hi.HeaderStartRow,
                HeaderEndRow = hi.HeaderEndRow,
                DataStartRow = hi.DataStartRow,
                DataEndRow = hi.DataEndRow,
                StartColumn = hi.StartColumn,
                EndColumn = hi.EndColumn
            };
        }
    }
}
