/*
 * Centres a single signature date under its signature name by measuring text geometry through
 * Word's window, with GDI as a fallback. TryApplySingleSignatureTextBlockCenterAlignment decides
 * whether the case applies. It needs no block layout other than None or Single, exactly one name
 * index and one date index, the date after the name, both paragraphs resolvable, and not both
 * already using the region-centre layout. The measurement helpers build on one another:
 * TryComputeCharacterInkSpan walks characters and asks TryMeasureRangeTextWidthPoints for each
 * glyph width, which tries the whole-range window width, then a per-character sum, then
 * TryMeasureWordRangeTextWidthByGdi. TryScrollRangeIntoView selects and scrolls a range so window
 * coordinates can be read for it.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using Miravik.Word.Typesetting.AutoFormat.Models;
using System;
using System.Drawing;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    /// <summary>
    /// 落款日期几何居中。
    /// 该对齐器对 COM 进行一系列几何测量与动态调整；
    /// 这里只暴露 AutoFormat 统一链路需要的入口，避免把内部测量细节泄漏到其它模块。
    /// </summary>
    public static partial class SignatureGeometryAligner
    {
        /// <summary>
        /// 单落款块（姓名 + 日期）下，尝试把"落款日期"文本块几何居中到"落款姓名"文本块。
        /// <para>
        /// 仅 <b>恰好一个落款姓名 + 一个落款日期</b>、且未识别出其它落款块版式时启用；
        /// 多落款，或两段都已使用落款区居中布局时跳过。
        /// </para>
        /// </summary>
        public static bool TryApplySingleSignatureTextBlockCenterAlignment(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure)
        {
            if (doc == null || structure == null)
            {
                return false;
            }


            // 任何显式落款块版式都已由样式对齐链路负责，
            // 统一跳过几何居中，避免与对齐链路冲突。
            if (structure.SignatureBlock != null
                && structure.SignatureBlock.StartListIndex >= 0
                && structure.SignatureBlock.LayoutKind != SignatureBlockLayoutKind.None
                && structure.SignatureBlock.LayoutKind != SignatureBlockLayoutKind.Single)
            {
                // This is reached only when a block with a non-negative start has a layout other
                // than None or Single, such as DualColumn; a block with a negative start does not
                // stop the geometric path.
                return false;
            }

            if (structure.SignatureNameIndexes == null || structure.SignatureDateIndexes == null)
            {
                return false;
            }

            // Two names, two dates, or none of either all exit here, so documents with several
            // signatures are never adjusted geometrically.
            if (structure.SignatureNameIndexes.Count != 1 || structure.SignatureDateIndexes.Count != 1)
            {
                return false;
            }

            int listNameIndex = structure.SignatureNameIndexes[0];
            int listDateIndex = structure.SignatureDateIndexes[0];

            // 日期应位于姓名之后：要求日期段落索引大于姓名段落。
            if (listDateIndex <= listNameIndex)
            {
                // Example: a name at list index 10 and a date at 11 go on; a date at 10 or 9 stops
                // here.
                return false;
            }

            Microsoft.Office.Interop.Word.Paragraph nameParagraph = ResolveParagraphByListIndex(doc, structure, listNameIndex);
            Microsoft.Office.Interop.Word.Paragraph dateParagraph = ResolveParagraphByListIndex(doc, structure, listDateIndex);

            if (nameParagraph == null || dateParagraph == null)
            {
                LogHelper.Warning("AutoFormat 落款几何对齐跳过：无法解析落款段落对象");
                return false;
            }

            // 两条落款段落都已使用落款区居中布局时跳过几何居中（与样式居中布局链路互斥，避免重复处理）。
            if (StyleApplier.UsesSignatureRegionCenterLayout(nameParagraph)
                && StyleApplier.UsesSignatureRegionCenterLayout(dateParagraph))
            {
                // If only one of the two paragraphs uses the region-centre layout, the check above
                // fails and the geometric path still runs.
                return false;
            }

            // The resolved pair goes to TryCenterSignatureDateUnderNameTextBlock, and its result
            // is returned unchanged.
            return TryCenterSignatureDateUnderNameTextBlock(doc, nameParagraph, dateParagraph);
        }

        /// <summary>
        /// 把结构中的列表索引（0 基）映射回 <see cref="Document.Paragraphs"/> 集合中的段落。
        /// <para><see cref="ParagraphAnalysis.Index"/> 为 1 基的文档段落序号。</para>
        /// </summary>
        private static Microsoft.Office.Interop.Word.Paragraph ResolveParagraphByListIndex(
            Microsoft.Office.Interop.Word.Document doc,
            DocumentStructure structure,
            int listIndex)
        {
            if (structure?.Paragraphs == null || listIndex < 0 || listIndex >= structure.Paragraphs.Count)
            {
                return null;
            }

            ParagraphAnalysis pa = structure.Paragraphs[listIndex];
            if (pa == null)
            {
                return null;
            }

            if (pa.Paragraph != null)
            {
                return pa.Paragraph;
            }

            // An Index of 0 or below means no document position is known, so no lookup is
            // attempted.
            if (doc != null && pa.Index >= 1)
            {
                try
                {
                    return doc.Paragraphs[pa.Index];
                }
                catch
                {
                    // 索引越界通常意味着结构/文档已失效，安全回退到 null。
                }
            }

            return null;
        }

        /// <summary>选择并滚动到范围，帮助 TryMeasureRangeTextWidthPoints 测得稳定坐标。</summary>
        private static void TryScrollRangeIntoView(Microsoft.Office.Interop.Word.Document doc, Microsoft.Office.Interop.Word.Range range)
        {
            if (doc == null || range == null)
            {
                return;
            }

            try
            {
                // Select moves the user's selection to the range as a side effect. ScrollIntoView
                // gets Type.Missing for its optional Start argument, and any COM error leaves the
                // view as it was.
                range.Select();
                Microsoft.Office.Interop.Word.Window win = doc.ActiveWindow;
                if (win != null)
                {
                    object missing = System.Type.Missing;
                    win.ScrollIntoView(range, ref missing);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 当无法从窗口坐标测得宽度时，
        /// 用 GDI 对与 Word 段落相同的字体近似推算「墨色」宽度（点）。
        /// </summary>
        private static bool TryMeasureWordRangeTextWidthByGdi(Microsoft.Office.Interop.Word.Range wordTextRange, out float widthPt)
        {
            widthPt = 0f;
            if (wordTextRange == null)
            {
                return false;
            }

            try
            {
                string text = wordTextRange.Text ?? string.Empty;

                // Word 的 Range.Text 可能携带段落结尾控制符（CR / 单元格结束符 / 手动换行）。
                // 这些控制符不属于可见墨色，若一起测宽会系统性偏长。
                text = text.Replace("\r", string.Empty)
                           .Replace("\u0007", string.Empty)
                           .Replace("\u000B", string.Empty);

                if (string.IsNullOrEmpty(text))
                {
                    return false;
                }

                Microsoft.Office.Interop.Word.Font wordFont = wordTextRange.Font;
                // The East Asian face name is tried first, then the general face name, then a
                // fixed fallback face; Word returns an empty name when a range mixes fonts.
                string faceName = wordFont.NameFarEast;
                if (string.IsNullOrWhiteSpace(faceName))
                {
                    faceName = wordFont.Name;
                }

                if (string.IsNullOrWhiteSpace(faceName))
                {
                    faceName = "宋体";
                }

                float emSize = (float)wordFont.Size;
                if (emSize <= 0f)
                {
                    emSize = 12f;
                }

                bool isBold = false;
                try
                {
                    // Any non-zero Bold value counts as bold. This covers Word's -1 for true and
                    // also the undefined value Word reports for mixed bolding.
                    isBold = wordFont.Bold != 0;
                }
                catch
                {
                }

                FontStyle fStyle = isBold ? FontStyle.Bold : FontStyle.Regular;

                using (Bitmap tmp = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(tmp))
                {
                    // Setting PageUnit to points makes MeasureString report in the same unit as
                    // Word's widths.
                    g.PageUnit = GraphicsUnit.Point;

                    using (System.Drawing.Font gdiFont = new System.Drawing.Font(faceName, emSize, fStyle, GraphicsUnit.Point))
                    {
                        // GenericTypographic drops GDI's default padding, and the 100000-pt layout
                        // width leaves room so the text is not wrapped. The result approximates
                        // the glyphs alone, and widths of 0.3 pt or less are rejected.
                        SizeF size = g.MeasureString(text, gdiFont, 100000, StringFormat.GenericTypographic);
                        widthPt = size.Width;
                        return widthPt > 0.3f;
                    }
                }
            }
            catch
            {
                // Any exception during measurement is reported as no width, with widthPt reset to
                // 0.
                widthPt = 0f;
                return false;
            }
        }

        /// <summary>
        /// 测量 Word 范围内文本的宽度（单位：点）：
        /// 先取窗口坐标宽度，再逐字符累加窗口坐标宽度，最后退回 GDI 近似。
        /// <para><c>Window.GetPoint</c> 返回零宽时视为无效。</para>
        /// </summary>
        private static bool TryMeasureRangeTextWidthPoints(
            Microsoft.Office.Interop.Word.Document doc,
            Microsoft.Office.Interop.Word.Window win,
            Microsoft.Office.Interop.Word.Range r,
            out float widthPt)
        {
            widthPt = 0f;
            if (doc == null || r == null || r.End <= r.Start)
            {
                return false;
            }

            Microsoft.Office.Interop.Word.Application app = doc.Application;

            try
            {
                try
                {
                    // Activation errors are ignored; GetPoint is still attempted on the window as
                    // passed.
                    win?.Activate();
                }
                catch
                {
                }

                int left;
                int top;
                int width;
                int height;
                object vertical = true;

                if (win != null)
                {
                    // GetPoint gives the range's screen rectangle in pixels. Its width is
                    // converted to points and accepted only above 0.5 pt; otherwise the
                    // per-character pass runs.
                    win.GetPoint(out left, out top, out width, out height, r);

                    if (width > 0)
                    {
                        widthPt = app.PixelsToPoints(width, ref vertical);

                        if (widthPt > 0.5f)
                        {
                            return true;
                        }
                    }
                }

                if (win != null)
                {
                    // In the per-character fallback, each one-character slice is measured on its
                    // own and the positive widths are summed, up to the first 1024 characters.
                    // Example: three characters of 16 px each give 3 × 12 = 36 pt at 96 DPI.
                    int winterLen = r.End - r.Start;

                    if (winterLen > 0)
                    {
                        float acc = 0f;
                        int winterN = Math.Min(winterLen, 1024);

                        for (int k = 0; k < winterN; k++)
                        {
                            Range slice = doc.Range(r.Start + k, r.Start + k + 1);

                            try
                            {
                                win.GetPoint(out left, out top, out int sw, out height, slice);

                                if (sw > 0)
                                {
                                    acc += (float)app.PixelsToPoints(sw, ref vertical);
                                }
                            }
                            finally
                            {
                                try
                                {
                                    // Each slice is released right away, so long ranges do not
                                    // pile up COM references.
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(slice);
                                }
                                catch
                                {
                                }
                            }
                        }

                        if (acc > 0.5f)
                        {
                            widthPt = acc;
                            return true;
                        }
                    }
                }

                // When no window is given, or both window passes find nothing above 0.5 pt, the
                // GDI estimate decides; the catch below uses the same fallback for any COM error.
                return TryMeasureWordRangeTextWidthByGdi(r, out widthPt);
            }
            catch
            {
                return TryMeasureWordRangeTextWidthByGdi(r, out widthPt);
            }
        }

        /// <summary>
        /// 取范围内各字符的水平墨色区间（墨色左缘~墨色右缘）。
        /// <para>左缘取自相对页面的水平位置，单位为<b>点（points）</b>。</para>
        /// </summary>
        private static bool TryComputeCharacterInkSpan(
            Microsoft.Office.Interop.Word.Document doc,
            Microsoft.Office.Interop.Word.Window win,
            Microsoft.Office.Interop.Word.Range r,
            out float minLeftPt,
            out float maxRightPt)
        {
            minLeftPt = float.NaN;
            maxRightPt = float.NaN;

            if (doc == null || r == null || r.End <= r.Start)
            {
                return false;
            }

            try
            {
                int n = r.End - r.Start;

                if (n <= 0)
                {
                    return false;
                }

                // At most 512 characters are scanned. Each one may trigger up to two window
                // measurements plus a GDI fallback through TryMeasureRangeTextWidthPoints.
                int limit = Math.Min(n, 512);
                float minL = float.MaxValue;
                float maxR = float.MinValue;

                for (int k = 0; k < limit; k++)
                {
                    Range slice = doc.Range(r.Start + k, r.Start + k + 1);

                    try
                    {
                        Range prefix = slice.Duplicate;

                        try

                        {
                            // Collapsing a copy to its start gives an insertion point whose
                            // page-relative horizontal position, in points, is the character's
                            // left edge.
                            prefix.Collapse(WdCollapseDirection.wdCollapseStart);

                            float innerLeft = Convert.ToSingle((double)prefix.get_Information(WdInformation.wdHorizontalPositionRelativeToPage));

                            // 对只含单个字符的范围测宽，
                            // 用 Window.GetPoint / GDI 得到字符墨色宽度。
                            float glyphWidth = 0.25f;
                            float measured;

                            // glyphWidth starts at 0.25 pt and is replaced only by a measured
                            // width above 0.12 pt, so a character that cannot be measured still
                            // widens the span slightly.
                            if (TryMeasureRangeTextWidthPoints(doc, win, slice, out measured) && measured > 0.12f)
                            {
                                glyphWidth = measured;
                            }

                            // Example: characters with left edges at 100 and 112 pt and widths of
                            // 12 pt each give minL 100 and maxR 124.
                            minL = Math.Min(minL, innerLeft);
                            maxR = Math.Max(maxR, innerLeft + glyphWidth);
                        }
                        finally
                        {
                            try
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(prefix);
                            }
                            catch
                            {
                            }
                        }
                    }
                    finally
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(slice);
                        }
                        catch
                        {
                        }
                    }
                }

                // A span of 0.15 pt or less counts as a failed measurement, and both outputs stay
                // NaN.
                if (maxR <= minL + 0.15f)
                {
                    return false;
                }

                minLeftPt = minL;
                maxRightPt = maxR;
                return true;
            }
            catch
            {
                // Any COM error, including one from get_Information, abandons the whole span and
                // leaves both outputs NaN.
                return false;
            }
        }
    }
}
