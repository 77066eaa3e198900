/*
 * Reads an author name, a mode and a scope from a loosely typed payload, resolves the target range
 * for that scope with a 200000-cell cap, and collects the cells in it that carry comments. Each
 * comment then gets a "\n作者：name" line appended in add mode, or every such line removed in delete
 * mode. An anonymous object reports success, a message and the count. The finally block releases
 * the COM ranges on every return path.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System;

namespace Miravik.Excel.Component
{
    internal partial class ExcelPlus
    {
        /// <summary>
        /// 管理单元格批注的作者名称（添加/删除）
        /// </summary>
        /// <param name="payload">包含参数的对象: { "authorName": "作者名", "mode"/"authorMode": "add/delete", "scope": "currentSelection/usedRange" }</param>
        /// <returns>操作结果</returns>
        public static object ManageCommentAuthor(object payload)
        {
            // Declared outside try so the finally block can release whatever was obtained before a
            // failure.
            Microsoft.Office.Interop.Excel.Range searchRange = null;
            Microsoft.Office.Interop.Excel.Range commentCells = null;

            try
            {
                // 提取参数（使用 dynamic 处理）
                dynamic args = payload;
                string authorName = Convert.ToString(args.authorName ?? "");
                // mode takes precedence over authorMode, and if both are missing the mode is
                // "add". The checks below match these strings exactly and are case-sensitive.
                string mode = Convert.ToString(args.mode ?? args.authorMode ?? "add");
                string scope = Convert.ToString(args.scope ?? "currentSelection");

                // 获取目标范围（仅获取单个范围，不需要多选区）
                searchRange = GetRangeByScope(ExcelHandler.Instance.xlApp, scope, 200000L);
                if (searchRange == null)
                {
                    return new { success = false, error = "无法获取目标范围" };
                }

                int processedCount = 0;

                // The range is checked against the same cap after it is resolved, so an oversized
                // selection returns a failure and is never scanned.
                if (IsRangeCellCountOverLimit(searchRange, 200000L))
                {
                    return new
                    {
                        success = false,
                        error = string.Format("批注作者管理区域过大，已跳过。当前上限为 {0} 个单元格", 200000L)
                    };
                }

                commentCells = GetCommentCells(searchRange);
                // A null result means there are no commented cells, which is reported as success
                // with zero and no processedCount field.
                if (commentCells == null)
                {
                    return new
                    {
                        success = true,
                        message = "批注作者管理完成，处理了 0 个批注"
                    };
                }

                ForEachBoundedCell(commentCells, commentCell =>
                {
                    try
                    {
                        var comment = commentCell.Comment;
                        if (comment != null)
                        {
                            if (mode == "add")
                            {
                                // 添加作者名称：保留原有内容，在末尾添加新作者名称
                                string existingText = comment.Text() ?? "";
                                comment.Text(existingText + "\n作者：" + authorName);
                            }
                            else if (mode == "delete")
                            {
                                // 删除作者名称：保留原有内容，移除末尾添加的作者名称
                                string existingText = comment.Text() ?? "";
                                // Replace removes every occurrence, not only the last one, so
                                // "x\n作者：A\n作者：A" becomes "x".
                                comment.Text(existingText.Replace("\n作者：" + authorName, ""));
                            }

                            // The count goes up for each non-null comment whatever the mode, but
                            // not when Text throws, because the catch below swallows the error
                            // before this line.
                            processedCount++;
                        }
                    }
                    catch
                    {
                        // 忽略单个批注处理失败
                    }
                });

                // Any mode other than "add" is described as deletion in the message.
                string modeDesc = mode == "add" ? "添加" : "删除";
                return new
                {
                    success = true,
                    message = string.Format("批注作者{0}完成，处理了 {1} 个批注", modeDesc, processedCount),
                    processedCount = processedCount
                };
            }
            catch (Exception ex)
            {
                return new { success = false, error = "管理批注作者名称失败: " + ex.Message };
            }
            finally
            {
                ReleaseDistinctRange(commentCells, searchRange);
                ReleaseRange(searchRange);
            }
        }
    }
}
