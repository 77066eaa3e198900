/*
 * Applies two comment operations to an Excel range chosen by a scope string: filling new comments
 * with a picture decoded from base64 data, and showing or hiding existing comments. Each public
 * method reads a dynamic payload, resolves the target range through GetRangeByScope, rejects
 * ranges above a cell cap, then walks cells with ForEachBoundedCell. Per-cell errors are swallowed
 * so one bad cell does not stop the rest, and successes are counted in a captured local. Results
 * are anonymous objects with success, message and, on the normal path, processedCount, and COM
 * ranges are released in finally blocks whichever path returns.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.IO;

namespace Miravik.Excel.Component
{
    partial class ExcelPlus
    {
        /// <summary>
        /// 为单元格添加图片批注
        /// </summary>
        /// <param name="payload">{ scope?: "currentSelection"|"activeSheetAll", imageData: string }</param>
        public static object AddPictureComment(dynamic payload)
        {
            // Declared outside the try so the finally block can release whatever range was
            // obtained, including when a later step throws.
            Range targetRange = null;

            try
            {
                // A missing scope defaults to the current selection, and an empty image string
                // returns failure before any file or Excel work.
                string scopeText = Convert.ToString(payload.scope ?? "currentSelection");
                string imageData = Convert.ToString(payload.imageData ?? "");

                if (string.IsNullOrEmpty(imageData))
                {
                    return new { success = false, message = "图片数据为空" };
                }

                // 将 base64 图片数据转换为临时文件
                string tempFilePath = ConvertBase64ToTempFile(imageData);
                // An empty path from the conversion counts as failure, so nothing is written into
                // any cell.
                if (string.IsNullOrEmpty(tempFilePath))
                {
                    return new { success = false, message = "图片转换失败" };
                }

                try
                {
                    // The MAX_COMMENT_INSERT_CELLS cap is passed to range resolution and checked
                    // again on the resolved range, so an oversized range returns failure without
                    // touching any cell.
                    targetRange = GetRangeByScope(ExcelHandler.Instance.xlApp, scopeText, MAX_COMMENT_INSERT_CELLS);
                    if (targetRange == null) return new { success = false, message = "无法获取目标范围" };

                    if (IsRangeCellCountOverLimit(targetRange, MAX_COMMENT_INSERT_CELLS))
                    {
                        return new { success = false, message = $"图片批注目标区域过大，已跳过。当前上限为 {MAX_COMMENT_INSERT_CELLS} 个单元格" };
                    }

                    int processedCount = 0;
                    // The lambda captures processedCount, which rises only when the picture fill
                    // succeeds; cells where reading, deleting, creating or filling fails are
                    // skipped silently.
                    ForEachBoundedCell(targetRange, (cell) =>
                    {
                        try
                        {
                            // 检查单元格是否已有批注
                            Comment existingComment = null;
                            try
                            {
                                // Reading Comment sits in its own try, so a failed read leaves
                                // existingComment null and the cell still gets a new comment
                                // attempt.
                                existingComment = cell.Comment;
                            }
                            catch { }

                            // 如果已有批注，先删除
                            if (existingComment != null)
                            {
                                try
                                {
                                    // Excel raises an error from AddComment on a cell that already
                                    // has a comment, so the old one is deleted first.
                                    existingComment.Delete();
                                }
                                catch { }
                            }

                            // 添加新批注并插入图片
                            var comment = cell.AddComment("");
                            if (comment != null)
                            {
                                try
                                {
                                    // The comment shape's background is filled from the temporary
                                    // image file, so the file must still exist here; it is deleted
                                    // only after the whole loop.
                                    comment.Shape.Fill.UserPicture(tempFilePath);
                                    processedCount++;
                                }
                                catch { }
                            }
                        }
                        catch { }
                    });

                    // 清理临时文件
                    try
                    {
                        // This deletion runs on the success path; the finally block tries again,
                        // and its File.Exists check skips the delete once the file is gone.
                        if (File.Exists(tempFilePath))
                        {
                            File.Delete(tempFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"删除图片批注临时文件失败: {ex.Message}");
                    }

                    return new { success = true, message = $"图片批注添加完成", processedCount };
                }
                finally
                {
                    // Runs on every exit from the inner try, including the early returns for a
                    // null or oversized range, so the temporary file is removed on those paths
                    // too.
                    ReleaseRange(targetRange);
                    // 清理临时文件
                    try
                    {
                        if (File.Exists(tempFilePath))
                        {
                            File.Delete(tempFilePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"清理图片批注临时文件失败: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from payload access, conversion or range resolution become a failure
                // result instead of propagating to the caller.
                return new { success = false, message = "添加图片批注失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 切换单元格批注的显示/隐藏状态
        /// </summary>
        /// <param name="payload">{ scope?: "currentSelection"|"activeSheetAll", showComments: bool }</param>
        public static object ToggleCommentVisibility(dynamic payload)
        {
            Range targetRange = null;
            Range commentSourceRange = null;

            try
            {
                bool showComments = false;
                // If TryReadBool rejects the value, failure is returned before any range is
                // resolved or released.
                if (!TryReadBool(payload.showComments, true, out showComments))
                {
                    return new { success = false, message = "批注显示参数无效，请传入 true/false 或 0/1" };
                }

                string scopeText = Convert.ToString(payload.scope ?? "currentSelection");
                // Here the cap is a fixed 200000 cells, used both when resolving the scope and in
                // the explicit size check below.
                targetRange = GetRangeByScope(ExcelHandler.Instance.xlApp, scopeText, 200000L);
                if (targetRange == null) return new { success = false, message = "无法获取目标范围" };

                if (IsRangeCellCountOverLimit(targetRange, 200000L))
                {
                    return new { success = false, message = $"批注显示区域过大，已跳过。当前上限为 {200000L} 个单元格" };
                }

                int processedCount = 0;
                commentSourceRange = GetCommentCells(targetRange);
                // A null comment-cell range is reported as success with zero processed, since
                // there is nothing to show or hide.
                if (commentSourceRange == null)
                {
                    return new { success = true, message = $"已{(showComments ? "显示" : "隐藏")}选中范围内的批注", processedCount = 0 };
                }

                ForEachBoundedCell(commentSourceRange, (cell) =>
                {
                    try
                    {
                        Comment comment = null;
                        try
                        {
                            comment = cell.Comment;
                        }
                        catch { }

                        if (comment != null)
                        {
                            // Only cells whose comment was read and set are counted; cells without
                            // a comment, or whose read fails, add nothing.
                            comment.Visible = showComments;
                            processedCount++;
                        }
                    }
                    catch { }
                });

                var statusText = showComments ? "显示" : "隐藏";
                return new { success = true, message = $"已{statusText}选中范围内的批注", processedCount };
            }
            catch (Exception ex)
            {
                return new { success = false, message = "控制批注显示失败: " + ex.Message };
            }
            finally
            {
                // Both ranges are released on every exit, including the early returns for a bad
                // range or no comment cells.
                ReleaseDistinctRange(commentSourceRange, targetRange);
                ReleaseRange(targetRange);
            }
        }
    }
}
