/*
 * Builds a read-only diagnostic snapshot of one Word paragraph and turns it into single-line log
 * strings. TryCapture fills a ParagraphFormatSnapshot with the paragraph's effective indents,
 * spacing, alignment, line spacing and style name. It also records the linked style's own
 * first-line indent, the template's expected indent and StyleApplier's template comparison. Last,
 * it adds a Latin/digit text summary and a three-point font sample. FormatIndentLine renders the
 * format part and FormatFullLine appends the text and font parts, so the snapshot should come from
 * TryCapture first.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Apply;
using Miravik.Word.Typesetting.AutoFormat.Detection;
using Miravik.Word.Typesetting.AutoFormat.Models;
using WordApp = Microsoft.Office.Interop.Word;

namespace Miravik.Word.Typesetting.AutoFormat.Common
{
    /// <summary>
    /// 段落排版“纯诊断”快照：只读不改。
    /// 
    /// 用途：记录段落的有效缩进、间距、对齐、行距、段落样式及其样式定义的首行缩进，
    /// 与模板期望的首行缩进对照，并附带本段文本中西文/数字的分布与段首/段中/段末的字体采样，
    /// 便于在日志中定位“模板首行缩进不生效”“西文/数字字体显示异常”等问题。
    /// 原理：Paragraph.Format.* 读出的是已合并段落样式/继承后的有效值。
    /// </summary>
    public sealed class ParagraphFormatSnapshot
    {
        /// <summary>是否成功抓到快照（false 表示读格式失败）。</summary>
        public bool Captured;

        /// <summary>Paragraph.Format.CharacterUnitFirstLineIndent（首行缩进：字符）。</summary>
        public float CharUnitFirstLineIndent;

        /// <summary>Paragraph.Format.FirstLineIndent（首行缩进：磅，有效值）。</summary>
        public float FirstLineIndentPt;

        /// <summary>左缩进（磅）。</summary>
        public float LeftIndentPt;

        /// <summary>右缩进（磅）。</summary>
        public float RightIndentPt;

        /// <summary>段前间距（磅）。</summary>
        public float SpaceBeforePt;

        /// <summary>段后间距（磅）。</summary>
        public float SpaceAfterPt;

        /// <summary>对齐方式（Alignment 枚举名）。</summary>
        public string Alignment = "-";

        /// <summary>行距规则（LineSpacingRule 枚举名）。</summary>
        public string LineSpacingRule = "-";

        /// <summary>行距值（磅或倍数，依规则而定）。</summary>
        public float LineSpacingValue;

        /// <summary>段落关联样式名。</summary>
        public string ParagraphStyleLocal = "-";

        /// <summary>所关联样式定义自身的 FirstLineIndent（磅，Style 级别）。</summary>
        public float StyleFirstLineIndentPt;

        /// <summary>所关联样式定义自身的 CharacterUnitFirstLineIndent（Style 级别）。</summary>
        public float StyleCharUnitFirstLineIndent;

        /// <summary>当前配置（模板）规定的首行缩进（字符）。</summary>
        public double TemplateFirstLineIndentChars;

        /// <summary>段落首行缩进与模板规定不符 → true。</summary>
        public bool IndentDiffersFromTemplate;

        /// <summary>本段文本里的西文/数字分布摘要。</summary>
        public string LatinTextSummary = "-";

        /// <summary>段首/段中/段末 三点 Font 采样。</summary>
        public string FontAtPositions = "-";
    }

    /// <summary>把"段落快照"格式化成日志里一行能看懂的诊断串；只做读取，绝不改文档。</summary>
    public static class ParagraphFormatDiagnostics
    {
        /// <summary>
        /// Always returns a new snapshot, even on false, so callers can format it without a null
        /// check; Captured then stays false and the formatters print the failure marker. All reads
        /// share one try, so the first interop failure abandons the rest and leaves the remaining
        /// fields at their defaults of 0 or "-".
        /// </summary>
        public static bool TryCapture(WordApp.Paragraph paragraph, FormatStyle templateConfig, out ParagraphFormatSnapshot snapshot)
        {
            snapshot = new ParagraphFormatSnapshot();
            if (paragraph == null)
            {
                return false;
            }

            try
            {
                WordApp.ParagraphFormat pf = paragraph.Format;
                snapshot.CharUnitFirstLineIndent = pf.CharacterUnitFirstLineIndent;
                snapshot.FirstLineIndentPt = pf.FirstLineIndent;
                snapshot.LeftIndentPt = pf.LeftIndent;
                snapshot.RightIndentPt = pf.RightIndent;
                snapshot.SpaceBeforePt = pf.SpaceBefore;
                snapshot.SpaceAfterPt = pf.SpaceAfter;
                snapshot.LineSpacingValue = pf.LineSpacing;
                snapshot.Alignment = pf.Alignment.ToString();
                snapshot.LineSpacingRule = pf.LineSpacingRule.ToString();
                snapshot.ParagraphStyleLocal = DocumentStructureAnalyzer.SafeGetParagraphStyleName(paragraph) ?? "-";
                TryReadLinkedStyleIndent(paragraph, out snapshot.StyleCharUnitFirstLineIndent, out snapshot.StyleFirstLineIndentPt);
                // Without a template the expected indent stays 0, but the comparison below still
                // receives the null config.
                if (templateConfig != null)
                {
                    snapshot.TemplateFirstLineIndentChars = templateConfig.FirstLineIndentChars;
                }

                snapshot.IndentDiffersFromTemplate = StyleApplier.ParagraphFirstLineIndentDiffersFromTemplate(paragraph, templateConfig);
                snapshot.LatinTextSummary = AnalyzeLatinInParagraphText(paragraph);
                snapshot.FontAtPositions = AnalyzeFontAtKeyPositions(paragraph);
                snapshot.Captured = true;
                return true;
            }
            catch
            {
                // 读取失败（如段落引用已失效）则返回 false。
                return false;
            }
        }

        /// <summary>从段落所关联的命名样式读出 Style 级首行缩进（磅、字符），读不到就留 0。只读，不改任何东西。</summary>
        private static void TryReadLinkedStyleIndent(WordApp.Paragraph paragraph, out float charUnit, out float pointsPt)
        {
            charUnit = 0f;
            pointsPt = 0f;
            if (paragraph == null) { return; }
            try
            {
                // paragraph.Style is an untyped object. The as-cast yields null for anything that
                // is not a Style, and both outputs then stay 0.
                WordApp.Style style = paragraph.Style as WordApp.Style;
                if (style == null) { return; }
                WordApp.ParagraphFormat spf = style.ParagraphFormat;
                charUnit = spf.CharacterUnitFirstLineIndent;
                pointsPt = spf.FirstLineIndent;
            }
            catch
            {
                // 读不到也不处理：保持 0。
            }
        }

        /// <summary>统计本段文本里 拉丁字母/数字 出现位置与分布。只读，不改任何东西。</summary>
        public static string AnalyzeLatinInParagraphText(WordApp.Paragraph paragraph)
        {
            return AnalyzeLatinInText(SafeGetParagraphText(paragraph));
        }

        public static string AnalyzeLatinInText(string text)
        {
            // Empty input returns only the Latin count, without the digit field that the other
            // results carry.
            if (string.IsNullOrEmpty(text))
            {
                return "西文=0";
            }

            int latinCount = 0;
            int digitCount = 0;
            int firstLatin = -1;
            int lastLatin = -1;

            // Only ASCII A–Z/a–z count as Latin and only ASCII 0–9 as digits; full-width letters
            // and digits are ignored. Positions are zero-based indexes into the given text.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool isLatinAz = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
                bool isDigit = c >= '0' && c <= '9';
                if (isLatinAz)
                {
                    latinCount++;
                    if (firstLatin < 0)
                    {
                        firstLatin = i;
                    }
                    lastLatin = i;
                }
                else if (isDigit)
                {
                    digitCount++;
                }
            }

            if (latinCount == 0 && digitCount == 0)
            {
                return "西文=0|数字=0";
            }

            // The value stays 无 when the text has digits but no letters.
            string distribution = "无";
            if (latinCount > 0)
            {
                // Nearness is measured from the first and last non-whitespace characters, with a
                // tolerance of two characters. For "Hi 你好 2024" the letters are at 0 and 1, left
                // is 0 and right is 9. So nearStart holds (0 <= 2) but nearEnd does not (1 < 7).
                // The result is 西文=2|数字=4|首现@0|末现@1|分布=偏段首.
                int left = 0;
                while (left < text.Length && char.IsWhiteSpace(text[left])) { left++; }
                int right = text.Length - 1;
                while (right >= left && char.IsWhiteSpace(text[right])) { right--; }
                bool nearStart = firstLatin <= left + 2;
                bool nearEnd = lastLatin >= right - 2;
                if (nearStart && nearEnd)
                {
                    distribution = "段首且段末";
                }
                else if (nearStart)
                {
                    distribution = "偏段首";
                }
                else if (nearEnd)
                {
                    distribution = "偏段末";
                }
                else
                {
                    distribution = "段中(非首尾)";
                }
            }

            return "西文=" + latinCount +
                   "|数字=" + digitCount +
                   "|首现@" + (firstLatin >= 0 ? firstLatin.ToString() : "-") +
                   "|末现@" + (lastLatin >= 0 ? lastLatin.ToString() : "-") +
                   "|分布=" + distribution;
        }

        /// <summary>逐个 Character 的采样（段首/段中/段末）：读出实际 Font（NameFarEast + Name）。只读不改。</summary>
        public static string AnalyzeFontAtKeyPositions(WordApp.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return "-";
            }

            try
            {
                WordApp.Range range = paragraph.Range;
                int charCount = range.Characters.Count;
                if (charCount <= 0)
                {
                    return "空段";
                }

                // Characters is 1-based, so the samples are character 1, character charCount/2 (at
                // least 1) and the last character. For 7 characters that is 1, 3 and 7, and for a
                // single character all three samples read the same one. The paragraph range ends
                // with its mark, so the tail sample shows the mark's font.
                int middle = Math.Max(1, charCount / 2);
                int tail = charCount;

                string startFarEast = SafeFontName(range.Characters[1].Font.NameFarEast);
                string startAscii = SafeFontName(range.Characters[1].Font.Name);
                string middleFarEast = SafeFontName(range.Characters[middle].Font.NameFarEast);
                string middleAscii = SafeFontName(range.Characters[middle].Font.Name);
                string tailFarEast = SafeFontName(range.Characters[tail].Font.NameFarEast);
                string tailAscii = SafeFontName(range.Characters[tail].Font.Name);

                return "首[中=" + startFarEast + ",西=" + startAscii + "]" +
                       " 中[中=" + middleFarEast + ",西=" + middleAscii + "]" +
                       " 末[中=" + tailFarEast + ",西=" + tailAscii + "]";
            }
            catch
            {
                return "(读字体失败)";
            }
        }

        /// <summary>把快照浓缩成日志一行。</summary>
        public static string FormatIndentLine(ParagraphFormatSnapshot snap)
        {
            if (snap == null || !snap.Captured)
            {
                return "格式快照=失败";
            }

            // Numbers use the "0.##" format, so 21 prints as 21, 10.5 as 10.5 and 3.333 as 3.33.
            // The final flag prints as True or False.
            return "首行缩进字符=" + snap.CharUnitFirstLineIndent.ToString("0.##") +
                   "|首行缩进磅=" + snap.FirstLineIndentPt.ToString("0.##") +
                   "|左缩进磅=" + snap.LeftIndentPt.ToString("0.##") +
                   "|右缩进磅=" + snap.RightIndentPt.ToString("0.##") +
                   "|段前磅=" + snap.SpaceBeforePt.ToString("0.##") +
                   "|段后磅=" + snap.SpaceAfterPt.ToString("0.##") +
                   "|对齐=" + snap.Alignment +
                   "|行距=" + snap.LineSpacingRule + "/" + snap.LineSpacingValue.ToString("0.##") +
                   "|段样式=" + snap.ParagraphStyleLocal +
                   "|样式定义首行字符=" + snap.StyleCharUnitFirstLineIndent.ToString("0.##") +
                   "|样式定义首行磅=" + snap.StyleFirstLineIndentPt.ToString("0.##") +
                   "|模板期望首行字符=" + snap.TemplateFirstLineIndentChars.ToString("0.##") +
                   "|与模板首行差=" + snap.IndentDiffersFromTemplate;
        }

        /// <summary>把缩进快照 + 文本/字体采样一起写进日志串里。</summary>
        public static string FormatFullLine(ParagraphFormatSnapshot snap)
        {
            if (snap == null || !snap.Captured)
            {
                return "格式快照=失败";
            }

            // The Captured check is repeated here so an uncaptured snapshot yields only the
            // failure marker, not the marker followed by empty text and font parts.
            return FormatIndentLine(snap) + " | " + snap.LatinTextSummary + " | 字体采样=" + snap.FontAtPositions;
        }

        private static string SafeGetParagraphText(WordApp.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return string.Empty;
            }

            try
            {
                string text = paragraph.Range.Text ?? string.Empty;
                // Drops a single trailing paragraph mark (\r) or cell-end character (\a), so the
                // mark is not counted and does not shift positions. Only one character is removed.
                if (text.EndsWith("\r", StringComparison.Ordinal) || text.EndsWith("\a", StringComparison.Ordinal))
                {
                    text = text.Substring(0, text.Length - 1);
                }
                return text;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string SafeFontName(object nameObj)
        {
            // Font names arrive as object. Anything that is not a non-blank string, including
            // null, becomes the (空) placeholder, and real names are trimmed.
            string name = nameObj as string;
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }
            return "(空)";
        }
    }
}
