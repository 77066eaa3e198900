/*
 * Maps template style keys to Word styles and writes template formatting onto styles and
 * paragraphs. GetWordStyle resolves or creates a style. ApplyStyleDefinitions uses it to push each
 * template entry into the document's styles. ReapplyParagraphStylesForRoles builds a key-to-style
 * map and reaches live paragraphs through LiveParagraphCursor by analysis index. The
 * paragraph-level helpers differ in whether they assign Style or copy the style's formatting to
 * keep a Word list. They also differ in whether they then force the outline level.
 */
namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Miravik.Common;
    using Miravik.Word.Typesetting.AutoFormat.Common;
    using Miravik.Word.Typesetting.AutoFormat.Models;
    using Microsoft.Office.Interop.Word;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static partial class StyleApplier
    {
        /// <summary>
        /// 取得模板样式键对应的 Word 样式：内置样式（Normal、Heading 1～4 等）按内置编号取；
        /// 其他按 styleName / styleId / 键名查找已有样式，找不到时新建段落样式（基于正文）。失败返回 null。
        /// </summary>
        public static Style GetWordStyle(Document doc, string key, FormatStyle config)
        {
            if (doc == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            try
            {
                // The key is tried first, then the config's StyleId. A built-in match is fetched
                // by enum, not by its localized name.
                WdBuiltinStyle? builtIn = GetBuiltInStyle(key) ?? GetBuiltInStyle(config?.StyleId);
                if (builtIn.HasValue)
                {
                    object id = builtIn.Value;
                    return doc.Styles[id];
                }

                // The name is chosen in order StyleName, StyleId, key. For example, blank
                // StyleName, StyleId "BodyText" and key "Body" search "BodyText", then "Body", and
                // create "BodyText" if neither exists.
                string name = !string.IsNullOrWhiteSpace(config?.StyleName) ? config.StyleName
                    : !string.IsNullOrWhiteSpace(config?.StyleId) ? config.StyleId
                    : key;
                Style existing = FindStyleByName(doc, name) ?? FindStyleByName(doc, key);
                if (existing != null)
                {
                    return existing;
                }

                // A new style is a paragraph style based on Normal, so properties the template
                // leaves unset come from body text.
                Style created = doc.Styles.Add(name, WdStyleType.wdStyleTypeParagraph);
                created.BaseStyle = WdBuiltinStyle.wdStyleNormal;
                return created;
            }
            catch (Exception ex)
            {
                // Any COM error gives null; ApplyStyleDefinitions skips such keys.
                LogHelper.Warning("AutoFormat 取得样式失败(" + key + ")：" + ex.Message, ex);
                return null;
            }
        }

        /// <summary>
        /// 把模板中的样式参数写入文档的 Word 样式（样式面板可见），再按全局设置写页眉/页脚样式的字体。
        /// </summary>
        public static void ApplyStyleDefinitions(Document doc, Dictionary<string, FormatStyle> styles, FormatGlobalSettings globalSettings)
        {
            if (doc == null || styles == null)
            {
                return;
            }

            foreach (KeyValuePair<string, FormatStyle> item in styles)
            {
                FormatPipelineSupport.PumpMessagesIfDue();
                if (item.Value == null)
                {
                    continue;
                }

                Style style = GetWordStyle(doc, item.Key, item.Value);
                if (style == null)
                {
                    continue;
                }

                try
                {
                    // Built-in heading styles keep the outline level Word gives them.
                    bool builtInHeading = IsBuiltInHeadingStyleLocalName(SafeNameLocal(style));
                    // An exception here is logged and the loop continues with the next template
                    // entry.
                    ApplyStyleParameters(style, item.Value, builtInHeading);
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("AutoFormat 写入样式定义失败(" + item.Key + ")：" + ex.Message, ex);
                }
            }

            if (globalSettings != null)
            {
                // Header and footer fonts are written only when global settings are given;
                // ApplyStyleFont ignores blank font names.
                ApplyStyleFont(doc, WdBuiltinStyle.wdStyleHeader, globalSettings.HeaderFontName);
                ApplyStyleFont(doc, WdBuiltinStyle.wdStyleFooter, globalSettings.FooterFontName);
            }
        }

        /// <summary>
        /// 只对指定角色的段落重新套用模板样式（先按样式映射取样式，再按角色套用，直接格式按需写入）。
        /// </summary>
        public static void ReapplyParagraphStylesForRoles(Document doc, DocumentStructure structure, FormatTemplate template,
            FormatOptions options, params ParagraphRole[] roles)
        {
            if (doc == null || structure?.Paragraphs == null || template?.Styles == null || roles == null || roles.Length == 0)
            {
                return;
            }

            // Null options are replaced by defaults so the option flags read below are always
            // available.
            options = options ?? new FormatOptions();
            // The style map is built once per call and then shared by every matching paragraph.
            Dictionary<string, Style> styleMap = BuildStyleMap(doc, template.Styles);
            // A set collapses duplicate roles and makes the role test a constant-time lookup.
            var wanted = new HashSet<ParagraphRole>(roles);
            // The cursor resolves each analysis.Index to a live Paragraph object instead of
            // relying on stored paragraph references.
            LiveParagraphCursor cursor = new LiveParagraphCursor(doc);
            int applied = 0;
            for (int listIndex = 0; listIndex < structure.Paragraphs.Count; listIndex++)
            {
                ParagraphAnalysis analysis = structure.Paragraphs[listIndex];
                // Empty paragraphs, paragraphs inside containers, and roles not requested are
                // skipped.
                if (analysis == null || analysis.IsEmpty || analysis.IsInsideContainer || !wanted.Contains(analysis.Role))
                {
                    continue;
                }

                string key = MapRoleToStyleKey(analysis.Role);
                if (key == null || !styleMap.TryGetValue(key, out Style style))
                {
                    continue;
                }

                Paragraph paragraph = cursor.GetAt(analysis.Index);
                if (paragraph == null)
                {
                    continue;
                }

                // config stays null when the key is absent from the template.
                template.Styles.TryGetValue(key, out FormatStyle config);
                try
                {
                    bool applyDirectFormat = ResolveApplyDirectFormatForParagraph(
                        analysis, analysis.Role, config, paragraph, options.ForceOverrideDirectFormat, options.FormatBodyList);
                    // listIndex is the position in structure.Paragraphs, which can differ from
                    // analysis.Index.
                    ApplyParagraphStyleForRole(paragraph, analysis, analysis.Role, style, config, applyDirectFormat,
                        false, options.UnifyHeadingNumbering, listIndex);
                    // The count includes only paragraphs whose styling raised no exception.
                    applied++;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("AutoFormat 重新套用段落样式失败(段" + analysis.Index + ")：" + ex.Message, ex);
                }
            }

            LogHelper.Info("[AutoFormat] 按角色重新套用样式：" + string.Join(",", roles) + " 共 " + applied + " 段");
        }

        /// <summary>
        /// 给段落套用样式并按模板写格式：applyDirectFormat 时把模板字体与段落格式写为直接格式，
        /// 否则只补写模板显式配置的字体属性。currentStyleAlreadyMatches 时不重设样式（保留已有直接格式）。
        /// </summary>
        public static void ApplyStyleToParagraph(Paragraph paragraph, Style style, FormatStyle config,
            bool applyDirectFormat = true, bool currentStyleAlreadyMatches = false)
        {
            if (paragraph == null)
            {
                return;
            }

            // A null style still lets the config formatting below be written.
            if (style != null && !currentStyleAlreadyMatches)
            {
                paragraph.Style = style;
            }

            // Without a config, only the style assignment takes effect.
            if (config == null)
            {
                return;
            }

            if (applyDirectFormat)
            {
                ApplyDirectFormatOverride(paragraph, config);
            }
            else
            {
                ApplyConfiguredFontFormatToRangePreservingUnconfigured(paragraph.Range, config);
            }
        }

        /// <summary>
        /// 套用标题样式但保留段落已挂的 Word 列表编号：有列表时只把样式的格式复制为直接格式，
        /// 没有列表时直接设样式；随后写大纲级别与模板格式。
        /// </summary>
        public static void ApplyHeadingStylePreservingNumbering(Paragraph paragraph, ParagraphAnalysis analysis, Style style,
            WdOutlineLevel outlineLevel, FormatStyle config, bool applyDirectFormat)
        {
            if (paragraph == null || style == null)
            {
                return;
            }

            // When the list is kept, the style's formatting is copied onto the range instead of
            // assigning Style.
            if (ShouldPreserveWordListForHeadingParagraph(analysis, paragraph))
            {
                ApplyStyleFormatToRangeKeepingList(paragraph.Range, style, outlineLevel, true);
            }
            else
            {
                paragraph.Style = style;
            }

            // Either branch can leave a different level, so the role's outline level is enforced
            // here. It is written only when it differs.
            if (paragraph.Format.OutlineLevel != outlineLevel)
            {
                paragraph.Format.OutlineLevel = outlineLevel;
            }

            // With no config the paragraph keeps the style and outline level set above, with no
            // template formatting.
            if (config == null)
            {
                return;
            }

            if (applyDirectFormat)
            {
                ApplyDirectFormatOverride(paragraph, config);
                // Direct formatting writes the template's outline level; a heading keeps its role's.
                paragraph.Format.OutlineLevel = outlineLevel;
            }
            else
            {
                ApplyConfiguredFontFormatToRangePreservingUnconfigured(paragraph.Range, config);
            }
        }

        /// <summary>
        /// 标题段真正设上「标题 N」样式（STYLEREF 域按样式取标题），并写入对应大纲级别。
        /// </summary>
        private static void ApplyHeadingStyleForStyleRef(Paragraph paragraph, Style style, WdOutlineLevel outlineLevel)
        {
            if (paragraph == null || style == null)
            {
                return;
            }

            // Style is assigned unconditionally here, without the list check used in
            // ApplyHeadingStylePreservingNumbering.
            paragraph.Style = style;
            if (paragraph.Format.OutlineLevel != outlineLevel)
            {
                paragraph.Format.OutlineLevel = outlineLevel;
            }
        }

        /// <summary>
        /// 正文段设回正文样式并把大纲级别置为正文。
        /// </summary>
        private static void ApplyBodyStyleForStyleRef(Paragraph paragraph, Style normalStyle)
        {
            if (paragraph == null || normalStyle == null)
            {
                return;
            }

            paragraph.Style = normalStyle;
            // The body-text level is written only when the paragraph does not already have it.
            if (paragraph.Format.OutlineLevel != WdOutlineLevel.wdOutlineLevelBodyText)
            {
                paragraph.Format.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;
            }
        }

        /// <summary>
        /// 带 Word 列表编号的正文段：不设 Style（设样式会拆掉列表），只把样式格式复制为直接格式，
        /// 再按模板写格式；样式已一致时只写模板格式。
        /// </summary>
        private static void ApplyBodyParagraphKeepingWordList(Paragraph paragraph, ParagraphAnalysis analysis, Style style,
            FormatStyle config, bool applyDirectFormat, bool currentStyleAlreadyMatches, int listIndex)
        {
            if (paragraph == null)
            {
                return;
            }

            // The list number is read only when verbose diagnostics are on; a null listBefore
            // turns off the comparison at the end.
            string listBefore = AutoFormatDiagnostics.IsVerbose ? TryReadParagraphListString(paragraph) : null;
            if (style != null && !currentStyleAlreadyMatches)
            {
                // When the style already matches, this copy is skipped and only the template
                // formatting below is written.
                ApplyStyleFormatToRangeKeepingList(paragraph.Range, style);
            }

            if (config != null)
            {
                if (applyDirectFormat)
                {
                    ApplyFontDirectFormat(paragraph.Range, config);
                    // Alignment, spacing and line spacing are set, but no indents. Spacing is
                    // converted from line units by LinesToPoints, and line spacing is passed the
                    // font size.
                    ParagraphFormat pf = paragraph.Format;
                    pf.Alignment = ConvertAlignment(config.Alignment);
                    pf.SpaceBefore = LinesToPoints(config.SpaceBefore);
                    pf.SpaceAfter = LinesToPoints(config.SpaceAfter);
                    ApplyLineSpacingToParagraphFormat(pf, config.LineSpacing, config.FontSize);
                    // Indents stay as the list gives them, so the number keeps its hanging position.
                }
                else
                {
                    ApplyConfiguredFontFormatToRangePreservingUnconfigured(paragraph.Range, config);
                }
            }

            if (listBefore != null)
            {
                string listAfter = TryReadParagraphListString(paragraph);
                // An ordinal comparison logs any change in the number text, including a change to
                // or from null.
                if (!string.Equals(listBefore, listAfter, StringComparison.Ordinal))
                {
                    LogHelper.Info("[AutoFormat] 列表段(" + listIndex + ")编号变化：" + listBefore + " → " + listAfter);
                }
            }
        }

        private static Style FindStyleByName(Document doc, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // This is a linear scan comparing NameLocal without regard to case. A style whose name
            // cannot be read yields an empty string, which never matches because name is
            // non-blank.
            foreach (Style style in doc.Styles)
            {
                string local = SafeNameLocal(style);
                if (string.Equals(local, name, StringComparison.OrdinalIgnoreCase))
                {
                    return style;
                }
            }

            return null;
        }

        private static string SafeNameLocal(Style style)
        {
            try
            {
                return style.NameLocal;
            }
            catch
            {
                // Read failures become an empty string, so callers can compare without their own
                // try/catch.
                return string.Empty;
            }
        }

        private static void ApplyStyleFont(Document doc, WdBuiltinStyle builtIn, string fontName)
        {
            if (string.IsNullOrWhiteSpace(fontName))
            {
                return;
            }

            try
            {
                object id = builtIn;
                Font font = doc.Styles[id].Font;
                // Both the East Asian and Latin font names are set, so all text in the header or
                // footer style uses the one font.
                font.NameFarEast = fontName;
                font.Name = fontName;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 写入页眉页脚字体失败：" + ex.Message, ex);
            }
        }
    }
}
