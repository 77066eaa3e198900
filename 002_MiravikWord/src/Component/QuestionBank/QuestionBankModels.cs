/*
 * Plain data types for the question bank. An item carries its type, title, answer and analysis,
 * plus lists of lettered options, tag names and image references; other types hold tag records,
 * paper-generation settings and random-selection requests. Constructors create every list and
 * dictionary, so callers such as the Excel importer can add to them without null checks.
 */
using System;
using System.Collections.Generic;

namespace Miravik.Word.Component.QuestionBank
{
    /// <summary>
    /// One answer choice; the Excel importer sets Key to a letter from A to E according to the
    /// option column it came from.
    /// </summary>
    public class QuestionBankOption
    {
        public QuestionBankOption()
        {
        }

        public QuestionBankOption(string key, string text)
        {
            Key = key;
            Text = text;
        }

        public string Key { get; set; }
        public string Text { get; set; }
    }

    public class QuestionBankTag
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public int SortOrder { get; set; }
        public int GroupOrder { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// RelativePath may be rooted or relative to the QuestionBank data folder, and ResolveImagePath
    /// handles both. The importer sets Order to 0 for its single stem image.
    /// </summary>
    public class QuestionBankImage
    {
        public string RelativePath { get; set; }
        public string FileName { get; set; }
        public int Order { get; set; }
    }

    public class QuestionBankItem
    {
        public QuestionBankItem()
        {
            Options = new List<QuestionBankOption>();
            Tags = new List<string>();
            Images = new List<QuestionBankImage>();
        }

        public long Id { get; set; }
        public QuestionBankQuestionType Type { get; set; }
        public string Title { get; set; }
        public string StemNote { get; set; }
        public List<QuestionBankOption> Options { get; set; }
        public string Answer { get; set; }
        public string Analysis { get; set; }
        public List<string> Tags { get; set; }
        public List<QuestionBankImage> Images { get; set; }
        public bool IsFavorite { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public class QuestionBankPaperOptions
    {
        /// <summary>
        /// The answer section and analysis default to on, with the analysis colour given as a hex
        /// string; the other flags start false and RandomSeed starts null.
        /// </summary>
        public QuestionBankPaperOptions()
        {
            IncludeAnswerSection = true;
            IncludeAnswerAnalysis = true;
            AnswerAnalysisColor = "#8B0000";
        }

        public bool ShuffleChoiceOptions { get; set; }
        public bool IncludeAnswerSection { get; set; }
        public bool IncludeAnswerAnalysis { get; set; }
        public bool AnswerBelowQuestion { get; set; }
        public bool AnalysisBelowQuestion { get; set; }
        public string AnswerAnalysisColor { get; set; }
        public int? RandomSeed { get; set; }
    }

    public class QuestionBankRandomRequest
    {
        /// <summary>
        /// All three collections start empty rather than null.
        /// </summary>
        public QuestionBankRandomRequest()
        {
            Types = new List<QuestionBankQuestionType>();
            Tags = new List<string>();
            Counts = new Dictionary<QuestionBankQuestionType, int>();
        }

        public List<QuestionBankQuestionType> Types { get; set; }
        public List<string> Tags { get; set; }
        public Dictionary<QuestionBankQuestionType, int> Counts { get; set; }
        public bool ShuffleChoiceOptions { get; set; }
    }
}
