/*
 * Classifies a selection to be captured into the material library as one of the WordMaterialTypes
 * values. A shape selection is classified only by its shapes. Otherwise the checks run in a fixed
 * order: tables around or inside the range, then inline charts and OLE objects, then picture-only
 * content with no text. Content that matches none of these is a paragraph if the range spans whole
 * paragraphs, and text otherwise. The collections read from the range are released in finally
 * blocks even on early returns.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Component.MaterialLibrary
{
    public partial class WordMaterialLibraryService
    {
        /// <summary>
        /// 判断收藏内容的素材类型（WordMaterialTypes 中的值）：
        /// 选中图形时按图形种类；否则表格优先，再看嵌入对象（图表、OLE 对象、仅图片），
        /// 整段（或光标所在段）为 paragraph，段内部分文字为 text。
        /// </summary>
        private string DetectMaterialType(Selection selection, Range range)
        {
            // A shape selection never reaches the range checks below.
            if (selection.Type == WdSelectionType.wdSelectionShape)
            {
                return DetectShapeType(selection);
            }

            // A range that sits inside a table is a table material, even if it is only part of one
            // cell.
            if (Miravik.Word.Common.WordHelper.IsRangeInTable(range))
            {
                return WordMaterialTypes.Table;
            }

            Tables tables = null;
            InlineShapes inlineShapes = null;
            try
            {
                // Covers the case where the range contains a table without starting inside one.
                tables = range.Tables;
                if (tables.Count > 0)
                {
                    return WordMaterialTypes.Table;
                }

                inlineShapes = range.InlineShapes;
                int inlineCount = inlineShapes.Count;
                if (inlineCount > 0)
                {
                    bool allPictures = true;
                    for (int i = 1; i <= inlineCount; i++)
                    {
                        WdInlineShapeType inlineType = inlineShapes[i].Type;
                        // The first chart or OLE object found decides the type immediately, even
                        // when pictures come before it.
                        if (inlineType == WdInlineShapeType.wdInlineShapeChart)
                        {
                            return WordMaterialTypes.Chart;
                        }
                        if (inlineType == WdInlineShapeType.wdInlineShapeEmbeddedOLEObject
                            || inlineType == WdInlineShapeType.wdInlineShapeLinkedOLEObject)
                        {
                            return WordMaterialTypes.Object;
                        }
                        // Any other inline kind rules out an image material, and the code falls
                        // through to the paragraph or text test.
                        if (inlineType != WdInlineShapeType.wdInlineShapePicture
                            && inlineType != WdInlineShapeType.wdInlineShapeLinkedPicture)
                        {
                            allPictures = false;
                        }
                    }

                    // Only pictures and no text around them: an image material.
                    if (allPictures && string.IsNullOrWhiteSpace((CleanText(range.Text) ?? string.Empty).Replace("\u0001", string.Empty)))
                    {
                        return WordMaterialTypes.Image;
                    }
                }
            }
            finally
            {
                if (inlineShapes != null)
                {
                    try { Marshal.ReleaseComObject(inlineShapes); } catch { }
                }
                if (tables != null)
                {
                    try { Marshal.ReleaseComObject(tables); } catch { }
                }
            }

            // Text containing pictures mixed with words also ends up here as paragraph or text.
            return CoversWholeParagraphs(range) ? WordMaterialTypes.Paragraph : WordMaterialTypes.Text;
        }

        /// <summary>
        /// A chart anywhere in the selection wins. If every shape is a text box the result is
        /// TextBox, if every shape is a picture or linked picture it is Image, and any mix, for
        /// example a text box plus a picture, is Shape. An empty selection makes both flags false
        /// and also gives Shape, as does any exception.
        /// </summary>
        private static string DetectShapeType(Selection selection)
        {
            ShapeRange shapeRange = null;
            try
            {
                shapeRange = selection.ShapeRange;
                int count = shapeRange.Count;
                bool allTextBoxes = count > 0;
                bool allPictures = count > 0;
                for (int i = 1; i <= count; i++)
                {
                    MsoShapeType type = shapeRange[i].Type;
                    if (type == MsoShapeType.msoChart)
                    {
                        return WordMaterialTypes.Chart;
                    }
                    allTextBoxes &= type == MsoShapeType.msoTextBox;
                    allPictures &= type == MsoShapeType.msoPicture || type == MsoShapeType.msoLinkedPicture;
                }

                if (allTextBoxes)
                {
                    return WordMaterialTypes.TextBox;
                }
                return allPictures ? WordMaterialTypes.Image : WordMaterialTypes.Shape;
            }
            catch
            {
                return WordMaterialTypes.Shape;
            }
            finally
            {
                if (shapeRange != null)
                {
                    try { Marshal.ReleaseComObject(shapeRange); } catch { }
                }
            }
        }

        /// <summary>range 是否从首段开头覆盖到末段结尾（段落标记可不含）。</summary>
        private static bool CoversWholeParagraphs(Range range)
        {
            Paragraphs paragraphs = null;
            try
            {
                paragraphs = range.Paragraphs;
                if (paragraphs.Count == 0)
                {
                    return false;
                }

                Range first = paragraphs.First.Range;
                Range last = paragraphs.Last.Range;
                // The range may stop one character short of the last paragraph's end, which leaves
                // out its paragraph mark. For example, for a paragraph spanning 10..21, a range of
                // 10..20 still counts.
                return range.Start <= first.Start && range.End >= last.End - 1;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (paragraphs != null)
                {
                    try { Marshal.ReleaseComObject(paragraphs); } catch { }
                }
            }
        }
    }
}
