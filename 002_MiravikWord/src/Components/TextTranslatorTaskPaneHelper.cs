/*
 * Builds a WebView-hosted translation task pane and answers its messages: each action from the
 * page is dispatched by name to a handler that reads text from the active Word document,
 * translates it, and later copies it or writes it back. Word reads and edits go through
 * WordStaHandler.Instance.InvokeOnSTAAsync, while the translation call itself is awaited on the
 * calling thread. Static fields carry the last selection result and the last full-document result
 * between calls, each with the identity of the document it came from. A translate action must
 * therefore succeed before an insert or copy can, and a successful insert clears the cache it used
 * (the full-document inserts clear both).
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Task = System.Threading.Tasks.Task;

namespace Miravik.Word.Components;

/// <summary>
/// Every field and method is static, so all panes created by ShowTextTranslatorTaskPane share one
/// set of cached results.
/// </summary>
public class TextTranslatorTaskPaneHelper
{
    // 保存最近一次整文翻译生成的上下文 - 改为保存段落正文等引用而非精确范围
    private static List<int> _paragraphIndexes = [];
    /// <summary>
    /// Source text of each extracted paragraph, in the same order as _paragraphIndexes;
    /// per-paragraph insertion compares it ordinally with the paragraph's trimmed current text and
    /// skips that paragraph if they differ.
    /// </summary>
    private static List<string> _sourceParagraphTexts = [];
    /// <summary>
    /// Translation split on "\n" with empty lines dropped; per-paragraph insertion requires its
    /// count to equal the counts of the index and source lists, otherwise it inserts nothing.
    /// </summary>
    private static List<string> _translatedParagraphs = [];
    /// <summary>
    /// FullName (or Name) of the document the full text came from; both full-document inserts
    /// refuse to run while it is empty or does not match the active document.
    /// </summary>
    private static string _fullDocumentSourceIdentity = string.Empty;

    // 保存最近一次选区翻译生成的上下文
    private static List<string> _selectionTranslatedParagraphs = [];
    /// <summary>
    /// Identity of the document the last selection translation came from; selection insert is
    /// refused unless the active document's identity matches it, ignoring case.
    /// </summary>
    private static string _selectionSourceIdentity = string.Empty;

    /// <summary>
    /// 显示文本翻译任务面板
    /// </summary>
    /// <returns></returns>
    public static UserControl ShowTextTranslatorTaskPane(bool autoTranslateSelection = false, string defaultTargetLanguage = "en")
    {
        // The page is loaded from a WordHtml folder under the application base directory and
        // handed to the control as a file URI.
        var html = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "TextTranslator.html");
        var control = new WebViewUserControl(new Uri(html).AbsoluteUri)
        {
            Text = "文本翻译"
        };

        // Each message from the page carries an action name and a payload; the matching handler's
        // JToken goes back to the page, and an unknown action throws instead of returning a
        // result.
        control.RegisterHandler(async (action, payload, id) =>
        {
            switch (action)
            {
                case "GetDefaultSettings":
                    return await HandleGetDefaultSettings(autoTranslateSelection, defaultTargetLanguage);

                case "TranslateSelection":
                    return await HandleTranslateSelection(payload);

                case "TranslateFullDocument":
                    return await HandleTranslateFullDocument(payload);

                case "InsertTranslationResult":
                    return await HandleInsertTranslationResult(payload);

                case "CopyTranslationContent":
                    return await HandleCopyTranslationContent(payload);

                default:
                    throw new Exception("未知操作: " + action);
            }
        });

        control.AddOnReadyActionAsync(async web =>
        {
            // 这里可以执行控件加载完成后的初始化操作
            await Task.CompletedTask;
        });

        return control;
    }

    /// <summary>
    /// 获取默认设置
    /// </summary>
    private static Task<JToken> HandleGetDefaultSettings(bool autoTranslateSelection, string defaultTargetLanguage)
    {
        // Echoes the two values captured when the pane was created, so the page receives the
        // options it was opened with.
        return Task.FromResult(JToken.FromObject(new
        {
            success = true,
            defaultTargetLanguage = defaultTargetLanguage,
            autoTranslateSelection = autoTranslateSelection
        }));
    }

    /// <summary>
    /// 处理选中文本翻译
    /// </summary>
    private static async Task<JToken> HandleTranslateSelection(JToken payload)
    {
        try
        {
            string sourceLanguage = payload.Value<string>("sourceLanguage");
            string targetLanguage = payload.Value<string>("targetLanguage");

            // A missing language is reported both as a warning box and in the returned message;
            // every failure path in this method follows the same show-then-return pattern.
            if (string.IsNullOrEmpty(sourceLanguage) || string.IsNullOrEmpty(targetLanguage))
            {
                InfoBox.ShowWarning("请选择原始语言和目标语言");
                return JToken.FromObject(new { success = false, message = "请选择原始语言和目标语言" });
            }

            // The Word reads return a small JToken: tableSelection flags whole-table or multi-cell
            // selections, text holds the trimmed selection, and identity is set only for a usable
            // text selection.
            var selectionInfo = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                var selection = app?.Selection;

                if (!WordOperators.HasRealSelection(selection))
                {
                    return JToken.FromObject(new
                    {
                        tableSelection = false,
                        text = string.Empty
                    });
                }

                if (WordHelper.HasCompleteTableCellSelection(selection))
                {
                    return JToken.FromObject(new
                    {
                        tableSelection = true,
                        text = string.Empty
                    });
                }

                Range range = null;
                try
                {
                    // A duplicate of the selection range is read and then released in finally; a
                    // release failure is swallowed so it cannot replace the result.
                    range = selection.Range.Duplicate;
                    return JToken.FromObject(new
                    {
                        tableSelection = false,
                        text = range.Text?.Trim() ?? string.Empty,
                        identity = GetDocumentIdentity(app.ActiveDocument)
                    });
                }
                finally
                {
                    if (range != null)
                    {
                        try { Marshal.ReleaseComObject(range!); } catch { }
                    }
                }
            });

            // Table selections are refused before any translation request is made.
            if (selectionInfo.Value<bool>("tableSelection"))
            {
                InfoBox.ShowWarning("文本翻译暂不支持整表或多单元格选区，请选择普通文本范围。");
                return JToken.FromObject(new
                {
                    success = false,
                    message = "文本翻译暂不支持整表或多单元格选区，请选择普通文本范围。"
                });
            }

            // Both the no-selection case and a selection that trims to nothing arrive here as
            // empty text and get the same warning.
            var original = selectionInfo["text"].ToString();
            if (string.IsNullOrEmpty(original))
            {
                InfoBox.ShowWarning("请先选中要翻译的文本");
                return JToken.FromObject(new { success = false, message = "请先选中要翻译的文本" });
            }

            string translated = await TextTranslator.TranslateSelectedText(sourceLanguage, targetLanguage, original);

            // 保存最近一次选区翻译的结果，供后续"插入到光标处"使用
            var lines = translated.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Example: "Hola\n\nAdiós" splits into two entries, the blank line being dropped; the
            // cache keeps these entries, while the page also receives the unsplit text.
            _selectionTranslatedParagraphs = [.. lines];
            // A missing identity becomes empty, which later makes IsSameSelectionSourceDocument
            // return false and blocks insertion.
            _selectionSourceIdentity = selectionInfo["identity"]?.Value<string>() ?? string.Empty;

            InfoBox.ShowInfo("翻译完成");

            return JToken.FromObject(new
            {
                success = true,
                translated = translated,
                translatedList = lines,
                message = "翻译完成"
            });
        }
        catch (Exception ex)
        {
            // An exception thrown before the cache assignments leaves the previous selection
            // result in place.
            InfoBox.ShowError("翻译失败：" + ex.Message);
            return JToken.FromObject(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// 处理全文翻译（同样使用 STA 线程提取文本）
    /// </summary>
    private static async Task<JToken> HandleTranslateFullDocument(JToken payload)
    {
        try
        {
            string sourceLanguage = payload.Value<string>("sourceLanguage");
            string targetLanguage = payload.Value<string>("targetLanguage");

            if (string.IsNullOrEmpty(sourceLanguage) || string.IsNullOrEmpty(targetLanguage))
            {
                InfoBox.ShowWarning("请选择原始语言和目标语言");
                return JToken.FromObject(new { success = false, message = "请选择原始语言和目标语言" });
            }

            // ① 在 STA 中提取全文文本（不拔 COM）
            var source = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                // ExtractFullDocumentText returns a three-part tuple: the text sent for
                // translation, the paragraph indexes and the paragraph source texts; the identity
                // is read from the same document in the same call.
                var activeDoc = WordStaHandler.Instance.GetApplication()?.ActiveDocument;
                return (content: TextTranslator.ExtractFullDocumentText(activeDoc),
                        identity: GetDocumentIdentity(activeDoc));
            });

            // ③ 在 **当前线程(UI 线程)** 做翻译 —— 内部用 await，不阻塞 UI
            string translated = await TextTranslator.TranslateSelectedText(
                                  sourceLanguage, targetLanguage, source.content.Item1);

            // ④ 保存上下文
            var (texts, indexes, original) = source.content;
            // Lines are split the same way as for a selection; per-paragraph insertion later needs
            // this count to match the extracted paragraphs, for example three indexes with three
            // non-empty translated lines.
            var lines = translated.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

            // 保存段落索引和原文与翻译内容
            _paragraphIndexes = indexes;
            // All four fields are replaced together only after translation succeeds, so a failed
            // translation keeps the previous full-document context intact.
            _sourceParagraphTexts = original;
            _translatedParagraphs = [.. lines];
            _fullDocumentSourceIdentity = source.identity;

            InfoBox.ShowInfo("全文翻译完成");

            return JToken.FromObject(new
            {
                success = true,
                translated,
                translatedList = lines,
                message = "全文翻译完成"
            });
        }
        catch (Exception ex)
        {
            InfoBox.ShowError("翻译失败：" + ex.Message);
            return JToken.FromObject(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// 复制翻译内容到剪贴板
    /// </summary>
    private static async Task<JToken> HandleCopyTranslationContent(JToken payload)
    {
        try
        {
            var type = payload.Value<string>("type");
            var contentToCopy = new List<string>();

            // "selection" and "fullText" each pick one cached list, which must be non-empty; any
            // other type is rejected without touching the clipboard.
            switch (type)
            {
                case "selection":
                    if (_selectionTranslatedParagraphs.Count == 0)
                    {
                        InfoBox.ShowWarning("没有可复制的翻译内容");
                        return JToken.FromObject(new { success = false, message = "没有可复制的翻译内容" });
                    }
                    // Copying leaves the cache intact, so the same result can still be inserted
                    // afterwards.
                    contentToCopy = _selectionTranslatedParagraphs;
                    break;

                case "fullText":
                    if (_translatedParagraphs.Count == 0)
                    {
                        InfoBox.ShowWarning("没有可复制的翻译内容");
                        return JToken.FromObject(new { success = false, message = "没有可复制的翻译内容" });
                    }
                    contentToCopy = _translatedParagraphs;
                    break;

                default:
                    InfoBox.ShowError("未知的复制类型");
                    return JToken.FromObject(new { success = false, message = "未知的复制类型" });
            }

            // 拼接为文本
            var clipboardText = string.Join("\n", contentToCopy);

            // 复制到剪贴板
            Clipboard.SetText(clipboardText);

            // At this point the clipboard holds the cached entries joined by "\n", for example
            // entries A and B become "A\nB".
            InfoBox.ShowInfo("翻译内容已复制到剪贴板");

            return JToken.FromObject(new
            {
                success = true,
                message = "翻译内容已复制到剪贴板"
            });
        }
        catch (Exception ex)
        {
            // Clipboard errors land here and are both shown and returned.
            InfoBox.ShowError("复制失败: " + ex.Message);
            return JToken.FromObject(new { success = false, message = "复制失败: " + ex.Message });
        }
    }

    /// <summary>
    /// 处理插入翻译结果操作（也放到 STA 线程执行 Word 操作）
    /// </summary>
    private static async Task<JToken> HandleInsertTranslationResult(JToken payload)
    {
        try
        {
            var type = payload.Value<string>("type");
            var textToInsert = payload.Value<string>("text");

            // All document checks and edits run in InsertTranslationResultCore through
            // InvokeOnSTAAsync; this wrapper only turns the success and message fields into an
            // info or error box and returns the same JToken to the page.
            var result = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return InsertTranslationResultCore(type, textToInsert);
            });

            // A missing or non-true success field counts as failure, and a missing message falls
            // back to a default text.
            var success = result?["success"]?.Value<bool>() == true;
            var message = result?["message"]?.ToString();

            if (success)
            {
                InfoBox.ShowInfo(message ?? "翻译结果已插入");
            }
            else
            {
                InfoBox.ShowError(message ?? "插入失败");
            }

            return result;
        }
        catch (Exception ex)
        {
            InfoBox.ShowError("插入失败：" + ex.Message);
            return JToken.FromObject(new { success = false, message = ex.Message });
        }
    }

    /// <summary>
    /// 插入翻译结果的核心实现（在 STA 线程安全）
    /// </summary>
    private static JToken InsertTranslationResultCore(string type, string textToInsert)
    {
        // Checks shared by every insert type: an active document must exist and must have no
        // protection, before the type is even inspected.
        var app = WordStaHandler.Instance.GetApplication();
        var doc = app?.ActiveDocument;

        if (doc == null)
            return JToken.FromObject(new { success = false, message = "未检测到Word文档。" });

        if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            return JToken.FromObject(new { success = false, message = "文档受保护，无法插入翻译结果。" });

        switch (type)
        {
            case "selection":
                // Selection insertion writes the text sent by the page, not the cached lines; the
                // cache only serves, through its identity, to confirm that the active document is
                // the one the translation came from.
                if (string.IsNullOrEmpty(textToInsert))
                    return JToken.FromObject(new { success = false, message = "没有可插入的文本" });

                if (!IsSameSelectionSourceDocument(doc))
                    return JToken.FromObject(new { success = false, message = "当前文档不是生成该选区翻译结果的源文档，请切回原文档后再插入。" });

                var selection = app!.Selection;
                if (selection == null)
                    return JToken.FromObject(new { success = false, message = "无法获取光标位置" });

                // These flags let the finally block undo exactly what was changed: screen updating
                // goes back to its prior value, and the custom undo record is closed only if it
                // was opened.
                bool undoRecordStarted = false;
                bool originalScreenUpdating = true;
                try
                {
                    try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                    try
                    {
                        // Grouping the edit in one custom undo record lets it be undone as one
                        // step; if starting the record fails, insertion still proceeds without it.
                        app.UndoRecord.StartCustomRecord("插入翻译结果");
                        undoRecordStarted = true;
                    }
                    catch { }
                    try { app.ScreenUpdating = false; } catch { }

                    // The cells returned here are released in the finally block below, even when
                    // an early return refuses the selection.
                    var selectedCells = WordHelper.GetCompleteSelectedTableCells(selection);
                    try
                    {
                        if (selectedCells.Count > 0)
                            return JToken.FromObject(new { success = false, message = "选区翻译结果不能写入整表或多单元格选区，请选择普通文本范围。" });

                        var selectionRange = selection.Range == null ? null : selection.Range.Duplicate;
                        try
                        {
                            // A null range and a range with fields or hyperlinks are both refused
                            // before any text is written.
                            if (selectionRange == null || WordHelper.RangeContainsFieldsOrHyperlinks(selectionRange))
                                return JToken.FromObject(new { success = false, message = "选区包含字段或超链接，无法安全插入翻译结果。" });

                            // The replacement is delegated to TryReplaceRangeText; a false result
                            // is reported as failure and leaves the selection cache in place.
                            if (!WordHelper.TryReplaceRangeText(selectionRange, textToInsert))
                                return JToken.FromObject(new { success = false, message = "无法在当前选区安全插入翻译结果。" });
                        }
                        finally
                        {
                            if (selectionRange != null)
                            {
                                try { Marshal.ReleaseComObject(selectionRange); } catch { }
                            }
                        }
                    }
                    finally
                    {
                        WordHelper.ReleaseOwnedTableCells(selectedCells);
                    }
                }
                finally
                {
                    try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { app.UndoRecord.EndCustomRecord(); } catch { }
                    }
                }

                // Only a completed selection insert clears the selection cache, so a second insert
                // needs a new translation; the full-document cache is left untouched.
                _selectionTranslatedParagraphs.Clear();
                _selectionSourceIdentity = string.Empty;

                return JToken.FromObject(new { success = true, message = "翻译结果已插入到光标处" });

            case "insertToEachParagraph":
                return InsertToEachParagraph(doc);

            case "insertToDocumentEnd":
                return InsertToDocumentEnd(doc);

            default:
                return JToken.FromObject(new { success = false, message = "未知的插入类型" });
        }
    }

    /// <summary>
    /// 插入翻译结果到每段之后的核心实现（在 STA 线程安全）。
    /// 插入前会校验：
    ///   1. 当前 Document 实例与最初翻译时捕获的源文档一致；
    ///   2. 段落仍然存在、仍然 InTable=False（纯正文段落）；
    ///   3. 段落文本与当初抽取时一致（未被并发修改）。
    /// 若任一校验失败，会跳过该段而非写入，避免把译文插入到表格/批注/页眉页脚里。
    /// </summary>
    private static JToken InsertToEachParagraph(Document doc)
    {
        try
        {
            // Checks run in order: source identity, non-empty results, then equal counts of
            // indexes, source texts and translations, since the loop below reads all three lists
            // at the same position.
            if (!IsSameFullDocument(doc))
                return JToken.FromObject(new { success = false, message = "当前文档不是生成该翻译结果的源文档，请重新翻译后再插入。" });

            if (_paragraphIndexes.Count == 0 || _translatedParagraphs.Count == 0)
                return JToken.FromObject(new { success = false, message = "没有可插入的翻译结果" });

            if (_paragraphIndexes.Count != _translatedParagraphs.Count ||
                _sourceParagraphTexts.Count != _translatedParagraphs.Count)
            {
                return JToken.FromObject(new { success = false, message = "段落原文、索引与翻译结果不匹配" });
            }

            var app = doc.Application;
            bool undoRecordStarted = false;
            bool originalScreenUpdating = true;
            int inserted = 0;
            try
            {
                try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                try
                {
                    // Same undo and screen-updating bracket as for selection insertion, restored
                    // in the outer finally.
                    app.UndoRecord.StartCustomRecord("逐段插入翻译结果");
                    undoRecordStarted = true;
                }
                catch { }

                try { app.ScreenUpdating = false; } catch { }

                // 倒序插入，避免前面插入文本影响后续段落索引定位
                for (int i2 = _paragraphIndexes.Count - 1; i2 >= 0; i2--)
                {
                    // Walking backwards keeps earlier indexes valid: with indexes 2 and 5, text
                    // added after paragraph 5 cannot shift paragraph 2, whereas inserting after 2
                    // first would push the old paragraph 5 further down.
                    int idx = _paragraphIndexes[i2];
                    string expectedText = _sourceParagraphTexts[i2];
                    string toInsert = _translatedParagraphs[i2];

                    if (string.IsNullOrWhiteSpace(toInsert)) continue;
                    // Word paragraph indexes are 1-based, so an index outside 1..Paragraphs.Count,
                    // for example after paragraphs were deleted, is skipped instead of throwing.
                    if (idx < 1 || idx > doc.Paragraphs.Count) continue;

                    Paragraph? p = null;
                    Range? paraRange = null;
                    try
                    {
                        p = doc.Paragraphs[idx];
                        paraRange = p?.Range;

                        if (paraRange == null)
                            continue;

                        // 2. 段落必须仍在结构内且不在表格/批注/页眉页脚/域中
                        if (WordHelper.IsRangeInTable(paraRange) || WordHelper.RangeContainsFieldsOrHyperlinks(paraRange))
                            continue;

                        // 3. 段落内容与当时抽取的源文本一致，避免用户在任务面板挂起期间修改了文档
                        var currentText = (paraRange.Text ?? string.Empty).Trim();
                        // Trim removes the paragraph mark that Word keeps at the end of a
                        // paragraph range's Text, so only the visible text is compared, ordinally
                        // and case-sensitively.
                        if (!string.Equals(currentText, expectedText ?? string.Empty, System.StringComparison.Ordinal))
                        {
                            Miravik.Common.LogHelper.Warn($"全文翻译写回时发现段落内容已变更，已跳过索引 {idx}。 ");
                            continue;
                        }

                        Range? insertRange = null;
                        try
                        {
                            // The range is collapsed to the paragraph's End, and a paragraph mark
                            // followed by the translation is inserted there; inserted counts only
                            // writes that reached this point.
                            object rangeStart = paraRange.End;
                            object rangeEnd = paraRange.End;
                            insertRange = doc.Range(ref rangeStart, ref rangeEnd);
                            insertRange.InsertAfter("\r" + toInsert);
                            inserted++;
                        }
                        finally
                        {
                            if (insertRange != null)
                            {
                                try { Marshal.ReleaseComObject(insertRange); } catch { }
                            }
                        }
                    }
                    finally
                    {
                        // Every Paragraph and Range obtained in an iteration is released, whether
                        // that paragraph was written or skipped.
                        if (paraRange != null)
                        {
                            try { Marshal.ReleaseComObject(paraRange); } catch { }
                        }
                        if (p != null)
                        {
                            try { Marshal.ReleaseComObject(p); } catch { }
                        }
                    }
                }
            }
            finally
            {
                try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                if (undoRecordStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
            }

            // If every paragraph was skipped, nothing was written and the caches are kept, so the
            // result stays available for another insert type.
            if (inserted == 0)
                return JToken.FromObject(new { success = false, message = "没有可安全插入的翻译结果，文档内容可能已变更。" });

            // 插入成功后清理缓存
            _paragraphIndexes.Clear();
            // A successful per-paragraph insert also clears the selection cache, so both kinds of
            // result must be translated again before another insert.
            _sourceParagraphTexts.Clear();
            _translatedParagraphs.Clear();
            _fullDocumentSourceIdentity = string.Empty;
            _selectionTranslatedParagraphs.Clear();
            _selectionSourceIdentity = string.Empty;

            return JToken.FromObject(new { success = true, message = $"翻译结果已插入到 {inserted} 个段落后" });
        }
        catch (System.Exception ex)
        {
            // Exceptions become a failure result; paragraphs already written before the exception
            // stay in the document.
            return JToken.FromObject(new { success = false, message = "插入到每段末失败: " + ex.Message });
        }
    }

    /// <summary>
    /// 插入翻译结果到文档结尾的核心实现（在 STA 线程安全）。
    /// 采用"文档末尾 + 一个段落标记"的方式插入，确保：
    ///   1. 位于普通正文流（InTable=False）；
    ///   2. 不会跑进表格/批注/页眉页脚；
    ///   3. 保证以段落标记结尾，避免和原文最后一段合并。
    /// </summary>
    private static JToken InsertToDocumentEnd(Document doc)
    {
        try
        {
            if (!IsSameFullDocument(doc))
                return JToken.FromObject(new { success = false, message = "当前文档不是生成该翻译结果的源文档，请重新翻译后再插入。" });

            if (_translatedParagraphs.Count == 0)
                return JToken.FromObject(new
                {
                    success = false,
                    message = "没有可插入的翻译结果"
                });

            // Cached lines are joined with "\r", the Word paragraph mark, so ["A", "B"] becomes
            // "A\rB" and each translated line forms its own paragraph.
            var textToInsert = string.Join("\r", _translatedParagraphs);
            var app = doc.Application;
            bool undoRecordStarted = false;
            bool originalScreenUpdating = true;
            try
            {
                try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                try
                {
                    app.UndoRecord.StartCustomRecord("文末插入翻译结果");
                    undoRecordStarted = true;
                }
                catch { }

                try { app.ScreenUpdating = false; } catch { }

                Range? insertRange = null;
                Range? contentRange = null;
                try
                {
                    // Range.End 已排斥文末强制的 \r，直接把正文范围折回末端可能落进最后一页的段落。
                    contentRange = doc.Content;
                    // Subtracting one steps back over the final paragraph mark, and Max keeps the
                    // position valid for an empty document: Content from 0 to 120 gives 119, while
                    // Content from 0 to 1 gives 0.
                    int end = System.Math.Max(contentRange.Start, contentRange.End - 1);
                    object rangeStart = end;
                    object rangeEnd = end;
                    insertRange = doc.Range(ref rangeStart, ref rangeEnd);

                    // 如果末尾落在表格或批注/页眉页脚,直接报错而不是强行塞进去
                    if (WordHelper.IsRangeInTable(insertRange) ||
                        WordHelper.RangeContainsFieldsOrHyperlinks(insertRange))
                    {
                        // This refusal happens before any text is written, so the caches are kept.
                        return JToken.FromObject(new
                        {
                            success = false,
                            message = "文档末尾位于表格、字段或超链接中，无法安全插入翻译结果。"
                        });
                    }

                    // With "A\rB" the inserted text is "\rA\rB", so the translation starts in a
                    // new paragraph after the last original one.
                    insertRange.InsertAfter("\r" + textToInsert);   // 额外补一个 \r 作为"段落保险"
                }
                finally
                {
                    if (insertRange != null)
                    {
                        try { Marshal.ReleaseComObject(insertRange); } catch { }
                    }
                    if (contentRange != null)
                    {
                        try { Marshal.ReleaseComObject(contentRange); } catch { }
                    }
                }
            }
            finally
            {
                try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                if (undoRecordStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
            }

            // 插入成功后清理缓存
            _paragraphIndexes.Clear();
            // As with per-paragraph insertion, both caches are cleared after a successful write.
            _sourceParagraphTexts.Clear();
            _translatedParagraphs.Clear();
            _fullDocumentSourceIdentity = string.Empty;
            _selectionTranslatedParagraphs.Clear();
            _selectionSourceIdentity = string.Empty;

            return JToken.FromObject(new
            {
                success = true,
                message = "翻译结果已插入到全文末"
            });
        }
        catch (System.Exception ex)
        {
            // An exception here leaves the caches as they were, so the insert can be retried.
            return JToken.FromObject(new
            {
                success = false,
                message = "插入到全文末失败: " + ex.Message
            });
        }
    }

    /// <summary>
    /// Uses FullName, which includes the path of a saved document, and falls back to Name; a null
    /// document or any COM error yields empty, which both identity checks treat as no match.
    /// </summary>
    private static string GetDocumentIdentity(Document doc)
    {
        if (doc == null)
            return string.Empty;

        try
        {
            var fullName = doc.FullName;
            if (!string.IsNullOrWhiteSpace(fullName))
                return fullName;

            return doc.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// True only when a full-document result is cached and its identity equals the active
    /// document's identity, ignoring case.
    /// </summary>
    private static bool IsSameFullDocument(Document doc)
    {
        var identity = GetDocumentIdentity(doc);
        return !string.IsNullOrWhiteSpace(_fullDocumentSourceIdentity) &&
               string.Equals(_fullDocumentSourceIdentity, identity, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same rule as IsSameFullDocument, applied to the selection cache.
    /// </summary>
    private static bool IsSameSelectionSourceDocument(Document doc)
    {
        var identity = GetDocumentIdentity(doc);
        return !string.IsNullOrWhiteSpace(_selectionSourceIdentity) &&
               string.Equals(_selectionSourceIdentity, identity, System.StringComparison.OrdinalIgnoreCase);
    }
}
