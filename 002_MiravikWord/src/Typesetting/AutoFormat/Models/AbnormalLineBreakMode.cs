/*
 * Four modes; Off is a second name for None, so both are zero and compare equal.
 */
namespace Miravik.Word.Typesetting.AutoFormat.Models
{
 public enum AbnormalLineBreakMode
 {
 None,
 Off = None,
 Smart,
 ConvertToParagraph,
 MergeText
 }
}
