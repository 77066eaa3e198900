/*
 * Provides static entry points that each return a compact JSON string with "success" and "message"
 * fields, and work on the Excel application held by ExcelHandler.Instance. The sheet methods
 * resolve names or the active sheet, open an UnDoManager session and snapshot the worksheet
 * collection before changing visibility or activation, then end the session by commit or abort.
 * The footer method selects the given address, runs ExcelInsertHelper.SetFooterRange, and then
 * restores the earlier selection. The other methods are one-line presets that fix an option JSON,
 * an operation name, a character-class list or a decimal count and pass it to a shared executor.
 * The sheet and footer methods catch exceptions and report them in the message field.
 */
using Miravik.Common;
using Miravik.Controls.Excel;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        #region 批量显隐工作表（Web 页键入名会被传入并执行）

        /// <summary>
        /// 将指定工作表全部设为可见。
        /// sheetListJson为JSON数组字符串，如['数据源','模型']。
        /// </summary>
        public static string SheetManagerShowSheetsExecute(string sheetListJson = "[]")
        {
            // Declared outside the try so the catch block can tell whether an undo session was
            // already opened when the failure happened.
            string undoToken = null;
            Workbook wb = null;
            Sheets sheets = null;
            try
            {
                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);

                // A blank argument becomes an empty array. Entries that are null, empty or
                // whitespace are dropped; order and duplicates are kept. Text that is not a JSON
                // array makes JArray.Parse throw, and the outer catch reports that before any undo
                // session exists.
                List<string> names = JArray.Parse(string.IsNullOrWhiteSpace(sheetListJson) ? "[]" : sheetListJson)
                    .Select(t => t?.ToString())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
                // For example, "['', null]" leaves no names and returns failure here, before the
                // workbook is touched.
                if (names.Count == 0)
                    return new JObject { ["success"] = false, ["message"] = "sheetListJson至少包含一个工作表名" }.ToString(Formatting.None);

                // Works only on the active workbook. Names are looked up in its Worksheets
                // collection, so chart sheets are never matched.
                wb = xlApp.ActiveWorkbook;
                if (wb == null)
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);
                sheets = wb.Worksheets;

                // The undo session is opened and the worksheet collection is snapshotted before
                // the first visibility change, so undo can restore the earlier states. The token
                // is also stored on UnDoManager.token.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWorksheetCollection(undoToken, false);

                // Counts only sheets whose state actually changed. If a name appears twice, the
                // second pass finds the sheet already visible, so ["A","A"] counts 1.
                int count = 0;
                foreach (string name in names)
                {
                    Worksheet ws = null;
                    try
                    {
                        // Unknown names are skipped without raising an error, so the call still
                        // succeeds with a lower count.
                        ws = FindAiWorksheetByName(sheets, name);
                        if (ws == null) continue;
                        if (ws.Visible != XlSheetVisibility.xlSheetVisible)
                        {
                            ws.Visible = XlSheetVisibility.xlSheetVisible;
                            count++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one sheet is logged and the loop moves to the next name; it
                        // does not abort the batch or reach the outer catch.
                        LogHelper.Error($"显示工作表失败: {name}, {ex.Message}", ex);
                    }
                    finally
                    {
                        // The released sheet reference comes from FindAiWorksheetByName. It is
                        // handed to ReleaseAiWorksheet on every path, including the continue
                        // above.
                        ReleaseAiWorksheet(ws);
                    }
                }

                // Commit only when at least one sheet changed. Otherwise the session is abandoned,
                // so a no-op call leaves no empty undo step.
                if (count > 0)
                    UnDoManager.Commit(undoToken, "撤销 显示工作表 操作");
                else
                    UnDoManager.Abort(undoToken);

                // Success is reported even when count is 0, for example when every named sheet was
                // already visible or none was found.
                return new JObject { ["success"] = true, ["message"] = $"已显示 {count} 个工作表" }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // If the failure came after Begin, the session is committed rather than dropped,
                // so changes already made can still be undone.
                if (!string.IsNullOrEmpty(undoToken))
                    UnDoManager.Commit(undoToken, "撤销 未完成的显示工作表 操作");
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// 将指定工作表设为<b>xlSheetVeryHidden</b>（极隐）；空集合则不进行操作。
        /// sheetListJson为JSON数组字符串，如['数据源','模型']；不会隐藏最后一个可见工作表。
        /// </summary>
        public static string SheetManagerVeryHideSheetsExecute(string sheetListJson = "[]")
        {
            string undoToken = null;
            Workbook wb = null;
            Sheets sheets = null;
            try
            {
                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);

                List<string> names = JArray.Parse(string.IsNullOrWhiteSpace(sheetListJson) ? "[]" : sheetListJson)
                    .Select(t => t?.ToString())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
                if (names.Count == 0)
                    return new JObject { ["success"] = false, ["message"] = "sheetListJson至少包含一个工作表名" }.ToString(Formatting.None);

                wb = xlApp.ActiveWorkbook;
                if (wb == null)
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);
                sheets = wb.Worksheets;
                // Checked against wb.Sheets before any undo session opens. Excel does not allow
                // every sheet to be hidden, so a request that would leave none visible is refused
                // as a whole instead of failing part-way.
                if (WouldHideEveryVisibleWorksheet(wb.Sheets, names))
                    return new JObject { ["success"] = false, ["message"] = "至少需要保留一个可见工作表" }.ToString(Formatting.None);

                // Same session pattern as the show method: snapshot first, then change states.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWorksheetCollection(undoToken, false);

                int count = 0;
                foreach (string name in names)
                {
                    Worksheet ws = null;
                    try
                    {
                        ws = FindAiWorksheetByName(sheets, name);
                        if (ws == null) continue;
                        // Sheets that are already very hidden are left alone and not counted.
                        // Plainly hidden sheets are moved to very hidden and are counted.
                        if (ws.Visible != XlSheetVisibility.xlSheetVeryHidden)
                        {
                            ws.Visible = XlSheetVisibility.xlSheetVeryHidden;
                            count++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"极隐工作表失败: {name}, {ex.Message}", ex);
                    }
                    finally
                    {
                        ReleaseAiWorksheet(ws);
                    }
                }

                // For example, names ['数据源','模型'] where only 数据源 changes give count 1 and a
                // committed undo step. If neither changes, the session is aborted.
                if (count > 0)
                    UnDoManager.Commit(undoToken, "撤销 极隐工作表 操作");
                else
                    UnDoManager.Abort(undoToken);

                return new JObject { ["success"] = true, ["message"] = $"已极隐 {count} 个工作表" }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // Partial work is committed so it stays undoable. A JSON parse failure never gets
                // here with a token, because parsing happens before Begin.
                if (!string.IsNullOrEmpty(undoToken))
                    UnDoManager.Commit(undoToken, "撤销 未完成的极隐工作表 操作");
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
        }

        /// <summary>
        /// 以当前活动工作表为单一可见页：其它工作表一律设为<b>极隐</b>（xlSheetVeryHidden）。
        /// </summary>
        public static string SheetManagerKeepOnlyActiveVisibleExecute()
        {
            string undoToken = null;
            Workbook wb = null;
            Worksheet activeWs = null;
            Sheets sheets = null;
            try
            {
                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);

                wb = xlApp.ActiveWorkbook;
                if (wb == null)
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);
                // ActiveSheet may be a chart sheet. The as-cast then yields null, and the call is
                // refused instead of treating a chart as the sheet to keep.
                activeWs = xlApp.ActiveSheet as Worksheet;
                if (activeWs == null)
                    return new JObject { ["success"] = false, ["message"] = "当前活动页不是工作表" }.ToString(Formatting.None);

                // The name is captured once and used as the key for the loop below. Matching is by
                // name and ignores case, not by object identity.
                string keepName = activeWs.Name;

                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWorksheetCollection(undoToken, false);

                int count = 0;
                sheets = wb.Worksheets;
                // The count is read once. Visibility changes do not add or remove sheets, so
                // indexes 1..total stay valid while iterating. Excel collections are 1-based.
                int total = sheets.Count;
                for (int i = 1; i <= total; i++)
                {
                    Worksheet ws = null;
                    try
                    {
                        // Unlike the batch methods, there is no per-sheet catch here. The first
                        // failure ends the loop and the outer catch commits whatever has already
                        // changed.
                        ws = sheets[i] as Worksheet;
                        // The kept sheet is forced visible if it is not already. This is not
                        // counted and is done before the other sheets are hidden.
                        if (ws.Name.Equals(keepName, StringComparison.OrdinalIgnoreCase))
                        {
                            if (ws.Visible != XlSheetVisibility.xlSheetVisible)
                                ws.Visible = XlSheetVisibility.xlSheetVisible;
                            continue;
                        }

                        // Every other worksheet goes to very hidden, whatever its earlier state.
                        // For example, with 5 sheets of which 1 is active and 1 is already very
                        // hidden, count ends at 3.
                        if (ws.Visible != XlSheetVisibility.xlSheetVeryHidden)
                        {
                            ws.Visible = XlSheetVisibility.xlSheetVeryHidden;
                            count++;
                        }
                    }
                    finally
                    {
                        // Runs on continue and on exceptions, so every fetched sheet reference
                        // goes to ReleaseAiWorksheet.
                        ReleaseAiWorksheet(ws);
                    }
                }

                // A workbook where all other sheets were already very hidden gives count 0, and
                // the session is aborted.
                if (count > 0)
                    UnDoManager.Commit(undoToken, "撤销 仅保留当前工作表可见 操作");
                else
                    UnDoManager.Abort(undoToken);

                return new JObject
                {
                    ["success"] = true,
                    ["message"] = $"已保留当前工作表“{keepName}”可见，其它 {count} 个工作表已极隐"
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // Commits the undo session with a message that marks the operation as unfinished,
                // so sheets hidden before the failure can be restored.
                if (!string.IsNullOrEmpty(undoToken))
                    UnDoManager.Commit(undoToken, "撤销 未完成的工作表显隐 操作");
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
        }

        /// <summary>激活指定名称的工作表（若存在）。</summary>
        public static string SheetManagerActivateSheetExecute(string sheetName)
        {
            string undoToken = null;
            Workbook wb = null;
            Worksheet ws = null;
            try
            {
                // Checked before Excel is touched, so a blank name never opens an undo session.
                if (string.IsNullOrWhiteSpace(sheetName))
                    return new JObject { ["success"] = false, ["message"] = "sheetName不能为空" }.ToString(Formatting.None);

                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);

                wb = xlApp.ActiveWorkbook;
                if (wb == null)
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);

                // The lookup goes through FindAiWorksheetByName, the same helper the batch methods
                // use, so name matching is the same.
                ws = FindAiWorksheetByName(wb.Worksheets, sheetName);

                if (ws == null)
                    return new JObject { ["success"] = false, ["message"] = "未找到工作表：" + sheetName }.ToString(Formatting.None);

                // 撤销记录：激活 Sheet 须能恢复，否则“撤销”后视图仍停在目标表
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWorksheetCollection(undoToken, false);
                // The window view is snapshotted as well as the collection, because activation
                // changes the view and not just sheet state.
                UnDoManager.SnapshotWindowView(undoToken, xlApp);

                // 若激活前是极隐等状态，先收回可见
                if (ws.Visible != XlSheetVisibility.xlSheetVisible)
                    ws.Visible = XlSheetVisibility.xlSheetVisible;

                // Activate is called after visibility is restored. The sheet is made visible first
                // because activating a hidden sheet would not bring it into view.
                ws.Activate();
                // Always committed after activation, even when visibility did not change, because
                // the view itself changed.
                UnDoManager.Commit(undoToken, "撤销 激活工作表 操作");

                return new JObject { ["success"] = true, ["message"] = "已激活工作表：" + sheetName }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // If Begin already ran, the session is committed with an unfinished-operation
                // message.
                if (!string.IsNullOrEmpty(undoToken))
                    UnDoManager.Commit(undoToken, "撤销 未完成的激活工作表 操作");
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
        }

        #endregion

        #region Excel工作簿-尾部区域

        /// <summary>
        /// WebView 「设置尾部区域」：按传入地址选中该区域再执行与「尾部区域」选项卡「设置」相同的逻辑。
        /// </summary>
        public static string ExcelInsertSetFooterRangeExecute(string footerRangeAddress)
        {
            try
            {
                Microsoft.Office.Interop.Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Formatting.None);
                if (string.IsNullOrWhiteSpace(footerRangeAddress))
                    return new JObject { ["success"] = false, ["message"] = "footerRangeAddress不能为空" }.ToString(Formatting.None);

                // The current selection address is saved before the target is selected, so the
                // finally block can put the user's selection back.
                string prevSelectionAddress = GetCurrentSelectionAddress(app);
                Microsoft.Office.Interop.Excel.Range footerRange = null;
                try
                {
                    // An address that cannot be resolved returns failure from inside the try. The
                    // finally block still runs and restores the earlier selection.
                    footerRange = ExcelRangeHelper.GetRangeFromAddress(app, footerRangeAddress);
                    if (footerRange == null)
                        return new JObject { ["success"] = false, ["message"] = "无效的尾部区域地址" }.ToString(Formatting.None);

                    // SetFooterRange takes no arguments, so the target range is passed to it by
                    // selecting it first. Selecting after the call would not work.
                    footerRange.Select();
                    ExcelInsertHelper.SetFooterRange();
                }
                finally
                {
                    // The footer range reference goes to ReleaseComObject on every path, before
                    // the old selection is reselected.
                    if (footerRange != null)
                        ReleaseComObject(footerRange);

                    // A restore failure is logged only. It does not change the outcome, and
                    // success is still returned if SetFooterRange succeeded.
                    if (!string.IsNullOrWhiteSpace(prevSelectionAddress))
                    {
                        Microsoft.Office.Interop.Excel.Range back = null;
                        try
                        {
                            back = ExcelRangeHelper.GetRangeFromAddress(app, prevSelectionAddress);
                            back?.Select();
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"恢复尾部区域原选区失败: {ex.Message}", ex);
                        }
                        finally
                        {
                            if (back != null)
                                ReleaseComObject(back);
                        }
                    }
                }

                // Reached only if SetFooterRange did not throw. An exception from it passes
                // through the finally blocks to the catch below.
                return new JObject { ["success"] = true, ["message"] = "尾部区域设置成功" }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                // No undo session is used here; errors are just reported.
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Formatting.None);
            }
        }

        #endregion

        #region Excel表格样式-表格清除

        // ---- 表格清除：彻底清除 ----
        public static string TableStyleClearRemoveFormulasExecute(string rangeScope = "current")
        {
            // Each preset sends one JSON option object to TableStyleClearExecute with the chosen
            // flag set to true. rangeScope is passed through unchanged and defaults to "current".
            return TableStyleClearExecute(rangeScope, "{\"removeFormulas\":true}");
        }

        public static string TableStyleClearRemoveCommentsExecute(string rangeScope = "current")
        {
            return TableStyleClearExecute(rangeScope, "{\"removeComments\":true}");
        }

        public static string TableStyleClearRemoveFormattingExecute(string rangeScope = "current")
        {
            return TableStyleClearExecute(rangeScope, "{\"removeFormatting\":true}");
        }

        public static string TableStyleClearTextToNumberExecute(string rangeScope = "current")
        {
            return TableStyleClearExecute(rangeScope, "{\"textToNumber\":true}");
        }

        public static string TableStyleClearRemoveEnterExecute(string rangeScope = "current")
        {
            return TableStyleClearExecute(rangeScope, "{\"removeEnter\":true}");
        }

        public static string TableStyleClearRemoveRangeColorExecute(string rangeScope = "current")
        {
            return TableStyleClearExecute(rangeScope, "{\"removeRangeColor\":true}");
        }

        public static string TableStyleClearRemoveTextColorExecute(string rangeScope = "current")
        {
            return TableStyleClearExecute(rangeScope, "{\"removeTextColor\":true}");
        }

        public static string TableStyleClearRemoveAllColorsExecute(string rangeScope = "current")
        {
            // Turns on two flags at once, so fill color and font color are cleared in a single
            // call and not in two separate calls.
            return TableStyleClearExecute(rangeScope, "{\"removeRangeColor\":true,\"removeTextColor\":true}");
        }

        /// <summary>单区域预设：清除格式 + 去换行。</summary>
        public static string TableStyleClearFormatAndEnterExecute(string rangeScope = "current")
        {
            return TableStyleClearExecute(rangeScope, "{\"removeFormatting\":true,\"removeEnter\":true}");
        }

        /// <summary>
        /// 单区域基础整理：清公式、批注、格式；文转数；去换行。
        /// </summary>
        public static string TableStyleClearBasicAllExecute(string rangeScope = "current")
        {
            // Five of the clear flags in one call. This preset leaves out the color flags.
            return TableStyleClearExecute(rangeScope, "{\"removeFormulas\":true,\"removeComments\":true,\"removeFormatting\":true,\"textToNumber\":true,\"removeEnter\":true}");
        }

        #endregion

        #region Excel数值计算-运算

        /// <summary>加法。</summary>
        public static string NumberCalcAddExecute(double operand = 0, bool useFormula = false, int precision = 2, string resultDisplay = "replace", string rangeAddress = null)
            => AddSubMultDivisionExecute("add", operand, useFormula, precision, resultDisplay, rangeAddress);

        /// <summary>
        /// The operation name string picks the branch inside AddSubMultDivisionExecute. Add and
        /// subtract default the operand to 0 and multiply and divide to 1, so calling with defaults
        /// leaves values the same.
        /// </summary>
        public static string NumberCalcSubtractExecute(double operand = 0, bool useFormula = false, int precision = 2, string resultDisplay = "replace", string rangeAddress = null)
            => AddSubMultDivisionExecute("subtract", operand, useFormula, precision, resultDisplay, rangeAddress);

        /// <summary>乘法。</summary>
        public static string NumberCalcMultiplyExecute(double operand = 1, bool useFormula = false, int precision = 2, string resultDisplay = "replace", string rangeAddress = null)
            => AddSubMultDivisionExecute("multiply", operand, useFormula, precision, resultDisplay, rangeAddress);

        /// <summary>除法。</summary>
        public static string NumberCalcDivideExecute(double operand = 1, bool useFormula = false, int precision = 2, string resultDisplay = "replace", string rangeAddress = null)
            => AddSubMultDivisionExecute("divide", operand, useFormula, precision, resultDisplay, rangeAddress);

        /// <summary>乘以 <paramref name="percent"/>%（经 multiply 分支）。</summary>
        public static string NumberCalcPercentExecute(double percent = 100, bool useFormula = false, int precision = 2, string resultDisplay = "replace", string rangeAddress = null)
        {
            // The percentage becomes a factor for the multiply branch. For example, percent 15
            // gives 0.15, and a cell of 200 becomes 30. The default of 100 gives 1, which changes
            // nothing.
            double multiplier = percent / 100.0;
            return AddSubMultDivisionExecute("multiply", multiplier, useFormula, precision, resultDisplay, rangeAddress);
        }

        #endregion

        #region Excel数值计算-文字提取

        // ---- 文字提取 ----
        public static string TextExtractNumbersExecute(bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
            => TextExtractExecute("[\"numbers\"]", caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);

        /// <summary>
        /// Each preset passes a JSON array with one character-class name. The custom variant below
        /// accepts several names in one array.
        /// </summary>
        public static string TextExtractLettersExecute(bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
            => TextExtractExecute("[\"letters\"]", caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);

        public static string TextExtractChineseExecute(bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
            => TextExtractExecute("[\"chinese\"]", caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);

        public static string TextExtractSymbolsExecute(bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
            => TextExtractExecute("[\"symbols\"]", caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);

        /// <summary>按 <paramref name="textOptionsJson"/> 指定的一个或多个字符类型提取。</summary>
        public static string TextExtractCustomExecute(string textOptionsJson = "[\"numbers\"]", bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
        {
            // textOptionsJson is passed through unchanged, for example "[\"numbers\",\"letters\"]"
            // to extract both classes at once.
            return TextExtractExecute(textOptionsJson, caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);
        }

        #endregion

        #region Excel数值计算-文字过滤

        // ---- 文字过滤 ----
        public static string TextFilterNumbersExecute(bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
            => TextFilterExecute("[\"numbers\"]", caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);

        public static string TextFilterLettersExecute(bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
            => TextFilterExecute("[\"letters\"]", caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);

        public static string TextFilterChineseExecute(bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
            => TextFilterExecute("[\"chinese\"]", caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);

        public static string TextFilterSymbolsExecute(bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
            => TextFilterExecute("[\"symbols\"]", caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);

        /// <summary>按 <paramref name="textOptionsJson"/> 指定的一个或多个字符类型过滤。</summary>
        public static string TextFilterCustomExecute(string textOptionsJson = "[\"numbers\"]", bool caseSensitive = false, bool keepSpaces = true, string sourceRangeAddress = null, string targetTopLeftAddress = null)
        {
            // Same option format as extraction, but calls TextFilterExecute instead of
            // TextExtractExecute.
            return TextFilterExecute(textOptionsJson, caseSensitive, keepSpaces, sourceRangeAddress, targetTopLeftAddress);
        }

        #endregion

        #region Excel数值计算-文本数字转换

        /// <summary>
        /// The number in each method name is the decimal count passed to NumberToDecimalExecute.
        /// These variants default useFormula to true.
        /// </summary>
        public static string NumberToDecimal0Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(0, useFormula, rangeAddress);

        public static string NumberToDecimal2Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(2, useFormula, rangeAddress);

        public static string NumberToDecimal3Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(3, useFormula, rangeAddress);

        public static string NumberToDecimal4Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(4, useFormula, rangeAddress);

        /// <summary>界面「写入数值」：与<see cref="NumberToDecimal2Execute"/>同形，但不使用公式。</summary>
        public static string NumberToDecimalWriteValue2Execute(string rangeAddress = null)
            => NumberToDecimalExecute(2, false, rangeAddress);

        public static string NumberToDecimal1Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(1, useFormula, rangeAddress);

        public static string NumberToDecimal5Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(5, useFormula, rangeAddress);

        public static string NumberToDecimal6Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(6, useFormula, rangeAddress);

        public static string NumberToDecimal8Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(8, useFormula, rangeAddress);

        /// <summary>
        /// The WriteValue variants always pass useFormula as false, so values are written directly
        /// instead of formulas.
        /// </summary>
        public static string NumberToDecimalWriteValue0Execute(string rangeAddress = null)
            => NumberToDecimalExecute(0, false, rangeAddress);

        public static string NumberToDecimal7Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(7, useFormula, rangeAddress);

        public static string NumberToDecimal9Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(9, useFormula, rangeAddress);

        public static string NumberToDecimal10Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(10, useFormula, rangeAddress);

        /// <summary>
        /// Same as NumberToDecimal1Execute with useFormula fixed to false.
        /// </summary>
        public static string NumberToDecimalWriteValue1Execute(string rangeAddress = null)
            => NumberToDecimalExecute(1, false, rangeAddress);

        public static string NumberToDecimalWriteValue3Execute(string rangeAddress = null)
            => NumberToDecimalExecute(3, false, rangeAddress);

        public static string NumberToDecimal11Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(11, useFormula, rangeAddress);

        public static string NumberToDecimal12Execute(bool useFormula = true, string rangeAddress = null)
            => NumberToDecimalExecute(12, useFormula, rangeAddress);

        public static string NumberToDecimalWriteValue4Execute(string rangeAddress = null)
            => NumberToDecimalExecute(4, false, rangeAddress);

        #endregion
    }
}
