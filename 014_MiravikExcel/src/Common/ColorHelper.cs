/*
 * Sets the font color of an Excel selection as one undoable step. The overload without a range
 * reads the application's current selection and hands it to the range overload. That overload
 * narrows the range with UsedVisibleRange and refuses it when the size check fails. It then
 * snapshots the range through UnDoManager and writes the color only after the snapshot is
 * confirmed. The size helpers turn a null range or a failed read into a "too large" answer, so an
 * uncertain size ends in skipping rather than writing.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using System;
using System.Runtime.InteropServices;

namespace Miravik.Excel.Common
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class ColorHelper
    {
        /// <summary>
        /// Cell cap passed to UsedVisibleRange and checked again by IsRangeTooLarge.
        /// </summary>
        private const long MAX_FONT_COLOR_CELLS = 200_000L;
        private const int MAX_FONT_COLOR_AREAS = 1_000;

        private static Excel.Range NormalizeTargetRange(Excel.Range range)
        {
            return Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(range, MAX_FONT_COLOR_CELLS);
        }

        /// <summary>
        /// Returns true, meaning skip, for a null range, more than MAX_FONT_COLOR_CELLS cells, zero
        /// areas or any exception. For example a 500 by 500 block (250,000 cells) is rejected,
        /// while 400 by 500 (200,000) passes because the test is strictly greater.
        /// </summary>
        private static bool IsRangeTooLarge(Excel.Range range)
        {
            Excel.Areas areas = null;
            try
            {
                if (range == null || GetRangeCellCount(range) > MAX_FONT_COLOR_CELLS)
                    return true;
                areas = range.Areas;
                return (areas == null ? 0 : areas.Count) == 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("字体颜色统计选区大小失败，按大范围跳过: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// A null range or a failed read yields long.MaxValue, so any comparison against a limit
        /// treats an unmeasurable range as oversized.
        /// </summary>
        private static long GetRangeCellCount(Excel.Range range)
        {
            if (range == null)
            {
                return long.MaxValue;
            }
            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("ColorHelper.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Returns false with a message when no application is available or the selection is not a
        /// cell range, such as a shape, and turns any exception into a false result.
        /// </summary>
        public static bool SetSelectionFontColor(System.Drawing.Color fontColor, out string message)
        {
            Excel.Range range = null;
            try
            {
                Excel.Application app = ExcelStaHandler.Instance.GetApplication();
                if (app == null)
                {
                    message = "未获取到 Excel Application。";
                    return false;
                }

                range = app.Selection as Excel.Range;
                if (range == null)
                {
                    message = "当前选区不是单元格区域（Range），无法修改字体颜色。";
                    return false;
                }

                return SetSelectionFontColor(range, fontColor, out message);
            }
            catch (Exception ex)
            {
                message = "修改字体颜色失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The undo snapshot is taken and verified before the font is touched, so no color is
        /// written without a restorable snapshot. The local flags let the catch block choose
        /// between committing and aborting the open undo entry.
        /// </summary>
        public static bool SetSelectionFontColor(Excel.Range range, System.Drawing.Color fontColor, out string message)
        {
            string undoToken = null;
            bool mutationAttempted = false;
            bool undoFinalized = false;
            Excel.Range normalizedRange = null;
            try
            {
                if (range == null)
                {
                    message = "选区为空，无法修改字体颜色。";
                    return false;
                }

                // The narrowed range replaces the caller's range for every later step, and only
                // this narrowed object is released in the finally block.
                normalizedRange = NormalizeTargetRange(range);
                range = normalizedRange;

                if (IsRangeTooLarge(range))
                {
                    message = "目标区域过大，已跳过字体颜色设置。";
                    return false;
                }

                // The token is also stored on the static UnDoManager.token.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;

                var ws = range.Worksheet;
                if (ws == null)
                    throw new InvalidOperationException("无法获取选区所在工作表。");
                UnDoManager.SnapshotRange(
                    undoToken,
                    ws.Name,
                    range,
                    UnDoOperationType.单元格内容设置);

                // Throwing here reaches the catch block while mutationAttempted is still false, so
                // the entry is aborted and nothing is written.
                if (!UnDoManager.CanRestoreExactly(undoToken, out string restoreIssue))
                    throw new InvalidOperationException("无法建立完整撤销快照，已取消字体颜色设置：" + restoreIssue);

                // ToOle packs red into the low byte, e.g. (255,0,0) becomes 255 and (0,0,255)
                // becomes 16711680.
                int nColor = System.Drawing.ColorTranslator.ToOle(fontColor);
                Excel.Font font = range.Font;
                // The flag is set before the COM write, so a failure during the assignment still
                // counts as a possible partial change.
                mutationAttempted = true;
                font.Color = nColor;

                UnDoManager.Commit(undoToken, "撤销 设置字体颜色 操作");
                undoFinalized = true;
                message = "已修改字体颜色。";
                return true;
            }
            catch (Exception ex)
            {
                // After a write was attempted, the entry is committed so whatever Excel applied
                // can still be undone; a failure before the write aborts it instead.
                if (!undoFinalized && !string.IsNullOrEmpty(undoToken))
                {
                    if (mutationAttempted)
                        UnDoManager.Commit(undoToken, "撤销 未完成的设置字体颜色 操作");
                    else
                        UnDoManager.Abort(undoToken);
                    undoFinalized = true;
                }
                message = "修改字体颜色失败：" + ex.Message;
                return false;
            }
            finally
            {
                if (normalizedRange != null)
                    ReleaseOwnedComObject(normalizedRange);
            }
        }

        /// <summary>
        /// A release failure is logged and not thrown, so cleanup in finally never replaces the
        /// method's result.
        /// </summary>
        private static void ReleaseOwnedComObject(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject))
                return;

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch (Exception ex)
            {
                LogHelper.Info("字体颜色释放临时 COM 对象失败，已忽略: " + ex.Message);
            }
        }
    }
}
