/*
 * Seven numbering pattern kinds, with None as the zero default value.
 */
namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
 public enum NumberingPatternKind
 {
 None,
 ArabicNested,
 ChineseIdeographic,
 ChineseParenthesized,
 ArabicParenthesized,
 ChapterSection,
 ArabicTrailing
 }
}
