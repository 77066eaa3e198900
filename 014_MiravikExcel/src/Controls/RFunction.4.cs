/*
 * Ribbon handlers for an Excel add-in: some open task panes, one builds dynamic ribbon menu XML
 * from a JSON function list, and the rest edit the current selection (insert or delete check boxes
 * and radio buttons, clear conditional formats, non-numeric values, error values, blank lines,
 * line breaks, comments and hyperlinks, and merge or split cells and sheets). Most range commands
 * run the same sequence: narrow the selection to its used visible cells, refuse ranges over a cell
 * cap, record an undo snapshot, run the edit, then commit or abort the undo entry. The static
 * UnDoManager.token is the undo entry that the snapshot helpers read and that several commands set
 * before snapshotting. Each COM range obtained by a command is held in a local declared before the
 * try, so a finally block can release it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Excel.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using static Miravik.Common.DataRangeFormats;

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class RFunction
    {
        /// <summary>
        /// Asks ExcelWebPageHelper for the custom-function control for the given name (null
        /// allowed) and opens it in the super-wide advanced query pane only when a control comes
        /// back. Exceptions are written to the log and not rethrown, so a ribbon click never
        /// surfaces an error dialog from here.
        /// </summary>
        static public void UDFShow(string functionName=null)
        {
            try
            {
                var ucItem = Miravik.Excel.Component.ExcelWebPageHelper.UDFShowUserControl(functionName);
                if (ucItem != null)
                {
                    // The factory lambda hands back the control already built above rather than
                    // constructing a new one each time it is called.
                    Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery("自定义函数", () => { return ucItem; },Miravik.Model.TaskPaneSizeType.SuperWide);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  DeleteZeroUserControl");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }


        /// <summary>
        /// Returns Office ribbon dynamic-menu XML (customUI 2009/07 namespace) with one button per
        /// function from the metadata file whose category matches, minus the fixed set for that
        /// category. Every failure path returns a menu with a single disabled button, so the ribbon
        /// always receives a menu element. All buttons share the onAction handler btnUDFShow_Click.
        /// </summary>
        public static string GetUdfMore(string category)
        {
            try
            {
                // The metadata file sits under Resources in the application base directory and is
                // reread on every call, so edits to it show up the next time the menu is built.
                var jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "function_metadata.json");
                if (!File.Exists(jsonPath))
                    return BuildErrorMenu("未找到函数清单：" + jsonPath);

                var json = File.ReadAllText(jsonPath, Encoding.UTF8);
                // A JSON document holding only null deserializes to null, so the fallback keeps
                // the filter below working on an empty list.
                var data = JsonConvert.DeserializeObject<List<Fn>>(json) ?? new List<Fn>();

                // Only the exact, case-sensitive category string picks FixedYBG; every other
                // value, including null, picks FixedYZJ. Names in the chosen set are left out of
                // this menu by the filter below.
                var fixedSet = category == "大眼夹Excel助手" ? FixedYBG : FixedYZJ;

                // Drops null entries, entries without a name, entries of another category
                // (compared ignoring case) and names in the fixed set. Ordinal sorting gives an
                // order that does not depend on the current culture.
                var names = data.Where(x => x != null
                                            && !string.IsNullOrEmpty(x.name)
                                            && string.Equals(x.category, category, StringComparison.OrdinalIgnoreCase)
                                            && !fixedSet.Contains(x.name))
                                .OrderBy(x => x.name, StringComparer.Ordinal)
                                .ToList();

                var sb = new StringBuilder();
                sb.AppendLine("<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>");

                // With no matching functions the menu still gets one disabled placeholder button
                // instead of being left empty.
                if (names.Count == 0)
                {
                    // 兜底
                    sb.AppendLine(@"
                        <button id='btn_udf_empty' label='（暂无更多）'
                                tag='' enabled='false'
                                onAction='btnUDFShow_Click'
                                supertip='展示该自定义函数的用法、参数、帮助文件与快速使用等信息'/>");
                }
                else
                {
                    foreach (var f in names)
                    {
                        // SafeId turns the name into id-friendly text, for example "SUM.IF x"
                        // becomes btn_udf_SUM_IF_x.
                        string id = "btn_udf_" + SafeId(f.name);
                        // The escaped label is reused inside the tag, so the tag is the fixed
                        // prefix, an asterisk, then the same escaped name the button shows.
                        string label = XmlEsc(f.name);
                        sb.AppendLine($@"<button id='{id}' label='{label}' tag='自定义函数*{label}'
                                 onAction='btnUDFShow_Click'
                                 supertip='{XmlEsc(Tip)}'/>");
                    }
                }
                sb.AppendLine("</menu>");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Any exception while reading, parsing or building (I/O, malformed JSON) becomes a
                // one-button error menu whose label carries the exception message.
                return BuildErrorMenu("加载失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Replaces each run of characters outside ASCII digits, ASCII letters and the CJK block
        /// U+4E00 to U+9FA5 with a single underscore; null or empty input gives "item". Example:
        /// "A.B  C" has the runs "." and "  ", so it becomes "A_B_C".
        /// </summary>
        static string SafeId(string s)
        {
            if (string.IsNullOrEmpty(s)) return "item";
            s = Regex.Replace(s, @"[^0-9A-Za-z\u4e00-\u9fa5]+", "_");
            return s;
        }
        /// <summary>
        /// SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' into XML entities, which keeps
        /// the single-quoted attributes used here intact; null becomes an empty string first.
        /// </summary>
        static string XmlEsc(string s)
        {
            return SecurityElement.Escape(s ?? string.Empty);
        }
        /// <summary>
        /// Wraps the escaped message in a menu holding one disabled button, so callers can return
        /// it directly as valid menu XML.
        /// </summary>
        static string BuildErrorMenu(string msg)
        {
            return $@"<menu xmlns='http://schemas.microsoft.com/office/2009/07/customui'>
                       <button id='btn_udf_error' label='{XmlEsc(msg)}'
                               tag='' enabled='false'
                               onAction='btnUDFShow_Click'
                               supertip='{XmlEsc(Tip)}'/>
                     </menu>";
        }

        #region 数据区自定义函数区域
        /*数据区域自定义函数区域*/
        ///<summary>
        ///添加复选框
        /// </summary>
        public static void InsertCheckBox()
        {
            // Declared outside the try so the finally block can release the COM range even when a
            // later step throws.
            Excel.Range? originalSelection = null;
            try
            {
                // Insertion needs one contiguous block of at most 5000 cells; a null result means
                // the user has already been shown a message box, so the method just returns.
                originalSelection = ResolveBinaryControlTargetRange("添加复选框", requireSingleArea: true, maxCells: 5000L);
                if (originalSelection == null)
                    return;

                // Must run before the snapshot, because SnapshotBinaryControlRange records into
                // UnDoManager.token.
                EnsureUndoToken();
                // The control kind is passed as the integer value of the BinaryCtr enum member.
                SnapshotBinaryControlRange(originalSelection, (int)DataRangeFormats.BinaryCtr.CheckBox);
                Miravik.Excel.RangeEngine.InsertFunction.InsertBinaryControls(Miravik.Common.ExcelHandler.Instance.xlApp, originalSelection, DataRangeFormats.BinaryCtr.CheckBox, false);
                // Reached only when snapshot and insertion both succeed; if the snapshot check
                // fails, SnapshotBinaryControlRange has already aborted the entry and thrown, so
                // this line is skipped.
                Miravik.Mix.Common.UnDoPack.Commit("撤销 添加复选框 操作");
            }
            catch (Exception ex)
            {
                // The exception is logged with this method's error code and module label and is
                // not rethrown to the ribbon.
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "InsertCheckBox",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "添加复选框"
                });
            }
            finally
            {
                // Releases the range returned by ResolveBinaryControlTargetRange whether the
                // command succeeded, returned early or failed.
                if (originalSelection != null)
                    ReleaseComObject(originalSelection);
            }
        }

        /// <summary>
        /// 添加单选按钮
        /// </summary>
        public static void InsertRadioButton()
        {
            Excel.Range? originalSelection = null;
            try
            {
                // Same limits as check-box insertion: one contiguous area and at most 5000 cells.
                originalSelection = ResolveBinaryControlTargetRange("添加单选框", requireSingleArea: true, maxCells: 5000L);
                if (originalSelection == null)
                    return;

                EnsureUndoToken();
                // Snapshot with the RadioButton kind before InsertBinaryControls changes the
                // sheet, so the undo entry holds the cells as they were.
                SnapshotBinaryControlRange(originalSelection, (int)DataRangeFormats.BinaryCtr.RadioButton);
                Miravik.Excel.RangeEngine.InsertFunction.InsertBinaryControls(Miravik.Common.ExcelHandler.Instance.xlApp, originalSelection, DataRangeFormats.BinaryCtr.RadioButton, false);
                Miravik.Mix.Common.UnDoPack.Commit("撤销 添加单选框 操作");
            }
            catch (Exception ex)
            {
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "InsertBinaryControls",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "添加单选框"
                });
            }
            finally
            {
                if (originalSelection != null)
                    ReleaseComObject(originalSelection);
            }
        }

        /// <summary>
        /// 删除单选按钮
        /// </summary>
        public static void DeleteRadioButton()
        {
            Excel.Range? originalSelection = null;
            try
            {
                // Deletion accepts selections made of several areas and up to 200000 cells, looser
                // than insertion.
                originalSelection = ResolveBinaryControlTargetRange("删除单选框", requireSingleArea: false, maxCells: 200000L);
                if (originalSelection == null)
                    return;

                EnsureUndoToken();
                // Uses the general SnapshotTargetRange with conditional-format restore turned off
                // instead of the control-specific snapshot used by insertion.
                SnapshotTargetRange(originalSelection, needRestoreConditionalFormatting: false);
                // Removes only radio-button controls inside the resolved range.
                Miravik.Excel.RangeEngine.CleanerPipelines.DeleteBinaryControls(Miravik.Common.ExcelHandler.Instance.xlApp, originalSelection, DataRangeFormats.BinaryCtr.RadioButton);
                Miravik.Mix.Common.UnDoPack.Commit("撤销 删除单选框 操作");
            }
            catch (Exception ex)
            {
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "DeleteRadioButton",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "删除单选框"
                });
            }
            finally
            {
                if (originalSelection != null)
                    ReleaseComObject(originalSelection);
            }
        }



        /// <summary>
        ///删除复选框
        /// </summary>
        public static void DeleteCheckBox()
        {
            Excel.Range? originalSelection = null;
            try
            {
                // Same limits as radio-button deletion: any number of areas, up to 200000 cells.
                originalSelection = ResolveBinaryControlTargetRange("删除复选框", requireSingleArea: false, maxCells: 200000L);
                if (originalSelection == null)
                    return;

                EnsureUndoToken();
                SnapshotTargetRange(originalSelection, needRestoreConditionalFormatting: false);
                // Removes only check-box controls inside the resolved range.
                Miravik.Excel.RangeEngine.CleanerPipelines.DeleteBinaryControls(Miravik.Common.ExcelHandler.Instance.xlApp, originalSelection, DataRangeFormats.BinaryCtr.CheckBox);
                Miravik.Mix.Common.UnDoPack.Commit("撤销 删除复选框 操作");
            }
            catch (Exception ex)
            {
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "DeleteCheckBox",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "删除复选框"
                });
            }
            finally
            {
                if (originalSelection != null)
                    ReleaseComObject(originalSelection);
            }
        }

        /// <summary>
        /// Returns the used visible part of the current selection, or null after showing a message
        /// box titled with actionName when there is nothing to work on. The checks run in order: no
        /// range selected, no used visible cells, more than one area when requireSingleArea is set,
        /// then more cells than maxCells.
        /// </summary>
        private static Excel.Range? ResolveBinaryControlTargetRange(string actionName, bool requireSingleArea, long maxCells)
        {
            // The null-conditional access means a missing handler or application ends in the
            // "select cells first" message instead of an exception.
            var xlApp = Miravik.Common.ExcelHandler.Instance?.xlApp;
            Excel.Range? selection = null;
            Excel.Range? targetRange = null;
            Excel.Areas? areas = null;

            // When the selection is a shape, chart or other non-range object, the cast yields null
            // and the user is asked to select cells.
            selection = xlApp?.Selection as Excel.Range;
            if (selection == null)
            {
                System.Windows.Forms.MessageBox.Show("请先选择要处理的单元格区域。", actionName);
                return null;
            }

            // Narrows the selection to its used visible cells, passing the same cap that is
            // checked again below.
            targetRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(selection, maxCells);
            if (targetRange == null)
            {
                System.Windows.Forms.MessageBox.Show("当前选区没有可处理的已用可见单元格。", actionName);
                return null;
            }

            // Areas holds one entry per contiguous block, so a count above 1 means the used
            // visible cells are split, for example when hidden rows cut the block in two.
            areas = targetRange.Areas;
            if (requireSingleArea && (areas == null || areas.Count > 1))
            {
                System.Windows.Forms.MessageBox.Show("当前功能暂不支持不连续区域，请选择一个连续区域后再执行。", actionName);
                targetRange = null;
                return null;
            }

            // The size check runs on the narrowed range, so a large selection that is mostly empty
            // or hidden can still pass.
            if (IsRangeTooLarge(targetRange, maxCells))
            {
                System.Windows.Forms.MessageBox.Show("目标区域过大，已跳过" + actionName + "。", actionName);
                targetRange = null;
                return null;
            }

            return targetRange;
        }

        /// <summary>
        /// Callers treat a null result as nothing to process and return without touching the sheet
        /// or the undo state.
        /// </summary>
        private static Excel.Range? GetCurrentUsedVisibleRange(Excel.Application? app, long maxCells)
        {
            return Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(app?.Selection as Excel.Range, maxCells);
        }


        /// <summary>
        /// 保存复选框/单选按钮操作的表单快照。
        /// 必须在 InsertBinaryControls 改动表单之前调用。
        /// </summary>
        private static void SnapshotBinaryControlRange(Excel.Range range, int controlKind)
        {
            // A null range returns without recording anything, so the caller goes on to edit
            // without a snapshot.
            if (range == null)
                return;

            Excel.Worksheet? sheet = null;
            // The sheet name is needed because the snapshot is keyed by sheet name together with
            // the range.
            sheet = range.Worksheet;
            if (sheet == null)
                throw new InvalidOperationException("无法获取当前工作表，请重新选择单元格后重试。");

            // Records into the shared UnDoManager.token. The long run of booleans are positional
            // flags of SnapshotRange, so their order must be kept when editing this call.
            Miravik.Mix.Common.UnDoManager.SnapshotRange(
                Miravik.Mix.Common.UnDoManager.token,
                sheet.Name,
                range,
                Miravik.Mix.Common.UnDoOperationType.LocalHelper,
                controlKind,
                false, true, true, true, true, true, false,
                false, false, true, true, false, false, false);

            // Checks whether the recorded snapshot can be restored exactly; if not, the entry is
            // aborted and the command must not go ahead.
            if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(Miravik.Mix.Common.UnDoManager.token, out string reason))
            {
                // The token is copied first, so the shared field is cleared only if it still holds
                // that same entry after Abort, leaving any newer token in place.
                string failToken = Miravik.Mix.Common.UnDoManager.token;
                Miravik.Mix.Common.UnDoManager.Abort(failToken);
                if (Miravik.Mix.Common.UnDoManager.token == failToken)
                    Miravik.Mix.Common.UnDoManager.token = null;
                // Throwing stops the caller before InsertBinaryControls runs, so the sheet is
                // never changed without a complete undo record.
                throw new InvalidOperationException("无法创建完整的控件操作撤销快照：" + reason);
            }
        }

        /// <summary>
        /// Takes a lite snapshot into the given token and verifies it can be restored exactly; on
        /// failure it aborts that token and throws with operationName in the message. Unlike
        /// SnapshotBinaryControlRange, it does not clear UnDoManager.token.
        /// </summary>
        private static void SnapshotLiteRange(string undoToken, Excel.Range range, string operationName)
        {
            if (range == null)
                return;

            Excel.Worksheet? sheet = null;
            sheet = range.Worksheet;
            if (sheet == null)
                throw new InvalidOperationException("无法获取当前工作表，请重新选择单元格后重试。");

            Miravik.Mix.Common.UnDoManager.SnapshotRangeLite(undoToken, sheet.Name, range, UnDoOperationType.LocalHelper);

            if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(undoToken, out string reason))
            {
                Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                throw new InvalidOperationException("无法创建完整的" + operationName + "撤销快照：" + reason);
            }
        }

        /// <summary>
        /// Records a full snapshot of formulaRange into the given token with no control kind and
        /// its own flag set; a null range is skipped, and no exact-restore check follows.
        /// </summary>
        private static void SnapshotFormulaRange(string undoToken, Excel.Range? formulaRange)
        {
            if (formulaRange == null)
                return;

            Excel.Worksheet? sheet = null;
            sheet = formulaRange.Worksheet;
            if (sheet == null)
                throw new InvalidOperationException("无法获取当前工作表，请重新选择单元格后重试。");

            Miravik.Mix.Common.UnDoManager.SnapshotRange(
                undoToken,
                sheet.Name,
                formulaRange,
                Miravik.Mix.Common.UnDoOperationType.LocalHelper,
                null,
                false, false, false, false, false, true, false,
                false, true, false, false, false, false, false);
        }

        /// <summary>
        /// 删除条件格式
        /// </summary>
        public static void ClearFormat()
        {
            Excel.Range? targetRange = null;
            try
            {
                // Starts a new undo entry and stores it as the shared token before the range is
                // resolved, so the snapshot below records into it.
                Miravik.Mix.Common.UnDoManager.token = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                
                var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                targetRange = GetCurrentUsedVisibleRange(xlApp, 200000L);
                if (targetRange == null) return;

                // Checked against the same 200000-cell cap after narrowing, with a warning box
                // instead of a message box.
                if (IsRangeTooLarge(targetRange, 200000L))
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("目标区域过大，已跳过删除条件格式");
                    return;
                }

                SnapshotTargetRange(targetRange, true, false);
                // Runs the conditional-format removal on the narrowed range, after the snapshot
                // has been recorded.
                Miravik.Excel.RangeEngine.CleanerPipelines.ClearConditionalFormatting_All(xlApp, targetRange);
                Miravik.Mix.Common.UnDoPack.Commit("撤销 删除条件格式 操作");
            }
            catch (Exception ex)
            {
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "btnClearFormat_Click",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "删除条件格式"
                });
            }
        }

        /// <summary>
        /// 删除0值/空值
        /// </summary>
        public static void CleanRangeZeroValue()
        {
            try
            {
                // Only opens a mini task pane; this method neither touches a range nor records any
                // undo state.
                var userControl = Miravik.Excel.Component.ExcelWebPageHelper.DeleteZeroUserControl();
                if (userControl != null)
                {
                    Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery("删除0值", () => { return userControl; }, Miravik.Model.TaskPaneSizeType.Mini);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  DeleteZeroUserControl");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// 删除非数字
        /// </summary>
        public static void ClearNonNumeric()
        {
            Excel.Range? targetRange = null;
            string? undoToken = null;
            // Marks the point after the snapshot. Once set, an exception commits the undo entry so
            // changes already made can still be rolled back; before that point, the entry is
            // aborted.
            bool effectivePlanStarted = false;
            try
            {
                var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                targetRange = GetCurrentUsedVisibleRange(xlApp, 200000L);
                // Both early returns happen before Begin, so refusing the range leaves no undo
                // entry behind.
                if (targetRange == null) return;

                if (IsRangeTooLarge(targetRange, 200000L))
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("目标区域过大，已跳过删除非数字");
                    return;
                }

                // The token is kept in a local for commit or abort and also published as
                // UnDoManager.token for the shared snapshot code.
                undoToken = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                Miravik.Mix.Common.UnDoManager.token = undoToken;
                // If the snapshot fails, the exception reaches catch with effectivePlanStarted
                // still false, so the entry is aborted, not committed.
                SnapshotLiteRange(undoToken, targetRange, "删除非数字");

                effectivePlanStarted = true;
                // A true result commits the entry under the undo label; false discards it instead
                // of committing.
                if (Miravik.Excel.RangeEngine.CleanerPipelines.ClearNonNumeric(xlApp, targetRange))
                    Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 删除非数字 操作");
                else
                    Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                // Clearing the local after the entry is settled keeps the catch block from
                // committing or aborting it a second time.
                undoToken = null;
            }
            catch (Exception ex)
            {
                // Example: the cleaner throws halfway, undoToken is still set and
                // effectivePlanStarted is true, so the partial work is committed under the
                // "unfinished" label.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (effectivePlanStarted)
                        Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 未完成的删除非数字 操作");
                    else
                        Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                }
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "btnClearNonNumeric_Click",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "删除非数字"
                });
            }
            finally
            {
                if (targetRange != null)
                    ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// Removes error values from the used visible selection, with the same undo lifecycle as
        /// ClearNonNumeric: Begin only after the size checks, a lite snapshot, commit on a true
        /// result, abort on false, and a partial commit if the cleaner throws.
        /// </summary>
        public static void ClearWrongValue()
        {
            Excel.Range? targetRange = null;
            string? undoToken = null;
            bool effectivePlanStarted = false;
            try
            {
                var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                targetRange = GetCurrentUsedVisibleRange(xlApp, 200000L);
                if (targetRange == null) return;

                if (IsRangeTooLarge(targetRange, 200000L))
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("目标区域过大，已跳过删除错误值");
                    return;
                }

                undoToken = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                Miravik.Mix.Common.UnDoManager.token = undoToken;
                SnapshotLiteRange(undoToken, targetRange, "删除错误值");

                effectivePlanStarted = true;
                // The bool result decides commit versus abort, exactly as in ClearNonNumeric.
                if (Miravik.Excel.RangeEngine.CleanerPipelines.ClearErrors_OnePassAddr(xlApp, targetRange))
                    Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 删除错误值 操作");
                else
                    Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                undoToken = null;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (effectivePlanStarted)
                        Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 未完成的删除错误值 操作");
                    else
                        Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                }
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "btnClearWrongValue_Click",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "删除错误值"
                });
            }
            finally
            {
                if (targetRange != null)
                    ReleaseComObject(targetRange);
            }
        }
       
       
        /// <summary>
        /// Passes the raw selection with no cell cap, no undo entry and no exception handling; a
        /// non-range selection or missing application returns silently.
        /// </summary>
        public static void RunAllModulesTest()
        {
            var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
            var selection = xlApp?.Selection as Excel.Range;
            if (selection == null) return;
            Miravik.Excel.RangeEngine.RangeEngineer.RunAllModulesTest(Miravik.Common.ExcelHandler.Instance.xlApp, selection);
        }

        /// <summary>
        /// 删除单元格内空行
        /// </summary>
        public static void ClearBlankRowInRange()
        {
            // Same token lifecycle as ClearNonNumeric; the work is done by
            // ExcelPlus.ClearBlankRowInRange.
            Excel.Range? targetRange = null;
            string? undoToken = null;
            bool effectivePlanStarted = false;
            try
            {
                var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                targetRange = GetCurrentUsedVisibleRange(xlApp, 200000L);
                if (targetRange == null) return;

                if (IsRangeTooLarge(targetRange, 200000L))
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("目标区域过大，已跳过删除单元格内空行");
                    return;
                }

                undoToken = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                Miravik.Mix.Common.UnDoManager.token = undoToken;
                SnapshotLiteRange(undoToken, targetRange, "删除单元格内空行");

                effectivePlanStarted = true;
                // True commits the entry and false aborts it; an exception after this point
                // commits it under the "unfinished" label.
                if (Miravik.Excel.Component.ExcelPlus.ClearBlankRowInRange(xlApp, targetRange))
                    Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 删除单元格内空行 操作");
                else
                    Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                undoToken = null;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (effectivePlanStarted)
                        Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 未完成的删除单元格内空行 操作");
                    else
                        Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                }
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "btnClearBlankRowInRange_Click",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "删除单元格内空行"
                });
            }
            finally
            {
                if (targetRange != null)
                    ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// 删除换行符
        /// </summary>
        public static void ClearAltEnter()
        {
            // Same token lifecycle as ClearNonNumeric; the work is done by
            // ExcelPlus.ClearAltEnter.
            Excel.Range? targetRange = null;
            string? undoToken = null;
            bool effectivePlanStarted = false;
            try
            {
                var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                targetRange = GetCurrentUsedVisibleRange(xlApp, 200000L);
                if (targetRange == null) return;

                if (IsRangeTooLarge(targetRange, 200000L))
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("目标区域过大，已跳过删除换行符");
                    return;
                }

                undoToken = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                Miravik.Mix.Common.UnDoManager.token = undoToken;
                SnapshotLiteRange(undoToken, targetRange, "删除换行符");

                effectivePlanStarted = true;
                // The returned bool picks commit or abort, the same rule as the other cleaners.
                if (Miravik.Excel.Component.ExcelPlus.ClearAltEnter(xlApp, targetRange))
                    Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 删除换行符 操作");
                else
                    Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                undoToken = null;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (effectivePlanStarted)
                        Miravik.Mix.Common.UnDoManager.Commit(undoToken, "撤销 未完成的删除换行符 操作");
                    else
                        Miravik.Mix.Common.UnDoManager.Abort(undoToken);
                }
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "btnClearAltEnter_Click",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "删除换行符"
                });
            }
            finally
            {
                if (targetRange != null)
                    ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// 删除注释和批注
        /// </summary>
        public static void DeleteLegacyComments()
        {
            Excel.Range? targetRange = null;
            try
            {
                var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                targetRange = GetCurrentUsedVisibleRange(xlApp, 200000L);
                if (targetRange == null) return;

                if (IsRangeTooLarge(targetRange, 200000L))
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("目标区域过大，已跳过删除注释和批注");
                    return;
                }

                // No undo entry is begun in this method; SnapshotTargetRange with default options
                // and UnDoPack.Commit are called directly.
                SnapshotTargetRange(targetRange);
                Miravik.Excel.Component.ExcelPlus.DeleteNotesAndComments(xlApp, targetRange);
                Miravik.Mix.Common.UnDoPack.Commit("撤销 删除注释和批注 操作");
            }
            catch (Exception ex)
            {
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "btnDeleteLegacyComments",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "删除注释和批注"
                });
            }
            finally
            {
                if (targetRange != null)
                    ReleaseComObject(targetRange);
            }
        }


        /// <summary>
        /// 删除超链接
        /// </summary>
        public static void RemoveHyperlinksInSelection()
        {
            Excel.Range? targetRange = null;
            try
            {
                var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                // Hyperlink removal uses a lower 50000-cell cap than the 200000 of the other
                // cleaners.
                targetRange = GetCurrentUsedVisibleRange(xlApp, 50000L);
                if (targetRange == null) return;

                if (IsRangeTooLarge(targetRange, 50000L))
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("目标区域过大，已跳过删除超链接");
                    return;
                }

                SnapshotTargetRange(targetRange);
                Miravik.Excel.Component.ExcelPlus.RemoveHyperlinks(xlApp, targetRange);
                Miravik.Mix.Common.UnDoPack.Commit("撤销 删除超链接 操作");
            }
            catch (Exception ex)
            {
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "btnRemoveHyperlinks_Click",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "删除超链接"
                });
            }
            finally
            {
                if (targetRange != null)
                    ReleaseComObject(targetRange);
            }
        }


        /// <summary>
        /// 文本编辑
        /// </summary>
        /// <param name="activeSection">选项卡ID，如 granule/basic/processing/rename/lookup</param>
        public static void TextEditor(string activeSection = null)
        {
            try
            {
                // activeSection is passed through unchanged and may be null.
                var ucItem = Miravik.Excel.Common.TextEitor.GetTextEitor(activeSection);
                if (ucItem != null)
                {
                    Miravik.Mix.Common.WindowTask.TriggerAdvancedQuery("文本编辑", () => { return ucItem; }, Miravik.Model.TaskPaneSizeType.Mini);
                }
            }
            catch (Exception ex)
            {
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "TextEitor",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "文字编辑"
                });
            }
        }
        #endregion

        #region 合并拆分
        /// <summary>合并拆分功能统一入口，按 controlId 分发操作。</summary>
        public static void Merge(string controlId)
        {
            // hasChanges becomes true only when a case reaches a step that edits cells under the
            // shared undo pack; commitUndo becomes true only when the switch finishes without an
            // exception. After the catch: commit if both are true, abort if only hasChanges is
            // true, and do nothing if hasChanges is false.
            bool hasChanges = false;
            bool commitUndo = false;
            try
            {
                var xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
                // The component is built for every id, even for cases that never use it.
                var component = new Miravik.Controls.MergeComponent(xlApp);

                switch (controlId)
                {
                    // ===== 合并单元格组 =====
                    case "btnCombinAndCenter":
                        // When PrepareMergeSelection returns false, break leaves hasChanges false,
                        // so the final block neither commits nor aborts.
                        if (!PrepareMergeSelection(xlApp, "加强合并", out _, maxCells: 100000L)) break;
                        hasChanges = true;
                        component.UnionAndCenter(100000L);
                        break;
                    case "btnCopyChooseData":
                        // This case does not set hasChanges, so no UnDoPack commit or abort
                        // happens after it.
                        component.UnionCopy(100000L);
                        break;
                    case "btnCancelConbine":
                        // Starts from the continuous range MergeContentHelper derives from the
                        // application, then narrows it to used visible cells with a 50000-cell
                        // cap.
                        Excel.Range? cancelRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(Miravik.Excel.RangeEngine.MergeContentHelper.GetContinuousRange(xlApp), 50000L);
                        if (cancelRange != null)
                        {
                            if (IsRangeTooLarge(cancelRange, 50000L))
                            {
                                Miravik.Mix.Controls.InfoBox.ShowWarning("目标区域过大，已跳过取消合并");
                                break;
                            }
                            // The snapshot is taken before hasChanges is set, so a failing
                            // snapshot leaves nothing for the final block to commit or abort.
                            SnapshotTargetRange(cancelRange);
                            hasChanges = true;
                            // The using block disposes the context right after UnionCancel,
                            // including when UnionCancel throws.
                            using (var ctx = new ExcelAppContext(xlApp))
                                MergeControl.UnionCancel(xlApp, cancelRange);
                        }
                        break;
                    case "btnCancelConbineRows":
                        Excel.Range? cancelRowsRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(Miravik.Excel.RangeEngine.MergeContentHelper.GetContinuousRange(xlApp), 50000L);
                        if (cancelRowsRange != null)
                        {
                            if (IsRangeTooLarge(cancelRowsRange, 50000L))
                            {
                                Miravik.Mix.Controls.InfoBox.ShowWarning("目标区域过大，已跳过取消合并");
                                break;
                            }
                            // Same order as the previous case: snapshot first, then hasChanges,
                            // then the row-wise unmerge inside the context.
                            SnapshotTargetRange(cancelRowsRange);
                            hasChanges = true;
                            using (var ctx = new ExcelAppContext(xlApp))
                                MergeControl.UnionCancelRows(xlApp, cancelRowsRange);
                        }
                        break;

                    case "btnCombinSameCell":
                        if (!PrepareMergeSelection(xlApp, "合并相似单元格", out _, maxCells: 50000L)) break;
                        hasChanges = true;
                        component.ConbinSameCell(50000L);
                        break;
                    case "btnCombinCellByColumn":
                        if (!PrepareMergeSelection(xlApp, "按列合并单元格", out _, maxCells: 50000L)) break;
                        hasChanges = true;
                        component.ConbinByColumn(50000L);
                        break;
                    case "btnCombinCellByRow":
                        if (!PrepareMergeSelection(xlApp, "按行合并单元格", out _, maxCells: 50000L)) break;
                        hasChanges = true;
                        component.ConbinByRow(50000L);
                        break;
                    case "btnConbinByRowDataAdd":
                        // Arithmetic merge allows up to 200000 cells, more than the other merge
                        // variants.
                        if (!PrepareMergeSelection(xlApp, "运算合并", out _, maxCells: 200000L)) break;
                        hasChanges = true;
                        component.ConbinByRowDataAdd(false);
                        break;

                    // ===== 拆分工作表组 =====
                    case "btnMergeWorkSheets":
                        // Sheet operations go through RunWorksheetCollectionOperation with their
                        // own undo label and never set hasChanges.
                        RunWorksheetCollectionOperation(() => new Miravik.Controls.MergeTools.MergeExcelHelper(Miravik.Common.ExcelHandler.Instance.xlApp).MergeWorkspaces(), "撤销 合并工作表 操作");
                        break;
                    case "btnSplitWorkSheets":
                        RunWorksheetCollectionOperation(() => new Miravik.Controls.MergeTools.MergeExcelHelper(Miravik.Common.ExcelHandler.Instance.xlApp).SplitWorkspace(), "撤销 拆分工作表 操作");
                        break;
                    case "btnSplitWorkSheetsByElement":
                        RunWorksheetCollectionOperation(() => new Miravik.Controls.MergeTools.MergeExcelHelper(Miravik.Common.ExcelHandler.Instance.xlApp).SplitWorkspaceByElement(), "撤销 按字段拆分工作表 操作");
                        break;

                    // ===== 其他 =====
                    case "btnMergeWorkBooks":
                        // Merging workbook files runs directly, without the worksheet-operation
                        // wrapper and without setting hasChanges.
                        new Miravik.Controls.MergeTools.MergeExcelHelper(Miravik.Common.ExcelHandler.Instance.xlApp).MergeXlsxFiles();
                        break;
                    case "btnMenuSplitWorkBooks":
                        // This id runs the same SplitWorkspaceByElement call, with the same undo
                        // label, as btnSplitWorkSheetsByElement.
                        RunWorksheetCollectionOperation(() => new Miravik.Controls.MergeTools.MergeExcelHelper(Miravik.Common.ExcelHandler.Instance.xlApp).SplitWorkspaceByElement(), "撤销 按字段拆分工作表 操作");
                        break;
                }
                // Also reached for ids no case matches; hasChanges is then false, so no undo
                // action follows.
                commitUndo = true;
            }
            catch (Exception ex)
            {
                Miravik.Controls.ExceptionHandler.LogException(new ErrorInfo
                {
                    ErrorCode = "MergeComponent",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "合并操作"
                });
            }
            // Example: btnCombinSameCell passes preparation, ConbinSameCell throws, hasChanges is
            // true and commitUndo is false, so UnDoPack.Abort runs.
            if (hasChanges)
            {
                if (commitUndo)
                    Miravik.Mix.Common.UnDoPack.Commit("撤销 合并与拆分 操作");
                else
                    Miravik.Mix.Common.UnDoPack.Abort();
            }
        }
        #endregion
    }
}
