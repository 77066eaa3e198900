/*
 * Maps text, punctuation, paragraph and numbering commands onto TextProcessor,
 * StandardPunctuationWordExecutor, ParagraphIndent, ParagraphManager and NumberingTextConverter
 * through RunAsync, or through Run for the one void command. The methods that take onlySelection
 * forward it unchanged into their lambda, so the decision about whether to fall back to the whole
 * document is made in TextProcessor. The other commands take no argument. Every error code equals
 * its wrapper's method name, including DelWhitespace, whose target is
 * TextProcessor.RemoveWhitespace.
 */
using Miravik.Word.Component;
using Miravik.Word.Controls.ChineseGovDocs;
using System.Threading.Tasks;

namespace Miravik.Word.Controls
{
    /// <summary>
    /// 文本、段落与编号：交给 TextProcessor、ParagraphManager、ParagraphIndent、NumberingTextConverter。
    /// onlySelection 为 false 时，没有选中内容则处理全文。
    /// </summary>
    public static partial class RFunction
    {
        #region 空格与段落清理

        /// <summary>中英文间加空格</summary>
        public static Task AddSpaceCnEn(bool onlySelection)
        {
            // onlySelection is captured by the lambda and read when RunAsync invokes the delegate;
            // being a value parameter, it cannot change in the meantime.
            return RunAsync("AddSpaceCnEn", "中英文间加空格", () => TextProcessor.AddSpaceCnEn(onlySelection));
        }

        /// <summary>删除空白段落</summary>
        public static Task RemoveEmptyParas(bool onlySelection)
        {
            return RunAsync("RemoveEmptyParas", "删除空白段落", () => TextProcessor.RemoveEmptyParas(onlySelection));
        }

        /// <summary>删除空白字符</summary>
        public static Task DelWhitespace(bool onlySelection)
        {
            // The error code stays DelWhitespace although the call goes to
            // TextProcessor.RemoveWhitespace, so renaming either side leaves the other untouched.
            return RunAsync("DelWhitespace", "删除空白字符", () => TextProcessor.RemoveWhitespace(onlySelection));
        }

        /// <summary>删除半角空格</summary>
        public static Task RemoveHalfWidthSpaces(bool onlySelection)
        {
            return RunAsync("RemoveHalfWidthSpaces", "删除半角空格", () => TextProcessor.RemoveHalfWidthSpaces(onlySelection));
        }

        /// <summary>删除超链接（保留文字）</summary>
        public static Task RemoveHyperlinks(bool onlySelection)
        {
            // The summary says link text is kept; that behaviour lives entirely in
            // TextProcessor.RemoveHyperlinks, as this wrapper only forwards onlySelection.
            return RunAsync("RemoveHyperlinks", "删除超链接", () => TextProcessor.RemoveHyperlinks(onlySelection));
        }

        #endregion

        #region 标点与文本

        /// <summary>英文标点转中文标点</summary>
        public static Task ConvertPunctuationEnToCn(bool onlySelection)
        {
            return RunAsync("ConvertPunctuationEnToCn", "英文标点转中文", () => TextProcessor.ConvertPunctuationEnToCn(onlySelection));
        }

        /// <summary>中文标点转英文标点</summary>
        public static Task ConvertPunctuationCnToEn(bool onlySelection)
        {
            return RunAsync("ConvertPunctuationCnToEn", "中文标点转英文", () => TextProcessor.ConvertPunctuationCnToEn(onlySelection));
        }

        /// <summary>标点规范</summary>
        public static void StandardPunctuation()
        {
            // The only synchronous entry point in this file: punctuation standardization goes
            // through Run to StandardPunctuationWordExecutor.Execute rather than to TextProcessor.
            Run("StandardPunctuation", "标点规范", StandardPunctuationWordExecutor.Execute);
        }

        /// <summary>合并断行</summary>
        public static Task ReflowLines()
        {
            // ReflowLines and the text commands after it take no onlySelection argument, so any
            // scope rule for them is inside TextProcessor.
            return RunAsync("ReflowLines", "合并断行", () => TextProcessor.ReflowLines());
        }

        /// <summary>换行符转段落</summary>
        public static Task ConvertLineBreaksToParagraphs()
        {
            return RunAsync("ConvertLineBreaksToParagraphs", "换行符转段落", () => TextProcessor.ConvertLineBreaksToParagraphs());
        }

        /// <summary>[n] 转 〔n〕</summary>
        public static Task ReplaceBracketsSquareToRound()
        {
            return RunAsync("ReplaceBracketsSquareToRound", "方括号转六角括号", () => TextProcessor.ReplaceBracketsSquareToRound());
        }

        /// <summary>【n】 转 〔n〕</summary>
        public static Task ReplaceBracketsDoubleSquareToRound()
        {
            return RunAsync("ReplaceBracketsDoubleSquareToRound", "黑括号转六角括号", () => TextProcessor.ReplaceBracketsDoubleSquareToRound());
        }

        /// <summary>数字转带圈数字</summary>
        public static Task ConvertNumberToCircledNumber()
        {
            // Passed as a method group, unlike the lambda-wrapped TextProcessor calls above, so
            // its signature must match RunAsync's delegate type directly.
            return RunAsync("ConvertNumberToCircledNumber", "数字转带圈数字", TextProcessor.ConvertNumberToCircledNumber);
        }

        #endregion

        #region 段落与编号

        /// <summary>中文缩进（首行缩进 2 字符）</summary>
        public static Task ApplyDefaultParagraphIndent()
        {
            // Uses the ForSelection variant of ParagraphIndent, and the 2-character amount named
            // in the summary is set there, not here.
            return RunAsync("ApplyDefaultParagraphIndent", "中文缩进", ParagraphIndent.ApplyDefaultParagraphIndentForSelection);
        }

        /// <summary>段落顶格</summary>
        public static Task ApplySelectedParagraphNoIndent()
        {
            return RunAsync("ApplySelectedParagraphNoIndent", "段落顶格", () => ParagraphManager.ApplySelectedParagraphNoIndent());
        }

        /// <summary>段前分页</summary>
        public static Task ConvertParaPageBreakBefore()
        {
            // Method group, while ApplySelectedParagraphNoIndent above is lambda-wrapped; both are
            // ParagraphManager calls with no scope argument.
            return RunAsync("ConvertParaPageBreakBefore", "段前分页", ParagraphManager.ConvertParaPageBreakBefore);
        }

        /// <summary>编号转文本</summary>
        public static Task ConvertNumberingToText()
        {
            // ConvertNumberingToText and ConvertTextToNumbering are two independent
            // NumberingTextConverter calls; this file does not guarantee that one exactly reverses
            // the other.
            return RunAsync("ConvertNumberingToText", "编号转文本", () => NumberingTextConverter.ConvertNumberingToText());
        }

        /// <summary>文本转编号</summary>
        public static Task ConvertTextToNumbering()
        {
            return RunAsync("ConvertTextToNumbering", "文本转编号", () => NumberingTextConverter.ConvertTextToNumbering());
        }

        #endregion
    }
}
