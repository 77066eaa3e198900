/*
 * Turns plain text copied from a word-processor selection into a list of QuestionBankItem objects.
 * Parse walks the text line by line and keeps three pieces of state: the section type set by the
 * last heading, the Draft being built, and a CaptureMode that says where unlabeled lines belong.
 * Each line is tried in turn as a type heading, an answer label, an analysis label, an option, and
 * finally as stem text that may open a new question. Each finished draft goes through AddDraft,
 * which cleans the title, normalizes options and answer, and picks the question type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Miravik.Word.Component.QuestionBank
{
    public static class QuestionBankWordSelectionImporter
    {
        /// <summary>
        /// Null or blank text yields an empty list. Any draft still open at the end is flushed
        /// after the loop.
        /// </summary>
        public static List<QuestionBankItem> Parse(string text)
        {
            var result = new List<QuestionBankItem>();
            // The section type stays in force across questions until the next heading. New drafts
            // take it as their default type.
            QuestionBankQuestionType? activeType = null;
            Draft current = null;
            CaptureMode mode = CaptureMode.Stem;

            foreach (var rawLine in SplitLines(text))
            {
                var line = CleanLine(rawLine);
                if (string.IsNullOrWhiteSpace(line)) continue;

                QuestionBankQuestionType headingType;
                if (TryParseTypeHeading(line, out headingType))
                {
                    // The pending draft is flushed before activeType changes, so it keeps the
                    // fallback of its own section.
                    AddDraft(result, current, activeType);
                    current = null;
                    mode = CaptureMode.Stem;
                    activeType = headingType;
                    continue;
                }

                string answerValue;
                if (TryReadAnswer(line, out answerValue))
                {
                    // A label line with no stem before it still opens a draft. If no stem text
                    // ever arrives, AddDraft drops that draft because its title is empty.
                    if (current == null) current = new Draft { ExplicitType = activeType };
                    // An empty value such as a bare answer label still switches the mode, so the
                    // next plain line can supply the answer.
                    if (!string.IsNullOrWhiteSpace(answerValue)) current.AnswerLines.Add(answerValue);
                    mode = CaptureMode.Answer;
                    continue;
                }

                string analysisValue;
                if (TryReadAnalysis(line, out analysisValue))
                {
                    if (current == null) current = new Draft { ExplicitType = activeType };
                    if (!string.IsNullOrWhiteSpace(analysisValue)) current.AnalysisLines.Add(analysisValue);
                    mode = CaptureMode.Analysis;
                    continue;
                }

                string optionKey;
                string optionText;
                if (TryReadOption(line, out optionKey, out optionText))
                {
                    if (current == null) current = new Draft { ExplicitType = activeType };
                    current.Options.Add(new QuestionBankOption(optionKey, optionText));
                    mode = CaptureMode.Option;
                    continue;
                }

                QuestionBankQuestionType? inlineType;
                // A line like "【单选题】What is..." yields the stem "What is..." and an inline type
                // for the new draft.
                var cleaned = StripInlineType(RemoveQuestionNumber(line), out inlineType);
                // Once a draft holds an answer or analysis, any further plain line starts a new
                // question, even without a number. Analysis mode is the exception, so multi-line
                // explanations stay together.
                var startsNewQuestion = LooksLikeQuestionStart(line)
                    || (current != null && HasAnswerOrAnalysis(current) && mode != CaptureMode.Analysis);

                if (current == null || startsNewQuestion)
                {
                    AddDraft(result, current, activeType);
                    // An inline type overrides the section heading's type.
                    current = new Draft { ExplicitType = inlineType ?? activeType };
                    current.Lines.Add(cleaned);
                    mode = CaptureMode.Stem;
                    continue;
                }

                // This branch is reached only while the draft has no answer or analysis lines yet.
                // Example: a bare answer label followed by a line "B" stores "B" as the answer.
                if (mode == CaptureMode.Answer)
                {
                    current.AnswerLines.Add(line);
                    continue;
                }

                if (mode == CaptureMode.Analysis)
                {
                    current.AnalysisLines.Add(line);
                    continue;
                }

                // A plain line after an option is taken as wrapped text of the last option and
                // joined on with a newline.
                if (mode == CaptureMode.Option && current.Options.Count > 0)
                {
                    current.Options[current.Options.Count - 1].Text = AppendText(current.Options[current.Options.Count - 1].Text, line);
                    continue;
                }

                // In Stem mode, an unnumbered line extends the question text.
                current.Lines.Add(line);
            }

            AddDraft(result, current, activeType);
            return result;
        }

        /// <summary>
        /// Carriage returns and vertical tabs are both treated as line breaks. Empty entries are
        /// kept here and skipped by Parse.
        /// </summary>
        private static IEnumerable<string> SplitLines(string text)
        {
            return (text ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\v", "\n")
                .Split(new[] { '\n' }, StringSplitOptions.None);
        }

        /// <summary>
        /// Non-breaking spaces become ordinary spaces before trimming, so the regexes that follow
        /// see normal whitespace.
        /// </summary>
        private static string CleanLine(string line)
        {
            return (line ?? string.Empty)
                .Replace("\a", string.Empty)
                .Replace("\a", string.Empty)
                .Replace("\u00A0", " ")
                .Trim();
        }

        /// <summary>
        /// Nothing is added for a null draft or one whose cleaned title is blank. The type comes
        /// from the draft's own type first, then fallbackType, and inference only if both are null.
        /// </summary>
        private static void AddDraft(List<QuestionBankItem> result, Draft draft, QuestionBankQuestionType? fallbackType)
        {
            if (draft == null) return;

            // Blank stem lines are dropped. The joined text is cleaned again so any number or type
            // prefix at its start is removed from the title.
            var title = CleanTitle(string.Join(Environment.NewLine, draft.Lines.Where(x => !string.IsNullOrWhiteSpace(x))));
            if (string.IsNullOrWhiteSpace(title)) return;

            // Answer lines are concatenated with no separator before normalization, so "A" and "C"
            // become "AC".
            var answer = QuestionBankPaperBuilder.NormalizeAnswer(
                string.Join(string.Empty, draft.AnswerLines).Trim());

            var analysis = string.Join(Environment.NewLine, draft.AnalysisLines.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            var type = draft.ExplicitType ?? fallbackType ?? InferType(draft, title, answer);

            result.Add(new QuestionBankItem
            {
                Type = type,
                Title = title,
                Options = NormalizeOptions(draft.Options),
                Answer = answer,
                Analysis = analysis
            });
        }

        /// <summary>
        /// Options that are null or have blank text are skipped. A blank key gets a letter from the
        /// count of options kept so far, so the third kept option gets "C". Other keys are trimmed
        /// and upper-cased.
        /// </summary>
        private static List<QuestionBankOption> NormalizeOptions(IList<QuestionBankOption> options)
        {
            var result = new List<QuestionBankOption>();
            foreach (var option in options ?? new List<QuestionBankOption>())
            {
                if (option == null || string.IsNullOrWhiteSpace(option.Text)) continue;
                var key = string.IsNullOrWhiteSpace(option.Key)
                    ? ((char)('A' + result.Count)).ToString()
                    : option.Key.Trim().ToUpperInvariant();
                result.Add(new QuestionBankOption(key, option.Text.Trim()));
            }
            return result;
        }

        /// <summary>
        /// Checks run in a fixed order: true/false options first, then choice questions by
        /// answer-letter count, then blank markers in the title, and ShortAnswer otherwise.
        /// Example: four options with answer "AC" count 2 letters and give MultipleChoice; answer
        /// "B" or no answer gives SingleChoice.
        /// </summary>
        private static QuestionBankQuestionType InferType(Draft draft, string title, string answer)
        {
            var options = NormalizeOptions(draft.Options);
            if (LooksLikeJudgement(options, answer)) return QuestionBankQuestionType.Judgement;
            if (options.Count > 0)
            {
                return CountAnswerLetters(answer) <= 1
                    ? QuestionBankQuestionType.SingleChoice
                    : QuestionBankQuestionType.MultipleChoice;
            }
            // A run of four underscores, or an empty pair of full-width or ASCII parentheses,
            // marks a fill-in blank.
            if ((title ?? string.Empty).Contains("____") || (title ?? string.Empty).Contains("（）") || (title ?? string.Empty).Contains("()"))
            {
                return QuestionBankQuestionType.FillBlank;
            }
            return QuestionBankQuestionType.ShortAnswer;
        }

        /// <summary>
        /// Applies only when there are exactly two options. The result is true when their combined
        /// text contains both words of either listed pair, or when the answer equals one of the
        /// four listed words.
        /// </summary>
        private static bool LooksLikeJudgement(IList<QuestionBankOption> options, string answer)
        {
            if (options == null || options.Count != 2) return false;
            var joined = string.Join(string.Empty, options.Select(x => x.Text ?? string.Empty));
            if (joined.Contains("正确") && joined.Contains("错误")) return true;
            if (joined.Contains("对") && joined.Contains("错")) return true;
            return string.Equals(answer, "正确", StringComparison.OrdinalIgnoreCase)
                || string.Equals(answer, "错误", StringComparison.OrdinalIgnoreCase)
                || string.Equals(answer, "对", StringComparison.OrdinalIgnoreCase)
                || string.Equals(answer, "错", StringComparison.OrdinalIgnoreCase);
        }

        private static int CountAnswerLetters(string answer)
        {
            if (string.IsNullOrWhiteSpace(answer)) return 0;
            // Letters A–H are counted after upper-casing, so "a,c" counts 2. Other characters are
            // ignored.
            return Regex.Matches(answer.ToUpperInvariant(), "[A-H]").Count;
        }

        /// <summary>
        /// A leading question number is removed first, so "一、单选题" is checked as "单选题". A match
        /// needs either the whole line to be a type name, or the line to end in a full type name
        /// after a separator or whitespace. Short forms without "题" count only as the whole line.
        /// On false, the out value means nothing.
        /// </summary>
        private static bool TryParseTypeHeading(string line, out QuestionBankQuestionType type)
        {
            type = QuestionBankQuestionType.ShortAnswer;
            var value = RemoveQuestionNumber(line);
            if (Regex.IsMatch(value, @"^(判断题|判断|是非题)$") || Regex.IsMatch(value, @"[、：:\s](判断题|是非题)$"))
            {
                type = QuestionBankQuestionType.Judgement;
                return true;
            }
            if (Regex.IsMatch(value, @"^(单选题|单项选择题|单选|单项选择)$") || Regex.IsMatch(value, @"[、：:\s](单选题|单项选择题)$"))
            {
                type = QuestionBankQuestionType.SingleChoice;
                return true;
            }
            if (Regex.IsMatch(value, @"^(多选题|多项选择题|多选|多项选择)$") || Regex.IsMatch(value, @"[、：:\s](多选题|多项选择题)$"))
            {
                type = QuestionBankQuestionType.MultipleChoice;
                return true;
            }
            if (Regex.IsMatch(value, @"^(填空题|填空)$") || Regex.IsMatch(value, @"[、：:\s](填空题)$"))
            {
                type = QuestionBankQuestionType.FillBlank;
                return true;
            }
            if (Regex.IsMatch(value, @"^(问答题|简答题|问答|简答)$") || Regex.IsMatch(value, @"[、：:\s](问答题|简答题)$"))
            {
                type = QuestionBankQuestionType.ShortAnswer;
                return true;
            }
            return false;
        }

        private static string StripInlineType(string value, out QuestionBankQuestionType? type)
        {
            type = null;
            var text = value ?? string.Empty;
            // Accepts an optional opening bracket of any listed kind, a type name, an optional
            // closing bracket and an optional separator. Group 2 is the rest of the text.
            var match = Regex.Match(text, @"^\s*[\[【\(（]?\s*(判断题|是非题|单选题|单项选择题|多选题|多项选择题|填空题|问答题|简答题)\s*[\]】\)）]?\s*[：:\.、]?\s*(.*)$");
            // Without a match the text is returned trimmed and the type stays null.
            if (!match.Success) return text.Trim();
            type = QuestionBankPaperBuilder.ParseType(match.Groups[1].Value);
            return match.Groups[2].Value.Trim();
        }

        private static bool TryReadOption(string line, out string key, out string text)
        {
            key = string.Empty;
            text = string.Empty;
            // The first pattern needs a letter A–H followed by a closing delimiter, with an
            // optional opening parenthesis, so "(b) text" gives key "B". The fallback accepts a
            // letter followed only by whitespace, as in "C  text".
            var m = Regex.Match(line ?? string.Empty, @"^\s*[\(（]?\s*([A-Ha-h])\s*[\)）\.．、:：]\s*(.+)$");
            if (!m.Success)
            {
                m = Regex.Match(line ?? string.Empty, @"^\s*([A-Ha-h])\s+(.+)$");
            }
            if (!m.Success) return false;
            key = m.Groups[1].Value.ToUpperInvariant();
            text = m.Groups[2].Value.Trim();
            // Returns false when the option text trims to nothing, so the line is handled later as
            // plain text.
            return !string.IsNullOrWhiteSpace(text);
        }

        private static bool TryReadAnswer(string line, out string value)
        {
            value = string.Empty;
            // A colon, half-width or full-width, is required after the label. The value may be
            // empty.
            var m = Regex.Match(line ?? string.Empty, @"^\s*[\[【]?\s*(参考答案|正确答案|标准答案|答案|答)\s*[\]】]?\s*[:：]\s*(.*)$");
            if (!m.Success) return false;
            value = m.Groups[2].Value.Trim();
            return true;
        }

        private static bool TryReadAnalysis(string line, out string value)
        {
            value = string.Empty;
            // As with answers, the colon is required, so a stem that merely begins with one of
            // these words is not taken as analysis.
            var m = Regex.Match(line ?? string.Empty, @"^\s*[\[【]?\s*(答案解析|试题解析|参考解析|解析|解答|说明)\s*[\]】]?\s*[:：]\s*(.*)$");
            if (!m.Success) return false;
            value = m.Groups[2].Value.Trim();
            return true;
        }

        private static bool LooksLikeQuestionStart(string line)
        {
            var value = line ?? string.Empty;
            string tmpKey;
            string tmpText;
            string tmpAnswer;
            // Option and label lines are excluded first, so they are never treated as numbered
            // stems.
            if (TryReadOption(value, out tmpKey, out tmpText) || TryReadAnswer(value, out tmpAnswer) || TryReadAnalysis(value, out tmpAnswer))
            {
                return false;
            }
            // Matches forms such as "3.", "3)", "第3题：" and "12、".
            if (Regex.IsMatch(value, @"^\s*(第\s*)?\d+\s*(题)?[\.．、:：\)]")) return true;
            if (Regex.IsMatch(value, @"^\s*[\(（]\s*\d+\s*[\)）]")) return true;
            if (Regex.IsMatch(value, @"^\s*[一二三四五六七八九十百]+[、\.．:：]")) return true;
            // A leading type name, bracketed or not, also counts as the start of a question.
            return Regex.IsMatch(value, @"^\s*[\[【\(（]?\s*(判断题|是非题|单选题|单项选择题|多选题|多项选择题|填空题|问答题|简答题)");
        }

        /// <summary>
        /// Each pattern removes at most one prefix from the start, in order. Example: "（12） text"
        /// becomes "text".
        /// </summary>
        private static string RemoveQuestionNumber(string line)
        {
            var text = line ?? string.Empty;
            text = Regex.Replace(text, @"^\s*第\s*\d+\s*题\s*[\.．、:：]?\s*", string.Empty);
            text = Regex.Replace(text, @"^\s*\d+\s*[\.．、:：\)]\s*", string.Empty);
            text = Regex.Replace(text, @"^\s*[\(（]\s*\d+\s*[\)）]\s*", string.Empty);
            text = Regex.Replace(text, @"^\s*[一二三四五六七八九十百]+\s*[、\.．:：]\s*", string.Empty);
            return text.Trim();
        }

        private static string CleanTitle(string title)
        {
            QuestionBankQuestionType? inlineType;
            // The inline type is discarded here, because the draft's type was already set from its
            // first line.
            var cleaned = StripInlineType(RemoveQuestionNumber(title), out inlineType);
            return cleaned.Trim();
        }

        private static bool HasAnswerOrAnalysis(Draft draft)
        {
            return draft != null && (draft.AnswerLines.Count > 0 || draft.AnalysisLines.Count > 0);
        }

        /// <summary>
        /// Blank parts are not joined, so no stray empty line is added.
        /// </summary>
        private static string AppendText(string current, string next)
        {
            if (string.IsNullOrWhiteSpace(current)) return (next ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(next)) return current.Trim();
            return current.Trim() + Environment.NewLine + next.Trim();
        }

        /// <summary>
        /// Holds the pieces of one question while it is being read. The lists are created in the
        /// constructor and never replaced, so callers only add to them.
        /// </summary>
        private class Draft
        {
            public Draft()
            {
                Lines = new List<string>();
                Options = new List<QuestionBankOption>();
                AnswerLines = new List<string>();
                AnalysisLines = new List<string>();
            }

            public QuestionBankQuestionType? ExplicitType { get; set; }
            public List<string> Lines { get; private set; }
            public List<QuestionBankOption> Options { get; private set; }
            public List<string> AnswerLines { get; private set; }
            public List<string> AnalysisLines { get; private set; }
        }

        /// <summary>
        /// Says which part of the current draft an unlabeled continuation line is added to.
        /// </summary>
        private enum CaptureMode
        {
            Stem,
            Option,
            Answer,
            Analysis
        }
    }
}
