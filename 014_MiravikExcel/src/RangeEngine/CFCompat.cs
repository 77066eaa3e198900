/*
 * Lazily enumerates the formula text of each expression-type conditional format on an Excel range,
 * making one COM read at a time. Each read sits in its own try block: the collection, an item, its
 * type and its first formula. A failure is logged and skips only that item, or ends the whole
 * enumeration if the collection itself can't be read, so nothing is thrown to the caller.
 */
using Miravik.Common;
using System;
using System.Collections.Generic;
namespace Miravik.Excel.RangeEngine
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 兼容性工具
    /// </summary>
    public static class CFCompat
    {
        /// <summary>
        /// 提取区域上所有表达式条件格式的公式字符串。
        /// </summary>
        /// <param name="rng">目标区域。</param>
        /// <returns>表达式公式集合。</returns>
        public static IEnumerable<string> GetExpressionFormulas(Excel.Range rng)
        {
            // As an iterator, this body runs only once the caller starts enumerating, so a null
            // range yields an empty sequence instead of throwing at call time.
            if (rng == null) yield break;
            int formatConditionCount = 0;
            {
                Excel.FormatConditions formatConditions;

                try
                {
                    formatConditions = rng.FormatConditions;
                    formatConditionCount = formatConditions?.Count ?? 0;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("读取条件格式集合失败，已跳过: " + ex.Message);
                    yield break;
                }

                // COM collections are 1-based, so the loop runs from 1 to Count inclusive. A null
                // collection gave a count of 0, and then the loop body never runs.
                for (int formatConditionIndex = 1; formatConditionIndex <= formatConditionCount; formatConditionIndex++)
                {
                    Excel.FormatCondition condition = null;

                    try
                    {
                        // An item that does not cast to FormatCondition becomes null and is
                        // skipped just below.
                        condition = formatConditions[formatConditionIndex] as Excel.FormatCondition;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info($"读取条件格式第 {formatConditionIndex} 项失败，已跳过: {ex.Message}");
                        continue;
                    }
                    if (condition == null) continue;

                    Excel.XlFormatConditionType conditionType;
                    try
                    {
                        conditionType = (Excel.XlFormatConditionType)condition.Type;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("读取条件格式类型失败，已跳过: " + ex.Message);
                        continue;
                    }

                    if (conditionType != Excel.XlFormatConditionType.xlExpression) continue;
                    string formula1 = null;
                    try
                    {
                        formula1 = condition.Formula1;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("读取条件格式公式失败，已跳过: " + ex.Message);
                        formula1 = null;
                    }

                    // A formula that failed to read is null here, so both it and any empty formula
                    // are dropped.
                    if (string.IsNullOrEmpty(formula1) == false) yield return formula1;
                }
            }
        }
    }
}
