/*
 * Formats Word tables directly, row by row and cell by cell, and sets their layout. Most style
 * helpers take region bounds from WordHeaderInfo, walk table.Range.Cells, filter each cell by
 * RowIndex and ColumnIndex, and release every COM object they obtain in finally blocks, so one
 * failing cell does not stop the walk. ApplyTableLayout measures the table, calls the compact,
 * medium or loose preset, and finishes with EnsureTableFitsPage, which auto-fits the table to the
 * window when a row is wider than the page's printable width. The layout methods rethrow their
 * errors, while the style helpers log and return.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    public partial class OneClickBeautification
    {
        /// <summary>
        /// 清除表格所有边框
        /// </summary>
        private static void ClearAllTableBorders(Table table)
        {
            // All six assignments share one try, so a failure on one edge leaves the later edges
            // unchanged. Diagonal lines are not touched.
            try
            {
                table.Borders[WdBorderType.wdBorderTop].LineStyle = WdLineStyle.wdLineStyleNone;
                table.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone;
                table.Borders[WdBorderType.wdBorderLeft].LineStyle = WdLineStyle.wdLineStyleNone;
                table.Borders[WdBorderType.wdBorderRight].LineStyle = WdLineStyle.wdLineStyleNone;
                table.Borders[WdBorderType.wdBorderHorizontal].LineStyle = WdLineStyle.wdLineStyleNone;
                table.Borders[WdBorderType.wdBorderVertical].LineStyle = WdLineStyle.wdLineStyleNone;
            }
            catch (Exception ex)
            {
                LogHelper.Error("清除表格边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用外边框样式
        /// </summary>
        private static void ApplyOuterBorders(Table table, string borderStyle, string borderColor)
        {
            // Gives the four outside edges one style, width and colour. "thick" with #1F2937 gives
            // single 3 pt lines, "double" gives a 0.5 pt double line, and an unrecognised name
            // gives a single 0.5 pt line. A bad colour does not stop it, because HexToWdColor
            // returns wdColorAutomatic.
            try
            {
                WdColor color = HexToWdColor(borderColor);
                WdLineStyle lineStyle = BorderStyleToWordLineStyle(borderStyle);
                WdLineWidth lineWidth = BorderStyleToWordLineWidth(borderStyle);

                // Each edge gets its style, width and colour in that order. An exception part-way
                // leaves the earlier edges changed and the rest as they were.
                table.Borders[WdBorderType.wdBorderTop].LineStyle = lineStyle;
                table.Borders[WdBorderType.wdBorderTop].LineWidth = lineWidth;
                table.Borders[WdBorderType.wdBorderTop].Color = color;
                table.Borders[WdBorderType.wdBorderBottom].LineStyle = lineStyle;
                table.Borders[WdBorderType.wdBorderBottom].LineWidth = lineWidth;
                table.Borders[WdBorderType.wdBorderBottom].Color = color;
                table.Borders[WdBorderType.wdBorderLeft].LineStyle = lineStyle;
                table.Borders[WdBorderType.wdBorderLeft].LineWidth = lineWidth;
                table.Borders[WdBorderType.wdBorderLeft].Color = color;
                table.Borders[WdBorderType.wdBorderRight].LineStyle = lineStyle;
                table.Borders[WdBorderType.wdBorderRight].LineWidth = lineWidth;
                table.Borders[WdBorderType.wdBorderRight].Color = color;
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用外边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 清除外边框
        /// </summary>
        private static void ClearOuterBorders(Table table)
        {
            // Removes only the four outside edges, leaving inside lines and diagonals as they are.
            try
            {
                table.Borders[WdBorderType.wdBorderTop].LineStyle = WdLineStyle.wdLineStyleNone;
                table.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleNone;
                table.Borders[WdBorderType.wdBorderLeft].LineStyle = WdLineStyle.wdLineStyleNone;
                table.Borders[WdBorderType.wdBorderRight].LineStyle = WdLineStyle.wdLineStyleNone;
            }
            catch (Exception ex)
            {
                LogHelper.Error("清除外边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用表头样式
        /// </summary>
        private static void ApplyHeaderStyle(Table table, JToken styleConfig, WordHeaderInfo headerInfo, bool skipBorder = false)
        {
            // Returns at once when no header is kept. The fill and font colour go to every cell
            // whose row lies in HeaderStartRow..HeaderEndRow and whose column lies in
            // StartColumn..EndColumn. The underline is drawn on row HeaderEndRow only when
            // skipBorder is false and headerBorderStyle is not "none". If Rows indexing fails
            // there, the outer catch logs it after all fills are done.
            try
            {
                if (!headerInfo.HasHeader)
                    return;

                string headerFillColor = GetStringValue(styleConfig, "headerFillColor", "#F3F4F6");
                string headerFontColor = GetStringValue(styleConfig, "headerFontColor", "#000000");
                string headerBorderStyle = GetStringValue(styleConfig, "headerBorderStyle", "none");
                string headerBorderColor = GetStringValue(styleConfig, "headerBorderColor", "#000000");
                WdColor fillColor = HexToWdColor(headerFillColor);
                WdColor fontColor = HexToWdColor(headerFontColor);

                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            int row = cell.RowIndex;
                            int col = cell.ColumnIndex;
                            if (row < headerInfo.HeaderStartRow || row > headerInfo.HeaderEndRow || col < headerInfo.StartColumn || col > headerInfo.EndColumn)
                                continue;

                            Shading shading = null;
                            Range cellRange = null;
                            Font font = null;
                            try
                            {
                                // 填充颜色
                                shading = cell.Shading;
                                shading.BackgroundPatternColor = fillColor;
                                // 字体颜色
                                cellRange = cell.Range;
                                font = cellRange.Font;
                                font.Color = fontColor;
                            }
                            finally
                            {
                                try { if (font != null) Marshal.ReleaseComObject(font); } catch { }
                                try { if (cellRange != null) Marshal.ReleaseComObject(cellRange); } catch { }
                                try { if (shading != null) Marshal.ReleaseComObject(shading); } catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn($"设置表头单元格失败: {ex.Message}");
                        }
                        finally
                        {
                            try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
                finally
                {
                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                }

                // 表头下边框
                if (!skipBorder && headerBorderStyle != "none")
                {
                    WdColor borderColor = HexToWdColor(headerBorderColor);
                    WdLineStyle lineStyle = BorderStyleToWordLineStyle(headerBorderStyle);
                    WdLineWidth lineWidth = BorderStyleToWordLineWidth(headerBorderStyle);
                    Border bottomBorder = table.Rows[headerInfo.HeaderEndRow].Borders[WdBorderType.wdBorderBottom];
                    bottomBorder.LineStyle = lineStyle;
                    bottomBorder.LineWidth = lineWidth;
                    bottomBorder.Color = borderColor;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用表头样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用数据区域样式
        /// </summary>
        private static void ApplyDataStyle(Table table, JToken styleConfig, WordHeaderInfo headerInfo, bool borderStyleFromTableStyle, bool skipInnerBorders = false)
        {
            // Styles the data region in two passes. The first sets fill and font colour row by
            // row, alternating dataFillColor and zebraStripeColor when striping is on. The second
            // walks cells and lays first- and last-column colours, column stripes and the
            // negative-number colour on top. All settings are read once up front.
            try
            {
                string dataFillColor = GetStringValue(styleConfig, "dataFillColor", "#FFFFFF");
                string dataFontColor = GetStringValue(styleConfig, "dataFontColor", "#000000");
                WdColor dataFill = HexToWdColor(dataFillColor);
                WdColor dataFont = HexToWdColor(dataFontColor);

                bool zebraStripeEnabled = GetBoolValue(styleConfig, "zebraStripeEnabled", false);
                WdColor zebraStripeColor = HexToWdColor(GetStringValue(styleConfig, "zebraStripeColor", "#F0F0F0"));
                bool zebraColumnEnabled = GetBoolValue(styleConfig, "zebraColumnEnabled", false);
                WdColor zebraColumnColor = HexToWdColor(GetStringValue(styleConfig, "zebraColumnColor", "#F0F0F0"));

                bool firstColEnabled = GetBoolValue(styleConfig, "firstColumnEnabled", false);
                string firstColFillColor = GetStringValue(styleConfig, "firstColumnFillColor", "#F9FAFB");
                string firstColFontColor = GetStringValue(styleConfig, "firstColumnFontColor", "#000000");
                WdColor firstColFill = HexToWdColor(firstColFillColor);
                WdColor firstColFont = HexToWdColor(firstColFontColor);
                bool firstColBold = GetBoolValue(styleConfig, "firstColumnBold", false);

                bool lastColEnabled = GetBoolValue(styleConfig, "lastColumnEnabled", false);
                string lastColFillColor = GetStringValue(styleConfig, "lastColumnFillColor", "#FFF5F5");
                string lastColFontColor = GetStringValue(styleConfig, "lastColumnFontColor", "#000000");
                WdColor lastColFill = HexToWdColor(lastColFillColor);
                WdColor lastColFont = HexToWdColor(lastColFontColor);

                string negativeFontColor = GetStringValue(styleConfig, "negativeFontColor", "#DC2626");
                WdColor negativeColor = HexToWdColor(negativeFontColor);
                // Negative colouring is on unless the colour text is empty or exactly "#000000". A
                // missing key falls back to #DC2626, so a configuration without negativeFontColor
                // still colours negative numbers.
                bool negativeEnabled = !string.IsNullOrEmpty(negativeFontColor) && negativeFontColor != "#000000";

                // Inner borders are handled here only when skipInnerBorders is false. When the
                // line styles come from the table style, only colours are set; otherwise lines are
                // drawn in full. A disabled inner border is cleared only in that direct mode.
                if (!skipInnerBorders)
                {
                    bool innerBordersEnabled = GetBoolValue(styleConfig, "innerBordersEnabled", false);
                    string innerBordersStyle = GetStringValue(styleConfig, "innerBordersStyle", "none");
                    string innerBordersColor = GetStringValue(styleConfig, "innerBordersColor", "#000000");
                    bool innerHorizontal = GetBoolValue(styleConfig, "innerBordersHorizontal", false);
                    bool innerVertical = GetBoolValue(styleConfig, "innerBordersVertical", false);

                    if (innerBordersEnabled && innerBordersStyle != "none")
                    {
                        if (borderStyleFromTableStyle)
                            ApplyInnerBordersColorOnly(table, innerBordersColor, innerHorizontal, innerVertical, headerInfo);
                        else
                            ApplyInnerBorders(table, innerBordersStyle, innerBordersColor, innerHorizontal, innerVertical, headerInfo);
                    }
                    else if (!borderStyleFromTableStyle)
                    {
                        ClearInnerBorders(table, headerInfo);
                    }
                }

                // 行背景色与字体颜色（含隔行变色）
                for (int rowIndex = headerInfo.DataStartRow; rowIndex <= headerInfo.DataEndRow; rowIndex++)
                {
                    // Stripes fall on odd offsets from DataStartRow. With data rows 3..8, rows 4,
                    // 6 and 8 get the stripe colour and rows 3, 5 and 7 the data fill. A row Word
                    // will not return, for instance in a table with vertically merged cells, is
                    // skipped without notice.
                    bool isStripeRow = (rowIndex - headerInfo.DataStartRow) % 2 == 1;
                    WdColor rowColor = zebraStripeEnabled && isStripeRow ? zebraStripeColor : dataFill;
                    Row row = null;
                    Shading shading = null;
                    Range rowRange = null;
                    Font font = null;
                    try
                    {
                        // Row, Shading, Range and Font are released in reverse order in the
                        // finally, whether or not the assignments succeeded.
                        row = table.Rows[rowIndex];
                        shading = row.Shading;
                        shading.BackgroundPatternColor = rowColor;
                        rowRange = row.Range;
                        font = rowRange.Font;
                        font.Color = dataFont;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        try { if (font != null) Marshal.ReleaseComObject(font); } catch { }
                        try { if (rowRange != null) Marshal.ReleaseComObject(rowRange); } catch { }
                        try { if (shading != null) Marshal.ReleaseComObject(shading); } catch { }
                        try { if (row != null) Marshal.ReleaseComObject(row); } catch { }
                    }
                }

                // 首列、尾列、隔列变色与负值颜色
                if (firstColEnabled || lastColEnabled || zebraColumnEnabled || negativeEnabled)
                {
                    // The cell pass runs only when a column rule or negative colouring is on;
                    // otherwise the row pass above is all the data styling.
                    Range tableRange = null;
                    Cells cells = null;
                    try
                    {
                        tableRange = table.Range;
                        cells = tableRange.Cells;
                        for (int count = cells.Count, index = 1; index <= count; index++)
                        {
                            Cell cell = null;
                            try
                            {
                                cell = cells[index];
                                int row = cell.RowIndex;
                                int col = cell.ColumnIndex;
                                if (row < headerInfo.DataStartRow || row > headerInfo.DataEndRow || col < headerInfo.StartColumn || col > headerInfo.EndColumn)
                                    continue;

                                bool isFirstCol = col == headerInfo.StartColumn;
                                bool isLastCol = col == headerInfo.EndColumn;
                                bool isOddColumn = (col - headerInfo.StartColumn) % 2 == 1;

                                // Fills take precedence in this order: first column, then last
                                // column, then column stripes. Stripes go to odd offsets from
                                // StartColumn but never to the first or last column, even when the
                                // last-column style is off. With columns 1..6, columns 2 and 4 are
                                // striped and column 6 is not. A striped cell's fill replaces its
                                // row stripe.
                                bool needFill;
                                if (isFirstCol && firstColEnabled)
                                    needFill = true;
                                else if (isLastCol && lastColEnabled && !isFirstCol)
                                    needFill = true;
                                else if (zebraColumnEnabled && isOddColumn && !isFirstCol)
                                    needFill = !isLastCol;
                                else
                                    needFill = false;

                                // A cell's font is rewritten when it sits in an enabled first or
                                // last column, or when negative colouring is on. In the second
                                // case every data cell is visited and given the column or plain
                                // data font colour.
                                bool needFont = (isFirstCol && firstColEnabled) || (isLastCol && lastColEnabled) || negativeEnabled;
                                if (!needFill && !needFont)
                                    continue;

                                Shading shading = null;
                                Range cellRange = null;
                                Font font = null;
                                try
                                {
                                    if (needFill)
                                    {
                                        // When StartColumn equals EndColumn, the single column
                                        // counts as the first column, so only the first-column
                                        // fill applies to it.
                                        WdColor fillColor = isFirstCol && firstColEnabled ? firstColFill
                                            : (isLastCol && lastColEnabled && !isFirstCol ? lastColFill : zebraColumnColor);
                                        shading = cell.Shading;
                                        shading.BackgroundPatternColor = fillColor;
                                    }

                                    if (needFont)
                                    {
                                        cellRange = cell.Range;
                                        WdColor fontColor = isFirstCol && firstColEnabled ? firstColFont
                                            : (isLastCol && lastColEnabled ? lastColFont : dataFont);

                                        if (negativeEnabled)
                                        {
                                            // The paragraph and end-of-cell marks are trimmed
                                            // first. The text must contain a minus sign or both
                                            // brackets before it is parsed: "-3.5" and "(3.5)"
                                            // switch to the negative colour, while "3.5" is never
                                            // parsed.
                                            string cellText = (cellRange.Text ?? string.Empty).TrimEnd('\r', '\n', '\a').Trim();
                                            if (!string.IsNullOrEmpty(cellText)
                                                && (cellText.Contains("-") || (cellText.Contains("(") && cellText.Contains(")"))))
                                            {
                                                decimal numValue;
                                                if (TableTools.TryParseTableDecimal(cellText.Replace("(", "").Replace(")", "").Replace("-", "").Replace("￥", "").Replace("¥", "").Replace("$", "").Trim(), out numValue))
                                                {
                                                    fontColor = negativeColor;
                                                }
                                            }
                                        }

                                        font = cellRange.Font;
                                        font.Color = fontColor;
                                        // Only the first column is made bold, and bold is never
                                        // removed, so existing bold elsewhere stays.
                                        if (isFirstCol && firstColEnabled && firstColBold)
                                        {
                                            font.Bold = -1;
                                        }
                                    }
                                }
                                finally
                                {
                                    try { if (font != null) Marshal.ReleaseComObject(font); } catch { }
                                    try { if (cellRange != null) Marshal.ReleaseComObject(cellRange); } catch { }
                                    try { if (shading != null) Marshal.ReleaseComObject(shading); } catch { }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn("设置数据单元格失败: " + ex.Message);
                            }
                            finally
                            {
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
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用数据区域样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用汇总行样式
        /// </summary>
        private static void ApplyTotalRowStyle(Table table, JToken styleConfig, WordHeaderInfo headerInfo, bool skipBorder = false)
        {
            try
            {
                // The total row is DataEndRow. Nothing happens unless it lies within the data
                // range and within the table. Its cells between StartColumn and EndColumn are
                // filled, coloured and made bold.
                int totalRowIndex = headerInfo.DataEndRow;
                if (totalRowIndex < headerInfo.DataStartRow || totalRowIndex > table.Rows.Count)
                    return;

                string totalRowFillColor = GetStringValue(styleConfig, "totalRowFillColor", "#F0F9FF");
                string totalRowFontColor = GetStringValue(styleConfig, "totalRowFontColor", "#000000");
                string totalRowBorderStyle = GetStringValue(styleConfig, "totalRowBorderStyle", "none");
                string totalRowBorderColor = GetStringValue(styleConfig, "totalRowBorderColor", "#000000");
                bool firstColEnabledForTotal = GetBoolValue(styleConfig, "firstColumnEnabled", false);
                bool lastColEnabledForTotal = GetBoolValue(styleConfig, "lastColumnEnabled", false);
                WdColor totalFill = HexToWdColor(totalRowFillColor);
                WdColor totalFont = HexToWdColor(totalRowFontColor);

                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            int col = cell.ColumnIndex;
                            if (cell.RowIndex != totalRowIndex || col < headerInfo.StartColumn || col > headerInfo.EndColumn)
                                continue;

                            // 首列/尾列样式开启时沿用首列/尾列颜色，其余使用汇总行颜色
                            WdColor cellFillColor = firstColEnabledForTotal && col == headerInfo.StartColumn
                                ? HexToWdColor(GetStringValue(styleConfig, "firstColumnFillColor", "#F9FAFB"))
                                : (lastColEnabledForTotal && col == headerInfo.EndColumn
                                    ? HexToWdColor(GetStringValue(styleConfig, "lastColumnFillColor", "#FFF5F5"))
                                    : totalFill);
                            // Example: with firstColumnEnabled and fill #F9FAFB, the total-row
                            // cell in StartColumn takes #F9FAFB while the other cells take
                            // totalRowFillColor; all of them are made bold.
                            WdColor cellFontColor = firstColEnabledForTotal && col == headerInfo.StartColumn
                                ? HexToWdColor(GetStringValue(styleConfig, "firstColumnFontColor", "#000000"))
                                : (lastColEnabledForTotal && col == headerInfo.EndColumn
                                    ? HexToWdColor(GetStringValue(styleConfig, "lastColumnFontColor", "#000000"))
                                    : totalFont);

                            Shading shading = null;
                            Range cellRange = null;
                            Font font = null;
                            try
                            {
                                shading = cell.Shading;
                                shading.BackgroundPatternColor = cellFillColor;
                                cellRange = cell.Range;
                                font = cellRange.Font;
                                font.Color = cellFontColor;
                                font.Bold = -1;
                            }
                            finally
                            {
                                try { if (font != null) Marshal.ReleaseComObject(font); } catch { }
                                try { if (cellRange != null) Marshal.ReleaseComObject(cellRange); } catch { }
                                try { if (shading != null) Marshal.ReleaseComObject(shading); } catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("设置汇总行单元格失败: " + ex.Message);
                        }
                        finally
                        {
                            try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
                finally
                {
                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                }

                // The rule above the total row is that row's top edge. It is drawn only when
                // skipBorder is false and totalRowBorderStyle is not "none". An exception here is
                // logged by the outer catch after the cell colours are already set.
                if (!skipBorder && totalRowBorderStyle != "none")
                {
                    Row totalRow = null;
                    Border topBorder = null;
                    try
                    {
                        totalRow = table.Rows[totalRowIndex];
                        topBorder = totalRow.Borders[WdBorderType.wdBorderTop];
                        topBorder.LineStyle = BorderStyleToWordLineStyle(totalRowBorderStyle);
                        topBorder.LineWidth = BorderStyleToWordLineWidth(totalRowBorderStyle);
                        topBorder.Color = HexToWdColor(totalRowBorderColor);
                    }
                    finally
                    {
                        try { if (topBorder != null) Marshal.ReleaseComObject(topBorder); } catch { }
                        try { if (totalRow != null) Marshal.ReleaseComObject(totalRow); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用汇总行样式失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用内边框样式
        /// </summary>
        private static void ApplyInnerBorders(Table table, string borderStyle, string borderColor, bool horizontal, bool vertical, WordHeaderInfo headerInfo)
        {
            // Draws inner lines as per-row bottom edges and per-cell right edges. The row loop
            // includes DataEndRow, so the bottom edge of the last data row is set as well. A
            // direction that is turned off is set to none rather than left alone.
            try
            {
                WdColor color = HexToWdColor(borderColor);
                WdLineStyle lineStyle = BorderStyleToWordLineStyle(borderStyle);
                WdLineWidth lineWidth = BorderStyleToWordLineWidth(borderStyle);

                // 有表头时从表头起始行开始，否则从数据起始行开始
                int startRow = headerInfo.HasHeader ? headerInfo.HeaderStartRow : headerInfo.DataStartRow;
                int endRow = headerInfo.DataEndRow;

                // 水平内边框（行之间）
                for (int i = startRow; i <= endRow; i++)
                {
                    try
                    {
                        Row row = null;
                        Border bottomBorder = null;
                        try
                        {
                            row = table.Rows[i];
                            bottomBorder = row.Borders[WdBorderType.wdBorderBottom];
                            bottomBorder.LineStyle = horizontal ? lineStyle : WdLineStyle.wdLineStyleNone;
                            if (horizontal)
                            {
                                bottomBorder.LineWidth = lineWidth;
                                bottomBorder.Color = color;
                            }
                        }
                        finally
                        {
                            try { if (bottomBorder != null) Marshal.ReleaseComObject(bottomBorder); } catch { }
                            try { if (row != null) Marshal.ReleaseComObject(row); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn($"设置内边框失败(行{i}): {ex.Message}");
                    }
                }

                // 垂直内边框（列之间）
                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            int row = cell.RowIndex;
                            int col = cell.ColumnIndex;
                            // Right edges are set only for columns StartColumn..EndColumn-1, so
                            // the table's outer right edge keeps its line. With columns 1..4,
                            // cells in columns 1, 2 and 3 are changed.
                            if (row < startRow || row > endRow || col < headerInfo.StartColumn || col >= headerInfo.EndColumn)
                                continue;

                            Border rightBorder = null;
                            try
                            {
                                rightBorder = cell.Borders[WdBorderType.wdBorderRight];
                                rightBorder.LineStyle = vertical ? lineStyle : WdLineStyle.wdLineStyleNone;
                                if (vertical)
                                {
                                    rightBorder.LineWidth = lineWidth;
                                    rightBorder.Color = color;
                                }
                            }
                            finally
                            {
                                try { if (rightBorder != null) Marshal.ReleaseComObject(rightBorder); } catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warn("设置垂直内边框失败: " + ex.Message);
                        }
                        finally
                        {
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
            catch (Exception ex)
            {
                LogHelper.Error("应用内边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 仅设置内边框颜色（样式已由表格样式应用）
        /// </summary>
        private static void ApplyInnerBordersColorOnly(Table table, string borderColor, bool horizontal, bool vertical, WordHeaderInfo headerInfo)
        {
            // Covers the same rows and columns as ApplyInnerBorders, but changes only colours. A
            // direction that is turned off is left untouched instead of cleared, and per-row and
            // per-cell failures are dropped without logging.
            try
            {
                WdColor color = HexToWdColor(borderColor);
                int startRow = headerInfo.HasHeader ? headerInfo.HeaderStartRow : headerInfo.DataStartRow;
                int endRow = headerInfo.DataEndRow;

                // 水平内边框（行之间）
                for (int i = startRow; i <= endRow; i++)
                {
                    try
                    {
                        if (horizontal)
                        {
                            Row row = null;
                            Border bottomBorder = null;
                            try
                            {
                                row = table.Rows[i];
                                bottomBorder = row.Borders[WdBorderType.wdBorderBottom];
                                bottomBorder.Color = color;
                            }
                            finally
                            {
                                try { if (bottomBorder != null) Marshal.ReleaseComObject(bottomBorder); } catch { }
                                try { if (row != null) Marshal.ReleaseComObject(row); } catch { }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // 垂直内边框（列之间）
                if (vertical)
                {
                    Range tableRange = null;
                    Cells cells = null;
                    try
                    {
                        tableRange = table.Range;
                        cells = tableRange.Cells;
                        for (int count = cells.Count, index = 1; index <= count; index++)
                        {
                            Cell cell = null;
                            try
                            {
                                cell = cells[index];
                                int row = cell.RowIndex;
                                int col = cell.ColumnIndex;
                                if (row < startRow || row > endRow || col < headerInfo.StartColumn || col >= headerInfo.EndColumn)
                                    continue;

                                Border rightBorder = null;
                                try
                                {
                                    rightBorder = cell.Borders[WdBorderType.wdBorderRight];
                                    rightBorder.Color = color;
                                }
                                finally
                                {
                                    try { if (rightBorder != null) Marshal.ReleaseComObject(rightBorder); } catch { }
                                }
                            }
                            catch
                            {
                            }
                            finally
                            {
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
            }
            catch (Exception ex)
            {
                LogHelper.Error("设置内边框颜色失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 清除内边框
        /// </summary>
        private static void ClearInnerBorders(Table table, WordHeaderInfo headerInfo)
        {
            // Clears inner lines in the data rows only, so header rows keep their lines. Like
            // ApplyInnerBorders, it includes the bottom edge of DataEndRow and leaves the right
            // edge of EndColumn alone.
            try
            {
                // 清除数据区域的水平内边框
                for (int i = headerInfo.DataStartRow; i <= headerInfo.DataEndRow; i++)
                {
                    try
                    {
                        Row row = null;
                        Border bottomBorder = null;
                        try
                        {
                            row = table.Rows[i];
                            bottomBorder = row.Borders[WdBorderType.wdBorderBottom];
                            bottomBorder.LineStyle = WdLineStyle.wdLineStyleNone;
                        }
                        finally
                        {
                            try { if (bottomBorder != null) Marshal.ReleaseComObject(bottomBorder); } catch { }
                            try { if (row != null) Marshal.ReleaseComObject(row); } catch { }
                        }
                    }
                    catch
                    {
                    }
                }

                // 清除列之间的垂直内边框
                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            int row = cell.RowIndex;
                            int col = cell.ColumnIndex;
                            if (row < headerInfo.DataStartRow || row > headerInfo.DataEndRow || col < headerInfo.StartColumn || col >= headerInfo.EndColumn)
                                continue;

                            Border rightBorder = null;
                            try
                            {
                                rightBorder = cell.Borders[WdBorderType.wdBorderRight];
                                rightBorder.LineStyle = WdLineStyle.wdLineStyleNone;
                            }
                            finally
                            {
                                try { if (rightBorder != null) Marshal.ReleaseComObject(rightBorder); } catch { }
                            }
                        }
                        catch
                        {
                        }
                        finally
                        {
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
            catch (Exception ex)
            {
                LogHelper.Error("清除内边框失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 应用表格布局（内边距、列宽、行高设置）
        /// </summary>
        private static void ApplyTableLayout(Table table, string layoutType)
        {
            // Gets the Word application here to reach the active document, which the loose preset
            // and EnsureTableFitsPage use to read page width and margins. Errors are logged and
            // rethrown, so HandleApplyLayoutCore sends the failure to the page.
            try
            {
                var wordApp = WordStaHandler.Instance.GetApplication();
                if (wordApp == null)
                {
                    throw new Exception("Word应用程序未初始化");
                }

                Document document = wordApp.ActiveDocument;
                // Under HandleApplyLayoutCore, updating is already off when it is read here. This
                // finally restores that off state, and the caller's own finally brings back the
                // original value.
                bool screenUpdating = true;
                try { screenUpdating = wordApp.ScreenUpdating; } catch { }
                try { wordApp.ScreenUpdating = false; } catch { }

                try
                {
                    int rowCount = table.Rows.Count;
                    int colCount = 0;

                    // 获取最大列数（兼容合并单元格）
                    Range tableRange = null;
                    // For rows holding 4 and 6 cells, colCount becomes 6.
                    Cells cells = null;
                    try
                    {
                        tableRange = table.Range;
                        cells = tableRange.Cells;
                        for (int count = cells.Count, index = 1; index <= count; index++)
                        {
                            Cell cell = null;
                            try
                            {
                                cell = cells[index];
                                colCount = Math.Max(colCount, cell.ColumnIndex);
                            }
                            finally
                            {
                                try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                            }
                        }
                    }
                    finally
                    {
                        try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                        try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                    }

                    // colCount stays 0 only when the cell walk found nothing. Either count below 1
                    // stops the method before any preset runs.
                    if (rowCount < 1 || colCount < 1)
                    {
                        throw new Exception("表格中未发现可处理的单元格。");
                    }

                    // layoutType is compared in lower case. Any name other than compact, medium or
                    // loose throws, which also skips EnsureTableFitsPage.
                    switch (layoutType.ToLower())
                    {
                        case "compact":
                            ApplyCompactLayout(table, rowCount, colCount);
                            break;

                        case "medium":
                            ApplyMediumLayout(table, rowCount, colCount);
                            break;

                        case "loose":
                            ApplyLooseLayout(table, rowCount, colCount, document);
                            break;

                        default:
                            throw new Exception($"未知的布局类型: {layoutType}");
                    }

                    // Runs after every preset, including loose, which has already sized the table
                    // to the printable width.
                    EnsureTableFitsPage(table, document);
                }
                finally
                {
                    try { wordApp.ScreenUpdating = screenUpdating; } catch { }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用表格布局失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Uses the page setup of the first section holding the table, because width and margins
        /// are set per section. If the table range has no section or Word throws, it falls back to
        /// the document's first section.
        /// </summary>
        private static PageSetup GetTablePageSetup(Table table, Document doc)
        {
            try
            {
                Range tableRange = table == null ? null : table.Range;
                if (tableRange != null && tableRange.Sections.Count > 0)
                {
                    return tableRange.Sections[1].PageSetup;
                }
            }
            catch
            {
            }
            return doc.Sections[1].PageSetup;
        }

        /// <summary>
        /// 表格总宽度超出页面可用宽度时按窗口宽度收缩
        /// </summary>
        private static void EnsureTableFitsPage(Table table, Document doc)
        {
            // Compares the widest row, found by adding up its cells' widths, with PageWidth -
            // LeftMargin - RightMargin. Example: a 612 pt page with 72 pt margins leaves 468 pt; a
            // row with cells of 200, 150 and 130 pt totals 480 pt, more than 468.5, so the table
            // is auto-fitted to the window. Every failure is only logged at info level.
            try
            {
                if (table == null || doc == null)
                    return;

                PageSetup pageSetup = GetTablePageSetup(table, doc);
                float availableWidth = pageSetup.PageWidth - pageSetup.LeftMargin - pageSetup.RightMargin;
                if (availableWidth <= 0f)
                    return;

                // Keys are row indices, so cells of one row add up: cells of 100, 120 and 90 pt in
                // row 2 give 310 pt for key 2. A cell that fails to report its width is left out
                // of its row's total.
                var rowWidths = new Dictionary<int, float>();
                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            int rowIndex = cell.RowIndex;
                            float width = cell.Width;
                            rowWidths[rowIndex] = rowWidths.ContainsKey(rowIndex) ? rowWidths[rowIndex] + width : width;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
                finally
                {
                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                }

                // With no measured row there is nothing to compare, so the table is left
                // unchanged.
                if (rowWidths.Count == 0)
                    return;

                float maxRowWidth = 0f;
                foreach (float rowWidth in rowWidths.Values)
                {
                    if (rowWidth > maxRowWidth)
                        maxRowWidth = rowWidth;
                }

                if (maxRowWidth <= availableWidth + 0.5f)
                    return;

                LogHelper.Info($"Word 表格列宽合计 {maxRowWidth:F1}pt > 可用 {availableWidth:F1}pt，按窗口宽度自动收缩");
                try
                {
                    // If Word refuses the window auto-fit, the refusal is logged and the table
                    // keeps its size.
                    table.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitWindow);
                }
                catch (Exception ex)
                {
                    LogHelper.Info("EnsureTableFitsPage AutoFitWindow 失败: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("EnsureTableFitsPage 跳过: " + ex.Message);
            }
        }

        /// <summary>
        /// 应用紧凑布局（最小内边距，自动列宽和行高）
        /// </summary>
        private static void ApplyCompactLayout(Table table, int rowCount, int colCount)
        {
            // Sets 0.5 pt padding on all four sides of every cell, then automatic widths for each
            // column and the table, then automatic row heights. Any unexpected failure is logged
            // and rethrown.
            try
            {
                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            cell.LeftPadding = 0.5f;
                            cell.RightPadding = 0.5f;
                            cell.TopPadding = 0.5f;
                            cell.BottomPadding = 0.5f;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
                finally
                {
                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                }

                // Columns are addressed by index up to colCount. Word refuses Columns[i] on tables
                // with mixed cell widths, and each such failure is skipped, leaving that column's
                // width as it was.
                for (int i = 1; i <= colCount; i++)
                {
                    try
                    {
                        Column column = table.Columns[i];
                        try
                        {
                            column.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
                        }
                        finally
                        {
                            try { if (column != null) Marshal.ReleaseComObject(column); } catch { }
                        }
                    }
                    catch
                    {
                    }
                }

                table.AllowAutoFit = true;
                table.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;

                for (int i = 1; i <= rowCount; i++)
                {
                    try
                    {
                        Row row = table.Rows[i];
                        try
                        {
                            // Automatic height also drops any minimum height set earlier, such as
                            // the 34 pt floor left by the loose preset.
                            row.HeightRule = WdRowHeightRule.wdRowHeightAuto;
                        }
                        finally
                        {
                            try { if (row != null) Marshal.ReleaseComObject(row); } catch { }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用紧凑布局失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 应用适中布局（标准内边距，按内容调整列宽，最小行高24pt）
        /// </summary>
        private static void ApplyMediumLayout(Table table, int rowCount, int colCount)
        {
            // Uses 3 pt left/right and 2 pt top/bottom padding. All widths are reset to automatic,
            // then the table is auto-fitted to content and Columns.AutoFit runs. The two auto-fit
            // calls share one try, so if the first fails the second is skipped.
            try
            {
                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            cell.LeftPadding = 3f;
                            cell.RightPadding = 3f;
                            cell.TopPadding = 2f;
                            cell.BottomPadding = 2f;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
                finally
                {
                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                }

                for (int i = 1; i <= colCount; i++)
                {
                    try
                    {
                        Column column = table.Columns[i];
                        try
                        {
                            column.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
                            // A zero width with the automatic type clears any percentage width
                            // left on the column by the loose preset.
                            column.PreferredWidth = 0f;
                        }
                        finally
                        {
                            try { if (column != null) Marshal.ReleaseComObject(column); } catch { }
                        }
                    }
                    catch
                    {
                    }
                }

                table.AllowAutoFit = true;
                table.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
                table.PreferredWidth = 0f;
                try
                {
                    table.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitContent);
                    table.Columns.AutoFit();
                }
                catch
                {
                }

                for (int i = 1; i <= rowCount; i++)
                {
                    try
                    {
                        Row row = table.Rows[i];
                        try
                        {
                            // AtLeast sets a floor, not a fixed height: a row whose wrapped text
                            // needs 30 pt grows to 30.
                            row.HeightRule = WdRowHeightRule.wdRowHeightAtLeast;
                            row.Height = 24f;
                        }
                        finally
                        {
                            try { if (row != null) Marshal.ReleaseComObject(row); } catch { }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用适中布局失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 应用宽松布局（较大内边距，表格撑满页面宽度，各列等宽，最小行高34pt）
        /// </summary>
        private static void ApplyLooseLayout(Table table, int rowCount, int colCount, Document doc)
        {
            // Column widths are first reset to automatic, then cells get 8 pt left/right and 5 pt
            // top/bottom padding. Next the table is fixed to the printable width in points with
            // auto-fit off, and each column gets an equal share as a percentage.
            try
            {
                for (int i = 1; i <= colCount; i++)
                {
                    try
                    {
                        Column column = table.Columns[i];
                        try
                        {
                            column.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthAuto;
                        }
                        finally
                        {
                            try { if (column != null) Marshal.ReleaseComObject(column); } catch { }
                        }
                    }
                    catch
                    {
                    }
                }

                Range tableRange = null;
                Cells cells = null;
                try
                {
                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    for (int count = cells.Count, index = 1; index <= count; index++)
                    {
                        Cell cell = null;
                        try
                        {
                            cell = cells[index];
                            cell.LeftPadding = 8f;
                            cell.RightPadding = 8f;
                            cell.TopPadding = 5f;
                            cell.BottomPadding = 5f;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            try { if (cell != null) Marshal.ReleaseComObject(cell); } catch { }
                        }
                    }
                }
                finally
                {
                    try { if (cells != null) Marshal.ReleaseComObject(cells); } catch { }
                    try { if (tableRange != null) Marshal.ReleaseComObject(tableRange); } catch { }
                }

                // 计算页面可用宽度
                PageSetup pageSetup = null;
                // availableWidth has no fallback. If GetTablePageSetup or a property read throws,
                // the exception goes to the outer catch, which logs and rethrows it; the finally
                // still releases pageSetup.
                float availableWidth;
                try
                {
                    pageSetup = GetTablePageSetup(table, doc);
                    float pageWidth = pageSetup.PageWidth;
                    float leftMargin = pageSetup.LeftMargin;
                    float rightMargin = pageSetup.RightMargin;
                    availableWidth = pageWidth - leftMargin - rightMargin;
                }
                finally
                {
                    try { if (pageSetup != null) Marshal.ReleaseComObject(pageSetup); } catch { }
                }

                // Auto-fit is turned off so Word keeps the fixed point width instead of resizing
                // the table to its contents.
                table.AllowAutoFit = false;
                table.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPoints;
                table.PreferredWidth = availableWidth;

                // 各列按百分比等宽
                float columnPercent = 100f / colCount;
                // Each column gets 100 / colCount percent: 25 with four columns, 33.333 with
                // three. colCount is at least 1, because ApplyTableLayout rejects an empty table
                // before calling here.
                for (int i = 1; i <= colCount; i++)
                {
                    try
                    {
                        Column column = table.Columns[i];
                        try
                        {
                            column.PreferredWidthType = WdPreferredWidthType.wdPreferredWidthPercent;
                            column.PreferredWidth = columnPercent;
                        }
                        finally
                        {
                            try { if (column != null) Marshal.ReleaseComObject(column); } catch { }
                        }
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // If the table's width ended up more than 1 pt away from availableWidth after
                    // the column widths were set, the width and all the percentages are applied
                    // once more.
                    if (Math.Abs(table.PreferredWidth - availableWidth) > 1f)
                    {
                        table.PreferredWidth = availableWidth;
                        for (int i = 1; i <= colCount; i++)
                        {
                            try
                            {
                                Column column = table.Columns[i];
                                try
                                {
                                    column.PreferredWidth = columnPercent;
                                }
                                finally
                                {
                                    try { if (column != null) Marshal.ReleaseComObject(column); } catch { }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }

                for (int i = 1; i <= rowCount; i++)
                {
                    try
                    {
                        Row row = table.Rows[i];
                        try
                        {
                            // A 34 pt floor: rows with taller content still grow beyond it.
                            row.HeightRule = WdRowHeightRule.wdRowHeightAtLeast;
                            row.Height = 34f;
                        }
                        finally
                        {
                            try { if (row != null) Marshal.ReleaseComObject(row); } catch { }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用宽松布局失败: " + ex.Message, ex);
                throw;
            }
        }
    }
}
