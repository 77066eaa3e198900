/*
 * Builds the web-view pane for railway material base-period prices and answers its messages,
 * passing statistics, category and paged search requests to RailwayMaterialBasePriceSearch. The
 * insert action takes the selected rows and moves the Excel COM work onto the shared STA
 * dispatcher. There it writes a seven-column block, optionally headed, at the active cell inside
 * an undo transaction. Unlike the highway pane, an oversized block is refused rather than only
 * logged, and payload fields are read with case-insensitive key lookups.
 */
using Miravik.Common;
using MelraTec.Common;
using Miravik.Mix;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelraTec.Controls
{
    public static class RailwayMaterialBasePrice
    {
        /// <summary>
        /// A hard cap: with seven columns and a header, 28,570 materials fit (28,571 × 7 = 199,997
        /// cells), while 28,571 materials are refused.
        /// </summary>
        private const long MaxInsertCells = 200000L;
        /// <summary>
        /// Upper clamp for the pageSize of a search request.
        /// </summary>
        private const int MaxPageSize = 5000;

        public static UserControl RailwayMaterialBasePriceView()
        {
            try
            {
                var view = new WebViewUserControl(MiravikInfo.GetLocalUrl(@"CostHtml\RailwayMaterialBasePriceView.html"));
                // The handler has no try/catch of its own, so exceptions from the search calls
                // propagate to WebViewUserControl, while failures during the Excel write come back
                // as result objects.
                view.RegisterHandler(async (action, payload, id) =>
                {
                    switch (action)
                    {
                        case "GetStatistics":
                            return JToken.FromObject(RailwayMaterialBasePriceSearch.GetStatistics());
                        case "GetCategories":
                            return JToken.FromObject(RailwayMaterialBasePriceSearch.GetCategories());
                        case "SearchMaterials":
                            // Filters are a keyword and a chapter/section/subsection path, each an
                            // empty string when absent; pageIndex and pageSize are clamped by
                            // GetInt.
                            return JToken.FromObject(RailwayMaterialBasePriceSearch.SearchMaterials(
                                GetText(payload, "keyword"),
                                GetText(payload, "chapter"),
                                GetText(payload, "section"),
                                GetText(payload, "subsection"),
                                GetInt(payload, "pageIndex", 0, 0, int.MaxValue),
                                GetInt(payload, "pageSize", 1000, 1, MaxPageSize)));
                        case "InsertMaterialsToExcel":
                            return JToken.FromObject(await InsertMaterialsToExcelAsync(payload));
                        default:
                            LogHelper.Warning("未知的铁路材料基期价格操作: " + action);
                            return null;
                    }
                });
                return view;
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建铁路材料基期价格查询页面失败", ex);
                return null;
            }
        }

        private static async System.Threading.Tasks.Task<object> InsertMaterialsToExcelAsync(JToken payload)
        {
            // A rows value that is not an array is treated like an empty selection.
            JArray rows = payload?["rows"] as JArray;
            if (rows == null || rows.Count == 0)
            {
                return new { success = false, message = "请先选择要插入的材料。" };
            }

            // An absent includeHeader means true; otherwise the token is converted with
            // Value<bool>.
            bool includeHeader = payload["includeHeader"] == null || payload["includeHeader"].Value<bool>();
            try
            {
                return await RunOnExcelStaAsync(() => InsertMaterialsToExcelOnSta(rows, includeHeader))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Error("插入铁路材料基期价格失败", ex);
                return new { success = false, message = ex.Message };
            }
        }

        private static object InsertMaterialsToExcelOnSta(JArray rows, bool includeHeader)
        {
            ExcelUndoTransaction undoTransaction = null;
            Microsoft.Office.Interop.Excel.Application excelApp = null;
            Workbook workbook = null;
            Worksheet worksheet = null;
            Range startCell = null;
            Range writeRange = null;
            bool releaseExcelApp = false;
            try
            {
                excelApp = ExcelApplicationResolver.GetApplication(out releaseExcelApp);
                workbook = excelApp.ActiveWorkbook;
                // A missing workbook and an active sheet that is not a worksheet both give a null
                // worksheet and share one message.
                worksheet = workbook == null ? null : workbook.ActiveSheet as Worksheet;
                startCell = excelApp.ActiveCell;
                if (worksheet == null || startCell == null)
                {
                    return new { success = false, message = "请先打开工作簿并选中写入起始单元格。" };
                }

                // Header order must match the field order in the row loop below.
                string[] headers = { "电算代号", "名称及规格", "单位", "基期价格(元)", "单位重量(t)", "价格种类", "备注" };
                int rowCount = rows.Count + (includeHeader ? 1 : 0);
                // The cap is checked before the bounds and before any array is built; exceeding it
                // is a refusal, not a warning.
                if ((long)rowCount * headers.Length > MaxInsertCells)
                {
                    return new { success = false, message = "所选材料过多，请分批插入（单次最多 200000 个单元格）。" };
                }

                string boundsError;
                if (!CanWriteRect(worksheet, startCell, rowCount, headers.Length, out boundsError))
                {
                    return new { success = false, message = boundsError };
                }

                object[,] values = new object[rowCount, headers.Length];
                if (includeHeader)
                {
                    for (int c = 0; c < headers.Length; c++)
                    {
                        values[0, c] = headers[c];
                    }
                }

                // Each field is looked up by name in any letter case through GetText; a row that
                // is not an object gives null and so a row of empty cells.
                for (int r = 0; r < rows.Count; r++)
                {
                    JObject material = rows[r] as JObject;
                    int target = r + (includeHeader ? 1 : 0);
                    values[target, 0] = GetText(material, "MaterialCode");
                    values[target, 1] = GetText(material, "NameSpecification");
                    values[target, 2] = GetText(material, "Unit");
                    values[target, 3] = GetText(material, "BasePrice");
                    values[target, 4] = GetText(material, "UnitWeight");
                    values[target, 5] = GetText(material, "PriceKind");
                    values[target, 6] = GetText(material, "Remarks");
                }

                writeRange = GetWriteRange(worksheet, startCell, rowCount, headers.Length);
                // Opened on the target range before the write and committed after auto-fit; on
                // failure the catch below closes it as incomplete.
                undoTransaction = ExcelUndoTransaction.BeginRange(writeRange, "插入铁路材料基期价格");
                writeRange.Value2 = values;
                ExcelInsertBlockAutoFit.RunAfterInsertOnSta(worksheet, writeRange, includeHeader);
                undoTransaction.Commit();
                return new { success = true, message = "已插入 " + rows.Count + " 条铁路材料。" };
            }
            catch
            {
                if (undoTransaction != null)
                {
                    undoTransaction.CommitIncomplete();
                }
                throw;
            }
            finally
            {
                // Only the write range is released here; whether the application is released
                // follows the resolver's flag.
                ReleaseOwnedComObject(writeRange);
                ExcelApplicationResolver.ReleaseApplication(excelApp, releaseExcelApp);
            }
        }

        private static System.Threading.Tasks.Task<T> RunOnExcelStaAsync<T>(Func<T> operation)
        {
            try
            {
                // Runs inline when already on the dispatcher thread and otherwise queues onto it;
                // an InvalidOperationException falls back to the current thread.
                return ExcelStaDispatcher.Instance.IsOnDispatcherThread
                    ? System.Threading.Tasks.Task.FromResult(operation())
                    : ExcelStaDispatcher.Instance.InvokeAsync(operation);
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Warning("Excel STA 调度器未初始化，铁路材料写入回退当前线程: " + ex.Message);
                return System.Threading.Tasks.Task.FromResult(operation());
            }
        }

        private static bool CanWriteRect(Worksheet worksheet, Range startCell, int rowCount, int columnCount, out string error)
        {
            error = "";
            try
            {
                // Any COM failure while measuring the sheet makes the check return false with the
                // exception text instead of throwing.
                long maxRows = GetRangeCount(worksheet.Rows);
                long maxColumns = GetRangeCount(worksheet.Columns);
                // The sums are done in long, so a start near the last row or column cannot
                // overflow before the comparison.
                if ((long)startCell.Row + rowCount - 1L > maxRows || (long)startCell.Column + columnCount - 1L > maxColumns)
                {
                    error = "插入区域超出工作表边界，请选择更靠左上方的起始单元格。";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "无法确认工作表写入边界: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// CountLarge is tried first; if it throws, the int Count property is used, and an
        /// exception from that propagates to CanWriteRect.
        /// </summary>
        private static long GetRangeCount(Range range)
        {
            try { return Convert.ToInt64(range.CountLarge); }
            catch { return Convert.ToInt64(range.Count); }
        }

        private static Range GetWriteRange(Worksheet worksheet, Range startCell, int rowCount, int columnCount)
        {
            // checked makes an int overflow throw OverflowException instead of wrapping to a
            // negative row or column.
            int endRow = checked(startCell.Row + rowCount - 1);
            int endColumn = checked(startCell.Column + columnCount - 1);
            // Builds an A1 address such as "B2:H12" for start B2 with 11 rows and 7 columns.
            return worksheet.get_Range(ColumnName(startCell.Column) + startCell.Row + ":" + ColumnName(endColumn) + endRow);
        }

        /// <summary>
        /// Same bijective base-26 conversion as in the highway pane: 1 gives "A", 26 gives "Z" and
        /// 27 gives "AA".
        /// </summary>
        private static string ColumnName(int column)
        {
            string result = "";
            while (column > 0)
            {
                column--;
                result = ((char)('A' + column % 26)).ToString() + result;
                column /= 26;
            }
            return result;
        }

        /// <summary>
        /// Parses the field's text as int and clamps it. Text that is not an int, including numbers
        /// beyond int range, returns fallback rather than the nearest bound, so pageSize
        /// "99999999999" gives 1000.
        /// </summary>
        private static int GetInt(JToken payload, string name, int fallback, int minimum, int maximum)
        {
            int value;
            return int.TryParse(GetText(payload, name), out value) ? Math.Max(minimum, Math.Min(maximum, value)) : fallback;
        }

        private static string GetText(JToken payload, string name)
        {
            // A JSON null token yields its ToString text, not an empty string; only an absent key
            // gives "". Keys match in any case: the rows come back as the search gave them (camelCase).
            JToken value = (payload as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return value != null ? value.ToString() : "";
        }

        /// <summary>
        /// Releases a COM wrapper and silently ignores any failure, so cleanup in finally cannot
        /// mask the outcome of the write.
        /// </summary>
        private static void ReleaseOwnedComObject(object value)
        {
            if (value == null || !Marshal.IsComObject(value))
            {
                return;
            }
            try { Marshal.ReleaseComObject(value); }
            catch { }
        }
    }
}
