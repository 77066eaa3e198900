/*
 * Reformats numbered text by splitting it into lines. "digit、" is first normalised to "digit.". A
 * line break is then inserted before each number-and-dot marker, or each run of CJK characters
 * followed by a dot, except at the very start. Blank lines are removed last. A separate method
 * strips all line-break characters.
 */
using System;
using System.Text.RegularExpressions;
using Miravik.Common;

namespace Miravik.Controls
{
    public class TextProcessor
    {
        /// <summary>
        /// 将输入的文本按照指定的正则表达式进行处理
        /// </summary>
        /// <param name="input">需要处理的输入文本</param>
        /// <returns>处理后的文本字符串</returns>
        public static string SegmentText(string input)
        {
            // Any exception, including ArgumentNullException from a null input, is logged and
            // turns into a null return. Callers must handle null.
            try
            {
                // 将标点符号"、"替换为"."，用于统一编号格式
                string replacedInput = Regex.Replace(input, @"(\d)、", "$1.");

                // 定义正则表达式模式，用于匹配文本中的特定段落开始部分
                string pattern = @"(?<!^)(?=\b\d+[.．]\s?|\b[\u4e00-\u9fa5]+[.．]|\b\d+[.．])";

                // 使用正则表达式替换匹配到的文本，添加换行符进行分段
                string outputText = Regex.Replace(replacedInput, pattern, "\n");

                // 移除可能存在的空行
                string text = Regex.Replace(outputText, @"^\s*$\r?\n", string.Empty, RegexOptions.Multiline);

                // For "1.苹果 2.香蕉" the break goes before "2", giving "1.苹果 \n2.香蕉". The space stays
                // at the end of the first line.
                return text;
            }
            catch (Exception ex)
            {
                // 记录重新排版流程的异常，返回空结果
                LogHelper.Info("文本处理失败，返回空结果: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 移除文本中的换行符
        /// </summary>
        /// <param name="input">需要处理的包含换行符的输入文本</param>
        /// <returns>已去除换行符的文本字符串</returns>
        public static string RemoveLineBreaks(string input)
        {
            // Also removes the vertical tab \v. A null input throws instead of returning null.
            return Regex.Replace(input, @"(\r\n|\n|\r|\v)", "");
        }
    }
}
