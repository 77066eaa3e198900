/*
 * Holds the outcome of a signing-block column formatting run: success, whether it came from the
 * selection, how many paired fields were handled and a message for the user, built through two
 * factory methods.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Miravik.Common;
using Miravik.Word.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public class SigningBlockColumnFormatResult
    {
        public bool Success { get; set; }
        public bool FromSelection { get; set; }
        public int PairCount { get; set; }
        public string Message { get; set; }

        public static SigningBlockColumnFormatResult SuccessResult(int pairCount, bool fromSelection)
        {
            return new SigningBlockColumnFormatResult
            {
                Success = true,
                FromSelection = fromSelection,
                PairCount = pairCount,
                Message = "已完成签署区分栏，共处理 " + pairCount + " 组成对字段。"
            };
        }

        /// <summary>
        /// Failed results keep FromSelection false and PairCount at 0.
        /// </summary>
        public static SigningBlockColumnFormatResult Fail(string message)
        {
            return new SigningBlockColumnFormatResult
            {
                Success = false,
                Message = message
            };
        }
    }
}
