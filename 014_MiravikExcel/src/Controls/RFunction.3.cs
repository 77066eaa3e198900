/*
 * Static command methods that each change, query or open tools on an Excel/WPS worksheet through
 * COM interop and report back as a string. Most range commands follow one sequence: resolve the
 * target with GetTargetRange, refuse oversized ranges with IsRangeTooLarge, snapshot the cells for
 * undo, run the interop call, then commit the undo pack under a label. The success text is "执行成功";
 * otherwise the method returns a message. On an exception they call
 * CommitIncompleteBasicOperation, log the error, return a message, and release the target Range in
 * a finally block. Row and column insert and delete also record a structure snapshot and confirm
 * it can be restored exactly before the sheet is touched.
 */
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using Miravik.Mix.Component;
using Miravik.Mix.Controls;
using Miravik.Model;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Globalization;

namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        // "取消保护工作表"
        public static string UnprotectActiveWorksheet(string password = "")
        {
            // The token stays null until UnDoManager.Begin returns. The catch block uses that to
            // tell whether an undo group was opened and needs closing.
            string token = null;
            Worksheet ws = null;
            try
            {
                // ws ends up null when there is no application object or when the active sheet
                // does not cast to Worksheet. Both cases return the not-found message without
                // opening any undo group.
                ws = ExcelHandler.Instance.xlApp?.ActiveSheet as Worksheet;
                if (ws == null)
                {
                    return "未找到当前工作表";
                }

                // The token opens an undo group and is also stored in the shared static
                // UnDoManager.token, which other methods such as RangeInsert and RangeDelete read
                // when recording snapshots.
                token = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = token;

                // The protection state must be recorded before Unprotect runs, or the undo step
                // would only capture the sheet already unprotected. A null password is turned into
                // an empty string for both the snapshot and the call.
                UnDoManager.SnapshotWorksheetProtection(token, ws, password ?? "", false);

                // 执行取消保护
                ws.Unprotect(password ?? "");

                UnDoManager.Commit(token, "撤销 取消保护工作表 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                // If the failure happened before Begin returned, there is no group to close. The
                // generic incomplete-operation commit below still runs either way.
                if (!string.IsNullOrEmpty(token))
                {
                    UnDoManager.Commit(token, "撤销 未完成的取消保护工作表 操作");
                }
                CommitIncompleteBasicOperation("取消保护工作表");
                LogHelper.Error("UnprotectActiveWorksheet失败", ex);
                return ex.Message;
            }
        }

        // "添加下拉验证"
        public static string AddValidationList(string listCsv = "是,否", bool inCellDropdown = true, bool showError = true, string rangeAddress = null)
        {
            // Held outside the try so the finally block can release the COM object on every exit,
            // including the early validation returns.
            Range targetRange = null;
            Microsoft.Office.Interop.Excel.Validation validation = null;
            try
            {
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                // The list check comes after the range is resolved, so an empty list still reports
                // the missing selection first when both are absent.
                if (string.IsNullOrWhiteSpace(listCsv))
                {
                    return "listCsv 不能为空";
                }
                // The size check comes before the snapshot, so a refused range leaves no undo data
                // behind.
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过添加数据验证";
                }
                // The cells are captured before any validation change, so the undo pack can
                // restore the earlier rule set.
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    try
                    {
                        // Any existing rule is removed first so the new list starts from a clean
                        // range. A failure here is only logged, and the Add below still runs.
                        validation = targetRange.Validation;
                        validation.Delete();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("删除旧数据验证失败: " + ex.Message, ex);
                    }

                    // If reading Validation itself threw above, the field is still null, so it is
                    // fetched again. A second failure falls through to the outer catch.
                    if (validation == null)
                    {
                        validation = targetRange.Validation;
                    }

                    // The rule is a list with a stop alert, and listCsv becomes the list source.
                    // For example, "是,否" yields a dropdown with two items, and a stop alert
                    // rejects typed values outside it.
                    validation.Add(
                        XlDVType.xlValidateList,
                        XlDVAlertStyle.xlValidAlertStop,
                        XlFormatConditionOperator.xlBetween,
                        listCsv);
                    validation.InCellDropdown = inCellDropdown;
                    validation.ShowError = showError;
                }
                // This commit uses the UnDoPack helper rather than UnDoManager.Commit with a
                // token. It closes the snapshot taken just above under the given label.
                Miravik.Mix.Common.UnDoPack.Commit("撤销 添加下拉验证");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("添加数据验证");
                LogHelper.Error("AddValidationList失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        // "添加条件格式"
        public static string AddConditionalFormatGreaterThan(double threshold = 100.0, string fillHex = "#FEE2E2", string fontHex = "#991B1B", string rangeAddress = null)
        {
            // fc is kept in an outer variable so the finally block can release the condition
            // object as well as the range.
            Range targetRange = null;
            FormatCondition fc = null;
            try
            {
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                // Each colour is converted with its parameter default passed as the second
                // argument. The conversion happens before the size check, so a conversion error
                // surfaces even for a range that would be refused.
                int fillColor = ToOleColorFromHex(fillHex, "#FEE2E2");
                int fontColor = ToOleColorFromHex(fontHex, "#991B1B");
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过添加条件格式";
                }
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    // The rule highlights cells whose value is greater than the threshold. The
                    // threshold is formatted with the invariant culture, so 1234.5 is passed as
                    // "1234.5" rather than "1234,5" on comma-decimal systems.
                    fc = (FormatCondition)targetRange.FormatConditions.Add(
                        XlFormatConditionType.xlCellValue,
                        XlFormatConditionOperator.xlGreater,
                        threshold.ToString(CultureInfo.InvariantCulture));
                    // Fill and font colours are set on the new condition only, so they show only
                    // while a cell meets the rule.
                    fc.Interior.Color = fillColor;
                    fc.Font.Color = fontColor;
                }
                Miravik.Mix.Common.UnDoPack.Commit("撤销 添加条件格式");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("添加条件格式");
                LogHelper.Error("AddConditionalFormatGreaterThan失败", ex);
                return ex.Message;
            }
            finally
            {
                if (fc != null) ReleaseComObject(fc);
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }

        // "开启筛选"
        public static string ApplyAutoFilter(string rangeAddress = null)
        {
            Range targetRange = null;
            try
            {
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过开启筛选";
                }
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                // No field or criteria are given, so the call sets up the filter on the range
                // without filtering any column.
                targetRange.AutoFilter(Field: System.Type.Missing, Criteria1: System.Type.Missing, Operator: XlAutoFilterOperator.xlAnd, Criteria2: System.Type.Missing, VisibleDropDown: System.Type.Missing);
                Miravik.Mix.Common.UnDoPack.Commit("撤销 开启筛选");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("应用自动筛选");
                LogHelper.Error("ApplyAutoFilter失败", ex);
                // Unlike most methods here, the exception text is not returned. The caller gets a
                // fixed hint about contiguous ranges and headers, and the detail only goes to the
                // log.
                return "当前 Office/WPS 无法为该区域开启筛选，请确认区域为连续表格且表头有效";
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        // "组合行"
        public static string GroupRows(string rangeAddress = null)
        {
            Range targetRange = null;
            try
            {
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过行分组";
                }
                // This second check limits the number of rows touched, separately from the
                // cell-count limit above.
                if (IsStructureOperationTooLarge(targetRange, isColumn: false))
                {
                    return "目标行数过多，已跳过行分组";
                }
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                // Grouping whole rows means a selection such as B3:D5 groups rows 3 through 5
                // across the entire sheet.
                targetRange.EntireRow.Group();
                Miravik.Mix.Common.UnDoPack.Commit("撤销 行分组");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("组合行");
                LogHelper.Error("GroupRows失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        // "取消组合行"
        public static string UnGroupRows(string rangeAddress = null)
        {
            Range targetRange = null;
            try
            {
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过取消行分组";
                }
                if (IsStructureOperationTooLarge(targetRange, isColumn: false))
                {
                    return "目标行数过多，已跳过取消行分组";
                }
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                // Ungroup also works on whole rows. The selection only decides which row span is
                // affected.
                targetRange.EntireRow.Ungroup();
                Miravik.Mix.Common.UnDoPack.Commit("撤销 取消行分组");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("取消组合行");
                LogHelper.Error("UnGroupRows失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        // "组合列"
        public static string GroupColumns(string rangeAddress = null)
        {
            Range targetRange = null;
            try
            {
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过列分组";
                }
                if (IsStructureOperationTooLarge(targetRange, isColumn: true))
                {
                    return "目标列数过多，已跳过列分组";
                }
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                // A selection such as B3:D5 groups whole columns B through D.
                targetRange.EntireColumn.Group();
                Miravik.Mix.Common.UnDoPack.Commit("撤销 列分组");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("组合列");
                LogHelper.Error("GroupColumns失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        // "取消组合列"
        public static string UnGroupColumns(string rangeAddress = null)
        {
            Range targetRange = null;
            try
            {
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过取消列分组";
                }
                if (IsStructureOperationTooLarge(targetRange, isColumn: true))
                {
                    return "目标列数过多，已跳过取消列分组";
                }
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                // Ungrouping applies to the full columns spanned by the selection.
                targetRange.EntireColumn.Ungroup();
                Miravik.Mix.Common.UnDoPack.Commit("撤销 取消列分组");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("取消组合列");
                LogHelper.Error("UnGroupColumns失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        // "创建表格对象"
        public static string CreateListObject(
            string rangeAddress = null,
            bool hasHeaders = true,
            string tableStyleName = "TableStyleMedium2",
            string tableName = null)
        {
            // A ListObject is tried first. If anything inside the inner try fails, plain cell
            // formatting is applied instead, and each path commits its own undo label.
            Range targetRange = null;
            Worksheet worksheet = null;
            ListObject listObject = null;
            try
            {
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                // The sheet is taken from the range rather than the active sheet, so an address on
                // another sheet creates the table there.
                worksheet = targetRange.Worksheet;
                if (worksheet == null)
                {
                    return "未找到工作表";
                }

                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过创建表格对象";
                }
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    try
                    {
                        // ListObjects.Add takes the source type, the source range, a link source,
                        // the header flag and a destination. The single Missing value below fills
                        // both the link-source and destination slots.
                        var listObjects = worksheet.ListObjects;
                        var listObjectSource = XlListObjectSourceType.xlSrcRange;
                        var sourceRange = targetRange;
                        var headersYesNo = hasHeaders ? XlYesNoGuess.xlYes : XlYesNoGuess.xlNo;
                        object destination = System.Type.Missing;
                        listObject = listObjects.Add(listObjectSource, sourceRange, destination, headersYesNo, destination);

                        // A blank style name keeps the table's default style. A name the host
                        // rejects throws into the inner catch.
                        if (!string.IsNullOrWhiteSpace(tableStyleName))
                        {
                            listObject.TableStyle = tableStyleName;
                        }

                        // A blank name keeps the host-assigned table name.
                        if (!string.IsNullOrWhiteSpace(tableName))
                        {
                            listObject.Name = tableName;
                        }

                        // The final table address is appended after a full-width colon. If no
                        // address can be produced, only the plain success text is returned.
                        string tableRange = GetSafeRangeAddressForAi(listObject.Range);
                        Miravik.Mix.Common.UnDoPack.Commit("撤销 创建表格对象");
                        return string.IsNullOrWhiteSpace(tableRange) ? "执行成功" : "执行成功：" + tableRange;
                    }
                    catch (Exception ex)
                    {
                        // This catch also runs when the table was created but setting the style or
                        // name failed. The fallback styling is then applied to the same target
                        // range.
                        LogHelper.Error("创建ListObject失败，已退回兼容表格样式", ex);
                        // Borders, header emphasis and row banding stand in for the table styling
                        // when the host cannot create a table object.
                        ApplyBasicOpsPlainTableStyle(targetRange, hasHeaders);
                        Miravik.Mix.Common.UnDoPack.Commit("撤销 创建兼容表格样式");
                        return "当前 Office/WPS 不支持创建表格对象，已应用兼容表格样式";
                    }
                }
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("创建表格对象");
                LogHelper.Error("CreateListObject失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// Thin continuous borders go on every cell. With headers, the first row becomes bold on a
        /// blue tint. Alternating body rows get a lighter fill.
        /// </summary>
        private static void ApplyBasicOpsPlainTableStyle(Range tableRange, bool hasHeaders)
        {
            if (tableRange == null)
            {
                return;
            }

            Range rows = null;
            try
            {
                tableRange.Borders.LineStyle = XlLineStyle.xlContinuous;
                tableRange.Borders.Weight = XlBorderWeight.xlThin;
                rows = tableRange.Rows as Range;
                // The row count comes from the helper. If it is zero, neither the header styling
                // nor the banding loop runs.
                int rowCount = GetBasicOpsRangeDimensionCount(rows, "兼容表格样式行");
                if (hasHeaders && rowCount >= 1)
                {
                    // Rows are indexed from 1, so rows[1] is the header row.
                    Range firstRow = rows[1] as Range;
                    firstRow.Font.Bold = true;
                    firstRow.Interior.Color = ToOleColorFromHex("#D9E1F2", "#D9E1F2");
                }

                // Banding starts at the second body row and steps by two. With headers and 6 rows,
                // rows 3 and 5 are shaded. Without headers, rows 2, 4 and 6 are shaded.
                for (int rowNumber = hasHeaders ? 3 : 2; rowNumber <= rowCount; rowNumber += 2)
                {
                    Range row = rows[rowNumber] as Range;
                    row.Interior.Color = ToOleColorFromHex("#F2F6FC", "#F2F6FC");
                }
            }
            finally
            {
            }
        }

        // "行列插入"
        public static string RangeInsert(string dimension = "row", string shift = null, int count = 1, string rangeAddress = null)
        {
            // Only targetRange is released in the finally block.
            Range targetRange = null;
            Range insertRange = null;
            Range insertRows = null;
            Range insertColumns = null;
            Worksheet worksheet = null;
            try
            {
                // A count of zero or less is treated as a single insertion.
                if (count <= 0) count = 1;
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过插入行列";
                }
                // Only an exact "column" after trimming and lowercasing selects the column path.
                // Any other text, such as "rows", is handled as rows.
                string dim = (dimension ?? "row").Trim().ToLowerInvariant();
                string defaultShift = dim == "column" ? "right" : "down";
                // Without an explicit shift, rows default to down and columns to right.
                string shiftMode = (shift ?? defaultShift).Trim().ToLowerInvariant();
                // The structure check gets the repeat count, so it can refuse large totals as well
                // as wide selections.
                if (IsStructureOperationTooLarge(targetRange, dim == "column", count))
                {
                    return dim == "column" ? "目标列数或插入总列数过多，已跳过插入列" : "目标行数或插入总行数过多，已跳过插入行";
                }

                XlInsertShiftDirection dir;
                // For columns, only "down" picks the downward shift, and anything else shifts
                // right. For rows, only "right" changes the default downward shift.
                if (dim == "column")
                {
                    dir = shiftMode == "down" ? XlInsertShiftDirection.xlShiftDown : XlInsertShiftDirection.xlShiftToRight;
                }
                else
                {
                    dir = shiftMode == "right" ? XlInsertShiftDirection.xlShiftToRight : XlInsertShiftDirection.xlShiftDown;
                }

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    // Inserts work on whole rows or columns spanning the selection, not just the
                    // selected cells.
                    insertRange = dim == "column" ? targetRange.EntireColumn : targetRange.EntireRow;
                    worksheet = targetRange.Worksheet;
                    if (worksheet == null)
                    {
                        return "未找到工作表";
                    }
                    // The total is computed in long to catch overflow. Three selected rows with
                    // count 4 gives 12 rows, while a product above int.MaxValue is refused.
                    int oneDimensionCount = GetBasicOpsRangeDimensionCount(dim == "column" ? insertRange.Columns : insertRange.Rows, dim == "column" ? "列" : "行");
                    long resultingStructureCount = (long)oneDimensionCount * count;
                    if (oneDimensionCount <= 0 || resultingStructureCount <= 0 || resultingStructureCount > int.MaxValue)
                    {
                        return dim == "column" ? "目标列数或插入总列数无效，已跳过插入列" : "目标行数或插入总行数无效，已跳过插入行";
                    }
                    int insertedStructureCount = (int)resultingStructureCount;
                    // The block starts at the first row or column of the selection, and later
                    // inserts go in at the same index.
                    int startIndex = dim == "column" ? insertRange.Column : insertRange.Row;
                    insertRows = worksheet.Rows;
                    insertColumns = worksheet.Columns;
                    // Sheet limits are read from the host rather than assumed, so they follow
                    // whatever row and column counts the workbook format allows.
                    long maxRows = GetBasicOpsWorksheetDimensionCount(insertRows, "行");
                    long maxColumns = GetBasicOpsWorksheetDimensionCount(insertColumns, "列");
                    // For example, a start at row 5 with 12 rows to insert ends at row 16, which
                    // must not exceed the sheet's row count.
                    long insertedEndIndex = (long)startIndex + (long)insertedStructureCount - 1;
                    // && binds tighter than ||, so this reads as (columns beyond the sheet width)
                    // or (rows beyond the sheet height).
                    if (dim == "column" && insertedEndIndex > maxColumns || dim != "column" && insertedEndIndex > maxRows)
                    {
                        return dim == "column" ? "插入列范围超出工作表边界，已跳过插入列" : "插入行范围超出工作表边界，已跳过插入行";
                    }
                    // The insertion is recorded against the current shared token before the sheet
                    // changes. Insert relies on this structure record and takes no cell snapshot.
                    Miravik.Mix.Common.UnDoManager.SnapshotStructure(
                        Miravik.Mix.Common.UnDoManager.token,
                        worksheet.Name,
                        isRow: dim != "column",
                        startIndex: startIndex,
                        count: insertedStructureCount,
                        isInsert: true);
                    string snapshotDiagnostics;
                    // If the recorded state cannot be restored exactly, the exception stops the
                    // operation before any insert. The catch block returns the diagnostics as the
                    // message.
                    if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(Miravik.Mix.Common.UnDoManager.token, out snapshotDiagnostics))
                    {
                        throw new System.InvalidOperationException("无法建立完整撤销快照，已取消插入行列：" + snapshotDiagnostics);
                    }
                    // Each Insert adds another block of the selection's size at the same position.
                    // Repeating it count times reaches the total checked above, with formatting
                    // copied from the row above or column to the left.
                    for (int i = 0; i < count; i++)
                    {
                        insertRange.Insert(dir, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                    }
                }
                // The undo label depends on whether rows or columns were inserted.
                Miravik.Mix.Common.UnDoPack.Commit(dim == "column" ? "撤销 插入列" : "撤销 插入行");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("插入行列");
                LogHelper.Error("RangeInsert失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }

        // "行列删除"
        public static string RangeDelete(string dimension = "row", string shift = null, int count = 1, string rangeAddress = null)
        {
            // snapshotRange is created here and released in the finally block alongside
            // targetRange.
            Range targetRange = null;
            Range deleteRange = null;
            Range deleteRows = null;
            Range deleteColumns = null;
            Range snapshotRange = null;
            Worksheet worksheet = null;
            try
            {
                // As with insert, a non-positive count means one deletion.
                if (count <= 0) count = 1;
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过删除行列";
                }
                string dim = (dimension ?? "row").Trim().ToLowerInvariant();
                // Without an explicit shift, rows default to up and columns to left.
                string defaultShift = dim == "column" ? "left" : "up";
                string shiftMode = (shift ?? defaultShift).Trim().ToLowerInvariant();
                if (IsStructureOperationTooLarge(targetRange, dim == "column", count))
                {
                    return dim == "column" ? "目标列数或删除总列数过多，已跳过删除列" : "目标行数或删除总行数过多，已跳过删除行";
                }

                XlDeleteShiftDirection dir;
                if (dim == "column")
                {
                    // For columns, only "up" changes the default leftward shift. For rows, only
                    // "left" changes the default upward shift.
                    dir = shiftMode == "up" ? XlDeleteShiftDirection.xlShiftUp : XlDeleteShiftDirection.xlShiftToLeft;
                }
                else
                {
                    dir = shiftMode == "left" ? XlDeleteShiftDirection.xlShiftToLeft : XlDeleteShiftDirection.xlShiftUp;
                }

                using (new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    // Deletion works on whole rows or columns spanning the selection.
                    deleteRange = dim == "column" ? targetRange.EntireColumn : targetRange.EntireRow;
                    worksheet = targetRange.Worksheet;
                    if (worksheet == null)
                    {
                        return "未找到工作表";
                    }
                    // The used range is needed to limit the cell snapshot to the area that
                    // actually holds data.
                    Range usedRange = worksheet.UsedRange;
                    if (usedRange == null)
                    {
                        return "当前工作表没有可删除的已用区域";
                    }
                    // Rows or columns per deletion times the repeat count, computed in long. A
                    // result that is zero, negative or above int.MaxValue is refused.
                    int oneDimensionCount = GetBasicOpsRangeDimensionCount(dim == "column" ? deleteRange.Columns : deleteRange.Rows, dim == "column" ? "列" : "行");
                    long resultingStructureCount = (long)oneDimensionCount * count;
                    if (oneDimensionCount <= 0 || resultingStructureCount <= 0 || resultingStructureCount > int.MaxValue)
                    {
                        return dim == "column" ? "目标列数或删除总列数无效，已跳过删除列" : "目标行数或删除总行数无效，已跳过删除行";
                    }
                    int deletedStructureCount = (int)resultingStructureCount;
                    int startIndex = dim == "column" ? deleteRange.Column : deleteRange.Row;
                    // The last index removed. It must fit in int because it is passed on as a
                    // sheet coordinate.
                    long endIndexLong = (long)startIndex + (long)deletedStructureCount - 1;
                    if (endIndexLong <= 0 || endIndexLong > int.MaxValue)
                    {
                        return dim == "column" ? "删除列范围超出工作表边界，已跳过删除列" : "删除行范围超出工作表边界，已跳过删除行";
                    }
                    int endIndex = (int)endIndexLong;
                    deleteRows = worksheet.Rows;
                    deleteColumns = worksheet.Columns;
                    long maxRows = GetBasicOpsWorksheetDimensionCount(deleteRows, "行");
                    long maxColumns = GetBasicOpsWorksheetDimensionCount(deleteColumns, "列");
                    // The deleted block must lie within the sheet. The same precedence rule as in
                    // insert applies: each dimension is compared only with its own limit.
                    if (dim == "column" && endIndexLong > maxColumns || dim != "column" && endIndexLong > maxRows)
                    {
                        return dim == "column" ? "删除列范围超出工作表边界，已跳过删除列" : "删除行范围超出工作表边界，已跳过删除行";
                    }
                    int usedEndRow;
                    int usedEndColumn;
                    // Both the last used row and the last used column are required. If either
                    // cannot be read, nothing is deleted.
                    if (!TryGetBasicOpsRangeEnd(usedRange, out usedEndRow, out usedEndColumn))
                    {
                        return "无法确认当前工作表已用区域边界，已跳过删除行列";
                    }
                    // The snapshot covers the deleted block intersected with the used rows or
                    // columns. Deleting columns C:D (3 to 4) with used range B2:F40 captures
                    // C2:D40. Deleting rows 5 to 7 captures B5:F7.
                    if (dim == "column")
                    {
                        int usedStartRow = usedRange.Row;
                        snapshotRange = CreateBasicOpsWorksheetRange(worksheet, usedStartRow, startIndex, usedEndRow, endIndex);
                    }
                    else
                    {
                        int usedStartColumn = usedRange.Column;
                        snapshotRange = CreateBasicOpsWorksheetRange(worksheet, startIndex, usedStartColumn, endIndex, usedEndColumn);
                    }
                    // Cell contents go into the undo pack first, then the structure record is
                    // added. Both are in place before the restorability check.
                    SnapshotTargetRange(snapshotRange, captureRowHeight: false);
                    Miravik.Mix.Common.UnDoManager.SnapshotStructure(
                        Miravik.Mix.Common.UnDoManager.token,
                        worksheet.Name,
                        isRow: dim != "column",
                        startIndex: startIndex,
                        count: deletedStructureCount,
                        isInsert: false);
                    string snapshotDiagnostics;
                    // A failed check throws before any Delete call, so the sheet stays untouched
                    // and the diagnostics reach the caller through the catch.
                    if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(Miravik.Mix.Common.UnDoManager.token, out snapshotDiagnostics))
                    {
                        throw new System.InvalidOperationException("无法建立完整撤销快照，已取消删除行列：" + snapshotDiagnostics);
                    }
                    // Each Delete removes a block of the selection's size at the same start, and
                    // later rows or columns shift into place. Two selected columns with count 3
                    // remove six columns, exactly the span captured above.
                    for (int i = 0; i < count; i++)
                    {
                        deleteRange.Delete(dir);
                    }
                }
                Miravik.Mix.Common.UnDoPack.Commit(dim == "column" ? "撤销 删除列" : "撤销 删除行");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("删除行列");
                LogHelper.Error("RangeDelete失败", ex);
                return ex.Message;
            }
            finally
            {
                if (snapshotRange != null) ReleaseComObject(snapshotRange);
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }

        // "全局查找（兼容旧工具名）"
        public static string RangeFindFirst(string what, bool matchCase = false, bool matchEntireCell = false, string rangeAddress = null)
        {
            Range targetRange = null;
            Range foundRange = null;
            try
            {
                // Every failure path returns an empty string, the same as a search with no match,
                // so callers cannot tell the two apart.
                if (string.IsNullOrEmpty(what)) return "";

                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null) return "";
                if (IsRangeTooLarge(targetRange))
                {
                    return "";
                }
                // Matching uses formula text, so searching "SUM" finds a cell containing
                // =SUM(A1:A3). The search runs row by row, and matchEntireCell switches between
                // whole-cell and partial matches. With no After argument, the search begins after
                // the range's top-left cell, so that cell is checked last.
                foundRange = targetRange.Find(
                    What: what,
                    LookIn: XlFindLookIn.xlFormulas,
                    LookAt: matchEntireCell ? XlLookAt.xlWhole : XlLookAt.xlPart,
                    SearchOrder: XlSearchOrder.xlByRows,
                    SearchDirection: XlSearchDirection.xlNext,
                    MatchCase: matchCase,
                    SearchFormat: false);
                if (foundRange == null) return "";
                // The search only reads, so no snapshot or undo commit is made.
                return GetSafeRangeAddressForAi(foundRange, "");
            }
            catch (Exception ex)
            {
                LogHelper.Error("RangeFindFirst失败", ex);
                return "";
            }
            finally
            {
                if (foundRange != null) ReleaseComObject(foundRange);
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }

        // "写入数组公式"
        public static string SetFormulaArray(string formulaArray, string rangeAddress = null, bool ensureLeadingEqual = true)
        {
            Range targetRange = null;
            try
            {
                // A null formula becomes empty. With ensureLeadingEqual set, "SUM(A1:A3*B1:B3)"
                // becomes "=SUM(A1:A3*B1:B3)", and an empty input becomes "=".
                if (formulaArray == null) formulaArray = "";
                if (ensureLeadingEqual && !formulaArray.StartsWith("="))
                {
                    formulaArray = "=" + formulaArray;
                }

                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过写入数组公式";
                }
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                // The whole target range receives one array formula rather than a separate formula
                // per cell.
                targetRange.FormulaArray = formulaArray;
                Miravik.Mix.Common.UnDoPack.Commit("撤销 写入数组公式");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("设置数组公式");
                LogHelper.Error("SetFormulaArray失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }

        // "排序"（兼容旧工具名 SortRange）
        public static string SortRange(string sortColumn = "A", string order = "ascending", bool hasHeader = true, string rangeAddress = null)
        {
            Range targetRange = null;
            Range keyRange = null;
            try
            {
                Application app = ExcelHandler.Instance.xlApp;
                targetRange = GetTargetRange(rangeAddress);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                // A numeric sortColumn is used directly, so "3" means the third column. Text is
                // read as column letters: "c" gives 3, "AB" gives 1*26+2 = 28, and characters
                // other than letters are skipped.
                int colIndex;
                if (!int.TryParse(sortColumn, out colIndex))
                {
                    string col = (sortColumn ?? "A").Trim();
                    // A blank column name falls back to the first column.
                    if (col.Length == 0) col = "A";
                    colIndex = 0;
                    string upperCol = col.ToUpperInvariant();
                    for (int i = 0; i < upperCol.Length; i++)
                    {
                        char c = upperCol[i];
                        if (c >= 'A' && c <= 'Z')
                        {
                            colIndex = colIndex * 26 + (c - 'A' + 1);
                        }
                    }
                    // Text with no letters at all yields 0 and is moved to the first column.
                    if (colIndex <= 0) colIndex = 1;
                }
                // This covers numeric input such as "0" or "-2", which parses as an int and skips
                // the letter branch.
                if (colIndex <= 0) colIndex = 1;

                // Despite its name, this holds the selection's column count. The key index counts
                // from the selection's left edge, so with C1:F20 selected, "B" means column D.
                int startCol = GetBasicOpsRangeColumnCount(targetRange);
                if (colIndex > startCol)
                {
                    return "排序列超出选区范围";
                }

                keyRange = GetBasicOpsRangeColumn(targetRange, colIndex);
                if (keyRange == null)
                {
                    return "排序列无效";
                }

                // Only "descending", in any letter case, sorts high to low. Any other text,
                // including null, sorts ascending.
                XlSortOrder order2 = string.Equals(order, "descending", StringComparison.OrdinalIgnoreCase)
                    ? XlSortOrder.xlDescending
                    : XlSortOrder.xlAscending;
                // The size check comes after the column checks, so an out-of-range key column is
                // reported even for a large selection.
                if (IsRangeTooLarge(targetRange))
                {
                    return "目标区域过大，已跳过排序";
                }
                SnapshotTargetRange(targetRange, captureRowHeight: false);
                using (new ExcelAppContext(app))
                {
                    // Rows are reordered on a single key. The header flag is stated explicitly
                    // rather than guessed, and the pinyin method orders Chinese text by
                    // pronunciation.
                    targetRange.Sort(
                        Key1: keyRange,
                        Order1: order2,
                        Key2: Type.Missing,
                        Type: Type.Missing,
                        Order2: XlSortOrder.xlAscending,
                        Key3: Type.Missing,
                        Order3: XlSortOrder.xlAscending,
                        Header: hasHeader ? XlYesNoGuess.xlYes : XlYesNoGuess.xlNo,
                        OrderCustom: Type.Missing,
                        MatchCase: false,
                        Orientation: XlSortOrientation.xlSortColumns,
                        SortMethod: XlSortMethod.xlPinYin,
                        DataOption1: XlSortDataOption.xlSortNormal,
                        DataOption2: XlSortDataOption.xlSortNormal,
                        DataOption3: XlSortDataOption.xlSortNormal);
                }
                Miravik.Mix.Common.UnDoPack.Commit("撤销 基础排序");
                return "执行成功";
            }
            catch (Exception ex)
            {
                CommitIncompleteBasicOperation("区域排序");
                LogHelper.Error("SortRange失败", ex);
                return ex.Message;
            }
            finally
            {
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// Null values and non-COM objects are skipped. Errors from the release are swallowed, so
        /// calling this in a finally block never replaces the original result or exception.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null || !System.Runtime.InteropServices.Marshal.IsComObject(comObject))
            {
                return;
            }
            try
            {
                // Decrements the runtime-callable wrapper's reference count for the object.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
            }
            catch
            {
                // 忽略释放失败
            }
        }

        /// <summary>
        /// Skips the release when the object is the same reference as its owner. The owner is then
        /// left for its own holder to release, avoiding a second release through this path.
        /// </summary>
        private static void ReleaseDistinctComObject(object comObject, object owner)
        {
            if (comObject == null || object.ReferenceEquals(comObject, owner))
            {
                return;
            }
            ReleaseComObject(comObject);
        }

        #region 导出

        /// <summary>
        /// Only a warning is shown, pointing the user to the host's built-in save-as or PDF export.
        /// No export takes place.
        /// </summary>
        public static void ShowExportPdf()
        {
            InfoBox.ShowWarning("当前版本暂不提供插件批量导出 PDF，请使用 Excel/WPS 自带的另存为或导出 PDF 功能。");
        }

        /// <summary>
        /// Opens the image export dialog. All export work happens inside that dialog.
        /// </summary>
        public static void ShowExportImage()
        {
            ExportImage.ShowExportImageDialog();
        }


        #endregion

        #region 区域

        /// <summary>
        /// Delegates entirely to the layout helper, which acts on the current sheet.
        /// </summary>
        public static void MoveCurrentSheetDataToB2()
        {
            B2StartLayoutHelper.MoveCurrentSheetDataToB2();
        }
        #endregion

        #region 批注工具

        public static void CommentToolShow()
        {
            try
            {
                // The control is built once here. If none is returned, nothing is shown.
                var userControl = ExcelWebPageHelper.CommentToolUserControl();
                if (userControl != null)
                {
                    // The pane is opened with the given title, a factory that hands back the
                    // control already built, a small size, docking on the right and no docking
                    // restriction.
                    Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery(
                        "批注工具",
                        () => userControl,
                        TaskPaneSizeType.Mini,
                        MsoCTPDockPosition.msoCTPDockPositionRight,
                        MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone
                    );
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at info level with the message and stack trace and are not
                // rethrown, so the caller sees no error.
                LogHelper.Info("操作：  CommentToolShow");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace ?? string.Empty);
            }
        }

        #endregion
    }
}
