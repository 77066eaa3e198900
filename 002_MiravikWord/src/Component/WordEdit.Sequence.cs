/*
 * Splits and renumbers list-like paragraphs in the active Word document. Renumbering walks the
 * selected paragraphs and asks SequenceRenumberingEngine for a new leading number, using one
 * counter shared by the whole walk; it then rewrites only that leading text. Segmenting builds one
 * alternation regex from the enabled SegmentPatterns keys and reads the target paragraphs as a
 * start offset plus text. It then finds sequence numbers that are not at the start of a paragraph.
 * The preview returns the resulting pieces, while the processing call inserts paragraph marks at
 * those offsets inside WithUndo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Word.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class WordEdit
    {
        /// <summary>
        /// Character class of Chinese numerals, shared by the Chinese-style patterns below.
        /// </summary>
        private const string ChineseNumeralClass = "[一二三四五六七八九十百千万零〇]";

        /// <summary>
        /// 按序号分段时识别的段内序号（与按序号分段页面的格式键一致）。序号出现在段中时在它前面分段。
        /// </summary>
        private static readonly Dictionary<string, string> SegmentPatterns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["arabic_dot"] = @"(?<![\d.])\d{1,3}\.(?![\d.])",
            ["arabic_comma"] = @"(?<!\d)\d{1,3}、",
            ["chinese_comma"] = @"(?<!" + ChineseNumeralClass + ")" + ChineseNumeralClass + "{1,3}、",
            ["chinese_dot"] = @"(?<!" + ChineseNumeralClass + ")" + ChineseNumeralClass + @"{1,3}\.",
            ["chinese_bracket"] = "（" + ChineseNumeralClass + "{1,3}）",
            ["arabic_bracket"] = @"[(（]\d{1,3}[)）]",
            ["chinese_square"] = "【" + ChineseNumeralClass + "{1,3}】",
            ["arabic_square"] = @"[【\[]\d{1,3}[】\]]",
            ["alpha_dot"] = @"(?<![A-Za-z])[A-Za-z]\.(?=\s)",
            ["alpha_bracket"] = @"[(（][A-Za-z][)）]",
            ["circle_numbers"] = "[①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳]",
            ["roman_dot"] = @"[ⅠⅡⅢⅣⅤⅥⅦⅧⅨⅩⅪⅫ]+\.",
            ["arabic_dash"] = @"(?<![\d-])\d{1,3}-(?![\d-])",
            ["parenthesis_numbers"] = "[⑴⑵⑶⑷⑸⑹⑺⑻⑼⑽⑾⑿⒀⒁⒂⒃⒄⒅⒆⒇]"
        };

        /// <summary>分段处前面可删除的标点与空白。</summary>
        private static readonly Regex TrailingSeparatorRegex = new Regex(@"[，,；;。、：:\s]+$", RegexOptions.Compiled);

        /// <summary>
        /// 按启用的格式给所选段落重新编号（各格式分组计数，阿拉伯数字从 StartNumber 开始），只改段首序号。
        /// 返回 { success, message, changedCount }。
        /// </summary>
        public static Task<JToken> ProcessSequenceRenumberingAsync(SequenceRenumberingOptions options)
        {
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = GetEditableApplication(out string error);
                if (app == null)
                {
                    return JToken.FromObject(new { success = false, message = error });
                }

                // The format check comes after the editable-document check, and the selection
                // check comes after both.
                if (options?.EnabledFormats == null || options.EnabledFormats.Count == 0)
                {
                    return JToken.FromObject(new { success = false, message = "请至少选择一种序号格式。" });
                }

                Word.Selection selection = app.Selection;
                if (!WordOperators.HasRealSelection(selection))
                {
                    return JToken.FromObject(new { success = false, message = "请先选中要重新编号的段落。" });
                }

                var doc = app.ActiveDocument;
                Word.Paragraphs paragraphs = selection.Range.Paragraphs;
                // One counter serves the whole loop, so numbering continues from paragraph to
                // paragraph instead of restarting.
                var counter = new SequenceRenumberingCounter();
                int changed = 0;
                WithUndo(app, "序号重排", () =>
                {
                    // The paragraph count is read once, and each paragraph's Range is fetched
                    // inside the loop.
                    int count = paragraphs.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        Word.Range paragraphRange = paragraphs[i].Range;
                        // Table paragraphs are skipped before TryRenumberPrefix, so they do not
                        // touch the counter.
                        if (WordHelper.IsRangeInTable(paragraphRange))
                        {
                            continue;
                        }

                        string text = paragraphRange.Text ?? string.Empty;
                        // oldLength is the length of the existing leading number in text, and
                        // newPrefix is the text that replaces it.
                        if (!SequenceRenumberingEngine.TryRenumberPrefix(text, options, counter, out int oldLength, out string newPrefix))
                        {
                            continue;
                        }

                        string prefix = newPrefix;
                        // A leading number that is already correct is neither rewritten nor
                        // counted.
                        if (prefix == text.Substring(0, oldLength))
                        {
                            continue;
                        }

                        // Only the first oldLength characters are replaced; the rest of the
                        // paragraph is not touched.
                        Word.Range target = doc.Range(paragraphRange.Start, paragraphRange.Start + oldLength);
                        if (WordHelper.TryReplaceRangeText(target, prefix))
                        {
                            changed++;
                        }
                    }
                });

                // success is false when nothing changed, even though no error occurred.
                return JToken.FromObject(new
                {
                    success = changed > 0,
                    message = changed > 0 ? $"序号重排完成，共修改 {changed} 个段落。" : "所选段落中没有需要重排的序号。",
                    changedCount = changed
                });
            });
        }

        /// <summary>
        /// 按序号分段预览：所选段落（无选区时为光标所在段）分段后的各段文字。
        /// 返回 { success, segments, count, message }。
        /// </summary>
        public static Task<JToken> GetSegmentTextPreviewNoUiAsync(SegmentTextSettings settings, bool showMessage = false, bool invokeOnSta = true)
        {
            return RunNoUi(invokeOnSta, () =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.Documents.Count == 0)
                {
                    return Result(false, "Word 应用程序或文档未初始化", showMessage);
                }

                // null means none of the enabled keys names a known format.
                Regex regex = BuildSegmentRegex(settings);
                if (regex == null)
                {
                    return Result(false, "请至少选择一种序号格式。", showMessage);
                }

                var segments = new List<string>();
                foreach (var paragraph in ReadTargetParagraphs(app))
                {
                    string text = paragraph.Text;
                    int previous = 0;
                    // Each cut closes the piece before it, and the text from the last cut to the
                    // end forms the final piece.
                    foreach (int cut in FindSegmentCuts(text, regex))
                    {
                        // Example with arabic_dot and RemovePunctuation: "要求：1.甲；2.乙" has cuts at
                        // 3 and 7, giving "要求", "1.甲" and "2.乙".
                        segments.Add(CleanSegment(text.Substring(previous, cut - previous), settings.RemovePunctuation));
                        previous = cut;
                    }
                    // The last piece ends at the paragraph end, not before a cut, so its
                    // punctuation is kept.
                    segments.Add(CleanSegment(text.Substring(previous), false));
                }

                // Empty pieces, such as whitespace between two numbers, are dropped before
                // counting.
                segments = segments.Where(s => s.Length > 0).ToList();
                return JToken.FromObject(new { success = true, segments, count = segments.Count, message = $"将分为 {segments.Count} 段。" });
            });
        }

        /// <summary>
        /// 按序号分段：在所选段落（无选区时为光标所在段）中每个段内序号前插入段落标记；
        /// RemovePunctuation 时删去分段处前面的标点。返回 { success, message }。
        /// </summary>
        public static Task<JToken> ProcessSegmentTextNoUiAsync(SegmentTextSettings settings, bool showMessage = false, bool invokeOnSta = true)
        {
            return RunNoUi(invokeOnSta, () =>
            {
                var app = GetEditableApplication(out string error);
                if (app == null)
                {
                    return Result(false, error, showMessage);
                }

                Regex regex = BuildSegmentRegex(settings);
                if (regex == null)
                {
                    return Result(false, "请至少选择一种序号格式。", showMessage);
                }

                var doc = app.ActiveDocument;
                // Offsets are read before any edit; the backward order below keeps them usable.
                var targets = ReadTargetParagraphs(app);
                int cuts = 0;
                WithUndo(app, "按序号分段", () =>
                {
                    // Later paragraphs and later cuts first, so earlier positions stay valid.
                    for (int p = targets.Count - 1; p >= 0; p--)
                    {
                        var paragraph = targets[p];
                        List<int> positions = FindSegmentCuts(paragraph.Text, regex);
                        for (int k = positions.Count - 1; k >= 0; k--)
                        {
                            int cut = positions[k];
                            int removeFrom = cut;
                            // With RemovePunctuation the range reaches back over separators and
                            // whitespace that end the text before the cut, so "甲；2." becomes "甲",
                            // a new paragraph, then "2.".
                            if (settings.RemovePunctuation)
                            {
                                Match trailing = TrailingSeparatorRegex.Match(paragraph.Text.Substring(0, cut));
                                if (trailing.Success)
                                {
                                    removeFrom = trailing.Index;
                                }
                            }

                            // Without punctuation removal the range is empty at the cut, and the
                            // "\r" is inserted there.
                            Word.Range target = doc.Range(paragraph.Start + removeFrom, paragraph.Start + cut);
                            if (WordHelper.TryReplaceRangeText(target, "\r"))
                            {
                                cuts++;
                            }
                        }
                    }
                });

                return cuts > 0
                    ? Result(true, $"按序号分段完成，新增 {cuts} 个段落。", showMessage)
                    : Result(false, "所选内容中没有找到段内序号。", showMessage);
            });
        }

        private static Regex BuildSegmentRegex(SegmentTextSettings settings)
        {
            // Unknown keys are ignored; the dictionary compares keys case-insensitively.
            var patterns = (settings?.EnabledFormats ?? new List<string>())
                .Where(SegmentPatterns.ContainsKey)
                .Select(key => "(?:" + SegmentPatterns[key] + ")")
                .ToList();
            // The alternation follows the order of EnabledFormats, which decides which pattern
            // wins when two can match at the same position.
            return patterns.Count == 0 ? null : new Regex(string.Join("|", patterns));
        }

        /// <summary>段内（不含段首）序号的位置，按先后排列。</summary>
        private static List<int> FindSegmentCuts(string text, Regex regex)
        {
            var cuts = new List<int>();
            foreach (Match m in regex.Matches(text))
            {
                // A match with only whitespace before it is the paragraph's own leading number and
                // produces no cut.
                if (text.Substring(0, m.Index).Trim().Length > 0)
                {
                    cuts.Add(m.Index);
                }
            }
            return cuts;
        }

        private static string CleanSegment(string segment, bool removePunctuation)
        {
            string text = segment.Trim();
            // Only separators at the end of the trimmed piece are removed, so "1.甲，；" becomes
            // "1.甲".
            return removePunctuation ? TrailingSeparatorRegex.Replace(text, string.Empty) : text;
        }

        /// <summary>
        /// 所选段落（无选区时为光标所在段）中不在表格内、无域与超链接的段落：起点与不含段落标记的文字。
        /// </summary>
        private static List<(int Start, string Text)> ReadTargetParagraphs(Word.Application app)
        {
            var result = new List<(int Start, string Text)>();
            Word.Paragraphs paragraphs = WordOperators.GetTargetParagraphs(app.Selection);
            if (paragraphs == null)
            {
                return result;
            }

            int count = paragraphs.Count;
            for (int i = 1; i <= count; i++)
            {
                Word.Range range = paragraphs[i].Range;
                // Paragraphs inside tables or containing fields or hyperlinks are left out of both
                // the preview and the processing.
                if (WordHelper.IsRangeInTable(range) || WordHelper.RangeContainsFieldsOrHyperlinks(range))
                {
                    continue;
                }

                // The trailing paragraph mark is removed, so neither the pieces nor the cuts
                // include it.
                string text = (range.Text ?? string.Empty).TrimEnd('\r');
                // Start is the document offset that indexes found in Text are later added to.
                result.Add((range.Start, text));
            }
            return result;
        }
    }
}
