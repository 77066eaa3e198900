/*
 * Ribbon command handlers for the Excel add-in: each public method either opens a right-docked
 * task pane through WindowTask.TriggerAdvancedQuery or edits the active workbook directly. The
 * handlers that edit cells, shapes or sheets share one undo protocol. UnDoManager.Begin yields a
 * token, which is also stored in the shared UnDoManager.token, and snapshots are recorded under
 * it. CanRestoreExactly can veto the edit before anything is written, and each opened token is
 * closed by a Commit or an Abort. Most handlers catch their own failures, pack them into an
 * ErrorInfo with a method-specific code and module, and pass it to ExceptionHandler.LogException
 * instead of letting them reach Excel. Small private helpers map random-data type keys, build
 * ranges from numeric bounds and read range sizes with fallbacks.
 */
using Miravik.Excel.Component;
using Newtonsoft.Json.Linq;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Components;
using Miravik.Model;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using Miravik.License;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Controls;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// Excel 插件 Ribbon 按钮及菜单项的执行实现集合。
    /// </summary>
    public static partial class RFunction
    {
        /// <summary>
        /// 创建当前工作簿的链接目录。
        /// 写入前先建立撤销快照，快照不完整时放弃操作。
        /// </summary>
        public static void CreateFileIndex()
        {
            // The lambda below assigns this variable, so the code after the call sees the token
            // the callback opened; null means no undo group is open.
            string undoToken = null;
            // Set only after every snapshot has passed the exactness check; on an exception it
            // chooses between keeping the partial undo (Commit) and discarding it (Abort).
            bool writeStarted = false;
            try
            {
                // The callback only records undo state. The Boolean result from
                // TryExtractFileIndexV2 then picks Commit or Abort below, and an exception thrown
                // inside the callback goes to the outer catch.
                bool indexCreated = LinkIndex.TryExtractFileIndexV2(() =>
                {
                    Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                    Workbook workbook = xlApp.ActiveWorkbook;

                    // 撤销快照，支持撤销操作
                    undoToken = UnDoManager.Begin("IxmeZo");
                    // Each editing method in this class stores its new token in this shared static
                    // field, so the field holds only the most recent group.
                    UnDoManager.token = undoToken;
                    // The worksheet collection is recorded before any sheet-level snapshot is
                    // taken.
                    UnDoManager.SnapshotWorksheetCollection(undoToken, false);
                    // If the window view cannot be captured, this throw reaches the outer catch
                    // while writeStarted is still false, so the token is aborted there.
                    if (!UnDoManager.TrySnapshotWindowView(undoToken, xlApp))
                    {
                        throw new InvalidOperationException("无法备份当前窗口状态");
                    }

                    Worksheet existingSheet = null;
                    // Indexing Worksheets by a name that does not exist throws a COM exception;
                    // the empty catch turns that case into existingSheet staying null.
                    try
                    {
                        existingSheet = workbook.Worksheets["链接目录工作表"] as Worksheet;
                    }
                    catch
                    {
                    }

                    // A directory sheet that already exists gets its UsedRange snapshotted, so its
                    // current content can be brought back by undo.
                    if (existingSheet != null)
                    {
                        // The long run of flags selects what the snapshot records; this call
                        // switches on more of them than the print-border snapshot in
                        // PrintOperation.
                        UnDoManager.SnapshotRange(
                            undoToken,
                            existingSheet.Name,
                            existingSheet.UsedRange,
                            UnDoOperationType.Sheet_Range,
                            null,
                            false, true, true, true, true, true, false, true, false, true, true, false, false, false);
                    }

                    // Gate before writing: if any recorded snapshot cannot be restored exactly,
                    // the token is aborted and cleared here, so the outer catch finds null and
                    // only logs.
                    if (!UnDoManager.CanRestoreExactly(undoToken, out string snapshotFailure))
                    {
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                        throw new InvalidOperationException("无法创建完整撤销快照：" + snapshotFailure);
                    }
                    // From this point an exception leads to a Commit of the partial undo instead
                    // of an Abort.
                    writeStarted = true;
                });
                // A null token means the callback never reached Begin or aborted the group itself,
                // so there is nothing left to close.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (indexCreated)
                    {
                        UnDoManager.Commit(undoToken, "撤销 生成链接目录 操作");
                    }
                    else
                    {
                        // A false result means no index was produced, so the snapshot is dropped
                        // instead of leaving an undo step that changes nothing.
                        UnDoManager.Abort(undoToken);
                    }
                    // Cleared once the group is closed; the catch block tests this variable.
                    undoToken = null;
                }
            }
            catch (Exception ex)
            {
                // Three states are possible here: no token (never opened or already closed), a
                // token before writing began (Abort) and a token after writing began (Commit the
                // partial undo).
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (writeStarted)
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的生成链接目录 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(undoToken);
                    }
                    undoToken = null;
                }

                // The error is only logged; this method shows the user no message.
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "CreateFileIndex",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "链接目录"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 打开右侧任务窗格，展示"保存与关闭"面板。
        /// </summary>
        public static void ShowSaveAndClose()
        {
            try
            {
                // The factory lambda builds the panel for the Excel host. The size type, the right
                // docking with no restriction and the trailing 0 are passed straight through to
                // WindowTask.
                WindowTask.TriggerAdvancedQuery(
                    "保存与关闭",
                    () => SaveAndCloseTaskPaneFactory.Create(SaveAndCloseHost.Excel),
                    TaskPaneSizeType.SelectSmall,
                    MsoCTPDockPosition.msoCTPDockPositionRight,
                    MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                    0);

                // Logged only when TriggerAdvancedQuery returns without throwing.
                LogHelper.Info("操作：ShowSaveAndClose");
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "ShowSaveAndClose",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "保存与关闭"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 文件保存操作分发器，根据传入的操作类型执行对应功能。
        /// </summary>
        /// <param name="operation">操作标识。
        ///     "SaveAndClose"     → 打开"保存与关闭"面板；
        ///     "NotSaveAndClose"  → 打开"保存与关闭"面板；
        ///     "BatchSave"        → 批量保存；
        ///     "CleanFileList"    → 清理文件列表。
        /// </param>
        public static void FileSaveOperation(string operation)
        {
            try
            {
                // Both close variants open the same panel. Any other operation string matches no
                // case and does nothing.
                switch (operation)
                {
                    case "SaveAndClose":
                        RFunction.ShowSaveAndClose();
                        break;
                    case "NotSaveAndClose":
                        RFunction.ShowSaveAndClose();
                        break;
                    case "BatchSave":
                        // BatchSave and CleanFileList run at once, without opening a pane.
                        CloseSaveComponent.BatchSave();
                        break;
                    case "CleanFileList":
                        CloseSaveComponent.CleanFileList();
                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "FileSaveOperation",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "文件保存操作"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 打印相关操作分发器。
        /// 调用流程：为修改边框的操作建立撤销快照 → 根据操作类型调用对应方法。
        /// </summary>
        /// <param name="operation">操作标识。
        ///     "DefaultPrintFrame"   → 应用默认打印框线；
        ///     "PrintCurrentPage"    → 打印当前页；
        ///     "ManualTwosidedPrint" → 手动双面打印；
        ///     "SetThinBorder"       → 自动设置细线表格边框。
        /// </param>
        public static void PrintOperation(string operation)
        {
            string undoToken = null;
            // Held across the whole method so the finally block can release it on every exit path,
            // including the early return.
            Range printRange = null;
            // Set to true just before a border-changing call that has a snapshot; on an exception
            // it selects Commit over Abort.
            bool snapshotCommitted = false;
            try
            {
                PrintComponent printComponent = new PrintComponent(ExcelHandler.Instance.xlApp);
                // Only the two border operations resolve a target range. The print operations
                // leave printRange null and so run with no undo group.
                if (operation == "DefaultPrintFrame")
                {
                    // DefaultPrintFrame takes the print area, while SetThinBorder takes the used
                    // part of the selection.
                    printRange = printComponent.GetPrintAreaRange();
                }
                else if (operation == "SetThinBorder")
                {
                    printRange = printComponent.GetUsedSelectionRange();
                }

                // If the getter returns null, the border operation still runs below, but without
                // any undo snapshot.
                if (printRange != null)
                {
                    undoToken = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = undoToken;
                    // This snapshot uses a smaller set of flags than the other snapshots in this
                    // class.
                    UnDoManager.SnapshotRange(
                        undoToken,
                        printRange.Worksheet.Name,
                        printRange,
                        UnDoOperationType.Sheet_Range,
                        null,
                        false, true, false, false, false, true, false, false, false, false, false, false, false, false);
                    // The border change is refused before any cell is touched, and the user is
                    // told in a message box rather than through the log.
                    if (!UnDoManager.CanRestoreExactly(undoToken, out string snapshotFailure))
                    {
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                        MessageBox.Show("无法创建完整撤销快照：" + snapshotFailure, "提示");
                        // Returning here skips the switch; the finally block still releases
                        // printRange.
                        return;
                    }
                }

                switch (operation)
                {
                    case "DefaultPrintFrame":
                        // Set before the call so that, if DefaultPrintBorder throws partway, the
                        // catch commits the snapshotted state instead of aborting it.
                        snapshotCommitted = printRange != null;
                        printComponent.DefaultPrintBorder();
                        break;
                    case "PrintCurrentPage":
                        printComponent.PrintCurrentPage();
                        break;
                    case "ManualTwosidedPrint":
                        printComponent.ManualDoubleSidedPrint();
                        break;
                    case "SetThinBorder":
                        snapshotCommitted = printRange != null;
                        printComponent.SetThinBorder();
                        break;
                }

                // Only the two border cases can reach this point with a token, so the caption is
                // chosen between those two.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, operation == "DefaultPrintFrame" ? "撤销 默认打印边框 操作" : "撤销 设置细线表格 操作");
                    undoToken = null;
                }
            }
            catch (Exception ex)
            {
                // If the exception came from the snapshot stage, snapshotCommitted is still false
                // and the group is aborted.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (snapshotCommitted)
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的打印边框设置 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(undoToken);
                    }
                    undoToken = null;
                }

                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "PrintOperation",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "打印操作"
                };
                ExceptionHandler.LogException(error);
            }
            finally
            {
                // Releases the Range obtained from PrintComponent on every exit path; a value that
                // is not a COM object is left alone.
                if (printRange != null && Marshal.IsComObject(printRange))
                {
                    ReleaseComObject(printRange);
                }
            }
        }

        /// <summary>
        /// 标记（高亮）当前选区内可见单元格中的重复值。
        /// 调用流程：取选区内已用的可见区域 → 建立撤销快照 → 调用 ScreeningComponent 圈出重复值。
        /// </summary>
        public static void HighlightRepeatValues()
        {
            string undoToken = null;
            Range usedVisibleRange = null;
            Worksheet targetWorksheet = null;
            try
            {
                Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                // The null-conditional access and the as casts turn a missing application, a chart
                // sheet or a selection that is not cells (such as a shape) into null, which ends
                // the method silently.
                targetWorksheet = xlApp?.ActiveSheet as Worksheet;
                Range selectedRange = xlApp?.Selection as Range;
                if (targetWorksheet == null || selectedRange == null)
                {
                    return;
                }

                // The selection is narrowed to its used, visible part. The same 200000 bound is
                // passed here and to IsRangeTooLarge below.
                usedVisibleRange = ExcelCommon.UsedVisibleRange(selectedRange, 200000L);
                // A null result ends the method without a message and before any undo group is
                // opened.
                if (usedVisibleRange == null)
                {
                    return;
                }
                // A range over the bound ends with a warning before Begin, so no undo group is
                // created.
                if (IsRangeTooLarge(usedVisibleRange, 200000L))
                {
                    InfoBox.ShowWarning("目标区域过大，已跳过重复值标记");
                    return;
                }

                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                // Both the cell state and the sheet's shapes are recorded before CircleRepeatValue
                // runs.
                UnDoManager.SnapshotRange(
                    undoToken,
                    targetWorksheet.Name,
                    usedVisibleRange,
                    UnDoOperationType.Sheet_Range,
                    null,
                    false, true, true, true, true, true, false, false, false, false, false, false, false, false);
                UnDoManager.SnapshotWorksheetShapes(undoToken, targetWorksheet);

                ScreeningComponent screeningComponent = new ScreeningComponent();
                screeningComponent.CircleRepeatValue(usedVisibleRange);

                UnDoManager.Commit(undoToken, "撤销 高亮重复值 操作");
                undoToken = null;
            }
            catch (Exception ex)
            {
                // Any exception after Begin commits the partial group, including one from the
                // snapshot calls; this method has no Abort path.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的高亮重复值 操作");
                    undoToken = null;
                }

                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "HighlightRepeatValues",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "高亮重复值"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 清除当前工作表中所有"高亮重复值"产生的椭圆形标记。
        /// </summary>
        public static void ClearDataMarking()
        {
            string undoToken = null;
            Worksheet worksheet = null;
            Workbook workbook = null;
            try
            {
                Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                worksheet = xlApp?.ActiveSheet as Worksheet;
                workbook = xlApp?.ActiveWorkbook;
                if (worksheet == null || workbook == null)
                {
                    return;
                }

                // The callbacks capture only these two names and look the workbook and sheet up
                // again by name when they run.
                string workbookName = workbook.Name;
                string sheetName = worksheet.Name;
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                // Records a pair of callbacks instead of a cell snapshot: the first redraws
                // invalid-data circles with CircleInvalid, the last clears them with ClearCircles,
                // and the caption sits between them. SnapshotCallback decides which of the two
                // runs on undo and which on redo.
                UnDoManager.SnapshotCallback(
                    undoToken,
                    workbook,
                    () => RestoreInvalidDataCircles(workbookName, sheetName),
                    "恢复数据有效性标记",
                    () => ClearInvalidDataCircles(workbookName, sheetName));

                ScreeningComponent screeningComponent = new ScreeningComponent();
                // The count returned by ClearCircleRepeateValue decides the outcome: if nothing
                // was removed, the group is aborted so no empty undo step is added.
                if (screeningComponent.ClearCircleRepeateValue() > 0)
                {
                    UnDoManager.Commit(undoToken, "撤销 清除数据标记 操作");
                }
                else
                {
                    UnDoManager.Abort(undoToken);
                }
                undoToken = null;
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    // An exception after Begin commits the group rather than aborting it.
                    UnDoManager.Commit(undoToken, "撤销 未完成的清除数据标记 操作");
                    undoToken = null;
                }

                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "ClearDataMarking",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "清除数据标记"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// Finds the workbook and sheet by the captured names and circles the cells there that fail
        /// data validation. A missing application, an empty name or a workbook that is no longer
        /// open ends the method without any action.
        /// </summary>
        private static void RestoreInvalidDataCircles(string workbookName, string sheetName)
        {
            Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
            if (xlApp == null || string.IsNullOrEmpty(workbookName) || string.IsNullOrEmpty(sheetName))
            {
                return;
            }

            Workbook workbook = null;
            Worksheet worksheet = null;
            try
            {
                // Workbooks[name] throws when no open workbook has that name; the catch then
                // returns quietly.
                workbook = xlApp.Workbooks[workbookName];
            }
            catch
            {
                return;
            }

            if (workbook == null)
            {
                return;
            }

            // Unlike the workbook lookup, a failed sheet lookup is not caught here, so its
            // exception reaches whatever invoked the callback.
            worksheet = workbook.Worksheets[sheetName] as Worksheet;
            if (worksheet == null)
            {
                return;
            }

            // The workbook and then the sheet are activated before CircleInvalid, which leaves the
            // user looking at the sheet whose circles were restored.
            workbook.Activate();
            worksheet.Activate();
            worksheet.CircleInvalid();
        }

        /// <summary>
        /// Counterpart of RestoreInvalidDataCircles: it removes all circles from the named sheet
        /// without activating anything. Lookup or clearing errors are logged and rethrown, so
        /// whatever invoked the callback sees the failure.
        /// </summary>
        private static void ClearInvalidDataCircles(string workbookName, string sheetName)
        {
            Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
            if (xlApp == null || string.IsNullOrEmpty(workbookName) || string.IsNullOrEmpty(sheetName))
            {
                return;
            }

            try
            {
                Workbook workbook = xlApp.Workbooks[workbookName];
                // The null-conditional calls skip quietly when a lookup yields null.
                Worksheet worksheet = workbook?.Worksheets[sheetName] as Worksheet;
                worksheet?.ClearCircles();
            }
            catch (Exception ex)
            {
                LogHelper.Info("回滚数据有效性标记失败: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// 将剪切板中的图片作为截图批注插入到当前活动单元格。
        /// 调用流程：定位活动单元格 → 保存图片到临时文件 → 创建批注 → 调整批注大小。
        /// </summary>
        public static void InsertImageAsComment()
        {
            string undoToken = null;
            Range targetRange = null;
            Worksheet targetSheet = null;
            Image image = null;
            // Path of the temporary PNG; once set, the finally block deletes it on every exit.
            string filePath = null;

            try
            {
                Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                targetRange = xlApp.ActiveCell;
                // A null active cell stops the method here, before any undo group is opened.
                if (targetRange == null)
                {
                    MessageBox.Show("请先选择一个单元格。");
                    return;
                }

                // Checking ContainsImage first means an empty clipboard never opens an undo group.
                if (Clipboard.ContainsImage())
                {
                    undoToken = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = undoToken;
                    targetSheet = targetRange.Worksheet;
                    // Each early exit after Begin aborts and clears the token, so no empty undo
                    // step is left behind.
                    if (targetSheet == null)
                    {
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                        MessageBox.Show("无法获取当前工作表，请重新选择单元格后重试。");
                        return;
                    }
                    // The target cell and the sheet's shapes are both recorded, because the
                    // comment box is itself a shape on the sheet.
                    UnDoManager.SnapshotRange(
                        undoToken,
                        targetSheet.Name,
                        targetRange,
                        UnDoOperationType.Sheet_Range,
                        null,
                        false, true, true, true, true, true, false, false, false, true, true, false, false, false);
                    UnDoManager.SnapshotWorksheetShapes(undoToken, targetSheet);
                    if (!UnDoManager.CanRestoreExactly(undoToken, out string snapshotFailure))
                    {
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                        MessageBox.Show($"无法创建完整的截图批注撤销快照：{snapshotFailure}", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // The image is read only after the snapshot has proved complete; a null image
                    // aborts the group.
                    image = Clipboard.GetImage();
                    if (image == null)
                    {
                        UnDoManager.Abort(undoToken);
                        undoToken = null;
                        MessageBox.Show("剪切板中的图片读取失败。");
                        return;
                    }

                    // GetTempFileName creates an empty file; saving the PNG over it lets
                    // Fill.UserPicture load the picture from disk.
                    filePath = Path.GetTempFileName();
                    image.Save(filePath, ImageFormat.Png);

                    // The picture becomes the fill of the new comment's shape, so the comment box
                    // shows the screenshot.
                    Microsoft.Office.Interop.Excel.Shape commentShape = targetRange.AddComment(Type.Missing).Shape;
                    commentShape.Fill.UserPicture(filePath);
                    // Aspect locking is turned off before Width and Height are set, so setting the
                    // second dimension does not rescale the first.
                    commentShape.LockAspectRatio = MsoTriState.msoFalse;
                    // Each side is half the image's pixel size, computed by integer division
                    // before the cast: an 801 x 600 image gives a 400 x 300 comment.
                    commentShape.Width = (float)(image.Width / 2);
                    commentShape.Height = (float)(image.Height / 2);
                    UnDoManager.Commit(undoToken, "撤销 插入截图批注 操作");
                    undoToken = null;
                }
                else
                {
                    MessageBox.Show("剪切板中没有图片。");
                }
            }
            catch (Exception ex)
            {
                // Unlike the early exits, an exception after Begin commits whatever was
                // snapshotted.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    UnDoManager.Commit(undoToken, "撤销 未完成的插入截图批注 操作");
                }

                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "InsertImageAsComment",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "截图批注"
                };
                ExceptionHandler.LogException(error);
            }
            finally
            {
                // The bitmap is disposed whether or not the comment was created.
                if (image != null)
                {
                    image.Dispose();
                }

                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    // A failed delete is only logged, so cleanup cannot replace the original
                    // exception or outcome.
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception deleteEx)
                    {
                        LogHelper.Info("删除截图批注临时图片失败: " + deleteEx.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 按数据类型与数量在选区中生成随机数据（仅供参考）。
        /// </summary>
        public static void GenerateRandomData(string dataType = "name", int gender = 0, int singleCellCount = 10, string rangeAddress = null)
        {
            GenerateRandomDataImpl(dataType, gender, singleCellCount, rangeAddress);
        }

        /// <summary>
        /// Maps a type key to a generator call. The key is trimmed and lower-cased, so " Name " and
        /// "NAME" both select names, while a null or unknown key yields an empty list. Only the
        /// name generator receives gender.
        /// </summary>
        private static List<string> GetRandomDataByType(RandomGenerator generator, string dataType, int count, int gender)
        {
            switch ((dataType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "name":
                    return generator.GenerateRandomName(count, gender);
                case "phone":
                    return generator.GenerateRandomPhone(count);
                case "id":
                    return generator.GenerateRandomIDCard(count);
                case "province":
                    return generator.GenerateRandomProvince(count);
                case "education":
                    return generator.GenerateRandomEducation(count);
                default:
                    return new List<string>();
            }
        }

        /// <summary>
        /// Uses the same key normalisation and the same keys as GetRandomDataByType, so each
        /// generator type has a matching column header; unknown keys fall back to a generic header.
        /// </summary>
        private static string GetHeaderByType(string dataType)
        {
            switch ((dataType ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "name":
                    return "姓名";
                case "phone":
                    return "手机号";
                case "id":
                    return "身份证号";
                case "province":
                    return "省份";
                case "education":
                    return "学历";
                default:
                    return "数据";
            }
        }

        /// <summary>
        /// Asks the user for a count, with 10 as the prefilled answer. For example, "25" returns
        /// 25, while "abc", "0" or "-3" show an error box and return 0, so 0 is the only result
        /// that means no usable count.
        /// </summary>
        private static int GetRandomDataCount(string dataType)
        {
            string displayName = GetHeaderByType(dataType);
            string inputText = Microsoft.VisualBasic.Interaction.InputBox(
                $"请输入生成随机{displayName}的数量：",
                "输入数据",
                "10");

            // Cancel in Interaction.InputBox returns an empty string, so cancelling ends here like
            // a blank entry, with no message.
            if (string.IsNullOrWhiteSpace(inputText))
            {
                return 0;
            }

            if (!int.TryParse(inputText, out int count) || count <= 0)
            {
                MessageBox.Show("请输入有效的正整数！", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }

            return count;
        }

        /// <summary>
        /// 打开右侧任务窗格，展示"随机数据"面板。
        /// </summary>
        public static void MainRandomData()
        {
            try
            {
                WindowTask.TriggerAdvancedQuery(
                    "生成随机数据",
                    () => RandomModelTool.RandomDataUserControl(),
                    TaskPaneSizeType.MiddleHight,
                    MsoCTPDockPosition.msoCTPDockPositionRight,
                    MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                    0);
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "MainRandomData",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "生成随机数"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 打开右侧任务窗格，展示"随机数值"工具（生成数值随机数）。
        /// 若窗格控件为空则静默跳过，不弹窗。
        /// </summary>
        public static void ShowRandomNumericValue()
        {
            try
            {
                // The control is built before the pane call and handed over through a lambda that
                // returns this same instance; a null control skips the pane with no message.
                UserControl userControl = RandomNumericValueTool.GetRandomNumericValue();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery(
                        "生成随机数值",
                        () => userControl,
                        TaskPaneSizeType.MiddleHight,
                        MsoCTPDockPosition.msoCTPDockPositionRight,
                        MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                        0);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "ShowRandomNumericValue",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "生成随机数值"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 打开右侧任务窗格，展示"段落编号"面板，对选中单元格的文本进行编号。
        /// </summary>
        public static void SmartTextNumbering()
        {
            try
            {
                var xlApp = ExcelHandler.Instance.xlApp;

                // The pattern variable is used only for the type test; a chart sheet or no active
                // sheet gets a prompt instead of the pane.
                if (!(xlApp.ActiveSheet is Worksheet sheet))
                {
                    System.Windows.Forms.MessageBox.Show("请先选择一个工作表。");
                    return;
                }

                // A selection such as a shape or a chart is not a Range and gets its own prompt.
                if (!(xlApp.Selection is Range))
                {
                    System.Windows.Forms.MessageBox.Show("请先选择一个或多个单元格。");
                    return;
                }

                WindowTask.TriggerAdvancedQuery(
                    "段落编号",
                    () => SmartTextNumberingUserControl.CreateControl(),
                    TaskPaneSizeType.MiddleHight,
                    MsoCTPDockPosition.msoCTPDockPositionRight,
                    MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                    0);
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "SmartTextNumbering",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "智能文本序号"
                };
                ExceptionHandler.LogException(error);
                // Unlike most handlers here, this one also shows the error to the user after
                // logging it.
                System.Windows.Forms.MessageBox.Show("发生错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 重新计算当前工作表。
        /// </summary>
        public static void ShowRecalculateSheet()
        {
            try
            {
                // The error code logged below is RecalculateSheetSheet rather than the method
                // name, so log searches need that string.
                MiravikSheet.RecalculateSheetSheet();
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "RecalculateSheetSheet",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "重新计算表"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 入口方法，内部转发到 ShowYiJianMeiHuaV2。
        /// </summary>
        public static void ShowYiJianMeiHua()
        {
            ShowYiJianMeiHuaV2();
        }

        /// <summary>
        /// 打开右侧任务窗格，展示"一键美化"面板。
        /// </summary>
        public static void ShowYiJianMeiHuaV2()
        {
            try
            {
                UserControl userControl = OneClickBeautification.GetOneClickBeautification();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery(
                        "一键美化",
                        () => userControl,
                        TaskPaneSizeType.MiddleHight,
                        MsoCTPDockPosition.msoCTPDockPositionRight,
                        MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                        0);
                }
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "ShowYiJianMeiHuaV2",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "一键美化"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 打开右侧任务窗格，展示"美化设置"面板。
        /// </summary>
        public static void ShowBeautifulTableSettings()
        {
            try
            {
                UserControl userControl = Miravik.Excel.Component.ExcelWebPageHelper.BeautifulTableSettingsUserControl();
                if (userControl != null)
                {
                    WindowTask.TriggerAdvancedQuery(
                        "美化设置",
                        () => userControl,
                        TaskPaneSizeType.MiddleHight,
                        MsoCTPDockPosition.msoCTPDockPositionRight,
                        MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                        0);
                }
            }
            catch (Exception ex)
            {
                // Logged under the same module name as the one-click panel but with its own error
                // code.
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "ShowBeautifulTableSettings",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "一键美化"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 打开右侧任务窗格，展示"数值精度"工具。
        /// </summary>
        public static void ShowNumericRounder()
        {
            try
            {
                WindowTask.TriggerAdvancedQuery(
                    "数值精度",
                    () => Miravik.Excel.Component.ExcelWebPageHelper.NumberToDecimalUserControl(),
                    TaskPaneSizeType.MiddleHight,
                    MsoCTPDockPosition.msoCTPDockPositionRight,
                    MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                    0);
            }
            catch (Exception ex)
            {
                // The error code NumRounder differs from the method name.
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "NumRounder",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "数值精度"
                };
                ExceptionHandler.LogException(error);
            }
        }

        /// <summary>
        /// 打开右侧任务窗格，以内嵌 WebView2 的方式展示"联系客服"页面。
        /// </summary>
        public static void ShowLiveHelp()
        {
            // This method has no try/catch, so a failure while building the pane or resolving the
            // local HTML page propagates to the caller.
            WindowTask.TriggerAdvancedQuery(
                "大眼夹Excel助手客服",
                () => { return new WebViewUserControl(MiravikInfo.GetLocalUrl(@"PublishHtml\LiveHelp.html")); },
                TaskPaneSizeType.Small,
                MsoCTPDockPosition.msoCTPDockPositionRight,
                MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                0);
        }

        /// <summary>
        /// 打开"帮助文档"窗体。
        /// </summary>
        public static void ShowHelpDocument()
        {
            PublicHelperLink.ShowPublicHelperLinkForm();
        }

        /// <summary>
        /// 打开学院页面。
        /// </summary>
        public static void ShowCostSchool()
        {
            WebPageHelper.ShowCostSchool();
        }

        /// <summary>
        /// 打开右侧任务窗格，展示"填充序号"面板。
        /// </summary>
        public static void GetNumberTextGenerate()
        {
            try
            {
                WindowTask.TriggerAdvancedQuery(
                    "填充序号",
                    () => NumberTextGenerate.GetNumberTextGenerate(),
                    TaskPaneSizeType.MiddleHight,
                    MsoCTPDockPosition.msoCTPDockPositionRight,
                    MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                    0);
            }
            catch (Exception ex)
            {
                ErrorInfo error = new ErrorInfo
                {
                    ErrorCode = "NumberTextGenerate",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Module = "填充序号"
                };
                ExceptionHandler.LogException(error);
                System.Windows.Forms.MessageBox.Show("发生错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 打开关于作者页面。
        /// </summary>
        public static void ShowAboutAuthor()
        {
            WebPageHelper.AboutAuthor();
        }

        /// <summary>
        /// 打开快捷收藏。
        /// </summary>
        public static void GetFastCollection()
        {
            // Uses the shorter overload of TriggerAdvancedQuery, which passes only the title, the
            // factory and the size.
            WindowTask.TriggerAdvancedQuery("我的功能", () => FastCollection.GetFastCollection(), TaskPaneSizeType.Small);
        }

        /// <summary>
        /// 打开"设置密码"界面，供账号设置/修改本机注册账号密码。
        /// </summary>
        public static void ChangePwd()
        {
            // Passes the value of Users.GetMac() and the version string; the return value of the
            // call is not used.
            UserAuthService.ShowPasswordResetAsync(Users.GetMac(), null, MiravikInfo.Version);
        }

        /// <summary>
        /// Reports whether the entire row containing the cell is hidden; a null cell gives false.
        /// The Hidden value is passed to ReadRFunctionComBool with false as the fallback argument.
        /// </summary>
        private static bool IsRangeRowHidden(Range cell)
        {
            Range rowRange = null;
            rowRange = cell?.EntireRow;
            return rowRange != null && ReadRFunctionComBool(rowRange.Hidden, false);
        }

        /// <summary>
        /// Builds an A1-style address from row and column numbers. For example, rows 2 to 5 and
        /// columns 1 to 3 give "A2:C5", provided ColLetters maps 1 to A and 3 to C.
        /// </summary>
        private static Range CreateRFunctionWorksheetRange(Worksheet worksheet, int startRow, int startColumn, int endRow, int endColumn)
        {
            string startAddress = ExcelUtil.ColLetters(startColumn) + startRow.ToString();
            string endAddress = ExcelUtil.ColLetters(endColumn) + endRow.ToString();
            return worksheet.Range[startAddress + ":" + endAddress, Type.Missing];
        }

        /// <summary>
        /// 规范选区中的标点符号。
        /// </summary>
        public static void StandardPunctuation()
        {
            Miravik.Excel.Common.StandardPunctuationExcelExecutor.Execute();
        }

        /// <summary>
        /// 返回 Range 的单元格总数；读取失败时返回 long.MaxValue 触发兜底阈值。
        /// </summary>
        private static long GetRangeCellCount(Range range)
        {
            // A null range counts as zero cells, while a failed read counts as long.MaxValue, so
            // any size limit rejects a range whose size cannot be read.
            if (range == null) return 0L;
            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("RFunctionParameters.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 获取 dimensionRange 的行数或列数（row/col）。读取异常时返回 fallback。
        /// </summary>
        private static long GetRangeDimensionCount(Range dimensionRange, string dimensionName, long fallback)
        {
            // A null range and a failed read both return the caller's fallback, so the caller
            // decides whether an unknown size counts as small or large.
            if (dimensionRange == null) return fallback;
            try
            {
                return ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("RFunctionParameters.GetRangeDimensionCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }
    }
}
