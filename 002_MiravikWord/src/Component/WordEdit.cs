/*
 * Text-editing commands for the active Word document, built on a few shared helpers. The
 * interactive commands take a document and refuse a protected one with a warning. They run their
 * edits inside WithUndo, which makes the change a single undo step with screen updating paused.
 * RunOnScope adds the choice of scope (the real selection, or the whole document) and trims each
 * paragraph part around a replace callback. The parameter readers go through ReadSelection, which
 * checks that a document exists and reads on the STA thread, returning { success, data } or {
 * success, message }. Further helpers provide regex matching per paragraph, optional STA dispatch,
 * editability checks, result building and COM release.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 文字编辑类功能：换行符、序号括号、首行缩进、百分比/日期/金额转换、特殊符号、代码库参数、序号重排与按序号分段。
    /// 无界面（NoUi）方法只返回 { success, message }，提示由调用方决定；带 invokeOnSta 的方法自行转到 Word 的 STA 线程。
    /// </summary>
    public static partial class WordEdit
    {
        /// <summary>
        /// 把手动换行符（Shift+Enter）换成段落标记：有选区时处理选区，否则处理全文；表格内跳过。
        /// </summary>
        public static void ReplaceSoftReturns(Word.Document doc)
        {
            // RunOnScope sums the count that SmartReplace returns for each paragraph part and
            // passes the total to the message lambda. A total of zero produces the "not found"
            // text.
            RunOnScope(doc, "换行符转段落", scope => WordOperators.SmartReplace(scope, "^l", "^p", false),
                count => count > 0 ? $"已将 {count} 个手动换行符转为段落标记。" : "未找到手动换行符。");
        }

        /// <summary>
        /// 把半角括号包围的序号换成全角括号，如 (1) → （1）：有选区时处理选区，否则处理全文；表格内跳过。
        /// </summary>
        public static void ReplaceNumberBrackets(Word.Document doc)
        {
            // The pattern matches 1 to 4 digits inside half-width parentheses. "(12)" becomes
            // "（12）", while "(12345)" and "(a)" stay unchanged.
            RunOnScope(doc, "序号括号替换", scope => WordOperators.SmartReplace(scope, @"\(([0-9]{1,4})\)", "（$1）", true),
                count => $"序号括号替换已完成，共替换 {count} 处。");
        }

        /// <summary>
        /// 所选段落（无选区时为光标所在段落）首行缩进 2 字符；表格内段落不变。
        /// </summary>
        public static void FirstLineIndent2Chars(Word.Document doc, Word.Selection sel)
        {
            // Null arguments return silently, with no warning shown.
            if (doc == null || sel == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowWarning("文档受保护，无法设置首行缩进。");
                return;
            }

            // A null result means there is nothing to format, and the method returns quietly.
            Word.Paragraphs paragraphs = WordOperators.GetTargetParagraphs(sel);
            if (paragraphs == null)
            {
                return;
            }

            var app = doc.Application;
            int changed = 0;
            WithUndo(app, "首行缩进2字符", () =>
            {
                int count = paragraphs.Count;
                // Word's Paragraphs collection is 1-based. The count is read once before the loop.
                for (int i = 1; i <= count; i++)
                {
                    Word.Paragraph paragraph = paragraphs[i];
                    if (WordHelper.IsRangeInTable(paragraph.Range))
                    {
                        continue;
                    }

                    // The existing indent is cleared first, and then the left indent is zeroed in
                    // both character units and points so a leftover left indent cannot shift the
                    // paragraph. Only then is the first-line indent set to 2 character units.
                    WordHelper.ClearIndent(paragraph);
                    Word.ParagraphFormat format = paragraph.Format;
                    format.CharacterUnitLeftIndent = 0;
                    format.LeftIndent = 0;
                    format.CharacterUnitFirstLineIndent = 2;
                    changed++;
                }
            });

            // The count covers only non-table paragraphs, so a selection lying entirely in a table
            // reports 0.
            InfoBox.ShowInfoBox($"已为 {changed} 个段落设置首行缩进2字符。", "blue", 2000);
        }

        /// <summary>
        /// 当前选区的字体参数，供代码库页面填入“字体”宏参数。
        /// </summary>
        public static JToken SetFontParams()
        {
            // Bold and Italic are compared with 0 because Word reports them as integers. A mixed
            // selection returns a non-zero undefined value, which is therefore reported as true.
            return ReadSelection((app, sel) =>
            {
                Word.Font font = sel.Font;
                return new
                {
                    fontName = font.Name,
                    fontNameFarEast = font.NameFarEast,
                    fontSize = font.Size,
                    bold = font.Bold != 0,
                    italic = font.Italic != 0,
                    color = (int)font.Color
                };
            });
        }

        /// <summary>
        /// 当前选区的段落参数（缩进为字符数或磅，间距为磅），供代码库页面填入“段落”宏参数。
        /// </summary>
        public static JToken SetParagraphParams()
        {
            return ReadSelection((app, sel) =>
            {
                // Indents and spacing are sent as Word reports them, in points, with the
                // first-line indent also given in character units. Alignment and line-spacing rule
                // are sent as enum names such as wdAlignParagraphLeft.
                Word.ParagraphFormat format = sel.ParagraphFormat;
                return new
                {
                    alignment = format.Alignment.ToString(),
                    firstLineIndentChars = format.CharacterUnitFirstLineIndent,
                    firstLineIndent = format.FirstLineIndent,
                    leftIndent = format.LeftIndent,
                    rightIndent = format.RightIndent,
                    lineSpacingRule = format.LineSpacingRule.ToString(),
                    lineSpacing = format.LineSpacing,
                    spaceBefore = format.SpaceBefore,
                    spaceAfter = format.SpaceAfter
                };
            });
        }

        /// <summary>
        /// 当前节的页边距（厘米）与纸张方向，供代码库页面填入“页边距”宏参数。
        /// </summary>
        public static JToken SetPageMarginParams()
        {
            return ReadSelection((app, sel) =>
            {
                // The selection's PageSetup gives the margins in points. They are converted to
                // centimeters and rounded to 2 decimals. Any orientation other than landscape is
                // reported as portrait.
                Word.PageSetup setup = sel.PageSetup;
                return new
                {
                    top = Math.Round(Miravik.Mix.WinformHelper.ToCentimeters(setup.TopMargin), 2),
                    bottom = Math.Round(Miravik.Mix.WinformHelper.ToCentimeters(setup.BottomMargin), 2),
                    left = Math.Round(Miravik.Mix.WinformHelper.ToCentimeters(setup.LeftMargin), 2),
                    right = Math.Round(Miravik.Mix.WinformHelper.ToCentimeters(setup.RightMargin), 2),
                    orientation = setup.Orientation == Word.WdOrientation.wdOrientLandscape ? "landscape" : "portrait"
                };
            });
        }

        /// <summary>
        /// 给所选段落加列表：payload.type 为 "bullet" 时加项目符号，否则加编号；payload.level（1–9）为列表级别。
        /// </summary>
        public static JToken AddNumberingList(JObject payload)
        {
            // Every failure path, including exceptions thrown inside the undo block, returns {
            // success = false, message } instead of throwing.
            try
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.Documents.Count == 0)
                {
                    return JToken.FromObject(new { success = false, message = "Word 应用程序或文档未初始化" });
                }

                if (app.ActiveDocument.ProtectionType != Word.WdProtectionType.wdNoProtection)
                {
                    return JToken.FromObject(new { success = false, message = "文档受保护，无法添加编号。" });
                }

                // type defaults to "number", and any value other than "bullet" applies numbering.
                string type = payload?["type"]?.ToString() ?? "number";
                // level is clamped to the range 1–9: 0 gives 1, 12 gives 9, and a missing value
                // gives 1. A value that cannot convert to an integer throws, and the catch below
                // turns that into a failure result.
                int level = Math.Max(1, Math.Min(9, payload?["level"]?.ToObject<int?>() ?? 1));
                Word.Paragraphs paragraphs = WordOperators.GetTargetParagraphs(app.Selection);
                if (paragraphs == null || paragraphs.Count == 0)
                {
                    return JToken.FromObject(new { success = false, message = "请先选择要编号的段落。" });
                }

                int count = 0;
                WithUndo(app, "添加编号", () =>
                {
                    // A single range from the first paragraph's start to the last paragraph's end
                    // lets the list format be applied once across all target paragraphs.
                    Word.Range range = app.ActiveDocument.Range(paragraphs.First.Range.Start, paragraphs.Last.Range.End);
                    // Type.Missing fills the optional COM argument so Word uses its default list
                    // behavior.
                    object missing = Type.Missing;
                    if (type == "bullet")
                    {
                        range.ListFormat.ApplyBulletDefault(ref missing);
                    }
                    else
                    {
                        range.ListFormat.ApplyNumberDefault(ref missing);
                    }
                    // The level is set after the list is applied, so every paragraph in the range
                    // ends up at the same level.
                    range.ListFormat.ListLevelNumber = level;
                    // count is assigned inside the lambda. If the Word calls throw first, the
                    // catch reports the failure and this value is never used.
                    count = paragraphs.Count;
                });

                return JToken.FromObject(new { success = true, message = $"已为 {count} 个段落添加{(type == "bullet" ? "项目符号" : "编号")}。" });
            }
            catch (Exception ex)
            {
                LogHelper.Error("添加编号失败: " + ex.Message, ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 要处理的范围：有真实选区时为选区，否则为全文。返回副本，调用方释放。
        /// </summary>
        private static Word.Range GetSelectionOrContent(Word.Application app)
        {
            // HasRealSelection decides between the selection and the whole document, so a bare
            // caret leads to processing the full text.
            Word.Selection sel = app.Selection;
            if (WordOperators.HasRealSelection(sel))
            {
                // Both branches return a duplicate, so the caller can collapse or release it
                // without affecting the user's selection or the document's Content object.
                return sel.Range.Duplicate;
            }

            return app.ActiveDocument.Content.Duplicate;
        }

        /// <summary>
        /// 在文档的选区（无选区时全文）上执行一次替换，表格内的段落跳过，整个操作为一步撤销。
        /// </summary>
        private static void RunOnScope(Word.Document doc, string undoName, Func<Word.Range, int> replace, Func<int, string> message)
        {
            if (doc == null)
            {
                return;
            }

            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                return;
            }

            var app = doc.Application;
            // The scope is taken before the try block and released in finally, including after a
            // failure inside WithUndo.
            Word.Range scope = GetSelectionOrContent(app);
            int count = 0;
            try
            {
                WithUndo(app, undoName, () =>
                {
                    Word.Paragraphs paragraphs = scope.Paragraphs;
                    // Paragraphs are walked from last to first, so text-length changes in a later
                    // paragraph do not shift the positions of paragraphs still to be processed.
                    for (int i = paragraphs.Count; i >= 1; i--)
                    {
                        Word.Range paragraphRange = paragraphs[i].Range;
                        if (WordHelper.IsRangeInTable(paragraphRange))
                        {
                            continue;
                        }

                        // Only the part of the paragraph inside the scope is touched, never its
                        // paragraph mark (rewriting it would join the paragraph to the next).
                        int start = Math.Max(paragraphRange.Start, scope.Start);
                        // Worked example: for a paragraph at 100–120 (mark at 119) and a scope of
                        // 105–200, the part is 105–119. When end ≤ start, as for an empty
                        // paragraph, the part is skipped.
                        int end = Math.Min(paragraphRange.End - 1, scope.End);
                        if (end > start)
                        {
                            count += replace(doc.Range(start, end));
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // The error is logged and shown to the user. The return then skips the success
                // message, while finally still releases the scope.
                LogHelper.Error(undoName + "失败: " + ex.Message, ex);
                InfoBox.ShowError(undoName + "失败：" + ex.Message);
                return;
            }
            finally
            {
                Release(scope);
            }

            // The summary appears only after the whole undo block has completed without an
            // exception.
            InfoBox.ShowInfoBox(message(count), "blue", 2000);
        }

        /// <summary>
        /// 在 range 中逐段（从后往前）查找 regex 的匹配并用 replacer 的结果替换；
        /// 表格内、含域或超链接的段落跳过；replacer 返回 null 表示不替换该处。返回替换次数。
        /// </summary>
        private static int ReplaceMatchesInRange(Word.Document doc, Word.Range range, Regex regex, Func<Match, string> replacer)
        {
            // Returns the number of replacements Word actually accepted. A match whose replacement
            // fails is not counted.
            int count = 0;
            Word.Paragraphs paragraphs = range.Paragraphs;
            for (int i = paragraphs.Count; i >= 1; i--)
            {
                Word.Range paragraphRange = paragraphs[i].Range;
                int start = Math.Max(paragraphRange.Start, range.Start);
                // Unlike RunOnScope, the part here includes the paragraph mark when the range
                // reaches it.
                int end = Math.Min(paragraphRange.End, range.End);
                if (end <= start)
                {
                    continue;
                }

                Word.Range part = doc.Range(start, end);
                // Parts that are in a table or that contain fields or hyperlinks are skipped
                // whole, so none of their matches are replaced.
                if (WordHelper.IsRangeInTable(part) || WordHelper.RangeContainsFieldsOrHyperlinks(part))
                {
                    continue;
                }

                // Null text is treated as empty, which yields no matches.
                string text = part.Text ?? string.Empty;
                var matches = new List<Match>();
                // The matches are copied into a list so they can be walked backward by index.
                foreach (Match m in regex.Matches(text))
                {
                    matches.Add(m);
                }

                // Replacing from the last match backward keeps earlier offsets valid. In "a12b34",
                // replacing "34" first leaves the index of "12" unchanged.
                for (int k = matches.Count - 1; k >= 0; k--)
                {
                    Match m = matches[k];
                    string replacement = replacer(m);
                    // A null replacement, or one equal to the matched text, is skipped and not
                    // counted.
                    if (replacement == null || replacement == m.Value)
                    {
                        continue;
                    }

                    // The match offset in the part's text is added to start to give the document
                    // positions of the text to replace.
                    Word.Range target = doc.Range(start + m.Index, start + m.Index + m.Length);
                    if (WordHelper.TryReplaceRangeText(target, replacement))
                    {
                        count++;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// range 内（跳过表格与含域段落）regex 的匹配，按文档顺序，最多 max 个。
        /// </summary>
        private static List<Match> CollectMatches(Word.Document doc, Word.Range range, Regex regex, int max)
        {
            var result = new List<Match>();
            Word.Paragraphs paragraphs = range.Paragraphs;
            int count = paragraphs.Count;
            // The loop stops once max matches are collected. A max of 0 or less returns an empty
            // list without scanning any paragraph.
            for (int i = 1; i <= count && result.Count < max; i++)
            {
                Word.Range paragraphRange = paragraphs[i].Range;
                int start = Math.Max(paragraphRange.Start, range.Start);
                int end = Math.Min(paragraphRange.End, range.End);
                if (end <= start)
                {
                    continue;
                }

                Word.Range part = doc.Range(start, end);
                if (WordHelper.IsRangeInTable(part) || WordHelper.RangeContainsFieldsOrHyperlinks(part))
                {
                    continue;
                }

                // Match indices are relative to each part's text, not to the document, so a caller
                // sees positions only within that part.
                foreach (Match m in regex.Matches(part.Text ?? string.Empty))
                {
                    result.Add(m);
                    // This inner break ends the current paragraph, and the outer loop condition
                    // then stops the scan.
                    if (result.Count >= max)
                    {
                        break;
                    }
                }
            }
            return result;
        }

        private static void WithUndo(Word.Application app, string name, Action action)
        {
            // Each Word call is wrapped separately, so a failure reading ScreenUpdating or
            // starting the custom undo record does not prevent the action. Only exceptions from
            // action itself reach the caller.
            bool recordStarted = false;
            bool screenUpdating = true;
            try
            {
                // The original ScreenUpdating value is saved before it is turned off, so finally
                // restores whatever it was, including false from an enclosing call.
                try { screenUpdating = app.ScreenUpdating; } catch { }
                try { app.UndoRecord.StartCustomRecord(name); recordStarted = true; } catch { }
                try { app.ScreenUpdating = false; } catch { }
                action();
            }
            finally
            {
                try { app.ScreenUpdating = screenUpdating; } catch { }
                // EndCustomRecord is called only when StartCustomRecord succeeded, so an unmatched
                // end is never sent.
                if (recordStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
            }
        }

        private static JToken ReadSelection(Func<Word.Application, Word.Selection, object> read)
        {
            try
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.Documents.Count == 0)
                {
                    return JToken.FromObject(new { success = false, message = "Word 应用程序或文档未初始化" });
                }

                // The document check runs on the calling thread, and the read itself runs on
                // Word's STA thread. The returned object is serialized as data.
                object data = WordStaHandler.Instance.InvokeOnSTA(() => read(app, app.Selection));
                return JToken.FromObject(new { success = true, data });
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取选区参数失败: " + ex.Message, ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 在 Word 的 STA 线程（invokeOnSta）或当前线程执行 work。
        /// </summary>
        private static Task<JToken> RunNoUi(bool invokeOnSta, Func<JToken> work)
        {
            // When invokeOnSta is false, work runs synchronously on the caller's thread, and its
            // exceptions are thrown directly instead of being carried in the returned task.
            if (invokeOnSta)
            {
                return WordStaHandler.Instance.InvokeOnSTAAsync(work);
            }

            return Task.FromResult(work());
        }

        /// <summary>
        /// 取得可编辑的活动文档；没有文档或文档受保护时 error 为提示文字。
        /// </summary>
        private static Word.Application GetEditableApplication(out string error)
        {
            // error starts as null, so callers can test either the returned app or error. A
            // returned app always has an active, unprotected document.
            error = null;
            var app = WordStaHandler.Instance.GetApplication();
            if (app == null || app.Documents.Count == 0)
            {
                error = "Word 应用程序或文档未初始化";
                return null;
            }

            if (app.ActiveDocument.ProtectionType != Word.WdProtectionType.wdNoProtection)
            {
                error = "文档受保护，无法修改。";
                return null;
            }

            return app;
        }

        private static JToken Result(bool success, string message, bool showMessage)
        {
            // showMessage controls only the InfoBox: success is shown as info and failure as a
            // warning. The returned JSON is the same either way.
            if (showMessage)
            {
                if (success)
                {
                    InfoBox.ShowInfo(message);
                }
                else
                {
                    InfoBox.ShowWarning(message);
                }
            }

            return JToken.FromObject(new { success, message });
        }

        private static void Release(object comObject)
        {
            // Null and non-COM objects are ignored. A failure in ReleaseComObject is swallowed so
            // a release in a finally block does not replace the caller's own outcome.
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }
    }
}
