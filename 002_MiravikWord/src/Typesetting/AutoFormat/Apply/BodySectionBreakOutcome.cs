/*
 * Four section-break outcomes; NotApplicable is zero and therefore the default value.
 */
namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
 public enum BodySectionBreakOutcome
 {
 NotApplicable,
 AlreadyAtSectionStart,
 InsertedBeforeBodyParagraph,
 InsertedAtEndOfFrontMatter
 }
}
