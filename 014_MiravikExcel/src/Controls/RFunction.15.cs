/*
 * Exposes comment tools for an AI caller. Each tool takes JSON options or a range address and
 * returns plain text or a JSON string. The mutating tools follow one order: resolve a target range
 * from the payload's scope, narrow it to cells that already hold comments, snapshot that range
 * into the undo system, hand the payload to ExcelPlus, then commit the undo step with the outcome.
 * Range resolution refuses work above a cell limit, 200000 by default, and the resolvers hand back
 * ranges that the caller then releases. Exceptions in the public tools are caught and returned as
 * messages instead of being rethrown.
 */
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Mix.Common;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;
using ExApp = Microsoft.Office.Interop.Excel.Application;
using ExRange = Microsoft.Office.Interop.Excel.Range;
using ExWorksheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExWorkbook = Microsoft.Office.Interop.Excel.Workbook;
using Ex = Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// AI 工具函数命名空间
    /// </summary>
    public static partial class RFunction
    {
        /// <summary>
        /// Null or whitespace options are treated as an empty JSON object, while malformed JSON
        /// throws and comes back as the exception message. When the scope resolves to no range or
        /// to no commented cells, the tool reports zero comments processed without opening an undo
        /// step.
        /// </summary>
        public static string CommentToolApplyCommentFormat(string optionsJson = "{}")
        {
            string namedRangeName = null;
            ExRange targetRange = null;
            try
            {
                var payload = string.IsNullOrWhiteSpace(optionsJson) ? new JObject() : JObject.Parse(optionsJson);
                var app = ExcelHandler.Instance.xlApp;
                if (app == null) return "Excel应用程序未初始化";

                targetRange = ResolveCommentMutationCellsForAi(app, payload);
                if (targetRange == null)
                {
                    return "执行成功，处理了 0 个批注";
                }
                // The undo token must exist and the target cells must be snapshotted before
                // ExcelPlus changes anything. The token is read afterwards so that the commit
                // below refers to the same saved state.
                EnsureUndoToken();
                SnapshotTargetRange(targetRange, false, false);
                namedRangeName = UnDoManager.token;
                dynamic result = ExcelPlus.ApplyCommentFormat(payload);
                // Commits the undo step with the mutation's own success flag, so a failed
                // ExcelPlus call is recorded as unsuccessful.
                CommitCommentUndo(namedRangeName, result.success, "\u64a4\u9500 \u6279\u6ce8\u683c\u5f0f\u8bbe\u7f6e \u64cd\u4f5c");
                if (result.success)
                {
                    return "执行成功";
                }
                else
                {
                    string message = (string)result.message;
                    return message ?? "执行失败";
                }
            }
            catch (Exception ex)
            {
                // namedRangeName is still null here when the failure came before the snapshot, for
                // example on bad JSON or on the oversized-range exception thrown by
                // ResolveCommentMutationCellsForAi.
                CommitCommentUndo(namedRangeName, false, "\u64a4\u9500 \u6279\u6ce8\u683c\u5f0f\u8bbe\u7f6e \u64cd\u4f5c");
                return ex.Message;
            }
            finally
            {
                // Only the narrowed range is released here. The scope range was already released
                // inside ResolveCommentMutationCellsForAi unless it came back as this same range.
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// Same flow as CommentToolApplyCommentFormat, but the payload goes to
        /// ExcelPlus.ApplyCommentSize and the undo step carries its own label.
        /// </summary>
        public static string CommentToolApplyCommentSize(string optionsJson = "{}")
        {
            string namedRangeName = null;
            ExRange targetRange = null;
            try
            {
                var payload = string.IsNullOrWhiteSpace(optionsJson) ? new JObject() : JObject.Parse(optionsJson);
                var app = ExcelHandler.Instance.xlApp;
                if (app == null) return "Excel应用程序未初始化";

                targetRange = ResolveCommentMutationCellsForAi(app, payload);
                if (targetRange == null)
                {
                    return "执行成功，处理了 0 个批注";
                }
                EnsureUndoToken();
                SnapshotTargetRange(targetRange, false, false);
                namedRangeName = UnDoManager.token;
                dynamic result = ExcelPlus.ApplyCommentSize(payload);
                CommitCommentUndo(namedRangeName, result.success, "\u64a4\u9500 \u6279\u6ce8\u5927\u5c0f\u8bbe\u7f6e \u64cd\u4f5c");
                if (result.success)
                {
                    return "执行成功";
                }
                else
                {
                    string message = (string)result.message;
                    return message ?? "执行失败";
                }
            }
            catch (Exception ex)
            {
                CommitCommentUndo(namedRangeName, false, "\u64a4\u9500 \u6279\u6ce8\u5927\u5c0f\u8bbe\u7f6e \u64cd\u4f5c");
                return ex.Message;
            }
            finally
            {
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// Maps the payload's scope to a range. currentSheet uses the active sheet's used range,
        /// allSheets uses the used range of worksheet index 1, and any other or missing value falls
        /// back to the used visible part of the current selection. Any failure is logged and yields
        /// null, which callers treat as nothing to do.
        /// </summary>
        private static ExRange ResolveCommentToolTargetRangeForAi(ExApp app, JObject payload, long maxCells = 200000)
        {
            if (app == null) return null;

            // A missing scope key, or a null payload, defaults to currentSelection.
            string scope = Convert.ToString(payload?["scope"] ?? "currentSelection");
            try
            {
                switch (scope)
                {
                    case "currentSheet":
                        return GetBoundedCommentUsedRangeForAi(app.ActiveSheet as ExWorksheet, "当前工作表", maxCells);
                    case "allSheets":
                        return GetBoundedCommentUsedRangeForAi(app.Worksheets[1] as ExWorksheet, "首个工作表", maxCells);
                    case "currentSelection":
                    default:
                        ExRange selection = null;
                        ExRange usedVisible = null;
                        try
                        {
                            selection = app.Selection as ExRange;
                            usedVisible = ExcelCommon.UsedVisibleRange(selection, maxCells);
                            // When the used visible range has the same address as the selection, a
                            // clone is returned so that releasing the result leaves the selection
                            // reference untouched.
                            if (selection != null && AiRangesReferToSameAddress(usedVisible, selection))
                            {
                                usedVisible = CloneRangeForOwnedReleaseForAi(usedVisible);
                            }
                            return usedVisible;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Info("AI 批注工具解析目标范围失败，按无目标范围处理: " + ex.Message);
                            return null;
                        }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("AI 批注工具解析目标范围失败，按无目标范围处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns a clone of the sheet's used range, or null when the sheet or its used range is
        /// missing or the cell count exceeds maxCells. For example, a 500 by 500 used range is
        /// 250000 cells and is skipped at the default limit of 200000. scopeName only feeds the log
        /// text.
        /// </summary>
        private static ExRange GetBoundedCommentUsedRangeForAi(ExWorksheet worksheet, string scopeName, long maxCells)
        {
            if (worksheet == null) return null;
            ExRange usedRange = null;
            try
            {
                usedRange = worksheet.UsedRange;
                if (usedRange == null) return null;
                if (ReadRangeCountForAi(usedRange) > maxCells)
                {
                    LogHelper.Info(string.Format("AI 批注工具{0}范围过大，已跳过。当前上限为 {1} 个单元格。", scopeName, maxCells));
                    return null;
                }
                return CloneRangeForOwnedReleaseForAi(usedRange);
            }
            catch (Exception ex)
            {
                LogHelper.Info("AI 批注工具获取" + scopeName + "范围失败，按无有效范围处理: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Resolves the scope range, rejects it when too large, and by default narrows it to cells
        /// that already have comments via SpecialCells. An oversized range throws, so public
        /// callers return that message rather than the zero-comments result.
        /// </summary>
        private static ExRange ResolveCommentMutationCellsForAi(ExApp app, JObject payload, bool onlyExistingComments = true, long maxCells = 200000)
        {
            ExRange commentOwnedTarget = ResolveCommentToolTargetRangeForAi(app, payload, maxCells);
            ExRange targetRange = null;
            try
            {
                if (commentOwnedTarget == null)
                {
                    return null;
                }

                if (IsRangeTooLarge(commentOwnedTarget, maxCells))
                {
                    throw new InvalidOperationException("批注处理区域过大，已跳过");
                }

                // With onlyExistingComments false the scope range itself is returned, which is why
                // the finally block compares addresses before releasing.
                targetRange = onlyExistingComments
                    ? TrySpecialCells(commentOwnedTarget, Ex.XlCellType.xlCellTypeComments, null)
                    : commentOwnedTarget;

                return targetRange;
            }
            finally
            {
                // The scope range is released unless the returned range covers the same address,
                // in which case ownership passes to the caller.
                if (commentOwnedTarget != null && !AiRangesReferToSameAddress(commentOwnedTarget, targetRange))
                {
                    ReleaseComObject(commentOwnedTarget);
                }
            }
        }

        /// <summary>
        /// Unlike the two tools above, a missing target is reported as a request to select a range,
        /// and an oversized one is returned as a message instead of thrown. The comment narrowing
        /// and undo handling keep the same order.
        /// </summary>
        public static string CommentToolApplyAllCommentFormat(string optionsJson = "{}")
        {
            string namedRangeName = null;
            ExRange commentOwnedTarget = null;
            ExRange targetRange = null;
            try
            {
                var payload = string.IsNullOrWhiteSpace(optionsJson) ? new JObject() : JObject.Parse(optionsJson);
                var app = ExcelHandler.Instance.xlApp;
                if (app == null) return "Excel应用程序未初始化";

                commentOwnedTarget = ResolveCommentToolTargetRangeForAi(app, payload);
                if (commentOwnedTarget == null)
                {
                    return "请先选择一个单元格范围";
                }

                if (IsRangeTooLarge(commentOwnedTarget, 200000))
                {
                    return "批注格式设置区域过大，已跳过";
                }

                // Narrowing to commented cells means the snapshot below covers only cells whose
                // comments can change, not the whole scope.
                targetRange = TrySpecialCells(commentOwnedTarget, Ex.XlCellType.xlCellTypeComments, null);
                if (targetRange == null)
                {
                    return "执行成功，处理了 0 个批注";
                }
                EnsureUndoToken();
                SnapshotTargetRange(targetRange, false, false);
                namedRangeName = UnDoManager.token;
                dynamic result = ExcelPlus.ApplyAllCommentFormat(payload);
                CommitCommentUndo(namedRangeName, result.success, "\u64a4\u9500 \u6279\u6ce8\u683c\u5f0f\u8bbe\u7f6e \u64cd\u4f5c");
                if (result.success)
                {
                    return "执行成功";
                }
                else
                {
                    string message = (string)result.message;
                    return message ?? "执行失败";
                }
            }
            catch (Exception ex)
            {
                CommitCommentUndo(namedRangeName, false, "\u64a4\u9500 \u6279\u6ce8\u683c\u5f0f\u8bbe\u7f6e \u64cd\u4f5c");
                return ex.Message;
            }
            finally
            {
                if (targetRange != null) ReleaseComObject(targetRange);
            }
        }

        /// <summary>
        /// Returns a compact JSON string on every path, success or failure, so the caller can
        /// always parse the result. Counts come from ExcelPlus over the used visible part of the
        /// resolved range.
        /// </summary>
        public static string CommentToolGetStatistics(string rangeAddress = null)
        {
            ExRange baseRange = null;
            ExRange usedVisibleRange = null;
            try
            {
                ExApp app = ExcelHandler.Instance.xlApp;
                if (app == null) return "{\"success\":false,\"message\":\"Excel应用程序未初始化\"}";

                baseRange = ResolveTargetRange(app, rangeAddress, false);
                if (baseRange == null) return "{\"success\":false,\"message\":\"请先选择一个单元格范围\"}";

                // UsedVisibleRange receives the same 200000 limit that IsRangeTooLarge checks
                // next, so an oversized selection is either trimmed there or rejected here before
                // any counting.
                usedVisibleRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(baseRange, 200000);
                if (usedVisibleRange == null) return "{\"success\":false,\"message\":\"当前选区没有可统计的已用可见单元格\"}";
                if (IsRangeTooLarge(usedVisibleRange, 200000))
                {
                    return "{\"success\":false,\"message\":\"批注统计区域过大，已跳过\"}";
                }

                var stats = ExcelPlus.GetCommentStatistics(app, usedVisibleRange);

                return new JObject()
                {
                    ["success"] = true,
                    ["totalCells"] = stats.TotalCells,
                    ["cellsWithComments"] = stats.CellsWithComments,
                    ["cellsWithoutComments"] = stats.CellsWithoutComments,
                    ["commentCoveragePercentage"] = stats.CommentCoveragePercentage
                }.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                return new JObject()
                {
                    ["success"] = false,
                    ["message"] = ex.Message
                }.ToString(Newtonsoft.Json.Formatting.None);
            }
            finally
            {
                if (usedVisibleRange != null) ReleaseComObject(usedVisibleRange);
                // The base range is released separately only when it does not share an address
                // with the used visible range, mirroring the address check used by the resolvers.
                if (baseRange != null && !AiRangesReferToSameAddress(baseRange, usedVisibleRange)) ReleaseComObject(baseRange);
            }
        }
    }
}
