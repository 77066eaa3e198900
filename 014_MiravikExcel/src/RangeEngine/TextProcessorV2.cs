/*
 * Extracts or strips character classes (digits, non-Chinese letters, Chinese ideographs, symbols)
 * from every cell of one contiguous visible selection. Results come back as a matrix plus a list
 * of non-empty outputs, and nothing is written to the sheet. ExtractText keeps only the chosen
 * classes, while FilterText removes them and keeps the rest. Both take the same path: a size
 * pre-check, ExcelAppContext around the work, visible-range resolution, single-area and cell-count
 * checks, a RangeReader read, then a per-cell pass through the matching helper. The visible range
 * is released in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;
using Miravik.Mix.Common;

using Miravik.Excel;

namespace Miravik.Excel.RangeEngine
{
    public static partial class NumberCalculator
    {
        /// <summary>
        /// 文本处理结果结构
        /// </summary>
        public class TextProcessResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            /// <summary>
            /// Holds only non-empty outputs, in row-major order.
            /// </summary>
            public List<string> ExtractedTexts { get; set; } = new List<string>();
            /// <summary>
            /// Same shape as the visible range: null cells stay null, empty text becomes "", and
            /// every other cell holds its processed text.
            /// </summary>
            public object[,] ExtractedTextsMatrix { get; set; }  // 存储处理后的文本矩阵
            public int ProcessedCells { get; set; }
        }

        public static class TextProcessorV2
        {
            /// <summary>
            /// Enforced only after the visible range is resolved; the pre-check on the raw
            /// selection merely logs when this is exceeded.
            /// </summary>
            private const long MAX_TEXT_PROCESS_CELLS = 100000;

            /// <summary>
            /// 文本提取（V2版本，使用矩阵处理器）
            /// 只保留指定类型的字符
            /// </summary>
            public static TextProcessResult ExtractText(
                Application app,
                Range targetRange,
                List<string> textOptions,
                bool caseSensitive = false,
                bool keepSpaces = true)
            {
                Worksheet workingWs = null;
                Range visibleRange = null;
                try
                {
                    // Returns true only for a null range or when counting fails; a large selection
                    // just logs and continues.
                    if (IsTextProcessRangeTooLarge(targetRange))
                    {
                        return new TextProcessResult
                        {
                            Success = false,
                            Message = "文本提取区域过大，已跳过"
                        };
                    }

                    using (new ExcelAppContext(app))
                    {
                        workingWs = targetRange.Worksheet;
                        visibleRange = ExcelUtil.TryVisible(targetRange, MAX_TEXT_PROCESS_CELLS);

                        if (visibleRange == null)
                        {
                            return new TextProcessResult
                            {
                                Success = false,
                                Message = "没有可见的单元格"
                            };
                        }

                        // Several blocks left after filtering are rejected, because the result
                        // matrix maps onto one rectangle.
                        if (!HasSingleArea(visibleRange))
                        {
                            return new TextProcessResult
                            {
                                Success = false,
                                Message = "文本提取暂不支持不连续区域"
                            };
                        }

                        // This check on the visible cells is the one that actually rejects more
                        // than 100000 cells.
                        if (RangeMetrics.GetRangeCellCount(visibleRange) > MAX_TEXT_PROCESS_CELLS)
                        {
                            return new TextProcessResult
                            {
                                Success = false,
                                Message = "文本提取区域过大，已跳过"
                            };
                        }

                        var reader = new RangeReader(workingWs);

                        // 读取原始值
                        var values = reader.ReadValues(visibleRange);

                        var extracted = new List<string>();
                        var rows = values.GetLength(0);
                        var cols = values.GetLength(1);
                        var result = new object[rows, cols];

                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < cols; j++)
                            {
                                object cellValue = values[i, j];

                                // 跳过空值
                                if (cellValue == null)
                                {
                                    result[i, j] = null;
                                    continue;
                                }

                                // Non-string values are processed through their ToString text, so
                                // a number is filtered as its formatted characters.
                                string text = cellValue.ToString();
                                if (string.IsNullOrEmpty(text))
                                {
                                    result[i, j] = "";
                                    continue;
                                }

                                // 根据选项提取字符
                                string filteredText = ExtractTextByOptions(
                                    text,
                                    textOptions,
                                    caseSensitive,
                                    keepSpaces);

                                result[i, j] = filteredText ?? "";
                                if (!string.IsNullOrEmpty(filteredText))
                                {
                                    extracted.Add(filteredText);
                                }
                            }
                        }

                        // Here ProcessedCells counts every cell of the matrix, blanks included, so
                        // a 3 by 4 range reports 12.
                        return new TextProcessResult
                        {
                            Success = true,
                            Message = $"成功提取 {extracted.Count} 个文本片段",
                            ExtractedTexts = extracted,
                            ExtractedTextsMatrix = result,
                            ProcessedCells = rows * cols
                        };
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("文本提取失败: " + ex.Message, ex);
                    return new TextProcessResult
                    {
                        Success = false,
                        Message = $"文本提取失败: {ex.Message}"
                    };
                }
                finally
                {
                    // Runs after the using block has restored application settings; targetRange
                    // itself is not released.
                    if (visibleRange != null)
                        RangeEngineer.ReleaseComObject(visibleRange);
                }
            }

            /// <summary>
            /// 文本过滤（V2版本，使用矩阵处理器）
            /// 剔除指定类型的字符，保留其他字符
            /// </summary>
            public static TextProcessResult FilterText(
                Application app,
                Range targetRange,
                List<string> textOptions,
                bool caseSensitive = false,
                bool keepSpaces = true)
            {
                Worksheet workingWs = null;
                Range visibleRange = null;
                try
                {
                    if (IsTextProcessRangeTooLarge(targetRange))
                    {
                        return new TextProcessResult
                        {
                            Success = false,
                            Message = "文本过滤区域过大，已跳过"
                        };
                    }

                    using (new ExcelAppContext(app))
                    {
                        workingWs = targetRange.Worksheet;
                        visibleRange = ExcelUtil.TryVisible(targetRange, MAX_TEXT_PROCESS_CELLS);

                        if (visibleRange == null)
                        {
                            return new TextProcessResult
                            {
                                Success = false,
                                Message = "没有可见的单元格"
                            };
                        }

                        // Same single-block rule as ExtractText, for the same reason.
                        if (!HasSingleArea(visibleRange))
                        {
                            return new TextProcessResult
                            {
                                Success = false,
                                Message = "文本过滤暂不支持不连续区域"
                            };
                        }

                        if (RangeMetrics.GetRangeCellCount(visibleRange) > MAX_TEXT_PROCESS_CELLS)
                        {
                            return new TextProcessResult
                            {
                                Success = false,
                                Message = "文本过滤区域过大，已跳过"
                            };
                        }

                        var reader = new RangeReader(workingWs);

                        // 读取原始值
                        var values = reader.ReadValues(visibleRange);

                        var rows = values.GetLength(0);
                        var cols = values.GetLength(1);
                        var result = new object[rows, cols];
                        var extracted = new List<string>();
                        // Counts only cells with non-empty text, unlike ExtractText, which reports
                        // rows times cols.
                        var filteredCellCount = 0;

                        for (int i = 0; i < rows; i++)
                        {
                            for (int j = 0; j < cols; j++)
                            {
                                object cellValue = values[i, j];

                                // 跳过空值
                                if (cellValue == null)
                                {
                                    result[i, j] = null;
                                    continue;
                                }

                                string text = cellValue.ToString();
                                if (string.IsNullOrEmpty(text))
                                {
                                    result[i, j] = "";
                                    continue;
                                }

                                // 根据选项过滤字符
                                string filteredText = FilterTextByOptions(
                                    text,
                                    textOptions,
                                    caseSensitive,
                                    keepSpaces);

                                result[i, j] = filteredText ?? "";
                                if (!string.IsNullOrEmpty(filteredText))
                                {
                                    extracted.Add(filteredText);
                                }

                                // Counted even when filtering removes every character from the
                                // cell.
                                filteredCellCount++;
                            }
                        }

                        return new TextProcessResult
                        {
                            Success = true,
                            Message = $"成功过滤 {filteredCellCount} 个单元格",
                            ExtractedTexts = extracted,
                            ExtractedTextsMatrix = result,
                            ProcessedCells = filteredCellCount
                        };
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("文本过滤失败: " + ex.Message, ex);
                    return new TextProcessResult
                    {
                        Success = false,
                        Message = $"文本过滤失败: {ex.Message}"
                    };
                }
                finally
                {
                    if (visibleRange != null)
                        RangeEngineer.ReleaseComObject(visibleRange);
                }
            }

            /// <summary>
            /// 判断是否为单一连续区域
            /// </summary>
            private static bool HasSingleArea(Range range)
            {
                // Null gives false, and so does any range made of more than one area.
                if (range == null) return false;
                return range.Areas.Count == 1;
            }

            private static bool IsTextProcessRangeTooLarge(Range range)
            {
                // A null range counts as too large, so both callers return a skip message before
                // touching it; an exception while counting also skips.
                if (range == null) return true;

                try
                {
                    var cellCount = RangeMetrics.GetRangeCellCount(range);
                    if (cellCount > MAX_TEXT_PROCESS_CELLS)
                    {
                        LogHelper.Info($"文本处理选区包含 {cellCount:N0} 个单元格，超过提示阈值 {MAX_TEXT_PROCESS_CELLS:N0}，将继续处理。");
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    LogHelper.Info("文本处理统计选区大小失败，按超大区域跳过: " + ex.Message);
                    return true;
                }
            }

            /// <summary>
            /// 根据选项提取文本（只保留指定类型的字符）
            /// </summary>
            private static string ExtractTextByOptions(
                string text,
                List<string> textOptions,
                bool caseSensitive,
                bool keepSpaces)
            {
                var result = new System.Text.StringBuilder();
                // Option names compare case-insensitively, so "Numbers" matches. Unknown names are
                // ignored and an empty list keeps nothing; a null list makes the HashSet
                // constructor throw, which the caller's catch reports as a failure.
                var optionsSet = new HashSet<string>(textOptions, StringComparer.OrdinalIgnoreCase);

                foreach (char c in text)
                {
                    bool shouldKeep = false;

                    // 检查是否匹配提取选项
                    if (optionsSet.Contains("numbers") && char.IsDigit(c))
                    {
                        shouldKeep = true;
                    }
                    else if (optionsSet.Contains("letters") && char.IsLetter(c) && !IsChinese(c))
                    {
                        shouldKeep = true;
                    }
                    else if (optionsSet.Contains("chinese") && IsChinese(c))
                    {
                        shouldKeep = true;
                    }
                    else if (optionsSet.Contains("symbols") && !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c) && !IsChinese(c))
                    {
                        shouldKeep = true;
                    }

                    if (shouldKeep)
                    {
                        // 根据保留空格选项决定是否添加
                        if (keepSpaces || !char.IsWhiteSpace(c))
                        {
                            result.Append(c);
                        }
                    }
                }

                return result.ToString();
            }

            /// <summary>
            /// 根据选项过滤文本（剔除指定类型的字符，保留不匹配的）
            /// </summary>
            private static string FilterTextByOptions(
                string text,
                List<string> textOptions,
                bool caseSensitive,
                bool keepSpaces)
            {
                var result = new System.Text.StringBuilder();
                // Built per call, with the same case-insensitive option matching as extraction.
                var optionsSet = new HashSet<string>(textOptions, StringComparer.OrdinalIgnoreCase);

                foreach (char c in text)
                {
                    bool shouldSkip = false;

                    // 检查是否匹配剔除选项
                    if (optionsSet.Contains("numbers") && char.IsDigit(c))
                    {
                        shouldSkip = true;
                    }
                    else if (optionsSet.Contains("letters") && char.IsLetter(c) && !IsChinese(c))
                    {
                        shouldSkip = true;
                    }
                    else if (optionsSet.Contains("chinese") && IsChinese(c))
                    {
                        shouldSkip = true;
                    }
                    else if (optionsSet.Contains("symbols") && !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c) && !IsChinese(c))
                    {
                        shouldSkip = true;
                    }

                    if (!shouldSkip)
                    {
                        // 根据保留空格选项决定是否添加
                        if (keepSpaces || !char.IsWhiteSpace(c))
                        {
                            result.Append(c);
                        }
                    }
                }

                return result.ToString();
            }

            /// <summary>
            /// 判断字符是否是汉字
            /// </summary>
            private static bool IsChinese(char c)
            {
                // Full-width punctuation lies outside this block and counts as a symbol.
                // Characters beyond the basic plane arrive as surrogate halves, which fail this
                // test.
                return (c >= 0x4E00 && c <= 0x9FFF);   // CJK Unified Ideographs
            }

            /// <summary>
            /// 创建全true的布尔掩码
            /// </summary>
            private static bool[,] CreateFullMask(int rows, int cols)
            {
                var mask = new bool[rows, cols];
                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < cols; j++)
                    {
                        mask[i, j] = true;
                    }
                }
                return mask;
            }
        }
    }
}
