namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Miravik.Common;
    using Miravik.Word.Typesetting.AutoFormat.Common;
    using Miravik.Word.Typesetting.AutoFormat.Detection;
    using Microsoft.Office.Interop.Word;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Miravik.Word.Typesetting.AutoFormat.Models;

    /// <summary>
    /// 负责将检索到的格式模板参数应用到各个段落或样式中。
    /// </summary>
    public static partial class StyleApplier
    {
        /// <summary>1 厘米 = 1/2.54 英寸，英寸换算为磅需要乘 72。</summary>
        public const double PointsPerCentimeter = 28.3464567;

        /// <summary>1 行 ≈ 12 磅。</summary>
        public const double PointsPerLine = 12.0;

        /// <summary>
        /// Multiplies by PointsPerCentimeter (72 / 2.54). For example, 8 cm × 28.3464567 ≈ 226.77
        /// points, which is the fallback left indent that GetSignatureRegionLeftIndent returns when
        /// it cannot read the page setup.
        /// </summary>
        public static float CentimetersToPoints(double centimeters)
        {
            return (float)(centimeters * PointsPerCentimeter);
        }

        /// <summary>字符缩进换算为磅（按 1×字号）。</summary>
        public static float CharsToPoints(double chars, float fontSize)
        {
            // One character of indent equals one em at the given font size. For example, 2
            // characters at 16 pt give 32 pt. No fallback is applied when fontSize is 0, so the
            // result is then 0.
            return (float)(chars * fontSize);
        }

        /// <summary>行距换算为磅（1 行 ≈ 12 磅）。</summary>
        public static float LinesToPoints(double lines)
        {
            // Template SpaceBefore and SpaceAfter values are stored in lines and pass through here
            // before being written or compared. For example, 0.5 lines becomes 6 pt and 1 line
            // becomes 12 pt.
            return (float)(lines * PointsPerLine);
        }

        /// <summary>
        /// 按模板行距规则写入段落格式。
        /// 1.5 倍：WdLineSpacing.wdLineSpace1pt5（=1）
        /// 1 倍：wdLineSpaceSingle（=0）
        /// 2 倍：wdLineSpaceDouble（=2）
        /// 其他：wdLineSpaceMultiple（=5），LineSpacing = 行距倍数 × 字号（字号缺省按 12 磅）
        /// </summary>
        private static void ApplyLineSpacingToParagraphFormat(ParagraphFormat pf, double lineSpacing, float fontSizePt)
        {
            // A missing format object or a non-positive multiple leaves the paragraph's existing
            // line spacing untouched. A template that leaves LineSpacing at 0 therefore never
            // overrides the document.
            if (pf == null || lineSpacing <= 0)
            {
                return;
            }

            // Each named rule is tested with a 0.001 tolerance, so 1.4995 still selects the
            // 1.5-line rule. These three branches set only the rule and never write LineSpacing.
            // ParagraphSpacingDiffersFromTemplate classifies values the same way, so the writer
            // and the checker agree.
            if (Math.Abs(lineSpacing - 1.5) < 0.001)
            {
                pf.LineSpacingRule = WdLineSpacing.wdLineSpace1pt5;
                return;
            }

            if (Math.Abs(lineSpacing - 1.0) < 0.001)
            {
                pf.LineSpacingRule = WdLineSpacing.wdLineSpaceSingle;
                return;
            }

            if (Math.Abs(lineSpacing - 2.0) < 0.001)
            {
                pf.LineSpacingRule = WdLineSpacing.wdLineSpaceDouble;
                return;
            }

            // Any other multiple uses the "multiple" rule, and LineSpacing is then given in points
            // as multiple × font size. For example, 1.25 at 16 pt gives 20 pt. With no font size,
            // 12 pt is assumed, so 1.25 gives 15 pt. ParagraphSpacingDiffersFromTemplate computes
            // the same product when it checks the result.
            pf.LineSpacingRule = WdLineSpacing.wdLineSpaceMultiple;
            float fontSize = fontSizePt > 0 ? fontSizePt : 12f;
            pf.LineSpacing = (float)(lineSpacing * fontSize);
        }

        /// <summary>
        /// Writes the first-line indent in character units, so the indent follows the font size
        /// instead of being a fixed point distance. A value of 0 clears both the character-unit and
        /// the point indent.
        /// </summary>
        private static void ApplyFirstLineIndentToParagraphFormat(ParagraphFormat pf, double firstLineIndentChars)
        {
            if (pf == null)
            {
                return;
            }

            try
            {
                // Values within 0.001 of zero are treated as "no indent". Both properties are
                // cleared so that neither a leftover character-unit indent nor a leftover point
                // indent survives.
                if (Math.Abs(firstLineIndentChars) < 0.001)
                {
                    pf.CharacterUnitFirstLineIndent = 0f;
                    pf.FirstLineIndent = 0f;
                }
                else
                {
                    // FirstLineIndent is zeroed before CharacterUnitFirstLineIndent is written, so
                    // the character-unit value is the last one written to the paragraph.
                    pf.FirstLineIndent = 0f;
                    pf.CharacterUnitFirstLineIndent = (float)firstLineIndentChars;
                }
            }
            catch
            {
                // If writing the character-unit indent throws, the method switches to a point
                // indent computed with PointsPerLine per character. For example, 2 characters
                // become 24 pt. TryReadParagraphFirstLineIndentChars divides by the same constant,
                // so such a paragraph reads back as 2 characters.
                pf.CharacterUnitFirstLineIndent = 0f;
                pf.FirstLineIndent = (float)(firstLineIndentChars * PointsPerLine);
            }
        }

        /// <summary>
        /// Always writes zero left and right indents, whatever the template holds.
        /// ParagraphSideIndentDiffersFromTemplate likewise treats any indent beyond 1 pt as a
        /// mismatch, so the checker and this writer share the same zero target.
        /// </summary>
        private static void ApplySideIndentsToParagraphFormat(ParagraphFormat pf)
        {
            if (pf == null)
            {
                return;
            }

            pf.LeftIndent = 0f;
            pf.RightIndent = 0f;
        }

        /// <summary>
        /// Matching is case-insensitive after trimming, so " Center " gives centered. A null,
        /// empty, "left" or unrecognized value all give left alignment. Because of this, a template
        /// without an alignment still enforces left alignment wherever this result is written or
        /// compared.
        /// </summary>
        public static WdParagraphAlignment ConvertAlignment(string alignment)
        {
            switch ((alignment ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "center":
                    return WdParagraphAlignment.wdAlignParagraphCenter;
                case "right":
                    return WdParagraphAlignment.wdAlignParagraphRight;
                case "justify":
                    return WdParagraphAlignment.wdAlignParagraphJustify;
                default:
                    return WdParagraphAlignment.wdAlignParagraphLeft;
            }
        }

        /// <summary>
        /// 把 FormatStyle 中声明的 OutlineLevel 转换为 WdOutlineLevel。
        /// 1-9 → 对应的 wdOutlineLevel1 ~ 9；其他值 → wdOutlineLevelBodyText。
        /// </summary>
        public static WdOutlineLevel ConvertOutlineLevel(int outlineLevel)
        {
            // The values 1–9 are cast directly, because WdOutlineLevel's wdOutlineLevel1–9 members
            // have the numeric values 1–9. Zero, negative values and values of 10 or more all
            // become body-text level.
            if (outlineLevel >= 1 && outlineLevel <= 9)
            {
                return (WdOutlineLevel)outlineLevel;
            }

            return WdOutlineLevel.wdOutlineLevelBodyText;
        }

        /// <summary>
        /// Accepts English ids and their Chinese equivalents, with or without a space before the
        /// heading digit. Input is trimmed, but the comparison is case-sensitive, so "heading 1" is
        /// not recognized. Headings 5 and deeper, and any unknown id, return null.
        /// </summary>
        public static WdBuiltinStyle? GetBuiltInStyle(string styleId)
        {
            switch ((styleId ?? string.Empty).Trim())
            {
                case "Normal":
                case "正文":
                    return WdBuiltinStyle.wdStyleNormal;
                case "标题":
                case "Title":
                    return WdBuiltinStyle.wdStyleTitle;
                case "Subtitle":
                case "副标题":
                    return WdBuiltinStyle.wdStyleSubtitle;
                case "标题1":
                case "Heading 1":
                case "标题 1":
                    return WdBuiltinStyle.wdStyleHeading1;
                case "标题2":
                case "Heading 2":
                case "标题 2":
                    return WdBuiltinStyle.wdStyleHeading2;
                case "标题3":
                case "Heading 3":
                case "标题 3":
                    return WdBuiltinStyle.wdStyleHeading3;
                case "标题4":
                case "Heading 4":
                case "标题 4":
                    return WdBuiltinStyle.wdStyleHeading4;
                default:
                    return null;
            }
        }

        public static Dictionary<string, Style> BuildStyleMap(Document doc, Dictionary<string, FormatStyle> styles)
        {
            // The map ignores case, so later lookups such as "heading 1" find the style registered
            // as "Heading 1". Null input yields an empty map rather than null.
            Dictionary<string, Style> map = new Dictionary<string, Style>(StringComparer.OrdinalIgnoreCase);
            if (doc == null || styles == null)
            {
                return map;
            }

            // Each template entry is resolved to a Word style through GetWordStyle. Entries that
            // resolve to null add no aliases and are skipped.
            foreach (KeyValuePair<string, FormatStyle> item in styles)
            {
                Style style = GetWordStyle(doc, item.Key, item.Value);
                if (style == null)
                {
                    continue;
                }

                // Aliases are registered in this order: template key, StyleId, StyleName, then the
                // style's NameLocal. AddAlias keeps the first style registered for a name, so if
                // two entries share a StyleName, the entry enumerated first owns that alias.
                AddAlias(map, item.Key, style);
                AddAlias(map, item.Value != null ? item.Value.StyleId : null, style);
                AddAlias(map, item.Value != null ? item.Value.StyleName : null, style);
                // Reading NameLocal is a COM call that can throw. A failure here only drops this
                // one alias; the aliases already added for the entry are kept.
                try
                {
                    AddAlias(map, style.NameLocal, style);
                }
                catch
                {
                }
            }

            return map;
        }

        /// <summary>
        /// 复制一份按比例缩放字号的样式参数（缩放后字号不小于 6 磅）。
        /// </summary>
        public static FormatStyle CloneWithScaledFontSize(FormatStyle original, double scale)
        {
            if (original == null)
            {
                return null;
            }

            // A non-positive scale, or a scale within 1e-6 of 1, returns the same instance rather
            // than a copy, so callers receive the shared template object in that case.
            if (scale <= 0 || Math.Abs(scale - 1.0) < 1e-6)
            {
                return original;
            }

            // The scaled size is clamped to a 6 pt floor. For example, 16 pt × 0.5 = 8 pt is kept,
            // while 16 pt × 0.3 = 4.8 pt becomes 6 pt.
            float scaled = (float)(original.FontSize * scale);
            if (scaled < 6f)
            {
                scaled = 6f;
            }

            // Only the properties listed in this initializer are carried into the new object;
            // every one except FontSize is copied unchanged.
            return new FormatStyle
            {
                StyleId = original.StyleId,
                StyleName = original.StyleName,
                FontName = original.FontName,
                FontNameLatin = original.FontNameLatin,
                FontSize = scaled,
                Bold = original.Bold,
                Italic = original.Italic,
                FontColor = original.FontColor,
                Alignment = original.Alignment,
                FirstLineIndentChars = original.FirstLineIndentChars,
                SpaceBefore = original.SpaceBefore,
                SpaceAfter = original.SpaceAfter,
                LineSpacing = original.LineSpacing,
                OutlineLevel = original.OutlineLevel
            };
        }

        /// <summary>复制一份将字号替换为指定值的样式参数。</summary>
        public static FormatStyle CloneWithReplacedFontSize(FormatStyle original, float fontSize)
        {
            if (original == null)
            {
                return null;
            }

            // A non-positive replacement size means "keep the template size", and the original
            // instance is returned.
            if (fontSize <= 0f)
            {
                return original;
            }

            // If the size is already equal within 1e-6, the original instance is returned instead
            // of an identical copy.
            if (Math.Abs(original.FontSize - fontSize) < 1e-6f)
            {
                return original;
            }

            return new FormatStyle
            {
                StyleId = original.StyleId,
                StyleName = original.StyleName,
                FontName = original.FontName,
                FontNameLatin = original.FontNameLatin,
                FontSize = fontSize,
                Bold = original.Bold,
                Italic = original.Italic,
                FontColor = original.FontColor,
                Alignment = original.Alignment,
                FirstLineIndentChars = original.FirstLineIndentChars,
                SpaceBefore = original.SpaceBefore,
                SpaceAfter = original.SpaceAfter,
                LineSpacing = original.LineSpacing,
                OutlineLevel = original.OutlineLevel
            };
        }

        /// <summary>
        /// 在封面标题模板参数基础上，用 CoverProjectName 模板的字号与段距、行距覆盖。
        /// </summary>
        public static FormatStyle CloneWithCoverProjectNameTypography(FormatStyle coverTitleConfig, FormatStyle coverProjectNameConfig)
        {
            // Without a cover title configuration there is nothing to start from, so the result is
            // null. Without a project-name configuration, the title configuration is returned as
            // the same instance.
            if (coverTitleConfig == null)
            {
                return null;
            }

            if (coverProjectNameConfig == null)
            {
                return coverTitleConfig;
            }

            // Font size comes from the project-name template only when it is positive. For
            // example, a title at 26 pt and a project name at 22 pt give 22 pt, but a project name
            // at 0 keeps 26 pt. SpaceBefore, SpaceAfter and LineSpacing are always taken from the
            // project-name template, even when they are zero. All other fields come from the title
            // template.
            return new FormatStyle
            {
                StyleId = coverTitleConfig.StyleId,
                StyleName = coverTitleConfig.StyleName,
                FontName = coverTitleConfig.FontName,
                FontNameLatin = coverTitleConfig.FontNameLatin,
                FontSize = coverProjectNameConfig.FontSize > 0f ? coverProjectNameConfig.FontSize : coverTitleConfig.FontSize,
                Bold = coverTitleConfig.Bold,
                Italic = coverTitleConfig.Italic,
                FontColor = coverTitleConfig.FontColor,
                Alignment = coverTitleConfig.Alignment,
                FirstLineIndentChars = coverTitleConfig.FirstLineIndentChars,
                SpaceBefore = coverProjectNameConfig.SpaceBefore,
                SpaceAfter = coverProjectNameConfig.SpaceAfter,
                LineSpacing = coverProjectNameConfig.LineSpacing,
                OutlineLevel = coverTitleConfig.OutlineLevel
            };
        }

        /// <summary>
        /// 判断段落是否处于 Word 内置「标题 1～4」样式。
        /// </summary>
        public static bool IsBuiltInHeadingStyleLocalName(string styleNameLocal)
        {
            // Only the yes/no answer of the level parser is used here; the level itself is
            // discarded.
            int unused;
            return TryGetBuiltInHeadingLevelFromStyleLocalName(styleNameLocal, out unused);
        }

        /// <summary>
        /// 从内置「标题 N」样式本地名解析层级（不含 Title/Normal）。
        /// </summary>
        public static bool TryGetBuiltInHeadingLevelFromStyleLocalName(string styleNameLocal, out int level)
        {
            // Matching is on the trimmed name, case-sensitive, and recognizes levels 1–4 only.
            // "Heading 5", "Title" and "Normal" return false with level 0. Null or whitespace
            // input returns false immediately.
            level = 0;
            if (string.IsNullOrWhiteSpace(styleNameLocal))
            {
                return false;
            }

            switch (styleNameLocal.Trim())
            {
                case "标题 1":
                case "标题1":
                case "Heading 1":
                    level = 1;
                    return true;
                case "标题 2":
                case "标题2":
                case "Heading 2":
                    level = 2;
                    return true;
                case "标题 3":
                case "标题3":
                case "Heading 3":
                    level = 3;
                    return true;
                case "标题 4":
                case "标题4":
                case "Heading 4":
                    level = 4;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 决定是否写入直接格式：显式覆盖，或段落当前格式与模板不一致。
        /// </summary>
        public static bool ResolveApplyDirectFormatForParagraph(
            ParagraphAnalysis analysis,
            ParagraphRole role,
            FormatStyle config,
            Microsoft.Office.Interop.Word.Paragraph liveParagraph,
            bool forceOverrideDirectFormat,
            bool formatBodyList)
        {
            // An explicit override wins before anything else, including the null checks, so
            // callers that force formatting get true even without analysis or config.
            if (forceOverrideDirectFormat)
            {
                return true;
            }

            if (config == null || analysis == null)
            {
                return false;
            }

            // Title, subtitle and heading paragraphs are compared on six aspects: East Asian font
            // and size, Latin font, alignment, first-line indent, side indents, and spacing. A
            // null live paragraph returns false here, even though
            // ParagraphDirectFormatDiffersFromTemplate would report a difference for null.
            if (role == ParagraphRole.Title || role == ParagraphRole.Subtitle ||
                IsHeadingRole(role))
            {
                return liveParagraph != null && (
                    ParagraphDirectFormatDiffersFromTemplate(liveParagraph, config) ||
                    ParagraphLatinFontDiffersFromTemplate(liveParagraph, config) ||
                    ParagraphAlignmentDiffersFromTemplate(liveParagraph, config) ||
                    ParagraphFirstLineIndentDiffersFromTemplate(liveParagraph, config) ||
                    ParagraphSideIndentDiffersFromTemplate(liveParagraph, config) ||
                    ParagraphSpacingDiffersFromTemplate(liveParagraph, config));
            }

            // For body text and list paragraphs, a detected number pattern forces direct
            // formatting when formatBodyList is set, without reading the live paragraph.
            if (role == ParagraphRole.BodyList || role == ParagraphRole.BodyText)
            {
                if (formatBodyList && !string.IsNullOrEmpty(analysis.DetectedNumberPattern))
                {
                    return true;
                }

                // Chinese-numbered clause paragraphs use the body comparison, which includes
                // spacing but leaves first-line indent out. An existing clause indent therefore
                // never triggers a rewrite on its own.
                if (IsNumberedInstructionBodyClause(analysis))
                {
                    return ParagraphBodyFormatDiffersFromTemplate(liveParagraph, config);
                }

                // Ordinary body paragraphs are compared on font, Latin font, alignment and side
                // indents first, then on first-line indent. Spacing is not compared for them.
                // Every role not handled above falls through to false.
                if (liveParagraph != null && config != null)
                {
                    if (role == ParagraphRole.BodyText || role == ParagraphRole.BodyList)
                    {
                        if (ParagraphDirectFormatDiffersFromTemplate(liveParagraph, config) ||
                            ParagraphLatinFontDiffersFromTemplate(liveParagraph, config) ||
                            ParagraphAlignmentDiffersFromTemplate(liveParagraph, config) ||
                            ParagraphSideIndentDiffersFromTemplate(liveParagraph, config))
                        {
                            return true;
                        }

                        if (!IsNumberedInstructionBodyClause(analysis) &&
                             ParagraphFirstLineIndentDiffersFromTemplate(liveParagraph, config))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>判定是否为汉字编号条款段（正文/列表段，编号模式 chinese_ideographic）。</summary>
        public static bool IsNumberedInstructionBodyClause(ParagraphAnalysis analysis)
        {
            // Only body text and body list roles qualify. The number pattern must equal
            // "chinese_ideographic" exactly, with an ordinal and case-sensitive comparison.
            if (analysis == null)
            {
                return false;
            }

            if (analysis.Role != ParagraphRole.BodyList && analysis.Role != ParagraphRole.BodyText)
            {
                return false;
            }

            return string.Equals(analysis.DetectedNumberPattern, "chinese_ideographic", StringComparison.Ordinal);
        }

        /// <summary>
        /// 段落字号或中文字体与模板不一致（或无法读取）时返回 true。
        /// </summary>
        public static bool ParagraphDirectFormatDiffersFromTemplate(Microsoft.Office.Interop.Word.Paragraph liveParagraph, FormatStyle config)
        {
            // Unlike the other *Differs checks, null input or an unreadable paragraph counts as a
            // difference here. That makes callers format a paragraph they cannot inspect rather
            // than skip it.
            if (liveParagraph == null || config == null)
            {
                return true;
            }

            float fontSize;
            string farEast;
            if (!TryReadParagraphFontMetrics(liveParagraph, out fontSize, out farEast))
            {
                return true;
            }

            // Size is compared only when the template sets one, with a 0.5 pt tolerance. Against
            // 16 pt, a live 15.6 pt matches and 15.4 pt differs. A paragraph with mixed sizes
            // reports Word's undefined size value, which falls far outside the tolerance.
            if (config.FontSize > 0f && Math.Abs(fontSize - config.FontSize) > 0.5f)
            {
                return true;
            }

            // The template FontName is compared with the East Asian font name, ignoring case. When
            // the live name is empty (for example, mixed East Asian fonts), it differs from any
            // configured name.
            if (!string.IsNullOrEmpty(config.FontName))
            {
                if (!string.Equals(farEast ?? string.Empty, config.FontName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>段落西文字体与模板 FontNameLatin 不一致时返回 true。</summary>
        public static bool ParagraphLatinFontDiffersFromTemplate(Microsoft.Office.Interop.Word.Paragraph liveParagraph, FormatStyle config)
        {
            // Returns false when the template sets no Latin font, so an unconfigured Latin font
            // never triggers formatting.
            if (liveParagraph == null || config == null || string.IsNullOrEmpty(config.FontNameLatin))
            {
                return false;
            }

            try
            {
                string latin = liveParagraph.Range.Font.Name ?? string.Empty;
                // A blank live Latin name (for example, from mixed fonts) is treated as matching,
                // and so is any COM failure. Only a readable, different name returns true.
                if (string.IsNullOrWhiteSpace(latin))
                {
                    return false;
                }

                return !string.Equals(latin, config.FontNameLatin, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static bool ParagraphAlignmentDiffersFromTemplate(Microsoft.Office.Interop.Word.Paragraph liveParagraph, FormatStyle config)
        {
            if (liveParagraph == null || config == null)
            {
                return false;
            }

            try
            {
                // The live alignment is compared with ConvertAlignment of the template value. A
                // template with no alignment therefore expects left, and a centered paragraph
                // differs from it. Read failures count as no difference.
                WdParagraphAlignment align = liveParagraph.Format.Alignment;
                return align != ConvertAlignment(config.Alignment);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 读取段落首行缩进（字符）。<see cref="ParagraphFormat.CharacterUnitFirstLineIndent"/> 与 <see cref="ParagraphFormat.FirstLineIndent"/> 取兼容非零值。
        /// </summary>
        public static bool TryReadParagraphFirstLineIndentChars(Microsoft.Office.Interop.Word.Paragraph liveParagraph, out float indentChars)
        {
            indentChars = 0f;
            if (liveParagraph == null)
            {
                return false;
            }

            try
            {
                ParagraphFormat pf = liveParagraph.Format;
                // The character-unit indent is preferred. Only when it is about zero and the point
                // indent is non-zero does the method convert points back to characters at
                // PointsPerLine per character; for example, 24 pt reads as 2 characters. When both
                // are zero, the method returns true with 0.
                indentChars = pf.CharacterUnitFirstLineIndent;
                if (Math.Abs(indentChars) < 0.01f && Math.Abs(pf.FirstLineIndent) > 0.01f)
                {
                    indentChars = pf.FirstLineIndent / (float)PointsPerLine;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>首行缩进与模板配置不一致（容差 0.15 字符）。</summary>
        public static bool ParagraphFirstLineIndentDiffersFromTemplate(Microsoft.Office.Interop.Word.Paragraph liveParagraph, FormatStyle config)
        {
            if (liveParagraph == null || config == null)
            {
                return false;
            }

            float indentChars;
            if (!TryReadParagraphFirstLineIndentChars(liveParagraph, out indentChars))
            {
                return false;
            }

            // The tolerance is 0.15 characters. For example, against a template of 2, a live 1.9
            // matches and 1.8 differs. An unreadable paragraph reports no difference.
            float want = (float)config.FirstLineIndentChars;
            return Math.Abs(indentChars - want) > 0.15f;
        }

        /// <summary>比对字体、对齐、左右缩进与段距（不含首行缩进）。</summary>
        public static bool ParagraphBodyFormatDiffersFromTemplate(Microsoft.Office.Interop.Word.Paragraph liveParagraph, FormatStyle config)
        {
            // This is the same set of checks used for headings minus the first-line indent.
            // Chinese-numbered clauses use it so that their hanging or first-line indents are
            // never rewritten.
            return ParagraphDirectFormatDiffersFromTemplate(liveParagraph, config) ||
                ParagraphLatinFontDiffersFromTemplate(liveParagraph, config) ||
                ParagraphAlignmentDiffersFromTemplate(liveParagraph, config) ||
                ParagraphSideIndentDiffersFromTemplate(liveParagraph, config) ||
                ParagraphSpacingDiffersFromTemplate(liveParagraph, config);
        }

        private static bool ParagraphSpacingDiffersFromTemplate(Microsoft.Office.Interop.Word.Paragraph paragraph, FormatStyle config)
        {
            if (paragraph == null || config == null)
            {
                return false;
            }

            try
            {
                ParagraphFormat pf = paragraph.Format;
                // Template spacing is in lines and is converted to points before comparison, with
                // a 0.01 pt tolerance. For example, SpaceBefore 0.5 lines expects exactly 6 pt.
                if (Math.Abs(pf.SpaceBefore - LinesToPoints(config.SpaceBefore)) > 0.01d)
                {
                    return true;
                }

                if (Math.Abs(pf.SpaceAfter - LinesToPoints(config.SpaceAfter)) > 0.01d)
                {
                    return true;
                }

                // A non-positive template line spacing means "not configured". The comparison
                // stops here, so the line spacing rule and value are not checked.
                if (config.LineSpacing <= 0)
                {
                    return false;
                }

                // The expected rule is chosen exactly as ApplyLineSpacingToParagraphFormat chooses
                // it. For example, 1.5 selects the 1.5-line rule, and 1.25 selects the multiple
                // rule.
                WdLineSpacing desired = Math.Abs(config.LineSpacing - 1.5) < 0.001
                    ? WdLineSpacing.wdLineSpace1pt5
                    : Math.Abs(config.LineSpacing - 1.0) < 0.001
                        ? WdLineSpacing.wdLineSpaceSingle
                        : Math.Abs(config.LineSpacing - 2.0) < 0.001
                            ? WdLineSpacing.wdLineSpaceDouble
                            : WdLineSpacing.wdLineSpaceMultiple;
                if (pf.LineSpacingRule != desired)
                {
                    return true;
                }

                if (desired == WdLineSpacing.wdLineSpaceMultiple)
                {
                    // For the multiple rule, the points value must also match: multiple × template
                    // font size, or × 12 when the font size is unset. For example, 1.25 at 16 pt
                    // expects 20 pt within 0.01.
                    double want = config.LineSpacing * (config.FontSize > 0 ? config.FontSize : PointsPerLine);
                    if (Math.Abs(pf.LineSpacing - want) > 0.01d)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return true;
            }
        }

        public static bool ParagraphSideIndentDiffersFromTemplate(Microsoft.Office.Interop.Word.Paragraph liveParagraph, FormatStyle config)
        {
            if (liveParagraph == null || config == null)
            {
                return false;
            }

            try
            {
                ParagraphFormat pf = liveParagraph.Format;
                // Template values are not read here, because the side-indent target is always zero
                // (see ApplySideIndentsToParagraphFormat). Any left or right indent larger than 1
                // pt in either direction is reported as a difference.
                return Math.Abs(pf.LeftIndent) > 1f ||
                    Math.Abs(pf.RightIndent) > 1f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 汉字编号条款段：字体/字号/对齐与模板不一致时补写直接格式，返回是否有修改。
        /// </summary>
        public static bool TryApplyInstructionBodyFormatGaps(
            Microsoft.Office.Interop.Word.Paragraph paragraph,
            ParagraphAnalysis analysis,
            FormatStyle config,
            int listIndex = -1)
        {
            // Applies only to Chinese-numbered clause paragraphs. Afterwards it fixes fonts and
            // alignment only. A difference limited to spacing or side indents passes the guard
            // below, but nothing is written and the method returns false.
            if (paragraph == null || config == null || !IsNumberedInstructionBodyClause(analysis))
            {
                return false;
            }

            if (!ParagraphBodyFormatDiffersFromTemplate(paragraph, config))
            {
                return false;
            }

            // These "before" values are used only in the verbose diagnostic line below. A failed
            // read leaves the defaults 0 pt, "" and left alignment.
            float sizeBefore = 0f;
            string namesBefore = string.Empty;
            TryReadParagraphFontMetrics(paragraph, out sizeBefore, out namesBefore);
            WdParagraphAlignment alignBefore = WdParagraphAlignment.wdAlignParagraphLeft;
            try
            {
                alignBefore = paragraph.Format.Alignment;
            }
            catch
            {
            }

            bool modified = false;
            // Fonts are rewritten through the run-by-run writer, so existing underline runs inside
            // the clause are not flattened.
            if (ParagraphDirectFormatDiffersFromTemplate(paragraph, config) ||
                ParagraphLatinFontDiffersFromTemplate(paragraph, config))
            {
                ApplyFontDirectFormat(paragraph.Range, config);
                modified = true;
            }

            if (ParagraphAlignmentDiffersFromTemplate(paragraph, config))
            {
                // A failed alignment write is swallowed and does not set modified, so the return
                // value reflects only the writes that succeeded.
                try
                {
                    paragraph.Format.Alignment = ConvertAlignment(config.Alignment);
                    modified = true;
                }
                catch
                {
                }
            }

            // The paragraph is read again only for the diagnostic, and only when something changed
            // and verbose logging is on.
            if (modified && AutoFormatDiagnostics.IsVerbose)
            {
                float sizeAfter = 0f;
                string namesAfter = string.Empty;
                TryReadParagraphFontMetrics(paragraph, out sizeAfter, out namesAfter);
                WdParagraphAlignment alignAfter = alignBefore;
                try
                {
                    alignAfter = paragraph.Format.Alignment;
                }
                catch
                {
                }

                AutoFormatDiagnostics.HeadingDetail(
                    "范本条款补格式 | ListIdx=" + listIndex +
                    " | 字体前=" + namesBefore + " " + sizeBefore + "pt" +
                    " | 字体后=" + namesAfter + " " + sizeAfter + "pt" +
                    " | 对齐前=" + alignBefore +
                    " | 对齐后=" + alignAfter +
                    " | 模板=" + config.FontName + " " + config.FontSize + "pt");
            }

            return modified;
        }

        /// <summary>
        /// 标题角色或当前为内置标题样式时强制套用；否则仅在样式名与期望不一致时套用。
        /// </summary>
        public static bool ShouldForceParagraphStyleApply(ParagraphRole role, string liveStyleNameLocal, string expectedLocalName)
        {
            // Heading roles always get their style reapplied, even when the name already matches.
            // This is probably so that the heading's linked formatting is refreshed, but the code
            // only guarantees the reapplication itself.
            if (role == ParagraphRole.Heading1 || role == ParagraphRole.Heading2
                || role == ParagraphRole.Heading3 || role == ParagraphRole.Heading4)
            {
                return true;
            }

            // A paragraph still carrying a built-in heading style is always restyled, even when
            // that name equals the expected one. This pulls non-heading paragraphs out of heading
            // styles.
            if (IsBuiltInHeadingStyleLocalName(liveStyleNameLocal))
            {
                return true;
            }

            // Otherwise the style is reapplied only when the names differ, ignoring case, with
            // null treated as empty. For example, two null names compare equal and return false.
            return !string.Equals(
                liveStyleNameLocal ?? string.Empty,
                expectedLocalName ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryReadParagraphFontMetrics(Microsoft.Office.Interop.Word.Paragraph paragraph, out float fontSize, out string fontFarEast)
        {
            // The out values are reset first, so callers always see 0 and "" after a failure. A
            // mixed-size paragraph reports Word's undefined size value rather than failing.
            fontSize = 0f;
            fontFarEast = string.Empty;
            if (paragraph == null)
            {
                return false;
            }

            try
            {
                Font font = paragraph.Range.Font;
                fontSize = font.Size;
                fontFarEast = font.NameFarEast ?? string.Empty;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 按 1 起始的序号取文档段落，越界或失败时返回 null。
        /// </summary>
        public static Microsoft.Office.Interop.Word.Paragraph TryGetLiveParagraph(Document doc, int paragraphIndex)
        {
            // Indexes are 1-based, like Word's Paragraphs collection. Zero, negative values,
            // values past Count and any COM failure all return null.
            if (doc == null || paragraphIndex < 1)
            {
                return null;
            }

            try
            {
                Paragraphs paragraphs = doc.Paragraphs;
                if (paragraphs == null || paragraphIndex > paragraphs.Count)
                {
                    return null;
                }

                return paragraphs[paragraphIndex];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 标题段挂有 Word 列表编号时是否保留列表；分析结果不是标题角色时不保留。
        /// </summary>
        public static bool ShouldPreserveWordListForHeadingParagraph(ParagraphAnalysis analysis, Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            // A paragraph that is not in a Word list has nothing to preserve. When analysis is
            // null, a list-bound paragraph is still preserved; only an analysis with a non-heading
            // role blocks preservation.
            if (paragraph == null)
            {
                return false;
            }

            if (!ParagraphParticipatesInWordList(paragraph))
            {
                return false;
            }

            if (analysis != null && !IsHeadingRole(analysis.Role))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 是否应保留标题段落的手写编号。
        /// 已记录编号模式或段首符合标题编号格式时返回 true。
        /// </summary>
        public static bool HasHeadingManualNumberingToPreserve(ParagraphAnalysis analysis)
        {
            // Only heading roles qualify. A recorded number pattern is enough; otherwise the
            // paragraph text is checked with
            // DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering.
            if (analysis == null || !IsHeadingRole(analysis.Role))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(analysis.DetectedNumberPattern))
            {
                return true;
            }

            return DocumentStructureAnalyzer.StartsWithBodyHeadingNumbering(analysis.Text);
        }

        /// <summary>标题中 Heading 1～4 角色（不含封面/尾页等）。</summary>
        public static bool IsHeadingRole(ParagraphRole role)
        {
            // Title, Subtitle and cover roles are excluded, so callers that branch on this treat
            // them like other non-heading paragraphs.
            return role == ParagraphRole.Heading1
                || role == ParagraphRole.Heading2
                || role == ParagraphRole.Heading3
                || role == ParagraphRole.Heading4;
        }

        /// <summary>文档中是否存在标题 1～4 角色的段落（不含容器内与空段）。</summary>
        public static bool DocumentHasHeadingParagraphs(DocumentStructure structure)
        {
            if (structure?.Paragraphs == null)
            {
                return false;
            }

            // Returns on the first qualifying paragraph. Null, container and empty paragraphs
            // never count, so a heading inside a container does not make the document "have
            // headings".
            foreach (ParagraphAnalysis paragraph in structure.Paragraphs)
            {
                if (paragraph == null || paragraph.IsInsideContainer || paragraph.IsEmpty)
                {
                    continue;
                }

                if (IsHeadingRole(paragraph.Role))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>标题段是否为事项汇总类文档标题。</summary>
        public static bool IsInstructionDocument(DocumentStructure structure)
        {
            // TitleParagraphIndex is a position in structure.Paragraphs, not a Word paragraph
            // number. It is bounds-checked before use, and the decision rests only on
            // CoverDetector.LooksLikeDocumentInstructionTitle applied to that paragraph's text.
            if (structure?.Paragraphs == null || structure.TitleParagraphIndex < 0)
            {
                return false;
            }

            if (structure.TitleParagraphIndex >= structure.Paragraphs.Count)
            {
                return false;
            }

            ParagraphAnalysis titleParagraph = structure.Paragraphs[structure.TitleParagraphIndex];
            return titleParagraph != null
                && CoverDetector.LooksLikeDocumentInstructionTitle(titleParagraph.Text);
        }

        /// <summary>段落是否关联到 Word 列表编号（含 ListType 为无编号但 ListString 非空的情况）。</summary>
        public static bool ParagraphParticipatesInWordList(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            // ListType alone does not catch every case. A paragraph whose ListType says "no
            // numbering" still counts as listed if it shows a non-blank ListString.
            if (paragraph == null)
            {
                return false;
            }

            try
            {
                ListFormat listFormat = paragraph.Range.ListFormat;
                if (listFormat == null)
                {
                    return false;
                }

                if (listFormat.ListType != WdListType.wdListNoNumbering)
                {
                    return true;
                }

                // ListString is read in its own try, so a failing read on that property alone
                // falls through to "not listed" without losing the ListType result.
                string listString = null;
                try
                {
                    listString = listFormat.ListString;
                }
                catch
                {
                }

                return !string.IsNullOrWhiteSpace(listString);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 段落挂有列表时剥除列表编号。
        /// </summary>
        public static bool TryDetachParagraphFromListChainIfPresent(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            // Removal is attempted only for listed paragraphs, and without forcing. The return
            // value is TryRemoveParagraphListNumbers' result: true only if ListString is blank
            // afterwards.
            if (!ParagraphParticipatesInWordList(paragraph))
            {
                return false;
            }

            return TryRemoveParagraphListNumbers(paragraph, forceAttempt: false);
        }

        /// <summary>
        /// 事项汇总范本：套模板前预先摘除篇名及其后首个条款前空段的列表编号。
        /// </summary>
        public static void PrepareInstructionDocumentListBeforeApply(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure)
        {
            // Runs only for instruction documents. The title is detached from its list first, then
            // the paragraphs after it are scanned.
            if (doc == null || structure?.Paragraphs == null || !IsInstructionDocument(structure))
            {
                return;
            }

            if (structure.TitleParagraphIndex >= 0 && structure.TitleParagraphIndex < structure.Paragraphs.Count)
            {
                TryEnsureInstructionDocumentTitleDetachedFromList(
                    doc,
                    structure.TitleParagraphIndex,
                    structure.Paragraphs[structure.TitleParagraphIndex],
                    "范本篇名摘链(套用前)");
            }

            // Scans forward from the paragraph after the title and stops at the first
            // Chinese-numbered clause. Empty paragraphs before it are detached from lists;
            // non-empty ones are left untouched, and the scan continues past them. Container
            // paragraphs are skipped. With no clause at all, the scan runs to the end of the
            // document.
            for (int i = structure.TitleParagraphIndex + 1; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis candidate = structure.Paragraphs[i];
                if (candidate == null || candidate.IsInsideContainer)
                {
                    continue;
                }

                if (IsNumberedInstructionBodyClause(candidate))
                {
                    break;
                }

                if (candidate.IsEmpty)
                {
                    TryDetachInstructionParagraphFromList(doc, candidate, "范本前导空段摘链");
                }
            }
        }

        /// <summary>套模板之后再为范本篇名摘链一次，防止编号被恢复。</summary>
        public static void FinalizeInstructionDocumentTitleListAfterApply(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure)
        {
            if (doc == null || structure?.Paragraphs == null || !IsInstructionDocument(structure))
            {
                return;
            }

            if (structure.TitleParagraphIndex < 0 || structure.TitleParagraphIndex >= structure.Paragraphs.Count)
            {
                return;
            }

            ParagraphAnalysis title = structure.Paragraphs[structure.TitleParagraphIndex];
            // The same forced detach as before applying the template, repeated afterwards. It uses
            // the same title position and analysis, so the live paragraph is found again by its
            // 1-based analysis.Index.
            TryEnsureInstructionDocumentTitleDetachedFromList(
                doc,
                structure.TitleParagraphIndex,
                title,
                "范本篇名摘链(套用后)");
        }

        /// <summary>
        /// 事项汇总范本标题：强制剥除列表编号并设为正文大纲级别，返回 ListString 是否已清空。
        /// </summary>
        public static bool TryEnsureInstructionDocumentTitleDetachedFromList(
            Microsoft.Office.Interop.Word.Document doc,
            int listIndex,
            ParagraphAnalysis analysis,
            string reason)
        {
            if (analysis == null || doc == null)
            {
                return false;
            }

            // The analysis.Index value is the 1-based Word paragraph number, while listIndex is
            // only carried into the log line.
            Microsoft.Office.Interop.Word.Paragraph paragraph = TryGetLiveParagraph(doc, analysis.Index);
            if (paragraph == null)
            {
                return false;
            }

            // The ListString is captured before removal so the diagnostic can show what numbering
            // was removed.
            string listStringBefore = TryReadParagraphListString(paragraph);
            // Removal is forced even when ListType reports no numbering. If the numbers are still
            // present, a second detach attempt follows, which acts only when the paragraph still
            // counts as listed.
            bool cleared = TryRemoveParagraphListNumbers(paragraph, forceAttempt: true);
            if (!cleared)
            {
                TryDetachParagraphFromListChainIfPresent(paragraph);
            }

            // The result is re-read from the live paragraph because the fallback detach may have
            // succeeded after the forced attempt failed.
            cleared = string.IsNullOrWhiteSpace(TryReadParagraphListString(paragraph));
            try
            {
                // The outline level is reset to body text whether or not the numbering was
                // cleared, so the title does not appear as a navigation heading.
                paragraph.Range.ParagraphFormat.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;
            }
            catch
            {
            }

            // A log line is written only in verbose mode, and only if there was numbering before
            // or the numbering could not be cleared.
            if (AutoFormatDiagnostics.IsVerbose
                && (!string.IsNullOrWhiteSpace(listStringBefore) || !cleared))
            {
                AutoFormatDiagnostics.HeadingDetail(
                    reason +
                    " | ListIdx=" + listIndex +
                    " | ListString前=" + (listStringBefore ?? "(无)") +
                    " | ListString后=" + (TryReadParagraphListString(paragraph) ?? "(无)") +
                    " | 摘链成功=" + cleared +
                    " | Text=" + AutoFormatDiagnostics.PreviewText(analysis.Text, 48));
            }

            return cleared;
        }

        private static void TryDetachInstructionParagraphFromList(
            Microsoft.Office.Interop.Word.Document doc,
            ParagraphAnalysis analysis,
            string reason)
        {
            if (analysis == null)
            {
                return;
            }

            // Unlike the title helper, this uses only the non-forced detach. Paragraphs that are
            // not in a list are left alone and produce no log line.
            Microsoft.Office.Interop.Word.Paragraph paragraph = TryGetLiveParagraph(doc, analysis.Index);
            if (paragraph == null)
            {
                return;
            }

            string listStringBefore = TryReadParagraphListString(paragraph);
            if (!TryDetachParagraphFromListChainIfPresent(paragraph))
            {
                return;
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.HeadingDetail(
                    reason +
                    " | ListIdx=" + analysis.Index +
                    " | ListString前=" + (listStringBefore ?? "(无)") +
                    " | ListString后=" + (TryReadParagraphListString(paragraph) ?? "(无)") +
                    " | Text=" + AutoFormatDiagnostics.PreviewText(analysis.Text, 48));
            }
        }

        /// <summary>
        /// 统一标题编号时是否需要处理段落所挂列表。
        /// 包含：标题 1~4 角色 / 带编号模式的非条款段。
        /// 排除：Title、Subtitle、BodyList、前置区。
        /// </summary>
        public static bool ShouldReconcileParagraphListForUnify(ParagraphAnalysis analysis)
        {
            // The checks run in order: Title and Subtitle, then BodyList, then the front-matter
            // roles are excluded before heading roles are accepted. Because of this order, a
            // BodyList paragraph with a detected number pattern is still excluded.
            if (analysis == null)
            {
                return false;
            }

            if (analysis.Role == ParagraphRole.Title || analysis.Role == ParagraphRole.Subtitle)
            {
                return false;
            }

            // 列表行在统一标题编号时不触碰所属列表。
            if (analysis.Role == ParagraphRole.BodyList)
            {
                return false;
            }

            if (analysis.Role == ParagraphRole.FrontMatterList
                || analysis.Role == ParagraphRole.FrontMatterBody
                || analysis.Role == ParagraphRole.FrontMatterLabel
                || analysis.Role == ParagraphRole.FrontMatterField)
            {
                return false;
            }

            if (IsHeadingRole(analysis.Role))
            {
                return true;
            }

            // A non-heading paragraph with a number pattern needs its list reconciled, except
            // Chinese-numbered clauses, whose numbering stays as it is.
            if (!string.IsNullOrEmpty(analysis.DetectedNumberPattern))
            {
                if (IsNumberedInstructionBodyClause(analysis))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>大纲级别：1～4 级标题对应 Word 大纲 1～4，其他为正文级别。</summary>
        public static WdOutlineLevel GetOutlineLevelForHeadingRole(ParagraphRole role)
        {
            // Heading levels 1–4 map to outline levels 1–4. Every other role, including Title,
            // returns body-text level.
            switch (role)
            {
                case ParagraphRole.Heading1:
                    return WdOutlineLevel.wdOutlineLevel1;
                case ParagraphRole.Heading2:
                    return WdOutlineLevel.wdOutlineLevel2;
                case ParagraphRole.Heading3:
                    return WdOutlineLevel.wdOutlineLevel3;
                case ParagraphRole.Heading4:
                    return WdOutlineLevel.wdOutlineLevel4;
                default:
                    return WdOutlineLevel.wdOutlineLevelBodyText;
            }
        }

        /// <summary>
        /// 剥除段落上的 Word 自动编号列表。
        /// 若段落写了样式却不显式剥列表，Word 会在标题文字前再挂「1.3」等编号。
        /// </summary>
        /// <remarks>
        /// RemoveNumbers 依次以缺省参数、wdNumberParagraph、wdNumberAllNumbers 调用，
        /// 同时把段落大纲级别重置为正文。返回剥除后 ListString 是否为空。
        /// </remarks>
        public static bool TryRemoveParagraphListNumbers(
            Microsoft.Office.Interop.Word.Paragraph paragraph,
            bool forceAttempt = false)
        {
            if (paragraph == null)
            {
                return false;
            }

            try
            {
                ListFormat listFormat = paragraph.Range.ListFormat;
                if (listFormat == null)
                {
                    return false;
                }

                // ListString is probed in its own try, so an unreadable ListString is treated as
                // blank instead of aborting the whole removal.
                string listStringProbe = null;
                try
                {
                    listStringProbe = listFormat.ListString;
                }
                catch
                {
                }

                // Without forceAttempt, a paragraph with no list type and a blank ListString is
                // left alone and reported as not cleared (false). With forceAttempt, removal is
                // called regardless.
                if (!forceAttempt
                    && listFormat.ListType == WdListType.wdListNoNumbering
                    && string.IsNullOrWhiteSpace(listStringProbe))
                {
                    return false;
                }

                InvokeRemoveNumbers(listFormat);

                try
                {
                    // The outline level is reset even if numbers remain, because RemoveNumbers may
                    // leave a heading-level outline behind.
                    paragraph.Range.ParagraphFormat.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;
                }
                catch
                {
                }

                // Success is judged by what the paragraph shows afterwards, not by whether the
                // calls threw. This outcome comes from TryReadParagraphListString, which returns
                // null for an unlisted paragraph.
                return string.IsNullOrWhiteSpace(TryReadParagraphListString(paragraph));
            }
            catch
            {
                return false;
            }
        }

        private static void InvokeRemoveNumbers(ListFormat lf)
        {
            if (lf == null)
            {
                return;
            }

            // RemoveNumbers takes its NumberType argument by reference as an object, so each
            // variant is boxed into a local. Each of the three calls has its own try, so a variant
            // Word rejects does not stop the later ones.
            try
            {
                object missing = Type.Missing;
                lf.RemoveNumbers(ref missing);
            }
            catch
            {
            }

            try
            {
                object multi = WdNumberType.wdNumberParagraph;
                lf.RemoveNumbers(ref multi);
            }
            catch
            {
            }

            try
            {
                object allNumbers = WdNumberType.wdNumberAllNumbers;
                lf.RemoveNumbers(ref allNumbers);
            }
            catch
            {
            }
        }

        public static string TryReadParagraphListString(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return null;
            }

            try
            {
                ListFormat listFormat = paragraph.Range.ListFormat;
                if (listFormat == null)
                {
                    return null;
                }

                string text = listFormat.ListString;
                // Returns null only when the text is blank and the list type is "no numbering". A
                // listed paragraph with an empty number string returns that string itself. Callers
                // test the result with IsNullOrWhiteSpace, which covers both cases.
                if (string.IsNullOrWhiteSpace(text) && listFormat.ListType == WdListType.wdListNoNumbering)
                {
                    return null;
                }

                return text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 读取列表字符串、列表级别与是否挂列表。
        /// </summary>
        public static bool TryReadParagraphListState(Microsoft.Office.Interop.Word.Paragraph paragraph, out string listString, out int listLevel, out bool hasList)
        {
            listString = null;
            listLevel = 0;
            hasList = false;
            if (paragraph == null)
            {
                return false;
            }

            try
            {
                ListFormat listFormat = paragraph.Range.ListFormat;
                if (listFormat == null)
                {
                    return false;
                }

                // hasList is based on ListType alone. Unlike ParagraphParticipatesInWordList, a
                // paragraph with no list type but a non-blank ListString reports hasList false
                // here.
                hasList = listFormat.ListType != WdListType.wdListNoNumbering;
                listLevel = listFormat.ListLevelNumber;
                listString = listFormat.ListString;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 正文/列表段若有 Word 列表绑定，应保留而非剥除。
        /// </summary>
        public static bool ShouldPreserveWordListForBodyParagraph(
            ParagraphAnalysis analysis,
            Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            if (analysis == null || paragraph == null)
            {
                return false;
            }

            if (analysis.Role != ParagraphRole.BodyList && analysis.Role != ParagraphRole.BodyText)
            {
                return false;
            }

            // Only body text and body list roles qualify. For them, the decision is whether Word
            // currently attaches the paragraph to a list.
            return ParagraphParticipatesInWordList(paragraph);
        }

        internal static void RestorePreservedParagraphFormat(
            Microsoft.Office.Interop.Word.Paragraph paragraph,
            ParagraphFormat original,
            bool clearFirstLineIndent)
        {
            if (paragraph == null || original == null)
            {
                return;
            }

            // Two restore strategies are used. When MiravikInfo.IsWps() is false, the whole saved
            // ParagraphFormat is assigned back in one step. Otherwise each property is compared
            // and written individually.
            if (!MiravikInfo.IsWps())
            {
                if (clearFirstLineIndent)
                {
                    // The caller's saved format object is modified here before being assigned
                    // back, so after this call the object passed in no longer holds the original
                    // first-line indent.
                    original.CharacterUnitFirstLineIndent = 0f;
                    original.FirstLineIndent = 0f;
                }

                paragraph.Format = original;
                return;
            }

            ParagraphFormat live = paragraph.Format;

            // A non-zero character-unit indent is restored as-is. A zero one means the saved
            // indent was in points, so the character unit is cleared first and then the point
            // value is written.
            float leftUnit = original.CharacterUnitLeftIndent;
            if (leftUnit != 0f)
            {
                if (live.CharacterUnitLeftIndent != leftUnit)
                {
                    live.CharacterUnitLeftIndent = leftUnit;
                }
            }
            else
            {
                if (live.CharacterUnitLeftIndent != 0f)
                {
                    live.CharacterUnitLeftIndent = 0f;
                }

                if (live.LeftIndent != original.LeftIndent)
                {
                    live.LeftIndent = original.LeftIndent;
                }
            }

            float rightUnit = original.CharacterUnitRightIndent;
            if (rightUnit != 0f)
            {
                if (live.CharacterUnitRightIndent != rightUnit)
                {
                    live.CharacterUnitRightIndent = rightUnit;
                }
            }
            else
            {
                if (live.CharacterUnitRightIndent != 0f)
                {
                    live.CharacterUnitRightIndent = 0f;
                }

                if (live.RightIndent != original.RightIndent)
                {
                    live.RightIndent = original.RightIndent;
                }
            }

            // clearFirstLineIndent forces both first-line values to zero, so the else branch below
            // clears the character unit and writes 0 pt.
            float firstUnit = clearFirstLineIndent ? 0f : original.CharacterUnitFirstLineIndent;
            float firstLine = clearFirstLineIndent ? 0f : original.FirstLineIndent;
            if (firstUnit != 0f)
            {
                if (live.CharacterUnitFirstLineIndent != firstUnit)
                {
                    live.CharacterUnitFirstLineIndent = firstUnit;
                }
            }
            else
            {
                if (live.CharacterUnitFirstLineIndent != 0f)
                {
                    live.CharacterUnitFirstLineIndent = 0f;
                }

                if (live.FirstLineIndent != firstLine)
                {
                    live.FirstLineIndent = firstLine;
                }
            }

            // The remaining properties are written only when they differ. LineSpacingRule is
            // restored before LineSpacing, so the points value is interpreted under the restored
            // rule.
            if (live.Alignment != original.Alignment)
            {
                live.Alignment = original.Alignment;
            }

            if (live.SpaceBefore != original.SpaceBefore)
            {
                live.SpaceBefore = original.SpaceBefore;
            }

            if (live.SpaceAfter != original.SpaceAfter)
            {
                live.SpaceAfter = original.SpaceAfter;
            }

            if (live.LineSpacingRule != original.LineSpacingRule)
            {
                live.LineSpacingRule = original.LineSpacingRule;
            }

            if (live.LineSpacing != original.LineSpacing)
            {
                live.LineSpacing = original.LineSpacing;
            }

            if (live.OutlineLevel != original.OutlineLevel)
            {
                live.OutlineLevel = original.OutlineLevel;
            }
        }

        /// <summary>
        /// 仅从样式拷贝字体/缩进/行距/段距/对齐到直接格式，不给 Range 设置 `Style` 属性，
        /// 大纲级别置为正文。
        /// </summary>
        public static void ApplyStyleFormatToRangeKeepingList(Microsoft.Office.Interop.Word.Range range, Microsoft.Office.Interop.Word.Style style)
        {
            // This overload uses body-text outline level and does not force Bold or Italic off.
            ApplyStyleFormatToRangeKeepingList(
                range,
                style,
                WdOutlineLevel.wdOutlineLevelBodyText,
                false);
        }

        /// <summary>
        /// 带大纲级别与强制开关版本。
        /// <paramref name="copyFontSwitches"/> 为 true 时强制覆盖加粗/倾斜开关；否则仅在样式开启时写入。
        /// 字号仅在样式字号大于 0 时覆盖。
        /// </summary>
        public static void ApplyStyleFormatToRangeKeepingList(
            Microsoft.Office.Interop.Word.Range range,
            Microsoft.Office.Interop.Word.Style style,
            WdOutlineLevel outlineLevel,
            bool copyFontSwitches = false)
        {
            if (range == null || style == null)
            {
                return;
            }

            try
            {
                Font rangeFont = range.Font;
                Font styleFont = style.Font;
                // Size and names are copied only when the style defines them, so a zero size or a
                // blank name leaves the range's own value in place. The Latin name goes to Name,
                // and the East Asian name goes to NameFarEast.
                if (styleFont.Size > 0f)
                {
                    rangeFont.Size = styleFont.Size;
                }

                if (!string.IsNullOrEmpty(styleFont.Name))
                {
                    rangeFont.Name = styleFont.Name;
                }

                if (!string.IsNullOrEmpty(styleFont.NameFarEast))
                {
                    rangeFont.NameFarEast = styleFont.NameFarEast;
                }

                // With copyFontSwitches, Bold and Italic are copied exactly and can switch them
                // off. Without it, only a non-zero style value is written, so a non-bold style
                // never clears existing bold.
                if (copyFontSwitches)
                {
                    rangeFont.Bold = styleFont.Bold;
                    rangeFont.Italic = styleFont.Italic;
                }
                else
                {
                    if (styleFont.Bold != 0)
                    {
                        rangeFont.Bold = styleFont.Bold;
                    }

                    if (styleFont.Italic != 0)
                    {
                        rangeFont.Italic = styleFont.Italic;
                    }
                }

                // Rule and value are written in this order so the line spacing is interpreted
                // under the copied rule. Only point indents are copied; character-unit indents are
                // not. Outline level comes from the parameter, not from the style.
                ParagraphFormat rangePf = range.ParagraphFormat;
                ParagraphFormat stylePf = style.ParagraphFormat;
                rangePf.LineSpacingRule = stylePf.LineSpacingRule;
                rangePf.LineSpacing = stylePf.LineSpacing;
                rangePf.SpaceBefore = stylePf.SpaceBefore;
                rangePf.SpaceAfter = stylePf.SpaceAfter;
                rangePf.Alignment = stylePf.Alignment;
                rangePf.FirstLineIndent = stylePf.FirstLineIndent;
                rangePf.LeftIndent = stylePf.LeftIndent;
                rangePf.RightIndent = stylePf.RightIndent;
                rangePf.OutlineLevel = outlineLevel;
                // 不复制列表格式，避免把列表编号挂回段落。
            }
            catch
            {
                // 极端样式下读写可能失败，保持原样。
            }
        }

        /// <summary>
        /// 按段落角色套用样式与模板格式：
        /// 标题/副标题先摘链；统一标题编号时剥除标题及手写编号段的列表编号；
        /// 标题角色按大纲级别套样式；保留列表的正文段、封面相关段与其他段分别处理。
        ///
        /// 返回 true 表示曾经尝试删除段落的列表编号（不保证成功）。
        /// </summary>
        public static bool ApplyParagraphStyleForRole(
            Microsoft.Office.Interop.Word.Paragraph paragraph,
            ParagraphAnalysis analysis,
            ParagraphRole role,
            Microsoft.Office.Interop.Word.Style style,
            FormatStyle config,
            bool applyDirectFormat,
            bool currentStyleAlreadyMatches,
            bool unifyHeadingNumbering,
            int listIndex = -1)
        {
            if (paragraph == null)
            {
                return false;
            }

            bool listRemovalAttempted = false;

            // Title and Subtitle are detached from lists whatever unifyHeadingNumbering says. The
            // other roles lose list numbering only when heading numbering is being unified.
            if (role == ParagraphRole.Title || role == ParagraphRole.Subtitle)
            {
                listRemovalAttempted = TryDetachParagraphFromListChainIfPresent(paragraph);
            }
            else if (unifyHeadingNumbering)
            {
                if (IsHeadingRole(role))
                {
                    // The non-forced removal is a no-op for unlisted headings, so
                    // listRemovalAttempted becomes true only when numbering was actually cleared.
                    listRemovalAttempted = TryRemoveParagraphListNumbers(paragraph);
                }
                else if (analysis != null && ShouldReconcileParagraphListForUnify(analysis))
                {
                    // 带手写编号的非标题段：剥除挂载的列表编号，避免与段首编号叠加。
                    listRemovalAttempted = TryRemoveParagraphListNumbers(paragraph);
                }
            }

            if (IsHeadingRole(role) && style != null)
            {
                // Headings are handled completely in this branch and return early. They never
                // reach the body, cover or generic appliers below.
                WdOutlineLevel outlineLevel = GetOutlineLevelForHeadingRole(role);
                if (unifyHeadingNumbering)
                {
                    ApplyHeadingStyleForStyleRef(paragraph, style, outlineLevel);
                    if (config != null)
                    {
                        // When unifying, the style is applied through
                        // ApplyHeadingStyleForStyleRef. Then either the full template is written
                        // as direct formatting, or only the configured font fields are written run
                        // by run, leaving paragraph format to the style.
                        if (applyDirectFormat)
                        {
                            ApplyDirectFormatOverride(paragraph, config);
                        }
                        else
                        {
                            ApplyConfiguredFontFormatToRangePreservingUnconfigured(paragraph.Range, config);
                        }
                    }
                }
                else
                {
                    // When not unifying, ApplyHeadingStylePreservingNumbering receives the config
                    // and the direct-format flag and handles the template itself.
                    ApplyHeadingStylePreservingNumbering(paragraph, analysis, style, outlineLevel, config, applyDirectFormat);
                }

                // The outline level is checked again after the style application and written only
                // if it still differs from the level for this heading role.
                if (paragraph.Format.OutlineLevel != outlineLevel)
                {
                    paragraph.Format.OutlineLevel = outlineLevel;
                }

                return listRemovalAttempted;
            }
            else if (ShouldPreserveWordListForBodyParagraph(analysis, paragraph))
            {
                // 编号列表行保留 Word 列表绑定
                ApplyBodyParagraphKeepingWordList(paragraph, analysis, style, config, applyDirectFormat, currentStyleAlreadyMatches, listIndex);
            }
            else if (CoverDetector.IsCoverRelatedRole(role))
            {
                // A null analysis means no recorded font scale, so 1 is passed.
                // ApplyCoverParagraphFromTemplate passes the scale only to the gap filler, which
                // uses it for diagnostics.
                ApplyCoverParagraphFromTemplate(paragraph, style, config, applyDirectFormat, currentStyleAlreadyMatches, analysis?.FontSizeScale ?? 1d, listIndex);
            }
            else
            {
                // All other roles, including front matter, captions, signatures and skipped roles,
                // fall through to ApplyStyleToParagraph with the same style and flags.
                ApplyStyleToParagraph(paragraph, style, config, applyDirectFormat, currentStyleAlreadyMatches);
            }

            return listRemovalAttempted;
        }

        /// <summary>
        /// STYLEREF 校正时跳过的段落：品牌页、Skip/目录、Title/Subtitle 与封面相关角色。
        /// </summary>
        private static bool ShouldSkipStyleRefReconcile(
            DocumentStructure structure,
            int listIndex,
            ParagraphRole role)
        {
            // Brand-page paragraphs are checked first, using the structure position listIndex
            // rather than the Word paragraph number.
            if (BrandPageDetector.ShouldSkipStyleApply(structure, listIndex, role))
            {
                return true;
            }

            if (role == ParagraphRole.Skip || role == ParagraphRole.TableOfContents)
            {
                return true;
            }

            if (role == ParagraphRole.Title || role == ParagraphRole.Subtitle)
            {
                return true;
            }

            return CoverDetector.IsCoverRelatedRole(role);
        }

        /// <summary>
        /// 最终兜底：标题段样式或大纲级别与角色不符时重新写入「标题 N」；
        /// 正文段误用标题样式或标题大纲级别时改回正文（有 Word 列表的正文段保留编号）。
        /// </summary>
        public static void ReconcileParagraphStylesForStyleRef(Microsoft.Office.Interop.Word.Document doc, DocumentStructure structure, Dictionary<string, Microsoft.Office.Interop.Word.Style> styleMap, Dictionary<string, string> styleLocalNameMap)
        {
            if (doc == null || structure?.Paragraphs == null || styleMap == null)
            {
                return;
            }

            // Styles are looked up by template key. The map built by BuildStyleMap ignores case,
            // and a missing key leaves the variable null, which disables the repair for that role.
            Microsoft.Office.Interop.Word.Style h1Style;
            styleMap.TryGetValue("Heading 1", out h1Style);
            Microsoft.Office.Interop.Word.Style h2Style;
            styleMap.TryGetValue("Heading 2", out h2Style);
            Microsoft.Office.Interop.Word.Style h3Style;
            styleMap.TryGetValue("Heading 3", out h3Style);
            Microsoft.Office.Interop.Word.Style h4Style;
            styleMap.TryGetValue("Heading 4", out h4Style);
            Microsoft.Office.Interop.Word.Style normalStyle;
            styleMap.TryGetValue("Normal", out normalStyle);

            // The local names are the strings compared with each live paragraph's style name. A
            // null local name never equals a live name, so a heading with a null local name is
            // rewritten.
            string h1Local;
            styleLocalNameMap.TryGetValue("Heading 1", out h1Local);
            string h2Local;
            styleLocalNameMap.TryGetValue("Heading 2", out h2Local);
            string h3Local;
            styleLocalNameMap.TryGetValue("Heading 3", out h3Local);
            string h4Local;
            styleLocalNameMap.TryGetValue("Heading 4", out h4Local);
            string normalLocal;
            styleLocalNameMap.TryGetValue("Normal", out normalLocal);

            // fixedCount and clearedCount only feed the summary log. clearedCount can rise twice
            // for one list-bound paragraph, once for the outline and once for the style.
            int fixedCount = 0;
            int clearedCount = 0;
            // listIndex is the position in structure.Paragraphs and is advanced on every path,
            // including skips and failures, so it stays aligned with that list.
            int listIndex = 0;
            // 按顺序枚举定位段落，避免剥除列表后按下标取段偏移。
            LiveParagraphCursor cursor = new LiveParagraphCursor(doc);
            foreach (ParagraphAnalysis paragraph in structure.Paragraphs)
            {
                // Messages are pumped on every entry, because this loop does many COM calls per
                // paragraph.
                FormatPipelineSupport.PumpMessagesIfDue();
                if (paragraph == null)
                {
                    listIndex++;
                    continue;
                }

                if (paragraph.IsInsideContainer)
                {
                    listIndex++;
                    continue;
                }

                if (ShouldSkipStyleRefReconcile(structure, listIndex, paragraph.Role))
                {
                    listIndex++;
                    continue;
                }

                // 跳过空段落：不绑样式、不剥编号。
                if (paragraph.IsEmpty)
                {
                    listIndex++;
                    continue;
                }

                // The cursor moves forward through the document. It is efficient only if
                // structure.Paragraphs is ordered by ascending Index, because a lower Index
                // restarts enumeration from the first paragraph.
                Microsoft.Office.Interop.Word.Paragraph targetPara =
                    cursor.GetAt(paragraph.Index);
                if ((object)targetPara == null)
                {
                    listIndex++;
                    continue;
                }

                string liveStyleLocalName = DocumentStructureAnalyzer.SafeGetParagraphStyleName(targetPara);
                int liveOutlineLevel;
                try
                {
                    liveOutlineLevel = (int)targetPara.Format.OutlineLevel;
                }
                catch
                {
                    // An unreadable outline becomes -1. That value fails every heading-level
                    // equality check and falls outside the 1–9 range, so headings get rewritten
                    // and body paragraphs are not treated as heading-outlined.
                    liveOutlineLevel = -1;
                }

                try
                {
                    switch (paragraph.Role)
                    {
                        case ParagraphRole.Heading1:
                            // A heading is rewritten when either its style name or its outline
                            // level disagrees. For example, a paragraph styled "Heading 1" with
                            // body outline is rewritten even though its name already matches.
                            if ((object)h1Style != null
                                && (!string.Equals(liveStyleLocalName, h1Local, StringComparison.OrdinalIgnoreCase)
                                    || liveOutlineLevel != (int)WdOutlineLevel.wdOutlineLevel1))
                            {
                                AutoFormatDiagnostics.LogStyleRefReconcile(
                                    listIndex, paragraph, liveStyleLocalName, liveOutlineLevel,
                                    h1Local, 1, "写入标题1");
                                ApplyHeadingStyleForStyleRef(
                                    targetPara, h1Style, WdOutlineLevel.wdOutlineLevel1);
                                fixedCount++;
                            }
                            break;
                        case ParagraphRole.Heading2:
                            if ((object)h2Style != null
                                && (!string.Equals(liveStyleLocalName, h2Local, StringComparison.OrdinalIgnoreCase)
                                    || liveOutlineLevel != (int)WdOutlineLevel.wdOutlineLevel2))
                            {
                                AutoFormatDiagnostics.LogStyleRefReconcile(
                                    listIndex, paragraph, liveStyleLocalName, liveOutlineLevel,
                                    h2Local, 2, "写入标题2");
                                ApplyHeadingStyleForStyleRef(
                                    targetPara, h2Style, WdOutlineLevel.wdOutlineLevel2);
                                fixedCount++;
                            }
                            break;
                        case ParagraphRole.Heading3:
                            if ((object)h3Style != null
                                && (!string.Equals(liveStyleLocalName, h3Local, StringComparison.OrdinalIgnoreCase)
                                    || liveOutlineLevel != (int)WdOutlineLevel.wdOutlineLevel3))
                            {
                                ApplyHeadingStyleForStyleRef(
                                    targetPara, h3Style, WdOutlineLevel.wdOutlineLevel3);
                                fixedCount++;
                            }
                            break;
                        case ParagraphRole.Heading4:
                            if ((object)h4Style != null
                                && (!string.Equals(liveStyleLocalName, h4Local, StringComparison.OrdinalIgnoreCase)
                                    || liveOutlineLevel != (int)WdOutlineLevel.wdOutlineLevel4))
                            {
                                ApplyHeadingStyleForStyleRef(
                                    targetPara, h4Style, WdOutlineLevel.wdOutlineLevel4);
                                fixedCount++;
                            }
                            break;
                        case ParagraphRole.BodyText:
                        case ParagraphRole.BodyList:
                            // A live built-in heading style counts as "heading" only if it is not
                            // also the Normal style's local name.
                            bool liveStyleIsHeading = IsBuiltInHeadingStyleLocalName(liveStyleLocalName)
                                && !string.Equals(liveStyleLocalName, normalLocal, StringComparison.OrdinalIgnoreCase);
                            bool liveOutlineIsHeading = liveOutlineLevel >= (int)WdOutlineLevel.wdOutlineLevel1
                                && liveOutlineLevel <= (int)WdOutlineLevel.wdOutlineLevel9;
                            // For list-bound body paragraphs, a heading-level outline is reset to
                            // body text directly, keeping the numbering. The Normal style is
                            // reapplied only if a heading style is still attached, with no config
                            // or direct format.
                            if (ShouldPreserveWordListForBodyParagraph(paragraph, targetPara))
                            {
                                if (liveOutlineIsHeading)
                                {
                                    try
                                    {
                                        targetPara.Format.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;
                                        clearedCount++;
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (liveStyleIsHeading && (object)normalStyle != null)
                                {
                                    AutoFormatDiagnostics.LogStyleRefReconcile(
                                        listIndex,
                                        paragraph,
                                        liveStyleLocalName,
                                        liveOutlineLevel,
                                        normalLocal,
                                        (int)WdOutlineLevel.wdOutlineLevelBodyText,
                                        "正文列表段保留编号剥除标题样式");
                                    ApplyBodyParagraphKeepingWordList(
                                        targetPara,
                                        paragraph,
                                        normalStyle,
                                        config: null,
                                        applyDirectFormat: false,
                                        currentStyleAlreadyMatches: false,
                                        listIndex: listIndex);
                                    clearedCount++;
                                }
                            }
                            else if ((object)normalStyle != null && (liveStyleIsHeading || liveOutlineIsHeading))
                            {
                                AutoFormatDiagnostics.LogStyleRefReconcile(
                                    listIndex,
                                    paragraph,
                                    liveStyleLocalName,
                                    liveOutlineLevel,
                                    normalLocal,
                                    (int)WdOutlineLevel.wdOutlineLevelBodyText,
                                    "正文段剥除标题样式");
                                ApplyBodyStyleForStyleRef(targetPara, normalStyle);
                                clearedCount++;
                            }
                            break;
                        default:
                            {
                                // Roles without their own case get the same heading-style or
                                // heading-outline test as unlisted body paragraphs and are moved
                                // to Normal.
                                bool defaultStyleIsHeading = IsBuiltInHeadingStyleLocalName(liveStyleLocalName)
                                    && !string.Equals(liveStyleLocalName, normalLocal, StringComparison.OrdinalIgnoreCase);
                                bool defaultOutlineIsHeading = liveOutlineLevel >= (int)WdOutlineLevel.wdOutlineLevel1
                                    && liveOutlineLevel <= (int)WdOutlineLevel.wdOutlineLevel9;
                                if ((object)normalStyle != null && (defaultStyleIsHeading || defaultOutlineIsHeading))
                                {
                                    AutoFormatDiagnostics.LogStyleRefReconcile(
                                        listIndex,
                                        paragraph,
                                        liveStyleLocalName,
                                        liveOutlineLevel,
                                        normalLocal,
                                        (int)WdOutlineLevel.wdOutlineLevelBodyText,
                                        "正文段剥除标题样式");
                                    ApplyBodyStyleForStyleRef(targetPara, normalStyle);
                                    clearedCount++;
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one paragraph is logged with its Word paragraph number, and the
                    // loop continues with the next.
                    LogHelper.Warning("AutoFormat 校正段落样式失败(段" + paragraph.Index + "):" + ex.Message, ex);
                }

                listIndex++;
            }

            LogHelper.Info("[AutoFormat] STYLEREF样式校正:标题段 " + fixedCount + " | 剥除正文误用标题样式 " + clearedCount);
        }

        /// <summary>
        /// 把结构分析返回的 ParagraphRole 映射到模板里对应的样式键名。
        /// 返回 null 表示这类段落不强制应用模板样式。
        /// </summary>
        public static string MapRoleToStyleKey(ParagraphRole role)
        {
            // Several roles share a key: SignatureLabel uses SignatureName, CoverTopBlock uses
            // CoverProjectName, CoverBottomBlock uses CoverDraftingUnit, and body-like roles use
            // Normal. BrandPage and every unlisted role return null.
            switch (role)
            {
                case ParagraphRole.Title:
                    return "BodyDocumentTitle";
                case ParagraphRole.Subtitle:
                    return "Subtitle";
                case ParagraphRole.Heading1:
                    return "Heading 1";
                case ParagraphRole.Heading2:
                    return "Heading 2";
                case ParagraphRole.Heading3:
                    return "Heading 3";
                case ParagraphRole.Heading4:
                    return "Heading 4";
                case ParagraphRole.BodyText:
                    return "Normal";
                case ParagraphRole.BodyList:
                    return "Normal";
                case ParagraphRole.SignatureName:
                    return "SignatureName";
                case ParagraphRole.SignatureDate:
                    return "SignatureDate";
                case ParagraphRole.SignatureLabel:
                    return "SignatureName";
                case ParagraphRole.CoverProjectName:
                    return "CoverProjectName";
                case ParagraphRole.CoverDocumentType:
                    return "CoverDocumentType";
                case ParagraphRole.CoverDraftingUnit:
                    return "CoverDraftingUnit";
                case ParagraphRole.CoverDraftingDate:
                    return "CoverDraftingDate";
                case ParagraphRole.CoverTopBlock:
                    return "CoverProjectName";
                case ParagraphRole.CoverMiddleBlock:
                    return "CoverTitle";
                case ParagraphRole.CoverMiddleSecondaryBlock:
                    return "CoverSubtitle";
                case ParagraphRole.CoverBottomBlock:
                    return "CoverDraftingUnit";
                case ParagraphRole.FigureCaption:
                    return "FigureCaption";
                case ParagraphRole.TableCaption:
                    return "TableCaption";
                case ParagraphRole.Appendix:
                    return "Normal";
                case ParagraphRole.TailPage:
                    return "Normal";
                case ParagraphRole.BrandPage:
                    return null;
                case ParagraphRole.FrontMatterLabel:
                case ParagraphRole.FrontMatterBody:
                case ParagraphRole.FrontMatterList:
                case ParagraphRole.FrontMatterField:
                    return "Normal";
                default:
                    return null;
            }
        }

        /// <summary>
        /// 根据模板配置更新样式的字体与段距参数。
        /// </summary>
        public static void ApplyStyleParameters(Microsoft.Office.Interop.Word.Style style, FormatStyle config)
        {
            // The public overload always writes the template outline level when one is configured.
            ApplyStyleParameters(style, config, false);
        }

        private static void ApplyStyleParameters(Microsoft.Office.Interop.Word.Style style, FormatStyle config, bool preserveHeadingOutline)
        {
            if (style == null || config == null)
            {
                return;
            }

            // 设置字体
            Font font = style.Font;
            // FontName is the East Asian font and FontNameLatin is the Latin font. Blank values
            // leave the style's existing names unchanged.
            if (!string.IsNullOrWhiteSpace(config.FontName))
            {
                font.NameFarEast = config.FontName;
            }

            if (!string.IsNullOrWhiteSpace(config.FontNameLatin))
            {
                font.Name = config.FontNameLatin;
            }

            // A non-positive font size is treated as unset and keeps the style's size.
            if (config.FontSize > 0)
            {
                font.Size = config.FontSize;
            }

            // Bold and Italic are always written. Each becomes 1 unless the template value is
            // false, so the style's previous setting is always replaced.
            font.Bold = config.Bold != false ? 1 : 0;
            font.Italic = config.Italic != false ? 1 : 0;
            ApplyFontColor(font, config);

            // 设置段落格式
            ParagraphFormat pf = style.ParagraphFormat;
            // Side indents are always zeroed, and the first-line indent is written in character
            // units.
            pf.Alignment = ConvertAlignment(config.Alignment);
            ApplySideIndentsToParagraphFormat(pf);
            ApplyFirstLineIndentToParagraphFormat(pf, config.FirstLineIndentChars);

            // Spacing is written even when the template value is 0, so 0 lines clears existing
            // spacing to 0 pt. Line spacing is skipped when it is not configured.
            pf.SpaceBefore = LinesToPoints(config.SpaceBefore);
            pf.SpaceAfter = LinesToPoints(config.SpaceAfter);
            ApplyLineSpacingToParagraphFormat(pf, config.LineSpacing, config.FontSize);

            // preserveHeadingOutline keeps whatever outline level the style already has.
            if (config.OutlineLevel.HasValue && !preserveHeadingOutline)
            {
                pf.OutlineLevel = ConvertOutlineLevel(config.OutlineLevel.Value);
            }
        }

        /// <summary>
        /// 取段落内容范围：截至首个分页符，或去掉段末回车；内容为空时返回整段范围。
        /// </summary>
        public static Microsoft.Office.Interop.Word.Range TryGetCoverParagraphContentRange(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return null;
            }

            try
            {
                Microsoft.Office.Interop.Word.Range range = paragraph.Range;
                string text = range.Text ?? string.Empty;
                int start = range.Start;
                int end = range.End;
                // For example, a range from 100 to 105 with text "Name\r" yields 100–104. With a
                // page break at text offset 3, it yields 100–103 instead, and the trailing
                // carriage return check is skipped.
                int pageBreakIndex = text.IndexOf('\f');
                if (pageBreakIndex >= 0)
                {
                    end = start + pageBreakIndex;
                }
                else if (end > start && text.EndsWith("\r", StringComparison.Ordinal))
                {
                    end--;
                }

                // When nothing is left, as with an empty paragraph or a page break at offset 0,
                // the whole paragraph range is returned rather than an empty range.
                if (end <= start)
                {
                    return range;
                }

                return range.Document.Range(start, end);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>封面段套用样式前的准备：保留原文，不做裁剪。</summary>
        public static void PrepareCoverParagraphForStyleApply(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return;
            }

            // Nothing in the paragraph is changed; a diagnostic line is written in verbose mode
            // only.
            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.CoverDetail("封面段套用前：保留原文，仅套样式（不调用已停用的段末占位裁剪）");
            }
        }

        /// <summary>裁掉段末的空格、制表符、下划线等占位字符。</summary>
        [Obsolete("已停用：会删除段末带下划线填空等原文。请使用 PrepareCoverParagraphForStyleApply。")]
        public static bool TryTrimCoverLineTrailingFiller(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            Microsoft.Office.Interop.Word.Range content = TryGetCoverParagraphContentRange(paragraph);
            if (content == null)
            {
                return false;
            }

            string rawText;
            try
            {
                rawText = content.Text ?? string.Empty;
            }
            catch
            {
                return false;
            }

            if (string.IsNullOrEmpty(rawText))
            {
                return false;
            }

            int length = rawText.Length;
            // Trailing filler characters are counted back from the end. For example, "Name：____  "
            // keeps "Name：" and drops six characters.
            while (length > 0 && IsCoverLineTrailingFillerChar(rawText[length - 1]))
            {
                length--;
            }

            // Nothing was trimmed, so the paragraph is not written and the method returns false.
            if (length >= rawText.Length)
            {
                return false;
            }

            string trimmed = rawText.Substring(0, length);
            try
            {
                // Assigning Text replaces the content range's text, so all trailing filler
                // characters, including underlined blanks, are removed from the document.
                content.Text = trimmed;
                if (AutoFormatDiagnostics.IsVerbose)
                {
                    AutoFormatDiagnostics.CoverDetail(
                        "[已停用方法] 段末占位已裁剪 | RawLen=" + rawText.Length +
                        " → " + trimmed.Length +
                        " | Text=" + AutoFormatDiagnostics.PreviewText(trimmed, 40));
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 裁剪封面段末占位失败：" + ex.Message, ex);
                return false;
            }
        }

        /// <summary>段落内容是否含有带下划线的字符（逐字检查混合下划线的情况）。</summary>
        public static bool ParagraphContentHasCharacterUnderline(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            Microsoft.Office.Interop.Word.Range content = TryGetCoverParagraphContentRange(paragraph);
            if (content == null)
            {
                return false;
            }

            try
            {
                // A range with no underline at all returns false at once.
                WdUnderline underline = content.Font.Underline;
                if (underline == WdUnderline.wdUnderlineNone)
                {
                    return false;
                }

                // A single underline style covering the whole range returns true without a scan.
                // Only Word's undefined value, which means mixed formatting, falls through to the
                // per-character scan.
                if ((int)underline != (int)WdConstants.wdUndefined)
                {
                    return true;
                }

                Microsoft.Office.Interop.Word.Document doc = content.Document;
                if (doc == null)
                {
                    return false;
                }

                int limit = content.End;
                for (int position = content.Start; position < limit; position++)
                {
                    FormatPipelineSupport.PumpMessagesIfDue();
                    Microsoft.Office.Interop.Word.Range one = doc.Range(position, position + 1);
                    string text = one.Text ?? string.Empty;
                    if (text.Length == 0)
                    {
                        continue;
                    }

                    char ch = text[0];
                    // Paragraph marks, page breaks and cell markers are skipped, so only real
                    // characters decide the result.
                    if (ch != '\r' && ch != '\f' && ch != '\a' && one.Font.Underline != WdUnderline.wdUnderlineNone)
                    {
                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// 按下划线一致的 run 分段写入模板字体参数，避免整段写入改变原有下划线。
        /// </summary>
        public static void ApplyConfiguredFontFormatToRangePreservingUnconfigured(Microsoft.Office.Interop.Word.Range range, FormatStyle config)
        {
            if (range == null || config == null)
            {
                return;
            }

            try
            {
                string text = range.Text ?? string.Empty;
                // Fast path: when the range starts with a real character and has one uniform
                // underline value, the whole range is written at once.
                if (text.Length > 0 && text[0] != '\r' && text[0] != '\f' && text[0] != '\a'
                    && (int)range.Font.Underline != (int)WdConstants.wdUndefined)
                {
                    ApplyConfiguredFontFormatToRunPreservingUnconfigured(range, config);
                    return;
                }
            }
            catch
            {
            }

            Microsoft.Office.Interop.Word.Document doc;
            try
            {
                doc = range.Document;
            }
            catch
            {
                return;
            }

            if (doc == null)
            {
                return;
            }

            int limit;
            try
            {
                limit = range.End;
            }
            catch
            {
                return;
            }

            // Slow path: the range is split into runs of characters with the same underline value,
            // and each run is written separately. For example, "AB__C" with only "__" underlined
            // becomes three runs: A–B, the two underscores, and C.
            int position = range.Start;
            while (position < limit)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                Microsoft.Office.Interop.Word.Range one;
                try
                {
                    one = doc.Range(position, position + 1);
                }
                catch
                {
                    position++;
                    continue;
                }

                string oneText = one.Text ?? string.Empty;
                if (oneText.Length == 0)
                {
                    position++;
                    continue;
                }

                char ch = oneText[0];
                // Control characters between runs are stepped over and are not part of any run's
                // start.
                if (ch == '\r' || ch == '\f' || ch == '\a')
                {
                    position++;
                    continue;
                }

                // The run extends while the underline value matches. Control characters inside a
                // run are stepped over and do not end it, so they fall inside the range written
                // for that run.
                WdUnderline runUnderline = one.Font.Underline;
                int runStart = position;
                position++;
                while (position < limit)
                {
                    FormatPipelineSupport.PumpMessagesIfDue();
                    Microsoft.Office.Interop.Word.Range probe;
                    try
                    {
                        probe = doc.Range(position, position + 1);
                    }
                    catch
                    {
                        break;
                    }

                    string probeText = probe.Text ?? string.Empty;
                    if (probeText.Length == 0)
                    {
                        position++;
                        continue;
                    }

                    char probeChar = probeText[0];
                    if (probeChar == '\r' || probeChar == '\f' || probeChar == '\a')
                    {
                        position++;
                        continue;
                    }

                    if (probe.Font.Underline != runUnderline)
                    {
                        break;
                    }

                    position++;
                }

                // A failure on one run is swallowed, so the remaining runs are still written.
                try
                {
                    ApplyConfiguredFontFormatToRunPreservingUnconfigured(doc.Range(runStart, position), config);
                }
                catch
                {
                }
            }
        }

        private static void ApplyConfiguredFontFormatToRunPreservingUnconfigured(Microsoft.Office.Interop.Word.Range run, FormatStyle config)
        {
            if (run == null || config == null)
            {
                return;
            }

            // Writes only what the template configures, except Bold and Italic, which are always
            // written: each becomes 1 unless the template value is false.
            try
            {
                Font font = run.Font;
                if (!string.IsNullOrWhiteSpace(config.FontName))
                {
                    font.NameFarEast = config.FontName;
                }

                if (!string.IsNullOrWhiteSpace(config.FontNameLatin))
                {
                    font.Name = config.FontNameLatin;
                }

                if (config.FontSize > 0f)
                {
                    font.Size = config.FontSize;
                }

                font.Bold = config.Bold != false ? 1 : 0;
                font.Italic = config.Italic != false ? 1 : 0;
                ApplyFontColor(font, config);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 封面段落套用模板：
        /// 含字符下划线（填空行）时不整段套 Style，按 run 写字体并在写入后恢复下划线；
        /// 要求直接格式时写段落格式（居中填空行改用版心几何居中），否则只补齐与模板不一致的项；
        /// 不含下划线时套 Style 后补齐缺项。
        /// </summary>
        public static void ApplyCoverParagraphFromTemplate(Microsoft.Office.Interop.Word.Paragraph paragraph, Microsoft.Office.Interop.Word.Style style, FormatStyle config, bool applyDirectFormat, bool currentStyleAlreadyMatches, double fontSizeScale = 1.0, int listIndex = -1)
        {
            if (paragraph == null)
            {
                return;
            }

            // Underlined content, typically fill-in blank lines, never gets the paragraph style
            // applied. This applier does not restore underline after a style application, so the
            // style is skipped entirely.
            bool contentHasCharacterUnderline = ParagraphContentHasCharacterUnderline(paragraph);
            if (contentHasCharacterUnderline && AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.CoverDetail(
                    "封面段: 模板未配置项保留(含下划线) | ListIdx=" + listIndex +
                    " | 跳过set_Style=" + (style != null && !currentStyleAlreadyMatches));
            }

            if (contentHasCharacterUnderline)
            {
                if (applyDirectFormat && config != null)
                {
                    // Underline spans are captured before any font write, so they can be compared
                    // and restored afterwards.
                    Microsoft.Office.Interop.Word.Range coverContentRange = TryGetCoverParagraphContentRange(paragraph);
                    List<CharacterUnderlineSpan> savedSpans = CaptureCharacterUnderlineSpans(coverContentRange);
                    if (coverContentRange != null)
                    {
                        ApplyConfiguredFontFormatToRangePreservingUnconfigured(coverContentRange, config);
                    }

                    // A centered template with underline spans is positioned by a computed left
                    // indent. Without spans, the generic paragraph format is written.
                    if (ShouldUseUnderlineFillVisualCenter(config, savedSpans))
                    {
                        TryApplyCoverUnderlineFillLineVisualCenter(paragraph, coverContentRange, config, listIndex);
                    }
                    else
                    {
                        ApplyGenericParagraphDirectFormat(paragraph, config);
                    }
                    // Restoring runs after both the font write and the paragraph format write, so
                    // either one losing underline is repaired.
                    RestoreCharacterUnderlineSpansAfterTemplateApply(coverContentRange, savedSpans, listIndex);
                    return;
                }

                // 仅补格式缺项，不覆盖已有对齐/首行缩进
                if (config != null)
                {
                    // Without direct formatting, only fonts, alignment and first-line indent that
                    // differ from the template are changed.
                    TryApplyCoverParagraphFormatGaps(paragraph, config, fontSizeScale, listIndex);
                }

                return;
            }

            // Cover paragraphs without underline get the style first. The gap filler then adds any
            // template values the style did not bring.
            ApplyStyleToParagraph(paragraph, style, config, applyDirectFormat, currentStyleAlreadyMatches);
            if (config != null)
            {
                TryApplyCoverParagraphFormatGaps(paragraph, config, fontSizeScale, listIndex);
            }
        }

        private static List<CharacterUnderlineSpan> CaptureCharacterUnderlineSpans(Microsoft.Office.Interop.Word.Range content)
        {
            List<CharacterUnderlineSpan> spans = new List<CharacterUnderlineSpan>();
            if (content == null)
            {
                return spans;
            }

            try
            {
                // A range with no underline yields an empty list. If this check throws, the scan
                // continues anyway.
                if (content.Font.Underline == WdUnderline.wdUnderlineNone)
                {
                    return spans;
                }
            }
            catch
            {
            }

            Microsoft.Office.Interop.Word.Document doc;
            try
            {
                doc = content.Document;
            }
            catch
            {
                return spans;
            }

            if (doc == null)
            {
                return spans;
            }

            int limit;
            try
            {
                limit = content.End;
            }
            catch
            {
                return spans;
            }

            int c = content.Start;
            while (c < limit)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                Range one;
                try
                {
                    one = doc.Range(c, c + 1);
                }
                catch
                {
                    c++;
                    continue;
                }

                string beginText;
                WdUnderline firstUnderline;
                try
                {
                    beginText = one.Text ?? string.Empty;
                    firstUnderline = beginText.Length > 0 ? one.Font.Underline : WdUnderline.wdUnderlineNone;
                }
                finally
                {
                    try
                    {
                        // Each one-character range is released right after use, because this loop
                        // creates one COM object per character.
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(one);
                    }
                    catch
                    {
                    }
                }

                if (beginText.Length == 0)
                {
                    c++;
                    continue;
                }

                char row = beginText[0];
                if (row == '\r' || row == '\f' || row == '\a')
                {
                    c++;
                    continue;
                }

                // Characters without underline are never recorded, so spans describe underlined
                // runs only.
                if (firstUnderline == WdUnderline.wdUnderlineNone)
                {
                    c++;
                    continue;
                }

                int spanStart = c;
                c++;
                while (c < limit)
                {
                    FormatPipelineSupport.PumpMessagesIfDue();
                    Range probe;
                    try
                    {
                        probe = doc.Range(c, c + 1);
                    }
                    catch
                    {
                        break;
                    }

                    string probeText;
                    WdUnderline probeUnderline;
                    try
                    {
                        probeText = probe.Text ?? string.Empty;
                        probeUnderline = probeText.Length > 0 ? probe.Font.Underline : WdUnderline.wdUnderlineNone;
                    }
                    finally
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(probe);
                        }
                        catch
                        {
                        }
                    }

                    if (probeText.Length == 0)
                    {
                        c++;
                        continue;
                    }

                    char probeChar = probeText[0];
                    if (probeChar == '\r' || probeChar == '\f' || probeChar == '\a')
                    {
                        c++;
                        continue;
                    }

                    // A span ends where the underline kind changes, not only where underline
                    // stops. For example, a single-underlined run followed by a double-underlined
                    // run gives two spans.
                    if (probeUnderline != firstUnderline)
                    {
                        break;
                    }

                    c++;
                }

                // Start and End are absolute document positions; End is exclusive. They stay valid
                // only while text before and inside the span keeps its length.
                spans.Add(new CharacterUnderlineSpan
                {
                    Start = spanStart,
                    End = c,
                    Underline = firstUnderline
                });
            }

            return spans;
        }

        /// <summary>
        /// 模板写入后若记录的下划线 run 中有字符丢失下划线，则整段恢复原下划线。
        /// </summary>
        private static void RestoreCharacterUnderlineSpansAfterTemplateApply(Microsoft.Office.Interop.Word.Range content, List<CharacterUnderlineSpan> spans, int listIndex)
        {
            if (content == null || spans == null || spans.Count == 0)
            {
                return;
            }

            Microsoft.Office.Interop.Word.Document doc;
            try
            {
                doc = content.Document;
            }
            catch
            {
                return;
            }

            if (doc == null)
            {
                return;
            }

            int limit;
            try
            {
                limit = content.End;
            }
            catch
            {
                return;
            }

            int restoredCount = 0;
            foreach (CharacterUnderlineSpan span in spans)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                // Spans without underline, empty spans, and spans reaching past the current
                // content end are skipped.
                if (span.Underline == WdUnderline.wdUnderlineNone || span.End <= span.Start || span.End > limit)
                {
                    continue;
                }

                bool underlineLost = false;
                try
                {
                    for (int position = span.Start; position < span.End; position++)
                    {
                        FormatPipelineSupport.PumpMessagesIfDue();
                        Microsoft.Office.Interop.Word.Range one = doc.Range(position, position + 1);
                        try
                        {
                            string text = one.Text ?? string.Empty;
                            if (text.Length == 0)
                            {
                                continue;
                            }

                            char ch = text[0];
                            if (ch == '\r' || ch == '\f' || ch == '\a')
                            {
                                continue;
                            }

                            // Only a change to "no underline" counts as loss; a change to another
                            // underline kind is not detected.
                            if (one.Font.Underline == WdUnderline.wdUnderlineNone)
                            {
                                underlineLost = true;
                                break;
                            }
                        }
                        finally
                        {
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(one);
                            }
                            catch
                            {
                            }
                        }
                    }

                    if (!underlineLost)
                    {
                        continue;
                    }

                    // When any character lost its underline, the whole span gets the recorded
                    // underline back.
                    doc.Range(span.Start, span.End).Font.Underline = span.Underline;
                    restoredCount++;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }
            }

            if (restoredCount > 0 && AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.CoverDetail(
                    "填空下划线连带修复 | ListIdx=" + listIndex +
                    " | 恢复run数=" + restoredCount +
                    " | 说明=模板居中/字体写入后 Word 可能清线, 非模板项仅恢复原线");
            }
        }

        /// <summary>
        /// 含下划线填空且模板要求居中时，改用左对齐 + 计算左缩进实现版心视觉居中。
        /// </summary>
        private static bool ShouldUseUnderlineFillVisualCenter(
            FormatStyle config,
            List<CharacterUnderlineSpan> underlineSpans)
        {
            if (config == null || underlineSpans == null || underlineSpans.Count == 0)
            {
                return false;
            }

            // The comparison ignores case but is not trimmed, unlike ConvertAlignment.
            return string.Equals(config.Alignment, "center", StringComparison.OrdinalIgnoreCase);
        }

        private static float GetPageContentWidthPoints(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            try
            {
                // Uses the first section's page width minus both margins. A failure or a
                // non-positive width returns 0, which callers treat as "cannot center".
                if (paragraph?.Range?.Sections != null && paragraph.Range.Sections.Count > 0)
                {
                    PageSetup setup = paragraph.Range.Sections[1].PageSetup;
                    float width = setup.PageWidth - setup.LeftMargin - setup.RightMargin;
                    if (width > 0f)
                    {
                        return width;
                    }
                }
            }
            catch
            {
            }

            return 0f;
        }

        private static bool TryMeasureContentRangeWidthPoints(Microsoft.Office.Interop.Word.Range content, out float widthPoints)
        {
            widthPoints = 0f;
            if (content == null)
            {
                return false;
            }

            try
            {
                int end = content.End;
                string text = content.Text ?? string.Empty;
                // The trailing carriage return is excluded, so the paragraph mark does not add to
                // the measured width.
                if (end > content.Start && text.EndsWith("\r", StringComparison.Ordinal))
                {
                    end--;
                }

                if (end <= content.Start)
                {
                    return false;
                }

                Range body = content.Document.Range(content.Start, end);
                Range probe = body.Duplicate;
                probe.Collapse(WdCollapseDirection.wdCollapseStart);
                Range probeEnd = body.Duplicate;
                probeEnd.Collapse(WdCollapseDirection.wdCollapseEnd);
                if (probeEnd.Start <= probe.Start)
                {
                    return false;
                }

                // Width is the horizontal distance between the collapsed start and end points,
                // read relative to the page. A width of 1 pt or less counts as a failed
                // measurement.
                float startX = Convert.ToSingle(probe.get_Information(WdInformation.wdHorizontalPositionRelativeToPage));
                float endX = Convert.ToSingle(probeEnd.get_Information(WdInformation.wdHorizontalPositionRelativeToPage));
                float lineWidth = endX - startX;
                widthPoints = Math.Abs(lineWidth);
                return widthPoints > 1f;
            }
            catch
            {
            }

            return false;
        }

        private static bool TryApplyCoverUnderlineFillLineVisualCenter(Microsoft.Office.Interop.Word.Paragraph paragraph, Microsoft.Office.Interop.Word.Range content, FormatStyle config, int listIndex)
        {
            if (paragraph == null || content == null)
            {
                return false;
            }

            float pageWidth = GetPageContentWidthPoints(paragraph);
            if (pageWidth <= 0f)
            {
                return false;
            }

            ParagraphFormat pf = paragraph.Format;
            try
            {
                // The paragraph is set to left alignment with zero indents before measuring, so
                // the measurement reflects the line as laid out from the left margin.
                pf.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                pf.LeftIndent = 0f;
                pf.RightIndent = 0f;
                ApplyFirstLineIndentToParagraphFormat(pf, 0d);
            }
            catch
            {
                return false;
            }

            float lineWidth;
            if (!TryMeasureContentRangeWidthPoints(content, out lineWidth))
            {
                // If measuring fails, the method returns false but leaves the left alignment and
                // zeroed indents written above in place.
                return false;
            }

            // Left indent = (content width − line width) / 2. For example, with a 415 pt content
            // width and a 215 pt line, the indent is 100 pt. A line wider than the content area
            // gets an indent of 0.
            float leftIndent = (pageWidth - lineWidth) / 2f;
            if (leftIndent < 0f)
            {
                leftIndent = 0f;
            }

            try
            {
                pf.LeftIndent = leftIndent;
                if (config != null)
                {
                    // Spacing and line spacing from the template are written together with the
                    // indent, because this path bypasses ApplyGenericParagraphDirectFormat.
                    ApplyCoverParagraphSpacingFromConfig(paragraph, config);
                }
            }
            catch
            {
                return false;
            }

            if (AutoFormatDiagnostics.IsVerbose)
            {
                AutoFormatDiagnostics.CoverDetail(
                    "封面填空行版心居中(左缩进) | ListIdx=" + listIndex +
                    " | 版心宽=" + pageWidth.ToString("0.##") +
                    " | 行宽=" + lineWidth.ToString("0.##") +
                    " | LeftIndent=" + leftIndent.ToString("0.##") +
                    " | 对齐=Left(非段落居中按钮语义)");
            }

            return true;
        }

        private static void ApplyCoverParagraphSpacingFromConfig(Microsoft.Office.Interop.Word.Paragraph paragraph, FormatStyle config)
        {
            if (paragraph == null || config == null)
            {
                return;
            }

            try
            {
                ParagraphFormat pf = paragraph.Format;
                // Writes the same spacing as ApplyGenericParagraphDirectFormat, but leaves
                // alignment and indents alone. Failures are swallowed.
                pf.SpaceBefore = LinesToPoints(config.SpaceBefore);
                pf.SpaceAfter = LinesToPoints(config.SpaceAfter);
                ApplyLineSpacingToParagraphFormat(pf, config.LineSpacing, config.FontSize);
            }
            catch
            {
            }
        }

        /// <summary>按模板项补齐封面/落款段与模板不一致的字体、对齐与首行缩进，并恢复填空下划线。</summary>
        public static bool TryApplyCoverParagraphFormatGaps(
            Microsoft.Office.Interop.Word.Paragraph paragraph,
            FormatStyle config,
            double fontSizeScale = 1.0,
            int listIndex = -1)
        {
            if (paragraph == null || config == null)
            {
                return false;
            }

            // 在补字体/缩进之前记录下划线 run 并决定是否采用版心几何居中。
            Microsoft.Office.Interop.Word.Range coverContentRange = TryGetCoverParagraphContentRange(paragraph);
            List<CharacterUnderlineSpan> coverUnderlineSpans = CaptureCharacterUnderlineSpans(coverContentRange);
            bool useUnderlineFillCenter = ShouldUseUnderlineFillVisualCenter(config, coverUnderlineSpans);

            WdParagraphAlignment alignBefore = WdParagraphAlignment.wdAlignParagraphLeft;
            float indentBefore = 0f;
            try
            {
                alignBefore = paragraph.Format.Alignment;
                indentBefore = paragraph.Format.LeftIndent;
            }
            catch
            {
            }

            float sizeBefore;
            string namesBefore;
            TryReadParagraphFontMetrics(paragraph, out sizeBefore, out namesBefore);

            bool modified = false;
            // fontSizeScale 仅用于诊断输出，不再参与字号计算。
            FormatStyle effectiveConfig = config;

            if (coverContentRange != null)
            {
                // The expected size is floored at 6 pt for comparison only. For example, a
                // template of 5 pt is compared as 6 pt, while the font writer still writes 5 pt.
                float expectedSize = effectiveConfig.FontSize > 0f ? effectiveConfig.FontSize : 0f;
                if (expectedSize > 0f && expectedSize < 6f)
                {
                    expectedSize = 6f;
                }

                bool sizeDiffers = expectedSize > 0f && Math.Abs(sizeBefore - expectedSize) > 0.5f;
                bool fontDiffers = ParagraphDirectFormatDiffersFromTemplate(paragraph, effectiveConfig)
                    || ParagraphLatinFontDiffersFromTemplate(paragraph, effectiveConfig);
                if (sizeDiffers || fontDiffers)
                {
                    ApplyConfiguredFontFormatToRangePreservingUnconfigured(coverContentRange, effectiveConfig);
                    modified = true;
                }
            }

            // Geometric centering replaces both the alignment and the first-line indent fixes,
            // because it sets its own alignment and indents.
            if (useUnderlineFillCenter)
            {
                if (TryApplyCoverUnderlineFillLineVisualCenter(paragraph, coverContentRange, effectiveConfig, listIndex))
                {
                    modified = true;
                }
            }
            else
            {
                if (ParagraphAlignmentDiffersFromTemplate(paragraph, effectiveConfig))
                {
                    try
                    {
                        paragraph.Format.Alignment = ConvertAlignment(effectiveConfig.Alignment);
                        modified = true;
                    }
                    catch
                    {
                    }
                }

                if (ParagraphFirstLineIndentDiffersFromTemplate(paragraph, effectiveConfig))
                {
                    try
                    {
                        ApplyFirstLineIndentToParagraphFormat(paragraph.Format, effectiveConfig.FirstLineIndentChars);
                        modified = true;
                    }
                    catch
                    {
                    }
                }
            }

            // Underline is restored on every call, even when nothing was modified.
            RestoreCharacterUnderlineSpansAfterTemplateApply(coverContentRange, coverUnderlineSpans, listIndex);

            if (modified && AutoFormatDiagnostics.IsVerbose)
            {
                WdParagraphAlignment alignAfter = alignBefore;
                float indentAfter = indentBefore;
                try
                {
                    alignAfter = paragraph.Format.Alignment;
                    indentAfter = paragraph.Format.LeftIndent;
                }
                catch
                {
                }

                float sizeAfter;
                string namesAfter;
                TryReadParagraphFontMetrics(paragraph, out sizeAfter, out namesAfter);
                AutoFormatDiagnostics.CoverDetail(
                    "封面段补格式 | ListIdx=" + listIndex +
                    " | 对齐前=" + alignBefore +
                    " | 对齐后=" + alignAfter +
                    " | 左缩进前=" + indentBefore.ToString("0.##") +
                    " | 左缩进后=" + indentAfter.ToString("0.##") +
                    " | 版心几何居中=" + useUnderlineFillCenter +
                    " | 字号前=" + sizeBefore +
                    " | 字号后=" + sizeAfter +
                    " | 有效字号=" + effectiveConfig.FontSize +
                    " | 按run补字体=" + (coverContentRange != null) +
                    " | 识别FontSizeScale=" + fontSizeScale.ToString("0.###") + "(已计入有效字号,勿重复缩放)");
            }

            return modified;
        }

        private static bool IsCoverLineTrailingFillerChar(char c)
        {
            // These are the characters trimmed by the obsolete trim method: space, tab,
            // underscore, no-break space and ideographic space.
            return c == ' ' || c == '\t' || c == '_' || c == '\u00A0' || c == '\u3000';
        }

        /// <summary>由样式映射表构建“键名→样式本地名称”映射。</summary>
        public static Dictionary<string, string> BuildStyleLocalNameMap(Dictionary<string, Microsoft.Office.Interop.Word.Style> styleMap)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (styleMap == null)
            {
                return map;
            }

            foreach (KeyValuePair<string, Microsoft.Office.Interop.Word.Style> entry in styleMap)
            {
                if (string.IsNullOrEmpty(entry.Key) || entry.Value == null)
                {
                    continue;
                }

                // The result map ignores case, so of two source keys differing only in case, the
                // first one enumerated keeps its local name.
                if (map.ContainsKey(entry.Key))
                {
                    continue;
                }

                try
                {
                    // Styles whose local name is empty or unreadable get no entry. A lookup for
                    // that key then yields null in ReconcileParagraphStylesForStyleRef.
                    string localName = entry.Value.NameLocal ?? string.Empty;
                    if (!string.IsNullOrEmpty(localName))
                    {
                        map[entry.Key] = localName;
                    }
                }
                catch
                {
                }
            }

            return map;
        }

        /// <summary>
        /// 把模板字体与段落格式写为段落直接格式。
        /// </summary>
        public static void ApplyDirectFormatOverride(Microsoft.Office.Interop.Word.Paragraph paragraph, FormatStyle config)
        {
            if (paragraph == null || config == null)
            {
                return;
            }

            try
            {
                // Fonts are written run by run before the paragraph format. Cancellation is
                // rethrown, and any other failure is logged and stops the remaining writes.
                ApplyFontDirectFormat(paragraph.Range, config);
                ApplyGenericParagraphDirectFormat(paragraph, config);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 写入段落直接格式失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 第二封面长标题段落直接格式化：补齐 runs 字号/字体等直接属性与段落格式。
        /// </summary>
        public static void ApplyLongCoverTitleParagraphDirectFormat(Microsoft.Office.Interop.Word.Paragraph paragraph, FormatStyle config)
        {
            if (paragraph == null || config == null)
            {
                return;
            }

            try
            {
                // Fonts go to the content range only, without the paragraph mark or anything after
                // a page break. If no content range can be built, only the size is written, to the
                // whole paragraph.
                Microsoft.Office.Interop.Word.Range content = TryGetCoverParagraphContentRange(paragraph);
                if (content != null)
                {
                    ApplyConfiguredFontFormatToRangePreservingUnconfigured(content, config);
                }
                else if (config.FontSize > 0f)
                {
                    paragraph.Range.Font.Size = config.FontSize;
                }

                ApplyGenericParagraphDirectFormat(paragraph, config);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 写入长封面标题段落格式失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 落款段落直接格式：左缩进半版心 + 居中 + 清首行缩进，按模板写字体、段距与行距，大纲级别为正文。
        /// </summary>
        public static void ApplySignatureParagraphDirectFormat(Microsoft.Office.Interop.Word.Paragraph paragraph, FormatStyle config)
        {
            if (paragraph == null || config == null)
            {
                return;
            }

            try
            {
                // The indent is read before any write. Left indent is half the content width; for
                // example, a 595 pt page with 90 pt margins gives 415 pt and an indent of 207.5
                // pt. Centered text then sits in the right half.
                float leftIndent = GetSignatureRegionLeftIndent(paragraph);
                ApplyFontDirectFormat(paragraph.Range, config);
                ParagraphFormat pf = paragraph.Format;
                pf.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                pf.LeftIndent = leftIndent;
                pf.RightIndent = 0f;
                ApplyFirstLineIndentToParagraphFormat(pf, 0.0d);
                pf.SpaceBefore = LinesToPoints(config.SpaceBefore);
                pf.SpaceAfter = LinesToPoints(config.SpaceAfter);
                ApplyLineSpacingToParagraphFormat(pf, config.LineSpacing, config.FontSize);
                // The outline level is forced to body text, so signature lines never appear as
                // headings, whatever the template sets.
                pf.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 写入落款段落直接格式失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 仅套字体/字号/加粗（不改对齐与缩进），大纲级别置为正文。
        /// </summary>
        public static void ApplySignatureFontOnly(Microsoft.Office.Interop.Word.Paragraph paragraph, FormatStyle config)
        {
            if (paragraph == null || config == null)
            {
                return;
            }

            try
            {
                // Only fonts and outline level change; alignment, indents and spacing stay as they
                // are.
                ApplyFontDirectFormat(paragraph.Range, config);
                paragraph.Format.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 写入落款字体失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 落款区域左缩进：版心宽度的一半；无法读取页面设置时取 8 厘米。
        /// </summary>
        public static float GetSignatureRegionLeftIndent(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            try
            {
                // Uses the first section of the paragraph's range. If the page setup cannot be
                // read or the width is not positive, the fallback is 8 cm, about 226.77 pt.
                if (paragraph?.Range?.Sections != null && paragraph.Range.Sections.Count > 0)
                {
                    PageSetup pageSetup = paragraph.Range.Sections[1].PageSetup;
                    float contentWidth = pageSetup.PageWidth - pageSetup.LeftMargin - pageSetup.RightMargin;
                    if (contentWidth > 0)
                    {
                        return contentWidth * 0.5f;
                    }
                }
            }
            catch
            {
            }

            return CentimetersToPoints(8d);
        }

        /// <summary>当前段是否已为落款使用的版心右半区居中布局。</summary>
        public static bool UsesSignatureRegionCenterLayout(Microsoft.Office.Interop.Word.Paragraph paragraph)
        {
            if (paragraph == null)
            {
                return false;
            }

            try
            {
                ParagraphFormat pf = paragraph.Format;
                // Counts as the signature layout when the paragraph is centered and its left
                // indent is within 2 pt of half the content width.
                if (pf.Alignment != WdParagraphAlignment.wdAlignParagraphCenter)
                {
                    return false;
                }

                float expectedLeft = GetSignatureRegionLeftIndent(paragraph);
                return Math.Abs(pf.LeftIndent - expectedLeft) <= 2f;
            }
            catch
            {
                return false;
            }
        }

        private static void ApplyFontDirectFormat(Microsoft.Office.Interop.Word.Range range, FormatStyle config)
        {
            // Font direct formatting always goes through the run-by-run writer, so existing
            // underline runs are kept separate.
            ApplyConfiguredFontFormatToRangePreservingUnconfigured(range, config);
        }

        /// <summary>
        /// 解析是否保留原字体颜色：选项优先，其次全局设置，均未设置时默认保留。
        /// </summary>
        public static bool ResolveKeepOriginalFontColor(FormatOptions options, FormatGlobalSettings globalSettings)
        {
            // Options override global settings, and an unset value falls through to the next
            // level. For example, options unset and global false gives false. With both unset, the
            // original color is kept.
            if (options != null && options.KeepOriginalFontColor.HasValue)
            {
                return options.KeepOriginalFontColor.Value;
            }

            if (globalSettings != null && globalSettings.KeepOriginalFontColor.HasValue)
            {
                return globalSettings.KeepOriginalFontColor.Value;
            }

            return true;
        }

        /// <summary>
        /// 仅写入模板显式配置的字体颜色；未配置时保持不变。
        /// </summary>
        public static void ApplyParagraphFontColorOnly(Microsoft.Office.Interop.Word.Paragraph paragraph, FormatStyle config)
        {
            if (paragraph == null || config == null)
            {
                return;
            }

            try
            {
                Microsoft.Office.Interop.Word.Range range = paragraph.Range;
                if (range != null)
                {
                    // Only a color the parser accepts is written; anything else leaves the
                    // paragraph color unchanged.
                    ApplyFontColor(range.Font, config);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 写入段落字体颜色失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 模板配置了字体颜色时写入该颜色；未配置且要求默认黑色时把段落字体设为黑色。
        /// </summary>
        public static void ApplyParagraphFontColorFromTemplate(Microsoft.Office.Interop.Word.Paragraph paragraph, FormatStyle config, bool defaultToBlackWhenUnset)
        {
            if (paragraph == null)
            {
                return;
            }

            // A configured color takes priority. The default-to-black path runs only when the
            // template has no color and the caller asks for black.
            if (config != null && !string.IsNullOrWhiteSpace(config.FontColor))
            {
                ApplyParagraphFontColorOnly(paragraph, config);
                return;
            }

            if (!defaultToBlackWhenUnset)
            {
                return;
            }

            try
            {
                Microsoft.Office.Interop.Word.Range range = paragraph.Range;
                if (range != null)
                {
                    range.Font.Color = WdColor.wdColorBlack;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 写入段落默认黑色失败：" + ex.Message, ex);
            }
        }

        private static void ApplyFontColor(Microsoft.Office.Interop.Word.Font font, FormatStyle config)
        {
            // A blank color means "not configured" and leaves the color as it is. Unparsable
            // values and write failures are ignored.
            if (font == null || config == null || string.IsNullOrWhiteSpace(config.FontColor))
            {
                return;
            }

            try
            {
                int oleColor;
                if (TryParseRgbFontColor(config.FontColor, out oleColor))
                {
                    font.Color = (WdColor)oleColor;
                }
            }
            catch
            {
            }
        }

        private static bool TryParseRgbFontColor(string colorString, out int oleColor)
        {
            oleColor = 0;
            string trimmed = (colorString ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            // Three spellings of black are accepted directly. Any other hex string is not parsed
            // and returns false.
            if (string.Equals(trimmed, "RGB(0,0,0)", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "black", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "#000000", StringComparison.OrdinalIgnoreCase))
            {
                oleColor = 0;
                return true;
            }

            if (trimmed.StartsWith("RGB(", StringComparison.OrdinalIgnoreCase)
                && trimmed.EndsWith(")", StringComparison.Ordinal))
            {
                // The text between "RGB(" and ")" is split on commas, and each part is trimmed
                // before parsing.
                string[] parts = trimmed.Substring(4, trimmed.Length - 5).Split(',');
                int r;
                int g;
                int b;
                if (parts.Length == 3
                    && int.TryParse(parts[0].Trim(), out r)
                    && int.TryParse(parts[1].Trim(), out g)
                    && int.TryParse(parts[2].Trim(), out b))
                {
                    // Word colors store red in the low byte, then green, then blue. For example,
                    // RGB(255,128,0) gives 255 | (128 << 8) = 33023.
                    oleColor = r | (g << 8) | (b << 16);
                    return true;
                }
            }

            return false;
        }

        private static void ApplyGenericParagraphDirectFormat(Microsoft.Office.Interop.Word.Paragraph paragraph, FormatStyle config)
        {
            if (paragraph == null || config == null)
            {
                return;
            }

            // The same paragraph settings as in ApplyStyleParameters, written to the paragraph
            // instead of the style. There is no try here, so a COM failure propagates to the
            // caller.
            ParagraphFormat pf = paragraph.Format;
            pf.Alignment = ConvertAlignment(config.Alignment);
            ApplySideIndentsToParagraphFormat(pf);
            ApplyFirstLineIndentToParagraphFormat(pf, config.FirstLineIndentChars);
            pf.SpaceBefore = LinesToPoints(config.SpaceBefore);
            pf.SpaceAfter = LinesToPoints(config.SpaceAfter);
            ApplyLineSpacingToParagraphFormat(pf, config.LineSpacing, config.FontSize);
            if (config.OutlineLevel.HasValue)
            {
                pf.OutlineLevel = ConvertOutlineLevel(config.OutlineLevel.Value);
            }
        }

        private static void AddAlias(Dictionary<string, Microsoft.Office.Interop.Word.Style> map, string name, Microsoft.Office.Interop.Word.Style style)
        {
            if (map == null || style == null || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            // The first style registered for a name is kept, and later duplicates are ignored.
            // Whether names differing in case collide depends on the map's comparer.
            if (!map.ContainsKey(name))
            {
                map.Add(name, style);
            }
        }

        /// <summary>
        /// StyleRef 等遍历：Paragraphs[n] 随段落被剥离列表后会偏移，
        /// 用 GetEnumerator() 顺序枚举定位，避免随机下标取段。
        /// </summary>
        internal sealed class LiveParagraphCursor
        {
            /// <summary>
            /// _enumerator is created on first use, and _position is the 1-based number of the
            /// paragraph at _enumerator.Current (0 before the first MoveNext).
            /// </summary>
            private readonly Document _doc;
            private System.Collections.IEnumerator _enumerator;
            private int _position;

            public LiveParagraphCursor(Document doc)
            {
                _doc = doc;
            }

            public Microsoft.Office.Interop.Word.Paragraph GetAt(int paragraphIndex)
            {
                if (_doc == null || paragraphIndex < 1)
                {
                    return null;
                }

                try
                {
                    // A request behind the current position restarts enumeration from the first
                    // paragraph. For example, after GetAt(7), GetAt(3) enumerates three paragraphs
                    // again, while GetAt(7) again returns the current paragraph without moving.
                    if (_enumerator == null || paragraphIndex < _position)
                    {
                        _enumerator = _doc.Paragraphs.GetEnumerator();
                        _position = 0;
                    }

                    // The enumerator advances one paragraph at a time, pumping messages. Running
                    // past the last paragraph returns null and leaves _position at the last
                    // reachable number.
                    while (_position < paragraphIndex)
                    {
                        FormatPipelineSupport.PumpMessagesIfDue();
                        if (!_enumerator.MoveNext())
                        {
                            return null;
                        }

                        _position++;
                    }

                    return _enumerator.Current as Microsoft.Office.Interop.Word.Paragraph;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Cancellation is rethrown. Any other failure returns null, and the cursor
                    // keeps its state.
                    return null;
                }
            }
        }

        /// <summary>
        /// One recorded underline run: Start and End are absolute document positions with End
        /// exclusive, and Underline is the kind shared by every non-control character in between.
        /// </summary>
        private struct CharacterUnderlineSpan
        {
            public int Start;

            public int End;

            public WdUnderline Underline;
        }
    }
}
