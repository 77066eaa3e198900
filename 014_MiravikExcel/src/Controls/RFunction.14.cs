/*
 * Exposes Excel operations as static entry points that each report back as a string: either a
 * status message or a compact JSON object. Exceptions are caught inside each method and turned
 * into that string. Saving a sheet and both comment tools wrap their Excel changes in an undo
 * session on UnDoManager, which is begun, snapshotted, then committed or aborted. The
 * insert-report calls share static state in ExcelInsertHelper (HeaderData, TableData, FooterData).
 * That state is filled by the Set*Range calls, so ranges must be set before a preview is
 * generated. The composite methods chain those calls and stop at the first result that is not
 * exactly "执行成功".
 */
using System;
using System.Linq;
using Miravik.Excel.Component;
using Microsoft.Office.Interop.Excel;
using System.IO;
using Miravik.Excel.RangeEngine;
using Miravik.Controls.Excel;
using Miravik.Model;
using Miravik.Common;
using Miravik.Mix.Common;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// 实现当前支持的函数
    /// </summary>
    public static partial class RFunction
    {
        /// <summary>
        /// 统一使用：将当前sheet保存为新文件（引擎函数）
        /// </summary>
        /// <param name="location">保存位置：desktop 或 workbook，filePath为空时生效</param>
        /// <param name="filePath">目标文件路径</param>
        /// <returns>返回值</returns>
        public static string SheetManagerSaveAsExecute(string location = "desktop", string filePath = null)
        {
            // A null undoToken means no undo session is open. The catch relies on this to decide
            // whether there is anything to abort, and the token is cleared right after Commit.
            string undoToken = null;
            Workbook originalWorkbook = null;
            Workbook newWorkbook = null;
            Sheets sheets = null;
            Worksheet sheet = null;
            Worksheet tempSheet = null;
            try
            {
                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return "Excel应用程序未初始化";
                }

                // The cast yields null when a chart sheet is active, so that case returns the
                // "unavailable" message instead of throwing.
                tempSheet = xlApp.ActiveSheet as Worksheet;
                originalWorkbook = xlApp.ActiveWorkbook;
                if (tempSheet == null || originalWorkbook == null)
                {
                    return "当前工作簿/工作表不可用";
                }

                string sourceSheetName = tempSheet.Name;
                // Example: with location "Workbook" (case-insensitive) and a saved workbook in
                // folder F, sheet "Sales" goes to F\Sales.xlsx. An unsaved workbook has an empty
                // Path, so it falls back to the desktop like any other location value.
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    if (string.Equals(location, "workbook", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(originalWorkbook.Path))
                    {
                        filePath = Path.Combine(originalWorkbook.Path, sourceSheetName + ".xlsx");
                    }
                    else
                    {
                        filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), sourceSheetName + ".xlsx");
                    }
                }

                // Elapsed time starts here, so the reported seconds cover creating, copying and
                // saving the new workbook but not path resolution.
                DateTime startTimeUseIt = DateTime.Now;
                // xlWBATWorksheet creates a workbook with exactly one worksheet. That placeholder
                // is needed as the copy target and is deleted below.
                newWorkbook = xlApp.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                if (newWorkbook == null)
                {
                    throw new InvalidOperationException("另存文件创建失败，未修改原工作簿。");
                }

                // The undo session starts only once the new workbook exists. If the snapshot
                // cannot be exact, the helper closes the new workbook and rethrows. undoToken is
                // still null at that point, so the catch's abort does nothing more.
                undoToken = BeginAiCreatedWorkbookUndo(xlApp, originalWorkbook, newWorkbook, "工作表另存为");

                sheets = newWorkbook.Worksheets;
                sheet = sheets[1] as Worksheet;
                // Copy(before) inserts the copy ahead of the placeholder, so the copy becomes
                // sheets[1] and the placeholder, still referenced by `sheet`, moves to index 2.
                tempSheet.Copy(sheet);

                // The current DisplayAlerts value is saved so the delete confirmation dialog is
                // suppressed, then restored in the finally even if the delete throws.
                bool displayAlerts = xlApp.DisplayAlerts;
                try
                {
                    xlApp.DisplayAlerts = false;
                    try
                    {
                        if (sheet != null)
                        {
                            sheet.Delete();
                        }
                        sheet = null;
                    }
                    catch (Exception deleteSheetEx)
                    {
                        // A failed delete is only logged. The save still proceeds and the file
                        // would then contain the placeholder sheet as well.
                        LogHelper.Error("删除临时工作表失败: " + deleteSheetEx.Message, deleteSheetEx);
                    }
                }
                finally
                {
                    RestoreDisplayAlerts(xlApp, displayAlerts, "AI 工作表另存");
                }

                // After the placeholder is gone, the copy is back at index 1. Renaming matters
                // when names collide: a source named "Sheet1" is copied as "Sheet1 (2)" beside the
                // placeholder and regains "Sheet1" here.
                Worksheet renamedSheet = sheets[1] as Worksheet;
                renamedSheet.Name = sourceSheetName;

                // SaveCopyAs writes the file but leaves newWorkbook open and unsaved in Excel.
                // Commit then closes the undo session, and the token is nulled so a later
                // exception cannot abort it.
                newWorkbook.SaveCopyAs(filePath);
                UnDoManager.Commit(undoToken, "撤销 工作表另存为 操作");
                undoToken = null;
                TimeSpan allTime = DateTime.Now - startTimeUseIt;

                // Seconds use two decimals, e.g. 1.234 s elapsed is shown as "1.23s".
                return $"执行成功，文件：{filePath}，耗时{allTime.TotalSeconds:f2}s";
            }
            catch (Exception ex)
            {
                // Any failure after the session began closes the new workbook without saving,
                // reactivates the original and aborts the session. The exception message becomes
                // the return value.
                AbortAiCreatedWorkbookUndo(ref undoToken, originalWorkbook, newWorkbook);
                return ex.Message;
            }
        }

        /// <summary>
        /// Opens an undo session and stores its token in UnDoManager.token. It records the created
        /// workbook against its owner, plus the window view, and insists that CanRestoreExactly
        /// passes. The token is returned only when every step succeeds.
        /// </summary>
        private static string BeginAiCreatedWorkbookUndo(Application app, Workbook ownerWorkbook, Workbook createdWorkbook, string operationName)
        {
            string token = UnDoManager.Begin("IxmeZo");
            UnDoManager.token = token;
            try
            {
                UnDoManager.SnapshotCreatedWorkbook(token, ownerWorkbook, createdWorkbook);
                UnDoManager.SnapshotWindowView(token, app);

                string unavailableReason;
                if (!UnDoManager.CanRestoreExactly(token, out unavailableReason))
                {
                    throw new InvalidOperationException("无法创建" + operationName + "的完整撤销快照：" + unavailableReason);
                }

                return token;
            }
            catch
            {
                // Each cleanup step has its own empty catch, so a failure closing the workbook
                // still lets the owner be reactivated and the token aborted. The bare `throw;`
                // rethrows the original exception.
                try
                {
                    if (createdWorkbook != null)
                    {
                        createdWorkbook.Close(false, Type.Missing, Type.Missing);
                    }
                }
                catch
                {
                }
                try
                {
                    if (ownerWorkbook != null)
                    {
                        ownerWorkbook.Activate();
                    }
                }
                catch
                {
                }
                UnDoManager.Abort(token);
                throw;
            }
        }

        /// <summary>
        /// Does nothing for a null or empty token, covering both "never begun" and "already
        /// committed". The ref parameter lets it clear the caller's token so a second call is
        /// harmless.
        /// </summary>
        private static void AbortAiCreatedWorkbookUndo(ref string undoToken, Workbook ownerWorkbook, Workbook createdWorkbook)
        {
            if (string.IsNullOrEmpty(undoToken))
            {
                return;
            }
            try
            {
                if (createdWorkbook != null)
                {
                    createdWorkbook.Close(false, Type.Missing, Type.Missing);
                }
            }
            catch
            {
            }
            try
            {
                if (ownerWorkbook != null)
                {
                    ownerWorkbook.Activate();
                }
            }
            catch
            {
            }
            UnDoManager.Abort(undoToken);
            undoToken = null;
        }

        /// <summary>
        /// 统一使用：获取工作表名字和是否显示工作表列表（引擎函数）
        /// </summary>
        /// <returns>返回值</returns>
        public static string SheetManagerGetSheetListExecute()
        {
            // Returns JSON such as
            // {"success":true,"sheetList":[{"name":"Sheet1","visible":true}]}. Every failure path
            // also returns JSON with success false and a message.
            Sheets sheets = null;

            try
            {
                Application app = ExcelHandler.Instance.xlApp;
                Workbook book = app?.ActiveWorkbook;
                if (app == null || book == null)
                {
                    return "{\"success\":false,\"message\":\"Excel应用程序未初始化\"}";
                }

                JArray sheetArray = new JArray();
                sheets = book.Sheets;
                int count = sheets.Count;

                // Sheets is 1-based and also contains chart sheets. For those the Worksheet cast
                // gives null, reading Name throws, and the catch logs and skips just that entry.
                for (int i = 1; i <= count; i++)
                {
                    Worksheet sheet = null;
                    try
                    {
                        sheet = sheets[i] as Worksheet;
                        // "visible" is true only for xlSheetVisible. Both hidden and very-hidden
                        // sheets report false.
                        JObject item = new JObject
                        {
                            ["name"] = sheet.Name,
                            ["visible"] = sheet.Visible == XlSheetVisibility.xlSheetVisible
                        };
                        sheetArray.Add(item);
                    }
                    catch (Exception itemEx)
                    {
                        LogHelper.Error("读取工作表列表失败: " + itemEx.Message, itemEx);
                    }
                }

                return new JObject
                {
                    ["success"] = true,
                    ["sheetList"] = sheetArray
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString(Formatting.None);
            }
        }

        #region excelInsert 表格数据插入相关函数（全部拆分为独立调用单元）

        /// <summary>
        /// 设置表头区域（直接选中地址）
        /// </summary>
        /// <param name="headerRangeAddress">表头区域地址（如A1:C3）</param>
        /// <returns>执行结果</returns>
        public static string ExcelInsertSetHeaderRangeExecute(string headerRangeAddress)
        {
            // Resolves the address through ExcelRangeHelper and selects it, then calls
            // SetHeaderRange with no arguments, so the range reaches that helper only through the
            // current selection. The COM range is released in the finally on every path.
            Range range = null;

            try
            {
                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return "Excel应用程序未初始化";
                }

                if (string.IsNullOrWhiteSpace(headerRangeAddress))
                {
                    return "headerRangeAddress不能为空";
                }

                range = ExcelRangeHelper.GetRangeFromAddress(xlApp, headerRangeAddress);
                if (range == null)
                {
                    return "表头区域无效";
                }

                // 仍然保留 Select 行为，保证当前函数的副作用一致
                range.Select();
                // Success is judged only by the helper returning a non-blank string. Its content
                // is ignored.
                string result = ExcelInsertHelper.SetHeaderRange();
                return string.IsNullOrWhiteSpace(result) ? "执行失败" : "执行成功";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 设置表格区域（直接选中地址）
        /// </summary>
        /// <param name="tableRangeAddress">表格区域地址（如A5:Z100）</param>
        /// <returns>执行结果</returns>
        public static string ExcelInsertSetTableRangeExecute(string tableRangeAddress)
        {
            // Same flow as the header setter, but SetTableRange runs on the selected address.
            // TableData must be present before any preview can be generated.
            Range range = null;

            try
            {
                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return "Excel应用程序未初始化";
                }

                if (string.IsNullOrWhiteSpace(tableRangeAddress))
                {
                    return "tableRangeAddress不能为空";
                }

                range = ExcelRangeHelper.GetRangeFromAddress(xlApp, tableRangeAddress);
                if (range == null)
                {
                    return "表格区域无效";
                }

                // Selecting first is required because SetTableRange takes no range argument.
                range.Select();
                string result = ExcelInsertHelper.SetTableRange();
                return string.IsNullOrWhiteSpace(result) ? "执行失败" : "执行成功";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 生成报表预览
        /// </summary>
        /// <param name="interval">间隔</param>
        /// <param name="mode">行/列</param>
        /// <returns>预览数据</returns>
        public static string ExcelInsertGeneratePreviewExecute(int interval = 1, string mode = "row")
        {
            // Builds a preview from the ranges already stored in ExcelInsertHelper and returns it
            // as JSON under "preview". It needs TableData plus at least one of HeaderData or
            // FooterData. interval is forwarded unchecked.
            try
            {
                // Only "column" (case-insensitive) selects column mode. Anything else, including
                // null or a misspelling, falls back to row mode.
                bool isRow = !string.Equals(mode, "column", StringComparison.OrdinalIgnoreCase);

                if (ExcelInsertHelper.TableData == null)
                {
                    return "{\"success\":false,\"message\":\"请先设置表格区域\"}";
                }

                if (ExcelInsertHelper.HeaderData == null && ExcelInsertHelper.FooterData == null)
                {
                    return "{\"success\":false,\"message\":\"表头和表尾至少需要设置一个\"}";
                }

                var preview = ExcelInsertHelper.GeneratePreview(interval, isRow);

                return new JObject
                {
                    ["success"] = true,
                    ["preview"] = JToken.FromObject(preview)
                }.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString(Formatting.None);
            }
        }

        // 以下为具体调用封装 ----------------------------------------------------

        /// <summary>
        /// 仅生成预览：row interval=1
        /// </summary>
        public static string ExcelInsertPreviewRowInterval1Execute()
            => ExcelInsertGeneratePreviewExecute(1, "row");

        /// <summary>
        /// 仅生成预览：column interval=1
        /// </summary>
        public static string ExcelInsertPreviewColumnInterval1Execute()
            => ExcelInsertGeneratePreviewExecute(1, "column");

        /// <summary>
        /// Each wrapper fixes interval and mode and forwards the three optional addresses unchanged
        /// to ExcelInsertGenerateSheetExecute.
        /// </summary>
        public static string ExcelInsertGenerateRowInterval1Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
            => ExcelInsertGenerateSheetExecute(1, "row", headerRangeAddress, tableRangeAddress, footerRangeAddress);

        /// <summary>
        /// 完整流程：row interval=2
        /// </summary>
        public static string ExcelInsertGenerateRowInterval2Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
            => ExcelInsertGenerateSheetExecute(2, "row", headerRangeAddress, tableRangeAddress, footerRangeAddress);

        /// <summary>
        /// 完整流程：column interval=1
        /// </summary>
        public static string ExcelInsertGenerateColumnInterval1Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
            => ExcelInsertGenerateSheetExecute(1, "column", headerRangeAddress, tableRangeAddress, footerRangeAddress);

        /// <summary>
        /// 仅生成预览：row interval=2
        /// </summary>
        public static string ExcelInsertPreviewRowInterval2Execute()
            => ExcelInsertGeneratePreviewExecute(2, "row");

        /// <summary>
        /// 仅生成预览：column interval=2
        /// </summary>
        public static string ExcelInsertPreviewColumnInterval2Execute()
            => ExcelInsertGeneratePreviewExecute(2, "column");

        /// <summary>
        /// 完整流程：column interval=2
        /// </summary>
        public static string ExcelInsertGenerateColumnInterval2Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
            => ExcelInsertGenerateSheetExecute(2, "column", headerRangeAddress, tableRangeAddress, footerRangeAddress);

        /// <summary>
        /// 完整流程：row interval=3
        /// </summary>
        public static string ExcelInsertGenerateRowInterval3Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
            => ExcelInsertGenerateSheetExecute(3, "row", headerRangeAddress, tableRangeAddress, footerRangeAddress);



        /// <summary>
        /// 完整流程：column interval=3
        /// </summary>
        public static string ExcelInsertGenerateColumnInterval3Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
            => ExcelInsertGenerateSheetExecute(3, "column", headerRangeAddress, tableRangeAddress, footerRangeAddress);

        /// <summary>
        /// 批量设置表头、表格、表尾区域（一键设置）
        /// </summary>
        /// <param name="headerRangeAddress">表头区域地址，可为null</param>
        /// <param name="tableRangeAddress">表格区域地址，可为null</param>
        /// <param name="footerRangeAddress">表尾区域地址，可为null</param>
        /// <returns>执行结果</returns>
        public static string ExcelInsertSetRangesExecute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
        {
            // Addresses are applied in order: header, table, footer. A blank address is skipped,
            // so whatever ExcelInsertHelper stored from an earlier call stays in effect. The first
            // result that is not exactly "执行成功" is returned at once, so later ranges are not set.
            if (!string.IsNullOrWhiteSpace(headerRangeAddress))
            {
                string headerResult = ExcelInsertSetHeaderRangeExecute(headerRangeAddress);
                if (!string.Equals(headerResult, "执行成功", StringComparison.OrdinalIgnoreCase))
                {
                    return headerResult;
                }
            }

            if (!string.IsNullOrWhiteSpace(tableRangeAddress))
            {
                string tableResult = ExcelInsertSetTableRangeExecute(tableRangeAddress);
                if (!string.Equals(tableResult, "执行成功", StringComparison.OrdinalIgnoreCase))
                {
                    return tableResult;
                }
            }

            if (!string.IsNullOrWhiteSpace(footerRangeAddress))
            {
                // Example: header "A1:C1" succeeds, table is blank and skipped, and the footer
                // fails. The footer's message is returned, while the header setting already
                // applied remains.
                string footerResult = ExcelInsertSetFooterRangeExecute(footerRangeAddress);
                if (!string.Equals(footerResult, "执行成功", StringComparison.OrdinalIgnoreCase))
                {
                    return footerResult;
                }
            }

            return "执行成功";
        }

        /// <summary>
        /// 一键设置后预览：ranges -> preview
        /// </summary>
        public static string ExcelInsertSetRangesAndPreviewRowInterval1Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
        {
            // Preview runs only after all non-blank ranges were set successfully. Otherwise the
            // range setter's own message is returned unchanged.
            string rangeSetResult = ExcelInsertSetRangesExecute(headerRangeAddress, tableRangeAddress, footerRangeAddress);
            if (!string.Equals(rangeSetResult, "执行成功", StringComparison.OrdinalIgnoreCase))
            {
                return rangeSetResult;
            }

            return ExcelInsertGeneratePreviewExecute(1, "row");
        }

        /// <summary>
        /// 一键设置后预览：ranges -> preview
        /// </summary>
        public static string ExcelInsertSetRangesAndPreviewColumnInterval1Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
        {
            string rangeSetResult = ExcelInsertSetRangesExecute(headerRangeAddress, tableRangeAddress, footerRangeAddress);
            if (!string.Equals(rangeSetResult, "执行成功", StringComparison.OrdinalIgnoreCase))
            {
                return rangeSetResult;
            }

            return ExcelInsertGeneratePreviewExecute(1, "column");
        }

        /// <summary>
        /// 一键设置后生成：ranges -> row interval 1
        /// </summary>
        public static string ExcelInsertSetRangesAndGenerateRowInterval1Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
        {
            string rangeSetResult = ExcelInsertSetRangesExecute(headerRangeAddress, tableRangeAddress, footerRangeAddress);
            if (!string.Equals(rangeSetResult, "执行成功", StringComparison.OrdinalIgnoreCase))
            {
                return rangeSetResult;
            }

            // The addresses are passed as null because the ranges were just stored by
            // ExcelInsertSetRangesExecute. Generation relies on that shared state.
            return ExcelInsertGenerateSheetExecute(1, "row", null, null, null);
        }

        /// <summary>
        /// 一键设置后生成：ranges -> column interval 1
        /// </summary>
        public static string ExcelInsertSetRangesAndGenerateColumnInterval1Execute(string headerRangeAddress = null, string tableRangeAddress = null, string footerRangeAddress = null)
        {
            string rangeSetResult = ExcelInsertSetRangesExecute(headerRangeAddress, tableRangeAddress, footerRangeAddress);
            if (!string.Equals(rangeSetResult, "执行成功", StringComparison.OrdinalIgnoreCase))
            {
                return rangeSetResult;
            }

            // Column variant of the chain above, also relying on the state just stored.
            return ExcelInsertGenerateSheetExecute(1, "column", null, null, null);
        }

        #endregion

        #region 批注工具AI执行入口

        /// <summary>
        /// 批注工具 AI 入口：把当前批注UI中右侧列批注菜单的核心逻辑暴露给AI复用
        /// </summary>
        /// <param name="prefix">批注前缀</param>
        /// <param name="appendRight">是否拼接右侧批注文本</param>
        /// <param name="shapeType">0圆角矩形、1矩形</param>
        /// <returns>执行结果</returns>
        public static string CommentToolAddRightColumnComment(string prefix = "", bool appendRight = false, int shapeType = 0)
        {
            // Works on the current selection. The visible used part of it, capped at 50000 (the
            // same limit passed to IsRangeTooLarge), bounds the undo snapshot, and the comment
            // action itself runs on Excel's selection.
            string undoToken = null;
            Range range = null;
            Range usedRange = null;
            try
            {
                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return "Excel应用程序未初始化";
                }

                range = xlApp.Selection as Range;
                usedRange = ExcelCommon.UsedVisibleRange(range, 50000L);
                // When the computed range has the same address as the selection, usedRange is
                // replaced by the CloneRangeForOwnedReleaseForAi result before the finally
                // releases it. `range` itself is never released in this method.
                if (range != null && AiRangesReferToSameAddress(usedRange, range))
                {
                    usedRange = CloneRangeForOwnedReleaseForAi(usedRange);
                }
                if (usedRange == null)
                {
                    return "请先选择要添加批注的单元格";
                }

                // The size check runs before any undo work, so an oversized area returns without
                // opening or committing a session.
                if (IsRangeTooLarge(usedRange, 50000L))
                {
                    return "批注添加区域过大，已跳过";
                }

                // The snapshot must precede the change so undo can restore the cells. The token is
                // read back from the shared UnDoManager.token that EnsureUndoToken and
                // SnapshotTargetRange work with.
                EnsureUndoToken();
                SnapshotTargetRange(usedRange, false, false);
                undoToken = UnDoManager.token;

                // A null prefix becomes an empty string. The call receives xlApp rather than
                // usedRange, so it acts on the live selection.
                var result = ExcelPlus.AddRightColumnCommentToSelection(xlApp, prefix ?? "", appendRight, shapeType);
                if (result == null)
                {
                    CommitCommentUndo(undoToken, false, "撤销 批注工具-右侧列批注 操作");
                    return "执行失败";
                }

                // The undo session is committed on every outcome with a success flag. When the
                // helper fails without a message, the text falls back to "执行失败".
                CommitCommentUndo(undoToken, result.Success, "撤销 批注工具-右侧列批注 操作");
                return result.Success ? "执行成功" : (result.Message ?? "执行失败");
            }
            catch (Exception ex)
            {
                CommitCommentUndo(undoToken, false, "撤销 批注工具-右侧列批注 操作");
                return ex.Message;
            }
            finally
            {
                if (usedRange != null) ReleaseComObject(usedRange);
            }
        }

        /// <summary>
        /// 批注工具 AI 入口：删除批注
        /// </summary>
        /// <param name="scope">currentSelection 或 all</param>
        /// <returns>执行结果</returns>
        public static string CommentToolDeleteComments(string scope = "currentSelection")
        {
            // The scope is wrapped in a JObject so ResolveCommentMutationCellsForAi can pick the
            // cells to snapshot, capped at 200000. If it returns null, no snapshot is taken and
            // undoToken stays null, but deletion still runs.
            string undoToken = null;
            Range range = null;
            try
            {
                Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return "Excel应用程序未初始化";
                }

                JObject scopeArgs = new JObject
                {
                    ["scope"] = scope ?? "currentSelection"
                };
                range = ResolveCommentMutationCellsForAi(xlApp, scopeArgs, true, 200000L);
                if (range != null)
                {
                    EnsureUndoToken();
                    SnapshotTargetRange(range, false, false);
                    undoToken = UnDoManager.token;
                }

                // The result is read through dynamic binding, so its shape is checked only at run
                // time inside the inner try.
                dynamic result = ExcelPlus.DeleteNotesAndComments(xlApp, scope ?? "currentSelection");
                try
                {
                    bool success = result.success;
                    CommitCommentUndo(undoToken, success, "撤销 删除批注 操作");
                    // When success is false, a null message falls back to "执行失败". The (string)
                    // cast converts the dynamic message value.
                    return success ? "执行成功" : (string)(result.message ?? "执行失败");
                }
                catch (Exception resultEx)
                {
                    // If the result cannot be read, for example because the success member is
                    // missing, the deletion is treated as successful: it is logged, committed with
                    // true and reported as "执行成功".
                    LogHelper.Info("AI 删除批注解析执行结果失败，保留历史成功兜底: " + resultEx.Message);
                    CommitCommentUndo(undoToken, true, "撤销 删除批注 操作");
                    return "执行成功";
                }
            }
            catch (Exception ex)
            {
                // Exceptions before or during deletion commit the session with false. If no
                // snapshot was taken, undoToken is still null here.
                CommitCommentUndo(undoToken, false, "撤销 删除批注 操作");
                return ex.Message;
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }
        #endregion
    }
}
