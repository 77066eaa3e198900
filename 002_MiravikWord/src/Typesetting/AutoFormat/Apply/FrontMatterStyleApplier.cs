/*
 * Applies the template's Normal font settings to every paragraph whose analysed role is one of
 * four front-matter roles. It returns without changes when the document, structure, template,
 * Normal style or paragraph list is missing or empty.
 */
using System;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    using Word = Microsoft.Office.Interop.Word;

    internal static class FrontMatterStyleApplier
    {
        public static void Apply(Word.Document doc, DocumentStructure structure, FormatTemplate template)
        {
            if (doc == null || structure == null || template == null)
            {
                return;
            }

            if (template.Styles == null || !template.Styles.ContainsKey("Normal"))
            {
                return;
            }

            var paragraphs = structure.Paragraphs;
            if (paragraphs == null || paragraphs.Count == 0)
            {
                return;
            }

            // GetWordStyle is called for Normal before the loop, and its return value is not used
            // here.
            var normal = template.Styles["Normal"];
            // 前辅文统一用 Normal
            StyleApplier.GetWordStyle(doc, "Normal", normal);

            // 对所有前辅文类型的段落逐字体套用
            var applied = 0;
            for (var i = 0; i < paragraphs.Count; i++)
            {
                var pa = paragraphs[i];
                if (pa == null || !IsFrontMatterRole(pa.Role))
                {
                    continue;
                }

                // Prefers the live paragraph found by the entry's index and falls back to the
                // stored reference. Entries with neither are skipped and are not counted as
                // applied.
                var live = StyleApplier.TryGetLiveParagraph(doc, pa.Index) ?? pa.Paragraph;
                if (live == null)
                {
                    continue;
                }

                StyleApplier.ApplyConfiguredFontFormatToRangePreservingUnconfigured(live.Range, normal);
                applied++;
            }

            LogHelper.Info($"[AutoFormat][前辅文] 套用前辅文样式 {applied} 段");
        }

        private static bool IsFrontMatterRole(ParagraphRole role)
        {
            return role == ParagraphRole.FrontMatterLabel ||
                   role == ParagraphRole.FrontMatterBody ||
                   role == ParagraphRole.FrontMatterList ||
                   role == ParagraphRole.FrontMatterField;
        }
    }
}
