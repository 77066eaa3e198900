/*
 * Applies font and shape formatting to the comments in a range of the running Excel instance and
 * reports the outcome as an anonymous object with success and message. The shape type, bold flag
 * and font colour are all validated before any cell is touched. The scope is then resolved to a
 * range capped at 200000 cells and narrowed to the cells that hold comments. One pass over those
 * cells sets the text font and counts the comments. A second pass sets the shape, and both ranges
 * are released in finally.
 */
using System;
using System.Drawing;
using System.Web;
using System.Windows.Forms;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.Component {
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// ExcelTool
    /// </summary>
    partial class ExcelPlus {
        /// <summary>
        /// 应用批注格式到范围
        /// </summary>
        /// <param name="payload">参数，包含scope、shapeType、forceUnBold、fontName、fontSize和fontColor</param>
        /// <returns>操作结果</returns>
        public static object ApplyCommentFormat(dynamic payload) {
            // A missing scope falls back to the current selection.
            string scope = Convert.ToString(payload.scope ?? "currentSelection");
            var shapeType = 0;
            var forceUnBold = false;
            // This is tracked apart from forceUnBold, which defaults to false and so cannot show
            // whether the caller supplied the flag.
            bool hasForceUnBold = payload.forceUnBold != null;
            Excel.Range targetRange = null;
            Excel.Range commentCells = null;

            try {
                // The shape type is checked only when supplied. It must parse as an integer from 0
                // to MAX_COMMENT_SHAPE_TYPE, so -1 is rejected and 0 is accepted.
                if (payload.shapeType != null && (!TryReadInt(payload.shapeType, 0, out shapeType) || shapeType < 0 || shapeType > MAX_COMMENT_SHAPE_TYPE)) {
                    return new { success = false, message = string.Format("批注形状类型无效，请输入 0 到 {0} 之间的整数", MAX_COMMENT_SHAPE_TYPE) };
                }

                if (hasForceUnBold && !TryReadBool(payload.forceUnBold, false, out forceUnBold)) {
                    return new { success = false, message = "批注加粗参数无效，请传入 true/false 或 0/1" };
                }

                targetRange = GetRangeByScope(Miravik.Common.ExcelHandler.Instance.xlApp, scope, 200000L);
                if (targetRange == null) {
                    return new { success = false, message = "无法获取目标范围" };
                }

                int processedCount = 0;
                // The same 200000-cell limit is checked again on the range that was actually
                // returned.
                if (IsRangeCellCountOverLimit(targetRange, 200000L)) {
                    return new { success = false, message = string.Format("批注格式应用区域过大，已跳过。当前上限为 {0} 个单元格", 200000L) };
                }

                int? fontColorValue = null;
                if (payload.fontColor != null) {
                    int parsedFontColor;
                    // An invalid colour fails here, before any comment is changed, so a bad colour
                    // never leaves partial edits.
                    string fontColorHex = Convert.ToString(payload.fontColor, System.Globalization.CultureInfo.InvariantCulture);
                    if (!TryParseExcelHtmlColor(fontColorHex, out parsedFontColor)) {
                        return new { success = false, message = "批注字体颜色格式不正确，请使用 #RRGGBB 格式" };
                    }
                    fontColorValue = parsedFontColor;
                }

                // A null result means the range has no comments, which counts as success with zero
                // processed.
                commentCells = GetCommentCells(targetRange);
                if (commentCells == null) {
                    return new { success = true, message = "批注格式应用完成，处理了 0 个批注" };
                }

                // If only shapeType is given, this pass is skipped and the reported count stays 0.
                if (payload.fontName != null || payload.fontSize != null || payload.fontColor != null || payload.forceUnBold != null) {
                    ForEachBoundedCell(commentCells, delegate (Excel.Range commentCell) {
                        Excel.Characters textRange = null;
                        try {
                            // Characters() with no arguments covers the whole comment text.
                            textRange = commentCell.Comment.Shape.TextFrame.Characters();

                            if (payload.fontName != null) {
                                textRange.Font.Name = Convert.ToString(payload.fontName);
                            }

                            if (payload.fontSize != null) {
                                textRange.Font.Size = Convert.ToDouble(payload.fontSize, System.Globalization.CultureInfo.InvariantCulture);
                            }

                            // A flag of true only clears bold, and false leaves bold as it is.
                            // Bold is never set to true here.
                            if (hasForceUnBold) {
                                if (forceUnBold) {
                                    textRange.Font.Bold = false;
                                }
                            }

                            if (fontColorValue.HasValue) {
                                textRange.Font.Color = fontColorValue.Value;
                            }

                            processedCount++;
                        } finally {
                            if (textRange != null) {
                                // Each per-comment Characters object is released as soon as it is
                                // used.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(textRange);
                            }
                        }
                    });
                }

                // A shape type of 0 passes validation but makes no shape change.
                if (payload.shapeType != null && shapeType > 0) {
                    ForEachBoundedCell(commentCells, delegate (Excel.Range commentCell) {
                        commentCell.Comment.Shape.AutoShapeType = (Microsoft.Office.Core.MsoAutoShapeType)shapeType;
                    });
                }

                return new { success = true, message = string.Format("批注格式应用完成，处理了 {0} 个批注", processedCount) };
            } catch (Exception ex) {
                // An exception partway through a loop ends the call, but cells already formatted
                // keep their changes.
                return new { success = false, message = "应用批注格式失败: " + ex.Message };
            } finally {
                ReleaseDistinctRange(commentCells, targetRange);
                ReleaseRange(targetRange);
            }
        }
    }
}
