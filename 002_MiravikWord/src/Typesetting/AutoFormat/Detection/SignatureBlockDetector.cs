/*
 * Finds the run of signature-related paragraphs at the end of a document and records it in
 * structure.SignatureBlock. Detect walks backward from the last paragraph and stops at the first
 * one IsSignatureBlockParagraph rejects. It then reverses the collected indexes into document
 * order. If no run is found, or the run holds a multi-party marker, an empty SignatureBlockInfo is
 * stored. Otherwise ResolveLayoutKind picks the layout, and body or unknown paragraphs in the
 * range are re-roled as label, date or name, with date and name indexes appended to the
 * structure's lists.
 */
using System;
using System.Collections.Generic;
using Miravik.Common;
using Miravik.Word.Typesetting.AutoFormat.Models;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    /// <summary>
    /// 文档尾部 N 段落落款/落章区。
    ///
    /// 判定单位：最后的连续签署相关段落组，而非单段落。
    /// 检出模式：人名/机构名、日期、签章占位（无文字）、签署标签（甲方代表签名等）、
    /// 单行双列（甲方：……   乙方：……）。
    ///
    /// 多方签署区（丙方/丁方/戊方/商户等）跳过落款区检出，保留原流程不自动排版。
    /// </summary>
    public static class SignatureBlockDetector
    {
        /// <summary>默认仅在文档末尾约 40 段内做落款检测（尾部优先）。</summary>
        public const int DefaultTailScanParagraphs = 40;

        /// <summary>
        /// Mutates the structure: it replaces SignatureBlock, may change paragraph roles and may
        /// append to SignatureDateIndexes and SignatureNameIndexes.
        /// </summary>
        public static void Detect(DocumentStructure structure, FormatOptions options)
        {
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0)
            {
                return;
            }

            if (options == null)
            {
                // A null options argument falls back to a fresh FormatOptions, so the
                // DetectSignature check below uses that type's defaults.
                options = new FormatOptions();
            }

            if (!options.DetectSignature)
            {
                return;
            }

            // Worked cases: an option of 0 or below gives 40, an option of 10 on a contract
            // document is raised to 40 below, and an option of 60 stays 60.
            int tailScan = options.SignatureScanTailParagraphs > 0
                ? options.SignatureScanTailParagraphs
                : DefaultTailScanParagraphs;

            // 合同/协议文档至少扫描默认的尾部段数。
            if (structure.IsContractAgreementDocument && tailScan < DefaultTailScanParagraphs)
            {
                tailScan = DefaultTailScanParagraphs;
            }

            int n = structure.Paragraphs.Count;
            int scanStart = SignatureDetector.ResolveSignatureScanStartIndex(n, tailScan);

            List<int> blockIndexes = new List<int>();
            // Only a contiguous tail counts, because the first rejected paragraph ends the scan.
            // Example: with 100 paragraphs, if paragraph 97 is rejected, the block is 98..99. If
            // the last paragraph is ordinary text, there is no block.
            for (int i = n - 1; i >= scanStart; i--)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (!IsSignatureBlockParagraph(p))
                {
                    break;
                }

                blockIndexes.Add(i);
            }

            // After reversing, index 0 holds the smallest paragraph index, which becomes
            // blockStart.
            blockIndexes.Reverse();

            if (blockIndexes.Count == 0)
            {
                // An empty info object is assigned instead of leaving the field untouched, so a
                // block from an earlier run does not remain.
                structure.SignatureBlock = new SignatureBlockInfo();
                return;
            }

            int blockStart = blockIndexes[0];
            int blockEnd = blockIndexes[blockIndexes.Count - 1];

            // IsSignatureBlockParagraph accepts marker lines so they join the run. This check then
            // discards the whole block when any of them is present.
            if (ContainsMultiPartySignatureMarker(structure, blockStart, blockEnd))
            {
                structure.SignatureBlock = new SignatureBlockInfo();
                LogHelper.Info("[AutoFormat][落款区] 多方签署区跳过 | ListIdx="
                               + blockStart + ".." + blockEnd);
                return;
            }

            SignatureBlockLayoutKind layout = ResolveLayoutKind(structure, blockStart, blockEnd);

            structure.SignatureBlock = new SignatureBlockInfo
            {
                StartListIndex = blockStart,
                EndListIndex = blockEnd,
                LayoutKind = layout
            };

            for (int i = blockStart; i <= blockEnd; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                // Blank paragraphs stay inside the block range, but they get no role.
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                // Paragraphs that already carry another role, including the signature roles, keep
                // it.
                if (p.Role != ParagraphRole.BodyText
                    && p.Role != ParagraphRole.Unknown)
                {
                    continue;
                }

                // The order of tests matters: a line that passes several checks gets the label
                // role first, then the date role, and only then the name role.
                if (SignatureDetector.IsSignatureLabelLine(p.Text))
                {
                    p.Role = ParagraphRole.SignatureLabel;
                }
                else if (SignatureDetector.IsLikelyDate(p.Text))
                {
                    p.Role = ParagraphRole.SignatureDate;
                    // The Contains guard keeps the index lists free of duplicates if Detect runs
                    // again on the same structure.
                    if (!structure.SignatureDateIndexes.Contains(i))
                    {
                        structure.SignatureDateIndexes.Add(i);
                    }
                }
                else if (SignatureDetector.IsLikelyOrganizationOrPersonName(p.Text))
                {
                    p.Role = ParagraphRole.SignatureName;
                    if (!structure.SignatureNameIndexes.Contains(i))
                    {
                        structure.SignatureNameIndexes.Add(i);
                    }
                }
            }

            LogHelper.Info("[AutoFormat][落款区] ListIdx=" + blockStart + ".." + blockEnd
                           + " | Layout=" + layout
                           + " | 段数=" + blockIndexes.Count);
        }

        /// <summary>是否计入落款区块（空白段含在内）。</summary>
        private static bool IsSignatureBlockParagraph(ParagraphAnalysis p)
        {
            // The order of checks matters. Null and preserved-outline paragraphs are rejected even
            // when empty. Empty paragraphs are accepted before the container, table-of-contents
            // and cover checks, so blank lines never break the run.
            if (p == null)
            {
                return false;
            }

            if (p.PreserveOriginalOutline)
            {
                return false;
            }

            if (p.IsEmpty)
            {
                return true;
            }

            if (p.IsInsideContainer)
            {
                return false;
            }

            if (p.Role == ParagraphRole.TableOfContents)
            {
                return false;
            }

            if (CoverDetector.IsCoverRelatedRole(p.Role))
            {
                return false;
            }

            if (p.Role == ParagraphRole.SignatureName
                || p.Role == ParagraphRole.SignatureDate
                || p.Role == ParagraphRole.SignatureLabel)
            {
                return true;
            }

            // Null text is treated as empty, and whitespace-only text counts as blank and is
            // accepted.
            string t = (p.Text == null ? string.Empty : p.Text).Trim();
            if (string.IsNullOrEmpty(t))
            {
                return true;
            }

            if (SignatureDetector.ContainsMultiPartySignatureMarker(t))
            {
                return true;
            }

            if (SignatureDetector.IsSignatureLabelLine(t))
            {
                return true;
            }

            if (SignatureDetector.IsLikelyDate(t))
            {
                return true;
            }

            if (SignatureDetector.ContainsOrganizationSuffix(t))
            {
                return true;
            }

            if (HeadingTextQualityFilter.IsSignatureRelatedHeadingText(t))
            {
                return true;
            }

            if (HeadingTextQualityFilter.IsLikelyStandaloneDateLine(t))
            {
                return true;
            }

            // A two-column line is accepted on its separator alone, whatever text it contains.
            if (HasDualColumnSeparator(t))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This checks each non-empty paragraph in the inclusive range and returns on the first
        /// marker found.
        /// </summary>
        private static bool ContainsMultiPartySignatureMarker(DocumentStructure structure,
            int blockStart, int blockEnd)
        {
            for (int i = blockStart; i <= blockEnd; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p != null && !p.IsEmpty
                    && SignatureDetector.ContainsMultiPartySignatureMarker(p.Text))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The two party literals may appear on different lines, and the separator may appear on
        /// any line. Example: one literal on line A, the other on line B and a tab on line C gives
        /// PreserveTabs. Without the tab the result is DualColumn, and with only one literal it is
        /// Single.
        /// </summary>
        private static SignatureBlockLayoutKind ResolveLayoutKind(DocumentStructure structure,
            int blockStart, int blockEnd)
        {
            bool hasJia = false;
            bool hasYi = false;
            bool hasDualColumnSeparator = false;

            for (int i = blockStart; i <= blockEnd; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty)
                {
                    continue;
                }

                string line = p.Text == null ? string.Empty : p.Text;
                if (line.IndexOf("\u7532\u65b9", StringComparison.Ordinal) >= 0)
                {
                    hasJia = true;
                }

                if (line.IndexOf("\u4e59\u65b9", StringComparison.Ordinal) >= 0)
                {
                    hasYi = true;
                }

                if (HasDualColumnSeparator(line))
                {
                    hasDualColumnSeparator = true;
                }
            }

            if (hasJia && hasYi)
            {
                if (hasDualColumnSeparator)
                {
                    return SignatureBlockLayoutKind.PreserveTabs;
                }

                return SignatureBlockLayoutKind.DualColumn;
            }

            return SignatureBlockLayoutKind.Single;
        }

        /// <summary>
        /// 单行双列分隔：Tab 或连续 4 空格。
        /// </summary>
        public static bool HasDualColumnSeparator(string text)
        {
            // Null or empty text returns false.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Any tab counts, including a leading indent tab, so an indented single-party line
            // also passes.
            if (text.IndexOf('\t') >= 0)
            {
                return true;
            }

            // The ordinal search needs four consecutive spaces: three spaces, or spaces split by
            // other characters, return false.
            return text.IndexOf("    ", StringComparison.Ordinal) >= 0;
        }
    }
}
