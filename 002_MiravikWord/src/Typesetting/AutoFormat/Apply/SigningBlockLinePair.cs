/*
 * Holds the left and right text of one line in a signing block.
 */
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public class SigningBlockLinePair
    {
        public string LeftText { get; set; }
        public string RightText { get; set; }
    }
}
