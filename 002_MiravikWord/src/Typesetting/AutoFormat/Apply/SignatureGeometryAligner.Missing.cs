/*
 * Centres a signature date under the signer's name. It measures where each paragraph's text
 * actually prints, takes the horizontal offset between the two centres, and moves the date
 * paragraph by changing an indent. Which indent it changes depends on the date's alignment.
 * Measuring relies on TryScrollRangeIntoView and TryComputeCharacterInkSpan, and uses the active
 * window when one can be read.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using System;

namespace Miravik.Word.Typesetting.AutoFormat.Apply
{
    public static partial class SignatureGeometryAligner
    {
        /// <summary>两中心相差不足此值（磅）时视为已居中。</summary>
        private const float CenterTolerancePt = 0.5f;

        /// <summary>
        /// 测量落款姓名与日期文字的左右边界，按中心差移动日期段落，使日期文字块的中心对准姓名文字块的中心：
        /// 右对齐时调右缩进，居中时调左右缩进之差，其他对齐方式调左缩进。测不出位置时返回 false。
        /// </summary>
        private static bool TryCenterSignatureDateUnderNameTextBlock(
            Microsoft.Office.Interop.Word.Document doc,
            Microsoft.Office.Interop.Word.Paragraph nameParagraph,
            Microsoft.Office.Interop.Word.Paragraph dateParagraph)
        {
            Window win = null;
            // If the active window cannot be read, win stays null and is passed to the measurement
            // as is.
            try { win = doc.ActiveWindow; } catch { }

            Range nameRange = StyleApplier.TryGetCoverParagraphContentRange(nameParagraph);
            Range dateRange = StyleApplier.TryGetCoverParagraphContentRange(dateParagraph);
            if (nameRange == null || dateRange == null)
            {
                return false;
            }

            // Only the name range is scrolled before both ranges are measured.
            TryScrollRangeIntoView(doc, nameRange);
            if (!TryComputeCharacterInkSpan(doc, win, nameRange, out float nameLeft, out float nameRight)
                || !TryComputeCharacterInkSpan(doc, win, dateRange, out float dateLeft, out float dateRight))
            {
                LogHelper.Warning("AutoFormat 落款几何对齐跳过：无法测量落款文字位置");
                return false;
            }

            // A positive delta means the name's centre lies to the right. For example, name
            // 200–300 (centre 250) and date 180–240 (centre 210) give delta 40, so the date must
            // move 40 pt right.
            float delta = (nameLeft + nameRight) / 2f - (dateLeft + dateRight) / 2f;
            if (Math.Abs(delta) < CenterTolerancePt)
            {
                return true;
            }

            try
            {
                ParagraphFormat format = dateParagraph.Format;
                switch (format.Alignment)
                {
                    case WdParagraphAlignment.wdAlignParagraphRight:
                        // The character-unit indent is cleared so that the point indent written
                        // next is not overridden by it.
                        format.CharacterUnitRightIndent = 0f;
                        // A smaller right indent pushes right-aligned text right. With delta 40, a
                        // right indent of 60 becomes 20. The clamp at 0 can make the move smaller
                        // than delta.
                        format.RightIndent = Math.Max(0f, format.RightIndent - delta);
                        break;
                    case WdParagraphAlignment.wdAlignParagraphCenter:
                        // In a centred paragraph the text centre moves by half of each indent change.
                        format.CharacterUnitLeftIndent = 0f;
                        format.CharacterUnitRightIndent = 0f;
                        // Indents only grow here: delta 40 adds 80 to the left indent, and delta
                        // −40 adds 80 to the right indent.
                        if (delta > 0)
                        {
                            format.LeftIndent = format.LeftIndent + 2f * delta;
                        }
                        else
                        {
                            format.RightIndent = format.RightIndent - 2f * delta;
                        }
                        break;
                    default:
                        format.CharacterUnitLeftIndent = 0f;
                        // Left, justified and other alignments shift by the left indent. The clamp
                        // at 0 limits how far the text can move left.
                        format.LeftIndent = Math.Max(0f, format.LeftIndent + delta);
                        break;
                }

                // The new position is not measured again; success is reported once the indent has
                // been written.
                LogHelper.Info("[AutoFormat] 落款日期已居中到姓名下方，移动 " + delta.ToString("0.0") + " 磅");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("AutoFormat 落款日期几何居中失败:" + ex.Message, ex);
                return false;
            }
        }
    }
}
