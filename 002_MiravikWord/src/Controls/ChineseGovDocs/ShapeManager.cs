/*
 * Runs Word shape and text-frame commands for the ribbon: removing, selecting and converting
 * floating and inline shapes, turning text boxes into body text, and selecting the current page.
 * Every public command does its Word work inside WordStaHandler.Instance.InvokeOnSTAAsync, so all
 * COM calls run on that handler's thread. Most commands follow one pattern: check the active
 * document and its protection, save and turn off ScreenUpdating, optionally open a named custom
 * undo record, and then restore both in a finally block. Intermediate COM objects are released
 * through ReleaseOwnedComObject, and each helper states which objects it keeps and which it
 * releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Core;
using Miravik.Common;
using Miravik.Word.Common;

namespace Miravik.Word.Controls.ChineseGovDocs
{
  public partial class ShapeManager
  {
    /// <summary>
    /// 删除选定范围Or文档中所有浮动图片
    /// </summary>
    /// <param name="onlySelection">是否仅删除选定范围内的浮动图片</param>
    public static async Task RemoveShapes(bool onlySelection = false)
    {
      // The whole body runs inside the STA callback, so the Selection and its shape collections
      // are only touched on the handler's thread.
      await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
      {
        Microsoft.Office.Interop.Word.Selection selection = null;

        // Both count helpers return false instead of throwing, so a missing selection or an
        // inaccessible collection simply skips that kind of shape.
        if (TryGetShapeRangeCount(selection, out int shapeRangeCnt) && shapeRangeCnt > 0)
        {
          WordOperators.FormShapeRangeDel(selection.ShapeRange);
        }
        if (TryGetInlineShapeCount(selection, out int inlineShapeCnt) && inlineShapeCnt > 0)
        {
          WordOperators.FormInlineShapesDel(selection.InlineShapes);
        }
      });
    }


    /// <summary>
    /// Reads the floating-shape count of a selection. It returns false on a null selection or on
    /// any COM error, and count is then 0; count is read before the collection is released, so the
    /// caller never touches a released object.
    /// </summary>
    private static bool TryGetShapeRangeCount(Microsoft.Office.Interop.Word.Selection selection, out int count)
    {
      count = 0;
      if (selection == null)
      {
        return false;
      }

      Microsoft.Office.Interop.Word.ShapeRange shapeRange = null;
      try
      {
        shapeRange = selection.ShapeRange;
        count = shapeRange.Count;
        return true;
      }
      catch
      {
        return false;
      }
      finally
      {
        ReleaseOwnedComObject(shapeRange);
      }
    }

    /// <summary>
    /// Range overload of the floating-shape count: same contract as the Selection version, false
    /// with count 0 on null or on any failure.
    /// </summary>
    private static bool TryGetShapeRangeCount(Microsoft.Office.Interop.Word.Range range, out int count)
    {
      count = 0;
      if (range == null)
      {
        return false;
      }

      Microsoft.Office.Interop.Word.ShapeRange shapeRange = null;
      try
      {
        shapeRange = range.ShapeRange;
        count = shapeRange.Count;
        return true;
      }
      catch
      {
        return false;
      }
      finally
      {
        ReleaseOwnedComObject(shapeRange);
      }
    }

    /// <summary>
    /// Reads the inline-shape count of a selection. The temporary InlineShapes collection is always
    /// released in finally, whether reading Count succeeds or fails.
    /// </summary>
    private static bool TryGetInlineShapeCount(Microsoft.Office.Interop.Word.Selection selection, out int count)
    {
      count = 0;
      if (selection == null)
      {
        return false;
      }

      Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
      try
      {
        inlineShapes = selection.InlineShapes;
        count = inlineShapes.Count;
        return true;
      }
      catch
      {
        return false;
      }
      finally
      {
        ReleaseOwnedComObject(inlineShapes);
      }
    }

    /// <summary>
    /// Range overload of the inline-shape count: it returns false on a null range or on any COM
    /// error.
    /// </summary>
    private static bool TryGetInlineShapeCount(Microsoft.Office.Interop.Word.Range range, out int count)
    {
      count = 0;
      if (range == null)
      {
        return false;
      }

      Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
      try
      {
        inlineShapes = range.InlineShapes;
        count = inlineShapes.Count;
        return true;
      }
      catch
      {
        return false;
      }
      finally
      {
        ReleaseOwnedComObject(inlineShapes);
      }
    }

    /// <summary>
    /// True only when the selection covers at least one character; an insertion point has Start
    /// equal to End. A null selection or a COM failure gives false.
    /// </summary>
    private static bool HasNonCollapsedSelection(Microsoft.Office.Interop.Word.Selection selection)
    {
      if (selection == null)
      {
        return false;
      }

      try
      {
        return selection.Start != selection.End;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// 将选中或全文的文本框转换为正文文字。
    /// </summary>
    /// <param name="onlySelection">
    /// 为 true 时，仅转换当前选区或当前选区所在段落内的文本框；
    /// 为 false 时，转换全文中的全部文本框。
    /// </param>
    public static async Task ConvertFrameToText(bool onlySelection = true)
    {
      // The whole conversion runs on the STA thread, so the Word objects below must not escape
      // this callback.
      await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
      {
        // Counters feed the summary built in the finally block. Every frame that is not converted
        // adds one to skippedCount.
        int convertedCount = 0;
        int skippedCount = 0;

        // A missing application or document throws instead of showing a warning, so the caller of
        // the task sees the failure.
        Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();
        if (app == null || app.ActiveDocument == null)
        {
          throw new InvalidOperationException("Word 应用程序或文档未初始化");
        }

        Microsoft.Office.Interop.Word.Selection sel = app.Selection;
        Microsoft.Office.Interop.Word.Range rangeToConvert = null;

        // 1. 先确定本次要处理的范围
        if (sel == null)
        {
          if (onlySelection)
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("无法取得当前选区，无法转换当前范围内的文本框。");
            return;
          }

          Microsoft.Office.Interop.Word.Range doc = null;
          try
          {
            doc = app.ActiveDocument.Content;
            // Duplicate gives an independent Range, so the temporary Content object can be
            // released in finally without affecting rangeToConvert.
            rangeToConvert = doc == null ? null : doc.Duplicate;
          }
          finally
          {
            ReleaseOwnedComObject(doc);
          }
        }
        else if (WordOperators.HasRealSelection(sel))
        {
          Microsoft.Office.Interop.Word.Range selectionRange = null;
          try
          {
            selectionRange = sel.Range;
            rangeToConvert = selectionRange == null ? null : selectionRange.Duplicate;
          }
          finally
          {
            ReleaseOwnedComObject(selectionRange);
          }
        }
        else if (!onlySelection)
        {
          Microsoft.Office.Interop.Word.Range doc = null;
          try
          {
            doc = app.ActiveDocument.Content;
            rangeToConvert = doc == null ? null : doc.Duplicate;
          }
          finally
          {
            ReleaseOwnedComObject(doc);
          }
        }
        else
        {
          Microsoft.Office.Interop.Word.Range selectedRange = null;
          Microsoft.Office.Interop.Word.Paragraph paragraph = null;
          Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;

          try
          {
            Microsoft.Office.Interop.Word.Range columnRange = null;
            try
            {
              columnRange = sel.Range;
              selectedRange = columnRange == null ? null : columnRange.Duplicate;
            }
            finally
            {
              ReleaseOwnedComObject(columnRange);
            }

            // If the selection yields no paragraphs, rangeToConvert stays null and the method
            // returns below without any message.
            paragraphs = selectedRange == null ? null : selectedRange.Paragraphs;
            if (paragraphs != null && paragraphs.Count > 0)
            {
              paragraph = paragraphs.First;
              rangeToConvert = paragraph.Range.Duplicate;
            }
          }
          finally
          {
            // Paragraph, Paragraphs and the duplicated selection range are released here. Only the
            // paragraph's own duplicate survives as rangeToConvert.
            ReleaseOwnedComObject(paragraph);
            ReleaseOwnedComObject(paragraphs);
            ReleaseOwnedComObject(selectedRange);
          }

          if (rangeToConvert == null)
          {
            return;
          }
        }

        // 2. 文档受保护时，Word 的字段更新和删除浮动对象都可能失败
        if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
        {
          Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法将文本框转换为文字！");
          ReleaseOwnedComObject(rangeToConvert);
          return;
        }

        // CollectAllTextBoxes fills this list, and the list then owns each Shape in it. The outer
        // finally releases every entry, converted or not.
        List<Microsoft.Office.Interop.Word.Shape> textFrames = new List<Microsoft.Office.Interop.Word.Shape>();
        CollectAllTextBoxes(app.ActiveDocument, rangeToConvert, textFrames);

        if (textFrames.Count == 0)
        {
          Miravik.Mix.Controls.InfoBox.ShowWarning("当前范围内没有可转换的文本框。");
          ReleaseOwnedComObject(rangeToConvert);
          return;
        }

        bool recordStarted = false;
        bool previousScreenUpdating = true;

        try
        {
          try
          {
            // The prior ScreenUpdating value is captured first, so the finally block restores the
            // user's setting and not a forced true.
            previousScreenUpdating = app.ScreenUpdating;
          }
          catch
          {
          }

          try
          {
            // One custom undo record groups every insertion and deletion, so a single Undo reverts
            // the whole conversion. recordStarted stops EndCustomRecord from being called when the
            // record never began.
            app.UndoRecord.StartCustomRecord("文本框转文字");
            recordStarted = true;
          }
          catch
          {
            // 某些嵌入或特殊宿主不支持自定义撤销记录。不要因此中止整个转换。
            recordStarted = false;
          }

          try
          {
            app.ScreenUpdating = false;
          }
          catch
          {
          }

          // 从文档后部向前处理，避免删除文本框后影响较早文本框的锚点位置。
          foreach (Microsoft.Office.Interop.Word.Shape textFrame in textFrames.OrderByDescending(GetAnchorStart))
          {
            Microsoft.Office.Interop.Word.Range anchorRange = null;

            try
            {
              // The text is read through TextFrame.TextRange, and any COM failure here is caught
              // below and counted as skipped.
              string frameText = textFrame.TextFrame.TextRange.Text;

              /*
               * Word 文本框内容末尾经常带有控制标记。
               * 最后一个回车无法作为普通字符插入正文，需要先去掉。
               */
              if (!string.IsNullOrEmpty(frameText))
              {
                // Only one trailing mark is removed. Example: "abc\r" becomes "abc", but "abc\r\r"
                // becomes "abc\r".
                if (frameText[frameText.Length - 1] == '\r'
                  || frameText[frameText.Length - 1] == '\a')
                {
                  frameText = frameText.Substring(0, frameText.Length - 1);
                }
              }

              // 空文本框不转换。
              if (string.IsNullOrWhiteSpace(frameText))
              {
                skippedCount++;
                continue;
              }

              // Frames whose anchor sits in a table or in a range with fields or hyperlinks are
              // skipped, so that inserting text there cannot disturb those structures.
              anchorRange = textFrame.Anchor;

              if (anchorRange == null
                || WordHelper.IsRangeInTable(anchorRange)
                || WordHelper.RangeContainsFieldsOrHyperlinks(anchorRange))
              {
                skippedCount++;
                continue;
              }

              // 插入位置为原文本框锚点的起始处。
              Microsoft.Office.Interop.Word.Range collapsedInsertRange = anchorRange.Duplicate;
              try
              {
                object wdCollapseStart = WdCollapseDirection.wdCollapseStart;
                collapsedInsertRange.Collapse(ref wdCollapseStart);

                // 每个正文段落必须以回车结束，否则下一个文本框内容会粘连到一起。
                if (!WordHelper.TryReplaceRangeText(collapsedInsertRange, frameText + "\r"))
                {
                  skippedCount++;
                  continue;
                }

                // 文本已经进入正文后再删除浮动文本框本体。
                textFrame.Delete();
                convertedCount++;
              }
              finally
              {
                ReleaseOwnedComObject(collapsedInsertRange);
              }
            }
            catch (Exception ex)
            {
              skippedCount++;
              LogHelper.Warn("跳过无法转换的文本框: " + ex.Message);
            }
            finally
            {
              ReleaseOwnedComObject(anchorRange);
            }
          }
        }
        catch (Exception ex)
        {
          // After this return the finally block still runs, so the summary is also written to the
          // status bar and shown after the error box.
          Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source);
          return;
        }
        finally
        {
          try
          {
            // ScreenUpdating is restored before the undo record is closed and before any message
            // box appears.
            app.ScreenUpdating = previousScreenUpdating;
          }
          catch
          {
          }

          if (recordStarted)
          {
            try
            {
              app.UndoRecord.EndCustomRecord();
            }
            catch
            {
            }
          }

          // Example: 3 converted and 2 skipped give the base sentence with 3 and the extra
          // sentence with 2. With 0 converted the same text is shown as a warning.
          string resultText = string.Format("文本框转换完成，共转换 {0} 个文本框。", convertedCount);
          if (skippedCount > 0)
          {
            resultText += string.Format(" 已跳过 {0} 个无法安全转换的文本框。", skippedCount);
          }

          app.StatusBar = resultText;

          if (convertedCount > 0)
          {
            Miravik.Mix.Controls.InfoBox.ShowInfo(resultText);
          }
          else
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning(resultText);
          }

          // The list owns every collected Shape, so all of them are released here, including ones
          // already deleted from the document.
          foreach (Microsoft.Office.Interop.Word.Shape shape in textFrames)
          {
            ReleaseOwnedComObject(shape);
          }

          ReleaseOwnedComObject(rangeToConvert);
        }
      });
    }

    /// <summary>
    /// Adds one shape to textFrames when it is a text box with text whose anchor start lies in
    /// range. Ownership passes to the list only when it is added; otherwise, and on any COM
    /// exception, the shape is released here.
    /// </summary>
    private static void TryAddShape(
      Microsoft.Office.Interop.Word.Shape shape,
      Microsoft.Office.Interop.Word.Range range,
      List<Microsoft.Office.Interop.Word.Shape> textFrames)
    {
      Microsoft.Office.Interop.Word.Range anchorRange = null;
      bool taken = false;

      try
      {
        // 组合图形不作为文本框处理，直接跳过。
        if (shape.Type == MsoShapeType.msoGroup)
        {
          return;
        }

        anchorRange = shape.Anchor;

        // A null range means the whole document. Otherwise the test is half-open: with a range of
        // 100 to 200, an anchor starting at 100 is kept and one starting at 200 is not.
        if (range != null)
        {
          if (anchorRange.Start < range.Start || anchorRange.Start >= range.End)
          {
            return;
          }
        }

        // HasText is an MsoTriState-style int, so any nonzero value counts as having text.
        if (shape.Type == MsoShapeType.msoTextBox && shape.TextFrame != null && shape.TextFrame.HasText != 0)
        {
          textFrames.Add(shape);
          taken = true;
        }
      }
      catch
      {
      }
      finally
      {
        ReleaseOwnedComObject(anchorRange);

        if (!taken)
        {
          ReleaseOwnedComObject(shape);
        }
      }

    }

    /// <summary>
    /// Sort key for processing order. A null shape, a null anchor or a COM failure all give
    /// int.MinValue instead of throwing, and the temporary anchor is released before returning.
    /// </summary>
    private static int GetAnchorStart(Microsoft.Office.Interop.Word.Shape shape)
    {
      Microsoft.Office.Interop.Word.Range anchorRange = null;

      try
      {
        anchorRange = shape == null ? null : shape.Anchor;
        return anchorRange == null ? int.MinValue : anchorRange.Start;
      }
      catch
      {
        return int.MinValue;
      }
      finally
      {
        ReleaseOwnedComObject(anchorRange);
      }
    }

    /// <summary>
    /// 选择文档中的所有非嵌入式图形
    /// </summary>
    /// <returns></returns>
    public static async Task SelectAllNonInlineShapes()
    {
      await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
      {
        Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();
        if (app == null || app.ActiveDocument == null)
        {
          throw new InvalidOperationException("Word 应用程序或文档未初始化");
        }

        Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;
        // The default of true is what gets restored if reading ScreenUpdating throws.
        bool previousScreenUpdating = true;

        try
        {
          try
          {
            previousScreenUpdating = app.ScreenUpdating;
          }
          catch
          {
          }

          try
          {
            app.ScreenUpdating = false;
          }
          catch
          {
          }

          // The application and document are activated before selecting, so the Select calls below
          // act on this document's window.
          app.Activate();
          doc.Activate();

          // The protection and empty checks run inside the try, so these early returns still
          // restore ScreenUpdating in finally.
          if (doc.ProtectionType != WdProtectionType.wdNoProtection)
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法选择图形！");
            return;
          }

          if (doc.Shapes.Count == 0)
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("文档中没有找到非嵌入式图形对象！");
            return;
          }

          int selectedCount = 0;

          // ForEachDocumentShape visits the document's shapes. Passing selectedCount == 0 as
          // Replace makes the first successful Select replace the current selection and each later
          // one extend it; if the first attempt fails, the next shape still replaces.
          ForEachDocumentShape(doc, shape =>
          {
            try
            {
              shape.Select(selectedCount == 0);
              selectedCount++;
            }
            catch (Exception ex)
            {
              LogHelper.Warn("跳过无法选择的图形: " + shape.Name + " (" + ex.Message + ")");
            }
          });

          // The ribbon tab switches only when something was selected, but the count message is
          // shown even when it is 0.
          if (selectedCount > 0)
          {
            WordStaHandler.Instance.ActivateTab("TabDrawingToolsFormat");
          }

          string resultText = string.Format(
              "已选择 {0} 个非嵌入式图形对象！",
              selectedCount);

          app.StatusBar = resultText;
          Miravik.Mix.Controls.InfoBox.ShowInfo(resultText);
        }
        catch (Exception ex)
        {
          string errorText = "选择图形时出错：" + ex.Message;

          app.StatusBar = errorText;
          Miravik.Mix.Controls.InfoBox.ShowError(errorText + "\r\n\r\n" + ex.Source);
          LogHelper.Error(errorText, ex);
        }
        finally
        {
          try
          {
            app.ScreenUpdating = previousScreenUpdating;
          }
          catch
          {
          }
        }
      });
    }

    /// <summary>
    /// 选择文档中的非嵌入图片（Picture 或 LinkedPicture 类型的图形）
    /// </summary>
    public static async Task SelectAllFloatingPictures()
    {
      await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
      {
        Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();
        if (app == null || app.ActiveDocument == null)
        {
          throw new InvalidOperationException("Word 应用程序或文档未初始化");
        }

        Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;
        bool previousScreenUpdating = true;

        try
        {
          try
          {
            previousScreenUpdating = app.ScreenUpdating;
          }
          catch
          {
          }

          try
          {
            app.ScreenUpdating = false;
          }
          catch
          {
          }

          app.Activate();
          doc.Activate();

          if (doc.ProtectionType != WdProtectionType.wdNoProtection)
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法选择图片！");
            return;
          }

          if (doc.Shapes.Count == 0)
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("文档中没有非嵌入式图片！");
            return;
          }

          int selectedCount = 0;

          // Only Picture and LinkedPicture shapes are selected. Other types are neither selected
          // nor counted.
          ForEachDocumentShape(doc, shape =>
          {
            if (shape.Type == MsoShapeType.msoPicture || shape.Type == MsoShapeType.msoLinkedPicture)
            {
              try
              {
                shape.Select(selectedCount == 0);
                selectedCount++;
              }
              catch (Exception ex)
              {
                LogHelper.Warn("跳过无法选择的图片: " + shape.Name + " (" + ex.Message + ")");
              }
            }
          });

          // Unlike SelectAllNonInlineShapes, zero matches give a warning and leave the status bar
          // unchanged.
          if (selectedCount > 0)
          {
            WordStaHandler.Instance.ActivateTab("TabPictureToolsFormat");

            string resultText = string.Format(
                "已选择 {0} 张非嵌入图片！",
                selectedCount);

            app.StatusBar = resultText;
            Miravik.Mix.Controls.InfoBox.ShowInfo(resultText);
          }
          else
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("未找到任何图片类型的图形对象！");
          }
        }
        catch (Exception ex)
        {
          string errorText = "选择图片时出错：" + ex.Message;

          app.StatusBar = errorText;
          Miravik.Mix.Controls.InfoBox.ShowError(errorText + "\r\n\r\n" + ex.Source);
          LogHelper.Error(errorText, ex);
        }
        finally
        {
          try
          {
            app.ScreenUpdating = previousScreenUpdating;
          }
          catch
          {
          }
        }
      });
    }

    /// <summary>
    /// 选择文档中的非嵌入形状（所有非图片类图形）
    /// </summary>
    public static async Task SelectAllFloatingShapes()
    {
      await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
      {
        Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();
        if (app == null || app.ActiveDocument == null)
        {
          throw new InvalidOperationException("Word 应用程序或文档未初始化");
        }

        Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;
        bool previousScreenUpdating = true;

        try
        {
          try
          {
            previousScreenUpdating = app.ScreenUpdating;
          }
          catch
          {
          }

          try
          {
            app.ScreenUpdating = false;
          }
          catch
          {
          }

          app.Activate();
          doc.Activate();

          if (doc.ProtectionType != WdProtectionType.wdNoProtection)
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法选择形状！");
            return;
          }

          if (doc.Shapes.Count == 0)
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("文档中没有非嵌入式形状！");
            return;
          }

          int selectedCount = 0;

          ForEachDocumentShape(doc, shape =>
          {
            // Everything except pictures and embedded, linked or control OLE objects counts as a
            // shape here. Groups, text boxes and drawn shapes are all selected.
            if (shape.Type != MsoShapeType.msoPicture
              && shape.Type != MsoShapeType.msoLinkedPicture
              && shape.Type != MsoShapeType.msoEmbeddedOLEObject
              && shape.Type != MsoShapeType.msoLinkedOLEObject
              && shape.Type != MsoShapeType.msoOLEControlObject)
            {
              try
              {
                shape.Select(selectedCount == 0);
                selectedCount++;
              }
              catch (Exception ex)
              {
                LogHelper.Warn("跳过无法选择的形状: " + shape.Name + " (" + ex.Message + ")");
              }
            }
          });

          if (selectedCount > 0)
          {
            WordStaHandler.Instance.ActivateTab("TabDrawingToolsFormat");

            string resultText = string.Format("已选择 {0} 个非嵌入形状对象！", selectedCount);

            app.StatusBar = resultText;
            Miravik.Mix.Controls.InfoBox.ShowInfo(resultText);
          }
          else
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("未找到任何非嵌入形状对象！");
          }
        }
        catch (Exception ex)
        {
          string errorText = "选择形状时出错：" + ex.Message;

          app.StatusBar = errorText;
          Miravik.Mix.Controls.InfoBox.ShowError(errorText + "\r\n\r\n" + ex.Source);
          LogHelper.Error(errorText, ex);
        }
        finally
        {
          try
          {
            app.ScreenUpdating = previousScreenUpdating;
          }
          catch
          {
          }
        }
      });
    }

    /// <summary>
    /// Selects the page holding the selection's active end. When the page-number approach returns
    /// false or throws, SelectCurrentPageByPagination is tried instead.
    /// </summary>
    public static async Task SelectCurrentPage()
    {
      await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
      {
        Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();
        if (app == null || app.ActiveDocument == null)
        {
          throw new InvalidOperationException("Word 应用程序或文档未初始化");
        }

        Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;

        try
        {
          if (TrySelectCurrentPageByPageNumber(app, doc))
          {
            return;
          }

          SelectCurrentPageByPagination(app, doc);
        }
        catch (Exception ex)
        {
          // The fallback runs outside any try, so an exception from it leaves the STA callback and
          // reaches the awaiting caller.
          LogHelper.Warning("当前页面定位失败: " + ex.Message, ex);
          SelectCurrentPageByPagination(app, doc);
        }
      });
    }

    /// <summary>
    /// Builds the page range from GoTo page starts. The range runs from the current page's start to
    /// one before the next page's start, or to the document end on the last page. It returns false
    /// when anything is missing or fails, so the caller can fall back.
    /// </summary>
    private static bool TrySelectCurrentPageByPageNumber(Microsoft.Office.Interop.Word.Application app, Microsoft.Office.Interop.Word.Document doc)
    {
      if (app == null || doc == null || app.Selection == null)
      {
        return false;
      }

      try
      {
        // get_Information returns object, so it is unboxed to int. Values below 1 are treated as
        // unusable.
        int currentPageNumber = (int)(object)app.Selection.Range.get_Information(WdInformation.wdActiveEndPageNumber);
        if (currentPageNumber < 1)
        {
          return false;
        }

        object goToPage = WdGoToItem.wdGoToPage;
        object goToAbsolute = WdGoToDirection.wdGoToAbsolute;
        object currentPageIndex = currentPageNumber;
        object emptyNamedItem = Type.Missing;
        // Named ref objects are needed because GoTo's parameters are by-reference variants;
        // Type.Missing omits the name argument.
        Microsoft.Office.Interop.Word.Range currentPageStart = doc.GoTo(ref goToPage, ref goToAbsolute, ref currentPageIndex, ref emptyNamedItem);

        if (currentPageStart == null)
        {
          return false;
        }

        try
        {
          int documentEnd;
          Microsoft.Office.Interop.Word.Range documentRange = null;
          try
          {
            documentRange = doc.Content;
            // The document end is the default end, used when no later page start is found.
            documentEnd = documentRange.End;
          }
          finally
          {
            ReleaseOwnedComObject(documentRange);
          }

          object nextPageIndex = currentPageNumber + 1;
          Microsoft.Office.Interop.Word.Range nextPageStart = null;
          try
          {
            nextPageStart = doc.GoTo(ref goToPage, ref goToAbsolute, ref nextPageIndex, ref emptyNamedItem);
            // The Start comparison keeps documentEnd unless GoTo moved forward, so on the last
            // page the selection runs to the end of the document. Example: page 3 at 1200 and page
            // 4 at 2500 give an end of 2499.
            if (nextPageStart != null && nextPageStart.Start > currentPageStart.Start)
            {
              documentEnd = nextPageStart.Start - 1;
            }
          }
          catch
          {
          }
          finally
          {
            ReleaseOwnedComObject(nextPageStart);
          }

          // An empty or inverted span means the page could not be measured, so the caller falls
          // back.
          if (documentEnd <= currentPageStart.Start)
          {
            return false;
          }

          // The selection range is released right after Select, since the Selection holds its own
          // range.
          Microsoft.Office.Interop.Word.Range pageRange = doc.Range(currentPageStart.Start, documentEnd);
          try
          {
            pageRange.Select();
          }
          finally
          {
            ReleaseOwnedComObject(pageRange);
          }
          return true;
        }
        finally
        {
          ReleaseOwnedComObject(currentPageStart);
        }
      }
      catch (Exception ex)
      {
        LogHelper.Warning("按页码选择当前页失败:" + ex.Message, ex);
        return false;
      }
    }

    /// <summary>
    /// Opens a named custom undo record. It returns false instead of throwing when the host does
    /// not support one, so callers only close records that opened.
    /// </summary>
    private static bool TryStartCustomRecord(Microsoft.Office.Interop.Word.Application app, string recordName)
    {
      try
      {
        app.UndoRecord.StartCustomRecord(recordName);
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Closes the current custom undo record. Failures are swallowed, so it can be called from
    /// finally blocks without hiding the original exception.
    /// </summary>
    private static void EndCustomRecord(Microsoft.Office.Interop.Word.Application app)
    {
      try
      {
        app.UndoRecord.EndCustomRecord();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Calls Marshal.ReleaseComObject on a non-null object. A null argument is ignored, and any
    /// exception, such as passing a non-COM object, is swallowed.
    /// </summary>
    private static void ReleaseOwnedComObject(object comObject)
    {
      if (comObject == null)
      {
        return;
      }

      try
      {
        System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject);
      }
      catch
      {
      }
    }

    /// <summary>
    /// 进入对象选择模式
    /// </summary>
    public static async Task SelectObjects()
    {
      await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
      {
        Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();
        if (app == null || app.ActiveDocument == null)
        {
          throw new InvalidOperationException("Word 应用程序或文档未初始化");
        }

        try
        {
          // Application.Run takes the macro or command name followed by 30 optional arguments,
          // each passed here as Type.Missing.
          app.Run("SelectDrawingObjects",
              Type.Missing, Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing);

          string resultText =
              "已进入对象选择模式！\r\n" +
              "按住鼠标左键拖动可框选多个对象。\r\n" +
              "ESC 或右键取消选择模式。";

          app.StatusBar = "对象选择模式已启用";
          Miravik.Mix.Controls.InfoBox.ShowInfo(resultText);
        }
        catch (Exception ex)
        {
          string errorText = "启用对象选择模式时出错：" + ex.Message;

          app.StatusBar = errorText;
          Miravik.Mix.Controls.InfoBox.ShowError(errorText + "\r\n\r\n" + ex.Source);
          // Unlike the select commands, only the message is logged here, without the exception
          // object.
          LogHelper.Error(errorText);
        }
      });
    }

    /// <summary>
    /// 转换浮于文字上方
    /// </summary>
    public static async Task ConvertAllInlineShapesToFloatAboveText()
    {
      await ConvertInlineShapes(WdWrapType.wdWrapFront, "浮于文字上方");
    }

    /// <summary>
    /// 转换四周型环绕
    /// </summary>
    public static async Task ConvertAllInlineShapesToSquareWrap()
    {
      await ConvertInlineShapes(WdWrapType.wdWrapSquare, "四周型");
    }

    /// <summary>
    /// 转换上下型环绕
    /// </summary>
    public static async Task ConvertAllInlineShapesToTopBottomWrap()
    {
      await ConvertInlineShapes(WdWrapType.wdWrapTopBottom, "上下型");
    }

    /// <summary>
    /// 将所有嵌入式图形转换为指定的文字环绕方式
    /// </summary>
    /// <param name="wrapType">目标环绕方式</param>
    /// <param name="wrapTypeName">环绕方式名称</param>
    private static async Task ConvertInlineShapes(WdWrapType wrapType, string wrapTypeName)
    {
      // Converts every inline shape in the document to a floating shape with the given wrap type.
      // Each shape succeeds or fails on its own, and the results are counted for the summary.
      await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
      {
        Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();
        if (app == null || app.ActiveDocument == null)
        {
          throw new InvalidOperationException("Word 应用程序或文档未初始化");
        }

        Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;

        // This check runs before the try, so returning here leaves ScreenUpdating and undo state
        // untouched.
        if (doc.ProtectionType != WdProtectionType.wdNoProtection)
        {
          Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法转换图形环绕方式！");
          return;
        }

        int convertedCount = 0;
        int skippedCount = 0;
        bool recordStarted = false;
        bool previousScreenUpdating = true;

        try
        {
          try
          {
            previousScreenUpdating = app.ScreenUpdating;
          }
          catch
          {
          }

          // The undo record opens only after this check, so an empty document leaves no empty
          // record behind.
          if (doc.InlineShapes.Count == 0)
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("文档中没有找到嵌入式图形对象！");
            return;
          }

          recordStarted = TryStartCustomRecord(app, "转换图形为" + wrapTypeName);
          try
          {
            app.ScreenUpdating = false;
          }
          catch
          {
          }

          // Iterates backwards because ConvertToShape removes the item from InlineShapes. Example:
          // with 3 items, converting index 3 leaves indices 1 and 2 valid, whereas going forward
          // would shift items under the index. Count is read once, when the loop starts.
          for (int i = doc.InlineShapes.Count; i >= 1; i--)
          {
            try
            {
              Microsoft.Office.Interop.Word.InlineShape inlineShape = doc.InlineShapes[i];

              try
              {
                // The Shape returned by ConvertToShape is released after its wrap type is set. If
                // setting the wrap throws, the shape stays converted but is counted as skipped.
                Microsoft.Office.Interop.Word.Shape shape = inlineShape.ConvertToShape();
                try
                {
                  shape.WrapFormat.Type = wrapType;
                }
                finally
                {
                  ReleaseOwnedComObject(shape);
                }
              }
              finally
              {
                ReleaseOwnedComObject(inlineShape);
              }

              // Counted only when both the conversion and the wrap change succeed without
              // exception.
              convertedCount++;
            }
            catch (Exception ex)
            {
              skippedCount++;
              LogHelper.Warn("跳过无法转换的嵌入图形: " + ex.Message);
            }
          }

          string resultText = string.Format(
              "已转换 {0} 个图形为{1}！",
              convertedCount,
              wrapTypeName);

          if (skippedCount > 0)
          {
            resultText += string.Format(" 已跳过 {0} 个无法转换的对象。", skippedCount);
          }

          app.StatusBar = resultText;
          Miravik.Mix.Controls.InfoBox.ShowInfo(resultText);
        }
        catch (Exception ex)
        {
          string errorText = "转换图形环绕方式时出错：" + ex.Message;

          app.StatusBar = errorText;
          Miravik.Mix.Controls.InfoBox.ShowError(errorText + "\r\n\r\n" + ex.Source);
          LogHelper.Error(errorText);
        }
        finally
        {
          try
          {
            app.ScreenUpdating = previousScreenUpdating;
          }
          catch
          {
          }

          if (recordStarted)
          {
            EndCustomRecord(app);
          }
        }
      });
    }

    /// <summary>
    /// 将衬于文字下方的图形转换为浮于文字上方
    /// </summary>
    public static async Task BringShapesAboveText()
    {
      // Changes only behind-text floating shapes to in-front-of-text. Shapes with any other wrap
      // type are left alone and not counted.
      await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
      {
        int convertedCount = 0;
        int skippedCount = 0;

        Microsoft.Office.Interop.Word.Application app = WordStaHandler.Instance.GetApplication();
        if (app == null || app.ActiveDocument == null)
        {
          throw new InvalidOperationException("Word 应用程序或文档未初始化");
        }

        Microsoft.Office.Interop.Word.Document doc = app.ActiveDocument;

        if (doc.ProtectionType != WdProtectionType.wdNoProtection)
        {
          Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法转换图形环绕方式！");
          return;
        }

        bool recordStarted = false;
        bool previousScreenUpdating = true;

        try
        {
          try
          {
            previousScreenUpdating = app.ScreenUpdating;
          }
          catch
          {
          }

          if (doc.Shapes.Count == 0)
          {
            Miravik.Mix.Controls.InfoBox.ShowWarning("文档中没有找到浮动图形对象！");
            return;
          }

          recordStarted = TryStartCustomRecord(app, "转换衬于文字下图形");
          try
          {
            app.ScreenUpdating = false;
          }
          catch
          {
          }

          ForEachDocumentShape(doc, shape =>
          {
            try
            {
              // Reading WrapFormat can itself throw for some shape types, and that also counts as
              // skipped.
              if (shape.WrapFormat.Type == WdWrapType.wdWrapBehind)
              {
                shape.WrapFormat.Type = WdWrapType.wdWrapFront;
                convertedCount++;
              }
            }
            catch (Exception ex)
            {
              skippedCount++;
              LogHelper.Warn("跳过无法修改环绕方式的图形: " + ex.Message);
            }
          });

          if (convertedCount > 0)
          {
            string resultText = string.Format(
                "共转换 {0} 个衬于文字下方的图形为浮于文字上方！",
                convertedCount);

            if (skippedCount > 0)
            {
              resultText += string.Format(" 已跳过 {0} 个无法处理的对象。", skippedCount);
            }

            app.StatusBar = resultText;
            Miravik.Mix.Controls.InfoBox.ShowInfo(resultText);
          }
          else
          {
            // Zero conversions give one of two warnings: one when shapes failed, one when none
            // were behind text.
            string resultText = skippedCount > 0
                ? string.Format("未能转换衬于文字下方的图形，已跳过 {0} 个无法处理的对象。", skippedCount)
                : "文档中没有找到衬于文字下方的图形！";

            app.StatusBar = resultText;
            Miravik.Mix.Controls.InfoBox.ShowWarning(resultText);
          }
        }
        catch (Exception ex)
        {
          string errorText = "转换图形环绕方式时出错：" + ex.Message;

          app.StatusBar = errorText;
          Miravik.Mix.Controls.InfoBox.ShowError(errorText + "\r\n\r\n" + ex.Source);
          LogHelper.Error(errorText);
        }
        finally
        {
          try
          {
            app.ScreenUpdating = previousScreenUpdating;
          }
          catch
          {
          }

          // The record is closed after ScreenUpdating is restored, whether the loop ended normally
          // or through the catch.
          if (recordStarted)
          {
            EndCustomRecord(app);
          }
        }
      });
    }
  }
}
