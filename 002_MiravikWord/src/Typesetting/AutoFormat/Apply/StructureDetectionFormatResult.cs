/*
 * Reports the outcome of structure detection and formatting, with separate counts of titles,
 * subtitles and four heading levels plus a user-facing message; failures are built through Fail or
 * FromException.
 */
using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Miravik.Common;
using Miravik.Word.Common;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public sealed class StructureDetectionFormatResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int TitleCount { get; set; }
        public int SubtitleCount { get; set; }
        public int Heading1Count { get; set; }
        public int Heading2Count { get; set; }
        public int Heading3Count { get; set; }
        public int Heading4Count { get; set; }
        /// <summary>
        /// Sum of the four heading levels only; titles and subtitles are not included.
        /// </summary>
        public int HeadingCount => Heading1Count + Heading2Count + Heading3Count + Heading4Count;

        public static StructureDetectionFormatResult Fail(string message)
        {
            return new StructureDetectionFormatResult
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(message) ? "执行失败。" : message
            };
        }

        public static StructureDetectionFormatResult FromException(string actionName, Exception ex)
        {
            // Joins the action name with the failure wording and the exception message, using
            // default text when the action name is blank or the exception is null.
            return Fail((string.IsNullOrWhiteSpace(actionName) ? "执行失败" : actionName + "失败") + "：" + (ex == null ? "未知错误" : ex.Message));
        }
    }
}
