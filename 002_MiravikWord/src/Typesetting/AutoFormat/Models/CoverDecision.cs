/*
 * Four cover decisions; None is zero and therefore the default value.
 */
namespace Miravik.Word.Typesetting.AutoFormat.Models
{
 public enum CoverDecision
 {
 None,
 StandaloneCover,
 CoverBlock,
 PossibleCover
 }
}
