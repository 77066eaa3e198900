/*
 * Exposes Excel comment operations as AI tool calls that take plain arguments and return compact
 * JSON strings. Each method packs its arguments into a JObject, replacing nulls with the same
 * defaults the signature declares, hands it to an ExcelPlus routine, and serializes whatever
 * object comes back; exceptions are caught and turned into a {"success":false,"message":...}
 * object. Methods that change comments first resolve the target cells and snapshot them under the
 * shared UnDoManager.token before the change, then commit that undo entry with the operation's
 * success flag. The parameterless shortcut methods at the end forward fixed arguments to the main
 * tool methods.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Excel.Component;

namespace Miravik.Excel.Controls
{
    public static partial class RFunction
    {
        /// <summary>
        /// 获取目标范围内批注的可见性状态（AI工具调用）
        /// </summary>
        /// <param name="scope">目标范围（currentSelection或工作表名称）</param>
        /// <returns>包含批注可见性状态的JSON字符串</returns>
        public static string CommentToolGetVisibility(string scope = "currentSelection")
        {
            // Read-only query, so no cells are resolved and no undo entry is opened.
            try
            {
                // The `??` matters because a C# default parameter value applies only when the
                // argument is omitted, not when a caller passes null explicitly.
                var parameters = new JObject
                {
                    ["scope"] = scope ?? "currentSelection"
                };

                var result = ExcelPlus.GetCommentVisibility(parameters);
                // The ExcelPlus result is passed through as-is; Formatting.None keeps the JSON on
                // one line.
                return JToken.FromObject(result).ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                // Failures are reported inside the JSON payload instead of being thrown to the
                // caller.
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// 切换指定范围内批注的显示/隐藏状态（AI工具调用）
        /// </summary>
        /// <param name="showComments">是否显示批注</param>
        /// <param name="scope">目标范围（currentSelection或工作表名称）</param>
        /// <returns>包含操作结果的JSON字符串</returns>
        public static string CommentToolToggleVisibility(bool showComments = true, string scope = "currentSelection")
        {
            // Stays null until a snapshot is taken, so a failure before that point reaches
            // CommitCommentUndo with a null token.
            string undoToken = null;
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                var parameters = new JObject
                {
                    ["showComments"] = showComments,
                    ["scope"] = scope ?? "currentSelection"
                };

                Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Newtonsoft.Json.Formatting.None);
                }

                // A null range does not stop the operation: ToggleCommentVisibility still runs
                // below, only without an undo snapshot.
                range = ResolveCommentMutationCellsForAi(xlApp, parameters, true, 200000L);
                if (range != null)
                {
                    // EnsureUndoToken runs before the snapshot so that SnapshotTargetRange records
                    // the cells under UnDoManager.token; the token is copied only after the
                    // snapshot.
                    EnsureUndoToken();
                    SnapshotTargetRange(range, false, false);
                    undoToken = UnDoManager.token;
                }
                object result = ExcelPlus.ToggleCommentVisibility(parameters);
                // `success` is read through dynamic, so a result object without that member raises
                // a binder exception, which the catch below handles.
                CommitCommentUndo(undoToken, ((dynamic)result).success, "撤销 批注显示/隐藏 操作");
                return JToken.FromObject(result).ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                // Commits with a false flag; undoToken may still be null here if the exception
                // came before the snapshot.
                CommitCommentUndo(undoToken, false, "撤销 批注显示/隐藏 操作");
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Newtonsoft.Json.Formatting.None);
            }
            finally
            {
                // Releases the COM reference in finally, so both the return path and the exception
                // path reach it.
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 创建批注清单（AI工具调用）
        /// </summary>
        /// <param name="createWhere">创建位置（currentSheet为当前表，newSheet为新工作表，newBook为新工作簿）</param>
        /// <param name="scope">批注搜索范围（currentSelection或工作表名称）</param>
        /// <returns>包含操作结果的JSON字符串</returns>
        public static string CommentToolCreateCommentList(string createWhere = "newSheet", string scope = "currentSelection")
        {
            // Declared outside the try so the catch block can still use the token and the
            // workbooks when it records a partial creation.
            string undoToken = null;
            Microsoft.Office.Interop.Excel.Workbook beforeWorkbook = null;
            Microsoft.Office.Interop.Excel.Workbook afterWorkbook = null;
            Microsoft.Office.Interop.Excel.Range range = null;
            Microsoft.Office.Interop.Excel.Application xlApp = null;

            try
            {
                var parameters = new JObject
                {
                    ["createWhere"] = createWhere ?? "newSheet",
                    ["scope"] = scope ?? "currentSelection"
                };

                xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Newtonsoft.Json.Formatting.None);
                }

                // Captured before the list is built; for "newBook", the new workbook is later
                // detected by comparing the active workbook's name against this one.
                beforeWorkbook = xlApp.ActiveWorkbook;
                // This uses a different resolver from the mutating tools, and here a null range
                // ends the call with a failure.
                range = ResolveCommentToolTargetRangeForAi(xlApp, parameters, 200000L);
                if (range == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "无法获取目标范围" }.ToString(Newtonsoft.Json.Formatting.None);
                }
                // The size limit is checked again on the resolved range. A range that is too large
                // is skipped before any undo session begins, so nothing needs to be committed.
                if (IsRangeTooLarge(range, 200000L)) return new JObject { ["success"] = false, ["message"] = "批注清单统计区域过大，已跳过" }.ToString(Newtonsoft.Json.Formatting.None);

                // Starts an undo session directly with a fixed label instead of calling
                // EnsureUndoToken, then publishes the token to UnDoManager.token for later
                // snapshot calls.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                // For any createWhere other than "newBook", compared case-insensitively, the
                // worksheet collection is snapshotted before the list is written.
                if (!string.Equals(createWhere, "newBook", StringComparison.OrdinalIgnoreCase))
                {
                    UnDoManager.SnapshotWorksheetCollection(undoToken, false);
                }

                object result = ExcelPlus.CreateCommentList(parameters);
                // The new workbook is recognized only by a change in the active workbook's name.
                // If the name is unchanged, or either workbook is null, no workbook snapshot is
                // recorded.
                if (string.Equals(createWhere, "newBook", StringComparison.OrdinalIgnoreCase))
                {
                    afterWorkbook = xlApp.ActiveWorkbook;
                    if (afterWorkbook != null && beforeWorkbook != null && !string.Equals(afterWorkbook.Name, beforeWorkbook.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        UnDoManager.SnapshotCreatedWorkbook(undoToken, beforeWorkbook, afterWorkbook);
                    }
                }
                // The undo label depends on `success`. Clearing undoToken afterwards stops the
                // catch block from committing the same session a second time if serialization
                // below throws.
                UnDoManager.Commit(undoToken, ((dynamic)result).success ? "撤销 创建批注清单 操作" : "撤销 未完成的创建批注清单 操作");
                undoToken = null;
                return JToken.FromObject(result).ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                // Only a session that was begun and not yet committed is closed here.
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (string.Equals(createWhere, "newBook", StringComparison.OrdinalIgnoreCase))
                    {
                        // afterWorkbook is still null if the exception came before it was
                        // assigned, so the current active workbook is read instead.
                        afterWorkbook = afterWorkbook ?? (xlApp == null ? null : xlApp.ActiveWorkbook);
                        if (afterWorkbook != null && beforeWorkbook != null && !string.Equals(afterWorkbook.Name, beforeWorkbook.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            UnDoManager.SnapshotCreatedWorkbook(undoToken, beforeWorkbook, afterWorkbook);
                        }
                    }
                    // Even a failed creation is committed, under the "unfinished" label.
                    UnDoManager.Commit(undoToken, "撤销 未完成的创建批注清单 操作");
                    undoToken = null;
                }
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// 查找替换批注内容（AI工具调用）
        /// </summary>
        /// <param name="findText">查找的文本</param>
        /// <param name="replaceText">替换为的文本</param>
        /// <param name="scope">目标范围</param>
        /// <returns>包含操作结果的JSON字符串</returns>
        public static string CommentToolFindReplace(string findText, string replaceText = "", string scope = "currentSelection")
        {
            // Same resolve, snapshot, run and commit sequence as the visibility toggle. A null
            // findText becomes "" before it reaches FindReplaceComments.
            string undoToken = null;
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                var parameters = new JObject
                {
                    ["findText"] = findText ?? "",
                    ["replaceText"] = replaceText ?? "",
                    ["scope"] = scope ?? "currentSelection"
                };

                Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Newtonsoft.Json.Formatting.None);
                }

                // Uses the same flag and the same 200000 limit as the toggle; when no range is
                // found, the replacement still runs without an undo snapshot.
                range = ResolveCommentMutationCellsForAi(xlApp, parameters, true, 200000L);
                if (range != null)
                {
                    EnsureUndoToken();
                    SnapshotTargetRange(range, false, false);
                    undoToken = UnDoManager.token;
                }
                object result = ExcelPlus.FindReplaceComments(parameters);
                CommitCommentUndo(undoToken, ((dynamic)result).success, "撤销 查找替换批注 操作");
                return JToken.FromObject(result).ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                CommitCommentUndo(undoToken, false, "撤销 查找替换批注 操作");
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Newtonsoft.Json.Formatting.None);
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 管理批注作者（AI工具调用）
        /// </summary>
        /// <param name="authorName">作者名称</param>
        /// <param name="mode">操作模式（默认add）</param>
        /// <param name="scope">目标范围</param>
        /// <returns>包含操作结果的JSON字符串</returns>
        public static string CommentToolManageAuthor(string authorName = "", string mode = "add", string scope = "currentSelection")
        {
            string undoToken = null;
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                // mode falls back to "add" both when it is omitted and when it is passed as null.
                var parameters = new JObject
                {
                    ["authorName"] = authorName ?? "",
                    ["mode"] = mode ?? "add",
                    ["scope"] = scope ?? "currentSelection"
                };

                Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Newtonsoft.Json.Formatting.None);
                }

                range = ResolveCommentMutationCellsForAi(xlApp, parameters, true, 200000L);
                if (range != null)
                {
                    EnsureUndoToken();
                    SnapshotTargetRange(range, false, false);
                    undoToken = UnDoManager.token;
                }
                // The whole parameter object, including authorName and mode, goes to
                // ManageCommentAuthor unchanged.
                object result = ExcelPlus.ManageCommentAuthor(parameters);
                CommitCommentUndo(undoToken, ((dynamic)result).success, "撤销 批注作者管理 操作");
                return JToken.FromObject(result).ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                CommitCommentUndo(undoToken, false, "撤销 批注作者管理 操作");
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Newtonsoft.Json.Formatting.None);
            }
            finally
            {
                if (range != null) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 添加图片批注（AI工具调用）
        /// </summary>
        /// <param name="imageData">图片Base64数据</param>
        /// <param name="scope">目标范围（currentSelection或工作表名称）</param>
        /// <returns>包含操作结果的JSON字符串</returns>
        public static string CommentToolAddPictureComment(string imageData, string scope = "currentSelection")
        {
            // imageData is forwarded as a string; a null value becomes "".
            string undoToken = null;
            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                var parameters = new JObject
                {
                    ["imageData"] = imageData ?? "",
                    ["scope"] = scope ?? "currentSelection"
                };

                Microsoft.Office.Interop.Excel.Application xlApp = ExcelHandler.Instance.xlApp;
                if (xlApp == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "Excel应用程序未初始化" }.ToString(Newtonsoft.Json.Formatting.None);
                }

                // Resolves with the flag false and a lower 50000 limit. Unlike the text-comment
                // tools, a null range here returns a failure and AddPictureComment is never
                // called.
                range = ResolveCommentMutationCellsForAi(xlApp, parameters, false, 50000L);
                if (range == null)
                {
                    return new JObject { ["success"] = false, ["message"] = "无法获取目标范围" }.ToString(Newtonsoft.Json.Formatting.None);
                }

                // The range is known to be non-null at this point, so the snapshot is taken in
                // every case that reaches this line.
                EnsureUndoToken();
                SnapshotTargetRange(range, false, false);
                undoToken = UnDoManager.token;
                object result = ExcelPlus.AddPictureComment(parameters);
                CommitCommentUndo(undoToken, ((dynamic)result).success, "撤销 图片批注 操作");
                return JToken.FromObject(result).ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                CommitCommentUndo(undoToken, false, "撤销 图片批注 操作");
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// 获取剪贴板中的图片（AI工具调用）
        /// </summary>
        /// <returns>包含操作结果和图片数据的JSON字符串</returns>
        public static string CommentToolGetClipboardImage()
        {
            try
            {
                // Takes no parameters and opens no undo entry; the clipboard result is serialized
                // as-is.
                var result = ExcelPlus.GetClipboardImage();
                return JToken.FromObject(result).ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject { ["success"] = false, ["message"] = ex.Message }.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// 显示当前选择的批注（快捷方式）
        /// </summary>
        /// <returns>操作结果</returns>
        public static string CommentToolShowCurrentSelectionExecute()
        {
            // Equivalent to calling CommentToolToggleVisibility(true, "currentSelection").
            return CommentToolToggleVisibility(true, "currentSelection");
        }

        /// <summary>
        /// 隐藏当前选择的批注（快捷方式）
        /// </summary>
        /// <returns>操作结果</returns>
        public static string CommentToolHideCurrentSelectionExecute()
        {
            // Passing false hides the comments, with the same undo handling as the main method.
            return CommentToolToggleVisibility(false, "currentSelection");
        }

        /// <summary>
        /// 删除当前选择的批注（快捷方式）
        /// </summary>
        /// <returns>操作结果</returns>
        public static string CommentToolDeleteCurrentSelectionExecute()
        {
            // Forwards to CommentToolDeleteComments with the current selection as scope.
            return CommentToolDeleteComments("currentSelection");
        }

        /// <summary>
        /// 查看当前选择的批注统计（快捷方式）
        /// </summary>
        /// <param name="rangeAddress">当前选择范围地址（可选）</param>
        /// <returns>操作结果</returns>
        public static string CommentToolStatisticsCurrentSelectionExecute(string rangeAddress = null)
        {
            // rangeAddress is forwarded unchanged, including null when the caller omits it.
            return CommentToolGetStatistics(rangeAddress);
        }

        /// <summary>
        /// 批注清单快捷方式：创建新工作表
        /// </summary>
        /// <returns>操作结果</returns>
        public static string CommentToolCreateListToNewSheetExecute()
        {
            // Always builds the list on a new sheet, which takes the worksheet-collection snapshot
            // branch in CommentToolCreateCommentList.
            return CommentToolCreateCommentList("newSheet", "currentSelection");
        }
    }
}
