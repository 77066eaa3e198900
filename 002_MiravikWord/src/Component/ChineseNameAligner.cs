/*
 * Aligns two-character Chinese names in a Word document to the width of three characters by
 * stretching each match with FitTextWidth. The entry method checks the document, picks the
 * selection or the whole content as scope, and wraps the work in one custom undo record with
 * screen updating off. ApplyToRange walks the scope with a wildcard Find, and
 * ChineseNameAlignmentRules decides whether a found word is exactly two CJK ideographs. Changed
 * and failed counts flow back by reference and pick the final message.
 */
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Miravik.Word.Component
{
    /// <summary>
    /// 将两个汉字的中文姓名依据宽度调整为三个汉字宽度对齐。
    /// </summary>
    public static class ChineseNameAligner
    {
        /// <summary>
        /// Width multiplier: each name is stretched to this many characters of its own font size.
        /// </summary>
        private const float TargetCharacterCount = 3.0F;
        /// <summary>
        /// Fallback size in points when the range's font size cannot be read or is out of range.
        /// </summary>
        private const float DefaultFontSize = 10.5F;

        /// <summary>
        /// Reports every outcome through InfoBox instead of throwing; errors during the scan are
        /// logged and shown, and the finally block still restores screen updating, the undo record
        /// and the selection.
        /// </summary>
        public static void AlignTwoCharacterNamesToThreeCharacters(Document doc)
        {
            if (doc == null)
            {
                InfoBox.ShowWarning("未检测到活动 Word 文档。");
                return;
            }

            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowWarning("文档受保护，无法对齐中文姓名。");
                return;
            }

            var app = doc.Application;
            if (app == null)
            {
                InfoBox.ShowWarning("未检测到活动 Word 窗口。");
                return;
            }

            // The selection bounds are captured before any Find runs so the user's selection can
            // be put back with SetRange in the finally block.
            Selection selection = app.Selection;
            int selectionStart = selection != null ? selection.Start : 0;
            int selectionEnd = selection != null ? selection.End : 0;

            bool oldScreenUpdating = true;
            int changedCount = 0;
            int failedCount = 0;
            // Grouping edits in a custom undo record lets one Undo revert all names; undoStarted
            // ensures EndCustomRecord is only called after StartCustomRecord succeeded.
            var undoRecord = app.UndoRecord;
            bool undoStarted = false;
            Range scopeRange = null;

            try
            {
                // An empty scope returns here, before screen updating or the undo record is
                // touched; the finally block still runs.
                scopeRange = GetScopeRange(doc, selection);
                if (scopeRange == null || scopeRange.Start >= scopeRange.End)
                {
                    InfoBox.ShowWarning("未检测到可处理的文字范围。");
                    return;
                }

                try { oldScreenUpdating = app.ScreenUpdating; } catch { }
                try
                {
                    undoRecord.StartCustomRecord("中文姓名对齐");
                    undoStarted = true;
                }
                catch { }
                try { app.ScreenUpdating = false; } catch { }

                // The counters are passed by reference so partial results survive an exception
                // thrown part-way through the scan.
                ApplyToRange(scopeRange, ref changedCount, ref failedCount);
            }
            catch (Exception ex)
            {
                LogHelper.Error("快速对齐中文姓名失败：" + ex.Message, ex);
                InfoBox.ShowError("快速对齐中文姓名失败：" + ex.Message);
                return;
            }
            finally
            {
                try { app.ScreenUpdating = oldScreenUpdating; } catch { }

                if (undoStarted)
                {
                    try { undoRecord.EndCustomRecord(); } catch { }
                }

                // The scope range is a Duplicate owned by this method, so it is released here.
                if (scopeRange != null)
                {
                    try { Marshal.ReleaseComObject(scopeRange); } catch { }
                }

                try
                {
                    if (selection != null && selectionStart <= selectionEnd)
                    {
                        selection.SetRange(selectionStart, selectionEnd);
                    }
                }
                catch { }
            }

            // No candidates at all and some failures get different messages; failures take
            // precedence over a success count.
            if (changedCount == 0 && failedCount == 0)
            {
                InfoBox.ShowWarning("未找到需要处理的两个汉字姓名。");
                return;
            }

            if (failedCount > 0)
            {
                InfoBox.ShowWarning("已对齐 " + changedCount + " 个姓名，另有 " + failedCount + " 个因格式受限未处理。");
                return;
            }

            InfoBox.ShowInfo("已对齐 " + changedCount + " 个两个汉字姓名。");
        }

        /// <summary>
        /// Returns a Duplicate so that Find, which moves the range it runs on, never moves the live
        /// selection or the document content; the caller owns and must release the returned range.
        /// </summary>
        private static Range GetScopeRange(Document doc, Selection selection)
        {
            // A collapsed selection (Start equal to End) falls through to the whole document.
            if (selection != null && selection.Start != selection.End)
            {
                Range selectionRange = null;
                try
                {
                    selectionRange = selection.Range;
                    return selectionRange != null ? selectionRange.Duplicate : null;
                }
                finally
                {
                    if (selectionRange != null)
                    {
                        try { Marshal.ReleaseComObject(selectionRange); } catch { }
                    }
                }
            }

            Range content = null;
            try
            {
                content = doc.Content;
                return content != null ? content.Duplicate : null;
            }
            finally
            {
                if (content != null)
                {
                    try { Marshal.ReleaseComObject(content); } catch { }
                }
            }
        }

        /// <summary>
        /// Each pass finds the next two-character word, applies the width if it passes the filters,
        /// then narrows search to start after the match.
        /// </summary>
        private static void ApplyToRange(Range scope, ref int changed, ref int failed)
        {
            Range search = scope.Duplicate;
            try
            {
                // Word's Range.Find redefines search to the matched text on success, so
                // search.Start moves forward on each pass.
                while (search.Start < scope.End)
                {
                    Find find = null;
                    Range candidate = null;
                    try
                    {
                        find = search.Find;
                        ConfigureFind(find);
                        if (!find.Execute(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing))
                        {
                            break;
                        }

                        candidate = search.Duplicate;
                        string text = CleanRangeText(candidate.Text);
                        // Words inside tables, fields or hyperlinks are skipped and counted
                        // neither as changed nor as failed.
                        if (!WordHelper.IsRangeInTable(candidate) &&
                            candidate.Fields.Count == 0 &&
                            candidate.Hyperlinks.Count == 0 &&
                            ChineseNameAlignmentRules.IsTwoChineseNameCandidate(text))
                        {
                            try
                            {
                                // Example: a 12 pt name gets a target width of 36 pt; a failure on
                                // this one range is counted and logged, and the loop goes on.
                                candidate.FitTextWidth = GetTargetWidthInPoints(candidate);
                                changed++;
                            }
                            catch (Exception ex)
                            {
                                failed++;
                                LogHelper.Warning("中文姓名宽度设置失败：" + text + "，" + ex.Message, ex);
                            }
                        }

                        // Stepping one character past search.Start guards against a match that
                        // does not end after its start, which would otherwise repeat forever.
                        int next = candidate.End > search.Start ? candidate.End : search.Start + 1;
                        if (next >= scope.End)
                        {
                            break;
                        }
                        search.SetRange(next, scope.End);
                    }
                    finally
                    {
                        // Candidate and Find are released on every pass, including breaks and
                        // exceptions.
                        if (candidate != null)
                        {
                            try { Marshal.ReleaseComObject(candidate); } catch { }
                        }
                        if (find != null)
                        {
                            try { Marshal.ReleaseComObject(find); } catch { }
                        }
                    }
                }
            }
            finally
            {
                try { Marshal.ReleaseComObject(search); } catch { }
            }
        }

        /// <summary>
        /// Formatting is cleared on both Find and Replacement so leftover settings from earlier
        /// searches do not narrow the match.
        /// </summary>
        private static void ConfigureFind(Find find)
        {
            find.ClearFormatting();
            find.Replacement.ClearFormatting();
            // With wildcards on, < and > anchor the start and end of a word and each ? matches one
            // character, so only two-character words are found.
            find.Text = "<??>";
            find.Forward = true;
            // wdFindStop keeps Find from wrapping back to the start, which would make the loop
            // revisit text.
            find.Wrap = WdFindWrap.wdFindStop;
            find.Format = false;
            find.MatchCase = false;
            find.MatchWholeWord = false;
            find.MatchWildcards = true;
            find.MatchSoundsLike = false;
            find.MatchAllWordForms = false;
        }

        /// <summary>
        /// Removes paragraph marks and cell-end markers that Word includes in Range.Text, then
        /// trims spaces, so the rule check sees only the characters.
        /// </summary>
        private static string CleanRangeText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text
                .Replace("\r", string.Empty)
                .Replace("\a", string.Empty)
                .Trim();
        }

        /// <summary>
        /// Reads the range's font size and multiplies it by TargetCharacterCount; any error while
        /// reading the font leaves DefaultFontSize in place.
        /// </summary>
        private static float GetTargetWidthInPoints(Range range)
        {
            float fontSize = DefaultFontSize;
            Font font = null;
            try
            {
                font = range.Font;
                fontSize = font != null ? font.Size : DefaultFontSize;
            }
            catch
            {
            }
            finally
            {
                if (font != null)
                {
                    try { Marshal.ReleaseComObject(font); } catch { }
                }
            }

            // Zero, negative or oversized sizes fall back to the default; this also covers the
            // very large undefined value Word reports for a range with mixed sizes.
            if (fontSize <= 0 || fontSize > 200)
            {
                fontSize = DefaultFontSize;
            }

            return fontSize * TargetCharacterCount;
        }
    }

    /// <summary>
    /// Pairs a matched two-character token with its character offset in the searched string.
    /// </summary>
    public sealed class ChineseNameCandidate
    {
        public ChineseNameCandidate(string text, int index)
        {
            Text = text;
            Index = index;
        }

        public string Text { get; private set; }

        public int Index { get; private set; }
    }

    public static class ChineseNameAlignmentRules
    {
        /// <summary>
        /// Range of the CJK Unified Ideographs block used in every pattern below.
        /// </summary>
        private const string ChineseCharClass = @"\u4E00-\u9FFF";

        /// <summary>
        /// Whole-string match: "张三" passes, "张三丰" and " 张三" do not.
        /// </summary>
        private static readonly Regex TwoChineseCharactersRegex = new Regex(
            "^[" + ChineseCharClass + "]{2}$",
            RegexOptions.Compiled);

        /// <summary>
        /// The lookbehind and lookahead reject two ideographs that are part of a longer run, so
        /// "王小明" yields nothing.
        /// </summary>
        private static readonly Regex TwoChineseTokenRegex = new Regex(
            "(?<![" + ChineseCharClass + "])(?<name>[" + ChineseCharClass + "]{2})(?![" + ChineseCharClass + "])",
            RegexOptions.Compiled);

        public static bool IsTwoChineseNameCandidate(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return TwoChineseCharactersRegex.IsMatch(text);
        }

        /// <summary>
        /// Example: "张三、李四" returns "张三" at index 0 and "李四" at index 3, because "、" lies outside
        /// the ideograph range; null or empty text returns an empty list.
        /// </summary>
        public static List<ChineseNameCandidate> FindTwoChineseNameCandidates(string text)
        {
            var candidates = new List<ChineseNameCandidate>();
            if (string.IsNullOrEmpty(text))
            {
                return candidates;
            }

            foreach (Match match in TwoChineseTokenRegex.Matches(text))
            {
                var group = match.Groups["name"];
                candidates.Add(new ChineseNameCandidate(group.Value, group.Index));
            }

            return candidates;
        }
    }
}
