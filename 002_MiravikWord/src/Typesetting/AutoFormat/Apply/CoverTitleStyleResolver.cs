/*
 * Picks the formatting for a cover-page title paragraph. If a paragraph in the CoverMiddleBlock
 * role has more than 12 Han characters, the "CoverTitle" configuration is cloned with the
 * "CoverProjectName" typography through StyleApplier. The result may then be cloned again with the
 * paragraph's font size scale. ResolveCoverMiddleBlockApplyConfig is the entry point: it looks up
 * the project-name style, takes the text from the analysis or the live paragraph, and calls
 * BuildEffectiveCoverTitleConfig. RequiresLongCoverTitleFontOverride reports whether a long
 * title's configured size really differs from the project-name size.
 */
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    /// <summary>
    /// 封面页「题目」段落样式解析：长标题等命中封面题目时沿用「项目名称」字号，
    /// 其余字体与样式名仍按「题目」配置应用。
    /// </summary>
    public static class CoverTitleStyleResolver
    {
        /// <summary>封面题目汉字数超过此值后，字号沿用项目名称样式。</summary>
        public const int CoverTitleLongHanCharacterThreshold = 12;

        /// <summary>FormatTemplate.Styles 中「题目」样式键。</summary>
        public const string CoverTitleStyleKey = "CoverTitle";

        /// <summary>FormatTemplate.Styles 中「项目名称」样式键。</summary>
        public const string CoverProjectNameStyleKey = "CoverProjectName";

        /// <summary>
        /// Counts only characters in the two ranges IsHanCharacter checks, so Latin letters, digits
        /// and punctuation don't count. For example, "第一章Intro" gives 3.
        /// </summary>
        public static int CountHanCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            var count = 0;
            foreach (var c in text)
            {
                if (IsHanCharacter(c))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// 封面中部块（含识别为题目的段落）字数超过阈值时，应沿用项目名称的字符级样式配置。
        /// </summary>
        public static bool ShouldUseProjectNameFontSizeForCoverTitle(
            ParagraphRole role,
            string paragraphText)
        {
            if (role != ParagraphRole.CoverMiddleBlock)
            {
                return false;
            }

            // The comparison is strict: 13 Han characters switch to the project-name size and 12
            // do not.
            return CountHanCharacters(paragraphText) > CoverTitleLongHanCharacterThreshold;
        }

        /// <summary>
        /// 长标题封面：项目名称的「字体 / 字号」须压过 Title 模板误写值（与样式段字号不一致时）。
        /// </summary>
        public static bool RequiresLongCoverTitleFontOverride(
            ParagraphRole role,
            string paragraphText,
            FormatStyle coverTitleConfig,
            FormatStyle coverProjectNameConfig)
        {
            if (coverTitleConfig == null || coverProjectNameConfig == null)
            {
                return false;
            }

            // A project-name style without a positive size can't be used as an override, so none
            // is reported.
            if (coverProjectNameConfig.FontSize <= 0f)
            {
                return false;
            }

            if (!ShouldUseProjectNameFontSizeForCoverTitle(role, paragraphText))
            {
                return false;
            }

            // Sizes within 0.000001 of each other count as equal, so no override is reported for
            // float rounding noise.
            return System.Math.Abs(coverTitleConfig.FontSize - coverProjectNameConfig.FontSize) > 0.000001f;
        }

        /// <summary>
        /// 按字号比例缩放标题配置（长标题封面仍先锚定项目名称样式）。
        /// </summary>
        public static FormatStyle BuildEffectiveCoverTitleConfig(
            string paragraphText,
            FormatStyle coverTitleConfig,
            FormatStyle coverProjectNameConfig,
            double fontSizeScale)
        {
            if (coverTitleConfig == null)
            {
                return null;
            }

            FormatStyle cfg = coverTitleConfig;
            // CoverMiddleBlock is passed as a fixed value, so here only the Han character count
            // and a positive project-name size decide the switch.
            if (ShouldUseProjectNameFontSizeForCoverTitle(ParagraphRole.CoverMiddleBlock, paragraphText) &&
                coverProjectNameConfig != null &&
                coverProjectNameConfig.FontSize > 0f)
            {
                cfg = StyleApplier.CloneWithCoverProjectNameTypography(coverTitleConfig, coverProjectNameConfig);
            }

            // A scale of 0 or less, or one within 0.000001 of 1, leaves cfg as it is. A value such
            // as 0.9 produces a scaled clone.
            if (fontSizeScale > 0d && System.Math.Abs(fontSizeScale - 1d) > 0.000001d)
            {
                cfg = StyleApplier.CloneWithScaledFontSize(cfg, fontSizeScale);
            }

            return cfg;
        }

        public static FormatStyle ResolveCoverMiddleBlockApplyConfig(
            ParagraphAnalysis paragraph,
            System.Collections.Generic.Dictionary<string, FormatStyle> styles,
            FormatStyle coverTitleConfig,
            Microsoft.Office.Interop.Word.Paragraph liveParagraph = null)
        {
            // Without analysis data the title configuration is returned unchanged.
            if (paragraph == null)
            {
                return coverTitleConfig;
            }

            FormatStyle coverProjectNameConfig = null;
            if (styles != null)
            {
                styles.TryGetValue(CoverProjectNameStyleKey, out coverProjectNameConfig);
            }

            var paragraphText = ResolveParagraphTextForCoverTitle(paragraph, liveParagraph);
            return BuildEffectiveCoverTitleConfig(
                paragraphText,
                coverTitleConfig,
                coverProjectNameConfig,
                paragraph.FontSizeScale);
        }

        public static string ResolveParagraphTextForCoverTitle(
            ParagraphAnalysis paragraph,
            Microsoft.Office.Interop.Word.Paragraph liveParagraph)
        {
            // Analysis text takes priority. The live paragraph is read only when that text is null
            // or whitespace.
            if (paragraph != null && !string.IsNullOrWhiteSpace(paragraph.Text))
            {
                return paragraph.Text;
            }

            if (liveParagraph != null)
            {
                return Detection.DocumentStructureAnalyzer.SafeGetParagraphText(liveParagraph);
            }

            return string.Empty;
        }

        /// <summary>
        /// Tests single UTF-16 chars, so Han characters outside the Basic Multilingual Plane, which
        /// are stored as surrogate pairs, are not counted.
        /// </summary>
        private static bool IsHanCharacter(char c)
        {
            // CJK 统一汉字及扩展 A
            return (c >= '\u4E00' && c <= '\u9FFF') ||
                   (c >= '\u3400' && c <= '\u4DBF');
        }
    }
}
