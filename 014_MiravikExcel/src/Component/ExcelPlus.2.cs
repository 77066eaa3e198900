/*
 * Removes hyperlinks from a range while keeping each cell's look, and counts, adds or deletes cell
 * comments for a range, the current selection or a named scope. Most public methods first narrow
 * the range they are given through UsedVisibleRange, LimitSelectionToUsedRange or GetRangeByScope.
 * They then refuse work above a cell cap, walk the cells with ForEachBoundedCell, and in a finally
 * block pass any range they derived to ReleaseDistinctRange together with the range it came from.
 * RemoveHyperlinks also switches off screen updating, events and alerts for the duration and puts
 * the saved values back through RestoreExcelState. Most failures are caught and logged through
 * LogHelper, then turned into skipped cells, zero counts or result objects.
 */
using System;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;

namespace Miravik.Excel.Component
{
    partial class ExcelPlus
    {
        /// <summary>
        ///     移除指定范围内所有单元格的超链接
        /// </summary>
        /// <param name="app">Excel应用程序实例</param>
        /// <param name="rng">目标范围</param>
        public static void RemoveHyperlinks(Application app, Range rng)
        {
            // A null app or range ends the call with nothing changed and nothing to release.
            if (app == null || rng == null)
            {
                return;
            }

            // The work is limited to the range UsedVisibleRange returns for rng with a cap of
            // 200,000 cells (20_0000 is the digit-separated literal 200000); a null result means
            // there is nothing to process.
            var workRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(rng, 20_0000);

            if (workRange == null)
            {
                return;
            }

            // Even after narrowing, a range above 200,000 cells is skipped with a log entry, and
            // workRange is released before returning because it was derived here.
            if (IsRangeCellCountOverLimit(workRange, 20_0000))
            {
                Miravik.Common.LogHelper.Info($"删除超链接区域过大，已跳过。当前上限为 {20_0000} 个单元格");
                ReleaseDistinctRange(workRange, rng);
                return;
            }

            // Two whole-range reads decide whether the per-cell scan can be skipped: HasFormula
            // read as true, false or null for a mix, and the range's hyperlink count.
            var hasUniformFormulaState = TryReadUniformHasFormula(workRange);
            long hyperlinkCount;
            try
            {
                hyperlinkCount = workRange.Hyperlinks == null ? 0 : workRange.Hyperlinks.Count;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("读取区域超链接数量失败，按可能存在超链接继续: " + ex.Message);
                // -1 marks an unreadable count; since it is not 0, the skip test below fails and
                // the scan still runs.
                hyperlinkCount = -1;
            }

            // Only a range where no cell has a formula (false, not null) and the count is exactly
            // 0 is skipped. Example: a range holding one HYPERLINK formula reads true or null, so
            // it is scanned whatever the count, because formula links are handled separately
            // below.
            if (hasUniformFormulaState == false && hyperlinkCount == 0)
            {
                Miravik.Common.LogHelper.Info("目标范围内没有公式也没有超链接，跳过删除超链接的逐格扫描");
                ReleaseDistinctRange(workRange, rng);
                return;
            }

            // The three application flags are captured before anything is changed, so the finally
            // block can put back exactly the caller's settings, even when the scan throws.
            var originalScreenUpdating = app.ScreenUpdating;
            var originalEnableEvents = app.EnableEvents;
            var originalDisplayAlerts = app.DisplayAlerts;

            try
            {
                // With repainting, event handlers and alert dialogs off for the batch, per-cell
                // writes do not redraw, fire workbook events or stop on a prompt.
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                app.DisplayAlerts = false;

                // Each cell is handled in two independent stages: a HYPERLINK formula is first
                // replaced by its value, then any Hyperlink objects are deleted. The outer try
                // inside the lambda keeps one failing cell from stopping the rest.
                ForEachBoundedCell(workRange, cell =>
                {
                    try
            {
                if (cell == null)
                {
                    return;
                }

                // 首先检查是否是HYPERLINK公式
                if (cell.HasFormula == true)
                {
                    // A formula that is not a string becomes empty, so the prefix test below
                    // simply fails; 11 is the length of "=HYPERLINK(", and the match ignores case
                    // and leading spaces.
                    var formula = cell.Formula as string ?? string.Empty;
                    // 检查公式是否以HYPERLINK开头
                    if (formula.Length >= 11 && formula.TrimStart().StartsWith("=HYPERLINK(", StringComparison.OrdinalIgnoreCase))
                    {
                        // 保存当前单元格的格式
                        var originalInteriorColor = (int)(cell.Interior.Color);
                        // These colour reads are cast to int outside any inner try, so if a cast
                        // throws, the lambda's outer catch logs it and the cell is left untouched.
                        var originalFontColor = (int)(cell.Font.Color);
                        var originalFontName = cell.Font.Name;
                        var originalFontSize = cell.Font.Size;
                        var originalFontBold = cell.Font.Bold;
                        var originalFontItalic = cell.Font.Italic;
                        var originalFontUnderline = cell.Font.Underline;
                        var originalHorizontalAlignment = cell.HorizontalAlignment;
                        var originalVerticalAlignment = cell.VerticalAlignment;
                        // NumberFormat is read into a string; a null or empty value is not written
                        // back later.
                        string originalNumberFormat = cell.NumberFormat;
                        var originalWrapText = cell.WrapText;

                        // The border defaults mean no border. Each has* flag turns true only when
                        // its edge's line style reads as something other than none, and only
                        // flagged edges are rewritten after conversion.
                        var originalBottomLineStyle = XlLineStyle.xlLineStyleNone;
                        int originalBottomColor = 0;
                        var originalBottomWeight = XlBorderWeight.xlThin;
                        var originalTopLineStyle = XlLineStyle.xlLineStyleNone;
                        int originalTopColor = 0;
                        var originalTopWeight = XlBorderWeight.xlThin;
                        var originalLeftLineStyle = XlLineStyle.xlLineStyleNone;
                        int originalLeftColor = 0;
                        var originalLeftWeight = XlBorderWeight.xlThin;
                        var originalRightLineStyle = XlLineStyle.xlLineStyleNone;
                        int originalRightColor = 0;
                        var originalRightWeight = XlBorderWeight.xlThin;
                        var hasOriginalBottomBorder = false;
                        var hasOriginalTopBorder = false;
                        var hasOriginalLeftBorder = false;
                        var hasOriginalRightBorder = false;

                        // All four edges are read in one try, in the order left, right, top,
                        // bottom. A failure on one edge leaves that edge and the ones after it at
                        // their defaults and unflagged.
                        try
                        {
                            var leftBorder = cell.Borders[XlBordersIndex.xlEdgeLeft];
                            originalLeftLineStyle = (XlLineStyle)leftBorder.LineStyle;
                            originalLeftColor = (int)leftBorder.Color;
                            originalLeftWeight = (XlBorderWeight)leftBorder.Weight;
                            hasOriginalLeftBorder = originalLeftLineStyle != XlLineStyle.xlLineStyleNone;

                            var rightBorder = cell.Borders[XlBordersIndex.xlEdgeRight];
                            originalRightLineStyle = (XlLineStyle)rightBorder.LineStyle;
                            originalRightColor = (int)rightBorder.Color;
                            originalRightWeight = (XlBorderWeight)rightBorder.Weight;
                            hasOriginalRightBorder = originalRightLineStyle != XlLineStyle.xlLineStyleNone;

                            var topBorder = cell.Borders[XlBordersIndex.xlEdgeTop];
                            originalTopLineStyle = (XlLineStyle)topBorder.LineStyle;
                            originalTopColor = (int)topBorder.Color;
                            originalTopWeight = (XlBorderWeight)topBorder.Weight;
                            hasOriginalTopBorder = originalTopLineStyle != XlLineStyle.xlLineStyleNone;

                            var bottomBorder = cell.Borders[XlBordersIndex.xlEdgeBottom];
                            originalBottomLineStyle = (XlLineStyle)bottomBorder.LineStyle;
                            originalBottomColor = (int)bottomBorder.Color;
                            originalBottomWeight = (XlBorderWeight)bottomBorder.Weight;
                            hasOriginalBottomBorder = originalBottomLineStyle != XlLineStyle.xlLineStyleNone;
                        }
                        catch (Exception ex)
                        {
                            Miravik.Common.LogHelper.Info("删除公式超链接前读取边框失败，继续处理: " + ex.Message);
                        }

                        // Writing Value2 back onto itself replaces the formula with its current
                        // calculated value, which is what removes the formula-based link; for
                        // example =HYPERLINK(A1,"Open") becomes the constant text Open.
                        var valueBeforeConversion = cell.Value2;
                        cell.Value2 = valueBeforeConversion;

                        // The captured format is written back after the conversion, and colours
                        // are skipped when the read value was -1. A failure here leaves the cell
                        // converted with only part of its format restored.
                        try
                        {
                            if (originalInteriorColor != -1)
                            {
                                cell.Interior.Color = originalInteriorColor;
                            }

                            if (originalFontColor != -1)
                            {
                                cell.Font.Color = originalFontColor;
                            }

                            cell.Font.Name = originalFontName;
                            cell.Font.Size = originalFontSize;
                            cell.Font.Bold = originalFontBold;
                            cell.Font.Italic = originalFontItalic;
                            cell.Font.Underline = originalFontUnderline;
                            cell.HorizontalAlignment = originalHorizontalAlignment;
                            cell.VerticalAlignment = originalVerticalAlignment;
                            if (!String.IsNullOrEmpty(originalNumberFormat))
                            {
                                cell.NumberFormat = originalNumberFormat;
                            }
                            cell.WrapText = originalWrapText;

                            // Borders are restored in their own try, so a border error is not
                            // logged as a format failure. The edge test repeats the flag
                            // condition, so only edges that had a line are rewritten.
                            try
                            {
                                if (hasOriginalLeftBorder && originalLeftLineStyle != XlLineStyle.xlLineStyleNone)
                                {
                                    cell.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = originalLeftLineStyle;
                                    cell.Borders[XlBordersIndex.xlEdgeLeft].Color = originalLeftColor;
                                    cell.Borders[XlBordersIndex.xlEdgeLeft].Weight = originalLeftWeight;
                                }

                                if (hasOriginalRightBorder && originalRightLineStyle != XlLineStyle.xlLineStyleNone)
                                {
                                    cell.Borders[XlBordersIndex.xlEdgeRight].LineStyle = originalRightLineStyle;
                                    cell.Borders[XlBordersIndex.xlEdgeRight].Color = originalRightColor;
                                    cell.Borders[XlBordersIndex.xlEdgeRight].Weight = originalRightWeight;
                                }

                                if (hasOriginalTopBorder && originalTopLineStyle != XlLineStyle.xlLineStyleNone)
                                {
                                    cell.Borders[XlBordersIndex.xlEdgeTop].LineStyle = originalTopLineStyle;
                                    cell.Borders[XlBordersIndex.xlEdgeTop].Color = originalTopColor;
                                    cell.Borders[XlBordersIndex.xlEdgeTop].Weight = originalTopWeight;
                                }

                                if (hasOriginalBottomBorder && originalBottomLineStyle != XlLineStyle.xlLineStyleNone)
                                {
                                    cell.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = originalBottomLineStyle;
                                    cell.Borders[XlBordersIndex.xlEdgeBottom].Color = originalBottomColor;
                                    cell.Borders[XlBordersIndex.xlEdgeBottom].Weight = originalBottomWeight;
                                }
                            }
                            catch (Exception ex)
                            {
                                Miravik.Common.LogHelper.Info("公式超链接转值后恢复边框失败，继续处理: " + ex.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            Miravik.Common.LogHelper.Info("公式超链接转值后恢复格式失败，继续处理: " + ex.Message);
                        }
                    }
                }

                // 处理常规超链接
                int cellHyperlinkCount = 0;
                // This stage runs for every cell, including ones just converted from a formula; a
                // count that cannot be read skips only this stage for that cell.
                try
                {
                    cellHyperlinkCount = cell.Hyperlinks.Count;
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info("读取单元格超链接数量失败，跳过该单元格: " + ex.Message);
                    return;
                }

                // Hyperlink objects are removed with Hyperlinks.Delete, with the cell's formatting
                // captured first and written back afterwards.
                if (cellHyperlinkCount > 0)
                {
                    // 临时保存格式
                    // 判断是否有单元格边框
                    bool hasBorder = false;
                    // hasBorder is true when any edge's line style is not none; if reading throws
                    // it stays false, and no border values are captured or restored.
                    try
                    {
                        hasBorder =
                            (XlLineStyle)cell.Borders[XlBordersIndex.xlEdgeLeft].LineStyle != XlLineStyle.xlLineStyleNone ||
                            (XlLineStyle)cell.Borders[XlBordersIndex.xlEdgeRight].LineStyle != XlLineStyle.xlLineStyleNone ||
                            (XlLineStyle)cell.Borders[XlBordersIndex.xlEdgeTop].LineStyle != XlLineStyle.xlLineStyleNone ||
                            (XlLineStyle)cell.Borders[XlBordersIndex.xlEdgeBottom].LineStyle != XlLineStyle.xlLineStyleNone;
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Info("删除超链接前检查边框失败，按无显式边框继续: " + ex.Message);
                    }

                    // As in the formula stage, these reads sit outside a try, so an error here
                    // skips the cell before its hyperlinks are deleted.
                    var interiorColor = (int)(cell.Interior.Color);
                    var fontColor = (int)(cell.Font.Color);
                    var fontName = cell.Font.Name;
                    var fontSize = cell.Font.Size;
                    var fontBold = cell.Font.Bold;
                    var fontItalic = cell.Font.Italic;
                    var fontUnderline = cell.Font.Underline;
                    // A single underline is treated as link styling: when it is found, the restore
                    // step sets the underline to none instead of writing it back, so a cell
                    // underlined single before deletion ends up with no underline.
                    bool isHyperlinkUnderline = false;
                    try
                    {
                        // Font.Underline comes back as an object. Both an enum value and a plain
                        // int are compared against the single-underline style, and any other type
                        // leaves the flag false.
                        if (fontUnderline is XlUnderlineStyle underlineStyle)
                        {
                            isHyperlinkUnderline =
                                underlineStyle == XlUnderlineStyle.xlUnderlineStyleSingle;
                        }
                        else if (fontUnderline is int underlineValue)
                        {
                            isHyperlinkUnderline =
                                underlineValue == (int)XlUnderlineStyle.xlUnderlineStyleSingle;
                        }
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Info("删除超链接前读取字体下划线失败，按非超链接下划线处理: " + ex.Message);
                        isHyperlinkUnderline = false;
                    }
                    var horizontalAlignment = cell.HorizontalAlignment;
                    var verticalAlignment = cell.VerticalAlignment;
                    string numberFormat = cell.NumberFormat;
                    var wrapText = cell.WrapText;

                    var borderBottomLineStyle = XlLineStyle.xlLineStyleNone;
                    int borderBottomColor = 0;
                    var borderBottomWeight = XlBorderWeight.xlThin;
                    var borderTopLineStyle = XlLineStyle.xlLineStyleNone;
                    int borderTopColor = 0;
                    var borderTopWeight = XlBorderWeight.xlThin;
                    var borderLeftLineStyle = XlLineStyle.xlLineStyleNone;
                    int borderLeftColor = 0;
                    var borderLeftWeight = XlBorderWeight.xlThin;
                    var borderRightLineStyle = XlLineStyle.xlLineStyleNone;
                    int borderRightColor = 0;
                    var borderRightWeight = XlBorderWeight.xlThin;
                    var hasBorderBottom = false;
                    var hasBorderTop = false;
                    var hasBorderLeft = false;
                    var hasBorderRight = false;

                    // Edge details are read only when hasBorder is set, which saves four edge
                    // reads for cells without borders.
                    if (hasBorder)
                    {
                        try
                        {
                            var borderLeft = cell.Borders[XlBordersIndex.xlEdgeLeft];
                            borderLeftLineStyle = (XlLineStyle)(borderLeft.LineStyle);
                            borderLeftColor = (int)(borderLeft.Color);
                            borderLeftWeight = (XlBorderWeight)(borderLeft.Weight);
                            hasBorderLeft = (borderLeftLineStyle != XlLineStyle.xlLineStyleNone);

                            var borderRight = cell.Borders[XlBordersIndex.xlEdgeRight];
                            borderRightLineStyle = (XlLineStyle)(borderRight.LineStyle);
                            borderRightColor = (int)(borderRight.Color);
                            borderRightWeight = (XlBorderWeight)(borderRight.Weight);
                            hasBorderRight = (borderRightLineStyle != XlLineStyle.xlLineStyleNone);

                            var borderTop = cell.Borders[XlBordersIndex.xlEdgeTop];
                            borderTopLineStyle = (XlLineStyle)(borderTop.LineStyle);
                            borderTopColor = (int)(borderTop.Color);
                            borderTopWeight = (XlBorderWeight)(borderTop.Weight);
                            hasBorderTop = (borderTopLineStyle != XlLineStyle.xlLineStyleNone);

                            var borderBottom = cell.Borders[XlBordersIndex.xlEdgeBottom];
                            borderBottomLineStyle = (XlLineStyle)(borderBottom.LineStyle);
                            borderBottomColor = (int)(borderBottom.Color);
                            borderBottomWeight = (XlBorderWeight)(borderBottom.Weight);
                            hasBorderBottom = (borderBottomLineStyle != XlLineStyle.xlLineStyleNone);
                        }
                        catch (Exception ex)
                        {
                            Miravik.Common.LogHelper.Info("删除超链接前读取边框失败，继续处理: " + ex.Message);
                        }
                    }

                    // 删除超链接
                    try
                    {
                        // After the first Delete, the loop rechecks the count and deletes again up
                        // to three more times, stopping at 0 or when the recheck throws. Example:
                        // if the links are gone after the first call, attempt stays 0 and nothing
                        // is logged; needing all three extra deletes gives attempt 3 and logs the
                        // warning below.
                        cell.Hyperlinks.Delete();

                        const int maxAttempts = 3;
                        int attempt = 0;
                        while (attempt < maxAttempts)
                        {
                            try
                            {
                                if (cell.Hyperlinks.Count == 0)
                                {
                                    break;
                                }

                                cell.Hyperlinks.Delete();
                                attempt++;
                            }
                            catch (Exception ex)
                            {
                                Miravik.Common.LogHelper.Info("删除超链接后复查失败，按已删除继续: " + ex.Message);
                                break;
                            }
                        }

                        if (attempt >= maxAttempts)
                        {
                            Miravik.Common.LogHelper.Info($"尝试删除超链接{maxAttempts}次后，单元格仍有超链接");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is logged as an error, but the format restore below
                        // still runs.
                        Miravik.Common.LogHelper.Error("删除超链接失败: " + ex.Message, ex);
                    }

                    // 恢复格式
                    try
                    {
                        // Colours read as -1 are not written back; the other captured properties
                        // are written unconditionally, apart from an empty number format.
                        if (interiorColor != -1)
                        {
                            cell.Interior.Color = interiorColor;
                        }
                        if (fontColor != -1)
                        {
                            cell.Font.Color = fontColor;
                        }

                        cell.Font.Name = fontName;
                        cell.Font.Size = fontSize;
                        cell.Font.Bold = fontBold;
                        cell.Font.Italic = fontItalic;
                        if (isHyperlinkUnderline)
                        {
                            cell.Font.Underline = XlUnderlineStyle.xlUnderlineStyleNone;
                        }
                        else
                        {
                            cell.Font.Underline = fontUnderline;
                        }

                        cell.HorizontalAlignment = horizontalAlignment;
                        cell.VerticalAlignment = verticalAlignment;
                        if (!String.IsNullOrEmpty(numberFormat))
                        {
                            cell.NumberFormat = numberFormat;
                        }
                        cell.WrapText = wrapText;

                        // Only edges flagged as having a line are rewritten; edges that had none
                        // are left as they are after the deletion.
                        if (hasBorder)
                        {
                            try
                            {
                                if (hasBorderLeft)
                                {
                                    cell.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = borderLeftLineStyle;
                                    cell.Borders[XlBordersIndex.xlEdgeLeft].Color = borderLeftColor;
                                    cell.Borders[XlBordersIndex.xlEdgeLeft].Weight = borderLeftWeight;
                                }

                                if (hasBorderRight)
                                {
                                    cell.Borders[XlBordersIndex.xlEdgeRight].LineStyle = borderRightLineStyle;
                                    cell.Borders[XlBordersIndex.xlEdgeRight].Color = borderRightColor;
                                    cell.Borders[XlBordersIndex.xlEdgeRight].Weight = borderRightWeight;
                                }

                                if (hasBorderTop)
                                {
                                    cell.Borders[XlBordersIndex.xlEdgeTop].LineStyle = borderTopLineStyle;
                                    cell.Borders[XlBordersIndex.xlEdgeTop].Color = borderTopColor;
                                    cell.Borders[XlBordersIndex.xlEdgeTop].Weight = borderTopWeight;
                                }

                                if (hasBorderBottom)
                                {
                                    cell.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = borderBottomLineStyle;
                                    cell.Borders[XlBordersIndex.xlEdgeBottom].Color = borderBottomColor;
                                    cell.Borders[XlBordersIndex.xlEdgeBottom].Weight = borderBottomWeight;
                                }
                            }
                            catch (Exception ex)
                            {
                                Miravik.Common.LogHelper.Info("删除超链接后恢复边框失败，继续处理: " + ex.Message);
                            }
                        }

                        // 检查是否还有残留的超链接并再次删除
                        try
                        {
                            // After the format is written back, the count is checked once more,
                            // and any hyperlinks found are deleted again without restoring the
                            // format a second time.
                            if (cell.Hyperlinks.Count > 0)
                            {
                                Miravik.Common.LogHelper.Info($"恢复格式后，单元格又出现了 {cell.Hyperlinks.Count} 个超链接，再次删除");
                                cell.Hyperlinks.Delete();
                            }
                        }
                        catch (Exception ex)
                        {
                            Miravik.Common.LogHelper.Info("恢复格式后检查超链接失败，继续处理: " + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Info("删除超链接后恢复格式失败，继续处理: " + ex.Message);
                    }
                }
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Info("删除超链接单元格处理失败，继续处理: " + ex.Message);
                    }
                });

                // A single application-wide Calculate runs after the scan has turned formulas into
                // values; if it fails, the error is logged and ignored.
                try
                {
                    app.Calculate();
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info("删除超链接后统一重算失败，已跳过: " + ex.Message);
                }
            }
            finally
            {
                // Once the flags have been changed, they are restored and workRange released on
                // every path, including when the scan throws.
                RestoreExcelState(app, originalScreenUpdating, originalEnableEvents, originalDisplayAlerts, "删除超链接");
                ReleaseDistinctRange(workRange, rng);
            }

        }

        /// <summary>
        /// Reads Range.HasFormula, which Excel reports as true when every cell has a formula, false
        /// when none has, and a non-bool value for a mix. Mixed and failed reads both map to null,
        /// so callers treat the range as possibly containing formulas.
        /// </summary>
        private static bool? TryReadUniformHasFormula(Range rng)
        {
            try
            {
                var value = rng.HasFormula;
                return value is bool boolValue ? (bool?)boolValue : null;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("读取区域公式状态失败，按混合状态处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes back the three captured application flags. A null app is ignored and a failure is
        /// logged with context naming the operation, so this call does not throw out of a finally
        /// block.
        /// </summary>
        private static void RestoreExcelState(Application app, bool screenUpdating, bool enableEvents, bool displayAlerts, string context)
        {
            try
            {
                if (app == null)
                {
                    return;
                }

                app.ScreenUpdating = screenUpdating;
                app.EnableEvents = enableEvents;
                app.DisplayAlerts = displayAlerts;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("恢复" + context + " Excel 状态失败: " + ex.Message, ex);
            }
        }
        /// <summary>
        /// 获取指定范围内的批注统计信息
        /// </summary>
        public static CommentStatistics GetCommentStatistics(Application app, Range range)
        {
            // result is returned even when the try throws; an exception before its fields are set
            // returns it with default values.
            var result = new CommentStatistics();
            // commentRange is declared outside the try so the finally block can release it
            // whatever happens.
            Range commentRange = null;

            try
            {
                if (app == null || range == null)
                {
                    result.TotalCells = 0;
                    result.CellsWithComments = 0;
                    result.CellsWithoutComments = 0;
                    result.CommentCoveragePercentage = 0;
                    return result;
                }

                // The total comes from GetRangeCellCount as a long, and ToBoundedInt converts it
                // for the int fields; the limit test uses the long value.
                long totalCountLong = GetRangeCellCount(range);
                int totalCount = ToBoundedInt(totalCountLong);

                // Above 200,000 cells no comment lookup is done and every cell is reported as
                // without a comment. Example: 250,000 cells gives TotalCells 250,000,
                // CellsWithComments 0 and coverage 0.
                if (totalCountLong > 200000L)
                {
                    result.TotalCells = totalCount;
                    result.CellsWithComments = 0;
                    result.CellsWithoutComments = totalCount;
                    result.CommentCoveragePercentage = 0;
                    return result;
                }

                int commentCount = 0;

                try
                {
                    // SpecialCellsWithin is asked for the comment cells inside range; a failure is
                    // logged and counted as no comments.
                    commentRange = Miravik.Common.ExcelFunction.SpecialCellsWithin(
                        app,
                        range,
                        XlCellType.xlCellTypeComments,
                        null);
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info("统计批注时读取批注单元格失败，按无批注处理: " + ex.Message);
                    commentRange = null;
                }

                // Comment cells can form several areas, so each area's cell count is added with
                // AddBounded, with Areas indexed from 1. When HasSupportedAreaCount rejects the
                // range, the count stays 0.
                if (commentRange != null && HasSupportedAreaCount(commentRange))
                {
                    int areaCount = GetAreaCount(commentRange);
                    for (int i = 1; i <= areaCount; i++)
                    {
                        Microsoft.Office.Interop.Excel.Range area = null;

                        area = GetArea(commentRange, i);
                        commentCount = AddBounded(commentCount, GetRangeCellCount(area));
                    }
                }
                else if (commentRange != null)
                {
                    Miravik.Common.LogHelper.Info("统计批注时批注单元格区域过于碎片，已跳过逐 Area 统计。");
                }

                result.TotalCells = totalCount;
                result.CellsWithComments = commentCount;
                result.CellsWithoutComments = totalCount - commentCount;
                // Coverage is a percentage rounded to two decimals, and 0 for an empty range.
                // Example: 1 comment cell out of 3 gives 33.333..., rounded to 33.33; 3 out of 8
                // gives 37.5.
                result.CommentCoveragePercentage = totalCount > 0
                    ? Math.Round((double)commentCount / totalCount * 100, 2)
                    : 0;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("GetCommentStatistics 异常: " + ex.Message, ex);
            }
            finally
            {
                // commentRange is handed to ReleaseDistinctRange with range as the second
                // argument; range itself is not released here.
                ReleaseDistinctRange(commentRange, range);
            }

            return result;
        }

        /// <summary>
        /// 为指定范围内的所有单元格添加批注
        /// </summary>
        public static int AddCommentsToRange(Application app, Range range, string commentText, int shapeType = 0)
        {
            // Returns the number of cells that got a comment. A null app or range, empty text, a
            // null narrowed range or one over MAX_COMMENT_INSERT_CELLS all give 0.
            int successCount = 0;
            Range workRange = null;

            try
            {
                if (app == null || range == null || string.IsNullOrEmpty(commentText))
                {
                    return 0;
                }

                workRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(range, MAX_COMMENT_INSERT_CELLS);
                if (workRange == null)
                {
                    return 0;
                }

                if (IsRangeCellCountOverLimit(workRange, MAX_COMMENT_INSERT_CELLS))
                {
                    Miravik.Common.LogHelper.Info($"AddCommentsToRange 跳过过大区域: {GetRangeCellCount(workRange)} cells");
                    return 0;
                }

                // Each cell gets the same text, a shape type cast from the int argument and text
                // aligned top-left. successCount rises only after all four steps succeed for that
                // cell, and the lambda itself catches nothing, unlike the per-cell try in
                // DeleteNotesAndComments.
                ForEachBoundedCell(workRange, cell =>
                {
                    var comment = cell.AddComment(commentText);
                    comment.Shape.AutoShapeType = (MsoAutoShapeType)shapeType;
                    comment.Shape.TextFrame.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                    comment.Shape.TextFrame.VerticalAlignment = XlVAlign.xlVAlignTop;
                    successCount++;
                });
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("AddCommentsToRange 异常: " + ex.Message, ex);
            }
            finally
            {
                ReleaseDistinctRange(workRange, range);
            }

            return successCount;
        }

        /// <summary>
        /// 为指定范围内的所有单元格添加右列内容批注
        /// 只有当右列单元格不为空时才会添加批注
        /// </summary>
        public static int AddRightColumnComments(Application app, Range range, string prefix = "", bool appendRight = false, int shapeType = 0)
        {
            // Counts the cells that got a comment; every early exit returns 0.
            int successCount = 0;
            Range workRange = null;
            Range cellsWithRightContent = null;

            try
            {
                if (app == null || range == null)
                {
                    return 0;
                }

                workRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(range, MAX_COMMENT_INSERT_CELLS);
                if (workRange == null)
                {
                    return 0;
                }

                if (IsRangeCellCountOverLimit(workRange, MAX_COMMENT_INSERT_CELLS))
                {
                    Miravik.Common.LogHelper.Info($"AddRightColumnComments 跳过过大区域: {GetRangeCellCount(workRange)} cells");
                    return 0;
                }

                // The cells to visit come from GetCellsWithRightContent applied to workRange; a
                // null result ends the call with 0.
                cellsWithRightContent = GetCellsWithRightContent(app, workRange);
                if (cellsWithRightContent == null)
                {
                    return 0;
                }

                ForEachBoundedCell(cellsWithRightContent, cell =>
                {
                    // The value one column to the right is rechecked for each cell: null, or a
                    // value whose text is empty, skips the cell without counting it.
                    var rightValue = cell.Offset[0, 1].Value2;
                    if (rightValue == null || string.IsNullOrEmpty(rightValue.ToString()))
                    {
                        return;
                    }

                    string commentText = string.Empty;
                    // With appendRight, the comment is the cell's own value followed by the right
                    // value, and prefix is ignored; otherwise it is the right value with the
                    // optional prefix in front. Example: cell "Qty", right value 5 and prefix
                    // "Note: " give "Qty5" with appendRight and "Note: 5" without.
                    if (appendRight)
                    {
                        commentText = Convert.ToString(cell.Value2) + Convert.ToString(rightValue);
                    }
                    else
                    {
                        commentText = Convert.ToString(rightValue);
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            commentText = prefix + commentText;
                        }
                    }

                    var comment = cell.AddComment(commentText);
                    comment.Shape.AutoShapeType = (MsoAutoShapeType)shapeType;
                    comment.Shape.TextFrame.HorizontalAlignment = XlHAlign.xlHAlignLeft;
                    comment.Shape.TextFrame.VerticalAlignment = XlVAlign.xlVAlignTop;
                    successCount++;
                });
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("AddRightColumnComments 异常: " + ex.Message, ex);
            }
            finally
            {
                // The two derived ranges are released in reverse order of creation.
                // cellsWithRightContent is released against workRange, skipped when it is the very
                // object the caller passed, then workRange is released against range.
                if (!ReferenceEquals(cellsWithRightContent, range))
                {
                    ReleaseDistinctRange(cellsWithRightContent, workRange);
                }
                ReleaseDistinctRange(workRange, range);
            }

            return successCount;
        }

        public static CommentOperationResult AddRightColumnCommentToSelection(Application app, string prefix = "", bool appendRight = false, int shapeType = 0)
        {
            // Wraps AddRightColumnComments for the active selection and reports the outcome as
            // Success, Message and AffectedCells instead of a bare count.
            var result = new CommentOperationResult();
            Range originalSelection = null;
            Range range = null;

            try
            {
                if (app == null)
                {
                    result.Success = false;
                    result.Message = "Excel应用程序实例为空";
                    return result;
                }

                // A selection that is not a Range, such as a selected shape, becomes null through
                // the as cast. LimitSelectionToUsedRange then supplies the range to work on, and
                // whenever its result is null the select-cells message is returned.
                originalSelection = app.Selection as Range;
                range = LimitSelectionToUsedRange(app, originalSelection, MAX_COMMENT_INSERT_CELLS);

                if (range == null)
                {
                    result.Success = false;
                    result.Message = "请先选择要添加批注的单元格";
                    return result;
                }

                // The cap is checked here so a message can be returned; AddRightColumnComments
                // narrows the range and checks the cap again on its own.
                if (IsRangeCellCountOverLimit(range, MAX_COMMENT_INSERT_CELLS))
                {
                    result.Success = false;
                    result.Message = $"批注添加区域过大，已跳过。当前上限为 {MAX_COMMENT_INSERT_CELLS} 个单元格";
                    return result;
                }

                int affectedCells = AddRightColumnComments(app, range, prefix, appendRight, shapeType);

                // Zero affected cells is reported as a failure, with a message naming empty
                // right-hand cells as a likely reason; AffectedCells is set only on success.
                if (affectedCells > 0)
                {
                    result.Success = true;
                    result.Message = $"成功为 {affectedCells} 个单元格添加右列内容批注";
                    result.AffectedCells = affectedCells;
                }
                else
                {
                    result.Success = false;
                    result.Message = "没有成功添加任何右列内容批注（可能右侧单元格为空）";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "添加右列内容批注时发生错误: " + ex.Message;
                Miravik.Common.LogHelper.Error("AddRightColumnCommentToSelection 异常: " + ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// 删除指定范围内的所有批注（备注）
        /// </summary>
        /// <param name="app">Excel应用程序对象</param>
        /// <param name="scope">删除范围，如"当前单元格"、"选择范围"等</param>
        /// <returns>操作结果，包含成功标志、消息和删除的批注数量</returns>
        public static object DeleteNotesAndComments(Application app, string scope)
        {
            // Both ranges are declared outside the try so the finally block releases them on every
            // return.
            Range rangeToClear = null;
            Range comments = null;

            try
            {
                var deletedCount = 0;
                // GetRangeByScope turns the scope text into a range, with a 200,000-cell limit
                // passed in, and the result is checked against the same limit again.
                rangeToClear = GetRangeByScope(app, scope, 200000L);
                if (rangeToClear == null)
                {
                    return new
                    {
                        Success = false,
                        Message = "无法获取目标范围"
                    };
                }

                if (IsRangeCellCountOverLimit(rangeToClear, 200000L))
                {
                    return new
                    {
                        Success = false,
                        Message = $"批注删除区域过大，已跳过。当前上限为 {200000L} 个单元格"
                    };
                }

                // Finding no comment cells is not an error: the call reports success with
                // DeletedCount 0. Failure results carry only Success and Message, so a caller
                // reading DeletedCount must allow for it being absent.
                comments = GetCommentCells(rangeToClear);
                if (comments == null)
                {
                    return new
                    {
                        Success = true,
                        Message = "已成功删除" + scope + "的批注",
                        DeletedCount = 0
                    };
                }

                // ClearComments runs for each cell inside its own try, so a failing cell is logged
                // and skipped while the rest are still cleared; deletedCount counts cells whose
                // call returned normally.
                ForEachBoundedCell(comments, cell =>
                {
                    try
                    {
                        cell.ClearComments();
                        deletedCount++;
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Info("删除单个批注失败，继续处理: " + ex.Message);
                    }
                });

                return new
                {
                    Success = true,
                    Message = "已成功删除" + scope + "的批注",
                    DeletedCount = deletedCount
                };
            }
            catch (Exception ex)
            {
                // An exception is returned as a failure message and is not logged here.
                return new
                {
                    Success = false,
                    Message = "删除批注失败: " + ex.Message
                };
            }
            finally
            {
                // comments is released against rangeToClear, then rangeToClear itself is released
                // with ReleaseRange, since this method obtained it.
                ReleaseDistinctRange(comments, rangeToClear);
                ReleaseRange(rangeToClear);
            }
        }
    }
}
