/*
 * Hosts an HTML page in a WebView control and runs character extraction over Excel cells when the
 * page asks for it. Page messages are routed by action name to handlers, and each handler that
 * touches Excel is moved onto the Excel STA dispatcher thread first. An extraction resolves the
 * source and target address strings on the active sheet, takes an undo snapshot of the target, and
 * reads the source values into a matrix. It then computes a result and a write mask for each cell
 * and writes the masked cells from the target's top-left corner. Each outcome is pushed to the
 * page as a message and also returned as the handler's JSON result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;
using Miravik.Excel.RangeEngine;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;

namespace Miravik.Excel.Controls
{
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>
    /// 字符提取集成类 - 严格按照表格集成模块架构
    /// </summary>
    class CharacterExtraction
    {
        /// <summary>
        /// Upper limit on source cells for one run. ResolveExtractionRanges and
        /// AutoDetectSelectedRangeOnSta check against it, NormalizeSourceRange passes it to
        /// UsedVisibleRange, and ExpandToDataRegion uses it to bound its row window and its column
        /// budget.
        /// </summary>
        private const long MaxExtractionCells = 200000;

        #region 主界面构建

        /// <summary>
        /// Builds the WebView control, registers the message handler and queues the start-up
        /// actions. A non-empty activeSection is pushed to the page shortly after it is ready. The
        /// current Excel selection is always offered to the page as a starting source and target
        /// pair.
        /// </summary>
        internal static UserControl GetCharacterExtraction(string activeSection = null)
        {
            // HTML 文件路径
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "CharacterExtractionV2.html");
            // The absolute URI turns the local file path into a file: URL that the WebView can
            // load.
            var htmlUri = new Uri(htmlPath);

            // 构造容器
            var form = new WebViewUserControl(htmlUri.AbsoluteUri);

            // 注册处理器
            form.RegisterHandler(async (action, payload, id) =>
            {
                // Any exception from a handler ends here. It is logged, pushed to the page as
                // CharacterExtractionResponse and also returned, so the page sees the failure
                // through both channels.
                try
                {
                    return await HandleWebMessage(action, payload, id, form);
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"字符提取操作失败: {ex.Message}", ex);
                    form.SendSafeMessage("CharacterExtractionResponse", new { success = false, message = ex.Message });
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            // 如果指定了激活的Section，设置它
            if (!string.IsNullOrEmpty(activeSection))
            {
                // The 100 ms delay comes before the setActiveSection refresh is sent to the page.
                form.AddOnReadyActionAsync(async (webView) =>
                {
                    await Task.Delay(100);
                    form.SendSafeMessage("RefreshView", new { operation = "setActiveSection", section = activeSection });
                });
            }

            // 自动检测选中区域
            form.AddOnReadyActionAsync(async (webView) =>
            {
                // The 500 ms delay gives the page time to finish loading before the selection is
                // analysed and AutoSetRanges is sent.
                await Task.Delay(500); // 等待界面加载完成
                await AutoDetectSelectedRange(form);
            });

            return form;
        }

        #endregion

        #region 消息处理

        /// <summary>
        /// Dispatches on the exact, case-sensitive action string. An unknown action throws, and the
        /// registered handler turns that into a failure response.
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id, WebViewUserControl form)
        {
            switch (action)
            {
                // Reports the current Excel selection as either the source or the target address.
                case "selectRange":
                    return await HandleSelectRange(payload, form);

                // Extraction writes the matched part of each source cell.
                case "executeExtraction":
                    return await HandleExecuteExtraction(payload, form);

                // Filter extraction writes each source cell with the matched parts removed.
                case "filterExtraction":
                    return await HandleFilterExtraction(payload, form);

                // These three actions touch no Excel state and always answer success.
                case "setActiveSection":
                    return await HandleSetActiveSection(payload);

                case "setFormData":
                    return await HandleSetFormData(payload);

                case "resetForm":
                    return await HandleResetForm(payload);

                default:
                    throw new Exception("未知操作: " + action);
            }
        }

        #endregion

        #region 各种操作

        /// <summary>
        /// Runs the selection handler on the Excel STA thread, because it reads Selection and
        /// builds Range objects.
        /// </summary>
        private static Task<JToken> HandleSelectRange(JToken payload, WebViewUserControl form)
        {
            return RunOnExcelStaAsync(() => HandleSelectRangeOnSta(payload, form));
        }

        /// <summary>
        /// Reads the Excel selection and sends its A1 address back to the page. For "original"
        /// (matched ignoring case) the selection is trimmed to its used visible cells by
        /// NormalizeSourceRange. Any other rangeType is treated as a target, which must be a single
        /// area; only its top-left cell is used later, so its size does not matter.
        /// </summary>
        private static JToken HandleSelectRangeOnSta(JToken payload, WebViewUserControl form)
        {
            try
            {
                string rangeType = payload["rangeType"]?.ToString(); // "original" 或 "target"
                if (string.IsNullOrEmpty(rangeType))
                {
                    InfoBox.ShowWarning("未指定区域类型");
                    return JToken.FromObject(new { success = false, message = "未指定区域类型" });
                }

                // 获取当前选中的区域
                Excel.Range selection = ExcelHandler.Instance.xlApp?.Selection as Excel.Range;
                if (selection != null)
                {
                    // Only the normalized range is a new COM object owned here; the selection
                    // itself is never released by this method.
                    Excel.Range rangeToSend = null;
                    bool shouldReleaseRange = false;
                    try
                    {
                        if (string.Equals(rangeType, "original", StringComparison.OrdinalIgnoreCase))
                        {
                            rangeToSend = NormalizeSourceRange(selection);
                            shouldReleaseRange = true;
                        }
                        else
                        {
                            if (!IsContiguousTargetRange(selection))
                            {
                                // A multi-area target is rejected, because BuildTargetRange
                                // anchors the output at a single top-left cell.
                                throw new Exception("请选择一个单元格或连续区域作为目标，结果将从左上角开始写入");
                            }

                            rangeToSend = selection;
                        }

                        // Address in A1 style with the absolute markers stripped, for example
                        // "$B$2:$C$5" becomes "B2:C5". The page later sends this string back to
                        // ResolveExtractionRanges.
                        string rangeAddress = rangeToSend.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing].Replace("$", "");

                        InfoBox.ShowInfo($"已选择区域: {rangeAddress}");

                        var payloadData = new
                        {
                            success = true,
                            message = $"已选择区域: {rangeAddress}",
                            rangeType = rangeType,
                            rangeAddress = rangeAddress
                        };

                        // 回传给前端
                        form.SendSafeMessage("RangeSelected", payloadData);
                        return JToken.FromObject(payloadData);
                    }
                    finally
                    {
                        // The range is released only when this method created it and it is a
                        // different reference from the selection.
                        if (shouldReleaseRange && rangeToSend != null && rangeToSend != selection)
                        {
                            ReleaseComObjectSafely(rangeToSend);
                        }
                    }
                }
                else
                {
                    InfoBox.ShowWarning("请先选择Excel区域");
                    return JToken.FromObject(new { success = false, message = "请先选择Excel区域" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理区域选择失败: {ex.Message}", ex);
                InfoBox.ShowError($"区域选择失败: {ex.Message}");
                var error = new { success = false, message = ex.Message };
                // The error is pushed under the same RangeSelected message name as a success, so
                // the page receives the outcome of every select request.
                form.SendSafeMessage("RangeSelected", error);
                return JToken.FromObject(error);
            }
        }

        private static Task<JToken> HandleExecuteExtraction(JToken payload, WebViewUserControl form)
        {
            return RunOnExcelStaAsync(() => HandleExecuteExtractionOnSta(payload, form));
        }

        /// <summary>
        /// Validates the request, resolves the ranges, opens an undo checkpoint, runs the
        /// extraction, and then commits or aborts the checkpoint. undoCheckpointOpen records
        /// whether SnapshotTargetRange has returned, so the catch blocks know whether a checkpoint
        /// is still pending.
        /// </summary>
        private static JToken HandleExecuteExtractionOnSta(JToken payload, WebViewUserControl form)
        {
            bool undoCheckpointOpen = false;
            try
            {
                string originalRange = payload["originalRange"]?.ToString();
                string targetRange = payload["targetRange"]?.ToString();
                JToken rule = payload["rule"];

                // The three input checks return before any Range is built or undo is started, so
                // nothing needs cleaning up on these paths.
                if (string.IsNullOrEmpty(originalRange))
                {
                    InfoBox.ShowWarning("原始区域不能为空");
                    return JToken.FromObject(new { success = false, message = "原始区域不能为空" });
                }

                if (string.IsNullOrEmpty(targetRange))
                {
                    InfoBox.ShowWarning("目标区域不能为空");
                    return JToken.FromObject(new { success = false, message = "目标区域不能为空" });
                }

                if (rule == null)
                {
                    InfoBox.ShowError("提取规则不能为空");
                    return JToken.FromObject(new { success = false, message = "提取规则不能为空" });
                }

                try
                {
                    // The rule is checked, and its regex compiled, before any COM work or undo
                    // checkpoint, so a bad pattern fails without touching the workbook.
                    ValidateExtractionRuleForExecution(rule);

                    // Both returned Range objects belong to this method and are released in the
                    // finally block below.
                    ExtractionRanges ranges = ResolveExtractionRanges(originalRange, targetRange);
                    bool hasData;
                    try
                    {
                        // The flag is set only after the snapshot returns. If SnapshotTargetRange
                        // throws because the snapshot cannot be restored exactly, it has already
                        // aborted the checkpoint itself.
                        SnapshotTargetRange(ranges.Target);
                        undoCheckpointOpen = true;
                        hasData = ExecuteCharacterExtraction(ranges.Source, ranges.Target, rule);
                    }
                    finally
                    {
                        // The ranges are released whether or not the extraction throws. Source is
                        // skipped when it is the same reference as Target, so one COM object is
                        // not released twice.
                        if (ranges.Target != null)
                        {
                            ReleaseComObjectSafely(ranges.Target);
                        }

                        if (ranges.Source != null && ranges.Source != ranges.Target)
                        {
                            ReleaseComObjectSafely(ranges.Source);
                        }
                    }

                    string message = hasData ? "字符提取完成" : "未匹配到可提取内容，未写入目标区域";
                    // A run that writes nothing aborts the checkpoint instead of leaving an empty
                    // undo entry. Either way the checkpoint is then closed, so the flag is
                    // cleared.
                    if (hasData)
                    {
                        UnDoPack.Commit("撤销 字符提取 的操作");
                    }
                    else
                    {
                        UnDoPack.Abort();
                    }
                    undoCheckpointOpen = false;
                    if (hasData)
                    {
                        InfoBox.ShowInfo(message);
                    }
                    else
                    {
                        InfoBox.ShowWarning(message);
                    }

                    var payloadResult = new
                    {
                        success = hasData,
                        message = message
                    };

                    form.SendSafeMessage("ExtractionResult", payloadResult);
                    return JToken.FromObject(payloadResult);
                }
                catch (Exception ex)
                {
                    // When writing fails partway, the checkpoint is committed under an
                    // "unfinished" label, so any cells already written can still be undone.
                    if (undoCheckpointOpen)
                    {
                        UnDoPack.Commit("撤销 未完成的字符提取 操作");
                        undoCheckpointOpen = false;
                    }

                    LogHelper.Error($"字符提取执行失败: {ex.Message}", ex);
                    InfoBox.ShowError($"字符提取失败: {ex.Message}");

                    var failure = new
                    {
                        success = false,
                        message = ex.Message
                    };
                    form.SendSafeMessage("ExtractionResult", failure);
                    return JToken.FromObject(failure);
                }
            }
            catch (Exception ex)
            {
                // Covers failures outside the inner try, such as payload indexing throwing on a
                // non-object payload. It also commits any checkpoint that is still open.
                if (undoCheckpointOpen)
                {
                    UnDoPack.Commit("撤销 未完成的字符提取 操作");
                }

                LogHelper.Error($"处理字符提取请求失败: {ex.Message}", ex);
                InfoBox.ShowError($"处理请求失败: {ex.Message}");

                var error = new
                {
                    success = false,
                    message = ex.Message
                };
                form.SendSafeMessage("ExtractionResult", error);
                return JToken.FromObject(error);
            }
        }

        /// <summary>
        /// Filter extraction goes through the same STA path as extraction.
        /// </summary>
        private static Task<JToken> HandleFilterExtraction(JToken payload, WebViewUserControl form)
        {
            return RunOnExcelStaAsync(() => HandleFilterExtractionOnSta(payload, form));
        }

        /// <summary>
        /// Same flow as HandleExecuteExtractionOnSta: validation, range resolution, undo snapshot,
        /// then commit or abort. It differs only in calling ExecuteFilterExtraction, in its
        /// messages, and in replying with FilterResult.
        /// </summary>
        private static JToken HandleFilterExtractionOnSta(JToken payload, WebViewUserControl form)
        {
            bool undoCheckpointOpen = false;
            try
            {
                string originalRange = payload["originalRange"]?.ToString();
                string targetRange = payload["targetRange"]?.ToString();
                JToken rule = payload["rule"];

                if (string.IsNullOrEmpty(originalRange))
                {
                    InfoBox.ShowWarning("原始区域不能为空");
                    return JToken.FromObject(new { success = false, message = "原始区域不能为空" });
                }

                if (string.IsNullOrEmpty(targetRange))
                {
                    InfoBox.ShowWarning("目标区域不能为空");
                    return JToken.FromObject(new { success = false, message = "目标区域不能为空" });
                }

                if (rule == null)
                {
                    InfoBox.ShowError("提取规则不能为空");
                    return JToken.FromObject(new { success = false, message = "提取规则不能为空" });
                }

                try
                {
                    // The common-rule pattern is compiled here as a regex. FilterByRegex uses it
                    // with Regex.Replace, so an invalid pattern is caught before any COM work.
                    ValidateExtractionRuleForExecution(rule);

                    ExtractionRanges ranges = ResolveExtractionRanges(originalRange, targetRange);
                    bool hasData;
                    try
                    {
                        SnapshotTargetRange(ranges.Target);
                        undoCheckpointOpen = true;
                        // Only the "common" rule type is accepted by ExecuteFilterExtraction; any
                        // other type throws and reaches the catch below, which commits the
                        // already-open checkpoint.
                        hasData = ExecuteFilterExtraction(ranges.Source, ranges.Target, rule);
                    }
                    finally
                    {
                        if (ranges.Target != null)
                        {
                            ReleaseComObjectSafely(ranges.Target);
                        }

                        if (ranges.Source != null && ranges.Source != ranges.Target)
                        {
                            ReleaseComObjectSafely(ranges.Source);
                        }
                    }

                    string message = hasData ? "过滤提取完成" : "未匹配到可过滤内容，未写入目标区域";
                    // A run where every cell becomes empty after filtering counts as no data, and
                    // the checkpoint is aborted.
                    if (hasData)
                    {
                        UnDoPack.Commit("撤销 过滤提取 的操作");
                    }
                    else
                    {
                        UnDoPack.Abort();
                    }
                    undoCheckpointOpen = false;
                    if (hasData)
                    {
                        InfoBox.ShowInfo(message);
                    }
                    else
                    {
                        InfoBox.ShowWarning(message);
                    }

                    var payloadResult = new
                    {
                        success = hasData,
                        message = message
                    };

                    form.SendSafeMessage("FilterResult", payloadResult);
                    return JToken.FromObject(payloadResult);
                }
                catch (Exception ex)
                {
                    if (undoCheckpointOpen)
                    {
                        UnDoPack.Commit("撤销 未完成的过滤提取 操作");
                        undoCheckpointOpen = false;
                    }

                    LogHelper.Error($"过滤提取执行失败: {ex.Message}", ex);
                    InfoBox.ShowError($"过滤提取失败: {ex.Message}");

                    var failure = new
                    {
                        success = false,
                        message = ex.Message
                    };
                    form.SendSafeMessage("FilterResult", failure);
                    return JToken.FromObject(failure);
                }
            }
            catch (Exception ex)
            {
                if (undoCheckpointOpen)
                {
                    UnDoPack.Commit("撤销 未完成的过滤提取 操作");
                }

                LogHelper.Error($"处理过滤提取请求失败: {ex.Message}", ex);
                InfoBox.ShowError($"处理请求失败: {ex.Message}");

                var error = new
                {
                    success = false,
                    message = ex.Message
                };
                form.SendSafeMessage("FilterResult", error);
                return JToken.FromObject(error);
            }
        }

        private static async Task<JToken> HandleSetActiveSection(JToken payload)
        {
            return JToken.FromObject(new { success = true, message = "Section设置成功" });
        }

        private static async Task<JToken> HandleSetFormData(JToken payload)
        {
            return JToken.FromObject(new { success = true, message = "表单数据设置成功" });
        }

        private static async Task<JToken> HandleResetForm(JToken payload)
        {
            return JToken.FromObject(new { success = true, message = "表单重置成功" });
        }

        #endregion

        #region 核心提取逻辑

        /// <summary>
        /// 执行字符提取 - 使用innerset思维
        /// </summary>
        private static bool ExecuteCharacterExtraction(Excel.Range sourceRange, Excel.Range destRange, JToken rule)
        {
            try
            {
                // The ExcelAppContext is held by a using block for the whole dispatch, so it is
                // disposed whether the chosen branch returns or throws.
                using (var ctx = new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    if (sourceRange == null || destRange == null)
                    {
                        throw new Exception("指定的区域无效");
                    }

                    // 根据规则类型执行不同的提取逻辑
                    string ruleType = rule["type"]?.ToString();
                    switch (ruleType)
                    {
                        case "common":
                            return ExecuteCommonExtraction(sourceRange, destRange, rule);
                        case "custom":
                            return ExecuteCustomExtraction(sourceRange, destRange, rule);
                        case "regex":
                            return ExecuteRegexExtraction(sourceRange, destRange, rule);
                        default:
                            throw new Exception($"未知的提取规则类型: {ruleType}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so the caller's catch still commits the undo checkpoint and
                // reports the error.
                LogHelper.Error($"字符提取失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Dispatcher for filter extraction; only the "common" type is accepted, and any other type
        /// throws after being logged.
        /// </summary>
        private static bool ExecuteFilterExtraction(Excel.Range sourceRange, Excel.Range destRange, JToken rule)
        {
            try
            {
                using (var ctx = new ExcelAppContext(ExcelHandler.Instance.xlApp))
                {
                    if (sourceRange == null || destRange == null)
                    {
                        throw new Exception("指定的区域无效");
                    }

                    // Like the extraction dispatcher, this match is case-sensitive.
                    string ruleType = rule["type"]?.ToString();
                    switch (ruleType)
                    {
                        case "common":
                            return ExecuteCommonFilterExtraction(sourceRange, destRange, rule);
                        default:
                            throw new Exception($"过滤提取目前仅支持常用提取类型，不支持: {ruleType}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"过滤提取失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// 常用提取 - 使用innerset思维和ReaderEngine
        /// </summary>
        private static bool ExecuteCommonExtraction(Excel.Range sourceRange, Excel.Range destRange, JToken rule)
        {
            // The "common" rule's pattern is used directly as a regular expression through
            // ExtractByRegex. For example, pattern "(\d+)" on "A12B" yields "12".
            try
            {
                string pattern = rule["pattern"]?.ToString();
                if (string.IsNullOrEmpty(pattern))
                {
                    throw new Exception("常用提取规则模式不能为空");
                }

                // 使用RangeEngine的读取器和写入器
                var reader = new RangeReader(sourceRange.Worksheet);
                // The reader and writer are both created for the source worksheet, while the
                // target Range passed to WriteByMask carries its own sheet.
                var writer = new RangeWriter(sourceRange.Worksheet);

                // 读取原始数据
                object[,] sourceData = reader.ReadValues(sourceRange);

                // 生成提取结果矩阵
                int rowCount = sourceData.GetLength(0);
                int colCount = sourceData.GetLength(1);

                // resultData and writeMask have the same shape as the source, so source cell [i,j]
                // maps to the cell at offset [i,j] from the target's top-left.
                object[,] resultData = new object[rowCount, colCount];
                bool[,] writeMask = new bool[rowCount, colCount];

                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < colCount; j++)
                    {
                        // A blank cell becomes "", for which ExtractByRegex returns "" without
                        // running the regex, so its mask stays false. Other values go through
                        // object.ToString in the current culture.
                        string originalText = sourceData[i, j]?.ToString() ?? "";
                        string extractedText = ExtractByRegex(originalText, pattern);

                        // Any empty result leaves the mask false, including a match whose first
                        // capture group is empty.
                        if (!string.IsNullOrEmpty(extractedText))
                        {
                            resultData[i, j] = extractedText;
                            writeMask[i, j] = true;
                        }
                        else
                        {
                            resultData[i, j] = null;
                            writeMask[i, j] = false;
                        }
                    }
                }

                // Returning false tells the caller nothing matched, and the caller then aborts the
                // undo checkpoint.
                if (!HasAnyWrite(writeMask))
                {
                    return false;
                }

                // 使用innerset思维写入结果
                writer.WriteByMask(destRange, writeMask, resultData, overwrite: true);

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"常用提取失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the same value and mask matrices as ExecuteCommonExtraction, but each cell keeps
        /// its text with every regex match removed. For example, pattern "\d" turns "A1B2" into
        /// "AB".
        /// </summary>
        private static bool ExecuteCommonFilterExtraction(Excel.Range sourceRange, Excel.Range destRange, JToken rule)
        {
            try
            {
                string pattern = rule["pattern"]?.ToString();
                if (string.IsNullOrEmpty(pattern))
                {
                    throw new Exception("常用过滤提取规则模式不能为空");
                }

                var reader = new RangeReader(sourceRange.Worksheet);
                var writer = new RangeWriter(sourceRange.Worksheet);
                object[,] sourceData = reader.ReadValues(sourceRange);
                int rowCount = sourceData.GetLength(0);
                int colCount = sourceData.GetLength(1);
                object[,] resultData = new object[rowCount, colCount];
                bool[,] writeMask = new bool[rowCount, colCount];

                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < colCount; j++)
                    {
                        string originalText = sourceData[i, j]?.ToString() ?? "";
                        // If every character of a cell is removed, the result is "" and that cell
                        // is left out of the mask.
                        string filteredText = FilterByRegex(originalText, pattern);

                        if (!string.IsNullOrEmpty(filteredText))
                        {
                            resultData[i, j] = filteredText;
                            writeMask[i, j] = true;
                        }
                        else
                        {
                            resultData[i, j] = null;
                            writeMask[i, j] = false;
                        }
                    }
                }

                // When every cell filters down to empty, nothing is written and false is returned.
                if (!HasAnyWrite(writeMask))
                {
                    return false;
                }

                writer.WriteByMask(destRange, writeMask, resultData, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"常用过滤提取失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// 自定义提取 - 使用innerset思维和ReaderEngine
        /// </summary>
        private static bool ExecuteCustomExtraction(Excel.Range sourceRange, Excel.Range destRange, JToken rule)
        {
            // Extracts the text that sits after the first leftChar and before the next rightChar
            // in each cell. A missing rightChar, or one that is never found, takes the text to the
            // end of the cell.
            try
            {
                // A null leftChar or rightChar in the rule becomes "". Only the left marker is
                // required; an empty rightChar is allowed.
                string leftChar = rule["leftChar"]?.ToString() ?? "";
                string rightChar = rule["rightChar"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(leftChar))
                {
                    throw new Exception("左侧字符不能为空");
                }

                // 使用RangeEngine的读取器和写入器
                var reader = new RangeReader(sourceRange.Worksheet);
                var writer = new RangeWriter(sourceRange.Worksheet);

                // 读取原始数据
                object[,] sourceData = reader.ReadValues(sourceRange);

                // 生成提取结果矩阵
                int rowCount = sourceData.GetLength(0);
                int colCount = sourceData.GetLength(1);

                object[,] resultData = new object[rowCount, colCount];
                bool[,] writeMask = new bool[rowCount, colCount];

                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < colCount; j++)
                    {
                        string originalText = sourceData[i, j]?.ToString() ?? "";
                        // For example, "编号[A-01]尾" with "[" and "]" gives "A-01", and "x=5" with
                        // "=" and no right marker gives "5".
                        string extractedText = ExtractBetweenChars(originalText, leftChar, rightChar);

                        if (!string.IsNullOrEmpty(extractedText))
                        {
                            resultData[i, j] = extractedText;
                            writeMask[i, j] = true;
                        }
                        else
                        {
                            resultData[i, j] = null;
                            writeMask[i, j] = false;
                        }
                    }
                }

                // When no cell contains the left marker, or every match is empty, nothing is
                // written and false is returned.
                if (!HasAnyWrite(writeMask))
                {
                    return false;
                }

                // 使用innerset思维写入结果
                writer.WriteByMask(destRange, writeMask, resultData, overwrite: true);

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"自定义提取失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// 正则提取 - 使用innerset思维和ReaderEngine
        /// </summary>
        private static bool ExecuteRegexExtraction(Excel.Range sourceRange, Excel.Range destRange, JToken rule)
        {
            // Same procedure as ExecuteCommonExtraction: the pattern is run through ExtractByRegex
            // on every cell. The whole match is kept unless the pattern has capture groups, in
            // which case group 1 is kept.
            try
            {
                // An empty pattern throws here; a whitespace-only pattern was already rejected by
                // ValidateExtractionRuleForExecution.
                string pattern = rule["pattern"]?.ToString();
                if (string.IsNullOrEmpty(pattern))
                {
                    throw new Exception("正则表达式不能为空");
                }

                // 使用RangeEngine的读取器和写入器
                var reader = new RangeReader(sourceRange.Worksheet);
                var writer = new RangeWriter(sourceRange.Worksheet);

                // 读取原始数据
                object[,] sourceData = reader.ReadValues(sourceRange);

                // 生成提取结果矩阵
                int rowCount = sourceData.GetLength(0);
                int colCount = sourceData.GetLength(1);

                object[,] resultData = new object[rowCount, colCount];
                bool[,] writeMask = new bool[rowCount, colCount];

                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < colCount; j++)
                    {
                        string originalText = sourceData[i, j]?.ToString() ?? "";
                        string extractedText = ExtractByRegex(originalText, pattern);

                        if (!string.IsNullOrEmpty(extractedText))
                        {
                            resultData[i, j] = extractedText;
                            writeMask[i, j] = true;
                        }
                        else
                        {
                            resultData[i, j] = null;
                            writeMask[i, j] = false;
                        }
                    }
                }

                // When no cell produced a non-empty match, nothing is written and false is
                // returned.
                if (!HasAnyWrite(writeMask))
                {
                    return false;
                }

                // 使用innerset思维写入结果
                writer.WriteByMask(destRange, writeMask, resultData, overwrite: true);

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"正则提取失败: {ex.Message}", ex);
                throw;
            }
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// True only for a range made of exactly one area; a null range gives false.
        /// </summary>
        private static bool IsContiguousTargetRange(Excel.Range range)
        {
            Excel.Areas areas = range?.Areas;
            return areas != null && areas.Count == 1;
        }

        /// <summary>
        /// Turns the page's address strings into the Range pair used for a run, resolved against
        /// whichever sheet is active at execution time. The target is rebuilt to the source's size
        /// from the top-left of the given target. On success the caller owns both returned ranges.
        /// The raw ranges built here are released in the finally block unless they were passed on.
        /// </summary>
        private static ExtractionRanges ResolveExtractionRanges(string originalRange, string targetRange)
        {
            Excel.Worksheet worksheet = ExcelHandler.Instance.xlApp?.ActiveSheet as Excel.Worksheet;
            if (worksheet == null)
            {
                throw new Exception("Excel应用程序未初始化");
            }

            Excel.Range rawSource = null;
            Excel.Range rawTargetStart = null;
            Excel.Range sourceRange = null;
            Excel.Range resultRange = null;

            try
            {
                rawSource = worksheet.Range[originalRange];
                rawTargetStart = worksheet.Range[targetRange];

                if (rawSource == null || rawTargetStart == null)
                {
                    throw new Exception("指定的区域无效");
                }

                // A multi-area target is rejected before the source is normalized, so a bad target
                // fails without any trimming work.
                if (!IsContiguousTargetRange(rawTargetStart))
                {
                    throw new Exception("请选择一个单元格或连续区域作为目标，结果将从左上角开始写入");
                }

                sourceRange = NormalizeSourceRange(rawSource);
                // GetCellCount returns long.MaxValue when the size cannot be read, so an
                // unreadable source falls into the too-large branch below.
                long sourceCellCount = GetCellCount(sourceRange);
                if (sourceCellCount <= 0)
                {
                    throw new Exception("原始区域无效");
                }
                if (sourceCellCount > MaxExtractionCells)
                {
                    throw new Exception($"原始区域过大，请缩小到 {MaxExtractionCells} 个单元格以内");
                }

                resultRange = BuildTargetRange(rawTargetStart, sourceRange);
                return new ExtractionRanges
                {
                    Source = sourceRange,
                    Target = resultRange
                };
            }
            catch
            {
                // On failure the ranges derived so far are released before rethrowing; sourceRange
                // is skipped when it is the same reference as resultRange.
                if (resultRange != null)
                {
                    ReleaseComObjectSafely(resultRange);
                }

                if (sourceRange != null && sourceRange != resultRange)
                {
                    ReleaseComObjectSafely(sourceRange);
                }

                throw;
            }
            finally
            {
                // Raw ranges are released only when they were not handed on as the source or the
                // result. This runs on success as well as on failure.
                if (rawSource != null && rawSource != sourceRange && rawSource != resultRange && rawSource != rawTargetStart)
                {
                    ReleaseComObjectSafely(rawSource);
                }

                if (rawTargetStart != null && rawTargetStart != sourceRange && rawTargetStart != resultRange)
                {
                    ReleaseComObjectSafely(rawTargetStart);
                }
            }
        }

        /// <summary>
        /// Trims a single-area range to its used, visible cells through
        /// ExcelCommon.UsedVisibleRange, which is also given the cell limit. It throws for a
        /// multi-area input, an empty result, or a result that has split into several areas, for
        /// example when filtered rows are hidden in the middle. A null input gives null. The
        /// returned range belongs to the caller.
        /// </summary>
        private static Excel.Range NormalizeSourceRange(Excel.Range range)
        {
            if (range == null)
            {
                return null;
            }

            Excel.Range adjustedRange = null;
            bool transferred = false;

            try
            {
                Excel.Areas areas = range.Areas;
                if (areas == null || areas.Count > 1)
                {
                    throw new Exception("字符提取暂不支持不连续区域");
                }

                adjustedRange = ExcelCommon.UsedVisibleRange(range, MaxExtractionCells);
                if (adjustedRange == null)
                {
                    throw new Exception("原始区域没有可处理的已用可见单元格");
                }

                Excel.Areas adjustedAreas = adjustedRange.Areas;
                if (adjustedAreas == null || adjustedAreas.Count > 1)
                {
                    throw new Exception("筛选后的不连续可见区域暂不支持字符提取");
                }

                // Setting transferred before returning stops the finally block from releasing the
                // range being handed back. On any throw after UsedVisibleRange, the new range is
                // released, unless it is the input range itself.
                transferred = true;
                return adjustedRange;
            }
            finally
            {
                if (!transferred && adjustedRange != null && adjustedRange != range)
                {
                    ReleaseComObjectSafely(adjustedRange);
                }
            }
        }

        /// <summary>
        /// Builds a range with the same number of rows and columns as the source, starting at the
        /// top-left cell of targetStart. For example, a source of B2:C5 (4 rows, 2 columns) with
        /// target E10 gives E10:F13. It throws if that would run past the sheet's last row or
        /// column.
        /// </summary>
        private static Excel.Range BuildTargetRange(Excel.Range targetStart, Excel.Range source)
        {
            Excel.Range targetRows = null;
            Excel.Worksheet worksheet = targetStart.Worksheet;
            if (worksheet == null)
            {
                throw new Exception("目标工作表无效");
            }

            Excel.Range rows = source.Rows;
            Excel.Range columns = source.Columns;
            // An unreadable source dimension falls back to long.MaxValue, which fails the
            // int.MaxValue check and throws "原始区域无效".
            long sourceRows = GetRangeDimensionCount(rows, "原始区域行", long.MaxValue);
            long sourceColumns = GetRangeDimensionCount(columns, "原始区域列", long.MaxValue);
            if (sourceRows <= 0 || sourceColumns <= 0 || sourceRows > int.MaxValue || sourceColumns > int.MaxValue)
            {
                throw new Exception("原始区域无效");
            }

            long lastRow = targetStart.Row + sourceRows - 1;
            long lastColumn = targetStart.Column + sourceColumns - 1;
            targetRows = worksheet.Rows;
            Excel.Range worksheetColumns = worksheet.Columns;
            // An unreadable sheet dimension falls back to 0, so any lastRow or lastColumn exceeds
            // it and the out-of-bounds error is thrown.
            long maximumRows = GetRangeDimensionCount(targetRows, "工作表行", 0);
            long maximumColumns = GetRangeDimensionCount(worksheetColumns, "工作表列", 0);
            if (lastRow > maximumRows || lastColumn > maximumColumns || lastRow > int.MaxValue || lastColumn > int.MaxValue)
            {
                throw new Exception("目标区域会超出工作表边界，请重新选择目标单元格");
            }

            // Both corners are written as plain A1 text; the row number is formatted with the
            // invariant culture, so the digits do not depend on local settings.
            string startAddress = $"{ExcelUtil.ColLetters(targetStart.Column)}{targetStart.Row.ToString(CultureInfo.InvariantCulture)}";
            string endCellAddress = $"{ExcelUtil.ColLetters((int)lastColumn)}{lastRow.ToString(CultureInfo.InvariantCulture)}";
            return worksheet.Range[startAddress + ":" + endCellAddress];
        }

        /// <summary>
        /// A null range counts as 0 cells. A failure to read the size counts as long.MaxValue, so
        /// callers that compare against MaxExtractionCells treat an unknown size as too large.
        /// </summary>
        private static long GetCellCount(Excel.Range range)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info("CharacterExtraction.GetCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return long.MaxValue;
            }
        }

        /// <summary>
        /// Each caller picks the fallback used on null or error: long.MaxValue for source
        /// dimensions, so they fail limit checks; 0 for sheet dimensions, so bounds checks fail.
        /// GetUsedBounds passes 1 so that its defaults stay at least 1.
        /// </summary>
        private static long GetRangeDimensionCount(Excel.Range dimensionRange, string dimensionName, long fallback)
        {
            if (dimensionRange == null)
            {
                return fallback;
            }

            try
            {
                return ExcelRangeMetrics.GetDimensionCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("CharacterExtraction.GetRangeDimensionCount 读取选区大小失败，按保护值处理: " + ex.Message);
                return fallback;
            }
        }

        /// <summary>
        /// Only "common" and "regex" rules (matched ignoring case) are checked here; "custom" and
        /// any other type pass straight through. Their pattern must not be blank or whitespace, and
        /// it must compile as a .NET regex. Running Match on an empty string forces the pattern to
        /// be parsed, and a parse error is rethrown as InvalidOperationException.
        /// </summary>
        private static void ValidateExtractionRuleForExecution(JToken rule)
        {
            string ruleType = rule?["type"]?.ToString();
            if (!string.Equals(ruleType, "common", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(ruleType, "regex", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string pattern = rule["pattern"]?.ToString();
            if (string.IsNullOrWhiteSpace(pattern))
            {
                throw new InvalidOperationException("提取规则模式不能为空。");
            }

            try
            {
                Regex.Match(string.Empty, pattern);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("正则表达式格式错误：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// True as soon as any mask cell is set; a null mask counts as no writes.
        /// </summary>
        private static bool HasAnyWrite(bool[,] writeMask)
        {
            if (writeMask == null)
            {
                return false;
            }

            int rows = writeMask.GetLength(0);
            int columns = writeMask.GetLength(1);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    if (writeMask[i, j])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Opens an undo checkpoint and stores its token in the static UnDoManager.token. It then
        /// snapshots the target's values, without merges or hyperlinks. If the snapshot cannot be
        /// restored exactly, the checkpoint is aborted and an exception stops the run before
        /// anything is written. A null range returns without opening a checkpoint.
        /// </summary>
        private static void SnapshotTargetRange(Excel.Range range)
        {
            if (range == null)
            {
                return;
            }

            UnDoManager.token = UnDoManager.Begin("IxmeZo");
            Excel.Worksheet worksheet = null;
            worksheet = range.Worksheet;
            if (worksheet == null)
            {
                throw new InvalidOperationException("无法获取字符提取目标区域所在工作表。");
            }

            // The snapshot is keyed by the worksheet name together with the range, under the
            // WriteValues operation type.
            UnDoManager.SnapshotRangeLite(
                UnDoManager.token,
                worksheet.Name,
                range,
                UnDoOperationType.WriteValues,
                extraTextMaxChars: null,
                includeMerges: false,
                includeHyperlinks: false);

            string restoreSnapshotReason;
            if (!UnDoManager.CanRestoreExactly(UnDoManager.token, out restoreSnapshotReason))
            {
                UnDoPack.Abort();
                throw new InvalidOperationException("无法创建字符提取目标区域的完整撤销快照：" + restoreSnapshotReason);
            }
        }

        /// <summary>
        /// Carrier for the resolved source and target ranges. Whoever receives it owns both COM
        /// objects, and the two may be the same reference.
        /// </summary>
        private sealed class ExtractionRanges
        {
            public Excel.Range Source { get; set; }
            public Excel.Range Target { get; set; }
        }

        /// <summary>
        /// 按照模式提取文本
        /// </summary>
        private static string ExtractByPattern(string text, string pattern)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern))
                return "";

            try
            {
                switch (pattern.ToLower())
                {
                    case "size": // 提取规格格式，如 6*8*10
                        var sizeMatch = Regex.Match(text, @"\d+\*\d+\*\d+");
                        return sizeMatch.Success ? sizeMatch.Value : "";

                    case "number": // 提取第一个数字
                        var numberMatch = Regex.Match(text, @"\d+");
                        return numberMatch.Success ? numberMatch.Value : "";

                    case "chinese": // 提取第一段中文字符
                        var chineseMatch = Regex.Match(text, @"[\u4e00-\u9fa5]+");
                        return chineseMatch.Success ? chineseMatch.Value : "";

                    case "english": // 提取英文字符
                        // The first run of ASCII letters and whitespace is trimmed, so a match
                        // made only of whitespace becomes "".
                        var englishMatch = Regex.Match(text, @"[a-zA-Z\s]+");
                        return englishMatch.Success ? englishMatch.Value.Trim() : "";

                    case "parentheses": // 提取括号内容
                        var parenthesesMatch = Regex.Match(text, @"\(([^)]+)\)");
                        return parenthesesMatch.Success ? parenthesesMatch.Groups[1].Value : "";

                    case "firstword": // 遇到分隔符截断
                        var words = text.Split(new[] { ' ', '，', '、', '；', '：' }, StringSplitOptions.RemoveEmptyEntries);
                        return words.Length > 0 ? words[0] : "";

                    default:
                        return "";
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"字符提取常用规则处理失败，返回空结果。模式: {pattern}, 文本: {text}, 错误: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// 提取两个字符之间的内容
        /// </summary>
        private static string ExtractBetweenChars(string text, string leftChar, string rightChar)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(leftChar))
                return "";

            try
            {
                // String.IndexOf(string) compares using the current culture, not ordinally.
                int leftIndex = text.IndexOf(leftChar);
                if (leftIndex == -1)
                    return "";

                int startIndex = leftIndex + leftChar.Length;

                if (string.IsNullOrEmpty(rightChar))
                {
                    // 没有右分隔符，提取到末尾
                    return text.Substring(startIndex);
                }

                // The search for the right marker starts after the left one, so in "a|b|c" with
                // both markers "|" the result is "b".
                int rightIndex = text.IndexOf(rightChar, startIndex);
                if (rightIndex == -1)
                {
                    // 没有找到右分隔符，提取到末尾
                    return text.Substring(startIndex);
                }

                return text.Substring(startIndex, rightIndex - startIndex);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"字符提取自定义边界处理失败，返回空结果。左边界: {leftChar}, 右边界: {rightChar}, 错误: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// 正则表达式提取
        /// </summary>
        private static string ExtractByRegex(string text, string pattern)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern))
                return "";

            try
            {
                var match = Regex.Match(text, pattern);
                if (match.Success)
                {
                    // 如果有捕获组，返回第一个捕获组；否则返回整个匹配
                    return match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
                }
                return "";
            }
            catch (Exception ex)
            {
                LogHelper.Error($"正则表达式错误: {ex.Message}, 模式: {pattern}");
                throw new InvalidOperationException("正则表达式格式错误：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 正则表达式过滤提取（删除匹配内容）
        /// </summary>
        private static string FilterByRegex(string text, string pattern)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern))
                return text;

            try
            {
                return Regex.Replace(text, pattern, "");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"正则表达式过滤错误: {ex.Message}, 模式: {pattern}");
                throw new InvalidOperationException("正则表达式格式错误：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 自动检测选中区域
        /// </summary>
        private static Task AutoDetectSelectedRange(WebViewUserControl form)
        {
            return RunOnExcelStaAsync(() =>
            {
                AutoDetectSelectedRangeOnSta(form);
                return JToken.FromObject(new { success = true });
            });
        }

        /// <summary>
        /// Proposes source and target addresses from the current selection. The selection is
        /// trimmed to its used visible cells. If a single cell remains, it is grown into the block
        /// of filled cells around it, and the result is checked against the cell limit. A target of
        /// the same size is then placed to the right. Errors are only logged, so the page simply
        /// receives no AutoSetRanges message.
        /// </summary>
        private static void AutoDetectSelectedRangeOnSta(WebViewUserControl form)
        {
            try
            {
                Excel.Range selection = ExcelHandler.Instance.xlApp?.Selection as Excel.Range;
                if (selection != null)
                {
                    Excel.Range analyzeRange = NormalizeSourceRange(selection);
                    try
                    {
                        // The grown block replaces the single cell only when expansion returned a
                        // range; the single-cell range is released at that point.
                        if (GetCellCount(analyzeRange) == 1)
                        {
                            Excel.Range expandedRange = ExpandToDataRegion(analyzeRange);
                            if (expandedRange != null)
                            {
                                ReleaseComObjectSafely(analyzeRange);
                                analyzeRange = expandedRange;
                            }
                        }

                        if (GetCellCount(analyzeRange) > MaxExtractionCells)
                        {
                            throw new Exception($"原始区域过大，请缩小到 {MaxExtractionCells} 个单元格以内");
                        }

                        // The source address is sent without "$" markers, in the same form
                        // HandleSelectRangeOnSta produces.
                        string sourceRange = analyzeRange.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing].Replace("$", "");
                        // An empty string here means no target could be placed, and it is sent to
                        // the page as is.
                        string targetRange = CalculateTargetRange(analyzeRange);

                        var payload = new
                        {
                            action = "AutoSetRanges",
                            payload = new
                            {
                                originalRange = sourceRange,
                                targetRange = targetRange
                            }
                        };

                        form.SendSafeMessage("AutoSetRanges", payload);

                        // This log note tests whether the raw selection was a single cell, not the
                        // trimmed range.
                        string selectionInfo = GetCellCount(selection) == 1 ?
                            $" (从单元格{selection.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing]}智能扩展)" : "";
                        InfoBox.ShowInfo("已自动检测区域");
                        LogHelper.Info($"自动设置区域: 原始区域={sourceRange}{selectionInfo}, 目标区域={targetRange}");
                    }
                    finally
                    {
                        // analyzeRange holds either the normalized range or its expansion, and it
                        // is released in both cases.
                        if (analyzeRange != null)
                        {
                            ReleaseComObjectSafely(analyzeRange);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"自动检测选中区域失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 计算目标区域 - 放在原始区域右侧
        /// </summary>
        private static string CalculateTargetRange(Excel.Range originalRange)
        {
            Excel.Worksheet worksheet = null;
            Excel.Range rows = null;
            Excel.Range columns = null;
            Excel.Range emptyCandidate = null;
            Excel.Range targetRange = null;

            try
            {
                worksheet = originalRange.Worksheet;
                if (worksheet == null)
                {
                    return "";
                }

                long worksheetColumns = GetRangeDimensionCount(worksheet.Columns, "工作表列", 0);
                if (worksheetColumns <= 0 || worksheetColumns > int.MaxValue)
                {
                    return "";
                }

                var maxColumns = (int)worksheetColumns;

                var firstRow = originalRange.Row;
                rows = originalRange.Rows;
                columns = originalRange.Columns;
                long originalRows = GetRangeDimensionCount(rows, "原始区域行", long.MaxValue);
                long originalColumns = GetRangeDimensionCount(columns, "原始区域列", long.MaxValue);
                if (originalRows <= 0 ||
                    originalColumns <= 0 ||
                    originalRows > int.MaxValue ||
                    originalColumns > int.MaxValue)
                {
                    return "";
                }

                var rowCount = (int)originalRows;
                var colCount = (int)originalColumns;

                long originalLastRowValue = (long)originalRange.Row + rowCount - 1;
                long originalLastColumnValue = (long)originalRange.Column + colCount - 1;
                if (originalLastRowValue > int.MaxValue || originalLastColumnValue > int.MaxValue)
                {
                    return "";
                }

                var lastRow = (int)originalLastRowValue;
                var lastCol = (int)originalLastColumnValue;

                var lastUsedCol = GetUsedLastColumn(worksheet);
                // For example, with source A1:B10 and the used range ending at column D, the
                // candidates are C, D and E. If none of them were empty, the loop would leave the
                // candidate at F.
                var searchStart = Math.Min(maxColumns, Math.Max(lastUsedCol + 1, lastCol + 1));
                var candidateCol = lastCol + 1;
                if (candidateCol > maxColumns)
                {
                    return "";
                }

                // Each candidate column is read for the source's rows only, and its Range is
                // released straight away.
                while (candidateCol <= searchStart)
                {
                    emptyCandidate = GetRange(worksheet, firstRow, candidateCol, lastRow, candidateCol);
                    bool isEmpty = IsRangeEmpty(emptyCandidate);
                    ReleaseComObjectSafely(emptyCandidate);
                    emptyCandidate = null;

                    if (isEmpty)
                    {
                        break;
                    }

                    candidateCol++;
                }

                if (candidateCol <= maxColumns)
                {
                    // The full width of the target must also fit, so a candidate near the last
                    // column can still give "".
                    int targetLastColValue = candidateCol + colCount - 1;
                    if (targetLastColValue > maxColumns)
                    {
                        return "";
                    }

                    targetRange = GetRange(worksheet, firstRow, candidateCol, lastRow, targetLastColValue);
                    return targetRange.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing].Replace("$", "");
                }

                return "";
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"计算目标区域失败: {ex.Message}");
                return "";
            }
            finally
            {
                // This release covers a candidate range left open when an exception interrupts the
                // loop, and the target range built for its address.
                if (emptyCandidate != null) ReleaseComObjectSafely(emptyCandidate);
                if (targetRange != null) ReleaseComObjectSafely(targetRange);
            }
        }

        /// <summary>
        /// Builds a range from 1-based row and column numbers through an A1 address string.
        /// </summary>
        private static Excel.Range GetRange(Excel.Worksheet worksheet, int firstRow, int firstCol, int lastRow, int lastCol)
        {
            string address = BuildCellAddress(firstRow, firstCol) + ":" + BuildCellAddress(lastRow, lastCol);
            return worksheet.Range[address];
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26; decrementing before
        /// the modulo makes "Z" follow "Y" with no zero digit. For example, 26 gives "Z" and 28
        /// gives "AB". Zero or a negative number gives "".
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            string label = string.Empty;
            while (column > 0)
            {
                column--;
                label = ((char)('A' + (column % 26))) + label;
                column /= 26;
            }

            return label;
        }

        /// <summary>
        /// 智能扩展区域 - 从单个单元格扩展到完整的数据区域
        /// </summary>
        private static Excel.Range ExpandToDataRegion(Excel.Range singleCell)
        {
            Excel.Worksheet worksheet = null;
            try
            {
                worksheet = singleCell.Worksheet;
                if (worksheet == null)
                {
                    return DuplicateRange(singleCell);
                }

                var row = singleCell.Row;
                var col = singleCell.Column;

                GetUsedBounds(worksheet, out int usedFirstRow, out int usedFirstCol, out int usedLastRow, out int usedLastCol);

                // The row window is clamped to the used range and to MaxExtractionCells rows on
                // either side of the cell. The end is kept at or below the selected row so that
                // the row falls inside the window.
                int columnScanStart = Math.Max(usedFirstRow, row - (int)MaxExtractionCells + 1);
                int columnScanEnd = Math.Max(row, Math.Min(usedLastRow, row + (int)MaxExtractionCells - 1));
                Excel.Range columnScan = null;
                object[,] columnData;
                try
                {
                    columnScan = GetRange(worksheet, columnScanStart, col, columnScanEnd, col);
                    columnData = ReadRangeValues(columnScan, columnScanEnd - columnScanStart + 1, 1);
                }
                finally
                {
                    if (columnScan != null)
                    {
                        ReleaseComObjectSafely(columnScan);
                    }
                }

                // currentRelative indexes the one-based matrix; for example, row 7 with the window
                // starting at row 3 gives index 5.
                int currentRelative = row - columnScanStart + 1;
                if (!HasText(columnData[currentRelative, 1]))
                {
                    // Walks upward to the nearest cell with text and takes it as the new start
                    // row; if none is found, the start row is left unchanged.
                    for (int candidateRow = currentRelative - 1; candidateRow >= 1; candidateRow--)
                    {
                        if (HasText(columnData[candidateRow, 1]))
                        {
                            row = columnScanStart + candidateRow - 1;
                            break;
                        }
                    }
                }

                int endRow = row;
                // The downward scan stops at the first blank cell. When the start cell is still
                // blank, endRow stays equal to row and the block is one row tall.
                for (int candidateRow = row - columnScanStart + 1; candidateRow <= columnData.GetLength(0); candidateRow++)
                {
                    if (!HasText(columnData[candidateRow, 1]))
                    {
                        break;
                    }

                    endRow = columnScanStart + candidateRow - 1;
                }

                int rows = endRow - row + 1;
                // The column budget keeps rows times columns within the cell limit, with at least
                // one column. For example, 5 rows allow up to 40000 columns before clipping to the
                // used range.
                int maxColumnsByCellBudget = Math.Max(1, (int)(MaxExtractionCells / rows));
                int columnExpandEnd = Math.Max(col, Math.Min(usedLastCol, col + maxColumnsByCellBudget - 1));
                Excel.Range rowScan = null;
                object[,] rowData;
                try
                {
                    rowScan = GetRange(worksheet, row, col, endRow, columnExpandEnd);
                    rowData = ReadRangeValues(rowScan, rows, columnExpandEnd - col + 1);
                }
                finally
                {
                    if (rowScan != null)
                    {
                        ReleaseComObjectSafely(rowScan);
                    }
                }

                int endCol = col;
                if (rowData != null)
                {
                    // Column 1 is the anchor column already scanned. Each further column is kept
                    // only if every row of the block has text in it, so one blank cell ends the
                    // expansion.
                    for (int candidateCol = 2; candidateCol <= rowData.GetLength(1); candidateCol++)
                    {
                        bool columnHasData = true;
                        for (int candidateRow = 1; candidateRow <= rowData.GetLength(0); candidateRow++)
                        {
                            if (!HasText(rowData[candidateRow, candidateCol]))
                            {
                                columnHasData = false;
                                break;
                            }
                        }

                        if (!columnHasData)
                        {
                            break;
                        }

                        endCol = col + candidateCol - 1;
                    }
                }

                // For example, if B3:B7 holds text and B8 is blank, and C3:D7 is fully filled
                // while E has a blank, the result is B3:D7.
                var expandedRange = GetRange(worksheet, row, col, endRow, endCol);

                LogHelper.Info($"智能扩展区域: 原始={singleCell.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing]} 扩展后={expandedRange.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing]} (行:{row}-{endRow}, 列:{col}-{endCol})");
                return expandedRange;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"智能扩展区域失败: {ex.Message}");
                return DuplicateRange(singleCell);
            }
        }

        /// <summary>
        /// Builds a fresh Range object for the same address, so the caller can release it without
        /// affecting the original. Returns null when the worksheet or address cannot be read.
        /// </summary>
        private static Excel.Range DuplicateRange(Excel.Range range)
        {
            if (range == null)
            {
                return null;
            }

            try
            {
                return range.Worksheet?.Range[range.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing]];
            }
            catch (Exception ex)
            {
                LogHelper.Info($"字符提取复制区域失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// A value made only of whitespace counts as no text; non-string values are converted with
        /// the current culture first.
        /// </summary>
        private static bool HasText(object value)
        {
            return value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Copies Value2 into a matrix indexed from 1 in both dimensions, sized rowCount+1 by
        /// columnCount+1, with index 0 unused. The shape conversion is left to
        /// ExcelValueMatrix.ToZeroBased.
        /// </summary>
        private static object[,] ReadRangeValues(Excel.Range range, int rowCount, int columnCount)
        {
            object[,] zeroBased = ExcelValueMatrix.ToZeroBased(range.Value2, rowCount, columnCount);
            object[,] oneBased = new object[Math.Max(0, rowCount) + 1, Math.Max(0, columnCount) + 1];
            for (int i = 0; i < zeroBased.GetLength(0); i++)
            {
                for (int j = 0; j < zeroBased.GetLength(1); j++)
                {
                    oneBased[i + 1, j + 1] = zeroBased[i, j];
                }
            }
            return oneBased;
        }

        /// <summary>
        /// Reports the sheet's used-range corners. It defaults to the whole sheet, with first row
        /// and column 1 and last row and column the sheet size, clamped between 1 and int.MaxValue.
        /// The defaults are replaced by the UsedRange corners only when both its counts are
        /// positive. Errors are logged and leave the defaults in place.
        /// </summary>
        private static void GetUsedBounds(Excel.Worksheet worksheet, out int firstRow, out int firstCol, out int lastRow, out int lastCol)
        {
            Excel.Range usedRange = null;

            firstRow = 1;
            firstCol = 1;

            Excel.Range worksheetRows = worksheet.Rows;
            Excel.Range worksheetColumns = worksheet.Columns;
            long worksheetMaximumRows = GetRangeDimensionCount(worksheetRows, "工作表行", 1);
            long worksheetMaximumColumns = GetRangeDimensionCount(worksheetColumns, "工作表列", 1);
            lastRow = worksheetMaximumRows > int.MaxValue ? int.MaxValue : Math.Max(1, (int)worksheetMaximumRows);
            lastCol = worksheetMaximumColumns > int.MaxValue ? int.MaxValue : Math.Max(1, (int)worksheetMaximumColumns);

            try
            {
                usedRange = worksheet.UsedRange;
                if (usedRange != null)
                {
                    Excel.Range usedRows = null;
                    Excel.Range usedColumns = null;
                    usedRows = usedRange.Rows;
                    usedColumns = usedRange.Columns;
                    long usedRowCount = GetRangeDimensionCount(usedRows, "已用区域行", 0);
                    long usedColumnCount = GetRangeDimensionCount(usedColumns, "已用区域列", 0);

                    if (usedRowCount > 0 && usedColumnCount > 0)
                    {
                        firstRow = usedRange.Row;
                        firstCol = usedRange.Column;
                        // The last row and column are computed in long and then clamped to
                        // int.MaxValue, so a very large used range cannot overflow an int.
                        long usedLastRow = (long)firstRow + usedRowCount - 1;
                        long usedLastColumn = (long)firstCol + usedColumnCount - 1;
                        lastRow = usedLastRow > int.MaxValue ? int.MaxValue : (int)usedLastRow;
                        lastCol = usedLastColumn > int.MaxValue ? int.MaxValue : (int)usedLastColumn;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"获取已用区域边界失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Gives the rightmost used column, or the sheet's last column when the used range cannot
        /// be read.
        /// </summary>
        private static int GetUsedLastColumn(Excel.Worksheet worksheet)
        {
            GetUsedBounds(worksheet, out _, out _, out _, out int lastCol);
            return lastCol;
        }

        /// <summary>
        /// A null range counts as empty, and an exception thrown here counts as non-empty, so the
        /// column is skipped as a target.
        /// </summary>
        private static bool IsRangeEmpty(Excel.Range range)
        {
            try
            {
                if (range == null) return true;
                return !RangeHasValueByValue2(range);
            }
            catch (Exception ex)
            {
                LogHelper.Info($"字符提取判断区域是否为空失败，按非空处理: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// True if any cell of Value2 converts to a non-empty invariant string. Unlike HasText,
        /// whitespace counts as a value here. Arrays are walked from their own lower bounds,
        /// because Excel returns 1-based arrays. Read errors are logged and give false.
        /// </summary>
        private static bool RangeHasValueByValue2(Excel.Range range)
        {
            if (range == null) return false;

            try
            {
                object value2 = range.Value2;

                if (value2 is object[,] arr)
                {
                    int rowLower = arr.GetLowerBound(0);
                    int rowUpper = arr.GetUpperBound(0);
                    int colLower = arr.GetLowerBound(1);
                    int colUpper = arr.GetUpperBound(1);

                    for (int i = rowLower; i <= rowUpper; i++)
                    {
                        for (int j = colLower; j <= colUpper; j++)
                        {
                            object cell = arr[i, j];
                            if (cell != null && !string.IsNullOrEmpty(Convert.ToString(cell, CultureInfo.InvariantCulture)))
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }

                return value2 != null && !string.IsNullOrEmpty(Convert.ToString(value2, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                LogHelper.Info($"字符提取 Value2 判断区域是否为空失败: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// When the caller is already on the dispatcher thread, the action runs inline and its
        /// result is wrapped in a completed task, so an exception is thrown directly to the caller.
        /// Otherwise the action is queued through InvokeAsync.
        /// </summary>
        private static Task<JToken> RunOnExcelStaAsync(Func<JToken> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var dispatcher = ExcelStaDispatcher.Instance;
            if (dispatcher.IsOnDispatcherThread)
            {
                return Task.FromResult(action());
            }

            return dispatcher.InvokeAsync(action);
        }

        /// <summary>
        /// Decrements the runtime-callable wrapper count only for real COM objects; errors from the
        /// release are ignored so that cleanup never throws.
        /// </summary>
        private static void ReleaseComObjectSafely(object comObject)
        {
            if (comObject == null) return;

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
