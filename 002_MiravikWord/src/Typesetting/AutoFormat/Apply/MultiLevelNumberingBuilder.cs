/*
 * Builds a Word outline-numbered list template from a `FormatNumberingScheme` and attaches it to
 * heading levels 1 to 4. `ApplyHeadingNumbering` creates and configures the template, binds it to
 * the built-in heading styles through `BindOneHeadingLevel`, and publishes it in
 * `DocumentStructure.HeadingNumberingTemplate`. `ApplyToHeadingParagraphs` later reads that
 * published template and applies it paragraph by paragraph to the analysed headings, so it must
 * run after `ApplyHeadingNumbering` has been given the same structure. If it runs first or the
 * build failed, it finds no template and only warns. Failures are logged and copied into
 * `FormatSummary` warnings instead of being thrown.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    public static partial class MultiLevelNumberingBuilder
    {
        /// <summary>
        /// Legacy entry point: with no structure it takes the path that binds all four Heading
        /// styles and publishes nothing.
        /// </summary>
        public static void ApplyHeadingNumbering(Word.Document doc, FormatNumberingScheme scheme)
        {
            ApplyHeadingNumbering(doc, scheme, null, null);
        }

        public static void ApplyHeadingNumbering(
            Word.Document doc,
            FormatNumberingScheme scheme,
            DocumentStructure structure,
            FormatSummary summary)
        {
            // Cleared before any early return, so a null document, a disabled scheme or a later
            // exception all leave the template null and make `ApplyToHeadingParagraphs` keep the
            // manual prefixes.
            if (structure != null)
            {
                structure.HeadingNumberingTemplate = null;
            }

            if (doc == null)
            {
                return;
            }

            if (scheme == null || !scheme.Enabled)
            {
                return;
            }

            try
            {
                Word.ListTemplate template = CreateOrResetListTemplate(doc);
                ConfigureListLevels(template, scheme);
                if (structure == null)
                {
                    // 兼容旧调用入口；新格式化主链传入统一结构后会跳过全局 HeadingN 绑定。
                    BindListTemplateToHeadings(doc, template);
                    return;
                }

                // Only levels the scheme actually numbers are bound, unlike the legacy path.
                for (int levelIndex = 1; levelIndex <= 4; levelIndex++)
                {
                    if (!HasNumberedLevel(scheme, levelIndex))
                    {
                        continue;
                    }

                    // The built-in heading style constants step down by one per level, so Heading1
                    // minus (level - 1) picks the style: level 3 gives Heading1 - 2, which is
                    // Heading3.
                    BindOneHeadingLevel(
                        doc,
                        template,
                        (Word.WdBuiltinStyle)(Word.WdBuiltinStyle.wdStyleHeading1 - levelIndex + 1),
                        levelIndex);
                }

                // Published only after every binding succeeded; an exception above skips this line
                // and the template stays null.
                structure.HeadingNumberingTemplate = template;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 应用多级标题编号失败：" + ex.Message, ex);
                if (summary != null)
                {
                    summary.Warnings.Add("多级标题编号未完全应用，未获得真实编号的标题将保留手工前缀。");
                }
            }
        }

        /// <summary>
        /// Reports whether the scheme gives this level a non-blank format and a style other than
        /// "none".
        /// </summary>
        private static bool HasNumberedLevel(FormatNumberingScheme scheme, int level)
        {
            FormatNumberingLevel item = null;
            if (scheme?.Levels != null)
            {
                // The loop does not stop at the first match, so with duplicate entries for a level
                // the last one decides.
                foreach (FormatNumberingLevel candidate in scheme.Levels)
                {
                    if (candidate != null && candidate.Level == level)
                    {
                        item = candidate;
                    }
                }
            }

            return item != null &&
                   !string.IsNullOrWhiteSpace(item.Format) &&
                   ConvertNumberStyle(item.Style) != Word.WdListNumberStyle.wdListNumberStyleNone;
        }

        /// <summary>
        /// Returns false only when no template or paragraph list is available; failures on single
        /// headings are logged and the method still returns true.
        /// </summary>
        internal static bool ApplyToHeadingParagraphs(
            FormatNumberingScheme scheme,
            DocumentStructure structure,
            FormatSummary summary)
        {
            Word.ListTemplate template = structure?.HeadingNumberingTemplate;
            if (template == null || structure.Paragraphs == null)
            {
                LogHelper.Warning("AutoFormat 本次标题编号模板不可用，已保留手工编号前缀。");
                if (summary != null)
                {
                    summary.Warnings.Add("本次标题编号模板不可用，已保留手工编号前缀。");
                }
                return false;
            }

            // False for the first heading so Word starts a new list there; set true only after a
            // heading really received native numbering, so later headings continue the same list.
            bool continuePrevious = false;
            foreach (ParagraphAnalysis analysis in structure.Paragraphs)
            {
                FormatPipelineSupport.PumpMessagesIfDue();

                // Empty paragraphs, paragraphs in containers and non-heading roles are never
                // numbered.
                if (analysis == null ||
                    analysis.IsEmpty ||
                    analysis.IsInsideContainer ||
                    !TitleNumberStripper.IsHeadingRole(analysis.Role))
                {
                    continue;
                }

                // Headings that keep an original outline deeper than 4 fall outside the four
                // numbered levels and are left alone.
                if (analysis.PreserveOriginalOutline && analysis.OriginalOutlineLevel > 4)
                {
                    continue;
                }

                // Every heading role other than Heading1 to Heading3 is treated as level 4.
                int level = analysis.Role == ParagraphRole.Heading1 ? 1
                    : analysis.Role == ParagraphRole.Heading2 ? 2
                    : analysis.Role == ParagraphRole.Heading3 ? 3
                    : 4;
                if (!HasNumberedLevel(scheme, level))
                {
                    continue;
                }

                Word.Range range = null;
                try
                {
                    range = analysis.Paragraph?.Range;
                    // Only main-text headings outside tables are numbered; headers, footers, text
                    // boxes and table cells are skipped.
                    if (range == null ||
                        range.StoryType != Word.WdStoryType.wdMainTextStory ||
                        TableApplier.IsRangeInsideTable(range))
                    {
                        continue;
                    }

                    range.ListFormat.ApplyListTemplateWithLevel(
                        template,
                        continuePrevious,
                        Word.WdListApplyTo.wdListApplyToThisPointForward,
                        Word.WdDefaultListBehavior.wdWord10ListBehavior,
                        level);
                    // The apply call can return without producing a readable number, so the result
                    // is checked and a miss is turned into an exception to share the warning path
                    // below.
                    if (!TitleNumberStripper.HasActualNativeNumbering(range, level))
                    {
                        throw new InvalidOperationException("宿主没有生成可读取的原生编号。");
                    }
                    continuePrevious = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning(
                        "AutoFormat 标题原生编号未生效(段" + analysis.Index + "):" + ex.Message,
                        ex);
                    if (summary != null)
                    {
                        summary.Warnings.Add("段" + analysis.Index + "的标题原生编号未生效，将保留手工前缀。");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Every call adds a new outline-numbered template to the document's collection;
        /// `Type.Missing` leaves its name unset.
        /// </summary>
        public static Word.ListTemplate CreateOrResetListTemplate(Word.Document doc)
        {
            Word.ListTemplates templates = doc.ListTemplates;
            object outlineNumbered = true;
            object missing = Type.Missing;
            return templates.Add(ref outlineNumbered, ref missing);
        }

        public static void ConfigureListLevels(Word.ListTemplate template, FormatNumberingScheme scheme)
        {
            if (template == null || scheme == null || scheme.Levels == null)
            {
                return;
            }

            foreach (FormatNumberingLevel item in scheme.Levels)
            {
                // Word list templates have levels 1 to 9; entries outside that range are ignored.
                if (item == null || item.Level < 1 || item.Level > 9)
                {
                    continue;
                }

                Word.ListLevel listLevel = template.ListLevels[item.Level];
                listLevel.NumberStyle = ConvertNumberStyle(item.Style);
                // A blank format keeps the level's existing number format, while the number style
                // is always overwritten.
                if (!string.IsNullOrWhiteSpace(item.Format))
                {
                    listLevel.NumberFormat = item.Format;
                }

                // Zero number, text and tab positions put the number flush left, and a trailing
                // space instead of a tab separates it from the heading text.
                listLevel.Alignment = Word.WdListLevelAlignment.wdListLevelAlignLeft;
                listLevel.NumberPosition = 0;
                listLevel.TextPosition = 0;
                listLevel.TabPosition = 0;
                listLevel.TrailingCharacter = Word.WdTrailingCharacter.wdTrailingSpace;
            }
        }

        public static void BindListTemplateToHeadings(Word.Document doc, Word.ListTemplate template)
        {

            if (doc == null || template == null)
            {
                return;
            }

            BindOneHeadingLevel(doc, template, Word.WdBuiltinStyle.wdStyleHeading1, 1);
            BindOneHeadingLevel(doc, template, Word.WdBuiltinStyle.wdStyleHeading2, 2);
            BindOneHeadingLevel(doc, template, Word.WdBuiltinStyle.wdStyleHeading3, 3);
            BindOneHeadingLevel(doc, template, Word.WdBuiltinStyle.wdStyleHeading4, 4);
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces: " ChineseUpper " becomes "chineseupper"
        /// and maps to `SimpChinNum3`. Null, empty or unknown names all fall back to Arabic
        /// numbers, so only "none" yields an unnumbered level.
        /// </summary>
        public static Word.WdListNumberStyle ConvertNumberStyle(string style)
        {
            string value = (style ?? string.Empty).Trim().ToLowerInvariant();
            switch (value)
            {
                case "chinese":
                    return Word.WdListNumberStyle.wdListNumberStyleSimpChinNum2;
                case "chineseupper":
                    return Word.WdListNumberStyle.wdListNumberStyleSimpChinNum3;
                case "chinesenum1":
                    return Word.WdListNumberStyle.wdListNumberStyleSimpChinNum1;
                case "none":
                    return Word.WdListNumberStyle.wdListNumberStyleNone;
                case "uppercaseroman":
                    return Word.WdListNumberStyle.wdListNumberStyleUppercaseRoman;
                case "lowercaseroman":
                    return Word.WdListNumberStyle.wdListNumberStyleLowercaseRoman;
                case "uppercaseletter":
                    return Word.WdListNumberStyle.wdListNumberStyleUppercaseLetter;
                case "lowercaseletter":
                    return Word.WdListNumberStyle.wdListNumberStyleLowercaseLetter;
                default:
                    return Word.WdListNumberStyle.wdListNumberStyleArabic;
            }
        }
    }
}
