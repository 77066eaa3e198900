/*
 * Works over the floating shapes of a Word document and selects the paragraphs of the current
 * page. ForEachDocumentShape copies doc.Shapes into a list before calling the action on each
 * shape. CollectAllTextBoxes uses it to gather text boxes by anchor position.
 * SelectCurrentPageByPagination finds the page from paragraph page numbers and selects that span.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Miravik.Common;

namespace Miravik.Word.Controls.ChineseGovDocs
{
  public partial class ShapeManager
  {
    /// <summary>
    /// 对文档中的每个浮动图形执行 action。先取一份列表再逐个执行，
    /// 所以 action 改变图形（如改环绕方式）不会打乱遍历；单个图形失败由 action 自己处理。
    /// </summary>
    private static void ForEachDocumentShape(Microsoft.Office.Interop.Word.Document doc, Action<Microsoft.Office.Interop.Word.Shape> action)
    {
      if (doc == null || action == null)
      {
        return;
      }

      var shapes = new List<Microsoft.Office.Interop.Word.Shape>();
      Microsoft.Office.Interop.Word.Shapes documentShapes = doc.Shapes;
      int count = documentShapes.Count;
      // Shapes are 1-based and Count is read once. An exception thrown by the action stops the
      // remaining shapes.
      for (int i = 1; i <= count; i++)
      {
        shapes.Add(documentShapes[i]);
      }

      foreach (Microsoft.Office.Interop.Word.Shape shape in shapes)
      {
        action(shape);
      }
    }

    /// <summary>
    /// 把锚点落在 range 内的文本框加入 textFrames（range 为 null 时收集整篇文档的文本框）。
    /// </summary>
    private static void CollectAllTextBoxes(Microsoft.Office.Interop.Word.Document doc, Microsoft.Office.Interop.Word.Range range, List<Microsoft.Office.Interop.Word.Shape> textFrames)
    {
      if (doc == null || textFrames == null)
      {
        return;
      }

      ForEachDocumentShape(doc, shape =>
      {
        try
        {
          if (shape.Type != MsoShapeType.msoTextBox)
          {
            return;
          }

          int anchorStart = GetAnchorStart(shape);
          // Both range ends are inclusive, so an anchor at range.End is collected.
          if (range == null || (anchorStart >= range.Start && anchorStart <= range.End))
          {
            textFrames.Add(shape);
          }
        }
        catch (Exception ex)
        {
          // A shape that fails to read is logged and skipped, and collection goes on with the next
          // shape.
          LogHelper.Warn("读取文本框失败: " + ex.Message);
        }
      });
    }

    /// <summary>
    /// 按段落所在页选择当前页：从选区所在页第一个段落的开头到该页最后一个段落的结尾。
    /// 用于按页码定位失败时。
    /// </summary>
    private static void SelectCurrentPageByPagination(Microsoft.Office.Interop.Word.Application app, Microsoft.Office.Interop.Word.Document doc)
    {
      // The current page is the one holding the end of the selection.
      int currentPage = Convert.ToInt32(app.Selection.Range.get_Information(WdInformation.wdActiveEndPageNumber));
      int start = -1;
      int end = -1;

      foreach (Paragraph paragraph in doc.Paragraphs)
      {
        Microsoft.Office.Interop.Word.Range paragraphRange = paragraph.Range;
        try
        {
          // A paragraph is placed by the page its end lies on. A paragraph that begins on the
          // previous page and ends on this one is therefore taken from its start. The loop stops
          // at the first paragraph on a later page.
          int page = Convert.ToInt32(paragraphRange.get_Information(WdInformation.wdActiveEndPageNumber));
          if (page == currentPage)
          {
            if (start < 0)
            {
              start = paragraphRange.Start;
            }
            end = paragraphRange.End;
          }
          else if (page > currentPage)
          {
            break;
          }
        }
        finally
        {
          ReleaseOwnedComObject(paragraphRange);
        }
      }

      if (start < 0 || end <= start)
      {
        throw new InvalidOperationException("无法确定当前页的范围。");
      }

      Microsoft.Office.Interop.Word.Range pageRange = doc.Range(start, end);
      try
      {
        pageRange.Select();
      }
      finally
      {
        ReleaseOwnedComObject(pageRange);
      }
    }
  }
}
