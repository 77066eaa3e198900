/*
 * Counts how many cell comments in a chosen Excel range are shown or hidden, and returns an
 * anonymous object with success, the counts and a Chinese message. The optional shapeType and
 * forceUnBold fields are checked first, and a bad value ends the call with success false before
 * any range is read. The range comes from scope, is capped at 200000 cells and is narrowed to its
 * comment cells before visibility is tallied. The finally block releases the ranges on every exit
 * path.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Component
{
   internal partial class ExcelPlus
   {
      public static object GetCommentVisibility(dynamic payload)
      {
         String selectedScope;
         Range selectedRange = null;
         Range commentCells = null;
         Int32 shapeType;
         Int32 visibleCount;
         Int32 hiddenCount;
         Int32 totalCount;
         Boolean forceUnBold;
         Boolean hasForceUnBold;

         try
         {
            selectedScope = Convert.ToString(payload.scope ?? "currentSelection");
            shapeType = 0;
            forceUnBold = false;
            hasForceUnBold = payload.forceUnBold != null;

            // shapeType is checked only when it is supplied, and it must be an integer from 0 to
            // MAX_COMMENT_SHAPE_TYPE inclusive, so -1 is rejected.
            if (payload.shapeType != null &&
                (!TryReadInt(payload.shapeType, 0, out shapeType) ||
                 shapeType < 0 ||
                 shapeType > MAX_COMMENT_SHAPE_TYPE))
            {
               return new
               {
                  success = false,
                  message = $"批注形状类型无效，请输入 0 到 {MAX_COMMENT_SHAPE_TYPE} 之间的整数"
               };
            }

            if (hasForceUnBold && !TryReadBool(payload.forceUnBold, false, out forceUnBold))
            {
               return new
               {
                  success = false,
                  message = "批注加粗参数无效，请传入 true/false 或 0/1"
               };
            }

            selectedRange = GetRangeByScope(
               Miravik.Common.ExcelHandler.Instance.xlApp,
               selectedScope,
               200000L);

            if (selectedRange == null)
            {
               return new
               {
                  success = false,
                  message = "无法获取目标范围"
               };
            }

            // A range over 200000 cells returns a failure result instead of being scanned.
            if (IsRangeCellCountOverLimit(selectedRange, 200000L))
            {
               return new
               {
                  success = false,
                  message = $"批注显示状态统计区域过大，已跳过。当前上限为 {200000L} 个单元格"
               };
            }

            visibleCount = 0;
            hiddenCount = 0;
            totalCount = 0;
            commentCells = GetCommentCells(selectedRange);

            // A null result means the range has no comments, which is reported as success with
            // zero counts and allHidden instead of isVisible.
            if (commentCells == null)
            {
               return new
               {
                  success = true,
                  allHidden = true,
                  visibleCount = 0,
                  hiddenCount = 0,
                  totalCount = 0,
                  message = "当前范围内没有批注"
               };
            }

            // The lambda updates the captured counters, and each comment is counted as either
            // visible or hidden.
            ForEachBoundedCell(commentCells, cell =>
            {
               totalCount++;

               if (cell.Comment.Visible)
               {
                  visibleCount++;
                  return;
               }

               hiddenCount++;
            });

            // Ties count as visible, so 2 visible and 2 hidden gives true, while 1 visible and 3
            // hidden gives false.
            return new
            {
               success = true,
               isVisible = (totalCount == 0 || visibleCount >= hiddenCount),
               visibleCount = visibleCount,
               hiddenCount = hiddenCount,
               totalCount = totalCount,
               message = $"当前有 {totalCount} 个批注，{visibleCount} 个显示，{hiddenCount} 个隐藏"
            };
         }
         catch (Exception ex)
         {
            return new
            {
               success = false,
               message = "获取批注显示状态失败: " + ex.Message
            };
         }
         finally
         {
            ReleaseDistinctRange(commentCells, selectedRange);
            ReleaseRange(selectedRange);
         }
      }
   }
}
