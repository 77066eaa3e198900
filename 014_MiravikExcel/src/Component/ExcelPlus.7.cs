/*
 * Scales or rewrites the comments attached to Excel cells inside a range chosen by a scope string.
 * ApplyCommentSize enlarges or shrinks each comment shape by a validated multiplier, and
 * FindReplaceComments swaps text inside comment bodies. Both follow the same path: read payload
 * fields with defaults, resolve the range through GetRangeByScope with a 200000-cell cap, check
 * the cap again, narrow to comment-bearing cells with GetCommentCells, then visit each cell
 * through ForEachBoundedCell. Both return an anonymous object with success and message, turn
 * exceptions into failure results, and release their ranges in finally blocks.
 */
using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Component
{
    internal partial class ExcelPlus
    {
        public static object ApplyCommentSize(dynamic payload)
        {
            // Both ranges are declared outside the try so the finally block can release whatever
            // was acquired, even after an early return.
            Microsoft.Office.Interop.Excel.Range operationRange = null;
            Microsoft.Office.Interop.Excel.Range commentCells = null;
            try
            {
                double sizeMultiplier;
                string scopeText = Convert.ToString(payload.scope ?? "currentSelection");
                // A missing or non-finite sizeMultiplier falls back to 1.0, and a false result
                // means the payload value could not be used.
                var validationResult = TryReadFiniteDouble(payload.sizeMultiplier, 1.0,
                    out sizeMultiplier);
                // The multiplier must lie between MIN_COMMENT_SIZE_MULTIPLIER and 5.0 inclusive,
                // so 5.0 passes and 5.01 is rejected.
                if (!validationResult || sizeMultiplier < MIN_COMMENT_SIZE_MULTIPLIER ||
                    sizeMultiplier > 5.0)
                {
                    return new
                    {
                        success = false,
                        message = string.Format("批注大小倍数无效，请输入 {0} 到 {1} 之间的数值",
                            MIN_COMMENT_SIZE_MULTIPLIER, 5.0)
                    };
                }

                // 1. 确定操作范围
                operationRange = GetRangeByScope(Miravik.Common.ExcelHandler.Instance.xlApp, scopeText, 200000L);
                if (operationRange == null)
                {
                    return new { success = false, message = "无法获取目标范围" };
                }

                // 2. 获取该范围内的单元格批注
                var processedCount = 0;
                // The cell count is checked again after resolving the scope; an oversized range is
                // reported as a failure before any comment is touched.
                if (IsRangeCellCountOverLimit(operationRange, 200000L))
                {
                    return new
                    {
                        success = false,
                        message = string.Format("批注大小调整区域过大，已跳过。当前上限为 {0} 个单元格",
                            200000L)
                    };
                }

                commentCells = GetCommentCells(operationRange);
                // A null result means the range holds no comments, which counts as success with
                // zero processed.
                if (commentCells == null)
                {
                    return new
                    {
                        success = true,
                        message = string.Format("批注大小调整完成，处理了 0 个批注，调整倍数为 {0}x", sizeMultiplier)
                    };
                }

                ForEachBoundedCell(commentCells, (cell) =>
                {
                    // Cells in the comment set are still checked, since a null Comment would throw
                    // on Shape.
                    if (cell.Comment != null)
                    {
                        var shape = cell.Comment.Shape;
                        // 调用批注库方法调整大小
                        shape.ScaleWidth((float)sizeMultiplier, MsoTriState.msoTrue,
                            MsoScaleFrom.msoScaleFromTopLeft);
                        // Width and height get the same factor and are anchored at the top-left,
                        // so the top-left corner stays put while the shape grows right and down; a
                        // multiplier of 2 doubles both dimensions.
                        shape.ScaleHeight((float)sizeMultiplier, MsoTriState.msoTrue,
                            MsoScaleFrom.msoScaleFromTopLeft);
                        // Counts comments, not cells, so cells without a comment are not included.
                        processedCount++;
                    }
                });

                return new
                {
                    success = true,
                    message = string.Format("批注大小调整完成，处理了 {0} 个批注，调整倍数为 {1}x", processedCount, sizeMultiplier)
                };
            }
            catch (Exception ex)
            {
                return new { success = false, message = "应用批注大小调整失败: " + ex.Message };
            }
            finally
            {
                // Runs on every exit path, including the early returns where one or both ranges
                // are still null.
                ReleaseDistinctRange(commentCells, operationRange);
                ReleaseRange(operationRange);
            }
        }

        public static object FindReplaceComments(dynamic payload)
        {
            Microsoft.Office.Interop.Excel.Range operationRange = null;
            Microsoft.Office.Interop.Excel.Range commentCells = null;
            try
            {
                // 1. 校验参数
                string findText = Convert.ToString(payload.findText ?? "");
                string replaceText = Convert.ToString(payload.replaceText ?? "");
                string scopeText = Convert.ToString(payload.scope ?? "currentSelection");

                // An empty search string is rejected, but an empty replaceText is allowed and
                // deletes every match.
                if (string.IsNullOrEmpty(findText))
                {
                    return new { success = false, message = "查找文字不能为空" };
                }

                // 2. 确定操作范围
                operationRange = GetRangeByScope(Miravik.Common.ExcelHandler.Instance.xlApp, scopeText, 200000L);
                if (operationRange == null)
                {
                    return new { success = false, message = "无法获取目标范围" };
                }

                // 3. 处理范围内的批注
                var replaceCount = 0;

                // Uses the same 200000-cell cap as the scope lookup, so oversized ranges fail the
                // same way as in ApplyCommentSize.
                if (IsRangeCellCountOverLimit(operationRange, 200000L))
                {
                    return new
                    {
                        success = false,
                        message = string.Format("批注查找替换区域过大，已跳过。当前上限为 {0} 个单元格",
                            200000L)
                    };
                }

                commentCells = GetCommentCells(operationRange);
                if (commentCells == null)
                {
                    return new { success = true, message = "查找替换完成，共替换 0 处", replaceCount = replaceCount };
                }

                ForEachBoundedCell(commentCells, (cell) =>
                {
                    Comment comment = null;
                    try
                    {
                        comment = cell.Comment;
                        if (comment != null)
                        {
                            var commentText = comment.Text();
                            // Contains and Replace match case-sensitively and ordinally, so
                            // searching for "abc" skips "ABC".
                            if (commentText.Contains(findText))
                            {
                                // 替换文字
                                var newText = commentText.Replace(findText, replaceText);
                                comment.Text(newText);
                                // Counts comments changed, not matches: with findText "a", the
                                // comment "a-a" becomes one replacement even though two
                                // occurrences change.
                                replaceCount++;
                            }
                        }
                    }
                    catch (System.Exception cellEx)
                    {
                        // 跳过单个占位批注或其它不可读的批注单元格，避免中止整个范围处理。
                        Miravik.Common.LogHelper.Info("查找替换单元格批注失败，跳过该单元格: " + cellEx.Message);
                    }
                    finally
                    {
                        // The Comment object is released for each cell, whether or not its text
                        // matched.
                        if (comment != null)
                        {
                            ReleaseComObjectSafely(comment);
                        }
                    }
                });

                return new
                {
                    success = true,
                    message = string.Format("查找替换完成，共替换 {0} 处", replaceCount),
                    replaceCount = replaceCount
                };
            }
            catch (Exception ex)
            {
                return new { success = false, message = "查找替换批注失败: " + ex.Message };
            }
            finally
            {
                ReleaseDistinctRange(commentCells, operationRange);
                ReleaseRange(operationRange);
            }
        }
    }
}
