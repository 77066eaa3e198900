/*
 * Provides flat static entry points that run spreadsheet edits on a target range: adding cell
 * comments in bulk, writing a formula into the active cell, deleting zero values, and forwarding
 * text, number and alternating-color requests to other tools as fixed or generated JSON. The three
 * methods that edit directly share one order: resolve the target range, narrow it to used visible
 * cells, reject oversized ranges, snapshot for undo, edit, then commit or abort the undo record.
 * Undo state is shared through the static UnDoManager.token, so a snapshot and its commit must run
 * in that order on the same token. The private helpers at the end resolve and size ranges and
 * decide which COM range objects a caller owns and may release, so that the host's own selection
 * object is never released.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Mix.Component;
using Miravik.Model;
using Microsoft.Office.Interop.Excel;
using Mix = Miravik.Mix.Common;
using Miravik.Excel.Component;
using Newtonsoft.Json;
using Miravik.Excel.Common;
using ExcelApplication = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Excel.Controls
{
    /// <summary>
    /// Excel AI function control.
    /// </summary>
    public static partial class RFunction
    {
        /// <summary>
        /// Batch add notes.
        /// </summary>
        public static int CommentToolAddComment(string commentText, int shapeType = 0, string rangeAddress = null)
        {
            // Empty or whitespace-only text is rejected before any range is touched, so nothing is
            // snapshotted for undo and the result is 0.
            if (string.IsNullOrWhiteSpace(commentText))
            {
                MessageBox.Show("批注内容不能为空", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 0;
            }

            // Both variables are declared outside the try so the finally block can release
            // whichever of them was obtained, including when a later step throws.
            Microsoft.Office.Interop.Excel.Range apiRange = null;
            Microsoft.Office.Interop.Excel.Range range = null;
            string undoToken = null;
            try
            {
                Microsoft.Office.Interop.Excel.Application app = ExcelHandler.Instance.xlApp;
                apiRange = ResolveTargetRange(app, rangeAddress, false);
                if (apiRange == null)
                {
                    MessageBox.Show("请先选择一个单元格范围", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                // Narrows the resolved range to its used, visible cells using a 50000-cell cap; a
                // null result means nothing is left to process and the method returns 0 without
                // starting undo.
                range = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(apiRange, 50000L);
                if (range == null)
                {
                    MessageBox.Show("当前选区没有可处理的已用可见单元格", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                // The size is checked again on the narrowed range with the same 50000 limit, so an
                // oversized target is skipped with a warning before any undo snapshot exists.
                if (IsRangeTooLarge(range, 50000L))
                {
                    MessageBox.Show("目标区域过大，已跳过添加批注", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                // Order matters: the undo token is ensured first, the target is snapshotted under
                // it, and only then is the static token read, so undoToken names the record that
                // holds this snapshot.
                EnsureUndoToken();
                SnapshotTargetRange(range, false, false);
                undoToken = Miravik.Mix.Common.UnDoManager.token;
                int count = ExcelPlus.AddCommentsToRange(app, range, commentText, shapeType);
                // The success flag passed here is count > 0, so a run that added no comments is
                // reported to the undo helper as unsuccessful.
                CommitCommentUndo(undoToken, count > 0, "撤销 批量添加批注 操作");
                return count;
            }
            catch
            {
                // undoToken is still null if the failure came before the snapshot step; the helper
                // is called with a false success flag either way, and the exception is rethrown to
                // the caller.
                CommitCommentUndo(undoToken, false, "撤销 批量添加批注 操作");
                throw;
            }
            finally
            {
                // Both ranges are released only when their workbook|sheet|address keys differ;
                // when they name the same cells, neither is released here. When that check fails
                // it reports the ranges as different, so both are then released.
                bool releaseRange = !AiRangesReferToSameAddress(apiRange, range);
                if (apiRange != null && releaseRange) ReleaseComObject(apiRange);
                if (range != null && releaseRange) ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Write a generated UDF formula to the selected cell.
        /// </summary>
        public static bool UdfInsertFunctionToActiveCell(string formula, bool overwrite = false)
        {
            string token = null;
            // The null-conditional yields null when there is no application or no active cell, and
            // the method then returns false without reading or writing anything.
            Microsoft.Office.Interop.Excel.Range range = ((Microsoft.Office.Interop.Excel._Application)ExcelHandler.Instance.xlApp)?.ActiveCell;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            if (range == null)
            {
                return false;
            }

            bool isNotEmpty = false;
            try
            {
                // A failure to read Value2 is only logged, so isNotEmpty stays false and the cell
                // is then treated as empty and may be written. A value whose text is only
                // whitespace also counts as empty.
                object currentValue = range.Value2;
                isNotEmpty = currentValue != null && !string.IsNullOrEmpty(currentValue.ToString().Trim());
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("读取活动单元格失败: " + ex.Message, ex);
            }

            // The occupancy check runs before the formula is validated, so a filled cell with
            // overwrite false returns false even when the formula itself is also invalid.
            if (isNotEmpty && !overwrite)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(formula))
            {
                return false;
            }

            // Adds a leading '=' when it is missing, so "SUM(A1:A3)" is written as "=SUM(A1:A3)";
            // text that already starts with '=' is left unchanged.
            if (!formula.StartsWith("="))
            {
                formula = "=" + formula;
            }

            try
            {
                worksheet = range.Worksheet;
                if (worksheet == null)
                {
                    return false;
                }

                // The new token is also stored in the static UnDoManager.token, which is state
                // shared with any other code that reads the current undo token.
                token = Miravik.Mix.Common.UnDoManager.Begin("IxmeZo");
                Miravik.Mix.Common.UnDoManager.token = token;
                Miravik.Mix.Common.UnDoManager.SnapshotRangeLite(
                    token,
                    worksheet.Name,
                    range,
                    Miravik.Mix.Common.UnDoOperationType.CellEdit,
                    null,
                    false,
                    false);
                // If the snapshot cannot restore the cell exactly, the token is aborted and
                // cleared before throwing, so the catch block below does not commit it and no
                // formula is written.
                if (!Miravik.Mix.Common.UnDoManager.CanRestoreExactly(token, out var undoBlockReason))
                {
                    Miravik.Mix.Common.UnDoManager.Abort(token);
                    token = null;
                    throw new InvalidOperationException("无法建立完整撤销快照，已取消插入UDF公式：" + undoBlockReason);
                }

                // Only this assignment changes the sheet. The token is cleared right after the
                // commit, so an exception raised later cannot commit it a second time.
                range.Formula = formula;
                Miravik.Mix.Common.UnDoManager.Commit(token, "撤销 插入UDF公式 操作");
                token = null;
                return true;
            }
            catch
            {
                // A non-empty token here means the snapshot was taken but the write or its commit
                // threw; the snapshot is committed under an "unfinished" label instead of being
                // discarded, and the exception is rethrown.
                if (!string.IsNullOrEmpty(token))
                {
                    Miravik.Mix.Common.UnDoManager.Commit(token, "撤销 未完成的插入UDF公式 操作");
                }
                throw;
            }
        }

        /// <summary>
        /// Delete zero values in the given scope.
        /// </summary>
        /// <returns></returns>
        public static string DeleteZeroByCriteria(string selectedTypesJson = "[]", string rangeAddress = null)
        {
            {
                Microsoft.Office.Interop.Excel.Application app = ExcelHandler.Instance.xlApp;
                Microsoft.Office.Interop.Excel.Range apiRange = null;
                Microsoft.Office.Interop.Excel.Range range = null;
                // Two flags track how far undo got: started means a token exists, completed means
                // the snapshot was taken. The catch block uses them to commit a finished snapshot
                // or abort a bare token.
                bool undoTokenStarted = false;
                bool undoTokenCompleted = false;
                try
                {
                    apiRange = ResolveTargetRange(app, rangeAddress, false);
                    if (apiRange == null)
                    {
                        MessageBox.Show("请先选择一个单元格范围", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "请先选择一个单元格范围";
                    }
                    // A null selectedTypesJson falls back to the empty JSON array "[]", which is
                    // also the default argument; criteria are parsed before the range is narrowed
                    // or any undo work begins.
                    ZeroValueOps.ZeroCriteria criteria = ZeroValueOps.FromJsonString(selectedTypesJson ?? "[]");
                    ZeroValueOps zeroValueOps = new ZeroValueOps();

                    // This operation uses a 200000-cell cap, four times the cap used for adding
                    // comments, both when narrowing the range and in the size check that follows.
                    range = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(apiRange, 200000L);
                    if (range == null)
                    {
                        MessageBox.Show("当前选区没有可处理的已用可见单元格", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "当前选区没有可处理的已用可见单元格";
                    }

                    if (IsRangeTooLarge(range, 200000L))
                    {
                        MessageBox.Show("目标区域过大，已跳过删除0值操作", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return "目标区域过大，已跳过删除0值操作";
                    }

                    // undoTokenStarted is set only after EnsureUndoToken returns, so if that call
                    // throws, the catch block neither commits nor aborts.
                    EnsureUndoToken();
                    undoTokenStarted = true;
                    SnapshotTargetRange(range, false, false);
                    // From here on an exception commits the snapshot as an unfinished deletion, so
                    // zeros already removed by DeleteZeros before a failure remain undoable.
                    undoTokenCompleted = true;
                    int count = zeroValueOps.DeleteZeros(app, range, criteria);

                    // The return string is the result the caller gets; for example, 12 deleted
                    // cells produce the success message with 12 in it. The success path shows no
                    // message box, but the no-zeros path does.
                    if (count > 0)
                    {
                        UnDoPack.Commit("撤销 删除0值 操作");
                        undoTokenCompleted = false;
                        return $"执行成功，已删除 {count} 个0值";
                    }
                    else
                    {
                        // With nothing deleted, the snapshot is aborted rather than committed, so
                        // no empty undo entry is recorded; the completed flag is then cleared.
                        UnDoPack.Abort();
                        MessageBox.Show("未找到可删除的0值", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        undoTokenCompleted = false;
                        return "未找到可删除的0值";
                    }
                }
                catch
                {
                    // Reached only when the snapshot exists and neither the commit nor the abort
                    // above has already run, since both of those paths clear undoTokenCompleted
                    // first.
                    if (undoTokenCompleted)
                    {
                        UnDoPack.Commit("撤销 未完成的删除0值 操作");
                    }
                    else if (undoTokenStarted)
                    {
                        UnDoPack.Abort();
                    }
                    throw;
                }
                finally
                {
                    bool releaseRange = !AiRangesReferToSameAddress(apiRange, range);
                    if (apiRange != null && releaseRange) ReleaseComObject(apiRange);
                    if (range != null && releaseRange) ReleaseComObject(range);
                }


            }
        }

        #region 文本编辑

        public static string TextEditorExecute(string section,string formDataJson = "{}", string rangeAddress = null)
        {
            // Passes the section name, form JSON and optional address straight to the text editor;
            // the wrappers below differ only in the fixed section and JSON they pass.
            return TextEitor.ExecuteTextEditForAi(section, formDataJson, rangeAddress);
        }
        /// <summary>
        /// ai 大小写 转大写
        /// </summary>
        /// <param name="rangeAddress"></param>
        /// <returns></returns>
        public static string TextEditorUppercaseExecute( string rangeAddress = null)
        {
            // The case-conversion wrappers share the "caseConversion" section and differ only in
            // their caseType value: upper, lower or title.
            return TextEditorExecute("caseConversion", "{\"caseType\":\"upper\"}", rangeAddress);
        }
        /// <summary>
        /// ai 大小写 转小写
        /// </summary>
        /// <param name="rangeAddress"></param>
        /// <returns></returns>
        public static string TextEditorLowercaseExecute(string rangeAddress = null)
        {
            return TextEditorExecute("caseConversion", "{\"caseType\":\"lower\"}", rangeAddress);
        }
        /// <summary>
        /// ai 大小写 首字母大写
        /// </summary>
        /// <param name="rangeAddress"></param>
        /// <returns></returns>
        public static string TextEditorTitleCaseExecute(string rangeAddress = null)
        {
            return TextEditorExecute("caseConversion", "{\"caseType\":\"title\"}", rangeAddress);
        }
        /// <summary>
        /// ai 全角转半角
        /// </summary>
        /// <param name="rangeAddress"></param>
        /// <returns></returns>
        public static string TextEditorFullToHalfExecute(string rangeAddress = null)
        {
            // The width-conversion wrappers share the "angleConversion" section; "half" and "full"
            // in angleType select the direction of conversion.
            return TextEditorExecute("angleConversion", "{\"angleType\":\"half\"}", rangeAddress);
        }
        /// <summary>
        /// ai 半角转全角
        /// </summary>
        /// <param name="rangeAddress"></param>
        /// <returns></returns>
        public static string TextEditorHalfToFullExecute(string rangeAddress = null)
        {
            return TextEditorExecute("angleConversion", "{\"angleType\":\"full\"}", rangeAddress);
        }
        #endregion

        #region 数字计算

        /// <summary>
        /// 数字计算AI适配函数
        /// </summary>
        /// <param name="calcType">计算类型（添加/减去/乘以/除以/百分比）</param>
        /// <param name="formDataJson">表单数据JSON字符串</param>
        /// <param name="rangeAddress">目标区域地址（可选，为空时默认选中区域）</param>
        /// <returns>执行结果提示</returns>
        public static string NumberCalculatorExecute(string calcType, string formDataJson = "{}", string rangeAddress = null)
        {
            return Miravik.Excel.Controls.NumberCalculator.ExecuteNumberCalculationForAi(calcType, formDataJson, rangeAddress);
        }
        /// <summary>
        /// 添加数字AI执行函数 - 在选中区域数字后添加指定数值
        /// </summary>
        /// <param name="coefficient">添加的数值（默认0）</param>
        /// <param name="digits">小数点后保留位数（默认2）</param>
        /// <param name="rangeAddress">目标区域地址（可选，为空时默认选中区域）</param>
        /// <returns>执行结果</returns>
        public static string NumberCalculatorAddExecute(double coefficient = 0, int digits = 2, string rangeAddress = null)
        {
            // The coefficient is formatted with the invariant culture so the JSON always uses '.'
            // as the decimal separator; for example, 2.5 with digits 2 becomes
            // {"coefficient":2.5,"digits":2} even under a culture that writes 2,5. The other
            // calculator wrappers build the same shape and change only calcType.
            return NumberCalculatorExecute("add", $"{{\"coefficient\":{coefficient.ToString(System.Globalization.CultureInfo.InvariantCulture)},\"digits\":{digits}}}", rangeAddress);
        }

        /// <summary>
        /// 减去数字AI执行函数 - 在选中区域数字后减去指定数值
        /// </summary>
        /// <param name="coefficient">减去的数值（默认0）</param>
        /// <param name="digits">小数点后保留位数（默认2）</param>
        /// <param name="rangeAddress">目标区域地址（可选，为空时默认选中区域）</param>
        /// <returns>执行结果</returns>
        public static string NumberCalculatorSubtractExecute(double coefficient = 0, int digits = 2, string rangeAddress = null)
        {
            return NumberCalculatorExecute("subtract", $"{{\"coefficient\":{coefficient.ToString(System.Globalization.CultureInfo.InvariantCulture)},\"digits\":{digits}}}", rangeAddress);
        }

        /// <summary>
        /// 乘以数字AI执行函数 - 在选中区域数字后乘以指定数值
        /// </summary>
        /// <param name="coefficient">乘以的系数（默认1）</param>
        /// <param name="digits">小数点后保留位数（默认2）</param>
        /// <param name="rangeAddress">目标区域地址（可选，为空时默认选中区域）</param>
        /// <returns>执行结果</returns>
        public static string NumberCalculatorMultiplyExecute(double coefficient = 1, int digits = 2, string rangeAddress = null)
        {
            return NumberCalculatorExecute("multiply", $"{{\"coefficient\":{coefficient.ToString(System.Globalization.CultureInfo.InvariantCulture)},\"digits\":{digits}}}", rangeAddress);
        }

        /// <summary>
        /// 除以数字AI执行函数 - 在选中区域数字后除以指定数值
        /// </summary>
        /// <param name="coefficient">除以的数值（默认1）</param>
        /// <param name="digits">小数点后保留位数（默认2）</param>
        /// <param name="rangeAddress">目标区域地址（可选，为空时默认选中区域）</param>
        /// <returns>执行结果</returns>
        public static string NumberCalculatorDivideExecute(double coefficient = 1, int digits = 2, string rangeAddress = null)
        {
            return NumberCalculatorExecute("divide", $"{{\"coefficient\":{coefficient.ToString(System.Globalization.CultureInfo.InvariantCulture)},\"digits\":{digits}}}", rangeAddress);
        }

        /// <summary>
        /// 数字转百分比AI执行函数 - 将选中区域数字转换为百分比（乘以指定百分比系数）
        /// </summary>
        /// <param name="coefficient">百分比系数（默认100，例如转换为百分比乘以100）</param>
        /// <param name="digits">小数点后保留位数（默认2）</param>
        /// <param name="rangeAddress">目标区域地址（可选，为空时默认选中区域）</param>
        /// <returns>执行结果</returns>
        public static string NumberCalculatorPercentageExecute(double coefficient = 100, int digits = 2, string rangeAddress = null)
        {
            return NumberCalculatorExecute("percentage", $"{{\"coefficient\":{coefficient.ToString(System.Globalization.CultureInfo.InvariantCulture)},\"digits\":{digits}}}", rangeAddress);
        }
        #endregion

        #region 行隔色和列隔色

        /// <summary>
        /// 参数化链接：为区域应用行隔色（交替行颜色）
        /// </summary>
        public static string ApplyRowSpacedColors(string configJson = "{}", string rangeAddress = null)
        {
            return RowColorTool.ApplyRowColorsForAi(configJson, rangeAddress);
        }

        /// <summary>
        /// 为区域应用，蓝白间隔
        /// </summary>
        public static string RowSpacedColorBlueWhiteExecute(string rangeAddress = null)
        {
            // 蓝色与白色交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#E7F3FF"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":1,""secondary"":1},""styleOptions"":[""withBorder""]}";
            // The four single-interval presets set both intervals to 1 and add withBorder; the
            // two-rows preset keeps the first color set and raises both intervals to 2.
            return ApplyRowSpacedColors(configJson, rangeAddress);
        }


        /// <summary>
        /// 为区域应用，绿白间隔
        /// </summary>
        public static string RowSpacedColorGreenWhiteExecute(string rangeAddress = null)
        {
            // 绿色与白色交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#E8F5E9"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":1,""secondary"":1},""styleOptions"":[""withBorder""]}";
            return ApplyRowSpacedColors(configJson, rangeAddress);
        }


        /// <summary>
        /// 为区域应用，灰白间隔
        /// </summary>
        public static string RowSpacedColorGrayWhiteExecute(string rangeAddress = null)
        {
            // 灰色与白色交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#F5F5F5"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":1,""secondary"":1},""styleOptions"":[""withBorder""]}";
            return ApplyRowSpacedColors(configJson, rangeAddress);
        }


        /// <summary>
        /// 为区域应用，黄白间隔
        /// </summary>
        public static string RowSpacedColorYellowWhiteExecute(string rangeAddress = null)
        {
            // 黄色与白色交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#FFF8E1"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":1,""secondary"":1},""styleOptions"":[""withBorder""]}";
            return ApplyRowSpacedColors(configJson, rangeAddress);
        }


        /// <summary>
        /// 为区域应用，行隔色，两行一变
        /// </summary>
        public static string RowSpacedColorTwoRowsEachExecute(string rangeAddress = null)
        {
            // 蓝色两行一变与白色两行一变交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#E7F3FF"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":2,""secondary"":2},""styleOptions"":[""withBorder""]}";
            // Same colors as the blue-white preset. Only the interval values change from 1 to 2,
            // and the JSON shape stays identical, so the row tool parses every preset the same
            // way.
            return ApplyRowSpacedColors(configJson, rangeAddress);
        }

        /// <summary>
        /// 参数化链接：为区域应用列隔色（交替列颜色）
        /// </summary>
        public static string ApplyColSpacedColors(string configJson = "{}", string rangeAddress = null)
        {
            // The column presets below pass JSON strings identical to the row presets; only the
            // tool that receives them differs, so keep each row preset in step with its column
            // twin.
            return ColumnColorTool.ApplyColumnColorsForAi(configJson, rangeAddress);
        }


        /// <summary>
        /// 为区域应用，蓝白列间隔
        /// </summary>
        public static string ColSpacedColorBlueWhiteExecute(string rangeAddress = null)
        {
            // 蓝色与白色交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#E7F3FF"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":1,""secondary"":1},""styleOptions"":[""withBorder""]}";
            // Same JSON as RowSpacedColorBlueWhiteExecute, sent to the column tool instead of the
            // row tool.
            return ApplyColSpacedColors(configJson, rangeAddress);
        }


        /// <summary>
        /// 为区域应用，绿白间隔
        /// </summary>
        public static string ColSpacedColorGreenWhiteExecute(string rangeAddress = null)
        {
            // 绿色与白色交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#E8F5E9"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":1,""secondary"":1},""styleOptions"":[""withBorder""]}";
            return ApplyColSpacedColors(configJson, rangeAddress);
        }


        /// <summary>
        /// 为区域应用，灰白列间隔
        /// </summary>
        public static string ColSpacedColorGrayWhiteExecute(string rangeAddress = null)
        {
            // 灰色与白色交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#F5F5F5"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":1,""secondary"":1},""styleOptions"":[""withBorder""]}";
            return ApplyColSpacedColors(configJson, rangeAddress);
        }


        /// <summary>
        /// 为区域应用，黄白列间隔
        /// </summary>
        public static string ColSpacedColorYellowWhiteExecute(string rangeAddress = null)
        {
            // 黄色与白色交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#FFF8E1"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":1,""secondary"":1},""styleOptions"":[""withBorder""]}";
            return ApplyColSpacedColors(configJson, rangeAddress);
        }


        /// <summary>
        /// 为区域应用，列隔色，两列一变
        /// </summary>
        public static string ColSpacedColorTwoColsEachExecute(string rangeAddress = null)
        {
            // 蓝色两列一变与白色两列一变交替，还需要加边框线
            string configJson = @"{""colors"":{""primary"":""#E7F3FF"",""secondary"":""#FFFFFF""},""intervals"":{""primary"":2,""secondary"":2},""styleOptions"":[""withBorder""]}";
            return ApplyColSpacedColors(configJson, rangeAddress);
        }

        #endregion

        #region AI 选区辅助

        /// <summary>
        /// 解析合并类操作的目标区域：优先地址，其次连续区域或当前选区，并收敛到已用可见单元格
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range ResolveMergeOperationRange(Microsoft.Office.Interop.Excel.Application app, string rangeAddress, bool continuousFallback = true, long maxCells = 200000L)
        {
            // sourceRange is owned by this method unless it came from app.Selection. fromSelection
            // records that case so the host's selection object is never released here.
            Microsoft.Office.Interop.Excel.Range sourceRange = null;
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            bool fromSelection = false;
            try
            {
                // An explicit address takes priority; if it resolves to null, the code falls
                // through to the fallbacks below instead of failing.
                if (!string.IsNullOrWhiteSpace(rangeAddress))
                {
                    sourceRange = Miravik.Excel.RangeEngine.ExcelRangeHelper.GetRangeFromAddress(app, rangeAddress);
                }

                // With continuousFallback true the contiguous range from the helper is used;
                // otherwise the current selection is used, and only when it is a Range, since
                // Selection can be a shape or chart object.
                if (sourceRange == null)
                {
                    if (continuousFallback)
                    {
                        sourceRange = Miravik.Excel.RangeEngine.MergeContentHelper.GetContinuousRange(app);
                    }
                    else
                    {
                        sourceRange = (app != null ? (object)app.Selection : null) as Microsoft.Office.Interop.Excel.Range;
                        fromSelection = sourceRange != null;
                    }
                }

                if (sourceRange == null)
                {
                    return null;
                }

                // The narrowed result is what the caller receives and owns; maxCells defaults to
                // 200000, matching the zero-deletion limit.
                usedRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(sourceRange, maxCells);
                // When the narrowed range has the same address as the host selection, a fresh
                // Range is fetched by address. If that fetch fails, the clone is null and this
                // method returns null rather than hand back the selection itself.
                if (fromSelection && AiRangesReferToSameAddress(usedRange, sourceRange))
                {
                    // 宿主选区不能被释放，复制一份独立的Range供调用方释放
                    usedRange = CloneRangeForOwnedReleaseForAi(usedRange);
                }
                return usedRange;
            }
            finally
            {
                // The source is released only when this method owns it and it names different
                // cells from the returned range, so the returned object is not released along with
                // its source.
                if (sourceRange != null && !fromSelection && !AiRangesReferToSameAddress(sourceRange, usedRange))
                {
                    ReleaseComObject(sourceRange);
                }
            }
        }

        /// <summary>
        /// 判断两个区域是否指向同一工作簿、工作表和地址
        /// </summary>
        private static bool AiRangesReferToSameAddress(Microsoft.Office.Interop.Excel.Range left, Microsoft.Office.Interop.Excel.Range right)
        {
            // Either side being null counts as different ranges, so callers release each non-null
            // range.
            if (left == null || right == null)
            {
                return false;
            }

            try
            {
                string leftKey = BuildAiRangeIdentityKey(left);
                string rightKey = BuildAiRangeIdentityKey(right);
                // Keys are compared ordinal and case-insensitively, so "$A$1" on "Sheet1" matches
                // "$a$1" on "SHEET1"; a blank left key never matches.
                return !string.IsNullOrWhiteSpace(leftKey) && string.Equals(leftKey, rightKey, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // Any COM failure while building keys is logged and reported as different ranges,
                // which leads callers to release both objects.
                Miravik.Common.LogHelper.Info("AI range identity check failed, treating as different ranges: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 生成区域标识：工作簿|工作表|地址
        /// </summary>
        private static string BuildAiRangeIdentityKey(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return null;
            }

            // The key format is workbook|sheet|address; a part that cannot be read stays an empty
            // string, so the key is still built rather than discarded.
            Microsoft.Office.Interop.Excel.Workbook workbook = null;
            string workbookName = string.Empty;
            string sheetName = string.Empty;
            try
            {
                Microsoft.Office.Interop.Excel.Worksheet worksheet = range.Worksheet;
                // Worksheet.Parent is cast with 'as', so a parent that is not a Workbook leaves
                // the workbook part empty instead of throwing.
                workbook = (worksheet != null ? (object)worksheet.Parent : null) as Microsoft.Office.Interop.Excel.Workbook;
                workbookName = workbook != null ? workbook.FullName : null;
                // The full path is preferred because it tells apart two open workbooks with the
                // same file name; Name is used only when FullName is blank.
                if (string.IsNullOrWhiteSpace(workbookName))
                {
                    workbookName = (workbook != null ? workbook.Name : null) ?? string.Empty;
                }
                sheetName = (worksheet != null ? worksheet.Name : null) ?? string.Empty;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info("AI range workbook/sheet identity read failed: " + ex.Message);
            }

            // The address comes from the safe getter with an empty default, so a failed address
            // read yields a key ending in "|".
            string address = GetSafeRangeAddressForAi(range, "");
            return workbookName + "|" + sheetName + "|" + address;
        }

        /// <summary>
        /// 按地址重新获取一个独立的Range，避免释放宿主选区
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range CloneRangeForOwnedReleaseForAi(Microsoft.Office.Interop.Excel.Range range)
        {
            // Returns a new Range fetched by address from the same sheet, which the caller may
            // release; null means the copy could not be made and nothing was created.
            if (range == null)
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            try
            {
                worksheet = range.Worksheet;
                if (worksheet == null)
                {
                    return null;
                }

                // A blank address means the range cannot be located again, so null is returned
                // instead of a guessed range.
                string address = GetSafeRangeAddressForAi(range, "");
                if (string.IsNullOrWhiteSpace(address))
                {
                    return null;
                }

                // Indexing the worksheet by address yields a separate COM object, so releasing it
                // does not release the caller's original range object.
                return worksheet.Range[address];
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into null, so a caller gets no range rather than
                // the host selection.
                Miravik.Common.LogHelper.Info("AI 操作复制选区Range失败，已保守跳过避免释放宿主选区: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 统计选区各分块的行数之和
        /// </summary>
        private static long GetRangeAreaRowCountForAi(Microsoft.Office.Interop.Excel.Range range)
        {
            // Sums rows across areas; for example, A1:B3 plus D5:D6 gives 3 + 2 = 5. A null range
            // gives 0.
            if (range == null)
            {
                return 0L;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                long total = 0L;
                areas = range.Areas;
                int areaCount = areas == null ? 0 : areas.Count;
                // Selections with more than 1000 areas are only logged and still counted in full.
                if (areaCount > 1000)
                {
                    Miravik.Common.LogHelper.Info(string.Format("AI 选区包含 {0} 个不连续区域，将按区域顺序统计，执行时间可能较长。", areaCount));
                }

                // Areas is indexed from 1, as in the Excel object model.
                for (int index = 1; index <= areaCount; index++)
                {
                    Microsoft.Office.Interop.Excel.Range rows = areas[index].Rows;
                    total += Miravik.Common.ExcelRangeMetrics.GetDimensionCount(rows, "行数");
                }
                return total;
            }
            catch (Exception ex)
            {
                // On failure the count becomes long.MaxValue, so any size limit the caller checks
                // will treat the range as too large.
                Miravik.Common.LogHelper.Error("AI 统计选区行数失败，按超大区域处理: " + ex.Message, ex);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 整行或整列选区收敛到已用区域
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetUsedSelectionScopeForAi(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range range)
        {
            // Returns null for no range or no usable areas, the input range itself when it is not
            // a whole-row or whole-column selection, and otherwise a new intersection range with
            // the used area.
            if (range == null)
            {
                return null;
            }

            // A range with zero areas or an unreadable Areas collection is rejected here, before
            // any worksheet properties are read.
            if (!HasSupportedAreaCountForAi(range))
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range sheetRows = null;
            Microsoft.Office.Interop.Excel.Range sheetColumns = null;
            Microsoft.Office.Interop.Excel.Range selectionColumns = null;
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            Microsoft.Office.Interop.Excel.Range scope = null;
            try
            {
                worksheet = range.Worksheet;
                if (worksheet == null)
                {
                    return range;
                }

                sheetRows = worksheet.Rows;
                sheetColumns = worksheet.Columns;
                Microsoft.Office.Interop.Excel.Range selectionRows = range.Rows;
                selectionColumns = range.Columns;
                // The fallbacks are chosen so a failed read tips toward "entire": an unreadable
                // selection count becomes long.MaxValue and an unreadable sheet count becomes 0,
                // and either makes the checks below true.
                long selectionRowCount = GetRangeDimensionCountForAi(selectionRows, "选区行数", long.MaxValue);
                long selectionColumnCount = GetRangeDimensionCountForAi(selectionColumns, "选区列数", long.MaxValue);
                long sheetRowCount = GetRangeDimensionCountForAi(sheetRows, "工作表行数", 0L);
                long sheetColumnCount = GetRangeDimensionCountForAi(sheetColumns, "工作表列数", 0L);
                // Column B:B spans every sheet row, so selectionRowCount reaches sheetRowCount and
                // the selection counts as whole columns.
                bool isEntireColumns = sheetRowCount <= 0L || selectionRowCount >= sheetRowCount;
                bool isEntireRows = sheetColumnCount <= 0L || selectionColumnCount >= sheetColumnCount;
                // An ordinary block such as C5:F20 is returned unchanged, so the caller's
                // ownership of that object also stays unchanged.
                if (!isEntireColumns && !isEntireRows)
                {
                    return range;
                }

                // For whole columns B:B on a sheet whose used range is A1:D20, the intersection is
                // B1:B20; a selection outside the used range intersects to null and the method
                // returns null.
                usedRange = worksheet.UsedRange;
                scope = app == null ? null : app.Intersect(range, usedRange);
                if (!HasSupportedAreaCountForAi(scope))
                {
                    return null;
                }

                // scope is cleared before returning so the finally block does not release the
                // object handed to the caller.
                Microsoft.Office.Interop.Excel.Range result = scope;
                scope = null;
                return result;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("AI 收敛整行整列选区失败，按无效范围处理: " + ex.Message, ex);
                return null;
            }
            finally
            {
                if (scope != null)
                {
                    ReleaseComObject(scope);
                }
            }
        }

        /// <summary>
        /// 读取区域的单元格数，失败时返回指定的回退值
        /// </summary>
        private static long GetRangeDimensionCountForAi(Microsoft.Office.Interop.Excel.Range range, string dimensionName, long fallback)
        {
            // A null range or any exception during counting gives the caller's fallback value, so
            // each caller decides how a failure is read.
            try
            {
                return range == null ? fallback : ReadRangeCountForAi(range);
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("AI 读取" + dimensionName + "失败，按边界选区处理: " + ex.Message, ex);
                return fallback;
            }
        }

        /// <summary>
        /// Counts cells through ExcelRangeMetrics.GetCellCount; a null range counts as 0, which
        /// IsSingleCellRange relies on.
        /// </summary>
        private static long ReadRangeCountForAi(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return 0L;
            }

            return Miravik.Common.ExcelRangeMetrics.GetCellCount(range);
        }

        /// <summary>
        /// 获取选区第一列与已用区域的交集
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetFirstColumnUsedScopeForAi(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range selection)
        {
            // The result is a new intersection range for the caller to release, or null when the
            // selection, sheet or used range is missing.
            if (app == null || selection == null)
            {
                return null;
            }

            if (!HasSupportedAreaCountForAi(selection))
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range usedRange = null;
            Microsoft.Office.Interop.Excel.Range firstColumn = null;
            Microsoft.Office.Interop.Excel.Range scope = null;
            try
            {
                worksheet = selection.Worksheet;
                usedRange = worksheet != null ? worksheet.UsedRange : null;
                if (worksheet == null || usedRange == null)
                {
                    return null;
                }

                // A multi-row selection uses its own first column, so C5:E10 gives C5:C10 before
                // intersecting with the used range.
                if (Miravik.Common.ExcelRangeMetrics.GetDimensionCount(selection.Rows, "行数") > 1L)
                {
                    firstColumn = selection.Columns[1] as Microsoft.Office.Interop.Excel.Range;
                }
                else
                {
                    // A single-row selection expands to the whole column of its top-left cell, so
                    // C5 with used range A1:E30 gives C1:C30.
                    firstColumn = CreateAiTaskPaneWorksheetCell(worksheet, selection.Row, selection.Column)?.EntireColumn;
                }

                // Intersect returns null when the column lies outside the used range, and the area
                // check below then yields null.
                scope = firstColumn == null ? null : app.Intersect(usedRange, firstColumn);
                if (HasSupportedAreaCountForAi(scope))
                {
                    return scope;
                }

                if (scope != null)
                {
                    ReleaseComObject(scope);
                    scope = null;
                }
                return null;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("AI value screening could not resolve the first used column: " + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// 判断选区分块数是否可处理
        /// </summary>
        private static bool HasSupportedAreaCountForAi(Microsoft.Office.Interop.Excel.Range range)
        {
            // Returns true for any positive area count; more than 1000 areas only adds a log line,
            // and an unreadable Areas collection returns false.
            if (range == null)
            {
                return false;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                areas = range.Areas;
                int areaCount = areas == null ? 0 : areas.Count;
                if (areaCount > 1000)
                {
                    Miravik.Common.LogHelper.Info(string.Format("AI 选区包含 {0} 个不连续区域，将按区域顺序处理，执行时间可能较长。", areaCount));
                }
                return areaCount > 0;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("AI 统计选区分块失败，已跳过: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// 统计选区各分块的列数之和
        /// </summary>
        private static long GetRangeAreaColumnCountForAi(Microsoft.Office.Interop.Excel.Range range)
        {
            // The column counterpart of GetRangeAreaRowCountForAi: A1:B3 plus D5:D6 gives 2 + 1 =
            // 3 columns.
            if (range == null)
            {
                return 0L;
            }

            Microsoft.Office.Interop.Excel.Areas areas = null;
            try
            {
                long total = 0L;
                areas = range.Areas;
                int areaCount = areas == null ? 0 : areas.Count;
                if (areaCount > 1000)
                {
                    Miravik.Common.LogHelper.Info(string.Format("AI 选区包含 {0} 个不连续区域，将按区域顺序统计，执行时间可能较长。", areaCount));
                }

                for (int index = 1; index <= areaCount; index++)
                {
                    Microsoft.Office.Interop.Excel.Range columns = areas[index].Columns;
                    total += Miravik.Common.ExcelRangeMetrics.GetDimensionCount(columns, "列数");
                }
                return total;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("AI column count failed: " + ex.Message, ex);
                // On failure the count becomes long.MaxValue, so any size check the caller makes
                // rejects the range.
                return long.MaxValue;
            }
        }

        /// <summary>
        /// 按源区域尺寸，从目标单元格（或活动单元格）起算输出区域
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetSizedOutputRange(Microsoft.Office.Interop.Excel.Application app, Microsoft.Office.Interop.Excel.Range sourceRange, string targetRangeAddress)
        {
            // Builds a block with the source's dimensions anchored at a start cell; for example, a
            // 10-row, 4-column source starting at C5 gives C5:F14.
            if (app == null || sourceRange == null)
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Range startCell = null;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            Microsoft.Office.Interop.Excel.Range sheetRows = null;
            Microsoft.Office.Interop.Excel.Range sheetColumns = null;
            Microsoft.Office.Interop.Excel.Range outputRange = null;
            bool returned = false;
            try
            {
                // An explicit target must be exactly one cell in one area; anything else,
                // including an address that resolves to null, throws instead of falling back.
                if (!string.IsNullOrWhiteSpace(targetRangeAddress))
                {
                    Microsoft.Office.Interop.Excel.Range targetRange = Miravik.Excel.RangeEngine.ExcelRangeHelper.GetRangeFromAddress(app, targetRangeAddress);
                    if (!IsSingleCellRange(targetRange))
                    {
                        throw new InvalidOperationException("目标位置必须是单个单元格");
                    }
                    startCell = targetRange;
                }

                // Without a target address the active cell is used.
                if (startCell == null)
                {
                    startCell = app.ActiveCell;
                }

                // With no active cell, A1 of the active sheet is used; the 'as' cast yields null
                // for a non-worksheet sheet, and the method then returns null.
                if (startCell == null)
                {
                    startCell = CreateAiTaskPaneWorksheetCell(app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet, 1, 1);
                }

                if (startCell == null)
                {
                    return null;
                }

                worksheet = startCell.Worksheet;
                if (worksheet == null)
                {
                    return null;
                }

                // The row and column counts come from GetAreaDimensions on the source, so the
                // output has the same shape as the source, not the shape of the start cell.
                var dimensions = GetAreaDimensions(sourceRange);
                int rowCount = dimensions.Item1;
                int columnCount = dimensions.Item2;
                sheetRows = worksheet.Rows;
                sheetColumns = worksheet.Columns;
                long sheetRowCount = GetRangeDimensionCountForAi(sheetRows, "目标工作表行数", 0L);
                long sheetColumnCount = GetRangeDimensionCountForAi(sheetColumns, "目标工作表列数", 0L);
                // The end is start plus size minus one, computed as long so large sizes cannot
                // overflow: row 5 plus 10 rows ends at row 14.
                long endRow = (long)startCell.Row + rowCount - 1L;
                long endColumn = (long)startCell.Column + columnCount - 1L;
                // Unreadable sheet sizes fall back to 0 and fail this check, so an unknown
                // boundary is treated as out of bounds; the int.MaxValue test guards the casts
                // below.
                if (sheetRowCount <= 0L || sheetColumnCount <= 0L || endRow > sheetRowCount || endColumn > sheetColumnCount || endRow > int.MaxValue || endColumn > int.MaxValue)
                {
                    throw new InvalidOperationException("目标区域超出工作表边界，请重新选择目标位置");
                }

                outputRange = CreateAiTaskPaneWorksheetRange(worksheet, startCell, (int)endRow, (int)endColumn);
                // Once returned is set, the finally block leaves outputRange alone, because the
                // caller now owns it.
                returned = true;
                return outputRange;
            }
            finally
            {
                if (!returned && outputRange != null)
                {
                    ReleaseComObject(outputRange);
                }
            }
        }

        /// <summary>
        /// Builds an A1-style "start:end" address from the start range's top-left row and column
        /// and the given end; for example, row 5 column 3 to row 14 column 6 gives "C5:F14".
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range CreateAiTaskPaneWorksheetRange(Microsoft.Office.Interop.Excel.Worksheet worksheet, Microsoft.Office.Interop.Excel.Range startRange, int endRow, int endColumn)
        {
            if (worksheet == null || startRange == null)
            {
                return null;
            }

            string startAddress = BuildAiCellAddress(startRange.Row, startRange.Column);
            string endAddress = BuildAiCellAddress(endRow, endColumn);
            return worksheet.Range[startAddress + ":" + endAddress];
        }

        /// <summary>
        /// Indexing by a generated A1 address gives a separate range object for a single cell. Row
        /// and column must be at least 1, or BuildAiCellAddress throws.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range CreateAiTaskPaneWorksheetCell(Microsoft.Office.Interop.Excel.Worksheet worksheet, int row, int column)
        {
            if (worksheet == null)
            {
                return null;
            }

            return worksheet.Range[BuildAiCellAddress(row, column)];
        }

        /// <summary>
        /// 由行列号生成A1样式地址
        /// </summary>
        private static string BuildAiCellAddress(int row, int column)
        {
            // Row or column 0 or below throws, so callers cannot build an address such as "A0".
            if (row <= 0 || column <= 0)
            {
                throw new ArgumentOutOfRangeException("row/column", "单元格行列号必须大于 0。");
            }

            string columnName = string.Empty;
            // Works in base 26 with no zero digit: each pass subtracts one before taking the
            // remainder. Column 28 becomes 27, 27 % 26 = 1 gives "B", 27 / 26 = 1 becomes 0 and
            // gives "A", so the result is "AB"; column 26 gives "Z".
            for (int remaining = column; remaining > 0; remaining /= 26)
            {
                remaining--;
                columnName = ((char)('A' + remaining % 26)).ToString() + columnName;
            }
            return columnName + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Requires a cell count of exactly 1 and a single area, so a null or multi-cell range
        /// fails.
        /// </summary>
        private static bool IsSingleCellRange(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null || ReadRangeCountForAi(range) != 1L)
            {
                return false;
            }

            Microsoft.Office.Interop.Excel.Areas areas = range.Areas;
            return areas != null && areas.Count == 1;
        }

        /// <summary>
        /// Returns the only area of a single-area range; a null range or one with several areas
        /// yields null.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range GetSingleArea(Microsoft.Office.Interop.Excel.Range range)
        {
            if (range == null)
            {
                return null;
            }

            Microsoft.Office.Interop.Excel.Areas areas = range.Areas;
            if (areas == null || areas.Count != 1)
            {
                return null;
            }
            return areas[1];
        }

        #endregion
    }
}
