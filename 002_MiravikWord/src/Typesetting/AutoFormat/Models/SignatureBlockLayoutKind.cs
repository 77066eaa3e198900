/*
 * Four signature block layouts; None is zero and therefore the default value.
 */
namespace Miravik.Word.Typesetting.AutoFormat.Models
{
 public enum SignatureBlockLayoutKind
 {
 None,
 Single,
 DualColumn,
 PreserveTabs
 }
}
