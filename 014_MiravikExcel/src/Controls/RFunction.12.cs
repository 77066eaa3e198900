/*
 * Provides string-returning entry points that change the active Excel workbook: sheet visibility,
 * sheet order, duplicate-value screening, and row or column summaries. Each entry point reads the
 * application from ExcelHandler.Instance.xlApp and checks its inputs first, returning a message
 * string instead of throwing. It opens an undo record only after those checks pass, then commits
 * it on success or on an exception. The screening and summary methods resolve a working range in
 * stages and call non-public static methods of other components by reflection. Their finally
 * blocks release only the COM range wrappers whose addresses do not match another stage's range.
 */
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Controls; 
using Application = Microsoft.Office.Interop.Excel.Application;
using DataTable = System.Data.DataTable;
using MessageBox = System.Windows.Forms.MessageBox;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Miravik.Excel.Controls
{ 
    public static partial class RFunction
    {  

        /// <summary>
        /// Takes a JSON array of objects with "name" and "visible" keys and returns a message with
        /// the count of sheets whose visibility actually changed. Entries that are not objects,
        /// have a blank name, or name no worksheet are skipped silently.
        /// </summary>
        public static string SheetManagerHideSheetsExecute(string sheetListJson = "[]")
        {
            Workbook workbook = null;
            Sheets workbookSheets = null;
            try
            {
                Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                workbook = app.ActiveWorkbook;
                if (workbook == null)
                {
                    return "当前工作簿不可用";
                }

                workbookSheets = workbook.Worksheets;
                // The Sheets collection goes to the visibility guard, while the Worksheets
                // collection above is used for the name lookup.
                Sheets workbookHiddenSheets = workbook.Sheets;
                // A null, empty or whitespace argument counts as an empty list, so no sheets
                // change and the undo record is aborted.
                JArray sheetArray = string.IsNullOrWhiteSpace(sheetListJson)
                    ? new JArray()
                    : JArray.Parse(sheetListJson);

                // An entry with no "visible" key counts as false, so it lands in this list. It is
                // also hidden by the loop below.
                List<string> hiddenTargetNames = sheetArray
                    .OfType<JObject>()
                    .Where(obj => !(obj["visible"]?.ToObject<bool>() ?? false))
                    .Select(obj => obj["name"]?.ToString())
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .ToList();

                // This check runs before any sheet is touched, so a request that would leave no
                // visible sheet changes nothing and opens no undo record.
                if (WouldHideEveryVisibleWorksheet(workbookHiddenSheets, hiddenTargetNames))
                {
                    return "至少需要保留一个可见工作表";
                }

                int updatedCount = 0;
                // The worksheet collection is snapshotted once, before the loop, so that one undo
                // entry covers every visibility change made below.
                EnsureUndoToken();
                UnDoManager.SnapshotWorksheetCollection(UnDoManager.token, false);

                // Entries are applied in array order. A name that appears twice is applied twice,
                // and the last entry's visibility wins.
                foreach (JToken item in sheetArray)
                {
                    if (!(item is JObject sheetObj))
                    {
                        continue;
                    }

                    string sheetName = sheetObj["name"]?.ToString();
                    bool visible = sheetObj["visible"]?.ToObject<bool>() ?? false;
                    if (string.IsNullOrWhiteSpace(sheetName))
                    {
                        continue;
                    }

                    Worksheet targetSheet = null;
                    int sheetCount = workbookSheets.Count;
                    // Excel collections are 1-based, so the search runs from 1 to Count inclusive
                    // and stops at the first exact, case-sensitive name match.
                    for (int sheetIndex = 1; sheetIndex <= sheetCount; sheetIndex++)
                    {
                        Worksheet candidateSheet = null;
                        bool keepItem = false;
                        try
                        {
                            candidateSheet = workbookSheets[sheetIndex] as Worksheet;
                            if (candidateSheet != null && candidateSheet.Name == sheetName)
                            {
                                targetSheet = candidateSheet;
                                keepItem = true;
                                break;
                            }
                        }
                        finally
                        {
                            // Every candidate except the matched one is released right away. The
                            // match is kept alive for the visibility change and released after it.
                            if (!keepItem)
                            {
                                ReleaseAiWorksheet(candidateSheet);
                            }
                        }
                    }

                    if (targetSheet == null)
                    {
                        continue;
                    }

                    try
                    {
                        // Hiding uses xlSheetVeryHidden rather than xlSheetHidden, so a hidden
                        // sheet cannot be unhidden from Excel's ordinary Unhide dialog.
                        XlSheetVisibility expectedVisibility = visible
                            ? XlSheetVisibility.xlSheetVisible
                            : XlSheetVisibility.xlSheetVeryHidden;

                        // Writing only on a real change keeps updatedCount accurate. For example,
                        // asking to hide a sheet that is already very hidden adds nothing.
                        if (targetSheet.Visible != expectedVisibility)
                        {
                            targetSheet.Visible = expectedVisibility;
                            updatedCount++;
                        }
                    }
                    finally
                    {
                        ReleaseAiWorksheet(targetSheet);
                    }
                }

                // When nothing changed, the opened undo record is abandoned rather than committed,
                // so no empty undo step appears.
                if (updatedCount > 0)
                {
                    UnDoPack.Commit("撤销 工作表显示状态 操作");
                }
                else
                {
                    UnDoPack.Abort();
                }

                return $"执行成功，已更新 {updatedCount} 个工作表";
            }
            catch (Exception ex)
            {
                // After an exception, any changes already made are still committed, so they can be
                // undone.
                UnDoPack.Commit("撤销 未完成的工作表显示状态 操作");
                return ex.Message;
            }
        }

        /// <summary>
        /// Sorts the worksheets at 1-based positions startIndex through endIndex by name and puts
        /// them back in that same block. order "desc", matched case-insensitively, reverses the
        /// result; any other value sorts ascending.
        /// </summary>
        public static string SheetManagerSortSheetsExecute(int startIndex = 1, int endIndex = 1, string order = "asc")
        {
            Workbook workbook = null;
            Sheets workbookSheets = null;
            Worksheet anchorSheet = null;

            try
            {
                Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                workbook = app.ActiveWorkbook;
                if (workbook == null)
                {
                    return "当前工作簿不可用";
                }

                workbookSheets = workbook.Worksheets;
                // This rejects zero or negative positions and reversed bounds. A single-sheet
                // range such as 3..3 passes and ends up unchanged.
                if (startIndex < 1 || endIndex < 1 || endIndex < startIndex)
                {
                    return "索引范围无效";
                }

                if (endIndex > workbookSheets.Count)
                {
                    return "结束索引超出工作表数量";
                }

                // The snapshot is taken after validation, so a rejected range opens no undo
                // record.
                EnsureUndoToken();
                UnDoManager.SnapshotWorksheetCollection(UnDoManager.token, false);

                // The slot for index i is i - startIndex. For the range 2..4, positions 2, 3 and 4
                // fill slots 0, 1 and 2.
                string[] sheetNames = new string[endIndex - startIndex + 1];
                for (int index = startIndex; index <= endIndex; index++)
                {
                    Worksheet worksheet = null;
                    try
                    {
                        worksheet = workbookSheets[index] as Worksheet;
                        sheetNames[index - startIndex] = worksheet?.Name;
                    }
                    finally
                    {
                        ReleaseAiWorksheet(worksheet);
                    }
                }

                // Array.Sort on strings uses the default culture-sensitive comparer. A null name
                // from a non-worksheet item sorts first and is skipped later.
                Array.Sort(sheetNames);
                if (string.Equals(order, "desc", StringComparison.OrdinalIgnoreCase))
                {
                    Array.Reverse(sheetNames);
                }

                // The anchor is the sheet just before the block, taken before any move. For the
                // range 2..4 holding C, A, B, the anchor is sheet 1, and the order becomes A after
                // sheet 1, B after A, then C after B.
                anchorSheet = startIndex > 1
                    ? workbookSheets[startIndex - 1] as Worksheet
                    : null;

                for (int i = 0; i < sheetNames.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(sheetNames[i]))
                    {
                        continue;
                    }

                    Worksheet currentSheet = null;
                    Worksheet firstSheet = null;
                    bool keepCurrentSheet = false;
                    try
                    {
                        currentSheet = workbookSheets[sheetNames[i]] as Worksheet;
                        if (currentSheet == null)
                        {
                            continue;
                        }

                        // With no anchor (startIndex 1), the first sorted sheet is moved in front
                        // of whatever is currently first. Every later sheet then follows it.
                        if (anchorSheet == null)
                        {
                            firstSheet = workbookSheets[1] as Worksheet;
                            currentSheet.Move(firstSheet);
                        }
                        else
                        {
                            // Each sheet goes right after the previous one, so the block rebuilds
                            // in sorted order. The old anchor is released once it has served.
                            currentSheet.Move(Type.Missing, anchorSheet);
                            ReleaseAiWorksheet(anchorSheet);
                        }

                        // The sheet just moved becomes the new anchor and is not released here.
                        // The final finally releases the last anchor.
                        anchorSheet = currentSheet;
                        keepCurrentSheet = true;
                    }
                    finally
                    {
                        ReleaseAiWorksheet(firstSheet);
                        if (!keepCurrentSheet)
                        {
                            ReleaseAiWorksheet(currentSheet);
                        }
                    }
                }

                // The sort commits even when every sheet was already in order, because nothing
                // counts the moves.
                UnDoPack.Commit("撤销 工作表排序 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                UnDoPack.Commit("撤销 未完成的工作表排序 操作");
                return ex.Message;
            }
            finally
            {
                // This releases whichever anchor remains, whether the original one, the last moved
                // sheet, or null when no move happened.
                ReleaseAiWorksheet(anchorSheet);
            }
        }
        /// <summary>
        /// Runs a duplicate-value action on the first-column scope of the target range. "delete",
        /// "hide" and "new" are accepted, with case and surrounding whitespace ignored, and each
        /// maps to a different non-public method of ExcelWebPageHelper.
        /// </summary>
        public static string ValueScreeningerExecute(string processType = "delete", string rangeAddress = null)
        {
            string token = null;
            Range sourceRange = null;
            Range targetRange = null;
            Range selectionRange = null;

            try
            {
                Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                if (string.IsNullOrWhiteSpace(processType))
                {
                    return "处理类型不能为空";
                }

                // After normalizing, " Hide " becomes "hide", so the comparisons below and the
                // method choice both use the normalized value.
                processType = processType.Trim().ToLowerInvariant();
                if (processType != "delete" && processType != "hide" && processType != "new")
                {
                    return "处理类型无效";
                }

                // With a null or blank rangeAddress the range comes from the current selection. In
                // that case the finally block does not release sourceRange.
                sourceRange = ResolveTargetRange(app, rangeAddress, false);
                if (sourceRange == null)
                {
                    return "请先选择一个单元格范围";
                }
       
                Worksheet worksheet = sourceRange.Worksheet as Worksheet;
                if (worksheet?.ProtectContents ?? false)
                {
                    return "工作表已保护";
                }

                // The row counts below are only logged when they pass 100,000, and the work
                // continues. The same figure is also passed to UsedVisibleRange as its limit.
                targetRange = GetFirstColumnUsedScopeForAi(app, sourceRange);
                if (targetRange == null)
                {
                    return "未选择有效区域";
                }
                long maxPromptRows = 100000;
                long targetRows = GetRangeAreaRowCountForAi(targetRange);
                if (targetRows > maxPromptRows)
                {
                    LogHelper.Info($"值筛选目标行数超过提示阈值 {maxPromptRows:N0}，将继续执行。");
                }

                // Screening works on the range this returns, narrowed from the first-column scope,
                // not on the range the caller gave.
                selectionRange = ExcelCommon.UsedVisibleRange(targetRange, maxPromptRows);
                if (selectionRange == null)
                {
                    return "未选择有效区域";
                }

                long selectedRows = GetRangeAreaRowCountForAi(selectionRange);
                if (selectedRows > maxPromptRows)
                {
                    LogHelper.Info($"值筛选实际范围行数超过提示阈值 {maxPromptRows:N0}，将继续执行。");
                }

                // An all-blank range is rejected here, before any undo record opens, so blank
                // input changes nothing.
                if (!RangeHasValueByValue2ForAi(selectionRange))
                {
                    return "请不要选择空白列";
                }  

                // The token is stored on UnDoManager.token as well as in the local, so code
                // reached during the call can record into the same undo entry.
                token = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = token;

                using (new ExcelAppContext(app))
                {
                    Type componentType = typeof(ExcelWebPageHelper);
                    MethodInfo processMethod = null;

                    if (processType == "delete")
                    {
                        processMethod = componentType.GetMethod("ProcessDeleteDuplicates", BindingFlags.Static | BindingFlags.NonPublic);
                    }
                    else if (processType == "hide")
                    {
                        processMethod = componentType.GetMethod("ProcessHideDuplicates", BindingFlags.Static | BindingFlags.NonPublic);
                    }
                    else
                    {
                        processMethod = componentType.GetMethod("ProcessNewWorkbookUniqueValues", BindingFlags.Static | BindingFlags.NonPublic);
                    }

                    if (processMethod == null)
                    {
                        return "执行失败：未找到值筛选核心方法";
                    }
 
                    // The "new" variant takes the application as well as the range, while delete
                    // and hide take only the range. The argument order must match the target
                    // signatures.
                    object[] invokeArguments = processType == "new"
                        ? new object[] { app, selectionRange }
                        : new object[] { selectionRange };
                    // If the method returns a Task, the call blocks until it finishes, so the
                    // commit below runs only after the work is done. Its exceptions surface
                    // through GetResult, or wrapped by Invoke, into the catch.
                    var taskResult = processMethod.Invoke(null, invokeArguments) as Task; 
                    if (taskResult != null)
                    { 
                        taskResult.GetAwaiter().GetResult(); 
                    }  
                }

                // The token is cleared after commit, so the catch block cannot commit the same
                // token a second time.
                UnDoManager.Commit(token, "撤销 值筛选 的操作");
                token = null;
                return "执行成功";
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(token))
                {
                    UnDoManager.Commit(token, "撤销 未完成的值筛选 操作");
                    token = null;
                }

                return ex.Message;
            }
            finally
            {
                // The three stages can resolve to the same address. Each range is released only
                // when it matches neither neighbour it is compared with, and a matching pair is
                // left unreleased.
                bool ensureTargetIsUnique = AiRangesReferToSameAddress(targetRange, selectionRange);
                bool ensureUnionRangeIsUnique = AiRangesReferToSameAddress(sourceRange, targetRange);
                bool ensureSourceIsUnique = AiRangesReferToSameAddress(sourceRange, selectionRange);
                // This is true when the range came from the selection rather than an address, and
                // in that case sourceRange is never released below.
                bool ownsSourceRange = string.IsNullOrWhiteSpace(rangeAddress);
                if (selectionRange != null && !ensureTargetIsUnique && !ensureSourceIsUnique)
                {
                    ReleaseComObject(selectionRange);
                }

                if (targetRange != null && !ensureTargetIsUnique && !ensureUnionRangeIsUnique)
                {
                    ReleaseComObject(targetRange);
                }

                if (sourceRange != null && !ownsSourceRange && !ensureSourceIsUnique && !ensureUnionRangeIsUnique)
                {
                    ReleaseComObject(sourceRange);
                }
            }
        }
 
        /// <summary>
        /// Reports whether any cell in the range has a non-empty value. Empty cells read as null
        /// through Value2, and a cell holding an empty string also counts as empty.
        /// </summary>
        private static bool RangeHasValueByValue2ForAi(Range range)
        {
            if (range == null)
            {
                return false;
            }

            try
            {
                object rangeValues = range.Value2;
                // For a multi-cell range Value2 gives a 2-D array with 1-based bounds. The loop
                // reads the bounds instead of assuming them and returns at the first non-empty
                // cell.
                if (rangeValues is object[,] matrixValues)
                {
                    int firstRowIndex = matrixValues.GetLowerBound(0);
                    int lastRowIndex = matrixValues.GetUpperBound(0);
                    int firstColumnIndex = matrixValues.GetLowerBound(1);
                    int lastColumnIndex = matrixValues.GetUpperBound(1);
                    for (int rowIndex = firstRowIndex; rowIndex <= lastRowIndex; rowIndex++)
                    {
                        for (int columnIndex = firstColumnIndex; columnIndex <= lastColumnIndex; columnIndex++)
                        {
                            object cellValue = matrixValues[rowIndex, columnIndex];
                            // Invariant-culture conversion keeps numbers and booleans non-empty
                            // regardless of locale, so a cell holding 0 counts as a value.
                            if (cellValue != null && !string.IsNullOrEmpty(Convert.ToString(cellValue, CultureInfo.InvariantCulture)))
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }

                // For a single cell, Value2 is the scalar itself rather than an array.
                return rangeValues != null && !string.IsNullOrEmpty(Convert.ToString(rangeValues, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // If the read fails, the range counts as non-empty, so the caller goes on and does
                // not reject the column as blank.
                LogHelper.Info("检查值筛选空白列 Value2失败，按非空处理: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Applies a row summary to the visible used part of the selection through RowSumCountTool.
        /// configJson gives the options, and its "range" key is always overwritten with the address
        /// of the resolved range.
        /// </summary>
        public static string RowSumCountExecute(string rangeAddress = null, string configJson = "{}")
        {
            string token = null;
            Range sourceRange = null;
            Range scopedRange = null;
            Range workRange = null;

            try
            {
                Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                sourceRange = ResolveTargetRange(app, rangeAddress, false);
                if (sourceRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                // The range narrows in two steps, first to the used scope and then to its visible
                // part. Each step can return null, and each is checked before use.
                scopedRange = GetUsedSelectionScopeForAi(app, sourceRange);
                if (scopedRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                // The 200,000 limit is checked both before and after narrowing, because the
                // visible part is a different range that must also pass.
                if (IsRangeTooLarge(scopedRange, 200000))
                {
                    return "目标区域过大，已跳过行汇总";
                }

                long scopedRows = GetRangeAreaRowCountForAi(scopedRange);
                if (scopedRows > 10000)
                {
                    LogHelper.Info($"行汇总目标行数超过提示阈值 {10000:N0}，将继续执行。");
                }

                // Row counts over 10,000 are only logged and never stop the work, while
                // IsRangeTooLarge at 200,000 does stop it.
                workRange = ExcelCommon.UsedVisibleRange(scopedRange, 200000);
                if (workRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                // Hidden rows can split the visible range into several areas, and this case is
                // rejected rather than summarized area by area.
                if (HasMultipleAreas(workRange))
                {
                    return "行数据汇总暂不支持不连续区域";
                }

                if (IsRangeTooLarge(workRange, 200000))
                {
                    return "目标区域过大，已跳过行汇总";
                }

                long workRows = GetRangeAreaRowCountForAi(workRange);
                if (workRows > 10000)
                {
                    LogHelper.Info($"行汇总实际范围行数超过提示阈值 {10000:N0}，将继续执行。");
                }

                if (workRange.Worksheet?.ProtectContents == true)
                {
                    return "工作表已保护，无法执行行汇总";
                }

                // A blank configJson means an empty config, and malformed JSON throws into the
                // catch before any undo record opens.
                JObject config = string.IsNullOrWhiteSpace(configJson)
                    ? new JObject()
                    : JObject.Parse(configJson);
                config["range"] = GetSafeRangeAddressForAi(workRange, "");

                // Both methods are looked up before the undo record opens, so a missing method
                // returns an error without leaving an open token.
                Type toolType = typeof(RowSumCountTool);
                MethodInfo parseMethod = toolType.GetMethod("ParseSumConfig", BindingFlags.NonPublic | BindingFlags.Static);
                MethodInfo executeMethod = toolType.GetMethod("ExecuteRowSummary", BindingFlags.NonPublic | BindingFlags.Static);

                if (parseMethod == null || executeMethod == null)
                {
                    return "执行失败：未找到行汇总核心方法";
                }

                token = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = token;
                // The work range is snapshotted after the token is set, so the undo entry can
                // restore the cells that the summary writes.
                SnapshotTargetRange(workRange, false, true);

                object request = parseMethod.Invoke(null, new object[] { config });
                object result = executeMethod.Invoke(null, new object[] { request, workRange });
                // A null result still commits the token, so any partial writes stay undoable.
                if (result == null)
                {
                    UnDoManager.Commit(token, "撤销 未完成的数据行汇总 操作");
                    token = null;
                    return "执行失败";
                }

                // Success and Message are read by reflection. A missing Success property counts as
                // failure, and a missing Message falls back to a generic text.
                bool success = (bool?)result.GetType().GetProperty("Success")?.GetValue(result) ?? false;
                string message = (string)result.GetType().GetProperty("Message")?.GetValue(result)
                    ?? (success ? "执行成功" : "执行失败");

                UnDoManager.Commit(token, success ? "撤销 数据行汇总 的操作" : "撤销 未完成的数据行汇总 操作");
                token = null;
                // The tool's message is returned only on failure. On success the caller always
                // gets the fixed success text.
                return success ? "执行成功" : message;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(token))
                {
                    UnDoManager.Commit(token, "撤销 未完成的数据行汇总 操作");
                }

                return ex.Message;
            }
            finally
            {
                // The same release rule as in value screening applies, here over source, scoped
                // and work ranges. sourceRange is released whether it came from an address or from
                // the selection.
                bool ensureTargetIsUnique = AiRangesReferToSameAddress(sourceRange, scopedRange);
                bool ensureWorkRangeIsUnique = AiRangesReferToSameAddress(sourceRange, workRange);
                bool ensureScopedIsUnique = AiRangesReferToSameAddress(scopedRange, workRange);
                if (sourceRange != null && !ensureTargetIsUnique && !ensureWorkRangeIsUnique)
                {
                    ReleaseComObject(sourceRange);
                }

                if (scopedRange != null && !ensureTargetIsUnique && !ensureScopedIsUnique)
                {
                    ReleaseComObject(scopedRange);
                }

                if (workRange != null && !ensureWorkRangeIsUnique && !ensureScopedIsUnique)
                {
                    ReleaseComObject(workRange);
                }
            }
        } 
        /// <summary>
        /// Mirrors RowSumCountExecute for columns. It calls ColSumCountTool's ExecuteColumnSummary
        /// and logs when the column count passes 5,000 instead of the row count passing 10,000.
        /// </summary>
        public static string ColSumCountExecute(string rangeAddress = null, string configJson = "{}")
        {
            string token = null;
            Range sourceRange = null;
            Range scopedRange = null;
            Range workRange = null;

            try
            {
                Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                sourceRange = ResolveTargetRange(app, rangeAddress, false);
                if (sourceRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                scopedRange = GetUsedSelectionScopeForAi(app, sourceRange);
                if (scopedRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                if (IsRangeTooLarge(scopedRange, 200000))
                {
                    return "目标区域过大，已跳过列汇总";
                }

                // The column count only feeds a log message, while the 200,000 size checks are
                // what actually reject a range.
                long scopedColumns = GetRangeAreaColumnCountForAi(scopedRange);
                if (scopedColumns > 5000)
                {
                    LogHelper.Info($"列汇总目标列数超过提示阈值 {5000:N0}，将继续执行。");
                }

                workRange = ExcelCommon.UsedVisibleRange(scopedRange, 200000);
                if (workRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                if (HasMultipleAreas(workRange))
                {
                    return "列数据汇总暂不支持不连续区域";
                }

                if (IsRangeTooLarge(workRange, 200000))
                {
                    return "目标区域过大，已跳过列汇总";
                }

                long workColumns = GetRangeAreaColumnCountForAi(workRange);
                if (workColumns > 5000)
                {
                    LogHelper.Info($"列汇总实际范围列数超过提示阈值 {5000:N0}，将继续执行。");
                }

                if (workRange.Worksheet?.ProtectContents == true)
                {
                    return "工作表已保护，无法执行列汇总";
                }

                JObject config = string.IsNullOrWhiteSpace(configJson)
                    ? new JObject()
                    : JObject.Parse(configJson);
                // Whatever "range" the caller put in configJson is replaced with the address of
                // the resolved visible work range.
                config["range"] = GetSafeRangeAddressForAi(workRange, "");

                // ParseSumConfig is looked up on ColSumCountTool here, not on RowSumCountTool, so
                // each tool parses its own config type.
                Type toolType = typeof(ColSumCountTool);
                MethodInfo parseMethod = toolType.GetMethod("ParseSumConfig", BindingFlags.NonPublic | BindingFlags.Static);
                MethodInfo executeMethod = toolType.GetMethod("ExecuteColumnSummary", BindingFlags.NonPublic | BindingFlags.Static);

                if (parseMethod == null || executeMethod == null)
                {
                    return "执行失败：未找到列汇总核心方法";
                }

                token = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = token;
                SnapshotTargetRange(workRange, false, true);

                object request = parseMethod.Invoke(null, new object[] { config });
                object result = executeMethod.Invoke(null, new object[] { request, workRange });
                if (result == null)
                {
                    UnDoManager.Commit(token, "撤销 未完成的数据列汇总 操作");
                    token = null;
                    return "执行失败";
                }

                bool success = (bool?)result.GetType().GetProperty("Success")?.GetValue(result) ?? false;
                string message = (string)result.GetType().GetProperty("Message")?.GetValue(result)
                    ?? (success ? "执行成功" : "执行失败");

                UnDoManager.Commit(token, success ? "撤销 数据列汇总 的操作" : "撤销 未完成的数据列汇总 操作");
                token = null;
                return success ? "执行成功" : message;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(token))
                {
                    UnDoManager.Commit(token, "撤销 未完成的数据列汇总 操作");
                }

                return ex.Message;
            }
            finally
            {
                // Ranges that share an address with a neighbouring stage are left unreleased, and
                // each distinct range is released once.
                bool ensureTargetIsUnique = AiRangesReferToSameAddress(sourceRange, scopedRange);
                bool ensureWorkRangeIsUnique = AiRangesReferToSameAddress(sourceRange, workRange);
                bool ensureScopedIsUnique = AiRangesReferToSameAddress(scopedRange, workRange);
                if (sourceRange != null && !ensureTargetIsUnique && !ensureWorkRangeIsUnique)
                {
                    ReleaseComObject(sourceRange);
                }

                if (scopedRange != null && !ensureTargetIsUnique && !ensureScopedIsUnique)
                {
                    ReleaseComObject(scopedRange);
                }

                if (workRange != null && !ensureWorkRangeIsUnique && !ensureScopedIsUnique)
                {
                    ReleaseComObject(workRange);
                }
            }
        }

    }
}
