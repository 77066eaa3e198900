/*
 * Entry points for Excel ribbon commands, held in one part of a static partial class. Most methods
 * build a WinForms user control and hand it to WindowTask.TriggerAdvancedQuery with a title, size
 * and dock side, so it opens as a task pane; exceptions are logged rather than passed to the
 * caller. The rest change cells or sheets directly. They resolve the visible used part of the
 * selection, refuse missing or oversized ranges (some also refuse multi-area ones), snapshot the
 * range for undo and then run the edit. Undo state is shared through the static UnDoManager.token:
 * the editing methods commit their snapshot under a title or abort their token, clearing the
 * shared field only if it still holds that token.
 */
using System;
using System.Windows.Forms;

using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;

using Miravik.Common;
using Miravik.Controls;

using Miravik.Excel.Component;

using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;


using System.Linq;
using Miravik.Excel.Common;
using Miravik.Excel.RangeEngine;

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class RFunction
    {
        /// <summary>
        /// Runs an action that adds or removes worksheets inside an undo transaction over the whole
        /// sheet collection. Only the worksheet count decides whether undo data is kept. If 3
        /// sheets exist before and 4 after, the snapshot is committed under undoTitle. If the count
        /// is still 3, the token is aborted, even if the action changed other things such as names
        /// or order. A missing workbook or a null action returns without any prompt.
        /// </summary>
        private static void RunWorksheetCollectionOperation(Action operation, string undoTitle)
        {
            // xlApp may be null, hence the null-conditional; a missing application and a missing
            // active workbook both end the method silently.
            Excel.Application xlApp = Miravik.Common.ExcelHandler.Instance.xlApp;
            Excel.Workbook workbook = xlApp?.ActiveWorkbook;
            if (workbook == null || operation == null)
            {
                return;
            }

            // The count is read before the snapshot and the action, so the comparison after
            // operation() reflects only what the action did.
            int sheetCountBefore = workbook.Worksheets.Count;
            // Begin opens a new undo token, and the token is also stored in the shared
            // UnDoManager.token field that other undo calls read.
            string token = UnDoManager.Begin("IxmeZo");
            UnDoManager.token = token;
            // The collection is captured before the action runs. CanRestoreExactly then checks
            // that this snapshot can rebuild it. If it cannot, the token is aborted and the user
            // is shown the reason, so the action never runs without a full undo.
            UnDoManager.SnapshotWorksheetCollection(token, false);
            if (!UnDoManager.CanRestoreExactly(token, out string unsafeReason))
            {
                UnDoManager.Abort(token);
                MessageBox.Show("无法创建完整撤销快照：" + unsafeReason, "提示");
                return;
            }

            try
            {
                operation();
                // An unchanged count means nothing structural happened, so the token is aborted
                // and no empty undo entry is left behind.
                if (workbook.Worksheets.Count != sheetCountBefore)
                {
                    UnDoManager.Commit(token, undoTitle);
                }
                else
                {
                    UnDoManager.Abort(token);
                }
            }
            catch
            {
                // Sheets may already have been added or removed when the action fails, so a
                // changed count is still committed. The title is rewritten to mark the entry as
                // unfinished, for example "撤销 合并" becomes "撤销 未完成的合并"; a title without "撤销 " stays
                // as it is. The bare throw then rethrows the original exception with its stack
                // trace.
                if (workbook.Worksheets.Count != sheetCountBefore)
                {
                    UnDoManager.Commit(token, undoTitle.Replace("撤销 ", "撤销 未完成的"));
                }
                else
                {
                    UnDoManager.Abort(token);
                }
                throw;
            }
        }

        /// <summary>
        /// Turns the selection into one contiguous range ready for a merge action, capped at
        /// maxCells (200000 by default) for both the lookup and the size check. Each refusal shows
        /// an error or warning and returns false. The out target can still be non-null on a false
        /// return when the range was too large or had several areas. On success the range has been
        /// snapshotted for undo and selected.
        /// </summary>
        private static bool PrepareMergeSelection(Excel.Application app, string actionName, out Excel.Range target, long maxCells = 200000L)
        {
            Excel.Areas areas = null;
            target = GetCurrentUsedVisibleRange(app, maxCells);
            if (target == null)
            {
                InfoBox.ShowError("未选择有效单元格区域。");
                return false;
            }

            if (IsRangeTooLarge(target, maxCells))
            {
                InfoBox.ShowWarning($"目标区域过大，已跳过{actionName}");
                return false;
            }

            // Areas.Count above 1 means a non-contiguous selection, such as A1:A3 together with
            // C1:C3, and these are refused.
            areas = target.Areas;
            if (areas == null || areas.Count > 1)
            {
                InfoBox.ShowWarning("暂不支持不连续区域，请选择连续区域后再执行。");
                return false;
            }

            // The snapshot is taken only after every check has passed, so a refused selection
            // leaves nothing in undo storage.
            SnapshotTargetRange(target, false, false);

            // A failed Select is logged but is not fatal. The method still returns true, because
            // the range has already been validated and snapshotted.
            try
            {
                target.Select();
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error(actionName + " 选择目标区域失败: " + ex.Message, ex);
            }

            return true;
        }

        /// <summary>
        /// Runs UnionCancel on the visible used part of the selection, capped at 50000 cells. Once
        /// the snapshot is taken, the undo entry is committed after the try/catch on every path:
        /// success, a false result or an exception. Partial changes therefore stay undoable.
        /// Exceptions are logged as ErrorInfo and not rethrown.
        /// </summary>
        public static void ConbineUnmerge()
        {
            bool undoCommitted = false;
            Excel.Range target = null;
            try
            {
                var app = Miravik.Common.ExcelHandler.Instance.xlApp;
                target = GetCurrentUsedVisibleRange(app, 50000L);
                if (target == null)
                {
                    InfoBox.ShowError("未选择有效单元格区域。");
                    return;
                }

                if (IsRangeTooLarge(target, 50000L))
                {
                    InfoBox.ShowWarning("目标区域过大，已跳过填充拆分");
                    return;
                }

                SnapshotTargetRange(target, false, false);
                // The flag is set right after the snapshot and before UnionCancel runs, so the
                // commit at the end still happens if UnionCancel throws. The early returns above
                // it leave nothing to commit.
                undoCommitted = true;
                // The ExcelAppContext is disposed as the block exits, including by exception,
                // before control reaches the catch.
                using (new ExcelAppContext(app))
                {
                    // The completion message appears only when UnionCancel returns true; a false
                    // result is silent but is still committed below.
                    if (MergeControl.UnionCancel(app, target))
                    {
                        InfoBox.ShowInfo("填充拆分完成");
                    }
                }
            }
            catch (Exception ex)
            {
                var inf = new ErrorInfo();
                inf.ErrorCode = "MergeComponent";
                inf.Message = ex.Message;
                inf.StackTrace = ex.StackTrace?.ToString();
                inf.Module = "合并操作";
                ExceptionHandler.LogException(inf);
            }

            if (undoCommitted)
            {
                UnDoPack.Commit("撤销 合并与拆分 操作");
            }
        }
        
        /// <summary>
        /// Opens the number-calculation pane, passing activeSection as it is to the control
        /// factory. The control is built first and the lambda only returns it. A null control opens
        /// no pane. Exceptions are recorded through ExceptionHandler.
        /// </summary>
        public static void NumberCalculator(string activeSection = null)
        {
            try
            {
                System.Windows.Forms.UserControl userControl = Miravik.Excel.Controls.NumberCalculator.GetNumberCalculator(activeSection);
                if (userControl != null)
                {
                    // Wide size, right dock and no dock restriction, followed by 0 and false, are
                    // the arguments most launchers below also pass; only the navigation pane
                    // differs.
                    WindowTask.TriggerAdvancedQuery("数值运算", () => userControl, 
                        TaskPaneSizeType.Wide, MsoCTPDockPosition.msoCTPDockPositionRight, 
                        MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo ifo = new ErrorInfo()
                {
                    ErrorCode = "NumberCalculator",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "数值运算"
                };
                ExceptionHandler.LogException(ifo);
            }

        }

        /// <summary>
        /// Opens the row-colour pane in the same way; failures are written with LogHelper.Error
        /// together with the exception.
        /// </summary>
        public static void ShowRowColorTool()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = RowColorTool.GetRowColorTool();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("行间隔颜色", () => userControl,
                        TaskPaneSizeType.Wide, MsoCTPDockPosition.msoCTPDockPositionRight,
                        MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo inf = new ErrorInfo
                {
                    ErrorCode = "RowColorTool",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "行间隔颜色"
                };
                LogHelper.Error("调用行间隔颜色工具失败", ex);
            }
        }

        /// <summary>
        /// Opens the merge pane, forwarding defaultTab to MergeContentUserControl. Failures are
        /// written to LogHelper.Info as three entries: the operation name, the message and the
        /// stack trace.
        /// </summary>
        public static void MergePlus(string defaultTab=null)
        {
            try
            {
                System.Windows.Forms.UserControl userControl = MergeControl.MergeContentUserControl(defaultTab);
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("合并单元格加强工具", () => userControl, TaskPaneSizeType.Wide, 
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  MergePlus");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the unmerge pane built by MergeControl.UnmergeContentUserControl, using the same
        /// null check and logging as MergePlus.
        /// </summary>
        public static void UnmergePlus()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = MergeControl.UnmergeContentUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("取消合并单元格", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  UnmergePlus");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the pane from MergeControl.MergeSameUserControl, with the same pattern.
        /// </summary>
        public static void MergeSame()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = MergeControl.MergeSameUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("合并相同单元格", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  MergeSame");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }
        
        /// <summary>
        /// Opens the pane built by ExcelWebPageHelper.TableStyleClear; a null control opens
        /// nothing.
        /// </summary>
        public static void TableStyleClear()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.TableStyleClear();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("表格清洗", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  MergeTablePlus");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the pane from ExcelWebPageHelper.MergeTablePlusUserControl with the standard wide,
        /// right-docked layout.
        /// </summary>
        public static void MergeTablePlus()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.MergeTablePlusUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("合并工作表plus", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  MergeTablePlus");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the pane from ExcelWebPageHelper.RoundingUserControl in the same way.
        /// </summary>
        public static void Rounding()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.RoundingUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("四舍五入", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  Rounding");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Truncates numbers in the visible used part of the selection in place, as one undoable
        /// step. The checks run in order: selection is not a range, no usable cells, several areas,
        /// more than 100000 cells. Each failed check shows a message box and creates no undo entry.
        /// Errors are both logged and shown to the user.
        /// </summary>
        public static void ProcessTruncate()
        {
            Excel.Range selection = null;
            Excel.Range target = null;
            string undoToken = null;
            bool undoCommitted = false;
            try
            {
                Excel.Application app = Miravik.Common.ExcelHandler.Instance.xlApp;

                // The as cast gives null when the selection is not cells, for example a shape or
                // chart, and that case is reported as no selection.
                selection = app.Selection as Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show("请先选择一个单元格范围", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The selection is reduced by UsedVisibleRange with a 100000-cell limit; a null
                // result means no usable cells remain.
                target = ExcelCommon.UsedVisibleRange(selection, 100000L);
                if (target == null)
                {
                    MessageBox.Show("请先选择一个有效区域", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (HasMultipleAreas(target))
                {
                    MessageBox.Show("取整暂不支持不连续区域", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (IsRangeTooLarge(target, 100000L))
                {
                    MessageBox.Show("目标区域过大，已跳过取整", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // A new token is opened here and also kept in a local variable, so the catch can
                // abort exactly this token even if the shared field changes.
                UnDoManager.token = UnDoManager.Begin("IxmeZo");
                undoToken = UnDoManager.token;
                SnapshotTargetRange(target, false, true);

                // The flag is set before the edit, so a failure inside
                // NumberProcessor.ProcessTruncate commits the partial changes as an incomplete
                // entry instead of discarding the snapshot.
                undoCommitted = true;
                NumberProcessor.ProcessTruncate(app, target, false);
                UnDoPack.Commit("撤销 取整 操作");

                Miravik.Common.LogHelper.Info("取整处理完成");
            }
            catch (Exception ex)
            {
                // There are two failure paths. If the edit had started,
                // CommitIncompleteBasicOperation keeps what was changed. If it had not, for
                // example when the snapshot failed, the token is aborted. The shared token is
                // cleared only if it still equals this method's token, so a token opened elsewhere
                // in the meantime is left alone.
                if (undoCommitted)
                {
                    CommitIncompleteBasicOperation("取整");
                }
                else if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Abort(undoToken);
                    if (UnDoManager.token == undoToken)
                    {
                        UnDoManager.token = null;
                    }
                }
                LogHelper.Info("操作：  ProcessTruncate");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
                MessageBox.Show("处理失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the arithmetic pane from ExcelWebPageHelper.AddSubMultDivisionUserControl, with
        /// the standard null check and logging.
        /// </summary>
        public static void AddSubMultDivision()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.AddSubMultDivisionUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("加减乘除", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  NumberCalculator");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the text extract or filter pane in the same way.
        /// </summary>
        public static void TextExtractOrFilter()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.TextExtractOrFilterUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("文本提取或过滤", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  TextExtractOrFilter");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the pane from ExcelWebPageHelper.RangeSortUserControl.
        /// </summary>
        public static void RangeSort()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.RangeSortUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("合并单元格排序", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  RangeSort");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the pane from ExcelWebPageHelper.DataSortUserControl.
        /// </summary>
        public static void DataSort()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.DataSortUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("数据排序", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  DataSort");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the outline pane; unlike most launchers here, its control comes from
        /// AutoOutlineHelper rather than ExcelWebPageHelper.
        /// </summary>
        public static void AutoOutline()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = AutoOutlineHelper.AutoOutlineUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("自动分组", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：AutoOutline");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the pane from ExcelWebPageHelper.RowColumnChangeUserControl.
        /// </summary>
        public static void RowColunmChange()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.RowColumnChangeUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("行列转置", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  RowColunmChange");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the pane from ExcelWebPageHelper.FocusSameValueUserControl.
        /// </summary>
        public static void FocusSameValue()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.FocusSameValueUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("筛选重复", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  FocusSameValue");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Opens the workbook navigator. It is the only launcher here that uses the Minimal size
        /// and docks on the left.
        /// </summary>
        public static void ShowNavigationPane()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.WorkbookNavigatorUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("工作簿导航", () => userControl, TaskPaneSizeType.Minimal,
                        MsoCTPDockPosition.msoCTPDockPositionLeft, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("操作：  ShowNavigationPane");
                LogHelper.Info("异常：" + ex.Message);
                LogHelper.Info(ex.StackTrace.ToString());
            }
        }

        /// <summary>
        /// The control is created inside the factory lambda instead of beforehand, so there is no
        /// null check here, and when it gets built is left to TriggerAdvancedQuery.
        /// </summary>
        public static void ShowGlobalRangeSelector()
        {
            try
            {
                WindowTask.TriggerAdvancedQuery("链接转为数值", () => ExcelWebPageHelper.ShowGlobalRangeSelector(), TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
            }
            catch (Exception ex)
            {
                ErrorInfo inf = new ErrorInfo()
                {
                    ErrorCode = "GlobalRangeSelector",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,    
                    Module = "链接转为数值"
                };
                ExceptionHandler.LogException(inf);
            }
        }
        /// <summary>
        /// Opens the slash-header pane built by SlashTableHeaderCreator; failures are recorded as
        /// ErrorInfo.
        /// </summary>
        public static void ShowSlashHeader()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = SlashTableHeaderCreator.GetSlashTableHeaderCreator();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("建立斜线表头", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo inf = new ErrorInfo
                {
                    ErrorCode = "SlashTableHeaderCreator",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "建立斜线表头"
                };
                ExceptionHandler.LogException(inf);
            }
        }
        /// <summary>
        /// Opens the row-height pane from ExcelWebPageHelper.RowHeightAdjustmentUserControl.
        /// </summary>
        public static void ShowRowHeightAdjustment()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.RowHeightAdjustmentUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("行高调整", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo inf = new ErrorInfo
                {
                    ErrorCode = "RowHeightAdjustment",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "行高调整"
                };
                ExceptionHandler.LogException(inf);
            }
        }
        /// <summary>
        /// Uses the shared RangeSizeCloneHelper factory in "columnWidth" mode. ShowCopyRowHeight
        /// passes "rowHeight" to the same factory.
        /// </summary>
        public static void ShowCopyColumnWidth()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = RangeSizeCloneHelper.RangeSizeCloneUserControl("columnWidth");
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("复制列宽", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo inf = new ErrorInfo
                {
                    ErrorCode = "CopyColumnWidth",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "复制列宽"
                };
                ExceptionHandler.LogException(inf);
            }
        }
        /// <summary>
        /// Same factory as ShowCopyColumnWidth, in "rowHeight" mode, under its own pane title.
        /// </summary>
        public static void ShowCopyRowHeight()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = RangeSizeCloneHelper.RangeSizeCloneUserControl("rowHeight");
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("复制行高", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo inf = new ErrorInfo
                {
                    ErrorCode = "CopyRowHeight",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "复制行高"
                };
                ExceptionHandler.LogException(inf);
            }
        }
        /// <summary>
        /// Opens the pane from ExcelWebPageHelper.RowAdderUserControl; failures are recorded as
        /// ErrorInfo.
        /// </summary>
        public static void ShowBantchAddRow()
        {
            try
            {
                System.Windows.Forms.UserControl userControl = ExcelWebPageHelper.RowAdderUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery("批量增加空白行", () => userControl, TaskPaneSizeType.Wide,
                        MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 0, false);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo inf = new ErrorInfo
                {
                    ErrorCode = "ShowBantchAddRow",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "批量增加空白行"
                };
                ExceptionHandler.LogException(inf);
            }
        }
        /// <summary>
        /// Fills blank cells in the visible used part of the selection through
        /// FillBlankCellsFromPreviousRow, capped at 50000 cells. It keeps an undo entry only when
        /// at least one cell changed. A missing application returns silently, and a protected sheet
        /// is refused before any range work.
        /// </summary>
        public static void ShowBatchAddData()
        {
            Excel.Range target = null;
            string undoToken = null;
            bool undoCommitted = false;
            try
            {
                Excel.Application app = Miravik.Common.ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return;
                }

                Excel.Worksheet activeSheet = app.ActiveSheet as Excel.Worksheet;
                // The cast gives null for a chart sheet, and ?? false treats that as unprotected,
                // leaving the decision to the range checks below.
                if (activeSheet?.ProtectContents ?? false)
                {
                    InfoBox.ShowError("工作表已保护，无法批量增加数据！");
                    return;
                }

                target = GetCurrentUsedVisibleRange(app, 50000L);
                if (target == null)
                {
                    InfoBox.ShowError("请先选择要批量增加数据的有效区域。");
                    return;
                }

                if (IsRangeTooLarge(target, 50000L))
                {
                    InfoBox.ShowWarning("目标区域过大，已跳过批量增加数据");
                    return;
                }

                // After EnsureUndoToken the shared token is copied to a local variable, so the
                // abort paths below act on this same token.
                EnsureUndoToken();
                undoToken = UnDoManager.token;
                SnapshotTargetRange(target, false, true);

                int changedCount;
                using (new ExcelAppContext(app))
                {
                    // The flag is set before the fill, so an exception from
                    // FillBlankCellsFromPreviousRow commits the partial fill as an incomplete
                    // entry.
                    undoCommitted = true;
                    changedCount = FillBlankCellsFromPreviousRow(app, target);
                }
                // If the fill changed 3 cells, the entry is committed and the message reports 3.
                // If it changed 0, the token is aborted so no empty undo entry remains, and the
                // shared field is cleared if it still holds this token.
                if (changedCount > 0)
                {
                    UnDoPack.Commit("撤销 批量增加数据 的操作");
                    InfoBox.ShowInfo($"批量增加数据完成，已填充 {changedCount} 个空白单元格。");
                }
                else
                {
                    UnDoManager.Abort(undoToken);
                    if (UnDoManager.token == undoToken)
                    {
                        UnDoManager.token = null;
                    }
                    InfoBox.ShowInfo("没有需要填充的空白单元格。");
                }
            }
            catch (Exception ex)
            {
                // This uses the same two failure paths as ProcessTruncate: an incomplete commit
                // after the fill began, otherwise an abort of this method's token.
                if (undoCommitted)
                {
                    CommitIncompleteBasicOperation("批量增加数据");
                }
                else if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Abort(undoToken);
                    if (UnDoManager.token == undoToken)
                    {
                        UnDoManager.token = null;
                    }
                }
                ErrorInfo inf = new ErrorInfo
                {
                    ErrorCode = "ShowBatchAddData",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "批量增加数据"
                };
                ExceptionHandler.LogException(inf);
            }
            finally
            {
                // The finally block releases the COM range on every exit after it was assigned,
                // including the too-large return and exceptions. A null lookup result is skipped.
                if (target != null)
                {
                    ReleaseComObject(target);
                }
            }
        }
    }
}
