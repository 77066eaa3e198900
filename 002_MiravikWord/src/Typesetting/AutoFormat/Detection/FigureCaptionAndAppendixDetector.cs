/*
 * Relabels analysed paragraphs as figure captions, table captions, appendix or tail page, writing
 * roles back into the shared DocumentStructure and recording caption and boundary indexes on it.
 * Detect runs text-pattern caption passes for figures and tables first. When a document is given,
 * a positional pass over its tables and inline pictures follows, then appendix and tail-page
 * detection. Paragraphs that keep a Word outline level, and the roles listed in
 * CanOverrideToCaption, are protected, so a caption already set is not taken by a later caption
 * pass. The positional pass finds neighbouring paragraphs by binary search over paragraph start
 * offsets and releases each COM wrapper it obtains.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Word;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Miravik.Word.Typesetting.AutoFormat.Common;

namespace Miravik.Word.Typesetting.AutoFormat.Detection
{
    public static class FigureCaptionAndAppendixDetector
    {
        /// <summary>
        /// Trimmed length above which a paragraph beside a table or picture is never marked as a
        /// caption.
        /// </summary>
        public const int MaxAdjacentCaptionCharLength = 30;

        /// <summary>
        /// Prefix, a number with optional dot or dash groups, then one whitespace or colon
        /// character before the rest; after trimming, a bare label such as Figure 3 with nothing
        /// after the number does not match because that separator is required.
        /// </summary>
        private static readonly Regex FigureCaptionRegex = new Regex(
            @"^\s*(图|Figure|Fig)\s*[\d]+([\-\.][\d]+)*\s*[\s::](.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Same shape as the figure pattern, with table prefixes.
        /// </summary>
        private static readonly Regex TableCaptionRegex = new Regex(
            @"^\s*(表|Table|Tab)\s*[\d]+([\-\.][\d]+)*\s*[\s::](.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The label and separator are optional and the rest is .*, so any text whose first
        /// non-space characters are one of the keywords matches.
        /// </summary>
        private static readonly Regex AppendixStartRegex = new Regex(
            @"^\s*(附录|附件|Appendix)\s*(?<label>[A-Z一二三四五六七八九十0-9]+)?\s*[\s::]?\s*(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Unanchored, so a keyword anywhere in the paragraph counts.
        /// </summary>
        private static readonly Regex TailPageKeywordRegex = new Regex(
            @"(版权|声明|免责|品牌|©|All\s+rights\s+reserved|本文档版权|未经.*授权)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Null options fall back to defaults; caption passes run only with DetectFigureCaption,
        /// and appendix and tail-page passes only with DetectAppendixAndTailPage.
        /// </summary>
        public static void Detect(Document doc, DocumentStructure structure, FormatOptions options)
        {
            if (structure == null || structure.Paragraphs == null || structure.Paragraphs.Count == 0) return;
            if (options == null) options = new FormatOptions();

            if (options.DetectFigureCaption)
            {
                DetectFigureCaptions(structure);
                DetectTableCaptions(structure);
                if (doc != null)
                {
                    // The positional pass needs the live Word document; without it only the text
                    // passes run.
                    DetectCaptionsByPosition(doc, structure);
                }
            }

            if (options.DetectAppendixAndTailPage)
            {
                DetectAppendix(structure);
                // Tail-page detection runs after the appendix pass and does not skip Appendix
                // roles, so appendix paragraphs containing a tail keyword become TailPage.
                DetectTailPage(structure);
            }
        }

        /// <summary>
        /// Eligible paragraphs are non-empty, outside containers, without a kept outline level and
        /// with an overridable role; a paragraph already FigureCaption is skipped, so its index is
        /// not added twice.
        /// </summary>
        public static void DetectFigureCaptions(DocumentStructure structure)
        {
            if (structure == null) return;
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer) continue;
                // Word 原生标题（大纲级别 1-9）的段落即便带"图 1"字样也要保持原级，
                // 避免使用"图一"或"图 8"一类的章节标题被误判为图注。
                if (p.PreserveOriginalOutline) continue;
                // 受保护的角色不被覆盖
                if (!CanOverrideToFigureCaption(p.Role)) continue;

                bool match = MatchesCaptionRegex(p.Text, ParagraphRole.FigureCaption);
                if (!match) continue;
                p.Role = ParagraphRole.FigureCaption;
                structure.FigureCaptionIndexes.Add(i);
            }
        }

        /// <summary>
        /// 是否允许把指定段落暂定角色覆盖为 FigureCaption，规则与 CanOverrideToCaption 相同。
        /// </summary>
        public static bool CanOverrideToFigureCaption(ParagraphRole role)
        {
            return CanOverrideToCaption(role);
        }

        /// <summary>
        /// 标题 / 副标题 / 署名 / 目录 / 封面 / 已识别 caption / 尾页 / 品牌页 / 跳过一律保护，
        /// 不被表格 / 图片 caption 抢回去；其余角色均可覆盖。
        /// </summary>
        public static bool CanOverrideToCaption(ParagraphRole role)
        {
            switch (role)
            {
                case ParagraphRole.Title:
                case ParagraphRole.Subtitle:
                case ParagraphRole.SignatureName:
                case ParagraphRole.SignatureDate:
                case ParagraphRole.TableOfContents:
                case ParagraphRole.CoverProjectName:
                case ParagraphRole.CoverDocumentType:
                case ParagraphRole.CoverDraftingUnit:
                case ParagraphRole.CoverDraftingDate:
                case ParagraphRole.FigureCaption:
                case ParagraphRole.TableCaption:
                case ParagraphRole.TailPage:
                case ParagraphRole.BrandPage:
                case ParagraphRole.Skip:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same eligibility as DetectFigureCaptions, using the table pattern and
        /// TableCaptionIndexes.
        /// </summary>
        public static void DetectTableCaptions(DocumentStructure structure)
        {
            if (structure == null) return;
            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer) continue;
                if (p.PreserveOriginalOutline) continue;
                if (!CanOverrideToCaption(p.Role)) continue;

                bool match = MatchesCaptionRegex(p.Text, ParagraphRole.TableCaption);
                if (!match) continue;
                p.Role = ParagraphRole.TableCaption;
                structure.TableCaptionIndexes.Add(i);
            }
        }

        /// <summary>
        /// 根据真实的 <c>doc.Tables</c> / <c>doc.InlineShapes</c> 位置反向标识 caption。
        /// 对每一张表：把表前、表后紧邻的短段落（且匹配表格 caption 格式）标识为 TableCaption；
        /// 对每一处图片（<see cref="InlineShape"/>）：把图前、图后紧邻的短段落（且匹配图片 caption 格式）标识为 FigureCaption。
        /// 长度限制在 <see cref="MaxAdjacentCaptionCharLength"/> 以内，避免把正文段落误标。
        /// 段落位置通过 paragraph start 下标的二分查找定位。
        /// </summary>
        public static void DetectCaptionsByPosition(Document doc, DocumentStructure structure)
        {
            if (doc == null || structure == null) return;

            // Built once and shared by every lookup; the binary searches rely on paragraph starts
            // ascending with their index.
            int[] starts = BuildParagraphStartArray(structure);

            Tables tables = null;
            try
            {
                tables = doc.Tables;
                if (tables != null)
                {
                    // A failure on one table is logged and the loop moves on; a failure
                    // enumerating doc.Tables ends the table scan, but the picture scan still runs.
                    foreach (Table table in tables)
                    {
                        Range tableRange = null;
                        try
                        {
                            tableRange = table.Range;
                            int tableStart = tableRange.Start;
                            int tableEnd = tableRange.End;

                            // 表头（表上一段）提升为 TableCaption
                            int beforeIdx = FindParagraphImmediatelyBefore(structure, starts, tableStart);
                            MarkCaptionIfShort(structure, beforeIdx, ParagraphRole.TableCaption);

                            // 表后说明提升为 TableCaption
                            int afterIdx = FindParagraphImmediatelyAfter(structure, starts, tableEnd);
                            MarkCaptionIfShort(structure, afterIdx, ParagraphRole.TableCaption);
                        }
                        catch (Exception ex)
                        {
                            Miravik.Common.LogHelper.Warning(
                                "AutoFormat 表格邻接 caption 扫描失败:" + ex.Message, ex);
                        }
                        finally
                        {
                            // Range and table wrappers are released every iteration, whether the
                            // scan succeeded or threw.
                            ReleaseOwnedComObject(tableRange);
                            ReleaseOwnedComObject(table);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Warning("AutoFormat doc.Tables 枚举失败:" + ex.Message, ex);
            }
            finally
            {
                ReleaseOwnedComObject(tables);
            }

            InlineShapes shapes = null;
            try
            {
                shapes = doc.InlineShapes;
                if (shapes != null)
                {
                    foreach (InlineShape shape in shapes)
                    {
                        Range shapeRange = null;
                        try
                        {
                            // The continue still runs the finally block, so a skipped shape's
                            // wrapper is released too; the null range is ignored there.
                            if (!IsLikelyImageShape(shape)) continue;

                            shapeRange = shape.Range;
                            int shapeStart = shapeRange.Start;
                            int shapeEnd = shapeRange.End;

                            // 图上方说明（例如"图 1 系统架构总览"）提升为 FigureCaption
                            int beforeIdx = FindParagraphImmediatelyBefore(structure, starts, shapeStart);
                            MarkCaptionIfShort(structure, beforeIdx, ParagraphRole.FigureCaption);

                            // 图下说明提升为 FigureCaption
                            int afterIdx = FindParagraphImmediatelyAfter(structure, starts, shapeEnd);
                            MarkCaptionIfShort(structure, afterIdx, ParagraphRole.FigureCaption);
                        }
                        catch (Exception ex)
                        {
                            Miravik.Common.LogHelper.Warning(
                                "AutoFormat InlineShape 邻接 caption 扫描失败:" + ex.Message, ex);
                        }
                        finally
                        {
                            ReleaseOwnedComObject(shapeRange);
                            ReleaseOwnedComObject(shape);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Warning("AutoFormat doc.InlineShapes 枚举失败:" + ex.Message, ex);
            }
            finally
            {
                ReleaseOwnedComObject(shapes);
            }
        }

        /// <summary>
        /// Releases a COM wrapper, doing nothing for null and swallowing any failure.
        /// </summary>
        private static void ReleaseOwnedComObject(object value)
        {
            if (value == null) return;
            try
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
            }
            catch
            {
                // 释放只用于降低临时 COM 包装残留，失败时不能中断格式化主链。
            }
        }

        /// <summary>
        /// 判断 InlineShape 是否为普通图片，判定委托给 Common.OrdinaryPictureClassifier。
        /// </summary>
        public static bool IsLikelyImageShape(InlineShape shape)
        {
            return OrdinaryPictureClassifier.IsOrdinaryInlinePicture(shape);
        }

        /// <summary>
        /// 把所有段落的 Start 收集成一个 int[]，供二分查找使用。
        /// </summary>
        public static int[] BuildParagraphStartArray(DocumentStructure structure)
        {
            // A null structure gives an empty array, for which both Find methods return -1.
            if (structure == null || structure.Paragraphs == null) return new int[0];
            int n = structure.Paragraphs.Count;
            int[] starts = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Null entries get int.MinValue, so they compare below every target; the skip
                // loops in the Find methods step over them.
                starts[i] = structure.Paragraphs[i] != null ? structure.Paragraphs[i].RangeStart : int.MinValue;
            }
            return starts;
        }

        /// <summary>
        /// 找出"起始位置小于 targetPosition 的最后一段非空、非容器段"的下标；找不到返回 -1。
        /// </summary>
        public static int FindParagraphImmediatelyBefore(DocumentStructure structure, int[] starts, int targetPosition)
        {
            // Binary search for the largest index whose start is strictly below the target, then a
            // step back over null, empty and container paragraphs. Starts 0, 10, 25, 40 with
            // target 30 give 2, or 1 if paragraph 2 is empty.
            if (starts == null || starts.Length == 0) return -1;
            int lo = 0, hi = starts.Length - 1, best = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (starts[mid] < targetPosition)
                {
                    best = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            // 向前跳过分析层面上的空段与容器段
            while (best >= 0)
            {
                ParagraphAnalysis p = structure.Paragraphs[best];
                if (p != null && !p.IsEmpty && !p.IsInsideContainer) break;
                best--;
            }
            return best;
        }

        /// <summary>
        /// 找出"起始位置大于等于 targetPosition（即紧随其后）的第一段非空、非容器段"的下标；找不到返回 -1。
        /// </summary>
        public static int FindParagraphImmediatelyAfter(DocumentStructure structure, int[] starts, int targetPosition)
        {
            // Binary search for the smallest index whose start is at or after the target, so a
            // paragraph beginning exactly at a table's end counts. Starts 0, 10, 25, 40 with
            // target 40 give 3. When no start reaches the target, best stays -1 and -1 is
            // returned.
            if (starts == null || starts.Length == 0) return -1;
            int lo = 0, hi = starts.Length - 1, best = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (starts[mid] >= targetPosition)
                {
                    best = mid;
                    hi = mid - 1;
                }
                else
                {
                    lo = mid + 1;
                }
            }
            // 向后跳过分析层面上的空段与容器段
            while (best >= 0 && best < structure.Paragraphs.Count)
            {
                ParagraphAnalysis p = structure.Paragraphs[best];
                if (p != null && !p.IsEmpty && !p.IsInsideContainer) break;
                best++;
            }
            // Stepping past the last paragraph means nothing eligible follows.
            if (best >= structure.Paragraphs.Count) return -1;
            return best;
        }

        /// <summary>
        /// 只有当段落短、未被原生标题保护、当前角色允许被覆盖且文本匹配 caption 格式时才标记为 caption，
        /// 并写入对应 Indexes。
        /// </summary>
        public static void MarkCaptionIfShort(DocumentStructure structure, int index, ParagraphRole captionRole)
        {
            if (structure == null) return;
            if (index < 0 || index >= structure.Paragraphs.Count) return;
            ParagraphAnalysis p = structure.Paragraphs[index];
            if (p == null || p.IsEmpty || p.IsInsideContainer) return;
            if (p.PreserveOriginalOutline) return;
            // Both caption roles are protected, so a paragraph sitting between two tables or
            // pictures is marked and indexed at most once.
            if (!CanOverrideToCaption(p.Role)) return;
            string txt = p.Text ?? string.Empty;
            // Length is counted after trimming, e.g. Table 2: Test results has 21 characters and
            // passes.
            if (txt.Trim().Length > MaxAdjacentCaptionCharLength) return;
            if (!MatchesCaptionRegex(txt, captionRole)) return;
            p.Role = captionRole;
            if (captionRole == ParagraphRole.TableCaption)
            {
                structure.TableCaptionIndexes.Add(index);
            }
            else if (captionRole == ParagraphRole.FigureCaption)
            {
                structure.FigureCaptionIndexes.Add(index);
            }
        }

        /// <summary>
        /// Only the two caption roles have a pattern; any other role, or blank text, gives false.
        /// </summary>
        public static bool MatchesCaptionRegex(string text, ParagraphRole captionRole)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string trimmed = text.Trim();
            if (captionRole == ParagraphRole.TableCaption)
            {
                return TableCaptionRegex.IsMatch(trimmed);
            }
            else if (captionRole == ParagraphRole.FigureCaption)
            {
                return FigureCaptionRegex.IsMatch(trimmed);
            }
            return false;
        }

        /// <summary>
        /// Takes the first eligible paragraph whose text starts with an appendix keyword and labels
        /// it and all later eligible paragraphs Appendix, stopping at the next paragraph with a
        /// kept outline level.
        /// </summary>
        public static void DetectAppendix(DocumentStructure structure)
        {
            if (structure == null) return;
            int appendixStart = -1;

            for (int i = 0; i < structure.Paragraphs.Count; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer) continue;
                if (p.Role == ParagraphRole.TableOfContents) continue; // 目录里的“附录 A ……”不是真实附录起点
                // 原生标题（大纲级别 1-9）即便文本为“附录 A”也不能被当成附录起点，避免把后续章节整段吸收为附录
                if (p.PreserveOriginalOutline) continue;
                if (AppendixStartRegex.IsMatch(p.Text))
                {
                    appendixStart = i;
                    break;
                }
            }

            // Without a match, AppendixStartIndex is left as it was.
            if (appendixStart < 0) return;
            structure.AppendixStartIndex = appendixStart;

            for (int i = appendixStart; i < structure.Paragraphs.Count; i++)
            {
                // The kept-outline check runs before the empty and container skip, so such a
                // paragraph ends the appendix even when it is empty.
                ParagraphAnalysis p = structure.Paragraphs[i];
                // 一旦出现原生标题，说明后续是同级/更高级的重新开章，不能被附录判定吸收。
                if (p != null && p.PreserveOriginalOutline) break;
                if (p == null || p.IsEmpty || p.IsInsideContainer) continue;
                if (p.Role == ParagraphRole.TableOfContents ||
                    p.Role == ParagraphRole.SignatureName ||
                    p.Role == ParagraphRole.SignatureDate ||
                    p.Role == ParagraphRole.TailPage ||
                    p.Role == ParagraphRole.BrandPage) continue;

                // Caption roles are not among the exclusions, so captions after the start become
                // Appendix while their indexes stay in the caption lists.
                p.Role = ParagraphRole.Appendix;
            }
        }

        /// <summary>
        /// 检测尾页区域：从 <see cref="ComputeTailPageScanStart"/> 给出的位置扫到末尾，
        /// 文本匹配版权 / 声明 / 品牌 / 免责 / All rights reserved 等关键词的段落标记为 TailPage。
        ///
        /// 已经被目录识别或被原生标题（PreserveOriginalOutline）保护的段落绝不会被降级为 TailPage。
        /// </summary>
        public static void DetectTailPage(DocumentStructure structure)
        {
            if (structure == null) return;
            int total = structure.Paragraphs.Count;
            if (total == 0) return;

            int scanStart = ComputeTailPageScanStart(structure);
            int firstHit = -1;

            // Every keyword match from the scan start on is marked, not only a contiguous block;
            // the first match becomes TailPageStartIndex.
            for (int i = scanStart; i < total; i++)
            {
                ParagraphAnalysis p = structure.Paragraphs[i];
                if (p == null || p.IsEmpty || p.IsInsideContainer) continue;
                // 已被目录识别的段落不能被尾页关键词误判
                if (p.Role == ParagraphRole.TableOfContents) continue;
                if (!TailPageKeywordRegex.IsMatch(p.Text)) continue;
                // 已被原生标题保护的段落不允许被降级为 TailPage
                if (p.PreserveOriginalOutline) continue;
                p.Role = ParagraphRole.TailPage;
                if (firstHit < 0) firstHit = i;
            }

            // Without a match, any earlier TailPageStartIndex is kept.
            if (firstHit >= 0)
            {
                structure.TailPageStartIndex = firstHit;
            }
        }

        /// <summary>
        /// 计算尾页检测的扫描起点：取以下两者中较靠后的一个：
        ///   1) SignatureNameIndexes / SignatureDateIndexes 中最大索引 + 1（无签名时为 0）；
        ///   2) 最后 max(10, paragraphs.Count/10) 段的起点。
        /// </summary>
        public static int ComputeTailPageScanStart(DocumentStructure structure)
        {
            // With 200 paragraphs the window is max(10, 20) = 20, so scanning starts at 180, and a
            // signature at index 190 moves it to 191. With 8 paragraphs the window of 10 would
            // start below 0 and is clamped to 0.
            int total = structure != null ? structure.Paragraphs.Count : 0;
            if (total == 0) return 0;

            int lastIdx = -1;
            if (structure.SignatureNameIndexes != null)
            {
                foreach (int v in structure.SignatureNameIndexes)
                {
                    if (v > lastIdx) lastIdx = v;
                }
            }
            if (structure.SignatureDateIndexes != null)
            {
                foreach (int v in structure.SignatureDateIndexes)
                {
                    if (v > lastIdx) lastIdx = v;
                }
            }

            int fallbackCount = total / 10;
            if (fallbackCount < 10) fallbackCount = 10;
            int fallbackStart = total - fallbackCount;
            if (fallbackStart < 0) fallbackStart = 0;

            // A tie returns the fallback start, which then equals the signature-based start.
            if (lastIdx + 1 <= fallbackStart) return fallbackStart;
            return lastIdx + 1;
        }
    }
}
