/*
 * Builds a plain-text exam paper from question-bank items without changing the caller's items,
 * since every question is cloned before it is touched. PrepareQuestions copies each question and,
 * when asked, shuffles choice options through RemapOptions, which renumbers keys and rewrites the
 * answer to match. BuildPaperText then groups the prepared copies by type in a fixed order and
 * writes each section's numbered questions. After the questions it can write a second pass of
 * answers and analysis, depending on where the options place them. The options object is only
 * read, never stored, so each call is independent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Miravik.Word.Component.QuestionBank
{
    /// <summary>
    /// 根据题库输出设置生成试卷，不修改原始题库数据。
    /// </summary>
    public static class QuestionBankPaperBuilder
    {
        /// <summary>
        /// Fixed output order of sections; GroupByType walks this array, so a question whose Type
        /// is not listed here is not written to the paper.
        /// </summary>
        private static readonly QuestionBankQuestionType[] TypeOrder = new[]
        {
            QuestionBankQuestionType.Judgement,
            QuestionBankQuestionType.SingleChoice,
            QuestionBankQuestionType.MultipleChoice,
            QuestionBankQuestionType.FillBlank,
            QuestionBankQuestionType.ShortAnswer
        };

        /// <summary>
        /// Returns a new question whose options follow newOrder, where newOrder[i] is the old index
        /// placed at position i; keys are reassigned A, B, C… by new position and the answer is
        /// translated to the new keys.
        /// </summary>
        public static QuestionBankItem RemapOptions(QuestionBankItem question, int[] newOrder)
        {
            if (question == null) throw new ArgumentNullException("question");
            if (newOrder == null) throw new ArgumentNullException("newOrder");
            // A null Options list is rejected here too, so the permutation must cover exactly
            // every existing option.
            if (question.Options == null || newOrder.Length != question.Options.Count)
            {
                throw new ArgumentException("选项顺序数量必须与选项数量一致。");
            }

            // Works on copies so the source question's options are never mutated.
            var oldOptions = question.Options.Select(CloneOption).ToList();
            var seenIndexes = new HashSet<int>();
            var newOptions = new List<QuestionBankOption>();
            // Case-insensitive so an answer letter matches its option key whatever its case; if
            // two options share a key, the later one's mapping wins.
            var oldKeyToNewKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            for (int newIndex = 0; newIndex < newOrder.Length; newIndex++)
            {
                int oldIndex = newOrder[newIndex];
                // HashSet.Add returns false on a repeat, so this one test rejects out-of-range and
                // duplicate indexes and makes newOrder a true permutation.
                if (oldIndex < 0 || oldIndex >= oldOptions.Count || !seenIndexes.Add(oldIndex))
                {
                    throw new ArgumentException("选项顺序包含无效或重复的索引。");
                }

                string newKey = ToOptionKey(newIndex);
                var option = oldOptions[oldIndex];
                if (!string.IsNullOrWhiteSpace(option.Key))
                {
                    oldKeyToNewKey[option.Key.Trim()] = newKey;
                }
                newOptions.Add(new QuestionBankOption(newKey, option.Text));
            }

            var result = CloneQuestion(question);
            result.Options = newOptions;
            // Example: options A–D with newOrder [2,0,1,3] map old C→A, A→B, B→C, D→D, so answer
            // "AC" becomes B and A, then sorted to "AB".
            result.Answer = RemapAnswer(question.Answer, oldKeyToNewKey);
            return result;
        }

        /// <summary>
        /// Null inputs become empty defaults, so an empty list yields an empty string. Section
        /// numbering restarts at one for the answer part, so its headings line up with the question
        /// sections.
        /// </summary>
        public static string BuildPaperText(IList<QuestionBankItem> questions, QuestionBankPaperOptions options)
        {
            options = options ?? new QuestionBankPaperOptions();
            var prepared = PrepareQuestions(questions ?? new List<QuestionBankItem>(), options);
            var builder = new StringBuilder();

            int sectionIndex = 1;
            foreach (var group in GroupByType(prepared))
            {
                AppendLine(builder, ToChineseSection(sectionIndex++) + "、" + GetTypeTitle(group.Key));
                int index = 1;
                foreach (var question in group.Value)
                {
                    AppendQuestionBody(builder, index++, question, options);
                }

                AppendLine(builder, string.Empty);
            }

            // Needs both the explicit answer-section flag and at least one answer or analysis that
            // was not already printed under its question.
            if (options.IncludeAnswerSection && ShouldAppendFinalAnswerSection(prepared, options))
            {
                AppendLine(builder, "参考答案");
                sectionIndex = 1;
                foreach (var group in GroupByType(prepared))
                {
                    AppendLine(builder, ToChineseSection(sectionIndex++) + "、" + GetTypeTitle(group.Key));
                    int index = 1;
                    foreach (var question in group.Value)
                    {
                        AppendAnswer(builder, index++, question, options);
                    }

                    AppendLine(builder, string.Empty);
                }
            }

            // Removes the trailing blank line left after the last section.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Clones every input in order and optionally shuffles choice options. A single Random
        /// serves all questions, so with a fixed seed the result also depends on input order.
        /// </summary>
        public static List<QuestionBankItem> PrepareQuestions(IList<QuestionBankItem> questions, QuestionBankPaperOptions options)
        {
            options = options ?? new QuestionBankPaperOptions();
            // A seed makes the shuffle reproducible; without one each call differs.
            var random = options.RandomSeed.HasValue ? new Random(options.RandomSeed.Value) : new Random();
            var prepared = new List<QuestionBankItem>();

            foreach (var source in questions ?? new List<QuestionBankItem>())
            {
                var question = CloneQuestion(source);
                // Only single- and multiple-choice questions with at least two options are
                // shuffled; the others pass through as plain clones.
                if (options.ShuffleChoiceOptions && IsChoiceType(question.Type) && question.Options != null && question.Options.Count > 1)
                {
                    // Sorting indexes by random keys yields a random permutation of 0..Count-1,
                    // which RemapOptions accepts.
                    var order = Enumerable.Range(0, question.Options.Count).OrderBy(_ => random.Next()).ToArray();
                    question = RemapOptions(question, order);
                }

                prepared.Add(question);
            }

            return prepared;
        }

        /// <summary>
        /// Keeps only the image with the lowest Order among those with a non-blank path, copied
        /// with Order reset to 0. OrderBy is stable, so ties keep the first in input order; no
        /// usable image gives an empty list.
        /// </summary>
        public static List<QuestionBankImage> NormalizeStemImages(IEnumerable<QuestionBankImage> images)
        {
            var first = (images ?? new List<QuestionBankImage>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.RelativePath))
                .OrderBy(x => x.Order)
                .FirstOrDefault();

            if (first == null)
            {
                return new List<QuestionBankImage>();
            }

            return new List<QuestionBankImage>
            {
                new QuestionBankImage
                {
                    RelativePath = first.RelativePath,
                    FileName = first.FileName,
                    Order = 0
                }
            };
        }

        public static string GetTypeTitle(QuestionBankQuestionType type)
        {
            switch (type)
            {
                case QuestionBankQuestionType.Judgement:
                    return "判断题";
                case QuestionBankQuestionType.SingleChoice:
                    return "单选题";
                case QuestionBankQuestionType.MultipleChoice:
                    return "多选题";
                case QuestionBankQuestionType.FillBlank:
                    return "填空题";
                case QuestionBankQuestionType.ShortAnswer:
                    return "问答题";
                default:
                    return "其他题";
            }
        }

        /// <summary>
        /// Accepts the short and long spellings of each type name after trimming.
        /// </summary>
        public static QuestionBankQuestionType ParseType(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text == "判断题") return QuestionBankQuestionType.Judgement;
            if (text == "单选题" || text == "单项选择题") return QuestionBankQuestionType.SingleChoice;
            if (text == "多选题" || text == "多项选择题") return QuestionBankQuestionType.MultipleChoice;
            if (text == "填空题" || text == "横向填空") return QuestionBankQuestionType.FillBlank;
            if (text == "问答题" || text == "简答题") return QuestionBankQuestionType.ShortAnswer;
            // Any unrecognised or empty text falls back to ShortAnswer.
            return QuestionBankQuestionType.ShortAnswer;
        }

        /// <summary>
        /// Strips the literal _x000D_ token and line breaks, then uppercases. Text made only of
        /// letters A–H and listed separators collapses to the bare letters.
        /// </summary>
        public static string NormalizeAnswer(string answer)
        {
            var text = (answer ?? string.Empty)
                .Replace("_x000D_", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Trim();

            var upper = text.ToUpperInvariant();
            if (LooksLikeChoiceAnswer(upper))
            {
                // Example: " a、c " becomes "A、C", passes the check, and returns "AC"; text with
                // any other character is returned uppercased but otherwise intact.
                var keys = Regex.Matches(upper, "[A-H]").Cast<Match>().Select(x => x.Value);
                return string.Concat(keys);
            }

            return upper;
        }

        /// <summary>
        /// Requires at least one letter A–H and that every character be such a letter, whitespace,
        /// or one of the ASCII or full-width punctuation marks in the class.
        /// </summary>
        private static bool LooksLikeChoiceAnswer(string answer)
        {
            if (string.IsNullOrWhiteSpace(answer)) return false;
            if (!Regex.IsMatch(answer, "[A-H]")) return false;
            return Regex.IsMatch(answer, "^[A-H\\s\\.,，。．、;；:：/\\\\|()\\[\\]{}（）【】]+$");
        }

        /// <summary>
        /// Yields a group for each type in TypeOrder that has questions, keeping input order within
        /// a group; empty types get no section.
        /// </summary>
        private static IEnumerable<KeyValuePair<QuestionBankQuestionType, List<QuestionBankItem>>> GroupByType(List<QuestionBankItem> questions)
        {
            foreach (var type in TypeOrder)
            {
                var items = questions.Where(q => q.Type == type).ToList();
                if (items.Count > 0)
                {
                    yield return new KeyValuePair<QuestionBankQuestionType, List<QuestionBankItem>>(type, items);
                }
            }
        }

        /// <summary>
        /// Writes the numbered stem, an optional note, and each option with non-blank text. Answer
        /// and analysis lines appear here only when analysis output is on and their below-question
        /// flags are set.
        /// </summary>
        private static void AppendQuestionBody(StringBuilder builder, int index, QuestionBankItem question, QuestionBankPaperOptions options)
        {
            AppendLine(builder, index + ". " + CleanText(question.Title));

            if (!string.IsNullOrWhiteSpace(question.StemNote))
            {
                AppendLine(builder, CleanText(question.StemNote));
            }

            if (question.Options != null)
            {
                foreach (var option in question.Options.Where(x => !string.IsNullOrWhiteSpace(x.Text)))
                {
                    AppendLine(builder, option.Key + ". " + CleanText(option.Text));
                }
            }

            if (options != null && options.IncludeAnswerAnalysis)
            {
                if (options.AnswerBelowQuestion)
                {
                    AppendLine(builder, "答案：" + GetAnswerText(question) + ";");
                }

                if (options.AnalysisBelowQuestion && !string.IsNullOrWhiteSpace(question.Analysis))
                {
                    AppendLine(builder, "解析：" + CleanText(question.Analysis));
                }
            }
        }

        /// <summary>
        /// Writes only what was not placed under the question; when both flags are set, parts stays
        /// empty and no line is written.
        /// </summary>
        private static void AppendAnswer(StringBuilder builder, int index, QuestionBankItem question, QuestionBankPaperOptions options)
        {
            var parts = new List<string>();
            if (!options.AnswerBelowQuestion)
            {
                parts.Add(GetAnswerText(question));
            }

            if (!options.AnalysisBelowQuestion)
            {
                var analysis = CleanText(question.Analysis);
                if (!string.IsNullOrWhiteSpace(analysis))
                {
                    parts.Add("解析：" + analysis);
                }
            }

            if (parts.Count > 0)
            {
                // Answer and analysis are joined with a full-width period after the question
                // number.
                AppendLine(builder, index + ". " + string.Join("。", parts));
            }
        }

        /// <summary>
        /// True when analysis output is on and answers are not under questions, or when analysis is
        /// not under questions and at least one question has analysis text.
        /// </summary>
        private static bool ShouldAppendFinalAnswerSection(IList<QuestionBankItem> questions, QuestionBankPaperOptions options)
        {
            if (options == null || !options.IncludeAnswerAnalysis) return false;
            if (!options.AnswerBelowQuestion) return true;
            if (!options.AnalysisBelowQuestion)
            {
                return (questions ?? new List<QuestionBankItem>()).Any(q => !string.IsNullOrWhiteSpace(q.Analysis));
            }

            return false;
        }

        /// <summary>
        /// Shows a fixed placeholder when the normalized answer is empty.
        /// </summary>
        private static string GetAnswerText(QuestionBankItem question)
        {
            var normalized = NormalizeAnswer(question == null ? string.Empty : question.Answer);
            return string.IsNullOrWhiteSpace(normalized) ? "未设置答案" : normalized;
        }

        /// <summary>
        /// Normalizes first, so only single characters can match old keys; characters with no
        /// mapping are dropped.
        /// </summary>
        private static string RemapAnswer(string answer, Dictionary<string, string> oldKeyToNewKey)
        {
            var normalized = NormalizeAnswer(answer);
            if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;

            var keys = new List<string>();
            foreach (char ch in normalized)
            {
                var key = ch.ToString();
                if (oldKeyToNewKey.ContainsKey(key))
                {
                    keys.Add(oldKeyToNewKey[key]);
                }
            }

            // If nothing maps, as with a text answer, the normalized answer is kept unchanged.
            if (keys.Count == 0) return normalized;
            // Duplicates are removed and keys sorted, so multiple-choice answers read in key
            // order.
            return string.Concat(keys.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
        }

        private static bool IsChoiceType(QuestionBankQuestionType type)
        {
            return type == QuestionBankQuestionType.SingleChoice || type == QuestionBankQuestionType.MultipleChoice;
        }

        /// <summary>
        /// Maps 0 to "A", 1 to "B", and so on by character code.
        /// </summary>
        private static string ToOptionKey(int index)
        {
            return ((char)('A' + index)).ToString();
        }

        /// <summary>
        /// Chinese numerals cover one to five, matching the five types in TypeOrder; larger values
        /// fall back to digits.
        /// </summary>
        private static string ToChineseSection(int index)
        {
            switch (index)
            {
                case 1: return "一";
                case 2: return "二";
                case 3: return "三";
                case 4: return "四";
                case 5: return "五";
                default: return index.ToString();
            }
        }

        /// <summary>
        /// Unlike NormalizeAnswer, line breaks are kept and unified to "\n" so multi-line text
        /// survives.
        /// </summary>
        private static string CleanText(string value)
        {
            return (value ?? string.Empty)
                .Replace("_x000D_", string.Empty)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Trim();
        }

        /// <summary>
        /// Null is written as an empty line; the platform newline is used.
        /// </summary>
        private static void AppendLine(StringBuilder builder, string value)
        {
            builder.Append(value ?? string.Empty);
            builder.Append(Environment.NewLine);
        }

        private static QuestionBankOption CloneOption(QuestionBankOption option)
        {
            return option == null ? new QuestionBankOption() : new QuestionBankOption(option.Key, option.Text);
        }

        private static QuestionBankItem CloneQuestion(QuestionBankItem question)
        {
            if (question == null) return new QuestionBankItem();
            // Copies scalars and makes new lists for options and tags. Images go through
            // NormalizeStemImages, so a clone carries at most one image. A null source yields an
            // empty item.
            return new QuestionBankItem
            {
                Id = question.Id,
                Type = question.Type,
                Title = question.Title,
                StemNote = question.StemNote,
                Options = question.Options == null ? new List<QuestionBankOption>() : question.Options.Select(CloneOption).ToList(),
                Answer = question.Answer,
                Analysis = question.Analysis,
                Tags = question.Tags == null ? new List<string>() : new List<string>(question.Tags),
                Images = NormalizeStemImages(question.Images),
                IsFavorite = question.IsFavorite,
                CreatedAt = question.CreatedAt,
                UpdatedAt = question.UpdatedAt
            };
        }

        /// <summary>
        /// Copies path, file name and order into a new image, or returns a default image for null.
        /// </summary>
        private static QuestionBankImage CloneImage(QuestionBankImage image)
        {
            return image == null
                ? new QuestionBankImage()
                : new QuestionBankImage
                {
                    RelativePath = image.RelativePath,
                    FileName = image.FileName,
                    Order = image.Order
                };
        }
    }
}
