/*
 * Five question kinds with implicit values, Judgement being 0 through ShortAnswer as 4, so
 * reordering members changes their numbers.
 */
namespace Miravik.Word.Component.QuestionBank
{
    /// <summary>
    /// 题库题目类型
    /// </summary>
    public enum QuestionBankQuestionType
    {
        Judgement,
        SingleChoice,
        MultipleChoice,
        FillBlank,
        ShortAnswer
    }
}
