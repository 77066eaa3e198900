/*
 * Hosts a web-page task pane for desensitizing the active Word document and answers the four
 * actions the page sends. A preview refreshes the shared candidate dictionaries held by
 * DesensitizationHandler and reads them back. An execute call replaces those candidates in the
 * same document and then clears the dictionaries, so each execute needs a fresh preview. Every
 * document access is pushed onto the STA thread through WordStaHandler. Each handler replies with
 * a JSON object carrying Success plus a Message or item lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.Word.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Components
{
    public class DesensitizationTaskPaneHelper
    {
        /// <summary>
        /// Builds the pane from an HTML file in the WordHtml folder under the application base
        /// directory and returns it for the caller to host. The handler registered below is the
        /// only path from the page into Word.
        /// </summary>
        public static UserControl ShowDesensitizationTaskPane()
        {
            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "DesensitizationHandler.html");
            var webViewControl = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri)
            {
                Text = "脱敏处理"
            };

            // Dispatches on the action string from the page and ignores the id argument. An
            // unknown action throws, so the page gets an error rather than an empty reply.
            webViewControl.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "PreviewDesensitization":
                        return await HandlePreviewDesensitization(payload);

                    case "ExecuteDesensitization":
                        return await HandleExecuteDesensitization(payload);

                    case "LocateDesensitization":
                        return await HandleLocateDesensitization(payload);

                    case "RemoveHeadersAndFooters":
                        return await HandleRemoveHeadersAndFooters(payload);

                    default:
                        throw new Exception($"未知操作: {action}");
                }
            });

            webViewControl.AddOnReadyActionAsync(async web => { });

            return webViewControl;
        }

        /// <summary>
        /// 预览脱敏
        /// </summary>
        private static async Task<JToken> HandlePreviewDesensitization(JToken payload)
        {
            // Word COM objects are touched only on the STA thread, so the synchronous core runs
            // there and its result is awaited.
            return await WordStaHandler.Instance.InvokeOnSTAAsync(() => PreviewDesensitizationCore(payload));
        }

        /// <summary>
        /// Checks the application, the document and protection in that order. Each failure shows a
        /// message box and returns Success false; otherwise it rebuilds the preview from the
        /// current document.
        /// </summary>
        private static JToken PreviewDesensitizationCore(JToken payload)
        {
            var wordApp = WordHandler.Instance?.wordApp;
            if (wordApp == null)
            {
                InfoBox.ShowError("未检测到Word应用程序。");
                return JToken.FromObject(new { Success = false, Message = "未检测到Word应用程序。" });
            }

            var doc = wordApp.ActiveDocument;
            if (doc == null)
            {
                InfoBox.ShowError("未检测到Word文档。");
                return JToken.FromObject(new { Success = false, Message = "未检测到Word文档。" });
            }

            if (doc.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowWarning("文档受保护，无法执行脱敏替换。");
                return JToken.FromObject(new { Success = false, Message = "文档受保护，无法执行脱敏替换。" });
            }

            // The refresh must run before GetPreviewDict, or the lists would describe an earlier
            // scan or another document.
            DesensitizationHandler.RefreshPreviewDict(doc);

            var (basicDict, reviewDict) = DesensitizationHandler.GetPreviewDict();

            var basicItems = new List<object>();
            foreach (var kvp in basicDict)
            {
                // Each dictionary key becomes one item. The XX_CITY marker in the fourth tuple
                // element is sent as plain XX, the same mapping the execute step applies before
                // replacing.
                var desenValue = kvp.Value.Item4 == "XX_CITY" ? "XX" : kvp.Value.Item4;
                basicItems.Add(new
                {
                    FindText = kvp.Key,
                    Start = kvp.Value.Item1,
                    End = kvp.Value.Item2,
                    Type = kvp.Value.Item3,
                    DesensitizedValue = desenValue
                });
            }

            var reviewItems = new List<object>();
            // Review items are sent without the XX_CITY mapping, although the execute step still
            // applies it when replacing.
            foreach (var kvp in reviewDict)
            {
                reviewItems.Add(new
                {
                    FindText = kvp.Key,
                    Start = kvp.Value.Item1,
                    End = kvp.Value.Item2,
                    Type = kvp.Value.Item3,
                    DesensitizedValue = kvp.Value.Item4
                });
            }

            return JToken.FromObject(new
            {
                Success = true,
                BasicItems = basicItems,
                ReviewItems = reviewItems
            });
        }

        /// <summary>
        /// 执行脱敏替换
        /// </summary>
        private static async Task<JToken> HandleExecuteDesensitization(JToken payload)
        {
            return await WordStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteDesensitizationCore(payload));
        }

        private static JToken ExecuteDesensitizationCore(JToken payload)
        {
            var wordApp = WordHandler.Instance?.wordApp;
            if (wordApp == null)
            {
                InfoBox.ShowError("未检测到Word应用程序。");
                return JToken.FromObject(new { Success = false, Message = "未检测到Word应用程序。" });
            }

            var doc = wordApp.ActiveDocument;
            if (doc == null)
            {
                InfoBox.ShowError("未检测到Word文档。");
                return JToken.FromObject(new { Success = false, Message = "未检测到Word文档。" });
            }

            if (doc.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowWarning("文档受保护，无法执行脱敏替换。");
                return JToken.FromObject(new { Success = false, Message = "文档受保护，无法执行脱敏替换。" });
            }

            // Candidate offsets are character positions in the previewed document, so running them
            // against another document would overwrite unrelated text.
            if (!DesensitizationHandler.IsPreviewForDocument(doc))
            {
                InfoBox.ShowWarning("当前文档不是生成该脱敏预览的源文档，请重新预览后再执行。");
                return JToken.FromObject(new
                {
                    Success = false,
                    Message = "当前文档不是生成该脱敏预览的源文档，请重新预览后再执行。"
                });
            }

            var (basicDict, reviewDict) = DesensitizationHandler.GetPreviewDict();

            // Basic and review candidates go into one list, so any overlap between the two sets is
            // resolved together.
            var allItems = new List<Tuple<int, int, string, string>>();

            foreach (var item in basicDict.Values)
            {
                allItems.Add(item);
            }

            foreach (var item in reviewDict.Values)
            {
                allItems.Add(item);
            }

            // Removes overlaps greedily: candidates are taken longest first, with ties going to
            // the later start, and one is kept only if it shares no character with a candidate
            // already kept. For example, [10,20), [15,18) and [25,30) keep [10,20) and [25,30),
            // while [15,18) is dropped because 15 < 20 and 18 > 10. Ranges that only touch, such
            // as [10,20) and [20,25), both survive.
            allItems = allItems
                .OrderByDescending(item => item.Item2 - item.Item1)
                .ThenByDescending(item => item.Item1)
                .Aggregate(new List<Tuple<int, int, string, string>>(), (accepted, item) =>
                {
                    if (!accepted.Any(existing => item.Item1 < existing.Item2 && item.Item2 > existing.Item1))
                    {
                        accepted.Add(item);
                    }

                    return accepted;
                });

            // Replacing from the end of the document backwards keeps the offsets of earlier
            // candidates valid. A replacement of a different length only shifts text that comes
            // after it.
            allItems.Sort((a, b) => b.Item1.CompareTo(a.Item1));

            // This warning also appears on a second execute without a new preview, because the
            // dictionaries are cleared at the end of every run.
            if (allItems.Count == 0)
            {
                InfoBox.ShowWarning("没有可执行的脱敏候选项，请先扫描并确认。");
                return JToken.FromObject(new { Success = false, Message = "没有可执行的脱敏候选项，请先扫描并确认。" });
            }

            var successCount = 0;
            var failCount = 0;

            // Each of the three Word settings below is wrapped on its own, so a failure in one
            // never stops the replacements. The finally block undoes only what was actually
            // started.
            var undoRecord = wordApp.UndoRecord;
            var undoStarted = false;
            var restoreScreenUpdating = true;

            try
            {
                try
                {
                    restoreScreenUpdating = wordApp.ScreenUpdating;
                }
                catch
                {
                    // 某些环境下读取状态可能受限，忽略即可。
                }

                try
                {
                    // Groups all replacements under one custom undo entry, so a single Undo in
                    // Word reverts the whole run.
                    undoRecord.StartCustomRecord("文档脱敏");
                    undoStarted = true;
                }
                catch
                {
                    // 自定义撤销记录失败时继续执行脱敏，避免影响主流程。
                }

                try
                {
                    wordApp.ScreenUpdating = false;
                }
                catch
                {
                    // 批量替换期间关闭屏幕刷新，降低接口调用带来的卡顿；不支持时不影响功能。
                }

                // Candidates are independent: a replacement that returns false or throws adds to
                // failCount and the loop moves on.
                foreach (var item in allItems)
                {
                    try
                    {
                        Microsoft.Office.Interop.Word.Range range = null;
                        try
                        {
                            range = doc.Range(item.Item1, item.Item2);
                            var desenValue = item.Item4 == "XX_CITY" ? "XX" : item.Item4;

                            if (TryReplaceDesensitizedText(range, item.Item3, desenValue))
                            {
                                successCount++;
                            }
                            else
                            {
                                failCount++;
                            }
                        }
                        finally
                        {
                            if (range != null)
                            {
                                // Each range COM wrapper is released per item, so a long candidate
                                // list does not hold many references until garbage collection.
                                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(range); } catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        failCount++;
                        LogHelper.Warn($"脱敏替换失败：{ex.Message}");
                    }
                }
            }
            finally
            {
                try
                {
                    // Restores the value read before the run, which stays true if that read
                    // failed.
                    wordApp.ScreenUpdating = restoreScreenUpdating;
                }
                catch
                {
                    // 恢复失败时不影响已经执行的替换结果。
                }

                if (undoStarted)
                {
                    try { undoRecord.EndCustomRecord(); } catch { }
                }
            }

            // Both dictionaries are emptied whatever the counts, so even a run with no successes
            // needs a new preview.
            DesensitizationHandler.ClearBasicDict();
            DesensitizationHandler.ClearReviewDict();

            var message = failCount > 0
                ? $"已完成 {successCount} 处脱敏替换，另有 {failCount} 处未替换。"
                : $"已完成 {successCount} 处脱敏替换。";

            // A single success counts as a successful run, and the message still reports how many
            // were left unreplaced.
            if (successCount > 0)
            {
                InfoBox.ShowInfo(message);
            }
            else
            {
                InfoBox.ShowError(message);
            }

            return JToken.FromObject(new
            {
                Success = successCount > 0,
                Message = message
            });
        }


        /// <summary>
        /// Skips a candidate unless its range is non-empty, still holds exactly expectedText and
        /// contains no field or hyperlink; only then does WordHelper replace it. The comparison is
        /// ordinal, so any change in case or character width counts as changed content.
        /// </summary>
        private static bool TryReplaceDesensitizedText(Microsoft.Office.Interop.Word.Range range, string expectedText, string replacement)
        {
            if (range == null || range.Start >= range.End)
            {
                return false;
            }

            if (!string.Equals(range.Text, expectedText, StringComparison.Ordinal))
            {
                LogHelper.Warn("脱敏预览已过期，跳过内容已变化的匹配。");
                return false;
            }

            if (Miravik.Word.Common.WordHelper.RangeContainsFieldsOrHyperlinks(range))
            {
                LogHelper.Warn("跳过包含字段或超链接的脱敏匹配。");
                return false;
            }

            return Miravik.Word.Common.WordHelper.TryReplaceRangeText(range, replacement);
        }

        /// <summary>
        /// 定位脱敏内容
        /// </summary>
        private static async Task<JToken> HandleLocateDesensitization(JToken payload)
        {
            // A missing start or end becomes -1. Together with end <= start, this rejects empty or
            // reversed ranges before any switch to the STA thread.
            var start = payload["start"] != null ? payload["start"].ToObject<int>() : -1;
            var end = payload["end"] != null ? payload["end"].ToObject<int>() : -1;
            if (start < 0 || end <= start)
            {
                return JToken.FromObject(new { Success = false, Message = "参数错误" });
            }
            try
            {
                return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var doc = WordStaHandler.Instance.GetApplication()?.ActiveDocument;
                    if (doc == null)
                    {
                        return JToken.FromObject(new { Success = false, Message = "未检测到Word文档。" });
                    }
                    Microsoft.Office.Interop.Word.Range range = null;
                    try
                    {
                        range = doc.Range(start, end);
                        // Selecting the range moves Word's selection onto the candidate so the
                        // user can see it; the document text is not changed.
                        range.Select();
                        return JToken.FromObject(new { Success = true });
                    }
                    finally
                    {
                        if (range != null)
                        {
                            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(range); } catch { }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures during the STA call are returned to the page as the exception message,
                // without a message box, unlike header removal.
                return JToken.FromObject(new { Success = false, Message = ex.Message });
            }
        }

        /// <summary>
        /// 一键删除页眉页脚内容
        /// </summary>
        private static async Task<JToken> HandleRemoveHeadersAndFooters(JToken payload)
        {
            try
            {
                return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    // Runs the same document and protection checks as the other handlers; the
                    // clearing itself is done by DesensitizationHandler.
                    var doc = WordStaHandler.Instance.GetApplication()?.ActiveDocument;
                    if (doc == null)
                    {
                        InfoBox.ShowError("未检测到Word文档。");
                        return JToken.FromObject(new { Success = false, Message = "未检测到Word文档。" });
                    }
                    if (doc.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                    {
                        InfoBox.ShowWarning("文档受保护，无法清除页眉页脚。");
                        return JToken.FromObject(new { Success = false, Message = "文档受保护，无法清除页眉页脚。" });
                    }
                    DesensitizationHandler.RemoveHeadersAndFooters(doc);
                    InfoBox.ShowInfo("页眉页脚内容已清除");
                    return JToken.FromObject(new { Success = true, Message = "页眉页脚内容已清除" });
                });
            }
            catch (Exception ex)
            {
                // Errors from the STA call are both shown to the user and returned to the page.
                InfoBox.ShowError($"删除页眉页脚失败: {ex.Message}");
                return JToken.FromObject(new { Success = false, Message = $"删除页眉页脚失败: {ex.Message}" });
            }
        }
    }
}
