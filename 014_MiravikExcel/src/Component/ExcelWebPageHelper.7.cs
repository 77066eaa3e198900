/*
 * Finds duplicate values in a selected Excel range, then deletes or hides the repeated rows or
 * copies the distinct values into a new workbook. It also opens and closes shared undo
 * transactions for other callers and hosts the range-sort web panel. The three duplicate
 * operations share ReadValueScreeningRows, which turns each selected area into one record per row,
 * keyed by the first column's text without regard to case. In each operation the first occurrence
 * of a key is kept and every later one counts as a duplicate. The duplicate operations write into
 * the ambient UnDoManager.token, while the BeginShared* methods start their own token. Callers
 * hand that token to CompleteSharedUndo, which commits it if writing began and aborts it if not.
 */
using Miravik.Common;
using Miravik.Controls;
using Miravik.Excel.Common;
using Miravik.Excel.Controls;
using Miravik.Excel.Properties;
using Miravik.Mix;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Miravik.Mix.Common;

namespace Miravik.Excel.Component
{
    using Excel = Microsoft.Office.Interop.Excel;

    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// Returns how many duplicate rows were deleted. The first row with a given key survives.
        /// For example, if rows 2 to 5 hold "a", "A", "b" and "a", then rows 3 and 5 are deleted
        /// and the result is 2. Whole worksheet rows are removed, not just the cells of the
        /// selection.
        /// </summary>
        private static int ProcessDeleteDuplicates(Excel.Range rng)
        {
            var worksheet = rng.Worksheet;
            if (worksheet == null)
            {
                return 0;
            }

            // Keys are compared without regard to case, so "Apple" and "apple" count as the same
            // value.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var duplicates = new List<int>();
            foreach (var row in ReadValueScreeningRows(rng))
            {
                if (!seen.Add(row.Key))
                {
                    duplicates.Add(row.RowNumber);
                }
            }

            // Distinct drops a row number that appears twice, which can happen when selected areas
            // share rows. The descending order matters: each batch deletes rows below those still
            // waiting, so the row numbers in later batches are not shifted by earlier deletions.
            var rowsToDelete = duplicates.Distinct().OrderByDescending(r => r).ToList();
            if (rowsToDelete.Count == 0)
            {
                return 0;
            }

            // The full worksheet backup is taken before anything is deleted. If it fails, this
            // call throws and no row has been touched.
            PrepareExactRowDeletionUndo(worksheet);

            int deleted = 0;
            // Row numbers are sent to Excel in batches of at most 500. With 1,200 rows, the
            // batches hold 500, 500 and 200.
            for (int offset = 0; offset < rowsToDelete.Count; offset += 500)
            {
                int count = Math.Min(500, rowsToDelete.Count - offset);
                var rowTexts = new string[count];
                for (int i = 0; i < count; i++)
                {
                    int row = rowsToDelete[offset + i];
                    // Builds a whole-row reference for each row. Row 12 becomes "12:12", and a
                    // batch address looks like "40:40,31:31,12:12".
                    rowTexts[i] = row.ToString(CultureInfo.InvariantCulture) + ":" + row.ToString(CultureInfo.InvariantCulture);
                }

                string rowAddress = string.Join(",", rowTexts);
                Excel.Range batch = null;
                try
                {
                    batch = worksheet.Range[rowAddress];
                    if (batch != null)
                    {
                        batch.Delete(Type.Missing);
                        // The count goes up by the number of rows requested in the batch. It does
                        // not re-read the sheet to confirm them.
                        deleted += count;
                    }
                }
                catch (Exception ex)
                {
                    // A failed batch is logged and skipped, and the remaining batches still run.
                    // The return value can therefore be lower than the number of duplicates found.
                    LogHelper.Info("批量删除重复行失败，已跳过该批次: " + ex.Message);
                }
                finally
                {
                    if (batch != null) ReleaseComObject(batch);
                }
            }

            return deleted;
        }

        /// <summary>
        /// Returns how many duplicate rows were hidden, using the same rule as deletion: the first
        /// occurrence stays visible. Only the format state of the selected range is snapshotted,
        /// since hiding moves no cells.
        /// </summary>
        private static int ProcessHideDuplicates(Excel.Range rng)
        {
            var worksheet = rng.Worksheet;
            if (worksheet == null)
            {
                return 0;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var duplicates = new List<int>();
            foreach (var row in ReadValueScreeningRows(rng))
            {
                if (!seen.Add(row.Key))
                {
                    duplicates.Add(row.RowNumber);
                }
            }
            if (duplicates.Count == 0)
            {
                return 0;
            }

            // Writes into the ambient transaction token. If the snapshot cannot be restored
            // exactly, this throws before any row is hidden.
            UnDoManager.SnapshotRange(UnDoManager.token, worksheet.Name, rng, UnDoOperationType.Format, null, false, true, true, true, true, true, false, false, true, true, true, false, false, false);
            string restoreError;
            if (!UnDoManager.CanRestoreExactly(UnDoManager.token, out restoreError))
            {
                throw new InvalidOperationException("无法创建完整撤销快照：" + restoreError);
            }

            int hidden = 0;
            // The rows are not sorted, because hiding a row does not shift the rows below it.
            var rowsToHide = duplicates.Distinct().ToList();
            for (int offset = 0; offset < rowsToHide.Count; offset += 500)
            {
                int count = Math.Min(500, rowsToHide.Count - offset);
                var rowTexts = new string[count];
                for (int i = 0; i < count; i++)
                {
                    int row = rowsToHide[offset + i];
                    rowTexts[i] = row.ToString(CultureInfo.InvariantCulture) + ":" + row.ToString(CultureInfo.InvariantCulture);
                }

                string rowAddress = string.Join(",", rowTexts);
                Excel.Range batch = null;
                try
                {
                    batch = worksheet.Range[rowAddress];
                    if (batch != null)
                    {
                        // Sets Hidden on full-row references, so each entire worksheet row is
                        // hidden. A failed batch is logged and skipped, just as in deletion.
                        batch.Hidden = true;
                        hidden += count;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Info("批量隐藏重复行失败，已跳过该批次: " + ex.Message);
                }
                finally
                {
                    if (batch != null) ReleaseComObject(batch);
                }
            }

            return hidden;
        }

        /// <summary>
        /// Collects the first occurrence of each key in selection order and keeps the original cell
        /// value, not its text key. It writes those values under a header in column A of a new
        /// one-sheet workbook and returns how many values were written.
        /// </summary>
        private static int ProcessNewWorkbookUniqueValues(Excel.Application xlApp, Excel.Range rng)
        {
            Excel.Worksheet sourceWorksheet = null;
            Excel.Workbook ownerWorkbook = null;
            Excel.Workbook newWorkbook = null;
            Excel.Worksheet targetWorksheet = null;
            Excel.Range titleRange = null;
            Excel.Range outputRange = null;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var uniqueValues = new List<object>();
            foreach (var row in ReadValueScreeningRows(rng))
            {
                if (seen.Add(row.Key))
                {
                    uniqueValues.Add(row.Value);
                }
            }

            // An empty or null selection returns 0 before any workbook is created.
            if (uniqueValues.Count == 0)
            {
                return 0;
            }

            sourceWorksheet = rng.Worksheet;
            // Uses the workbook that owns the selection, falling back to the active workbook when
            // the range has no worksheet. That owner is recorded together with the new workbook in
            // the ambient undo transaction.
            ownerWorkbook = sourceWorksheet != null
                ? sourceWorksheet.Parent as Excel.Workbook
                : xlApp.ActiveWorkbook;

            newWorkbook = xlApp.Workbooks.Add(Excel.XlWBATemplate.xlWBATWorksheet);
            UnDoManager.SnapshotCreatedWorkbook(UnDoManager.token, ownerWorkbook, newWorkbook);
            string restoreError;
            if (!UnDoManager.CanRestoreExactly(UnDoManager.token, out restoreError))
            {
                throw new InvalidOperationException("无法创建新工作簿撤销快照：" + restoreError);
            }

            targetWorksheet = newWorkbook.Sheets[1] as Excel.Worksheet;
            long availableRows = GetWorksheetDimensionCount(targetWorksheet.Rows, "行数");
            // One row is kept back for the header. On a sheet with 1,048,576 rows, at most
            // 1,048,575 values fit. By the time this check throws, the new workbook already exists
            // and has been registered for undo.
            long targetRows = availableRows > 0 ? availableRows - 1 : 0;
            if (uniqueValues.Count > targetRows)
            {
                throw new InvalidOperationException("唯一值数量超出新工作表可容纳范围");
            }

            titleRange = targetWorksheet.Range["A1"];
            titleRange.Value = "唯一值";
            titleRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;

            if (uniqueValues.Count > 0)
            {
                // Builds an n×1 array so that the whole column is written in one Value2 assignment
                // rather than one cell at a time.
                object[,] writeValues = new object[uniqueValues.Count, 1];
                for (int i = 0; i < uniqueValues.Count; i++)
                {
                    writeValues[i, 0] = uniqueValues[i];
                }

                outputRange = targetWorksheet.Range["A2"].Resize[uniqueValues.Count, 1];
                outputRange.Value2 = writeValues;
            }

            // Fits the column width to the header and all written values, then selects the values
            // just written.
            titleRange.Resize[Math.Max(1, uniqueValues.Count + 1), 1].AutoFit();
            if (outputRange != null) outputRange.Select();

            return uniqueValues.Count;
        }

        /// <summary>
        /// Checks that the worksheet, its owning workbook and the ambient undo token all exist, and
        /// throws if any is missing. It then records the window view, the worksheet-level and
        /// workbook-level names, the workbook contents and a replacement copy of the worksheet. If
        /// the replacement copy cannot be made, it throws so that the deletion is cancelled.
        /// </summary>
        private static void PrepareExactRowDeletionUndo(Excel.Worksheet worksheet)
        {
            if (worksheet == null) throw new ArgumentNullException("worksheet");
            var ownerWorkbook = worksheet.Parent as Excel.Workbook;
            if (ownerWorkbook == null) throw new InvalidOperationException("无法定位待处理工作簿");
            if (string.IsNullOrEmpty(UnDoManager.token)) throw new InvalidOperationException("撤销事务尚未初始化");
            UnDoManager.SnapshotWindowView(UnDoManager.token, GetHostApplication(worksheet));
            UnDoManager.SnapshotWorksheetNames(UnDoManager.token, worksheet);
            UnDoManager.SnapshotWorkbookNames(UnDoManager.token, ownerWorkbook);
            UnDoManager.SnapshotWorkbookContents(UnDoManager.token, ownerWorkbook);
            if (!UnDoManager.SnapshotWorksheetReplacements(UnDoManager.token, ownerWorkbook, new[] { worksheet }))
            {
                throw new InvalidOperationException("无法创建删除重复行所需的完整工作表备份，操作已取消");
            }
        }

        public sealed class DeleteRowResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int DeletedCount { get; set; }
        }

        /// <summary>
        /// One row of screened input. RowNumber is the absolute worksheet row, and Value is the raw
        /// Value2 of the area's first column.
        /// </summary>
        private sealed class ValueScreeningRow
        {
            public int RowNumber { get; set; }
            public object Value { get; set; }
            /// <summary>
            /// Convert.ToString turns a null value into an empty string and formats numbers using
            /// the current culture. Empty cells and cells holding empty text therefore share one
            /// key, and the number 1 matches the text "1".
            /// </summary>
            public string Key
            {
                get { return Convert.ToString(Value) ?? string.Empty; }
            }
        }


        /// <summary>
        /// 读取用户已确认选择的目标区域中的逐行单元格值。
        /// 只访问用户明确选择的行范围，不扩展到推断的工作表、工作簿或数据表边界。
        /// </summary>
        private static List<ValueScreeningRow> ReadValueScreeningRows(Excel.Range rng)
        {
            // A null range gives an empty list, so each caller finds no duplicates and returns 0.
            var result = new List<ValueScreeningRow>();
            if (rng == null)
            {
                return result;
            }

            // Excel areas are numbered from 1. Each area of a multi-area selection is read on its
            // own, with its own starting row.
            var areaCount = GetAreaCount(rng);
            for (int areaIndex = 1; areaIndex <= areaCount; areaIndex++)
            {
                Excel.Range area = null;
                area = GetArea(rng, areaIndex);
                int areaRows = ToArrayDimension(GetRangeRowCount(area), "值筛选区域行数");
                // Value2 returns a two-dimensional array for a multi-cell area and a single value
                // for a one-cell area. The two cases are handled separately below.
                object raw = area.Value2;
                if (raw is object[,] values)
                {
                    // Only the first column is read, at the array's lower column bound. The row
                    // count is the smaller of the area's row count and the array's length. The
                    // lower bounds are read from the array itself, so the loop does not assume
                    // where indexing starts.
                    int rowCount = Math.Min(areaRows, values.GetLength(0));
                    int lowerRow = values.GetLowerBound(0);
                    int lowerColumn = values.GetLowerBound(1);
                    for (int offset = 0; offset < rowCount; offset++)
                    {
                        result.Add(new ValueScreeningRow
                        {
                            RowNumber = area.Row + offset,
                            Value = values.GetValue(lowerRow + offset, lowerColumn)
                        });
                    }
                    continue;
                }

                // A single-cell area yields one record holding the scalar value.
                result.Add(new ValueScreeningRow { RowNumber = area.Row, Value = raw });
            }

            return result;
        }

        /// <summary>
        /// Maps "delete", "hide" and "new" to their success text. Any other value gets a generic
        /// success message.
        /// </summary>
        private static string GetSuccessMessage(string processType)
        {
            switch (processType)
            {
                case "delete": return "重复行删除成功！";
                case "hide": return "重复行隐藏成功！";
                case "new": return "新工作簿创建成功！唯一值已显示。";
                default: return "操作成功！";
            }
        }

        public class StyleClearOptions
        {
            public bool RemoveFormulas { get; set; }
            public bool RemoveComments { get; set; }
            public bool RemoveRangeColor { get; set; }
            public bool RemoveTextColor { get; set; }
            public bool RemoveFormatting { get; set; }
            public bool TextToNumber { get; set; }
            public bool RemoveEnter { get; set; }
        }

        public class StyleClearResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int ProcessedSheets { get; set; }
            public int ProcessedCells { get; set; }
            internal bool MayHaveWritten { get; set; }
        }

        public class DataSortResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int ProcessedCells { get; set; }
        }

        public class TransposeResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public int ProcessedCells { get; set; }
        }

        /// <summary>
        /// Holds the size of a transpose source along with its cell values and formulas as separate
        /// two-dimensional arrays.
        /// </summary>
        private sealed class TransposeSource
        {
            public int Rows { get; set; }
            public int Cols { get; set; }
            public object[,] Values { get; set; }
            public object[,] Formulas { get; set; }
        }

        /// <summary>
        /// Loads RangeSort.html from the ExcelHtml folder under the application base directory into
        /// a WebView control. It registers one handler that routes each page message by its action
        /// name. The handler's return value is the reply for that message. Actions not listed here
        /// go to HandleRangeSortMessageAsync along with the control itself.
        /// </summary>
        public static UserControl RangeSortUserControl()
        {
            var uri = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "RangeSort.html")).AbsoluteUri;
            var userControl = new WebViewUserControl(uri);
            userControl.RegisterHandler(async (action, payload, id) =>
            {
                Func<Excel.Worksheet, string> getSheetId = worksheet =>
                {
                    // Builds a sheet identifier by joining the parent workbook and the sheet name
                    // with "|". The bootstrap payload builder uses it.
                    return ((Excel._Workbook)worksheet.Parent) + "|" + worksheet.Name;
                };

                Action<Excel.Range> activateRange = range =>
                {
                    range.Worksheet.Activate();
                    range.Select();
                };

                switch (action)
                {
                    case "bootstrap":
                        // Before the bootstrap payload is built, calls ListItemFreeze(false)
                        // whenever ListReady is false.
                        if (!Globals.eApp.ListReady)
                        {
                            Globals.eApp.ListItemFreeze(false);
                        }

                        return BuildRangeSortBootstrapPayload(getSheetId);

                    case "detectTitleRow":
                        return RangeSortTitleRowDetector.Build(RangeSortBootstrapProvider.GetSelectedRange());

                    case "readSelectionValues":
                        return RangeSortSelectionReader.ReadValues();

                    case "clearSelection":
                        RangeSortSelectionReader.ClearSelection();
                        return true;

                    case "locateRange":
                        // The payload supplies "sheetId" and "address". The sheet is activated
                        // first, and then the address is resolved and selected on that sheet.
                        Excel.Worksheet worksheetToActivate = RangeSortSelectionReader.ResolveTargetWorksheet(payload.Value<string>("sheetId"));
                        worksheetToActivate.Activate();
                        activateRange(worksheetToActivate.Range[payload.Value<string>("address")]);
                        return true;

                    case "sort":
                        // Answers true only after the sort has run. Any exception thrown during
                        // the sort leaves the handler instead.
                        ExecuteRangeSortRequest(payload);
                        return true;

                    case "getListData":
                        return await RangeSortList.GetListData(payload);

                    default:
                        return await HandleRangeSortMessageAsync(action, payload, id, userControl);
                }
            });
            return userControl;
        }

        public static UserControl BeautifulTableSettingsUserControl()
        {
            return BeautifulTableSettingsWebHelper.CreateUserControl("excel");
        }

        public static void RunOneClickBeautifyByPersistedStyle(bool showResultBox = true)
        {
            // The second argument is true only when no undo transaction is already active.
            OneClickBeautification.RunConfiguredBeautify(showResultBox, !Miravik.Common.ExcelUndoBridge.IsUndoTransactionActive);
        }

        public static void RunBeautifyAdaptCellUndoable(string type)
        {
            // 撤销事务中只需要一个写入命令；宿主按正向按钮命令开始统一快照。
            if (Miravik.Common.ExcelUndoBridge.IsUndoTransactionActive)
            {
                // The command runs directly, and the outer transaction records its effects.
                Miravik.Controls.Table.BeautifyTemplateHtml.AdaptCell(type);
                return;
            }

            Excel.Application xlApp = ExcelHandler.Instance.xlApp;
            Excel.Range range = null;
            // Uses the visible used part of the current selection, capped at 200,000 cells. If
            // there is no application or no usable range, this throws before any undo is started.
            range = ExcelCommon.UsedVisibleRange(xlApp?.Selection as Excel.Range, 200000L);
            if (xlApp == null || range == null)
            {
                throw new InvalidOperationException("未找到可调整的单元格区域。");
            }

            // 大区域不阻止执行，但先提示用户；避免误触把整张工作表交给撤销快照和 AutoFit。
            long cellCount = ReadRangeCountWithFallback(range);
            long rowCount = GetRangeRowCount(range);
            long columnCount = GetRangeColumnCount(range);
            // Asks for confirmation if the range has more than 200,000 cells or if either its row
            // count or its column count exceeds the limit. The default button is No, so pressing
            // Enter cancels.
            if (cellCount > 200000 || rowCount > MAX_BEAUTIFY_ADAPT_ROWS_OR_COLUMNS || columnCount > MAX_BEAUTIFY_ADAPT_ROWS_OR_COLUMNS)
            {
                var result = MessageBox.Show(
                    $"当前区域较大（约 {cellCount} 个单元格，{rowCount} 行，{columnCount} 列），执行及撤销可能耗时较长，是否继续？",
                    "提示",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (result != DialogResult.Yes) return;
            }

            // Opens a transaction of its own because none is active on this path. A format
            // snapshot of the range is taken before AdaptCell writes anything.
            string token = UnDoManager.Begin("MiravikShared");
            UnDoManager.SnapshotRange(
                token,
                range.Worksheet.Name,
                range,
                UnDoOperationType.Format,
                null,
                false, false, false, false, false, true, false, false, true, true, false, false, false, false
            );

            try
            {
                Miravik.Controls.Table.BeautifyTemplateHtml.AdaptCell(type);
                UnDoManager.Commit(token, "撤销 表格行列尺寸调整");
            }
            catch
            {
                // Even after a failure the transaction is committed rather than aborted, so a
                // partial resize can still be undone. The exception is then rethrown.
                UnDoManager.Commit(token, "撤销 未完成的表格行列尺寸调整");
                throw;
            }
        }

        /// <summary>
        /// Starts a shared transaction with a lite format snapshot of the range and returns the
        /// token. If snapshotting fails, the token is aborted and the exception is rethrown. The
        /// caller closes the token through CompleteSharedUndo.
        /// </summary>
        public static string BeginSharedRangeUndo(object rangeObject, string description)
        {
            Excel.Range range = rangeObject as Excel.Range;
            if (range == null)
            {
                throw new InvalidOperationException("无法识别需要建立撤销快照的 Excel 区域。");
            }

            string token = UnDoManager.Begin("MiravikShared");
            try
            {
                SnapshotSharedRange(token, range, true);
            }
            catch
            {
                UnDoManager.Abort(token);
                throw;
            }
            return token;
        }

        /// <summary>
        /// Same as BeginSharedRangeUndo, except that it takes the full range snapshot and accepts
        /// only an exact restore.
        /// </summary>
        public static string BeginSharedFullRangeUndo(object rangeObject, string description)
        {
            Excel.Range range = rangeObject as Excel.Range;
            if (range == null)
            {
                throw new InvalidOperationException("无法识别需要建立完整撤销快照的 Excel 区域。");
            }

            string token = UnDoManager.Begin("MiravikShared");
            try
            {
                SnapshotSharedRange(token, range, false);
            }
            catch
            {
                UnDoManager.Abort(token);
                throw;
            }
            return token;
        }

        /// <summary>
        /// Chooses the lite or the full range snapshot. In either case it throws if UnDoManager
        /// reports that the token cannot be restored exactly, and the calling method then aborts
        /// the token.
        /// </summary>
        private static void SnapshotSharedRange(string undoToken, Excel.Range range, bool lite)
        {
            var worksheet = range.Worksheet;
            if (worksheet == null) throw new InvalidOperationException("无法获取当前工作表，请重新选择单元格后重试。");
            if (lite)
            {
                UnDoManager.SnapshotRangeLite(
                    undoToken,
                    worksheet.Name,
                    range,
                    UnDoOperationType.Format,
                    null,
                    false,
                    false
                );
            }
            else
            {
                UnDoManager.SnapshotRange(
                    undoToken,
                    worksheet.Name,
                    range,
                    UnDoOperationType.Format,
                    null,
                    false, true, true, true, true, true, false, false, false, true, true, false, false, false
                );
            }
            string error;
            if (!UnDoManager.CanRestoreExactly(undoToken, out error))
            {
                throw new InvalidOperationException("无法创建完整撤销快照：" + error);
            }
        }

        /// <summary>
        /// Backs up a whole worksheet: the window view, the sheet-level and workbook-level names,
        /// the workbook contents and a replacement copy of the sheet. If the replacement copy fails
        /// or the exact-restore check fails, the token is aborted before the exception is thrown.
        /// </summary>
        public static string BeginSharedWorksheetUndo(object worksheetObject, string description)
        {
            Excel.Worksheet worksheet = worksheetObject as Excel.Worksheet;
            Excel.Workbook workbook = worksheet != null
                ? worksheet.Parent as Excel.Workbook
                : null;
            if (worksheet == null || workbook == null)
            {
                throw new InvalidOperationException("无法识别需要建立完整撤销快照的 Excel 工作表。");
            }

            string token = UnDoManager.Begin("MiravikShared");
            UnDoManager.SnapshotWindowView(token, GetHostApplication(worksheet));
            UnDoManager.SnapshotWorksheetNames(token, worksheet);
            UnDoManager.SnapshotWorkbookNames(token, workbook);
            UnDoManager.SnapshotWorkbookContents(token, workbook);
            if (!UnDoManager.SnapshotWorksheetReplacements(token, workbook, new[] { worksheet }))
            {
                UnDoManager.Abort(token);
                throw new InvalidOperationException("无法创建工作表完整备份，已停止写入操作。");
            }
            string error;
            if (!UnDoManager.CanRestoreExactly(token, out error))
            {
                UnDoManager.Abort(token);
                throw new InvalidOperationException("无法创建工作表完整备份，已停止写入操作：" + error);
            }
            return token;
        }

        /// <summary>
        /// Snapshots the workbook's worksheet collection and its window view. The workbook is
        /// activated before the collection snapshot, which receives only the token. Any failure
        /// aborts the token and rethrows.
        /// </summary>
        public static string BeginSharedWorksheetCollectionUndo(object workbookObject, string description)
        {
            Excel.Workbook workbook = workbookObject as Excel.Workbook;
            if (workbook == null)
            {
                throw new InvalidOperationException("无法识别需要建立撤销快照的 Excel 工作簿。");
            }

            string token = UnDoManager.Begin("MiravikShared");
            try
            {
                workbook.Activate();
                UnDoManager.SnapshotWorksheetCollection(token, false);
                UnDoManager.SnapshotWindowView(token, GetHostApplication(workbook));
                string error;
                if (!UnDoManager.CanRestoreExactly(token, out error))
                {
                    throw new InvalidOperationException("无法创建工作表集合撤销快照：" + error);
                }
                return token;
            }
            catch
            {
                UnDoManager.Abort(token);
                throw;
            }
        }

        /// <summary>
        /// Registers a newly created workbook under a fresh token. The owner workbook may be null,
        /// while a null created workbook throws. No exact-restore check is made here.
        /// </summary>
        public static string BeginSharedCreatedWorkbookUndo(object ownerWorkbookObject, object createdWorkbookObject, string description)
        {
            Excel.Workbook ownerWorkbook = ownerWorkbookObject as Excel.Workbook;
            Excel.Workbook createdWorkbook = createdWorkbookObject as Excel.Workbook;
            if (createdWorkbook == null)
            {
                throw new InvalidOperationException("无法识别需要登记撤销的新工作簿。");
            }

            string token = UnDoManager.Begin("MiravikShared");
            UnDoManager.SnapshotCreatedWorkbook(token, ownerWorkbook, createdWorkbook);
            return token;
        }

        /// <summary>
        /// 只有真正开始写入时才登记撤销项，否则放弃该撤销事务。
        /// </summary>
        public static void CompleteSharedUndo(string undoToken, string description, bool writeStarted)
        {
            // A null or empty token is ignored, which lets callers pass the result of a Begin call
            // that never ran.
            if (string.IsNullOrEmpty(undoToken)) return;
            if (writeStarted)
            {
                UnDoManager.Commit(undoToken, description);
            }
            else
            {
                UnDoManager.Abort(undoToken);
            }
        }

        /// <summary>
        /// Converts a 1-based column number to letters in base 26 with no zero digit. For 28: 27 %
        /// 26 = 1 gives "B", 27 / 26 = 1, then 0 % 26 = 0 gives "A", so the result is "AB". A value
        /// of zero or less returns an empty string.
        /// </summary>
        private static string GetColumnLetter(int columnNumber)
        {
            string columnLetter = "";
            while (columnNumber > 0)
            {
                columnNumber--;
                columnLetter = (char)('A' + (columnNumber % 26)) + columnLetter;
                columnNumber /= 26;
            }
            return columnLetter;
        }


        #region 辅助方法


        /// <summary>
        /// Saves the three rounding choices as compact JSON in one user setting, for example
        /// {"processingType":"x","decimalPlaces":2,"includeFormula":true}. A failed save is logged,
        /// not thrown.
        /// </summary>
        internal static void SaveRoundingSettings(string processingType, int decimalPlaces, bool includeFormula)
        {
            try
            {
                Properties.Settings.Default.btnRoundingIncludeFormula =
                    JObject.FromObject(new { processingType, decimalPlaces, includeFormula }).ToString(Newtonsoft.Json.Formatting.None);
                Properties.Settings.Default.Save();
            }
            catch (Exception e)
            {
                LogHelper.Error("保存 btnRoundingIncludeFormula(JSON) 失败: " + e.Message, e);
            }
        }

        #endregion
    }
}
