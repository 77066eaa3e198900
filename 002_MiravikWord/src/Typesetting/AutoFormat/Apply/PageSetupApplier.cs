/*
 * Applies `FormatGlobalSettings` to every section of a Word document: margins chosen by the
 * section's orientation, header and footer distances, and the East Asian font of header and footer
 * text. `ApplyGlobalSettings` walks the sections, pumps messages between them, and guards each
 * section with its own try, so one failing section is logged and the rest still run. When custom
 * footers are preserved, only the primary footer is changed, and only if
 * `HeaderFooterApplier.CanFormatSimpleFooter` accepts it; otherwise a per-section warning is
 * recorded.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    public static class PageSetupApplier
    {
        /// <summary>
        /// Convenience overload: footers are formatted unconditionally and no summary is collected.
        /// </summary>
        public static void ApplyGlobalSettings(Word.Document doc, FormatGlobalSettings globalSettings)
        {
            ApplyGlobalSettings(doc, globalSettings, false, null);
        }

        public static void ApplyGlobalSettings(
            Word.Document doc,
            FormatGlobalSettings globalSettings,
            bool preserveCustomFooters,
            FormatSummary summary)
        {
            if (doc == null || globalSettings == null)
            {
                return;
            }

            foreach (Word.Section section in doc.Sections)
            {
                FormatPipelineSupport.PumpMessagesIfDue();

                // A failure in any step skips the remaining steps for this section only.
                try
                {
                    ApplyMarginsToSection(section, globalSettings);
                    ApplyHeaderFooterDistancesToSection(section, globalSettings);
                    if (preserveCustomFooters)
                    {
                        ApplyHeaderFooterFontsPreservingCustomFooter(section, globalSettings, summary);
                    }
                    else
                    {
                        ApplyHeaderFooterFontsToSection(section, globalSettings);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("AutoFormat 应用节级页面设置失败：" + ex.Message, ex);
                }
            }
        }

        public static void ApplyMarginsToSection(Word.Section section, FormatGlobalSettings settings)
        {
            if (section == null || settings == null)
            {
                return;
            }

            Word.PageSetup pageSetup = section.PageSetup;
            // Orientation is read per section, so a document mixing portrait and landscape
            // sections gets different margins in each.
            FormatMargin resolvedMargin = ResolveMarginForOrientation(settings, pageSetup.Orientation);

            // Settings are in centimetres while `PageSetup` takes points, hence the conversion on
            // every margin.
            pageSetup.TopMargin = StyleApplier.CentimetersToPoints(resolvedMargin.TopMarginCM);
            pageSetup.BottomMargin = StyleApplier.CentimetersToPoints(resolvedMargin.BottomMarginCM);
            pageSetup.LeftMargin = StyleApplier.CentimetersToPoints(resolvedMargin.LeftMarginCM);
            pageSetup.RightMargin = StyleApplier.CentimetersToPoints(resolvedMargin.RightMarginCM);
        }

        public static void ApplyHeaderFooterDistancesToSection(Word.Section section, FormatGlobalSettings settings)
        {
            if (section == null || settings == null)
            {
                return;
            }

            Word.PageSetup pageSetup = section.PageSetup;
            // A zero or negative value leaves the section's existing header distance unchanged;
            // the same applies to the footer below.
            if (settings.HeaderCM > 0)
            {
                pageSetup.HeaderDistance = StyleApplier.CentimetersToPoints(settings.HeaderCM);
            }

            if (settings.FooterCM > 0)
            {
                pageSetup.FooterDistance = StyleApplier.CentimetersToPoints(settings.FooterCM);
            }
        }

        public static void ApplyHeaderFooterFontsToSection(Word.Section section, FormatGlobalSettings settings)
        {
            if (section == null || settings == null)
            {
                return;
            }

            ApplyHeaderFooterCollectionFont(section.Headers, settings.HeaderFontName);
            ApplyHeaderFooterCollectionFont(section.Footers, settings.FooterFontName);
        }

        /// <summary>
        /// Has no null checks of its own because its only caller has already checked section and
        /// settings.
        /// </summary>
        private static void ApplyHeaderFooterFontsPreservingCustomFooter(
            Word.Section section,
            FormatGlobalSettings settings,
            FormatSummary summary)
        {
            // Headers are always formatted in this mode; only footers get the extra check.
            ApplyHeaderFooterCollectionFont(section.Headers, settings.HeaderFontName);
            if (string.IsNullOrWhiteSpace(settings.FooterFontName))
            {
                return;
            }

            // First-page and even-page footers are not touched in this mode.
            Word.HeaderFooter primaryFooter =
                section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
            if (primaryFooter == null || !primaryFooter.Exists)
            {
                return;
            }

            int sectionIndex = section.Index;
            // Whether the section index is above 1 is passed along with the footer to the check.
            if (HeaderFooterApplier.CanFormatSimpleFooter(primaryFooter, sectionIndex > 1))
            {
                ApplyHeaderFooterRangeFont(primaryFooter, settings.FooterFontName);
            }
            else
            {
                string message = "第" + sectionIndex + "节自定义、链接或无法确认的页脚字体已保留。";
                LogHelper.Warning("AutoFormat " + message);
                // The message includes the section number, so each section adds at most one
                // warning even if this runs again with the same summary.
                if (summary != null && !summary.Warnings.Contains(message))
                {
                    summary.Warnings.Add(message);
                }
            }
        }

        public static void ApplyHeaderFooterCollectionFont(Word.HeadersFooters items, string fontName)
        {
            if (items == null || string.IsNullOrWhiteSpace(fontName))
            {
                return;
            }

            // Covers every header or footer kind in the collection, not only the primary one.
            foreach (Word.HeaderFooter item in items)
            {
                ApplyHeaderFooterRangeFont(item, fontName);
            }
        }

        public static void ApplyHeaderFooterRangeFont(Word.HeaderFooter item, string fontName)
        {
            if (item == null || string.IsNullOrWhiteSpace(fontName))
            {
                return;
            }

            try
            {
                // Unused headers and footers are skipped, and any error here is caught per item so
                // the other items are still formatted.
                if (!item.Exists)
                {
                    return;
                }

                // Only the East Asian font name is set; the Latin font of the text is left as it
                // was.
                item.Range.Font.NameFarEast = fontName;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 应用页眉页脚字体失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Precedence: landscape margins for a landscape section when present, otherwise portrait
        /// margins (also for landscape when no landscape set exists), otherwise the flat margin
        /// fields. For example, a landscape section with only `Portrait` defined gets the portrait
        /// margins.
        /// </summary>
        public static FormatMargin ResolveMarginForOrientation(FormatGlobalSettings settings, Word.WdOrientation orientation)
        {
            if (settings != null && settings.PageMargins != null)
            {
                if (orientation == Word.WdOrientation.wdOrientLandscape &&
                    settings.PageMargins.Landscape != null)
                {
                    return settings.PageMargins.Landscape;
                }

                if (settings.PageMargins.Portrait != null)
                {
                    return settings.PageMargins.Portrait;
                }
            }

            // With no settings at all the margins default to 2.54 cm top and bottom and 2.50 cm
            // left and right.
            return new FormatMargin
            {
                TopMarginCM = settings == null ? 2.54 : settings.TopMarginCM,
                BottomMarginCM = settings == null ? 2.54 : settings.BottomMarginCM,
                LeftMarginCM = settings == null ? 2.50 : settings.LeftMarginCM,
                RightMarginCM = settings == null ? 2.50 : settings.RightMarginCM
            };
        }
    }
}
