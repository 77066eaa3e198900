/*
 * Routes comment-tool actions sent by a web page to Excel comment operations and returns each
 * outcome to the page as a JSON token. Most mutating cases follow the same path: log the payload,
 * resolve a target range (capped at 200000 cells or MAX_COMMENT_INSERT_CELLS), optionally save the
 * payload's fullConfig, then run the operation through ExecuteCommentMutationWithUndo so the
 * change is recorded for undo, show an info or error box, and serialize the result back.
 * CreateCommentList opens and commits its own undo token instead, because it may create a whole
 * new workbook. Unknown actions, and exceptions escaping any case, become a success=false token
 * carrying a message rather than a thrown exception.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Miravik.Mix.Controls;
using Miravik.Mix.Common;
using Miravik.Common;
using Application = Microsoft.Office.Interop.Excel.Application;
using Miravik.License;
using System.Threading.Tasks;
using Miravik.Model;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Miravik.Mix;

#nullable disable

namespace Miravik.Excel.Component
{
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 处理批注工具相关操作
        /// </summary>
        private async static Task<JToken> HandleCommentToolAction(string action, JToken payload, WebViewUserControl form)
        {
            // This try wraps the whole switch, so an exception from any case is turned into a
            // failure token by the catch at the end. That includes runtime binder errors on
            // dynamic results and the rethrow from CreateCommentList.
            try
            {
                // C# string switches compare ordinally and case-sensitively, so the page must send
                // action names exactly as spelled here; anything else falls through to default.
                switch (action)
                {
                    // Statistics only read the sheet, so this case is not wrapped in an undo step
                    // and saves no config.
                    case "GetCommentStatistics":
                        LogHelper.WriteLog("=== GetCommentStatistics 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // A null result means no usable Range could be resolved from the payload
                        // or the selection, and the request is rejected before any counting.
                        var commentStatsRange = ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, 200000L);
                        Range commentStatsUsedRange = null;
                        if (commentStatsRange == null)
                        {
                            LogHelper.Error("当前选择不是Range对象");
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = "请先选择一个单元格范围"
                            });
                        }

                        // Narrowing to used, visible cells lets hidden rows and untouched trailing
                        // cells stay out of the statistics. A null here means nothing is left to
                        // count.
                        commentStatsUsedRange = ExcelCommon.UsedVisibleRange(commentStatsRange, 200000L);
                        if (commentStatsUsedRange == null)
                        {
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = "当前选区没有可统计的已用可见单元格"
                            });
                        }

                        // The count is taken on the narrowed range, so the 200000 limit below
                        // applies to used visible cells rather than to the raw selection. A
                        // selection of a million cells with 1500 used visible ones still passes.
                        long commentStatsCellCount = GetRangeCellCount(commentStatsUsedRange);

                        LogHelper.Info($"选中范围: {commentStatsUsedRange.Address}, 单元格数量: {commentStatsCellCount}");
                        // Oversized areas are refused without a dialog, and the page receives only
                        // the failure message.
                        if (commentStatsCellCount > 200000L)
                        {
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = $"批注统计区域过大，已跳过。当前上限为 {200000L} 个单元格"
                            });
                        }

                        // 调用ExcelPlus的GetCommentStatistics方法
                        ExcelPlus.CommentStatistics commentStats = ExcelPlus.GetCommentStatistics(ExcelHandler.Instance.xlApp, commentStatsUsedRange);

                        // The coverage percentage comes back already computed by ExcelPlus and is
                        // only passed through here.
                        LogHelper.Info($"统计完成: 总单元格={commentStats.TotalCells}, 含批注={commentStats.CellsWithComments}, 无批注={commentStats.CellsWithoutComments}, 覆盖率={commentStats.CommentCoveragePercentage}%");

                        // The page reads these four figures from a nested statistics object, in
                        // camelCase, beside the top-level success and message fields.
                        return JToken.FromObject(new
                        {
                            success = true,
                            statistics = new
                            {
                                totalCells = commentStats.TotalCells,
                                cellsWithComments = commentStats.CellsWithComments,
                                cellsWithoutComments = commentStats.CellsWithoutComments,
                                commentCoveragePercentage = commentStats.CommentCoveragePercentage
                            },
                            message = "统计完成"
                        });

                    // Adding comments uses MAX_COMMENT_INSERT_CELLS rather than the 200000 limit
                    // used by the read and format actions, for both resolving and the count check.
                    case "AddComment":
                        LogHelper.WriteLog("=== AddComment 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // The same limit is passed to the resolver and to UsedVisibleRange, and
                        // the count is checked once more after narrowing.
                        var commentToolTargetRange = ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, MAX_COMMENT_INSERT_CELLS);
                        Range selectedRange = null;

                        if (commentToolTargetRange == null)
                        {
                            LogHelper.Error("当前选择不是Range对象");
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = "请先选择一个单元格范围"
                            });
                        }
                        // An empty result means the selection holds no used visible cells that
                        // could receive a comment.
                        selectedRange = ExcelCommon.UsedVisibleRange(commentToolTargetRange, MAX_COMMENT_INSERT_CELLS);
                        if (selectedRange == null)
                        {
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = "当前选区没有可添加批注的已用可见单元格"
                            });
                        }

                        long selectedCellCount = GetRangeCellCount(selectedRange);

                        LogHelper.Info($"选中范围: {selectedRange.Address}, 单元格数量: {selectedCellCount}");
                        // Unlike the statistics case, an oversized area here also shows a warning
                        // dialog, and the same message text is returned to the page.
                        if (selectedCellCount > MAX_COMMENT_INSERT_CELLS)
                        {
                            var message = $"批注添加区域过大，已跳过。当前上限为 {MAX_COMMENT_INSERT_CELLS} 个单元格";
                            InfoBox.ShowWarning(message);
                            return JToken.FromObject(new
                            {
                                success = false,
                                message
                            });
                        }

                        // A missing commentText key falls back to an empty string, which is then
                        // rejected by the empty check below.
                        string commentText = Convert.ToString(payload["commentText"] ?? "");
                        // shapeType is read with a default of 0 and bounds from 0 to
                        // MAX_COMMENT_SHAPE_TYPE, and is then handed straight to
                        // AddCommentsToRange.
                        int shapeType = ReadBoundedInt(payload, "shapeType", 0, 0, MAX_COMMENT_SHAPE_TYPE);
                        bool appendRight = ReadBool(payload, "appendRight", false);

                        LogHelper.Info($"参数解析: commentText='{commentText}', shapeType={shapeType}, appendRight={appendRight}");

                        // Text is validated only after the range checks, so an oversized selection
                        // reports its size before an empty comment is reported.
                        if (string.IsNullOrEmpty(commentText))
                        {
                            LogHelper.Error("批注内容为空");
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = "批注内容不能为空"
                            });
                        }

                        LogHelper.Info("参数验证通过，开始调用ExcelPlus.AddCommentsToRange");

                        // 保存批注配置
                        if (payload["fullConfig"] != null)
                        {
                            // Config is saved before the mutation runs, so it persists even if
                            // adding the comments later fails or throws.
                            SaveCommentConfig(payload["fullConfig"]);
                        }

                        // ExecuteCommentMutationWithUndo gets the application, the payload, the
                        // range to record, a label for the undo step and the operation to run. It
                        // also gets a predicate that judges the returned value, which here counts
                        // as success only when at least one comment was added. Its return value is
                        // the operation's own result, the int count.
                        int addedCount = ExecuteCommentMutationWithUndo(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            selectedRange,
                            "添加批注",
                            () => ExcelPlus.AddCommentsToRange(ExcelHandler.Instance.xlApp, selectedRange, commentText, shapeType),
                            count => count > 0);

                        LogHelper.Info($"ExcelPlus.AddCommentsToRange完成，成功数量: {addedCount}");

                        // The dialog and the returned message carry the same text, so the page and
                        // the user see one count.
                        InfoBox.ShowInfo($"成功为 {addedCount} 个单元格添加批注");

                        return JToken.FromObject(new
                        {
                            success = true,
                            addedCount = addedCount,
                            message = $"成功为 {addedCount} 个单元格添加批注"
                        });

                    // This action takes no range from the payload itself.
                    // AddRightColumnCommentToSelection receives only the payload and works from
                    // the current selection.
                    case "AddRightColumnComment":
                        LogHelper.WriteLog("=== AddRightColumnComment 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // 保存批注配置
                        if (payload["fullConfig"] != null)
                        {
                            SaveCommentConfig(payload["fullConfig"]);
                        }

                        // The range for undo is the current used visible selection, evaluated
                        // before the wrapper runs, so it reflects the selection as it was before
                        // the comments are written. The result is typed, and success is read from
                        // its Success property.
                        var rightColCommentResult = ExecuteCommentMutationWithUndo(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            GetCurrentUsedVisibleSelection(ExcelHandler.Instance.xlApp, MAX_COMMENT_INSERT_CELLS),
                            "添加右列批注",
                            () => ExcelPlus.AddRightColumnCommentToSelection(payload),
                            value => value.Success);

                        LogHelper.Info($"ExcelPlus.AddRightColumnCommentToSelection完成，结果: {JsonConvert.SerializeObject(rightColCommentResult)}");

                        // The dialog type follows the result, and the page gets Success,
                        // AffectedCells and Message renamed to camelCase.
                        if (rightColCommentResult.Success)
                        {
                            InfoBox.ShowInfo(rightColCommentResult.Message);
                        }
                        else
                        {
                            InfoBox.ShowError(rightColCommentResult.Message);
                        }

                        return JToken.FromObject(new
                        {
                            success = rightColCommentResult.Success,
                            affectedCells = rightColCommentResult.AffectedCells,
                            message = rightColCommentResult.Message
                        });

                    case "DeleteComments":
                        LogHelper.WriteLog("=== DeleteComments 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // A missing scope defaults to currentSelection. The scope string is passed
                        // through unchanged to DeleteNotesAndComments.
                        string scope = Convert.ToString(payload["scope"] ?? "currentSelection");
                        LogHelper.Info($"删除批注作用域: {scope}");

                        // 保存批注配置
                        if (payload["fullConfig"] != null)
                        {
                            SaveCommentConfig(payload["fullConfig"]);
                        }

                        // The explicit dynamic type argument makes success and message resolve at
                        // runtime. If a result lacks them, a RuntimeBinderException is raised and
                        // caught by the outer catch. The undo range comes from the payload, while
                        // the delete itself is driven only by scope.
                        var deleteResult = ExecuteCommentMutationWithUndo<dynamic>(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, 200000L),
                            "删除批注",
                            () => ExcelPlus.DeleteNotesAndComments(ExcelHandler.Instance.xlApp, scope),
                            value => value.success);

                        LogHelper.Info($"ExcelPlus.DeleteNotesAndComments完成，结果: {JsonConvert.SerializeObject(deleteResult)}");

                        // 根据操作结果显示相应的信息框
                        if (deleteResult.success)
                        {
                            InfoBox.ShowInfo(deleteResult.message);
                        }
                        else
                        {
                            InfoBox.ShowError(deleteResult.message);
                        }

                        // The dynamic result is serialized as-is, so the page receives whatever
                        // fields DeleteNotesAndComments put in it.
                        return JToken.FromObject(deleteResult);

                    case "AddPictureComment":
                        LogHelper.WriteLog("=== AddPictureComment 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // 保存批注配置
                        if (payload["fullConfig"] != null)
                        {
                            SaveCommentConfig(payload["fullConfig"]);
                        }

                        // Picture comments use the insert limit, MAX_COMMENT_INSERT_CELLS, when
                        // resolving the range to record, not the 200000 limit.
                        var pictureResult = ExecuteCommentMutationWithUndo<dynamic>(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, MAX_COMMENT_INSERT_CELLS),
                            "添加图片批注",
                            () => ExcelPlus.AddPictureComment(payload),
                            value => value.success);

                        LogHelper.Info($"ExcelPlus.AddPictureComment完成，结果: {JsonConvert.SerializeObject(pictureResult)}");

                        // 根据操作结果显示相应的信息框
                        if (pictureResult.success)
                        {
                            InfoBox.ShowInfo(pictureResult.message);
                        }
                        else
                        {
                            InfoBox.ShowError(pictureResult.message);
                        }

                        return JToken.FromObject(pictureResult);

                    case "GetCommentVisibility":
                        LogHelper.WriteLog("=== GetCommentVisibility 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // Reading visibility changes nothing, so there is no undo step and no
                        // dialog.
                        var visibilityResult = ExcelPlus.GetCommentVisibility(payload);

                        LogHelper.Info($"ExcelPlus.GetCommentVisibility完成，结果: {JsonConvert.SerializeObject(visibilityResult)}");
                        // The result is both pushed to the page as a GetCommentVisibilityResponse
                        // message and returned as the reply, so the page can take it through
                        // either channel.
                        form.SendSafeMessage("GetCommentVisibilityResponse", visibilityResult);
                        return JToken.FromObject(visibilityResult);

                    case "ToggleCommentVisibility":
                        LogHelper.WriteLog("=== ToggleCommentVisibility 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // Toggling visibility is recorded as an undo step over the payload's
                        // target range, like the other mutations that use the 200000 limit.
                        var toggleResult = ExecuteCommentMutationWithUndo<dynamic>(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, 200000L),
                            "切换批注显示",
                            () => ExcelPlus.ToggleCommentVisibility(payload),
                            value => value.success);

                        LogHelper.Info($"ExcelPlus.ToggleCommentVisibility完成，结果: {JsonConvert.SerializeObject(toggleResult)}");

                        // 根据操作结果显示相应的信息框
                        if (toggleResult.success)
                        {
                            InfoBox.ShowInfo(toggleResult.message);
                        }
                        else
                        {
                            InfoBox.ShowError(toggleResult.message);
                        }

                        return JToken.FromObject(toggleResult);

                    case "CreateCommentList":
                        LogHelper.WriteLog("=== CreateCommentList 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        if (payload["fullConfig"] != null)
                        {
                            SaveCommentConfig(payload["fullConfig"]);
                        }

                        // The application and its active workbook are captured before creation so
                        // that a workbook created by CreateCommentList can be detected afterwards
                        // by comparing names.
                        var beforeCreateApp = ExcelHandler.Instance.xlApp;
                        var beforeCreateWb = beforeCreateApp?.ActiveWorkbook;
                        // This case manages its own undo token instead of using
                        // ExecuteCommentMutationWithUndo, and also stores it in UnDoManager.token.
                        // Every path below commits it, on success, on reported failure and on
                        // exception.
                        var createToken = UnDoManager.Begin("IxmeZo");
                        UnDoManager.token = createToken;
                        // A missing createWhere defaults to newSheet, and the comparisons with
                        // newBook ignore case, so NewBook counts as newBook.
                        var createWhere = Convert.ToString(payload["createWhere"] ?? "newSheet");
                        if (!string.Equals(createWhere, "newBook", StringComparison.OrdinalIgnoreCase))
                        {
                            // For every target other than newBook, the worksheet collection is
                            // snapshotted before the list is created, so undo can remove a sheet
                            // the list adds.
                            UnDoManager.SnapshotWorksheetCollection(createToken, false);
                        }

                        dynamic createListResult;
                        try
                        {
                            createListResult = ExcelPlus.CreateCommentList(payload);
                            var afterCreateWb = beforeCreateApp?.ActiveWorkbook;
                            // A new workbook is recognized only when the active workbook's name
                            // differs before and after. For example, Book1 before and Book2 after
                            // records Book2 as created. If either workbook is null or the names
                            // match, nothing is recorded.
                            if (string.Equals(createWhere, "newBook", StringComparison.OrdinalIgnoreCase)
                                && afterCreateWb != null
                                && beforeCreateWb != null
                                && !string.Equals(afterCreateWb.Name, beforeCreateWb.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                UnDoManager.SnapshotCreatedWorkbook(createToken, beforeCreateWb, afterCreateWb);
                            }

                            // The commit label depends on the reported success, so even a failed
                            // attempt leaves an undo step for anything it already changed.
                            UnDoManager.Commit(createToken, createListResult.success ? "撤销 创建批注清单 操作" : "撤销 未完成的创建批注清单 操作");
                        }
                        catch
                        {
                            // The failure path repeats the new-workbook detection so that a
                            // workbook created before the exception is still registered for undo.
                            var afterFailureWb = beforeCreateApp?.ActiveWorkbook;
                            if (string.Equals(createWhere, "newBook", StringComparison.OrdinalIgnoreCase)
                                && afterFailureWb != null
                                && beforeCreateWb != null
                                && !string.Equals(afterFailureWb.Name, beforeCreateWb.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                UnDoManager.SnapshotCreatedWorkbook(createToken, beforeCreateWb, afterFailureWb);
                            }
                            UnDoManager.Commit(createToken, "撤销 未完成的创建批注清单 操作");
                            // Rethrowing after the commit keeps the original exception and stack,
                            // and the outer catch then turns it into a failure token.
                            throw;
                        }

                        // From here the flow matches the other mutations: log, show a dialog based
                        // on success, and return the serialized result.
                        LogHelper.Info($"ExcelPlus.CreateCommentList完成，结果: {JsonConvert.SerializeObject(createListResult)}");

                        if (createListResult.success)
                        {
                            InfoBox.ShowInfo(createListResult.message);
                        }
                        else
                        {
                            InfoBox.ShowError(createListResult.message);
                        }

                        return JToken.FromObject(createListResult);

                    case "ApplyCommentFormat":
                        LogHelper.WriteLog("=== ApplyCommentFormat 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // Unlike most mutating cases, this one saves no comment config before
                        // applying the format.
                        var formatResult = ExecuteCommentMutationWithUndo<dynamic>(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, 200000L),
                            "设置批注格式",
                            () => ExcelPlus.ApplyCommentFormat(payload),
                            value => value.success);

                        LogHelper.Info($"ExcelPlus.ApplyCommentFormat完成，结果: {JsonConvert.SerializeObject(formatResult)}");

                        if (formatResult.success)
                        {
                            InfoBox.ShowInfo(formatResult.message);
                        }
                        else
                        {
                            InfoBox.ShowError(formatResult.message);
                        }

                        return JToken.FromObject(formatResult);

                    case "FindReplaceComments":
                        LogHelper.WriteLog("=== FindReplaceComments 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // 保存批注配置
                        if (payload["fullConfig"] != null)
                        {
                            SaveCommentConfig(payload["fullConfig"]);
                        }

                        var findReplaceResult = ExecuteCommentMutationWithUndo<dynamic>(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, 200000L),
                            "查找替换批注",
                            () => ExcelPlus.FindReplaceComments(payload),
                            value => value.success);

                        LogHelper.Info($"ExcelPlus.FindReplaceComments完成，结果: {JsonConvert.SerializeObject(findReplaceResult)}");

                        if (findReplaceResult.success)
                        {
                            InfoBox.ShowInfo(findReplaceResult.message);
                        }
                        else
                        {
                            InfoBox.ShowError(findReplaceResult.message);
                        }

                        return JToken.FromObject(findReplaceResult);

                    case "ManageCommentAuthor":
                        LogHelper.WriteLog("=== ManageCommentAuthor 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // Author changes go through the same undo wrapper over the payload's
                        // range, labelled for the undo list.
                        var authorManageResult = ExecuteCommentMutationWithUndo<dynamic>(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, 200000L),
                            "修改批注作者",
                            () => ExcelPlus.ManageCommentAuthor(payload),
                            value => value.success);

                        LogHelper.Info($"ExcelPlus.ManageCommentAuthor完成，结果: {JsonConvert.SerializeObject(authorManageResult)}");

                        if (authorManageResult.success)
                        {
                            InfoBox.ShowInfo(authorManageResult.message);
                        }
                        else
                        {
                            InfoBox.ShowError(authorManageResult.message);
                        }

                        return JToken.FromObject(authorManageResult);

                    case "ApplyCommentSize":
                        LogHelper.WriteLog("=== ApplyCommentSize 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // Size changes are recorded as their own undo step, separate from format
                        // changes.
                        var sizeResult = ExecuteCommentMutationWithUndo<dynamic>(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, 200000L),
                            "设置批注大小",
                            () => ExcelPlus.ApplyCommentSize(payload),
                            value => value.success);

                        LogHelper.Info($"ExcelPlus.ApplyCommentSize完成，结果: {JsonConvert.SerializeObject(sizeResult)}");

                        if (sizeResult.success)
                        {
                            InfoBox.ShowInfo(sizeResult.message);
                        }
                        else
                        {
                            InfoBox.ShowError(sizeResult.message);
                        }

                        return JToken.FromObject(sizeResult);

                    // Unlike ApplyCommentFormat, this case checks the range and its size up front
                    // and returns early when there is nothing to do.
                    case "ApplyAllCommentFormat":
                        LogHelper.WriteLog("=== ApplyAllCommentFormat 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        var allFormatRange = ResolveCommentToolTargetRange(ExcelHandler.Instance.xlApp, payload, 200000L);
                        if (allFormatRange == null)
                        {
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = "请先选择一个单元格范围"
                            });
                        }

                        // The count here is taken on the resolved range itself, not on a used
                        // visible subset as in the statistics and add cases.
                        long allFormatCellCount = GetRangeCellCount(allFormatRange);
                        if (allFormatCellCount > 200000L)
                        {
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = $"批注格式设置区域过大，已跳过。当前上限为 {200000L} 个单元格"
                            });
                        }

                        // When the range contains no comment cells, the request succeeds at once
                        // with zero processed. No config is saved, no undo step is opened and no
                        // dialog is shown.
                        if (GetCommentCells(allFormatRange) == null)
                        {
                            return JToken.FromObject(new
                            {
                                success = true,
                                message = "批注格式设置完成，处理了 0 个批注"
                            });
                        }

                        // 保存批注配置
                        if (payload["fullConfig"] != null)
                        {
                            // When no fullConfig is sent, the whole payload is saved as the
                            // comment config instead.
                            SaveCommentConfig(payload["fullConfig"]);
                        }
                        else
                        {
                            SaveCommentConfig(payload);
                        }

                        // The same ApplyCommentFormat operation as the single-format case is run
                        // here, but over a range already checked for size and for existing
                        // comments, and under its own undo label.
                        var applyAllResult = ExecuteCommentMutationWithUndo<dynamic>(
                            ExcelHandler.Instance.xlApp,
                            payload,
                            allFormatRange,
                            "批注格式设置",
                            () => ExcelPlus.ApplyCommentFormat(payload),
                            value => value.success);

                        LogHelper.Info($"ExcelPlus.ApplyAllCommentFormat完成，结果: {JsonConvert.SerializeObject(applyAllResult)}");

                        if (applyAllResult.success)
                        {
                            InfoBox.ShowInfo(applyAllResult.message);
                        }
                        else
                        {
                            InfoBox.ShowError(applyAllResult.message);
                        }

                        // Like GetCommentVisibility, the result is also pushed to the page as a
                        // message in addition to being returned.
                        form.SendSafeMessage("ApplyAllCommentFormatResponse", applyAllResult);

                        return JToken.FromObject(applyAllResult);

                    case "GetClipboardImage":
                        LogHelper.WriteLog("=== GetClipboardImage 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // Reading the clipboard needs no range or undo step, and the result is
                        // passed back without a dialog.
                        var clipboardResult = ExcelPlus.GetClipboardImage();

                        LogHelper.Info($"ExcelPlus.GetClipboardImage完成，结果: {JsonConvert.SerializeObject(clipboardResult)}");
                        return JToken.FromObject(clipboardResult);

                    case "ShowConfirmDialog":
                        LogHelper.WriteLog("=== ShowConfirmDialog 开始处理 ===");
                        LogHelper.WriteLog($"收到的payload: {JsonConvert.SerializeObject(payload)}");

                        // Missing message and title fall back to an empty message and a default
                        // title.
                        string confirmMessage = Convert.ToString(payload["message"] ?? "");
                        string confirmTitle = Convert.ToString(payload["title"] ?? "确认");

                        LogHelper.Info($"确认对话框参数: title='{confirmTitle}', message='{confirmMessage}'");

                        try
                        {
                            // 调用InfoBox的显示确认框方法
                            LogHelper.Info("开始调用InfoBox.ShowConfirmDialog");
                            // The call returns the user's choice once the dialog is answered, and
                            // that choice is reported as confirmed.
                            bool confirmed = InfoBox.ShowConfirmDialog(confirmMessage, confirmTitle);
                            LogHelper.Info($"确认对话框结果: {confirmed}");

                            var confirmResponse = new
                            {
                                success = true,
                                confirmed = confirmed,
                                message = confirmed ? "用户确认" : "用户取消"
                            };

                            LogHelper.Info($"返回响应: {JsonConvert.SerializeObject(confirmResponse)}");
                            return JToken.FromObject(confirmResponse);
                        }
                        catch (Exception confirmEx)
                        {
                            // A failure to show the dialog is handled here rather than by the
                            // outer catch, so the reply still carries confirmed=false and the page
                            // can treat it as a cancel.
                            LogHelper.Error($"确认对话框显示失败: {confirmEx.Message}", confirmEx);

                            var errorResponse = new
                            {
                                success = false,
                                confirmed = false,
                                message = $"确认对话框显示失败: {confirmEx.Message}"
                            };

                            LogHelper.Info($"返回错误响应: {JsonConvert.SerializeObject(errorResponse)}");
                            return JToken.FromObject(errorResponse);
                        }

                    case "LoadConfig":
                        // This is the only awaited call in the method, and its token is returned
                        // unchanged.
                        return await HandleLoadCommentConfig(payload, form);

                    // Unknown actions are only logged and answered with a failure token naming the
                    // action, with no dialog shown.
                    default:
                        LogHelper.WriteLog($"未知的批注工具操作请求: {action}");
                        return JToken.FromObject(new
                        {
                            success = false,
                            message = $"未知的操作请求: {action}"
                        });
                }
            }
            catch (Exception ex)
            {
                // The page receives the raw exception message as the failure message, while the
                // full exception goes to the log.
                LogHelper.Error($"批注工具操作失败: {ex.Message}", ex);
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }
    }
}
