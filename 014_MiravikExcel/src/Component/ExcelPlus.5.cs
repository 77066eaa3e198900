/*
 * Builds a list of the cell comments found in a chosen range and writes it either to a new
 * workbook or to a new sheet at the front of the current workbook, with undo support.
 * CreateCommentList resolves the scope and collects address, value, comment text and author for
 * each commented cell. It then opens an undo token, takes a snapshot, and confirms the snapshot
 * can be restored before it calls WriteCommentListSheet. That method fills the output block in one
 * write and uses BuildCellAddress to find the block's bottom-right corner. Results come back as
 * anonymous isSuccess/message objects rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Model;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.WinForms;
using Excel = Microsoft.Office.Interop.Excel;
using Environment = System.Environment;

namespace Miravik.Excel.Component
{
    partial class ExcelPlus
    {
        // 批注清单
        public static dynamic CreateCommentList(dynamic payload)
        {
            // These flags track progress so the catch block can tell whether the undo point was
            // complete before the failure.
            string undoToken = null;
            bool restorePointValid = false;
            bool ownsNewWorkbook = false;
            Workbook originWorkbook = null;
            Workbook workbook = null;
            Range scope = null;
            Range commentRange = null;
            
            try
            {
                List<dynamic> commentList = null;
                var xlApp = ExcelHandler.Instance.xlApp;
                string outputType = Convert.ToString(payload.createWhere ?? "newSheet");
                string scopeType = Convert.ToString(payload.scope ?? "currentSelection");
                // 确定作用范围
                scope = GetRangeByScope(xlApp, scopeType, 200000L);
                if (scope == null)
                {
                    return new { isSuccess = false, message = "无法获取目标范围" };
                }
                if (IsRangeCellCountOverLimit(scope, 200000L))
                {
                    return new { isSuccess = false, message = $"批注清单区域过大，已跳过。当前上限为 {200000L} 个单元格" };
                }
                // The workbook is taken from the scope's sheet so that a new sheet lands in the
                // workbook the user was reading.
                originWorkbook = scope.Worksheet?.Parent as Workbook;
                if (originWorkbook == null)
                {
                    return new { isSuccess = false, message = "无法获取当前工作簿" };
                }
                
                commentList = new List<dynamic>();
                commentRange = GetCommentCells(scope);
                if (commentRange == null)
                {
                    return new { isSuccess = false, message = "选中范围内没有找到批注" };
                }
                
                // Only cells whose Comment is non-null are kept. Their values are copied into
                // plain objects at this point, so the writing step makes no further reads from the
                // source cells.
                ForEachBoundedCell(commentRange, cell => {
                    if (cell.Comment != null)
                    {
                        var data = new {
                            address = cell.Address,
                            value = cell.Value,
                            comment = cell.Comment.Text(),
                            author = cell.Comment.Author
                        };
                        commentList.Add(data);
                    }
                });
                
                // This second empty check covers a non-null comment range in which no visited cell
                // yielded a comment.
                if (commentList.Count == 0)
                {
                    return new { isSuccess = false, message = "选中范围内没有找到批注" };
                }
                
                if (outputType == "newBook")
                {
                    undoToken = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = undoToken;
                    workbook = xlApp.Workbooks.Add(XlWBATemplate.xlWBATWorksheet) as Workbook;
                    ownsNewWorkbook = true;
                    // The snapshot links the new workbook to its origin, and it is taken before
                    // anything is written.
                    UnDoManager.SnapshotCreatedWorkbook(undoToken, originWorkbook, workbook);
                    // Capability is checked before any write. If it fails, the exception reaches
                    // the catch block with restorePointValid still false, so the new workbook is
                    // closed without saving and the token is aborted.
                    if (!UnDoManager.CanRestoreExactly(undoToken, out string capabilityError))
                    {
                        throw new InvalidOperationException("无法建立新批注列表工作簿的完整撤销快照：" + capabilityError);
                    }
                    restorePointValid = true;
                    var newSheet = workbook.Sheets[1] as Worksheet;
                    WriteCommentListSheet(newSheet, commentList);
                    UnDoManager.Commit(undoToken, "撤销 创建批注列表工作簿 操作");
                    // Clearing the token marks it finished, so the catch block will neither commit
                    // nor abort it again.
                    undoToken = null;
                    return new { isSuccess = true, message = $"已在新工作簿中创建批注列表，共 {commentList.Count} 个批注" };
                }
                else
                {
                    undoToken = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = undoToken;
                    // The sheet collection and window view are captured before the new sheet is
                    // inserted, because inserting a sheet changes both.
                    UnDoManager.SnapshotWorksheetCollection(undoToken, false);
                    UnDoManager.SnapshotWindowView(undoToken, xlApp);
                    if (!UnDoManager.CanRestoreExactly(undoToken, out string capabilityError))
                    {
                        throw new InvalidOperationException("无法建立新批注列表工作表的完整撤销快照：" + capabilityError);
                    }
                    restorePointValid = true;
                    ownsNewWorkbook = true;
                    // With Before and After both missing, Excel inserts the single new sheet
                    // before the active sheet.
                    Worksheet newSheet = originWorkbook.Worksheets.Add(Type.Missing, Type.Missing, 
                        1, XlSheetType.xlWorksheet) as Worksheet;
                    // The prefix plus a seconds-resolution local timestamp gives a 21-character
                    // name, which is within Excel's 31-character sheet-name limit.
                    newSheet.Name = $"批注列表_{DateTime.Now:yyyyMMdd_HHmmss}";
                    WriteCommentListSheet(newSheet, commentList);
                    UnDoManager.Commit(undoToken, "撤销 创建批注列表工作表 操作");
                    undoToken = null;
                    return new { isSuccess = true, message = $"已在当前工作簿中创建批注列表，共 {commentList.Count} 个批注" };
                }
            }
            catch (Exception e)
            {
                if (!string.IsNullOrEmpty(undoToken))
                {
                    // Once a complete restore point exists, a later failure commits the token
                    // under a separate label instead of aborting it, so the partial output stays
                    // recorded for undo.
                    if (restorePointValid && ownsNewWorkbook)
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的创建批注列表 操作");
                    }
                    else
                    {
                        if (workbook != null)
                        {
                            try { workbook.Close(false); } catch { }
                            try { if (originWorkbook != null) originWorkbook.Activate(); } catch { }
                        }
                        UnDoManager.Abort(undoToken);
                    }
                    undoToken = null;
                }
                return new { isSuccess = false, message = $"创建批注列表失败: {e.Message}" };
            }
            finally
            {
                // Both COM ranges are released on every exit path, including the early returns,
                // and the comment range is released before its scope.
                ReleaseDistinctRange(commentRange, scope);
                ReleaseRange(scope);
            }
        }

        private static void WriteCommentListSheet(Worksheet sheet, List<dynamic> commentList)
        {
            if (sheet == null || commentList == null || commentList.Count == 0)
            {
                throw new ArgumentException("批注清单输出参数无效");
            }

            // Row 0 holds the headers and rows 1 to Count hold one comment each. For example, 3
            // comments give a 4×4 array that matches A1:D4.
            object[,] values = new object[commentList.Count + 1, 4];
            values[0, 0] = "单元格地址";
            values[0, 1] = "单元格内容";
            values[0, 2] = "批注内容";
            values[0, 3] = "批注作者";
            for (int i = 0; i < commentList.Count; i++)
            {
                dynamic comment = commentList[i];
                values[i + 1, 0] = comment.address;
                values[i + 1, 1] = comment.value;
                values[i + 1, 2] = comment.comment;
                values[i + 1, 3] = comment.author;
            }

            Range outputRange = null;
            try
            {
                // A single Value2 assignment of the whole array avoids one COM call per cell.
                outputRange = sheet.Range["A1:" + BuildCellAddress(commentList.Count + 1, 4)];
                outputRange.Value2 = values;
                outputRange.Columns.AutoFit();
            }
            finally
            {
                ReleaseRange(outputRange);
            }
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        private static string BuildColumnAddress(int column)
        {
            // Columns are 1-based, so zero or a negative value is rejected.
            if (column <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(column));
            }

            string address = string.Empty;
            // This is bijective base-26, with no zero digit. For 28: decrement to 27, 27%26=1
            // gives 'B', 27/26=1; decrement to 0 gives 'A'; the result is "AB". For 4 the result
            // is "D".
            while (column > 0)
            {
                column--;
                address = (char)('A' + column % 26) + address;
                column /= 26;
            }
            return address;
        }
    }
}
