/*
 * Exposes spreadsheet commands (merging, unmerging, rounding, arithmetic, text extraction and
 * filtering, sorting, table cleaning and link-to-value conversion) as static methods that take
 * strings and flags, catch exceptions and return a status string. The merge and unmerge commands
 * follow one path: get the Excel application from ExcelHandler, resolve a range from an address or
 * the current selection, reject multi-area or oversized ranges, create an undo token, snapshot the
 * target, run a helper inside an ExcelAppContext, then commit the undo pack. The finally blocks
 * release the COM range objects, comparing addresses so that variables that resolve to the same
 * range are not each released. The shorter Execute methods are presets that fix option values and
 * forward to the general methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miravik.Common;
using Miravik.Excel.Component;
using Miravik.Excel.RangeEngine;
using Miravik.Mix.Common;
using Miravik.Controls;
using Newtonsoft.Json.Linq;

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class RFunction
    {
        /// <summary>
        /// 执行合并加强功能
        /// </summary>
        public static string MergeEnhanced(string mergeOptionsJson = "{}", string rangeAddress = null)
        {
            // targetRange is declared outside the try so the finally block can release it on every
            // exit path, including the early returns.
            Excel.Range targetRange = null;
            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    // Every public command reports through its return value: "执行成功" on success,
                    // and any other text is an error or rejection message.
                    return "Excel应用程序未初始化";
                }

                // A blank or whitespace options string becomes an empty JObject. Anything else
                // goes through JObject.Parse, so malformed JSON throws and the catch returns the
                // parser's message.
                var options = MergeOptionsParser.ParseMergeOptions(string.IsNullOrWhiteSpace(mergeOptionsJson) ? new JObject() : JObject.Parse(mergeOptionsJson));
                // The same 100000 value is passed here and to IsRangeTooLarge below, so range
                // resolution and the size check use one threshold.
                targetRange = ResolveMergeOperationRange(app, rangeAddress, true, 100000L);

                if (targetRange == null)
                {
                    return "未选择有效区域";
                }

                // Multi-area ranges such as A1:B2,D4:E5 are turned away before any undo state is
                // created.
                if (HasMultipleAreas(targetRange))
                {
                    return "合并操作暂不支持不连续区域";
                }

                if (IsRangeTooLarge(targetRange, 100000L))
                {
                    return "目标区域过大，已跳过加强合并";
                }

                // The undo token must exist before SnapshotTargetRange records the cells. The
                // snapshot must come before the merge so that the commit below covers the
                // pre-merge contents.
                EnsureUndoToken();
                SnapshotTargetRange(targetRange, false, false);

                // The using block disposes the ExcelAppContext even when MergeContent throws,
                // before control reaches the catch.
                using (new ExcelAppContext(app))
                {
                    MergeContentHelper.MergeContent(app, targetRange, options);
                }

                UnDoPack.Commit("撤销 合并单元格 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                // On failure the undo pack is still committed, under an "unfinished" caption,
                // rather than abandoned. The exception text becomes the return value.
                UnDoPack.Commit("撤销 未完成的加强合并 操作");
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// 执行合并相同单元格功能
        /// </summary>
        public static string MergeSameCellsByCondition(string conditionRangeAddress, string targetRangeAddress)
        {
            // Four COM references are held: the two ranges resolved from the addresses and their
            // used visible parts. The finally block decides which of them to release.
            Excel.Range conditionRange = null;
            Excel.Range targetRange = null;
            Excel.Range conditionUsedRange = null;
            Excel.Range targetUsedRange = null;

            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                // Both addresses are required here. Unlike the other merge commands, there is no
                // fallback to the current selection.
                if (string.IsNullOrWhiteSpace(conditionRangeAddress) || string.IsNullOrWhiteSpace(targetRangeAddress))
                {
                    return "条件范围或目标范围为空";
                }

                conditionRange = ExcelRangeHelper.GetRangeFromAddress(app, conditionRangeAddress);
                targetRange = ExcelRangeHelper.GetRangeFromAddress(app, targetRangeAddress);
                if (conditionRange == null || targetRange == null)
                {
                    return "条件范围或目标范围无效";
                }

                // Each range is narrowed to its used visible cells with the value 50000, the same
                // value passed to IsRangeTooLarge below.
                conditionUsedRange = ExcelCommon.UsedVisibleRange(conditionRange, 50000);
                targetUsedRange = ExcelCommon.UsedVisibleRange(targetRange, 50000);
                if (conditionUsedRange == null || targetUsedRange == null)
                {
                    return "条件区域或目标区域没有可处理的已用可见单元格";
                }

                if (HasMultipleAreas(conditionUsedRange) || HasMultipleAreas(targetUsedRange))
                {
                    return "条件合并暂不支持不连续区域";
                }

                if (IsRangeTooLarge(conditionUsedRange, 50000L) || IsRangeTooLarge(targetUsedRange, 50000L))
                {
                    return "目标区域过大，已跳过条件合并";
                }

                EnsureUndoToken();
                // Only the target's used range is snapshotted; the condition range is not recorded
                // for undo.
                SnapshotTargetRange(targetUsedRange, false, false);

                using (new ExcelAppContext(app))
                {
                    MergeContentHelper.MergeSameCellsByCondition(app, conditionUsedRange, targetUsedRange);
                }

                UnDoPack.Commit("撤销 合并相同单元格(条件) 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                UnDoPack.Commit("撤销 未完成的条件合并 操作");
                return ex.Message;
            }
            finally
            {
                // Each flag is true when the two ranges it compares do not share an address.
                // Below, each range is released only if its address differs from all three other
                // ranges, so ranges that resolve to one address are not released by these
                // branches.
                bool ownTargetUsedRange = !AiRangesReferToSameAddress(conditionUsedRange, targetUsedRange);
                bool ownConditionUsedRange = !AiRangesReferToSameAddress(targetRange, targetUsedRange);
                bool ownConditionUsedRangeFromTarget = !AiRangesReferToSameAddress(targetRange, conditionUsedRange);
                bool ownTargetRange = !AiRangesReferToSameAddress(conditionRange, targetUsedRange);
                bool ownConditionRangeFromUsed = !AiRangesReferToSameAddress(conditionRange, conditionUsedRange);
                bool ownConditionRangeFromTarget = !AiRangesReferToSameAddress(conditionRange, targetRange);

                if (targetUsedRange != null && ownTargetUsedRange && ownConditionUsedRange && ownTargetRange)
                {
                    ReleaseComObject(targetUsedRange);
                }
                // For example, if UsedVisibleRange returns B1:B5 for a condition range of B1:B5,
                // that pair shares an address, and neither conditionUsedRange nor conditionRange
                // is released here.
                if (conditionUsedRange != null && ownTargetUsedRange && ownConditionUsedRangeFromTarget && ownConditionRangeFromUsed)
                {
                    ReleaseComObject(conditionUsedRange);
                }
                if (targetRange != null && ownConditionUsedRange && ownConditionUsedRangeFromTarget && ownConditionRangeFromTarget)
                {
                    ReleaseComObject(targetRange);
                }
                if (conditionRange != null && ownConditionRangeFromUsed && ownConditionRangeFromTarget && ownTargetRange)
                {
                    ReleaseComObject(conditionRange);
                }
            }
        }

        /// <summary>
        /// 执行运算合并功能
        /// </summary>
        public static string OperationMerge(string direction = "row", bool skipNonNumeric = false, string rangeAddress = null)
        {
            Excel.Range targetRange = null;
            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                // Operation merge passes false and the larger value 200000, where the text merge
                // and unmerge commands pass true and 100000.
                targetRange = ResolveMergeOperationRange(app, rangeAddress, false, 200000L);
                if (targetRange == null)
                {
                    return "未选择有效区域";
                }

                if (HasMultipleAreas(targetRange))
                {
                    return "运算合并暂不支持不连续区域";
                }

                if (IsRangeTooLarge(targetRange, 200000L))
                {
                    return "目标区域过大，已跳过运算合并";
                }

                EnsureUndoToken();
                SnapshotTargetRange(targetRange, false, false);

                using (new ExcelAppContext(app))
                {
                    // Selecting the range makes it the application's current selection.
                    // MergeComponent is built from the application alone and receives no range.
                    targetRange.Select();
                    MergeComponent mergeComponent = new MergeComponent(app);

                    // Only "column", in any letter case, takes the column path. Every other value,
                    // null included, falls through to the row path.
                    if (string.Equals(direction, "column", StringComparison.OrdinalIgnoreCase))
                    {
                        mergeComponent.ConbinByColumnDataAdd(skipNonNumeric);
                    }
                    else
                    {
                        mergeComponent.ConbinByRowDataAdd(skipNonNumeric);
                    }
                }

                UnDoPack.Commit("撤销 运算合并 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                UnDoPack.Commit("撤销 未完成的运算合并 操作");
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// Preset that merges everything in row-major order with no separator, ignoring blanks and
        /// not keeping styles.
        /// </summary>
        public static string MergeEnhancedAllNoneExecute(string rangeAddress = null)
        {
            return MergeEnhanced("{\"mergeOption\":\"All\",\"orderOption\":\"RowMajor\",\"separatorOption\":\"None\",\"customSeparator\":\"\",\"ignoreBlank\":true,\"keepStyle\":false}", rangeAddress);
        }

        /// <summary>
        /// Preset that merges each row separately, joining values with a space.
        /// </summary>
        public static string MergeEnhancedByRowSpaceExecute(string rangeAddress = null)
        {
            return MergeEnhanced("{\"mergeOption\":\"ByRow\",\"orderOption\":\"RowMajor\",\"separatorOption\":\"Space\",\"customSeparator\":\"\",\"ignoreBlank\":true,\"keepStyle\":false}", rangeAddress);
        }

        /// <summary>
        /// Preset that merges each column separately in column-major order, joining values with new
        /// lines.
        /// </summary>
        public static string MergeEnhancedByColumnNewLineExecute(string rangeAddress = null)
        {
            return MergeEnhanced("{\"mergeOption\":\"ByColumn\",\"orderOption\":\"ColMajor\",\"separatorOption\":\"NewLine\",\"customSeparator\":\"\",\"ignoreBlank\":true,\"keepStyle\":false}", rangeAddress);
        }

        /// <summary>
        /// Both operation presets forward skipNonNumeric unchanged and differ only in the direction
        /// string.
        /// </summary>
        public static string OperationMergeRowExecute(bool skipNonNumeric = false, string rangeAddress = null)
        {
            return OperationMerge("row", skipNonNumeric, rangeAddress);
        }

        public static string OperationMergeColumnExecute(bool skipNonNumeric = false, string rangeAddress = null)
        {
            return OperationMerge("column", skipNonNumeric, rangeAddress);
        }

        /// <summary>
        /// Unmerge takes its options as separate parameters rather than a JSON object and passes
        /// them unchanged to MergeContentHelper.UnmergeContent. The defaults are row-first order,
        /// the "Empty" separator and blanks kept.
        /// </summary>
        public static string UnmergeContent(string orderOption = "rowFirst", string separatorOption = "Empty", string customSeparator = "", bool ignoreBlank = false, string rangeAddress = null)
        {
            Excel.Range targetRange = null;
            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                // Unmerge uses the same true flag and 100000 value as MergeEnhanced, both here and
                // in IsRangeTooLarge.
                targetRange = ResolveMergeOperationRange(app, rangeAddress, true, 100000L);
                if (targetRange == null)
                {
                    return "未选择有效区域";
                }

                if (HasMultipleAreas(targetRange))
                {
                    return "取消合并暂不支持不连续区域";
                }

                if (IsRangeTooLarge(targetRange, 100000L))
                {
                    return "目标区域过大，已跳过取消合并";
                }

                EnsureUndoToken();
                SnapshotTargetRange(targetRange, false, false);

                using (new ExcelAppContext(app))
                {
                    MergeContentHelper.UnmergeContent(app, targetRange, orderOption, separatorOption, customSeparator, ignoreBlank);
                }

                UnDoPack.Commit("撤销 取消合并单元格 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                UnDoPack.Commit("撤销 未完成的取消合并 操作");
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// Fixes ignoreBlank to false, whereas the next three presets let the caller choose it.
        /// </summary>
        public static string UnmergeContentRowFirstEmptyExecute(string rangeAddress = null)
        {
            return UnmergeContent("rowFirst", "Empty", "", false, rangeAddress);
        }

        public static string UnmergeContentRowFirstSpaceExecute(bool ignoreBlank = false, string rangeAddress = null)
        {
            return UnmergeContent("rowFirst", "Space", "", ignoreBlank, rangeAddress);
        }

        public static string UnmergeContentColFirstNewLineExecute(bool ignoreBlank = false, string rangeAddress = null)
        {
            return UnmergeContent("colFirst", "NewLine", "", ignoreBlank, rangeAddress);
        }

        /// <summary>
        /// A null customSeparator falls back to a comma, so the "Custom" option receives a non-null
        /// separator.
        /// </summary>
        public static string UnmergeContentCustomSeparatorExecute(string customSeparator = ",", bool ignoreBlank = false, string rangeAddress = null)
        {
            return UnmergeContent("rowFirst", "Custom", customSeparator ?? ",", ignoreBlank, rangeAddress);
        }

        /// <summary>
        /// Equivalent to the custom preset with a comma, except that blanks are always ignored.
        /// </summary>
        public static string UnmergeContentRowFirstCommaIgnoreBlankExecute(string rangeAddress = null)
        {
            return UnmergeContent("rowFirst", "Custom", ",", true, rangeAddress);
        }

        public static string MergeSameCells(string direction = "row", string rangeAddress = null)
        {
            Excel.Range targetRange = null;
            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                // MergeSameCells uses the smallest value in this group, 50000, for both resolution
                // and the size check. The direction string reaches MergeContentHelper unchanged.
                targetRange = ResolveMergeOperationRange(app, rangeAddress, false, 50000L);
                if (targetRange == null)
                {
                    return "未选择有效区域";
                }

                if (HasMultipleAreas(targetRange))
                {
                    return "合并相同单元格暂不支持不连续区域";
                }

                if (IsRangeTooLarge(targetRange, 50000L))
                {
                    return "目标区域过大，已跳过合并相同单元格";
                }

                EnsureUndoToken();
                SnapshotTargetRange(targetRange, false, false);

                using (new ExcelAppContext(app))
                {
                    MergeContentHelper.MergeSameCells(app, targetRange, direction);
                }

                UnDoPack.Commit("撤销 合并相同单元格 操作");
                return "执行成功";
            }
            catch (Exception ex)
            {
                UnDoPack.Commit("撤销 未完成的合并相同单元格 操作");
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// Horizontal and Default both pass "row" and Vertical passes "column", so the five presets
        /// make only two distinct calls.
        /// </summary>
        public static string MergeSameCellsByRowExecute(string rangeAddress = null)
        {
            return MergeSameCells("row", rangeAddress);
        }

        public static string MergeSameCellsByColumnExecute(string rangeAddress = null)
        {
            return MergeSameCells("column", rangeAddress);
        }

        public static string MergeSameCellsHorizontalExecute(string rangeAddress = null)
        {
            return MergeSameCells("row", rangeAddress);
        }

        public static string MergeSameCellsVerticalExecute(string rangeAddress = null)
        {
            return MergeSameCells("column", rangeAddress);
        }

        public static string MergeSameCellsDefaultExecute(string rangeAddress = null)
        {
            return MergeSameCells("row", rangeAddress);
        }

        public static string RoundingProcessNumbers(string processingType, int decimalPlaces = 2, bool includeFormula = true, string rangeAddress = null)
        {
            Excel.Range targetRange = null;
            Excel.Range targetUsedRange = null;
            // ownTargetRange marks a range taken from app.Selection. The finally block never
            // releases such a range through targetRange.
            bool ownTargetRange = false;
            bool undoSessionStarted = false;
            bool undoSnapshotQueued = false;

            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                if (string.IsNullOrWhiteSpace(processingType))
                {
                    return "处理类型不能为空";
                }

                // An explicit address takes priority. If it is blank or resolves to nothing, the
                // current selection is used instead.
                if (!string.IsNullOrWhiteSpace(rangeAddress))
                {
                    targetRange = ExcelRangeHelper.GetRangeFromAddress(app, rangeAddress);
                }

                if (targetRange == null)
                {
                    targetRange = app.Selection as Excel.Range;
                    ownTargetRange = targetRange != null;
                }

                // The value passed here is 0, and no IsRangeTooLarge check follows, unlike in the
                // merge commands.
                targetUsedRange = ExcelCommon.UsedVisibleRange(targetRange, 0);
                if (ownTargetRange && AiRangesReferToSameAddress(targetUsedRange, targetRange))
                {
                    targetUsedRange = CloneRangeForOwnedReleaseForAi(targetUsedRange);
                }
                if (targetUsedRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                // A new undo session is started with a literal key and stored as the current
                // token. The two flags record how far setup got, so the catch can tell whether a
                // snapshot exists to commit.
                UnDoManager.token = UnDoManager.Begin("IxmeZo");
                undoSessionStarted = true;
                SnapshotTargetRange(targetUsedRange, false, true);
                undoSnapshotQueued = true;
                NumberProcessor.ProcessNumbers(app, targetUsedRange, processingType, decimalPlaces, false, includeFormula);

                UnDoPack.Commit("撤销 四舍五入 操作");
                undoSessionStarted = false;
                return "执行成功";
            }
            catch (Exception ex)
            {
                // Recovery depends on progress. With a snapshot queued, the session is committed
                // as unfinished; with only the session open, it is aborted; before Begin, nothing
                // is touched.
                if (undoSessionStarted)
                {
                    try
                    {
                        if (undoSnapshotQueued)
                        {
                            UnDoPack.Commit("撤销 未完成的四舍五入 操作");
                        }
                        else
                        {
                            UnDoPack.Abort();
                        }
                    }
                    catch (Exception undoEx)
                    {
                        // A failure while closing the undo session is logged and swallowed, so the
                        // original exception message is still returned.
                        LogHelper.Error("AI直调四舍五入异常收尾撤销会话失败: " + undoEx.Message, undoEx);
                    }
                }

                return ex.Message;
            }
            finally
            {
                // sameRange compares the requested range with its used part. When they share an
                // address, neither branch releases anything.
                bool sameRange = AiRangesReferToSameAddress(targetRange, targetUsedRange);

                if (targetRange != null && !ownTargetRange && !sameRange)
                {
                    ReleaseComObject(targetRange);
                }
                if (targetUsedRange != null && !sameRange)
                {
                    ReleaseComObject(targetUsedRange);
                }
            }
        }

        /// <summary>
        /// Reads seven boolean switches from the options JSON, each false when missing, and passes
        /// them with rangeScope to ExcelWebPageHelper's non-public static ExecuteStyleClear through
        /// reflection.
        /// </summary>
        public static string TableStyleClearExecute(string rangeScope = "current", string optionsJson = "{}")
        {
            string undoSessionToken = null;

            try
            {
                var optionsJO = string.IsNullOrWhiteSpace(optionsJson) ? new JObject() : JObject.Parse(optionsJson);
                var options = new ExcelWebPageHelper.StyleClearOptions
                {
                    RemoveFormulas = ReadJsonBool(optionsJO["removeFormulas"], false),
                    RemoveComments = ReadJsonBool(optionsJO["removeComments"], false),
                    RemoveRangeColor = ReadJsonBool(optionsJO["removeRangeColor"], false),
                    RemoveTextColor = ReadJsonBool(optionsJO["removeTextColor"], false),
                    RemoveFormatting = ReadJsonBool(optionsJO["removeFormatting"], false),
                    TextToNumber = ReadJsonBool(optionsJO["textToNumber"], false),
                    RemoveEnter = ReadJsonBool(optionsJO["removeEnter"], false)
                };

                // The token is kept in a local as well as in UnDoManager.token, so the catch can
                // close exactly the session opened here.
                undoSessionToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoSessionToken;
                // If the method is not found, the ?. yields null; if it returns anything other
                // than a StyleClearResult, the as-cast yields null; both cases reach the abort
                // below. Exceptions raised inside the invoked method arrive wrapped in
                // TargetInvocationException.
                var result = typeof(ExcelWebPageHelper)
                    .GetMethod("ExecuteStyleClear", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    ?.Invoke(null, new object[] { rangeScope, options }) as ExcelWebPageHelper.StyleClearResult;
                if (result == null)
                {
                    UnDoManager.Abort(undoSessionToken);
                    undoSessionToken = null;
                    return "执行失败";
                }

                // A result that reports failure still commits its session, only with an
                // "unfinished" caption. Its Message is returned, or "执行失败" when the message is
                // null.
                UnDoManager.Commit(undoSessionToken, result.Success ? "撤销 表格清洗 操作" : "撤销 未完成的表格清洗 操作");
                // Clearing the token stops the catch from committing a session that is already
                // closed.
                undoSessionToken = null;
                return result.Success ? "执行成功" : result.Message ?? "执行失败";
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(undoSessionToken))
                {
                    UnDoManager.Commit(undoSessionToken, "撤销 未完成的表格清洗 操作");
                }
                return ex.Message;
            }
        }

        /// <summary>
        /// Operation and operand go to NumberCalculator.PerformCalculation along with the formula,
        /// precision and display options. The range is resolved from an address or the selection,
        /// as in rounding.
        /// </summary>
        public static string AddSubMultDivisionExecute(string operation, double operand, bool useFormula = false, int precision = 2, string resultDisplay = "replace", string rangeAddress = null)
        {
            Excel.Range targetRange = null;
            Excel.Range targetUsedRange = null;
            bool ownTargetRange = false;

            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                if (string.IsNullOrWhiteSpace(operation))
                {
                    return "运算类型不能为空";
                }

                // Only the exact string "divide" is checked against a zero operand at this point.
                if (operation == "divide" && operand == 0)
                {
                    return "除数不能为0";
                }

                if (!string.IsNullOrWhiteSpace(rangeAddress))
                {
                    targetRange = ExcelRangeHelper.GetRangeFromAddress(app, rangeAddress);
                }

                if (targetRange == null)
                {
                    targetRange = app.Selection as Excel.Range;
                    ownTargetRange = targetRange != null;
                }

                // The 100000 value is passed to UsedVisibleRange here and to IsRangeTooLarge
                // below.
                targetUsedRange = ExcelCommon.UsedVisibleRange(targetRange, 100000L);
                if (ownTargetRange && AiRangesReferToSameAddress(targetUsedRange, targetRange))
                {
                    targetUsedRange = CloneRangeForOwnedReleaseForAi(targetUsedRange);
                }
                if (targetUsedRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                if (IsRangeTooLarge(targetUsedRange, 100000L))
                {
                    return "目标区域过大，已跳过加减乘除计算";
                }

                // This method opens no undo session of its own, and the last argument it passes is
                // false.
                var result = Miravik.Excel.RangeEngine.NumberCalculator.PerformCalculation(app, targetUsedRange, operation, operand, useFormula, precision, resultDisplay, false);
                return result.Success ? "执行成功" : result.Message ?? "执行失败";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // Same release rule as in rounding: a selection-derived range is never released
                // through targetRange, and ranges that share an address are released by neither
                // branch.
                bool sameRange = AiRangesReferToSameAddress(targetRange, targetUsedRange);

                if (targetRange != null && !ownTargetRange && !sameRange)
                {
                    ReleaseComObject(targetRange);
                }
                if (targetUsedRange != null && !sameRange)
                {
                    ReleaseComObject(targetUsedRange);
                }
            }
        }

        /// <summary>
        /// Writes a two-dimensional result matrix into the block whose top-left corner is the
        /// single cell targetRange. It records an undo snapshot first and, after logging any
        /// failure, rethrows it to the caller.
        /// </summary>
        private static void WriteExtractedTextsToRange(Excel.Range targetRange, object[,] extractedMatrix, Excel.Range originalRange)
        {
            string undoSessionToken = null;
            bool undoSnapshotQueued = false;

            // 保存目标范围引用以便后续释放
            Excel.Range targetUsedRange = null;
            Excel.Worksheet worksheet = null;
            Excel.Range sheetRows = null;
            Excel.Range sheetColumns = null;

            try
            {
                // A multi-cell target or a null matrix is rejected before anything is read from
                // the sheet.
                if (!IsSingleCellRange(targetRange) || extractedMatrix == null)
                {
                    throw new ArgumentException("提取结果或目标单元格无效");
                }

                worksheet = targetRange.Worksheet;
                if (worksheet == null)
                {
                    throw new ArgumentException("无法识别目标单元格所在工作表");
                }

                int rowCount = extractedMatrix.GetLength(0);
                int colCount = extractedMatrix.GetLength(1);
                if (rowCount <= 0 || colCount <= 0)
                {
                    throw new ArgumentException("提取结果为空");
                }

                // The far corner is computed in long so that adding the matrix size cannot
                // overflow int. For example, a 3x4 matrix placed at row 5, column 2 ends at row 7,
                // column 5.
                long targetLastRow = (long)targetRange.Row + rowCount - 1;
                long targetLastColumn = (long)targetRange.Column + colCount - 1;
                sheetRows = worksheet.Rows;
                sheetColumns = worksheet.Columns;
                // The sheet's row and column counts come from its Rows and Columns collections. A
                // non-positive count, a corner past the sheet edge, or a value beyond int.MaxValue
                // is refused with a hint to choose a cell further up and to the left.
                long worksheetRowCount = GetRangeDimensionCountForAi(sheetRows, "提取结果目标工作表行数", 0L);
                long worksheetColumnCount = GetRangeDimensionCountForAi(sheetColumns, "提取结果目标工作表列数", 0L);
                if (worksheetRowCount <= 0 ||
                    worksheetColumnCount <= 0 ||
                    targetLastRow > worksheetRowCount ||
                    targetLastColumn > worksheetColumnCount ||
                    targetLastRow > int.MaxValue ||
                    targetLastColumn > int.MaxValue)
                {
                    throw new ArgumentException("目标位置不足以写入提取结果，请选择更靠左上方的单元格");
                }

                // In the example, the address joins the cells built from (5,2) and (7,5) with a
                // colon. The int casts cannot truncate because the check above bounded both
                // values.
                string targetAddress =
                    BuildAiCellAddress(targetRange.Row, targetRange.Column) + ":" +
                    BuildAiCellAddress((int)targetLastRow, (int)targetLastColumn);
                targetUsedRange = worksheet.Range[targetAddress];

                undoSessionToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoSessionToken;
                // The snapshot covers exactly the cells about to be overwritten, recorded as cell
                // values only.
                UnDoManager.SnapshotRangeLite(
                    undoSessionToken,
                    worksheet.Name,
                    targetUsedRange,
                    UnDoOperationType.CellValues);
                // If the snapshot cannot restore the cells exactly, the session is aborted and the
                // token cleared before throwing. As a result, the catch does not close it a second
                // time and nothing is written.
                if (!UnDoManager.CanRestoreExactly(undoSessionToken, out string undoExactRestoreProblem))
                {
                    UnDoManager.Abort(undoSessionToken);
                    undoSessionToken = null;
                    throw new InvalidOperationException(
                        "无法建立完整撤销快照，已取消文本提取结果写入：" + undoExactRestoreProblem);
                }
                undoSnapshotQueued = true;

                // The whole matrix is written in one Value2 assignment. The session is then
                // committed and the token cleared, so a failure in the logging below does not
                // commit it again.
                targetUsedRange.Value2 = extractedMatrix;
                UnDoManager.Commit(undoSessionToken, "撤销 文本提取结果写入 操作");
                undoSessionToken = null;

                LogHelper.Info($"成功将提取的文本按原选区结构写入范围 {targetUsedRange.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1]}，大小：{rowCount}x{colCount}");
            }
            catch (Exception ex)
            {
                // The session is committed as unfinished once a snapshot is queued and aborted
                // otherwise. The exception is then rethrown, so the calling command returns its
                // message.
                if (!string.IsNullOrEmpty(undoSessionToken))
                {
                    if (undoSnapshotQueued)
                    {
                        UnDoManager.Commit(undoSessionToken, "撤销 未完成的文本提取结果写入 操作");
                    }
                    else
                    {
                        UnDoManager.Abort(undoSessionToken);
                    }
                }
                LogHelper.Error($"写入提取文本到范围失败: {ex.Message}", ex);
                throw;
            }
            finally
            {
                if (targetUsedRange != null)
                {
                    ReleaseComObject(targetUsedRange);
                }
            }
        }

        /// <summary>
        /// Reads a JSON array of text-type names and runs TextProcessorV2.ExtractText on the used
        /// visible part of the source. The resulting matrix is written only when a top-left target
        /// address is given; without one, the method still reports success and writes nothing.
        /// </summary>
        public static string TextExtractExecute(string textOptionsJson, bool caseSensitive = false, bool keepSpaces = true,
            string sourceRangeAddress = null, string targetTopLeftAddress = null)
        {
            Excel.Range targetRange = null;
            Excel.Range targetUsedRange = null;
            Excel.Range writeTargetRange = null;
            bool ownTargetRange = false;
            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                // A blank string becomes an empty array and ends in the "choose at least one type"
                // message. Malformed JSON or non-string items throw, and the exception message is
                // returned.
                List<string> extractOptions = (string.IsNullOrWhiteSpace(textOptionsJson) ? new JArray() : JArray.Parse(textOptionsJson)).ToObject<List<string>>() ?? new List<string>();
                if (extractOptions.Count == 0)
                {
                    return "请至少选择一种文本类型";
                }

                if (!string.IsNullOrWhiteSpace(sourceRangeAddress))
                {
                    targetRange = ExcelRangeHelper.GetRangeFromAddress(app, sourceRangeAddress);
                }

                // As in the other commands, a missing or unresolvable source address falls back to
                // the current selection, which is then treated as not owned.
                if (targetRange == null)
                {
                    targetRange = app.Selection as Excel.Range;
                    ownTargetRange = targetRange != null;
                }

                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                targetUsedRange = ExcelCommon.UsedVisibleRange(targetRange, 100000L);
                if (targetUsedRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                var result = Miravik.Excel.RangeEngine.NumberCalculator.TextProcessorV2.ExtractText(
                    app, targetUsedRange, extractOptions, caseSensitive, keepSpaces);

                if (!result.Success)
                {
                    return result.Message ?? "执行失败";
                }

                if (result.ExtractedTextsMatrix != null && !string.IsNullOrWhiteSpace(targetTopLeftAddress))
                {
                    writeTargetRange = ExcelRangeHelper.GetRangeFromAddress(app, targetTopLeftAddress);
                    // The target address must name a single cell. The size of the written block
                    // comes from the matrix, not from the address.
                    if (!IsSingleCellRange(writeTargetRange))
                    {
                        return "目标位置必须是单个单元格";
                    }

                    // Exceptions from the write propagate to this method's catch and come back as
                    // the returned message.
                    WriteExtractedTextsToRange(writeTargetRange, result.ExtractedTextsMatrix, targetUsedRange);
                }

                return "执行成功";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // targetRange is released only when it came from an address and differs from both
                // other ranges. targetUsedRange is kept when it came from a selection and shares
                // that range's address, or when it shares the write target's address.
                // writeTargetRange is always released.
                bool ownTargetUsedRange = !AiRangesReferToSameAddress(targetUsedRange, targetRange);
                bool ownWriteTargetUsedRange = !AiRangesReferToSameAddress(targetUsedRange, writeTargetRange);
                bool ownWriteTargetRange = !AiRangesReferToSameAddress(targetRange, writeTargetRange);

                if (targetRange != null && !ownTargetRange && ownTargetUsedRange && ownWriteTargetRange)
                {
                    ReleaseComObject(targetRange);
                }
                if (targetUsedRange != null && !(ownTargetRange && !ownTargetUsedRange) && ownWriteTargetUsedRange)
                {
                    ReleaseComObject(targetUsedRange);
                }
                if (writeTargetRange != null)
                {
                    ReleaseComObject(writeTargetRange);
                }
            }
        }
        /// <summary>
        /// Filtering follows the same steps as extraction, but calls FilterText and writes that
        /// result's ExtractedTextsMatrix to the given top-left cell.
        /// </summary>
        public static string TextFilterExecute(string textOptionsJson, bool caseSensitive = false, bool keepSpaces = true,
            string sourceRangeAddress = null, string targetTopLeftAddress = null)
        {
            Excel.Range targetRange = null;
            Excel.Range targetUsedRange = null;
            Excel.Range writeTargetRange = null;
            bool ownTargetRange = false;
            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                List<string> filterOptions = (string.IsNullOrWhiteSpace(textOptionsJson) ? new JArray() : JArray.Parse(textOptionsJson)).ToObject<List<string>>() ?? new List<string>();
                if (filterOptions.Count == 0)
                {
                    return "请至少选择一种文本类型";
                }

                if (!string.IsNullOrWhiteSpace(sourceRangeAddress))
                {
                    targetRange = ExcelRangeHelper.GetRangeFromAddress(app, sourceRangeAddress);
                }

                if (targetRange == null)
                {
                    targetRange = app.Selection as Excel.Range;
                    ownTargetRange = targetRange != null;
                }

                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                targetUsedRange = ExcelCommon.UsedVisibleRange(targetRange, 100000L);
                if (targetUsedRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                var result = Miravik.Excel.RangeEngine.NumberCalculator.TextProcessorV2.FilterText(
                    app, targetUsedRange, filterOptions, caseSensitive, keepSpaces);

                if (!result.Success)
                {
                    return result.Message ?? "执行失败";
                }

                if (result.ExtractedTextsMatrix != null && !string.IsNullOrWhiteSpace(targetTopLeftAddress))
                {
                    writeTargetRange = ExcelRangeHelper.GetRangeFromAddress(app, targetTopLeftAddress);
                    if (!IsSingleCellRange(writeTargetRange))
                    {
                        return "目标位置必须是单个单元格";
                    }

                    WriteExtractedTextsToRange(writeTargetRange, result.ExtractedTextsMatrix, targetUsedRange);
                }

                return "执行成功";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // Same release rules as in TextExtractExecute, applied to the same three ranges.
                bool ownTargetUsedRange = !AiRangesReferToSameAddress(targetUsedRange, targetRange);
                bool ownWriteTargetUsedRange = !AiRangesReferToSameAddress(targetUsedRange, writeTargetRange);
                bool ownWriteTargetRange = !AiRangesReferToSameAddress(targetRange, writeTargetRange);

                if (targetRange != null && !ownTargetRange && ownTargetUsedRange && ownWriteTargetRange)
                {
                    ReleaseComObject(targetRange);
                }
                if (targetUsedRange != null && !(ownTargetRange && !ownTargetUsedRange) && ownWriteTargetUsedRange)
                {
                    ReleaseComObject(targetUsedRange);
                }
                if (writeTargetRange != null)
                {
                    ReleaseComObject(writeTargetRange);
                }
            }
        }

        /// <summary>
        /// Sorting requires both a range address and a sort column. It resolves the range through
        /// ResolveTargetRange, maps the type and order strings to SortOptions, and passes the
        /// column string unchanged to RangeSorter.
        /// </summary>
        public static string RangeSortExecute(string sortRangeAddress, string sortColumn, string sortType = "number", string sortOrder = "ascending")
        {
            Excel.Range targetRange = null;

            try
            {
                Excel.Application app = ExcelHandler.Instance.xlApp;
                if (app == null)
                {
                    return "Excel应用程序未初始化";
                }

                if (string.IsNullOrWhiteSpace(sortRangeAddress))
                {
                    return "排序区域不能为空";
                }

                if (string.IsNullOrWhiteSpace(sortColumn))
                {
                    return "排序列不能为空";
                }

                targetRange = ResolveTargetRange(app, sortRangeAddress, false);
                if (targetRange == null)
                {
                    return "请先选择一个单元格范围";
                }

                SortOptions options = new SortOptions();
                // Matching is on the lower-cased string: "text", "time" and "rowcount" select
                // their types, and anything else, including null or a misspelling, sorts by
                // number.
                switch ((sortType ?? "number").ToLower())
                {
                    case "text":
                        options.Type = SortType.ByText;
                        break;
                    case "time":
                        options.Type = SortType.ByTime;
                        break;
                    case "rowcount":
                        options.Type = SortType.ByRowCount;
                        break;
                    default:
                        options.Type = SortType.ByNumber;
                        break;
                }

                // Only "descending", in any letter case, gives descending order; every other
                // value, null included, sorts ascending.
                options.Order = (sortOrder ?? "ascending").ToLower() == "descending" ?
                    SortOrder.Descending : SortOrder.Ascending;

                // No undo session is opened around the sort here, and a failed result returns its
                // Message or "执行失败".
                SortResult result = RangeSorter.SortRange(app, targetRange, sortColumn, options);

                return result.Success ? "执行成功" : result.Message ?? "执行失败";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (targetRange != null)
                {
                    ReleaseComObject(targetRange);
                }
            }
        }

        /// <summary>
        /// 执行转换链接为值
        /// </summary>
        public static string ConvertLinksToValuesExecute(string rangeType = "currentSheet")
        {
            try
            {
                // 使用反射调用 ExcelWebPageHelper 的私有方法
                var method = typeof(ExcelWebPageHelper).GetMethod("ConvertLinksToValues",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(string), typeof(bool), typeof(bool) },
                    null);

                if (method == null)
                {
                    return "执行失败：未找到 ConvertLinksToValues";
                }

                // The two flags are passed as true and false. The return value is unboxed to int
                // and reported as the number of processed cells, so a non-int return throws
                // InvalidCastException into the catch.
                int result = (int)method.Invoke(null, new object[] { rangeType, true, false });
                return $"执行成功，共处理 {result} 个单元格";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
