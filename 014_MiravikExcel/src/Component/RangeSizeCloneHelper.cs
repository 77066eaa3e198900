/*
 * Backs a web-view panel that copies column widths or row heights from one Excel range to another.
 * Every message from the page runs on the Excel STA thread through RunOnExcelStaAsync and is
 * dispatched by HandleWebMessageOnSta. HandleWebMessageOnSta keeps the chosen source and target
 * selections as shared state for the life of the control. Selections are captured from the current
 * Excel selection or from an input box and must be a single contiguous area. When a selection
 * spans a whole axis, it is shrunk to the cells that hold content. Execution re-checks both
 * selections for the requested mode, asks for confirmation on mismatched or large counts, takes an
 * undo snapshot of the target and then writes sizes in runs of equal values.
 */
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// 复制行高/列宽功能的后台计算辅助类（所有 Excel 操作均在 STA 线程执行）。
    /// </summary>
    public static class RangeSizeCloneHelper
    {
        /// <summary>
        /// Mode strings exchanged with the page; NormalizeMode maps any other value to columnWidth.
        /// </summary>
        private const string ModeColumnWidth = "columnWidth";
        private const string ModeRowHeight = "rowHeight";
        /// <summary>
        /// Above this many items, ExecuteCloneSize returns a general "this may take a while"
        /// confirmation before writing.
        /// </summary>
        private const int LargeOperationConfirmThreshold = 5000;
        /// <summary>
        /// Per-mode counts beyond which ExecuteCloneSize returns a confirmation instead of writing.
        /// </summary>
        private const int MaxCloneColumnWidthItems = 5000;
        private const int MaxCloneRowHeightItems = 20000;
        /// <summary>
        /// Upper bound on the UsedRange cell count that GetRealUsedRange will search when a
        /// selection covering a whole axis has to be shrunk.
        /// </summary>
        private const long MaxRealUsedRangeScanCells = 2000000;
        /// <summary>
        /// Two adjacent source sizes that differ by no more than this are written to the target as
        /// one group.
        /// </summary>
        private const double SizeTolerance = 0.0001d;

        /// <summary>
        /// Returns the A1 address with the dollar signs removed, e.g. $B$2:$D$5 becomes B2:D5, so
        /// addresses can be compared as plain strings and passed back into Worksheet.Range. If
        /// reading the address fails, it falls back to the top-left cell only, built from Row and
        /// Column. If that also fails, it returns fallback, or an empty string when fallback is
        /// null.
        /// </summary>
        private static string GetSafeRangeAddress(Microsoft.Office.Interop.Excel.Range range, string fallback = "")
        {
            if (range == null)
            {
                return fallback ?? string.Empty;
            }

            try
            {
                object address = range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                if (address != null)
                {
                    return Convert.ToString(address).Replace("$", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("复制列宽/行高获取区域地址失败，使用行列兜底: " + ex.Message);
            }

            try
            {
                return BuildCellAddress(range.Row, range.Column);
            }
            catch
            {
                return fallback ?? string.Empty;
            }
        }

        /// <summary>
        /// Creates the panel, which loads RangeSizeClone.html from the ExcelHtml folder under the
        /// application base directory, and wires the page's messages to this class. The source and
        /// target selections are locals captured by both lambdas, so they persist across messages
        /// for this control only. They are passed by ref so handlers can replace them, and
        /// disposing the control releases their COM ranges. defaultMode is normalized once and
        /// reported to the page by GetInitialState.
        /// </summary>
        public static UserControl RangeSizeCloneUserControl(string defaultMode)
        {
            string mode = NormalizeMode(defaultMode);
            var url = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "RangeSizeClone.html")).AbsoluteUri;
            var control = new WebViewUserControl(url);

            RangeSelectionInfo sourceRange = null;
            RangeSelectionInfo targetRange = null;
            control.Disposed += (sender, args) =>
            {
                ReleaseRangeSelectionInfo(sourceRange);
                ReleaseRangeSelectionInfo(targetRange);
                sourceRange = null;
                targetRange = null;
            };
            control.RegisterHandler(async (action, payload, id) =>
            {
                // Each message, whatever its action, is marshalled onto the Excel STA thread, so
                // the shared selections are only read and written there.
                return await RunOnExcelStaAsync(() =>
                {
                    return HandleWebMessageOnSta(action, payload, mode, ref sourceRange, ref targetRange);
                });
            });

            return control;
        }

        /// <summary>
        /// Maps each page action to a JSON reply carrying a success flag. Capture and Select
        /// actions replace the stored source or target, and ExecuteCloneSize uses both together
        /// with the allowMismatch flag. Any exception is logged, shown in an error box and turned
        /// into a reply with success false and the exception message, so the page always gets an
        /// answer.
        /// </summary>
        private static JToken HandleWebMessageOnSta(string action, JToken payload, string mode, ref RangeSelectionInfo sourceRange, ref RangeSelectionInfo targetRange)
        {
            try
            {
                switch (action)
                {
                    case "GetInitialState":
                        return JToken.FromObject(new { success = true, mode, workbooks = GetWorkbooksData() });
                    case "GetWorkbooks":
                    case "RefreshWorkbooks":
                        return JToken.FromObject(new { success = true, workbooks = GetWorkbooksData() });
                    case "ActivateWorkbook":
                        return JToken.FromObject(ActivateWorkbookById(Convert.ToString(payload["workbookId"])));
                    case "ActivateWorksheet":
                        return JToken.FromObject(ActivateWorksheetById(Convert.ToString(payload["workbookId"]), Convert.ToString(payload["worksheetId"])));
                    case "CaptureSourceRange":
                        // The mode sent with the capture decides whether a whole-row or
                        // whole-column selection is shrunk; ExecuteCloneSize later re-checks the
                        // selection for its own mode.
                        SetRangeSelectionInfo(ref sourceRange, CaptureCurrentRange(NormalizeMode(Convert.ToString(payload["mode"]))));
                        return JToken.FromObject(BuildCaptureResponse(sourceRange, "源区域"));
                    case "CaptureTargetRange":
                        SetRangeSelectionInfo(ref targetRange, CaptureCurrentRange(NormalizeMode(Convert.ToString(payload["mode"]))));
                        return JToken.FromObject(BuildCaptureResponse(targetRange, "目标区域"));
                    case "SelectSourceRange":
                        // A cancelled input box yields null, which clears the stored source and
                        // makes BuildCaptureResponse report a cancellation.
                        SetRangeSelectionInfo(ref sourceRange, SelectRangeWithInputBox("请选择要复制列宽/行高的源区域", NormalizeMode(Convert.ToString(payload["mode"]))));
                        return JToken.FromObject(BuildCaptureResponse(sourceRange, "源区域"));
                    case "SelectTargetRange":
                        SetRangeSelectionInfo(ref targetRange, SelectRangeWithInputBox("请选择要应用列宽/行高的目标区域", NormalizeMode(Convert.ToString(payload["mode"]))));
                        return JToken.FromObject(BuildCaptureResponse(targetRange, "目标区域"));
                    case "ExecuteCloneSize":
                        string executionMode = NormalizeMode(Convert.ToString(payload["mode"]));
                        bool allowMismatch = ReadBool(payload, "allowMismatch", false);
                        var result = ExecuteCloneSize(executionMode, sourceRange, targetRange, allowMismatch);
                        // Success shows an information box and an ordinary failure shows a
                        // warning. A confirmation request shows nothing here; it is left to the
                        // page, which receives requiresConfirmation in the reply.
                        if (result.Success)
                        {
                            InfoBox.ShowInfo(result.Message);
                        }
                        else if (!result.RequiresConfirmation)
                        {
                            InfoBox.ShowWarning(result.Message);
                        }
                        return JToken.FromObject(result);
                    default:
                        LogHelper.Warning("未知的复制列宽/行高操作请求: " + action);
                        return JToken.FromObject(new { success = false, message = "未知的操作请求: " + action });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("复制列宽/行高操作失败: " + ex.Message, ex);
                InfoBox.ShowError("复制列宽/行高失败：" + ex.Message);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Only rowHeight, in any letter case, selects row mode. Null, empty or any other text
        /// gives columnWidth, e.g. "ROWHEIGHT" gives rowHeight and "rows" gives columnWidth.
        /// </summary>
        private static string NormalizeMode(string mode)
        {
            return string.Equals(mode, ModeRowHeight, StringComparison.OrdinalIgnoreCase) ? ModeRowHeight : ModeColumnWidth;
        }

        /// <summary>
        /// Reads a flag that may arrive as a JSON boolean, a boolean string or an integer. For
        /// example, true, "True" and 1 give true, and 0 gives false. Any non-zero integer counts as
        /// true. "yes", a missing key, a null payload or a JSON null all give defaultValue.
        /// </summary>
        private static bool ReadBool(JToken payload, string key, bool defaultValue)
        {
            var value = payload == null ? null : payload[key];
            if (value == null || value.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            bool parsedBool;
            if (bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsedBool))
            {
                return parsedBool;
            }

            int parsedInt;
            if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedInt))
            {
                return parsedInt != 0;
            }

            return defaultValue;
        }

        /// <summary>
        /// Prefers the application from ExcelStaHandler and falls back to ExcelHandler's xlApp. A
        /// failure in the first source is logged and the second is then tried. Returns null when
        /// neither yields an application, which callers treat as Excel not being ready.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Application GetExcelApp()
        {
            try
            {
                if (ExcelStaHandler.Instance != null)
                {
                    var excelApp3 = ExcelStaHandler.Instance.GetApplication();
                    if (excelApp3 != null)
                    {
                        return excelApp3;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("通过 ExcelStaHandler 获取 Excel 应用失败: " + ex.Message);
            }

            try
            {
                return ExcelHandler.Instance?.xlApp;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("通过 ExcelHandler 获取 Excel 应用失败: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Builds the workbook tree shown by the page: one entry per open workbook with its id,
        /// name, active flag and a children list of its worksheets. Ids come from GetWorkbookId and
        /// GetWorksheetId, the same functions FindWorkbookById and FindWorksheetById use, so an id
        /// sent back by the page is matched by recomputing it. No Excel application, a failed count
        /// or zero workbooks all return an empty list rather than throwing.
        /// </summary>
        private static List<object> GetWorkbooksData()
        {
            var workbooksData = new List<object>();
            var excelApp = GetExcelApp();
            if (excelApp == null)
            {
                LogHelper.Warning("复制列宽/行高读取工作簿失败：Excel 应用未初始化。");
                return workbooksData;
            }

            int workbookCount;
            try
            {
                workbookCount = excelApp.Workbooks?.Count ?? 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("复制列宽/行高读取工作簿数量失败: " + ex.Message, ex);
                return workbooksData;
            }

            if (workbookCount == 0)
            {
                LogHelper.Info("复制列宽/行高读取工作簿：当前没有打开的工作簿。");
                return workbooksData;
            }

            LogHelper.Info($"复制列宽/行高读取工作簿数量: {workbookCount}");

            // A failure to read the active workbook or sheet is tolerated; both stay null, and the
            // comparisons below then mark nothing as active.
            Microsoft.Office.Interop.Excel.Workbook activeWorkbook = null;
            Microsoft.Office.Interop.Excel.Worksheet activeWorksheet = null;
            try
            {
                activeWorkbook = excelApp.ActiveWorkbook;
                activeWorksheet = excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            }
            catch (Exception ex)
            {
                LogHelper.Info("复制列宽/行高读取当前活动工作簿或工作表失败，继续枚举工作簿: " + ex.Message);
            }

            Microsoft.Office.Interop.Excel.Workbooks workbooks = null;
            workbooks = excelApp.Workbooks;
            var workbookTotalCount = workbooks.Count;

            // Excel collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int wi = 1; wi <= workbookTotalCount; wi++)
            {
                Microsoft.Office.Interop.Excel.Workbook workbook = null;
                try
                {
                    workbook = workbooks[wi];
                    string workbookId = GetWorkbookId(workbook);

                    var worksheetList = new List<object>();
                    Microsoft.Office.Interop.Excel.Sheets sheets = null;
                    sheets = workbook.Worksheets;
                    var worksheetTotalCount = sheets.Count;

                    // Iterates the Worksheets collection. A sheet whose data cannot be read is
                    // logged and left out, while its workbook is still listed.
                    for (int wsi = 1; wsi <= worksheetTotalCount; wsi++)
                    {
                        Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                        try
                        {
                            worksheet = sheets[wsi] as Microsoft.Office.Interop.Excel.Worksheet;
                            string worksheetId = GetWorksheetId(worksheet);

                            worksheetList.Add(new
                            {
                                id = worksheetId,
                                name = worksheet.Name,
                                type = "worksheet",
                                workbookId = workbookId,
                                isActive = IsSameWorksheet(worksheet, activeWorksheet)
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("读取工作表信息失败: " + ex.Message, ex);
                        }
                    }

                    // The workbook entry is added only after all its sheets were read, so a
                    // workbook that throws before this point is missing from the tree entirely.
                    workbooksData.Add(new
                    {
                        id = workbookId,
                        title = workbook.Name,
                        type = "workbook",
                        isActive = IsSameWorkbook(workbook, activeWorkbook),
                        children = worksheetList
                    });
                    workbook = null;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("读取工作簿信息失败: " + ex.Message, ex);
                }
            }

            return workbooksData;
        }

        /// <summary>
        /// Activates the workbook whose recomputed id matches and returns a fresh tree so the page
        /// can update its active markers. An unknown id returns success false without touching
        /// Excel.
        /// </summary>
        private static object ActivateWorkbookById(string workbookId)
        {
            var workbook = FindWorkbookById(workbookId);
            if (workbook == null)
            {
                return new { success = false, message = "未找到工作簿" };
            }

            workbook.Activate();
            string workbookName = workbook.Name;
            return new { success = true, message = "已切换到工作簿：" + workbookName, workbooks = GetWorkbooksData() };
        }

        /// <summary>
        /// Both the workbook and the sheet inside it must match; a miss on either returns success
        /// false with nothing activated. On success the workbook is activated before the sheet, and
        /// a fresh tree is returned.
        /// </summary>
        private static object ActivateWorksheetById(string workbookId, string worksheetId)
        {
            var workbook = FindWorkbookById(workbookId);
            if (workbook == null)
            {
                return new { success = false, message = "未找到工作簿" };
            }

            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            worksheet = FindWorksheetById(workbook, worksheetId);

            if (worksheet == null)
            {
                return new { success = false, message = "未找到工作表" };
            }

            workbook.Activate();
            worksheet.Activate();

            string worksheetName = worksheet.Name;
            return new { success = true, message = "已切换到工作表：" + worksheetName, workbooks = GetWorkbooksData() };
        }

        /// <summary>
        /// Linear search that recomputes each workbook's id, and the first match wins. Ids depend
        /// on name and path, so after a workbook is saved under another name or path, an id from an
        /// older tree no longer matches and null is returned.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Workbook FindWorkbookById(string workbookId)
        {
            var excelApp = GetExcelApp();
            if (excelApp == null)
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Workbooks workbooks = null;
            workbooks = excelApp.Workbooks;

            for (int i = 1; i <= workbooks.Count; i++)
            {
                var workbook = workbooks[i];
                try
                {
                    if (GetWorkbookId(workbook) == workbookId)
                    {
                        return workbook;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("匹配工作簿失败: " + ex.Message, ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Linear search inside one workbook by recomputed id. Sheet ids include the sheet index
        /// and name, so moving or renaming a sheet after the tree was sent leaves its old id
        /// unmatched.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Worksheet FindWorksheetById(Microsoft.Office.Interop.Excel.Workbook workbook, string worksheetId)
        {
            if (workbook == null)
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Sheets sheets = null;
            sheets = workbook.Worksheets;

            for (int i = 1; i <= sheets.Count; i++)
            {
                var worksheet = sheets[i] as Microsoft.Office.Interop.Excel.Worksheet;
                try
                {
                    if (GetWorksheetId(worksheet) == worksheetId)
                    {
                        return worksheet;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("匹配工作表失败: " + ex.Message, ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Combines the sanitized name with the hash of the full path, or of the name for a
        /// workbook that has no path yet. For example, "My Book.xlsx" gives wb_My_Book_xlsx_
        /// followed by the hash. The hash comes from string.GetHashCode, so ids are only compared
        /// within the running process.
        /// </summary>
        private static string GetWorkbookId(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            string identity = string.IsNullOrEmpty(workbook.FullName) ? workbook.Name : workbook.FullName;
            return string.Format("wb_{0}_{1}", SanitizeId(workbook.Name), identity.GetHashCode());
        }

        /// <summary>
        /// Hashes the parent workbook's path (or its name), the sheet name and the 1-based index,
        /// and prefixes ws_, the sanitized name and the index. For example, a sheet named "Sheet 1"
        /// at index 2 gives ws_Sheet_1_2_ followed by the hash. Sheets with the same name and index
        /// in different workbooks differ only through that hash.
        /// </summary>
        private static string GetWorksheetId(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            Microsoft.Office.Interop.Excel.Workbook parentWorkbook = null;
            parentWorkbook = worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
            string workbookIdentity = parentWorkbook != null && !string.IsNullOrEmpty(parentWorkbook.FullName)
                ? parentWorkbook.FullName
                : Convert.ToString(parentWorkbook != null ? parentWorkbook.Name : null);
            string identity = string.Format("{0}|{1}|{2}", workbookIdentity, worksheet.Name, worksheet.Index);
            return string.Format("ws_{0}_{1}_{2}", SanitizeId(worksheet.Name), worksheet.Index, identity.GetHashCode());
        }

        /// <summary>
        /// Replaces spaces, dots and square brackets with underscores and maps null or empty to
        /// "empty"; all other characters pass through unchanged.
        /// </summary>
        private static string SanitizeId(string value)
        {
            return string.IsNullOrEmpty(value) ? "empty" : value.Replace(" ", "_").Replace(".", "_").Replace("[", "_").Replace("]", "_");
        }

        /// <summary>
        /// Compares by value: equal index, equal name (ordinal) and equal parent workbook full
        /// path. A null on either side, or any COM error while reading, counts as different.
        /// </summary>
        private static bool IsSameWorksheet(Microsoft.Office.Interop.Excel.Worksheet left, Microsoft.Office.Interop.Excel.Worksheet right)
        {
            try
            {
                if (left == null || right == null)
                {
                    return false;
                }

                Microsoft.Office.Interop.Excel.Workbook leftWorkbook = null;
                Microsoft.Office.Interop.Excel.Workbook rightWorkbook = null;
                leftWorkbook = left.Parent as Microsoft.Office.Interop.Excel.Workbook;
                rightWorkbook = right.Parent as Microsoft.Office.Interop.Excel.Workbook;

                return left.Index == right.Index &&
                       string.Equals(left.Name, right.Name, StringComparison.Ordinal) &&
                       string.Equals(leftWorkbook != null ? leftWorkbook.FullName : null, rightWorkbook != null ? rightWorkbook.FullName : null, StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                LogHelper.Info("复制列宽/行高比较工作表失败，按不同工作表处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Two workbooks are the same when their FullName strings match ordinally; a null on either
        /// side or a read failure gives false.
        /// </summary>
        private static bool IsSameWorkbook(Microsoft.Office.Interop.Excel.Workbook left, Microsoft.Office.Interop.Excel.Workbook right)
        {
            try
            {
                if (left == null || right == null)
                {
                    return false;
                }

                return string.Equals(left.FullName, right.FullName, StringComparison.Ordinal);
            }
            catch (Exception ex)
            {
                LogHelper.Info("复制列宽/行高比较工作簿失败，按不同工作簿处理: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the current Excel selection. When nothing is available or the selection is not a
        /// cell range, such as a selected shape, it throws, and the handler reports the message.
        /// </summary>
        private static RangeSelectionInfo CaptureCurrentRange(string mode)
        {
            var excelApp = GetExcelApp();
            var selection = excelApp?.Selection as Microsoft.Office.Interop.Excel.Range;
            if (selection == null)
            {
                throw new InvalidOperationException("请先在 Excel 中选择一个连续单元格区域。");
            }

            return BuildRangeSelectionInfo(selection, mode);
        }

        /// <summary>
        /// Shows Excel's InputBox with type 8, which returns the picked cells as a Range. Cancel
        /// returns the boolean False, so a bool or null result means cancelled and yields null
        /// instead of an error. Any other non-Range result throws.
        /// </summary>
        private static RangeSelectionInfo SelectRangeWithInputBox(string prompt, string mode)
        {
            var excelApp = GetExcelApp();
            if (excelApp == null)
            {
                throw new InvalidOperationException("Excel 应用程序未初始化。");
            }

            object result = excelApp.InputBox(prompt, "复制列宽/复制行高", Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, 8);
            if (result == null || result is bool)
            {
                return null;
            }

            var selected = result as Microsoft.Office.Interop.Excel.Range;
            if (!(result is Microsoft.Office.Interop.Excel.Range) || selected == null)
            {
                throw new InvalidOperationException("请选择一个连续单元格区域。");
            }

            return BuildRangeSelectionInfo(selected, mode);
        }

        /// <summary>
        /// Turns a chosen range into a RangeSelectionInfo that owns its own Range object. The
        /// selection must be one contiguous area in an identifiable sheet and workbook. When it
        /// spans the whole axis checked for mode, NormalizeDangerousWholeSelection shrinks it. The
        /// caller's range is not released here. Address and the counts describe the working range,
        /// OriginalAddress the range as chosen, and WasShrunk whether the two addresses differ.
        /// </summary>
        private static RangeSelectionInfo BuildRangeSelectionInfo(Microsoft.Office.Interop.Excel.Range range, string mode)
        {
            Microsoft.Office.Interop.Excel.Areas areas = null;
            Microsoft.Office.Interop.Excel.Worksheet ownerWorksheet = range.Worksheet;
            Microsoft.Office.Interop.Excel.Workbook ownerWorkbook = ownerWorksheet?.Parent as Microsoft.Office.Interop.Excel.Workbook;
            Microsoft.Office.Interop.Excel.Range normalizedRange = null;
            Microsoft.Office.Interop.Excel.Range workingRange = null;
            // returned stays false on every throwing path, so the finally block releases the newly
            // created working range only when no RangeSelectionInfo has taken ownership of it.
            bool returned = false;
            try
            {
                areas = range.Areas;
                // A selection such as A1:B2,D4 has two areas and is refused; the later copy works
                // from one start row or column plus a count, which cannot describe two areas.
                if (areas == null || areas.Count > 1)
                {
                    throw new InvalidOperationException("源区域和目标区域必须是连续区域，请重新选择。");
                }

                if (ownerWorksheet == null || ownerWorkbook == null)
                {
                    throw new InvalidOperationException("无法识别当前选区所在的工作簿或工作表。");
                }

                normalizedRange = NormalizeDangerousWholeSelection(range, ownerWorksheet, mode);
                bool wasShrunk = !IsSameRangeAddress(range, normalizedRange);
                workingRange = normalizedRange;
                if (workingRange == null)
                {
                    throw new InvalidOperationException("无法识别有效的源区域或目标区域，请重新选择。");
                }
                var info = new RangeSelectionInfo
                {
                    Range = workingRange,
                    Worksheet = ownerWorksheet,
                    Workbook = ownerWorkbook,
                    WorkbookId = GetWorkbookId(ownerWorkbook),
                    WorksheetId = GetWorksheetId(ownerWorksheet),
                    WorkbookName = ownerWorkbook.Name,
                    WorksheetName = ownerWorksheet.Name,
                    Address = GetSafeRangeAddress(workingRange),
                    OriginalAddress = GetSafeRangeAddress(range),
                    RowCount = GetAxisCount(workingRange, ModeRowHeight),
                    ColumnCount = GetAxisCount(workingRange, ModeColumnWidth),
                    WasShrunk = wasShrunk
                };
                returned = true;
                return info;
            }
            finally
            {
                if (!returned && workingRange != null)
                {
                    ReleaseComObject(workingRange);
                }
            }
        }

        /// <summary>
        /// Only the axis being copied matters. Column mode checks whether the selection spans every
        /// column of the sheet, as selecting entire rows does; row mode checks whether it spans
        /// every row. If not, a fresh copy of the range is returned unchanged. If so, the range is
        /// intersected with the content-bounded area from GetRealUsedRange. For example, rows 1:3
        /// in column mode with content in B2:F10 become B2:F3, so only columns B to F are
        /// processed.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range NormalizeDangerousWholeSelection(Microsoft.Office.Interop.Excel.Range range, Microsoft.Office.Interop.Excel.Worksheet worksheet, string mode)
        {
            Microsoft.Office.Interop.Excel.Range worksheetRows = null;
            Microsoft.Office.Interop.Excel.Range worksheetColumns = null;
            worksheetRows = worksheet.Rows;
            worksheetColumns = worksheet.Columns;
            // A count at least as large as the sheet's own row or column count means the selection
            // covers that entire axis.
            bool matchesWholeRows = GetAxisCount(range, ModeRowHeight) >= GetAxisCount(worksheetRows, ModeRowHeight);
            bool matchesWholeColumns = GetAxisCount(range, ModeColumnWidth) >= GetAxisCount(worksheetColumns, ModeColumnWidth);

            bool coversDangerousWholeAxis = mode == ModeColumnWidth ? matchesWholeColumns : matchesWholeRows;
            if (!coversDangerousWholeAxis)
            {
                return DuplicateRangeForReturn(range);
            }

            Microsoft.Office.Interop.Excel.Range usedRange = GetRealUsedRange(worksheet);
            // A whole-axis selection on a sheet with no content is refused instead of being
            // processed across every row or column.
            if (usedRange == null)
            {
                throw new InvalidOperationException("选区覆盖整行或整列，但当前工作表没有可用单元格，已拒绝处理。");
            }

            var excelApp = GetExcelApp();
            Microsoft.Office.Interop.Excel.Range shrunkRange = null;
            try
            {
                // Intersect gives null when the two ranges do not overlap, e.g. whole rows 20:25
                // against content in A1:D10.
                shrunkRange = excelApp?.Intersect(range, usedRange);
                if (shrunkRange == null)
                {
                    throw new InvalidOperationException("选区覆盖整行或整列，但与当前工作表可用区域没有交集，已拒绝处理。");
                }

                LogHelper.Info("复制列宽/行高选区已收缩：" + GetSafeRangeAddress(range) + " -> " + GetSafeRangeAddress(shrunkRange));
                // The returned range is a separate object built from the address, so the
                // intersection object can be released in finally without affecting it.
                return DuplicateRangeForReturn(shrunkRange);
            }
            finally
            {
                ReleaseComObject(shrunkRange);
            }
        }

        private static Microsoft.Office.Interop.Excel.Range DuplicateRangeForReturn(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return null;
            }

            try
            {
                var worksheet = range.Worksheet;
                string address = GetSafeRangeAddress(range);
                return string.IsNullOrWhiteSpace(address) ? null : worksheet?.Range[address];
            }
            catch (Exception ex)
            {
                // 返回会话复制的是地址，不能返回调用方正在使用的 COM 对象。
                LogHelper.Info("复制列宽/行高复制选区失败，按无效选区处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// UsedRange can extend over cells that only carry formatting, so the bounds are narrowed
        /// with four Find("*") searches over formulas. Searching backward by rows gives the last
        /// row and backward by columns the last column; forward searches give the first row and
        /// first column. The result is the bounding rectangle of the cells with content, e.g.
        /// content in C4 and F9 gives C4:F9. A sheet with no such cells returns null.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetRealUsedRange(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            Microsoft.Office.Interop.Excel.Range firstRow = null;
            Microsoft.Office.Interop.Excel.Range lastRow = null;
            Microsoft.Office.Interop.Excel.Range firstColumn = null;
            Microsoft.Office.Interop.Excel.Range lastColumn = null;
            try
            {
                usedRange = worksheet.UsedRange;
                if (usedRange == null)
                {
                    return null;
                }

                long usedRangeCellCount;
                try
                {
                    usedRangeCellCount = ReadRangeCountWithFallback(usedRange);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("无法确认当前工作表已用区域大小，已取消整行整列的尺寸复制。", ex);
                }

                // The cap bounds the cost of the Find calls. For example, a UsedRange of
                // A1:T100001 has 20 × 100001 = 2,000,020 cells and is refused.
                if (usedRangeCellCount > MaxRealUsedRangeScanCells)
                {
                    throw new InvalidOperationException($"当前工作表已用区域超过 {MaxRealUsedRangeScanCells:N0} 个单元格，无法安全扫描整行整列选区。请先缩小选区或清理多余格式。");
                }

                lastRow = usedRange.Find("*", Type.Missing, XlFindLookIn.xlFormulas, XlLookAt.xlPart, XlSearchOrder.xlByRows, XlSearchDirection.xlPrevious, false, Type.Missing, false);
                // No match when searching backward means no cell has content, so the other three
                // searches are skipped.
                if (lastRow == null)
                {
                    return null;
                }

                lastColumn = usedRange.Find("*", Type.Missing, XlFindLookIn.xlFormulas, XlLookAt.xlPart, XlSearchOrder.xlByColumns, XlSearchDirection.xlPrevious, false, Type.Missing, false);
                firstRow = usedRange.Find("*", Type.Missing, XlFindLookIn.xlFormulas, XlLookAt.xlPart, XlSearchOrder.xlByRows, XlSearchDirection.xlNext, false, Type.Missing, false);
                firstColumn = usedRange.Find("*", Type.Missing, XlFindLookIn.xlFormulas, XlLookAt.xlPart, XlSearchOrder.xlByColumns, XlSearchDirection.xlNext, false, Type.Missing, false);

                if (lastColumn == null || firstRow == null || firstColumn == null)
                {
                    return null;
                }

                string startAddress = BuildCellAddress(firstRow.Row, firstColumn.Column);
                string endAddress = BuildCellAddress(lastRow.Row, lastColumn.Column);
                return worksheet.Range[startAddress + ":" + endAddress];
            }
            finally
            {
                ReleaseComObject(firstColumn);
                ReleaseComObject(firstRow);
                ReleaseComObject(lastColumn);
                ReleaseComObject(lastRow);
            }
        }

        /// <summary>
        /// Compares the dollar-free A1 addresses ordinally; a null on either side counts as
        /// different.
        /// </summary>
        private static bool IsSameRangeAddress(Microsoft.Office.Interop.Excel.Range left, Microsoft.Office.Interop.Excel.Range right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return string.Equals(GetSafeRangeAddress(left), GetSafeRangeAddress(right), StringComparison.Ordinal);
        }

        /// <summary>
        /// Column letters followed by the row number in invariant digits, e.g. row 7, column 28
        /// gives AB7.
        /// </summary>
        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Bijective base-26 conversion: decrementing before each step makes 1 map to A and 26 map
        /// to Z, with no zero digit. Tracing 28: 27 % 26 = 1 gives B and 27 / 26 = 1; then 0 % 26 =
        /// 0 gives A, so the result is AB. Zero or negative input throws.
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            if (column <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(column));
            }

            string columnAddress = string.Empty;
            while (column > 0)
            {
                column--;
                columnAddress = ((char)('A' + (column % 26))) + columnAddress;
                column /= 26;
            }

            return columnAddress;
        }

        /// <summary>
        /// A null selection comes from a cancelled input box and is reported with cancelled true.
        /// Otherwise the reply carries the selection's client model and a refreshed workbook tree.
        /// </summary>
        private static object BuildCaptureResponse(RangeSelectionInfo range, string roleName)
        {
            if (range == null)
            {
                return new { success = false, cancelled = true, message = "已取消选择。" };
            }

            return new
            {
                success = true,
                message = "已设置" + roleName + "：" + range.DisplayText,
                range = range.ToClientModel(),
                workbooks = GetWorkbooksData()
            };
        }

        /// <summary>
        /// Performs one copy. Both stored selections are rebuilt for the requested mode, because
        /// they may have been captured in the other mode and the whole-axis shrink depends on it.
        /// The stored originals stay untouched, and the rebuilt copies are released in finally.
        /// Checks then run in order: validity, target protection, count mismatch, empty count and
        /// two size prompts; allowMismatch bypasses the mismatch prompt and both size prompts
        /// together. Sizes are written only after an undo snapshot that can be restored exactly.
        /// </summary>
        private static CloneSizeResult ExecuteCloneSize(string mode, RangeSelectionInfo source, RangeSelectionInfo target, bool allowMismatch)
        {
            if (source == null)
            {
                return CloneSizeResult.Fail("请先设置源区域。");
            }

            if (target == null)
            {
                return CloneSizeResult.Fail("请先设置目标区域。");
            }

            RangeSelectionInfo normalizedSourceForValidation = null;
            RangeSelectionInfo normalizedTargetForValidation = null;
            try
            {
                normalizedSourceForValidation = NormalizeSelectionInfoForMode(source, mode);
                normalizedTargetForValidation = NormalizeSelectionInfoForMode(target, mode);
                // From here on, source and target refer to the rebuilt copies, so all later reads
                // use the possibly shrunk ranges.
                source = normalizedSourceForValidation;
                target = normalizedTargetForValidation;
                ValidateRange(source, "源区域");
                ValidateRange(target, "目标区域");

                if (IsWorksheetProtectedForWrite(target.Worksheet, out string protectMessage))
                {
                    return CloneSizeResult.Fail(protectMessage);
                }

                int sourceCount = GetAxisCount(source.Range, mode);
                int targetCount = GetAxisCount(target.Range, mode);
                string axisName = mode == ModeColumnWidth ? "列" : "行";
                string operationName = mode == ModeColumnWidth ? "复制列宽" : "复制行高";

                // For example, 5 source columns and 3 target columns without allowMismatch return
                // a confirmation saying that only the first 3 source columns will be copied. With
                // allowMismatch, applyCount becomes 3.
                if (sourceCount != targetCount && !allowMismatch)
                {
                    string mismatchMessage = sourceCount > targetCount
                        ? $"源区域有 {sourceCount} {axisName}，目标区域有 {targetCount} {axisName}。继续后只复制源区域前 {targetCount} {axisName}。"
                        : $"源区域有 {sourceCount} {axisName}，目标区域有 {targetCount} {axisName}。继续后只调整目标区域前 {sourceCount} {axisName}。";
                    return CloneSizeResult.Confirm(mismatchMessage);
                }

                int applyCount = Math.Min(sourceCount, targetCount);
                if (applyCount <= 0)
                {
                    return CloneSizeResult.Fail("源区域或目标区域为空，无法执行。");
                }

                int operationCountLimit = mode == ModeColumnWidth ? MaxCloneColumnWidthItems : MaxCloneRowHeightItems;
                if (applyCount > operationCountLimit && !allowMismatch)
                {
                    return CloneSizeResult.Confirm($"本次需要处理 {applyCount} {axisName}，超过常规提示阈值 {operationCountLimit}，执行时间可能较长。是否继续？");
                }

                // In column mode both limits are 5000, so any larger count is already caught by
                // the prompt above. This prompt is therefore only reached in row mode, for 5001 to
                // 20000 rows.
                if (applyCount > LargeOperationConfirmThreshold && !allowMismatch)
                {
                    return CloneSizeResult.Confirm($"本次将处理 {applyCount} {axisName}，可能需要一些时间。是否继续？");
                }

                var excelApp = GetExcelApp();
                if (excelApp == null)
                {
                    return CloneSizeResult.Fail("Excel 应用程序未初始化，无法执行复制。");
                }

                // The token is also stored on UnDoManager's static token field.
                string token = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = token;
                Microsoft.Office.Interop.Excel.Range targetSnapshotRange = null;
                try
                {
                    Microsoft.Office.Interop.Excel.Worksheet targetSnapshotWorksheet = target.Worksheet;
                    // The snapshot covers one line of cells along the copied axis, starting at the
                    // target's top-left cell. For example, a target starting at C2 with applyCount
                    // 3 in column mode gives C2:E2.
                    targetSnapshotRange = BuildTargetAxisRange(targetSnapshotWorksheet, target.Range.Row, target.Range.Column, applyCount, mode);
                    UnDoManager.SnapshotRangeLite(
                        token,
                        targetSnapshotWorksheet.Name,
                        targetSnapshotRange,
                        UnDoOperationType.Formatting,
                        null,
                        true,
                        false);
                }
                finally
                {
                    ReleaseComObject(targetSnapshotRange);
                }

                // If the snapshot cannot be restored exactly, the undo entry is aborted. Nothing
                // has been written yet at this point, so the sheet is left unchanged.
                if (!UnDoManager.CanRestoreExactly(token, out string restoreFailureMessage))
                {
                    UnDoManager.Abort(token);
                    return CloneSizeResult.Fail("无法建立完整撤销快照，已取消尺寸复制：" + restoreFailureMessage);
                }

                try
                {
                    using (new ExcelAppContext(excelApp))
                    {
                        if (mode == ModeColumnWidth)
                        {
                            CopyColumnWidthsInGroups(source, target, applyCount);
                        }
                        else
                        {
                            CopyRowHeightsInGroups(source, target, applyCount);
                        }
                    }

                    // Reached only after every group has been written, so this entry covers the
                    // complete copy.
                    UnDoManager.Commit(token, "撤销 " + operationName + " 操作");
                }
                catch
                {
                    // 顺序修改中途失败时不能丢弃 undo 队列：前面已经修改的列宽/行高必须可以被恢复。
                    UnDoManager.Commit(token, "撤销 未完成的" + operationName + " 操作");
                    throw;
                }
                LogHelper.Info($"{operationName}完成：源={source.DisplayText}，目标={target.DisplayText}，处理数量={applyCount}{axisName}");
                // ProcessedCount is applyCount, the number of columns or rows whose size was set.
                return CloneSizeResult.Ok($"{operationName}完成，已处理 {applyCount} {axisName}。", applyCount);
            }
            finally
            {
                ReleaseRangeSelectionInfo(normalizedSourceForValidation);
                ReleaseRangeSelectionInfo(normalizedTargetForValidation);
            }
        }

        /// <summary>
        /// Returns true, together with the message to show, when the target sheet is null, has
        /// ProtectContents set, or its protection state cannot be read. The check runs before the
        /// undo snapshot, so a refused copy leaves no undo entry.
        /// </summary>
        private static bool IsWorksheetProtectedForWrite(Microsoft.Office.Interop.Excel.Worksheet worksheet, out string message)
        {
            message = null;
            if (worksheet == null)
            {
                message = "无法识别目标工作表，无法设置列宽或行高。";
                return true;
            }

            try
            {
                if (worksheet.ProtectContents)
                {
                    message = "目标工作表已保护，无法设置列宽或行高。";
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Info("复制列宽/行高读取目标工作表保护状态失败，按不可写处理: " + ex.Message);
                message = "无法确认目标工作表保护状态，已取消尺寸复制。";
                return true;
            }
        }

        /// <summary>
        /// Rebuilds a selection from its own range under mode, which creates a new Range object.
        /// OriginalAddress keeps the address the user first chose, falling back to the stored
        /// address. WasShrunk stays true once either pass has shrunk the range.
        /// </summary>
        private static RangeSelectionInfo NormalizeSelectionInfoForMode(RangeSelectionInfo info, string mode)
        {
            var normalized = BuildRangeSelectionInfo(info.Range, mode);
            normalized.OriginalAddress = info.OriginalAddress ?? info.Address;
            normalized.WasShrunk = info.WasShrunk || normalized.WasShrunk;
            return normalized;
        }

        /// <summary>
        /// Walks the source columns from the source's first column and writes each run of equal
        /// widths to the matching target columns in one call. For example, source widths 8, 8, 12,
        /// 12, 12 with applyCount 5 and a target starting at column D: the change at index 2 writes
        /// 8 to D:E, and the final call writes 12 to F:H, so two writes replace five. Source and
        /// target keep their own start positions and sheets, so they may sit in different
        /// workbooks.
        /// </summary>
        private static void CopyColumnWidthsInGroups(RangeSelectionInfo source, RangeSelectionInfo target, int applyCount)
        {
            int sourceStart = source.Range.Column;
            int targetStart = target.Range.Column;
            int groupStart = 0;
            double currentValue = GetColumnWidth(source.Worksheet, sourceStart + 0);

            // currentValue always holds the width of the run that starts at groupStart, so a
            // change closes the previous run at index - 1.
            for (int index = 1; index < applyCount; index++)
            {
                double nextValue = GetColumnWidth(source.Worksheet, sourceStart + index);
                if (Math.Abs(nextValue - currentValue) > SizeTolerance)
                {
                    SetColumnWidthGroup(target.Worksheet, targetStart + groupStart, targetStart + index - 1, currentValue);
                    groupStart = index;
                    currentValue = nextValue;
                }
            }

            // The last run is never closed inside the loop, so it is written here; with applyCount
            // 1 this is the only write.
            SetColumnWidthGroup(target.Worksheet, targetStart + groupStart, targetStart + applyCount - 1, currentValue);
        }

        /// <summary>
        /// Uses the same run grouping as the column copy, but along rows. For example, source
        /// heights 15, 15, 30 with the target starting at row 10 write 15 to rows 10:11 and 30 to
        /// row 12.
        /// </summary>
        private static void CopyRowHeightsInGroups(RangeSelectionInfo source, RangeSelectionInfo target, int applyCount)
        {
            int sourceStart = source.Range.Row;
            int targetStart = target.Range.Row;
            int groupStart = 0;
            double currentValue = GetRowHeight(source.Worksheet, sourceStart + 0);

            for (int index = 1; index < applyCount; index++)
            {
                double nextValue = GetRowHeight(source.Worksheet, sourceStart + index);
                if (Math.Abs(nextValue - currentValue) > SizeTolerance)
                {
                    SetRowHeightGroup(target.Worksheet, targetStart + groupStart, targetStart + index - 1, currentValue);
                    groupStart = index;
                    currentValue = nextValue;
                }
            }

            SetRowHeightGroup(target.Worksheet, targetStart + groupStart, targetStart + applyCount - 1, currentValue);
        }

        /// <summary>
        /// Reads the width of one whole column, addressed e.g. as AB:AB, and releases the range
        /// object afterwards. A null worksheet throws instead of returning a default width.
        /// </summary>
        private static double GetColumnWidth(Microsoft.Office.Interop.Excel.Worksheet worksheet, int columnIndex)
        {
            Microsoft.Office.Interop.Excel.Range columnRange = null;
            try
            {
                columnRange = worksheet?.Range[BuildColumnAddress(columnIndex) + ":" + BuildColumnAddress(columnIndex)];
                if (columnRange == null)
                {
                    throw new InvalidOperationException($"无法读取第 {columnIndex} 列的列宽。");
                }

                return Convert.ToDouble(columnRange.ColumnWidth);
            }
            finally
            {
                ReleaseComObject(columnRange);
            }
        }

        /// <summary>
        /// Reads the height of one whole row, addressed e.g. as 7:7, and releases the range object
        /// afterwards. A null worksheet throws.
        /// </summary>
        private static double GetRowHeight(Microsoft.Office.Interop.Excel.Worksheet worksheet, int rowIndex)
        {
            Microsoft.Office.Interop.Excel.Range rowRange = null;
            try
            {
                rowRange = worksheet?.Range[rowIndex.ToString(CultureInfo.InvariantCulture) + ":" + rowIndex.ToString(CultureInfo.InvariantCulture)];
                if (rowRange == null)
                {
                    throw new InvalidOperationException($"无法读取第 {rowIndex} 行的行高。");
                }

                return Convert.ToDouble(rowRange.RowHeight);
            }
            finally
            {
                ReleaseComObject(rowRange);
            }
        }

        /// <summary>
        /// Sets one width on a contiguous block of whole columns in a single COM call, e.g. columns
        /// 6 to 8 become F:H.
        /// </summary>
        private static void SetColumnWidthGroup(Microsoft.Office.Interop.Excel.Worksheet worksheet, int startColumn, int endColumn, double width)
        {
            Microsoft.Office.Interop.Excel.Range columnRange = null;
            try
            {
                string startAddress = BuildColumnAddress(startColumn);
                string endAddress = BuildColumnAddress(endColumn);
                columnRange = worksheet.Range[startAddress + ":" + endAddress];
                columnRange.ColumnWidth = width;
            }
            finally
            {
                ReleaseComObject(columnRange);
            }
        }

        /// <summary>
        /// Sets one height on the whole rows startRow:endRow in a single COM call, e.g. 10:11.
        /// </summary>
        private static void SetRowHeightGroup(Microsoft.Office.Interop.Excel.Worksheet worksheet, int startRow, int endRow, double height)
        {
            Microsoft.Office.Interop.Excel.Range rowRange = null;
            try
            {
                rowRange = worksheet.Range[startRow.ToString(CultureInfo.InvariantCulture) + ":" + endRow.ToString(CultureInfo.InvariantCulture)];
                rowRange.RowHeight = height;
            }
            finally
            {
                ReleaseComObject(rowRange);
            }
        }

        /// <summary>
        /// Builds a strip one cell thick with applyCount cells, starting at the given cell. The
        /// strip runs across the row in column mode and down the column in row mode; for example,
        /// start B5 with 4 rows gives B5:B8.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range BuildTargetAxisRange(Microsoft.Office.Interop.Excel.Worksheet worksheet, int startRow, int startColumn, int applyCount, string mode)
        {
            string startAddress = BuildCellAddress(startRow, startColumn);
            string endAddress = mode == ModeColumnWidth
                ? BuildCellAddress(startRow, startColumn + applyCount - 1)
                : BuildCellAddress(startRow + applyCount - 1, startColumn);

            return worksheet.Range[startAddress + ":" + endAddress];
        }

        /// <summary>
        /// Runs the action directly and wraps its result in a completed task when the caller is
        /// already on the dispatcher thread. Otherwise it hands the action to the dispatcher's
        /// InvokeAsync.
        /// </summary>
        private static Task<JToken> RunOnExcelStaAsync(Func<JToken> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                return Task.FromResult(action());
            }

            return dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Null and non-COM values are ignored, so it can be called from finally blocks on
        /// variables that may never have been assigned.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }

        /// <summary>
        /// Replaces a stored selection and releases the previous Range unless it is the very same
        /// object. A null replacement from a cancelled input box still releases and clears the old
        /// selection.
        /// </summary>
        private static void SetRangeSelectionInfo(ref RangeSelectionInfo current, RangeSelectionInfo replacement)
        {
            if (!ReferenceEquals(current, replacement))
            {
                ReleaseRangeSelectionInfo(current);
            }

            current = replacement;
        }

        /// <summary>
        /// Releases only the Range that the selection owns; its Worksheet and Workbook references
        /// are left as they are.
        /// </summary>
        private static void ReleaseRangeSelectionInfo(RangeSelectionInfo info)
        {
            if (info == null)
            {
                return;
            }

            ReleaseComObject(info.Range);
        }

        /// <summary>
        /// Throws with the role name in the message when the range, worksheet or workbook is
        /// missing, or when the range has more than one area.
        /// </summary>
        private static void ValidateRange(RangeSelectionInfo info, string roleName)
        {
            if (info.Range == null || info.Worksheet == null || info.Workbook == null)
            {
                throw new InvalidOperationException(roleName + "无效，请重新选择。");
            }

            // 在 STA 线程上重新验证连续区域标记。
            Microsoft.Office.Interop.Excel.Areas areas = null;
            areas = info.Range.Areas;
            if (areas == null || areas.Count > 1)
            {
                throw new InvalidOperationException(roleName + "必须是连续区域，请重新选择。");
            }
        }

        /// <summary>
        /// Counts the range's columns in column mode and its rows otherwise, via ExcelRangeMetrics,
        /// which yields a long. A null range counts as 0, and a count above int.MaxValue throws
        /// instead of overflowing.
        /// </summary>
        private static int GetAxisCount(Microsoft.Office.Interop.Excel.Range range, string mode)
        {
            if (range == null)
            {
                return 0;
            }

            long count = ExcelRangeMetrics.GetDimensionCount(mode == ModeColumnWidth ? range.Columns : range.Rows, mode == ModeColumnWidth ? "列数" : "行数");
            if (count > int.MaxValue)
            {
                throw new InvalidOperationException("选区范围过大，无法处理。");
            }

            return Convert.ToInt32(count);
        }

        /// <summary>
        /// Total cell count of the range as a long, or 0 for null; used to cap the UsedRange scan.
        /// </summary>
        private static long ReadRangeCountWithFallback(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            return ExcelRangeMetrics.GetCellCount(range);
        }

        /// <summary>
        /// Holds one chosen selection: the Range COM object it owns and releases through
        /// ReleaseRangeSelectionInfo, the sheet and workbook it belongs to, and the text and counts
        /// sent to the page. RowCount and ColumnCount are taken when the info is built and are not
        /// updated afterwards.
        /// </summary>
        private class RangeSelectionInfo
        {
            public Microsoft.Office.Interop.Excel.Range Range { get; set; }

            public Microsoft.Office.Interop.Excel.Worksheet Worksheet { get; set; }

            public Microsoft.Office.Interop.Excel.Workbook Workbook { get; set; }

            public string WorkbookId { get; set; }

            public string WorksheetId { get; set; }

            public string WorkbookName { get; set; }

            public string WorksheetName { get; set; }

            public string Address { get; set; }

            /// <summary>
            /// The address as chosen before any whole-axis shrink; Address holds the range actually
            /// used.
            /// </summary>
            public string OriginalAddress { get; set; }

            public int RowCount { get; set; }

            public int ColumnCount { get; set; }

            public bool WasShrunk { get; set; }

            /// <summary>
            /// Reads e.g. as Book1.xlsx / Sheet1!B2:D5.
            /// </summary>
            public string DisplayText
            {
                get { return WorkbookName + " / " + WorksheetName + "!" + Address; }
            }

            /// <summary>
            /// A camel-case model for JSON that leaves out the COM objects.
            /// </summary>
            public object ToClientModel()
            {
                return new
                {
                    workbookId = WorkbookId,
                    worksheetId = WorksheetId,
                    workbookName = WorkbookName,
                    worksheetName = WorksheetName,
                    address = Address,
                    originalAddress = OriginalAddress,
                    rowCount = RowCount,
                    columnCount = ColumnCount,
                    wasShrunk = WasShrunk,
                    displayText = DisplayText
                };
            }
        }

        /// <summary>
        /// The reply of ExecuteCloneSize, serialized with camel-case names. Ok sets success and a
        /// processed count. Fail sets success false. Confirm sets success false plus
        /// requiresConfirmation, for which HandleWebMessageOnSta shows no message box.
        /// </summary>
        private class CloneSizeResult
        {
            [JsonProperty("success")]
            public bool Success { get; set; }

            [JsonProperty("requiresConfirmation")]
            public bool RequiresConfirmation { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("processedCount")]
            public int ProcessedCount { get; set; }

            public static CloneSizeResult Ok(string message, int processedCount)
            {
                return new CloneSizeResult
                {
                    Success = true,
                    Message = message,
                    ProcessedCount = processedCount
                };
            }

            public static CloneSizeResult Fail(string message)
            {
                return new CloneSizeResult
                {
                    Success = false,
                    Message = message
                };
            }

            /// <summary>
            /// Returned for mismatched or large counts; only an ExecuteCloneSize call with
            /// allowMismatch true gets past those checks.
            /// </summary>
            public static CloneSizeResult Confirm(string message)
            {
                return new CloneSizeResult
                {
                    Success = false,
                    RequiresConfirmation = true,
                    Message = message
                };
            }
        }
    }
}
