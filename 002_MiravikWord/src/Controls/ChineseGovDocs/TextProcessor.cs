using Miravik.Word.Common;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>
    /// Declares no fields, so the commands share no state; each one re-reads the application,
    /// document and selection when it runs and can be called in any order.
    /// </summary>
    public class TextProcessor
    {

        /// <summary>
        /// Removes the paragraph mark that follows a full-width full stop, exclamation mark,
        /// question mark or colon, joining that paragraph to the next, and reports how many marks
        /// went. A selection made of whole table cells is handled cell by cell, any other real
        /// selection as one range, and the document or caret paragraph paragraph by paragraph with
        /// table paragraphs skipped.
        /// </summary>
        public static async Task ReflowLines(bool onlySelection = false)
        {
            // All Word object-model calls of this command are made inside the delegate handed to
            // InvokeOnSTAAsync.
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                // A missing application or document is thrown out of the delegate instead of being
                // shown in a message box, unlike failures after the undo record starts, which are
                // caught and shown.
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                // Protected documents are turned away before any undo record is opened or screen
                // updating is touched, so nothing needs restoring on this early return.
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var sel = app.Selection;
                Microsoft.Office.Interop.Word.Range range = null;
                // Target choice: a real selection is copied as it stands; with no selection and
                // onlySelection false the whole document content is used; with no selection and
                // onlySelection true only the paragraph holding the caret is used.
                if (Miravik.Word.Common.WordOperators.HasRealSelection(sel))
                {
                    var selectionRange = sel.Range;
                    // Duplicate yields a separate Range with the same start and end, so the
                    // intermediate selection range can be released at once while the copy is kept
                    // for the edit.
                    try { range = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                }
                else if (!onlySelection)
                {
                    var contentRange = app.ActiveDocument.Content;
                    try { range = contentRange.Duplicate; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                }
                else
                {
                    // The caret's range lies within one paragraph, so paragraphs.First is that
                    // paragraph; a count of zero leaves range null and the command ends without
                    // any message.
                    var selectionRange = sel.Range;
                    Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                    Microsoft.Office.Interop.Word.Paragraph firstParagraph = null;
                    try
                    {
                        paragraphs = selectionRange.Paragraphs;
                        if (paragraphs.Count > 0)
                        {
                            firstParagraph = paragraphs.First;
                            var firstParagraphRange = firstParagraph.Range;
                            try { range = firstParagraphRange.Duplicate; }
                            finally { try { if (firstParagraphRange != null) Marshal.ReleaseComObject(firstParagraphRange); } catch { } }
                        }
                    }
                    finally
                    {
                        // Released in reverse order of acquisition, each in its own try block so
                        // one failed release does not skip the others.
                        try { if (firstParagraph != null) Marshal.ReleaseComObject(firstParagraph); } catch { }
                        try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                        try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { }
                    }
                    if (range == null) return;
                }

                // Read before the try block so the finally block can close the custom record
                // through the same object even when the body fails early.
                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                // Defaults to true so that, if the current ScreenUpdating value cannot be read,
                // updating is switched back on at the end.
                bool restoreScreenUpdating = true;
                int mergedParagraphCount = 0;
                // Asked again of the same Selection object; it decides between handling the range
                // as one piece and handling it paragraph by paragraph below, so it has to agree
                // with the branch that built range.
                bool selectionMode = Miravik.Word.Common.WordOperators.HasRealSelection(sel);
                List<Microsoft.Office.Interop.Word.Cell> ownedCells = null;
                Microsoft.Office.Interop.Word.Paragraphs rangeParagraphs = null;
                try
                {
                    // The user's setting is captured before it is changed, so finally restores
                    // that value rather than forcing screen updating on.
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "断行重排");
                    try { app.ScreenUpdating = false; } catch { }

                    // The returned cells are owned by this method and handed back to
                    // ReleaseOwnedTableCells in the finally block, whichever path leaves the try.
                    ownedCells = Miravik.Word.Common.WordHelper.GetCompleteSelectedTableCells(sel);
                    // With whole cells selected, each cell is reflowed on its own and the method
                    // returns; that return still passes through finally, which restores state and
                    // shows the summary.
                    if (selectionMode && ownedCells.Count > 0)
                    {
                        foreach (var cell in ownedCells)
                            mergedParagraphCount += ReflowCellContent(cell);
                        return;
                    }

                    if (selectionMode)
                    {
                        // The whole selection goes to ReflowRange as one range, so a single field
                        // or hyperlink anywhere in it means nothing in the selection is merged.
                        mergedParagraphCount += ReflowRange(range);
                    }
                    else
                    {
                        // Handling each paragraph separately lets table paragraphs, and paragraphs
                        // holding fields or hyperlinks, be skipped one at a time instead of one
                        // such paragraph blocking the whole document.
                        rangeParagraphs = range.Paragraphs;
                        // Runs from the last paragraph to the first: a merge removes paragraph
                        // index's mark and renumbers everything after it, while indices 1 to
                        // index-1 still name the same paragraphs.
                        for (int index = rangeParagraphs.Count; index >= 1; index--)
                        {
                            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                            Microsoft.Office.Interop.Word.Range paragraphRange = null;
                            try
                            {
                                paragraph = rangeParagraphs[index];
                                paragraphRange = paragraph.Range;
                                // Paragraphs inside tables are left alone on this path; cell
                                // content is reflowed only through the whole-cell branch above.
                                if (Miravik.Word.Common.WordHelper.IsRangeInTable(paragraphRange))
                                    continue;
                                // Paragraph ranges include their own mark, so a paragraph ending
                                // in 。 matches 。^p and is joined with the one after it, adding 1.
                                mergedParagraphCount += ReflowRange(paragraphRange);
                            }
                            finally
                            {
                                if (paragraphRange != null) { try { Marshal.ReleaseComObject(paragraphRange); } catch { } }
                                if (paragraph != null) { try { Marshal.ReleaseComObject(paragraph); } catch { } }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is shown; the return still runs finally, so a
                    // summary built from the count reached before the failure follows the error
                    // box.
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message);
                    return;
                }
                finally
                {
                    // Clean-up order is screen updating, then the undo record, then the owned
                    // cells and the paragraphs collection, and only then the summary.
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted) { try { undoRecord.EndCustomRecord(); } catch { } }
                    Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(ownedCells);
                    if (rangeParagraphs != null) { try { Marshal.ReleaseComObject(rangeParagraphs); } catch { } }

                    // Three merges show the info text with 3; zero shows the warning text instead,
                    // which is also what appears after an error that struck before the first
                    // merge.
                    string message = mergedParagraphCount > 0 ? string.Format("断行重排完成，共合并 {0} 处换行。", mergedParagraphCount) : "未找到可重排的正文换行；表格、字段和超链接内容已跳过。";
                    app.StatusBar = message;
                    if (mergedParagraphCount > 0) Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    else Miravik.Mix.Controls.InfoBox.ShowWarning(message);
                }
            });
        }
        /// <summary>
        /// Runs four replacements over the range, each removing the ^p paragraph mark right after
        /// one full-width mark, and returns their summed counts. Example: 好。¶下一段 becomes 好。下一段 and
        /// adds 1. These calls pass false with Word's ^p code, while the regular-expression
        /// patterns elsewhere pass true. A null range, or one containing any field or hyperlink,
        /// returns 0 and is left unchanged.
        /// </summary>
        private static int ReflowRange(Microsoft.Office.Interop.Word.Range range)
        {
            if (range == null || Miravik.Word.Common.WordHelper.RangeContainsFieldsOrHyperlinks(range)) return 0;
            return Miravik.Word.Common.WordOperators.SmartReplace(range, "。^p", "。", false)
                + Miravik.Word.Common.WordOperators.SmartReplace(range, "！^p", "！", false)
                + Miravik.Word.Common.WordOperators.SmartReplace(range, "？^p", "？", false)
                + Miravik.Word.Common.WordOperators.SmartReplace(range, "：^p", "：", false);
        }

        /// <summary>
        /// Reflows a single table cell while keeping its end-of-cell mark out of reach. A null
        /// cell, or a cell range shorter than two characters, returns 0; otherwise the result is
        /// ReflowRange's count for the shortened copy. The intermediate cell range and its copy are
        /// both released whatever happens.
        /// </summary>
        private static int ReflowCellContent(Microsoft.Office.Interop.Word.Cell cell)
        {
            Microsoft.Office.Interop.Word.Range cellRange = null;
            Microsoft.Office.Interop.Word.Range contentRange = null;
            try
            {
                if (cell == null) return 0;
                cellRange = cell.Range;
                contentRange = cellRange.Duplicate;
                // The last two characters of a cell range are the end-of-cell mark, so a range
                // under two characters long has no content to search.
                if (contentRange.End - contentRange.Start < 2) return 0;
                // Example: a cell range from 40 to 52 becomes 40 to 50, and only those ten
                // characters are searched; cellRange itself is not moved because only the
                // duplicate changes.
                contentRange.End -= 2;
                return ReflowRange(contentRange);
            }
            finally
            {
                if (contentRange != null) { try { Marshal.ReleaseComObject(contentRange); } catch { } }
                if (cellRange != null) { try { Marshal.ReleaseComObject(cellRange); } catch { } }
            }
        }

        /// <summary>
        /// Replaces manual line breaks (^l) with paragraph marks (^p), so each broken line becomes
        /// its own paragraph, and reports the count. A selection made of whole table cells is
        /// refused and reported with its own message; other real selections are converted in one
        /// call, and the document or caret paragraph is converted paragraph by paragraph with table
        /// paragraphs skipped.
        /// </summary>
        public static async Task ConvertLineBreaksToParagraphs(bool onlySelection = false)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                int replaceCount = 0;
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var sel = app.Selection;
                Microsoft.Office.Interop.Word.Range range = null;
                if (Miravik.Word.Common.WordOperators.HasRealSelection(sel))
                {
                    var selectionRange = sel.Range;
                    try { range = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                }
                else if (!onlySelection)
                {
                    var contentRange = app.ActiveDocument.Content;
                    try { range = contentRange.Duplicate; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                }
                else
                {
                    // In the caret case the paragraph comes from GetTargetParagraphs, which yields
                    // a Paragraphs collection, so its first item is read by index 1, the first
                    // index of Word collections.
                    var paragraphsRange = Miravik.Word.Common.WordOperators.GetTargetParagraphs(sel);
                    Microsoft.Office.Interop.Word.Paragraph firstParagraph = null;
                    try
                    {
                        if (paragraphsRange != null && paragraphsRange.Count > 0)
                        {
                            firstParagraph = paragraphsRange[1];
                            var firstParagraphRange = firstParagraph.Range;
                            try { range = firstParagraphRange.Duplicate; }
                            finally { try { if (firstParagraphRange != null) Marshal.ReleaseComObject(firstParagraphRange); } catch { } }
                        }
                    }
                    finally
                    {
                        try { if (firstParagraph != null) Marshal.ReleaseComObject(firstParagraph); } catch { }
                        try { if (paragraphsRange != null) Marshal.ReleaseComObject(paragraphsRange); } catch { }
                    }
                    // With no target paragraph the command ends here, before any undo record or
                    // screen-updating change, and shows nothing.
                    if (range == null) return;
                }
                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool restoreScreenUpdating = true;
                // Set only when a whole-cell selection is refused; it selects the table message
                // when no replacement was made.
                bool tableSelectionBlocked = false;
                bool selectionMode = Miravik.Word.Common.WordOperators.HasRealSelection(sel);
                Microsoft.Office.Interop.Word.Paragraphs rangeParagraphs = null;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "换行符转回车");
                    try { app.ScreenUpdating = false; } catch { }

                    // Tested before selectionMode, so a whole-cell selection, which is also a real
                    // selection, is blocked rather than converted.
                    if (Miravik.Word.Common.WordHelper.HasCompleteTableCellSelection(sel))
                    {
                        tableSelectionBlocked = true;
                    }
                    else if (selectionMode)
                    {
                        // The whole selection is converted in a single call, with no per-paragraph
                        // table check on this path.
                        replaceCount += Miravik.Word.Common.WordOperators.SmartReplace(range, "^l", "^p", false);
                    }
                    else
                    {
                        rangeParagraphs = range.Paragraphs;
                        // Backwards again: splitting paragraph N into several only adds paragraphs
                        // after N, so the lower indices still to be visited keep naming the same
                        // paragraphs. A paragraph holding two manual breaks becomes three
                        // paragraphs and adds 2.
                        for (int rangeParagraphIndex = rangeParagraphs.Count; rangeParagraphIndex >= 1; rangeParagraphIndex--)
                        {
                            Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                            Microsoft.Office.Interop.Word.Range paragraphRange = null;
                            try
                            {
                                paragraph = rangeParagraphs[rangeParagraphIndex];
                                paragraphRange = paragraph.Range;
                                if (Miravik.Word.Common.WordHelper.IsRangeInTable(paragraphRange))
                                    continue;
                                replaceCount += Miravik.Word.Common.WordOperators.SmartReplace(paragraphRange, "^l", "^p", false);
                            }
                            finally
                            {
                                if (paragraphRange != null) { try { Marshal.ReleaseComObject(paragraphRange); } catch { } }
                                if (paragraph != null) { try { Marshal.ReleaseComObject(paragraph); } catch { } }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // The error box also shows the exception's Source; the return then passes
                    // through finally, so the summary message follows.
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source);
                    return;
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    if (rangeParagraphs != null) { try { Marshal.ReleaseComObject(rangeParagraphs); } catch { } }
                    // Unlike ReflowLines, this command also releases its working range here.
                    try { if (range != null) Marshal.ReleaseComObject(range); } catch { }

                    // A refused table selection replaces nothing, so the table message can only
                    // appear with a count of 0; a positive count always gives the info message.
                    string message = replaceCount > 0
                        ? string.Format("已将 {0} 个换行符转为回车。", replaceCount)
                        : tableSelectionBlocked
                            ? "表格中的换行符已跳过，避免改变单元格结构。"
                            : "未找到可转换的正文换行符；表格、字段和超链接内容已跳过。";
                    app.StatusBar = message;
                    if (replaceCount > 0)
                        Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    else
                        Miravik.Mix.Controls.InfoBox.ShowWarning(message);
                }
            });
        }
        /// <summary>
        /// Deletes paragraphs whose text is only whitespace and that hold no field, hyperlink,
        /// inline shape or floating shape, then reports how many went. Paragraphs in tables and the
        /// document's last paragraph are kept. With a real selection only paragraphs lying inside
        /// it count; otherwise the whole document, or with onlySelection true the caret's
        /// paragraphs from GetTargetParagraphs, are scanned from the end backwards.
        /// </summary>
        public static async Task RemoveEmptyParas(bool onlySelection = false)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                int num = 0;
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                Microsoft.Office.Interop.Word.Paragraphs paragraphs_1 = null;
                Microsoft.Office.Interop.Word.Range range_1 = null;
                Microsoft.Office.Interop.Word.Range contentRange = null;
                // Starts at int.MaxValue and is replaced by the real document end before the loop
                // reads it.
                int contentEnd = int.MaxValue;
                Microsoft.Office.Interop.Word.Selection sel = app.Selection;
                if (Miravik.Word.Common.WordOperators.HasRealSelection(sel))
                {
                    var selectionRange_3 = sel.Range;
                    try { range_1 = selectionRange_3.Duplicate; }
                    finally { try { if (selectionRange_3 != null) Marshal.ReleaseComObject(selectionRange_3); } catch { } }
                    // The duplicate's Paragraphs collection may include paragraphs only partly
                    // covered by the selection; the containment test in the loop filters those
                    // out.
                    paragraphs_1 = range_1.Paragraphs;
                }
                else if (!onlySelection)
                {
                    var contentRange_4 = app.ActiveDocument.Content;
                    try { range_1 = contentRange_4.Duplicate; }
                    finally { try { if (contentRange_4 != null) Marshal.ReleaseComObject(contentRange_4); } catch { } }
                    paragraphs_1 = range_1.Paragraphs;
                }
                else
                {
                    // In the caret case there is no range: paragraphs_1 comes straight from
                    // GetTargetParagraphs and range_1 stays null, and a null collection ends the
                    // command silently.
                    paragraphs_1 = Miravik.Word.Common.WordOperators.GetTargetParagraphs(app.Selection);
                    if (paragraphs_1 == null)
                        return;
                }
                try
                {
                    // Read once before any deletion. Because the loop runs backwards, each
                    // deletion lies after every paragraph still to be visited, so their End
                    // values, and this comparison, stay valid.
                    contentRange = app.ActiveDocument.Content;
                    contentEnd = contentRange.End;
                }
                finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool completed = false;
                bool restoreScreenUpdating = true;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    // Opened only after the target and document end are known; the early returns
                    // above leave no record open.
                    undoRecordStarted = TryStartCustomRecord(app, "清理空段");
                    try { app.ScreenUpdating = false; } catch { }

                    // Deleting paragraph i shifts only the paragraphs after it, so counting down
                    // from Count keeps every index still to be visited pointing at the same
                    // paragraph.
                    for (int i = paragraphs_1.Count; i >= 1; i--)
                    {
                        Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                        Microsoft.Office.Interop.Word.Range paragraphRange = null;
                        try
                        {
                            paragraph = paragraphs_1[i];
                            // With a real selection, paragraphs only partly inside it are skipped
                            // before their Range is even fetched; without one, every paragraph in
                            // the target is considered.
                            if (Miravik.Word.Common.WordOperators.HasRealSelection(sel) && !IsParagraphFullyContainedInSelection(paragraph, sel))
                                continue;
                            paragraphRange = paragraph.Range;
                            if (Miravik.Word.Common.WordHelper.IsRangeInTable(paragraphRange))
                                continue;
                            // A paragraph whose End reaches the document end is the final
                            // paragraph, and it is never deleted here even when empty.
                            if (paragraphRange.End >= contentEnd)
                                continue;
                            // Trim strips all .NET white space including the paragraph mark, so a
                            // paragraph whose text is "  \r" trims to length 0 and is deleted if
                            // it has no fields, hyperlinks or shapes; one whose text is "a\r" is
                            // kept.
                            if (paragraphRange.Text.Trim().Length == 0 && paragraphRange.Fields.Count == 0
                                && paragraphRange.Hyperlinks.Count == 0 && !HasShapesInRange(paragraphRange))
                            {
                                paragraphRange.Delete();
                                num++;
                            }
                        }
                        finally
                        {
                            if (paragraphRange != null) { try { Marshal.ReleaseComObject(paragraphRange); } catch { } }
                            if (paragraph != null) { try { Marshal.ReleaseComObject(paragraph); } catch { } }
                        }
                    }
                    // Set only when every paragraph was visited; the summary below depends on it.
                    completed = true;
                }
                catch (Exception ex)
                {
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source);
                    // This return still runs finally, but with completed false no summary is
                    // shown, only the error box.
                    return;
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    if (completed)
                    {
                        string message = string.Format("清理空段执行完成，共删除 {0} 个空段。", num);
                        app.StatusBar = message;
                        Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    }
                    // paragraphs_1 is released after the summary; range_1 is null in the caret
                    // case and the null checks cover that.
                    try { if (paragraphs_1 != null) Marshal.ReleaseComObject(paragraphs_1); } catch { }
                    try { if (range_1 != null) Marshal.ReleaseComObject(range_1); } catch { }
                }
            });
        }
        /// <summary>
        /// Reports whether the range holds any inline shape or any shape in its ShapeRange. A null
        /// range is false. A failure while reading inline shapes is swallowed and the ShapeRange
        /// check still runs; a failure there gives false. The inline count is checked first, so a
        /// range with an inline picture returns true without reading ShapeRange at all.
        /// </summary>
        private static bool HasShapesInRange(Microsoft.Office.Interop.Word.Range range)
        {
            if (range == null) return false;

            Microsoft.Office.Interop.Word.InlineShapes inlineShapes = null;
            try
            {
                inlineShapes = range.InlineShapes;
                if (inlineShapes.Count > 0) return true;
            }
            catch
            {
            }
            finally
            {
                // Runs after the early return true as well, so the collection is released on both
                // exits.
                try { if (inlineShapes != null) Marshal.ReleaseComObject(inlineShapes); } catch { }
            }

            Microsoft.Office.Interop.Word.ShapeRange shapeRange = null;
            try
            {
                shapeRange = range.ShapeRange;
                return shapeRange.Count > 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                try { if (shapeRange != null) Marshal.ReleaseComObject(shapeRange); } catch { }
            }
        }

        /// <summary>
        /// Returns true when the selection starts at or before the paragraph's start and ends at or
        /// after its end minus one, so the paragraph mark itself may lie outside the selection.
        /// Example: a paragraph from 100 to 105 counts as inside a selection from 100 to 104, but
        /// not inside one from 101 to 105. Null arguments or any failure reading positions give
        /// false.
        /// </summary>
        private static bool IsParagraphFullyContainedInSelection(Microsoft.Office.Interop.Word.Paragraph paragraph, Microsoft.Office.Interop.Word.Selection selection)
        {
            if (paragraph == null || selection == null) return false;

            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            try
            {
                paragraphRange = paragraph.Range;
                return selection.Start <= paragraphRange.Start && selection.End >= paragraphRange.End - 1;
            }
            catch
            {
                return false;
            }
            finally
            {
                try { if (paragraphRange != null) Marshal.ReleaseComObject(paragraphRange); } catch { }
            }
        }

        /// <summary>
        /// Deletes six kinds of blank characters (the ordinary space, no-break space, en space, em
        /// space, ideographic space and tab) from the target, then puts the selection back where it
        /// was. Every match is a single character, so the reported count is the number of
        /// characters removed. The summary appears only when all six passes finished; an error
        /// shows its own box and skips it.
        /// </summary>
        public static async Task RemoveWhitespace(bool onlySelection = false)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                int num = 0;
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var selection = app.Selection;
                // Recorded before any edit so finally can restore the selection by position after
                // the deletions.
                int originalStart = selection.Start;
                int originalEnd = selection.End;

                Microsoft.Office.Interop.Word.Range range = null;
                Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                Microsoft.Office.Interop.Word.Paragraph paragraph = null;

                if (Miravik.Word.Common.WordOperators.HasRealSelection(selection))
                {
                    var selectionRange = selection.Range;
                    try { range = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                }
                else if (!onlySelection)
                {
                    var contentRange = app.ActiveDocument.Content;
                    try { range = contentRange.Duplicate; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                }
                else
                {
                    // In the caret case paragraphs and paragraph are kept in variables because
                    // finally releases them after the edit.
                    paragraphs = Miravik.Word.Common.WordOperators.GetTargetParagraphs(selection);
                    if (paragraphs != null && paragraphs.Count > 0)
                    {
                        paragraph = paragraphs[1];
                        var paragraphRange = paragraph.Range;
                        try { range = paragraphRange.Duplicate; }
                        finally { try { if (paragraphRange != null) Marshal.ReleaseComObject(paragraphRange); } catch { } }
                    }
                    // No target paragraph: the two wrappers are released here, because this return
                    // happens before the try block whose finally would release them.
                    if (range == null)
                    {
                        try { if (paragraph != null) Marshal.ReleaseComObject(paragraph); } catch { }
                        try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                        return;
                    }
                }

                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool completed = false;
                bool restoreScreenUpdating = true;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "删除空白");
                    try { app.ScreenUpdating = false; } catch { }

                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, Regex.Escape(" "), String.Empty, true);
                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, Regex.Escape("\u00A0"), String.Empty, true);
                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, Regex.Escape("\u2002"), String.Empty, true);
                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, Regex.Escape("\u2003"), String.Empty, true);
                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, Regex.Escape("\u3000"), String.Empty, true);
                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, Regex.Escape("\t"), String.Empty, true);
                    completed = true;
                }
                catch (Exception ex)
                {
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source);
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    // Restores the start and end positions recorded before the edit, inside its
                    // own try so a failure cannot stop the clean-up that follows.
                    try { selection.SetRange(originalStart, originalEnd); } catch { }
                    try { if (paragraph != null) Marshal.ReleaseComObject(paragraph); } catch { }
                    try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                    try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
                    // Only a finished run reports the character count; after an error only the
                    // error box appears.
                    if (completed)
                    {
                        string message = string.Format("删除空白执行完成，共删除 {0} 个字符。", num);
                        app.StatusBar = message;
                        Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    }
                }
            });
        }
        /// <summary>
        /// Deletes ordinary ASCII spaces from the target in a single SmartReplace pass and reports
        /// how many went. Target choice matches RemoveWhitespace, but the selection is not restored
        /// afterwards.
        /// </summary>
        public static async Task RemoveHalfWidthSpaces(bool onlySelection = false)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var selection = app.Selection;
                Microsoft.Office.Interop.Word.Range targetRange = null;
                Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                Microsoft.Office.Interop.Word.Paragraph paragraph = null;

                if (Miravik.Word.Common.WordOperators.HasRealSelection(selection))
                {
                    var selectionRange = selection.Range;
                    try { targetRange = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                }
                else if (!onlySelection)
                {
                    var contentRange = app.ActiveDocument.Content;
                    try { targetRange = contentRange.Duplicate; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                }
                else
                {
                    paragraphs = Miravik.Word.Common.WordOperators.GetTargetParagraphs(selection);
                    if (paragraphs != null && paragraphs.Count > 0)
                    {
                        paragraph = paragraphs[1];
                        var paragraphRange = paragraph.Range;
                        try { targetRange = paragraphRange.Duplicate; }
                        finally { try { if (paragraphRange != null) Marshal.ReleaseComObject(paragraphRange); } catch { } }
                    }

                    if (targetRange == null)
                    {
                        try { if (paragraph != null) Marshal.ReleaseComObject(paragraph); } catch { }
                        try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                        return;
                    }
                }

                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool restoreScreenUpdating = true;
                int removedSpaceCount = 0;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "删除半角空格");
                    try { app.ScreenUpdating = false; } catch { }
                    // The pattern is a single space passed with true; the count equals the number
                    // of spaces removed, because each match is one character.
                    removedSpaceCount = Miravik.Word.Common.WordOperators.SmartReplace(targetRange, " ", "", true);
                }
                catch (Exception ex)
                {
                    // The return still runs finally, so the summary (the warning text when the
                    // count is 0) follows this error box.
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source);
                    return;
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    try { if (paragraph != null) Marshal.ReleaseComObject(paragraph); } catch { }
                    try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                    try { if (targetRange != null) Marshal.ReleaseComObject(targetRange); } catch { }

                    // Example: five spaces removed gives the info text with 5; none gives the
                    // warning text.
                    string message = removedSpaceCount > 0
                        ? string.Format("删除半角空格执行完成，共删除 {0} 个字符。", removedSpaceCount)
                        : "未找到可删除的半角空格；表格、字段和超链接内容已跳过。";
                    app.StatusBar = message;
                    if (removedSpaceCount > 0) Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    else Miravik.Mix.Controls.InfoBox.ShowWarning(message);
                }
            });
        }
        /// <summary>
        /// Removes hyperlinks outside tables. onlySelection defaults to true, but without a real
        /// selection the whole document's hyperlinks are used. With a selection only hyperlinks
        /// lying wholly inside it are removed. The count and message are built after the undo
        /// record is closed and screen updating restored.
        /// </summary>
        public static async Task RemoveHyperlinks(bool onlySelection = true)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var sel = app.Selection;
                Microsoft.Office.Interop.Word.Hyperlinks hyperlinks = null;
                Microsoft.Office.Interop.Word.Range selectionRange = null;
                try
                {
                    // The copy is taken before the selection test so its Hyperlinks collection is
                    // ready if the selection branch is used.
                    selectionRange = sel.Range.Duplicate;
                    // The parameter is overwritten, so from here on it means "work on the
                    // selection" and the later containment test uses the same meaning.
                    if (!Miravik.Word.Common.WordOperators.HasRealSelection(sel)) onlySelection = false;
                    var contentRange = app.ActiveDocument.Content;
                    // Whichever collection is chosen, the content range is released right away;
                    // the hyperlinks collection lives until the outer finally.
                    try { hyperlinks = onlySelection ? selectionRange.Hyperlinks : contentRange.Hyperlinks; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                    int removedCount = 0;
                    var undoRecord = app.UndoRecord;
                    bool undoRecordStarted = false;
                    bool restoreScreenUpdating = true;
                    try
                    {
                        try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                        undoRecordStarted = TryStartCustomRecord(app, "取消超链接");
                        try { app.ScreenUpdating = false; } catch { }
                        // Deleting hyperlink i removes it from the collection and renumbers those
                        // after it, so counting down from Count keeps the remaining indices valid.
                        for (int i = hyperlinks.Count; i >= 1; i--)
                        {
                            Microsoft.Office.Interop.Word.Hyperlink hyperlink = null;
                            bool deleted = false;
                            try
                            {
                                hyperlink = hyperlinks[i];
                                // On the whole-document path every hyperlink passes this test; on
                                // the selection path only links wholly inside the selection do.
                                if (!onlySelection || IsHyperlinkFullyContainedInSelection(hyperlink, sel))
                                {
                                    var linkRange = hyperlink.Range;
                                    try
                                    {
                                        // Links whose range is inside a table are kept and not
                                        // counted.
                                        if (linkRange != null && !Miravik.Word.Common.WordHelper.IsRangeInTable(linkRange))
                                        {
                                            // deleted is set so the wrapper of a deleted hyperlink
                                            // is not passed to ReleaseComObject in the finally
                                            // below.
                                            hyperlink.Delete();
                                            deleted = true;
                                            removedCount++;
                                        }
                                    }
                                    finally { try { if (linkRange != null) Marshal.ReleaseComObject(linkRange); } catch { } }
                                }
                            }
                            finally { try { if (hyperlink != null && !deleted) Marshal.ReleaseComObject(hyperlink); } catch { } }
                        }
                    }
                    finally
                    {
                        try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                        if (undoRecordStarted) { try { undoRecord.EndCustomRecord(); } catch { } }
                    }
                    // Built after the inner finally, so screen updating and the undo record are
                    // already restored when the message appears.
                    string message = removedCount > 0
                        ? string.Format("已取消 {0} 个超链接（表格内链接已跳过）。", removedCount)
                        : "未找到可取消的超链接；表格内链接已跳过。";
                    app.StatusBar = message;
                    if (removedCount > 0) Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    else Miravik.Mix.Controls.InfoBox.ShowWarning(message);
                }
                catch (Exception ex) { Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source); }
                finally
                {
                    try { if (hyperlinks != null) Marshal.ReleaseComObject(hyperlinks); } catch { }
                    try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { }
                }
            });
        }
        /// <summary>
        /// Returns true when the hyperlink's range lies wholly within the selection, with no slack
        /// at either end, unlike the paragraph test which lets the paragraph mark fall outside.
        /// Example: a link from 20 to 30 is inside a selection from 18 to 30 but not inside one
        /// from 21 to 40. Null arguments or any failure give false.
        /// </summary>
        private static bool IsHyperlinkFullyContainedInSelection(Microsoft.Office.Interop.Word.Hyperlink hyperlink, Microsoft.Office.Interop.Word.Selection selection)
        {
            if (hyperlink == null || selection == null) return false;
            try
            {
                var hyperlinkRange = hyperlink.Range;
                try
                {
                    return hyperlinkRange != null
                        && selection.Start <= hyperlinkRange.Start
                        && selection.End >= hyperlinkRange.End;
                }
                finally { try { if (hyperlinkRange != null) Marshal.ReleaseComObject(hyperlinkRange); } catch { } }
            }
            catch { return false; }
        }
        /// <summary>
        /// Inserts a space wherever a Latin letter and a character of the class 一-龥 touch, in
        /// either order, and reports the number of insertions. onlySelection defaults to true, so
        /// with no selection only the caret's paragraph is processed. The summary is shown in
        /// finally: an info box when the passes finished, a warning when they did not.
        /// </summary>
        public static async Task AddSpaceCnEn(bool onlySelection = true)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                int num = 0;
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var sel = app.Selection;
                Microsoft.Office.Interop.Word.Range range = null;
                if (Miravik.Word.Common.WordOperators.HasRealSelection(sel))
                {
                    var selectionRange = sel.Range;
                    try { range = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                }
                else if (!onlySelection)
                {
                    var contentRange = app.ActiveDocument.Content;
                    try { range = contentRange.Duplicate; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                }
                else
                {
                    var selectionRange = sel.Range;
                    Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                    Microsoft.Office.Interop.Word.Paragraph firstParagraph = null;
                    try
                    {
                        paragraphs = selectionRange.Paragraphs;
                        if (paragraphs.Count > 0)
                        {
                            firstParagraph = paragraphs.First;
                            var firstParagraphRange = firstParagraph.Range;
                            try { range = firstParagraphRange.Duplicate; }
                            finally { try { if (firstParagraphRange != null) Marshal.ReleaseComObject(firstParagraphRange); } catch { } }
                        }
                    }
                    finally
                    {
                        try { if (firstParagraph != null) Marshal.ReleaseComObject(firstParagraph); } catch { }
                        try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                        try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { }
                    }
                    if (range == null) return;
                }

                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool completed = false;
                bool restoreScreenUpdating = true;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "中英文之间加空格");
                    try { app.ScreenUpdating = false; } catch { }
                    // First pass: letter then Han character. Example: Word文档 becomes Word 文档 and
                    // adds 1.
                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, "([A-Za-z])([一-龥])", "$1 $2", true);
                    // Second pass runs on the result of the first. Example: A中B becomes A 中B after
                    // the first pass and A 中 B after this one, 2 in all.
                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, "([一-龥])([A-Za-z])", "$1 $2", true);
                    completed = true;
                }
                catch (Exception ex)
                {
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source);
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted) { try { undoRecord.EndCustomRecord(); } catch { } }
                    // Finished runs use the info box even when the count is 0; only a failed run
                    // uses the warning text, shown after the error box.
                    string message = !completed
                        ? "中英文之间加空格未完成，文档已停止处理。"
                        : num == 0
                            ? "未找到需要添加空格的中英文相邻文字；字段和超链接内容已跳过。"
                            : string.Format("中英文之间已插入空格，共替换 {0} 处。", num);
                    app.StatusBar = message;
                    if (completed) Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    else Miravik.Mix.Controls.InfoBox.ShowWarning(message);
                    // Released last, after the message, since the range is not needed for it.
                    try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
                }
            });
        }
        /// <summary>
        /// Replaces ASCII punctuation with full-width forms: a full stop not beside a digit, eleven
        /// single marks from a table, and on Word, not WPS, pairs of straight double quotes. With a
        /// real selection its start and end are restored afterwards. The summary appears only if
        /// every pass finished.
        /// </summary>
        public static async Task ConvertPunctuationEnToCn(bool onlySelection = true)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                int num = 0;
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var sel = app.Selection;
                Microsoft.Office.Interop.Word.Range range = null;
                // Both stay 0 unless a real selection was used, so the restore in finally only
                // happens for that case.
                int start = 0;
                int end = 0;
                if (Miravik.Word.Common.WordOperators.HasRealSelection(sel))
                {
                    start = sel.Start;
                    end = sel.End;
                    var selectionRange = sel.Range;
                    try { range = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                }
                else if (!onlySelection)
                {
                    var contentRange = app.ActiveDocument.Content;
                    try { range = contentRange.Duplicate; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                }
                else
                {
                    var selectionRange = sel.Range;
                    Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                    Microsoft.Office.Interop.Word.Paragraph firstParagraph = null;
                    try
                    {
                        paragraphs = selectionRange.Paragraphs;
                        if (paragraphs.Count > 0)
                        {
                            firstParagraph = paragraphs.First;
                            var firstParagraphRange = firstParagraph.Range;
                            try { range = firstParagraphRange.Duplicate; }
                            finally { try { if (firstParagraphRange != null) Marshal.ReleaseComObject(firstParagraphRange); } catch { } }
                        }
                    }
                    finally
                    {
                        try { if (firstParagraph != null) Marshal.ReleaseComObject(firstParagraph); } catch { }
                        try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                        try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { }
                    }
                    if (range == null) return;
                }

                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool completed = false;
                bool restoreScreenUpdating = true;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "英文标点转中文");
                    try { app.ScreenUpdating = false; } catch { }
                    // The lookarounds keep decimal points: 3.14 and v1.2 are unchanged, while end.
                    // becomes end。 and a.b becomes a。b.
                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, @"(?<![0-9])\.(?![0-9])", "。", true);
                    // No replacement value is also a key, so the passes cannot feed each other and
                    // the dictionary's enumeration order does not affect the result. Example: f(x)
                    // becomes f（x）, adding 2.
                    Dictionary<string, string> dictionary = new Dictionary<string, string>
                    {
                        { ",", "，" }, { ";", "；" }, { ":", "：" }, { "?", "？" },
                        { "!", "！" }, { "-", "—" }, { "~", "～" }, { "(", "（" },
                        { ")", "）" }, { "[", "【" }, { "]", "】" }
                    };
                    foreach (KeyValuePair<string, string> item in dictionary)
                        num += Miravik.Word.Common.WordOperators.SmartReplace(range, Regex.Escape(item.Key), item.Value, true);
                    // Quote pairing (a regex over each pair) is skipped under WPS. Only Word applies it.
                    if (!Miravik.Common.MiravikInfo.IsWps())
                        num += Miravik.Word.Common.WordOperators.SmartReplace(range, "\"([^\"]*)\"", "“$1”", true);
                    completed = true;
                }
                catch (Exception ex)
                {
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source);
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted) { try { undoRecord.EndCustomRecord(); } catch { } }
                    // Puts the selection back on the recorded positions; this call is outside a
                    // try, so a failure here would leave the lines after it unrun.
                    if (start != end) sel.SetRange(start, end);
                    if (completed)
                    {
                        string message = string.Format("标点符号已转换，共替换 {0} 处。", num);
                        app.StatusBar = message;
                        Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    }
                    try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
                }
            });
        }

        /// <summary>
        /// Mirror of ConvertPunctuationEnToCn: a full-width full stop not beside a digit becomes
        /// ".", twelve full-width marks map to ASCII, and on Word, not WPS, curly double quotes
        /// become straight quotes. Selection restore and summary work the same way.
        /// </summary>
        public static async Task ConvertPunctuationCnToEn(bool onlySelection = true)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                int num = 0;
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var sel = app.Selection;
                Microsoft.Office.Interop.Word.Range range = null;
                int start = 0;
                int end = 0;
                if (Miravik.Word.Common.WordOperators.HasRealSelection(sel))
                {
                    start = sel.Start;
                    end = sel.End;
                    var selectionRange = sel.Range;
                    try { range = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                }
                else if (!onlySelection)
                {
                    var contentRange = app.ActiveDocument.Content;
                    try { range = contentRange.Duplicate; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                }
                else
                {
                    var selectionRange = sel.Range;
                    Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                    Microsoft.Office.Interop.Word.Paragraph firstParagraph = null;
                    try
                    {
                        paragraphs = selectionRange.Paragraphs;
                        if (paragraphs.Count > 0)
                        {
                            firstParagraph = paragraphs.First;
                            var firstParagraphRange = firstParagraph.Range;
                            try { range = firstParagraphRange.Duplicate; }
                            finally { try { if (firstParagraphRange != null) Marshal.ReleaseComObject(firstParagraphRange); } catch { } }
                        }
                    }
                    finally
                    {
                        try { if (firstParagraph != null) Marshal.ReleaseComObject(firstParagraph); } catch { }
                        try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                        try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { }
                    }
                    if (range == null) return;
                }

                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool completed = false;
                bool restoreScreenUpdating = true;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "中文标点转英文");
                    try { app.ScreenUpdating = false; } catch { }
                    // Example: 好。 becomes 好. while 3。5 is left as it is because a digit sits on
                    // both sides.
                    num += Miravik.Word.Common.WordOperators.SmartReplace(range, @"(?<![0-9])。(?![0-9])", ".", true);
                    // The six-dot ellipsis becomes three dots, while each dash is replaced on its
                    // own, so a doubled dash becomes two hyphens. As in the other direction, no
                    // value is a key, so order does not matter.
                    Dictionary<string, string> dictionary = new Dictionary<string, string>
                    {
                        { "……", "..." }, { "，", "," }, { "；", ";" }, { "：", ":" }, { "？", "?" },
                        { "！", "!" }, { "—", "-" }, { "～", "~" }, { "（", "(" },
                        { "）", ")" }, { "【", "[" }, { "】", "]" }
                    };
                    foreach (KeyValuePair<string, string> item in dictionary)
                        num += Miravik.Word.Common.WordOperators.SmartReplace(range, item.Key, item.Value, true);
                    if (!Miravik.Common.MiravikInfo.IsWps())
                        num += Miravik.Word.Common.WordOperators.SmartReplace(range, "“([^”]*)”", "\"$1\"", true);
                    completed = true;
                }
                catch (Exception ex)
                {
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source);
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted) { try { undoRecord.EndCustomRecord(); } catch { } }
                    if (start != end) sel.SetRange(start, end);
                    if (completed)
                    {
                        string message = string.Format("标点符号已转换，共替换 {0} 处。", num);
                        app.StatusBar = message;
                        Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    }
                    try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
                }
            });
        }


        /// <summary>
        /// Turns automatic list numbers outside tables into literal text, then deletes a space or
        /// tab directly following the new text. The work runs in three passes: record which
        /// paragraphs are numbered and how long their number text is, convert them, then remove the
        /// separators. The selection is restored by position afterwards, and the message says
        /// whether the whole document or a selection was processed.
        /// </summary>
        public static async Task ConvertNumberingToText(bool onlySelection = false)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var selection = app.Selection;
                var undoRecord = app.UndoRecord;
                bool isCompleteDoc = false;
                bool undoRecordStarted = false;
                bool completed = false;
                bool restoreScreenUpdating = true;
                // Unlike the other commands, the undo record and screen updating are set up before
                // the target is chosen, so the return in the caret branch below is covered by the
                // finally block.
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "编号转文字");
                    try { app.ScreenUpdating = false; } catch { }
                    Microsoft.Office.Interop.Word.Paragraphs paras = null;
                    // Positions are taken before any conversion and restored after the last pass.
                    int originalStart = selection.Range.Start;
                    int originalEnd = selection.Range.End;

                    // Whole document only when there is no selection and onlySelection is false; a
                    // real selection always wins, and otherwise the caret's paragraphs from
                    // GetTargetParagraphs are used.
                    if (!onlySelection && !WordOperators.HasRealSelection(selection))
                    {
                        isCompleteDoc = true;
                        paras = app.ActiveDocument.Paragraphs;
                    }
                    else if (WordOperators.HasRealSelection(selection))
                    {
                        isCompleteDoc = false;
                        paras = selection.Paragraphs;
                    }
                    else
                    {
                        paras = WordOperators.GetTargetParagraphs(selection);
                        // This return is inside the try, so finally restores screen updating and
                        // closes the undo record; with completed false no message is shown.
                        if (paras == null) return;
                    }
                    // Each numbered paragraph is stored with its number length so the later passes
                    // need not read list formatting again once the conversion has changed it.
                    var numberingParagraphs = new List<(Microsoft.Office.Interop.Word.Paragraph para, int offset)>();
                    foreach (Microsoft.Office.Interop.Word.Paragraph p in paras)
                    {
                        if (!WordHelper.IsRangeInTable(p.Range))
                        {
                            var listFormat = p.Range.ListFormat as Microsoft.Office.Interop.Word.ListFormat;
                            if (listFormat != null && listFormat.ListType != Microsoft.Office.Interop.Word.WdListType.wdListNoNumbering)
                            {
                                // offset is the length of the number text: ListString 1. gives 2,
                                // （一） gives 3, and an empty ListString gives 0, which later skips
                                // separator removal.
                                int offset = string.IsNullOrEmpty(listFormat.ListString) ? 0 : listFormat.ListString.Length;
                                numberingParagraphs.Add((p, offset));
                            }
                        }
                    }
                    // Conversion runs only after the scan so no paragraph is converted while the
                    // scan is still reading list formats; a failure on one paragraph is ignored so
                    // the rest still convert.
                    foreach (var item in numberingParagraphs)
                    {
                        try
                        {
                            object missing = Type.Missing;
                            // Type.Missing fills the optional number-type argument.
                            item.para.Range.ListFormat.ConvertNumbersToText(ref missing);
                        }
                        catch { }
                    }
                    // Third pass: after conversion the number and its separator are plain text at
                    // the paragraph start.
                    foreach (var item in numberingParagraphs)
                    {
                        try
                        {
                            var r = item.para.Range;
                            // Example: ListString 1. gives offset 2; after conversion the
                            // paragraph reads 1.\tTitle, the character from Start+2 to Start+3 is
                            // the tab, and it is deleted, leaving 1.Title. The bound check keeps
                            // the probe inside the paragraph.
                            if (item.offset > 0 && r.Start + item.offset < r.End)
                            {
                                var spaceRange = app.ActiveDocument.Range(
                                    r.Start + item.offset,
                                    r.Start + item.offset + 1);
                                if (spaceRange.Text == " " || spaceRange.Text == "\t")
                                {
                                    spaceRange.Delete();
                                }
                            }
                        }
                        catch { }
                    }
                    try { selection.SetRange(originalStart, originalEnd); } catch { }
                    completed = true;
                }
                catch (Exception ex)
                {
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message + "\r\n\r\n" + ex.Source);
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    if (completed)
                    {
                        // isCompleteDoc is true only on the whole-document path; the caret path
                        // reports as a selection.
                        string message = isCompleteDoc ? "已将全文编号转换为文字。" : "已将选区编号转换为文字。";
                        app.StatusBar = message;
                        Miravik.Mix.Controls.InfoBox.ShowInfo(message);
                    }
                }
            });
        }

        public void InsertCommonSymbols()
        {
        }



        /// <summary>
        /// Rewrites a number of one to four digits in ASCII or full-width square brackets as the
        /// same number in 〔〕 brackets, and reports the count. A real selection is processed as one
        /// range; otherwise each paragraph of the document, or of the caret's paragraph when
        /// onlySelection is true, is processed with table paragraphs skipped. The result is shown
        /// in a message box only, not on the status bar.
        /// </summary>
        public static async Task ReplaceBracketsSquareToRound(bool onlySelection = false)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                int replaceCount = 0;
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                Microsoft.Office.Interop.Word.Range currentParagraphRange = null;
                var currentSelection = app.Selection;
                // Only checked when onlySelection is true; this is the only guard on a missing
                // selection before it is used.
                if (onlySelection && currentSelection == null)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("无法取得当前选区，无法仅处理当前段落。");
                    return;
                }
                if (Miravik.Word.Common.WordOperators.HasRealSelection(currentSelection))
                {
                    var selectionRange = currentSelection.Range;
                    try { currentParagraphRange = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                }
                else if (!onlySelection)
                {
                    var contentRange = app.ActiveDocument.Content;
                    try { currentParagraphRange = contentRange.Duplicate; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                }
                else
                {
                    var selectionRange = currentSelection.Range;
                    Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                    Microsoft.Office.Interop.Word.Paragraph firstParagraph = null;
                    try
                    {
                        paragraphs = selectionRange.Paragraphs;
                        if (paragraphs.Count > 0)
                        {
                            firstParagraph = paragraphs.First;
                            var firstParagraphRange = firstParagraph.Range;
                            try { currentParagraphRange = firstParagraphRange.Duplicate; }
                            finally { try { if (firstParagraphRange != null) Marshal.ReleaseComObject(firstParagraphRange); } catch { } }
                        }
                    }
                    finally
                    {
                        try { if (firstParagraph != null) Marshal.ReleaseComObject(firstParagraph); } catch { }
                        try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                        try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { }
                    }
                    if (currentParagraphRange == null) return;
                }
                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool restoreScreenUpdating = true;
                bool replaceFailed = false;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "将 [] / ［］ 替换为〔〕");
                    try { app.ScreenUpdating = false; } catch { }

                    // The same selection test as above, so the range built from the selection is
                    // processed whole, with no table check on this path.
                    if (Miravik.Word.Common.WordOperators.HasRealSelection(currentSelection))
                    {
                        // Example: [12] becomes 〔12〕 and adds 1, while [12345] and [a1] are left
                        // as they are because the digits must fill the brackets and number one to
                        // four.
                        replaceCount += Miravik.Word.Common.WordOperators.SmartReplace(currentParagraphRange, @"\[([0-9]{1,4})\]", "〔$1〕", true);
                        replaceCount += Miravik.Word.Common.WordOperators.SmartReplace(currentParagraphRange, @"［([0-9]{1,4})］", "〔$1〕", true);
                    }
                    else
                    {
                        Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                        try
                        {
                            paragraphs = currentParagraphRange.Paragraphs;
                            // Backwards, matching the other paragraph loops; a replacement here
                            // does not add or remove paragraphs.
                            for (int idx = paragraphs.Count; idx >= 1; idx--)
                            {
                                Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                                Microsoft.Office.Interop.Word.Range paragraphRange = null;
                                try
                                {
                                    paragraph = paragraphs[idx];
                                    paragraphRange = paragraph.Range;
                                    if (Miravik.Word.Common.WordHelper.IsRangeInTable(paragraphRange))
                                        continue;
                                    replaceCount += Miravik.Word.Common.WordOperators.SmartReplace(paragraphRange, @"\[([0-9]{1,4})\]", "〔$1〕", true);
                                    replaceCount += Miravik.Word.Common.WordOperators.SmartReplace(paragraphRange, @"［([0-9]{1,4})］", "〔$1〕", true);
                                }
                                finally
                                {
                                    if (paragraphRange != null) { try { Marshal.ReleaseComObject(paragraphRange); } catch { } }
                                    if (paragraph != null) { try { Marshal.ReleaseComObject(paragraph); } catch { } }
                                }
                            }
                        }
                        finally { try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { } }
                    }
                }
                catch (Exception ex)
                {
                    replaceFailed = true;
                    Miravik.Mix.Controls.InfoBox.ShowError("替换过程中出错：" + ex.Message);
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    // The count is reported only if no exception occurred; after an error only the
                    // error box is shown.
                    if (!replaceFailed)
                    {
                        Miravik.Mix.Controls.InfoBox.ShowInfo(string.Format("括号替换已完成，共替换 {0} 处。", replaceCount));
                    }
                    try { if (currentParagraphRange != null) Marshal.ReleaseComObject(currentParagraphRange); } catch { }
                }
            });
        }
        /// <summary>
        /// Same structure as ReplaceBracketsSquareToRound, but only rewrites a number of one to
        /// four digits inside 【】 as 〔〕; the error box shows the bare exception message.
        /// </summary>
        public static async Task ReplaceBracketsDoubleSquareToRound(bool onlySelection = false)
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                int replaceCount = 0;
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                Microsoft.Office.Interop.Word.Range currentParagraphRange = null;
                var currentSelection = app.Selection;
                if (onlySelection && currentSelection == null)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("无法取得当前选区，无法仅处理当前段落。");
                    return;
                }
                if (Miravik.Word.Common.WordOperators.HasRealSelection(currentSelection))
                {
                    var selectionRange = currentSelection.Range;
                    try { currentParagraphRange = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                }
                else if (!onlySelection)
                {
                    var contentRange = app.ActiveDocument.Content;
                    try { currentParagraphRange = contentRange.Duplicate; }
                    finally { try { if (contentRange != null) Marshal.ReleaseComObject(contentRange); } catch { } }
                }
                else
                {
                    var selectionRange = currentSelection.Range;
                    Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                    Microsoft.Office.Interop.Word.Paragraph firstParagraph = null;
                    try
                    {
                        paragraphs = selectionRange.Paragraphs;
                        if (paragraphs.Count > 0)
                        {
                            firstParagraph = paragraphs.First;
                            var firstParagraphRange = firstParagraph.Range;
                            try { currentParagraphRange = firstParagraphRange.Duplicate; }
                            finally { try { if (firstParagraphRange != null) Marshal.ReleaseComObject(firstParagraphRange); } catch { } }
                        }
                    }
                    finally
                    {
                        try { if (firstParagraph != null) Marshal.ReleaseComObject(firstParagraph); } catch { }
                        try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { }
                        try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { }
                    }
                    if (currentParagraphRange == null) return;
                }
                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool restoreScreenUpdating = true;
                bool replaceFailed = false;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "将【】替换为〔〕");
                    try { app.ScreenUpdating = false; } catch { }

                    if (Miravik.Word.Common.WordOperators.HasRealSelection(currentSelection))
                    {
                        // Example: 【3】 becomes 〔3〕; 【第3】 is left as it is because only digits may
                        // sit between the brackets.
                        replaceCount += Miravik.Word.Common.WordOperators.SmartReplace(currentParagraphRange, @"【([0-9]{1,4})】", "〔$1〕", true);
                    }
                    else
                    {
                        Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                        try
                        {
                            paragraphs = currentParagraphRange.Paragraphs;
                            for (int idx = paragraphs.Count; idx >= 1; idx--)
                            {
                                Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                                Microsoft.Office.Interop.Word.Range paragraphRange = null;
                                try
                                {
                                    paragraph = paragraphs[idx];
                                    paragraphRange = paragraph.Range;
                                    if (Miravik.Word.Common.WordHelper.IsRangeInTable(paragraphRange))
                                        continue;
                                    replaceCount += Miravik.Word.Common.WordOperators.SmartReplace(paragraphRange, @"【([0-9]{1,4})】", "〔$1〕", true);
                                }
                                finally
                                {
                                    if (paragraphRange != null) { try { Marshal.ReleaseComObject(paragraphRange); } catch { } }
                                    if (paragraph != null) { try { Marshal.ReleaseComObject(paragraph); } catch { } }
                                }
                            }
                        }
                        finally { try { if (paragraphs != null) Marshal.ReleaseComObject(paragraphs); } catch { } }
                    }

                }
                catch (Exception ex)
                {
                    replaceFailed = true;
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message);
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    if (!replaceFailed)
                    {
                        Miravik.Mix.Controls.InfoBox.ShowInfo(string.Format("括号替换已完成，共替换 {0} 处。", replaceCount));
                    }
                    try { if (currentParagraphRange != null) Marshal.ReleaseComObject(currentParagraphRange); } catch { }
                }
            });
        }
        /// <summary>
        /// Replaces a selected number from 1 to 20 with the single character GetCircledNumber
        /// returns for it. It needs a real selection that is not made of whole table cells. The
        /// text is read and parsed before the undo record opens, so invalid input ends with a
        /// warning and no record. The replacement goes through WordHelper.TryReplaceRangeText, and
        /// a refusal there is reported as a warning rather than an error.
        /// </summary>
        public static async Task ConvertNumberToCircledNumber()
        {
            await Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = Miravik.Common.WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("文档受保护，无法执行文字处理。");
                    return;
                }

                var selection = app.Selection;
                // Both a missing selection and a whole-cell selection end with the same prompt and
                // no edit.
                if (!Miravik.Word.Common.WordOperators.HasRealSelection(selection) || Miravik.Word.Common.WordHelper.HasCompleteTableCellSelection(selection))
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("请在正文中选中一个数字");
                    return;
                }

                Microsoft.Office.Interop.Word.Range selectedRange = null;
                string selectedText;
                int number = 1;
                try
                {
                    var selectionRange = selection.Range;
                    try { selectedRange = selectionRange.Duplicate; }
                    finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                    // The copy is released right after its text is read; a fresh copy is made
                    // later for the replacement.
                    selectedText = selectedRange.Text;
                }
                finally { try { if (selectedRange != null) Marshal.ReleaseComObject(selectedRange); } catch { } }
                // int.TryParse with default settings accepts surrounding white space and a sign,
                // so 12 followed by a paragraph mark parses as 12, and -3 parses and is then
                // refused by the range check; 1a fails here.
                if (!int.TryParse(selectedText, out number))
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("请先选中一个数字");
                    return;
                }
                // Example: 20 passes and 21 is refused, matching the range GetCircledNumber
                // accepts.
                if (number < 1 || number > 20)
                {
                    Miravik.Mix.Controls.InfoBox.ShowWarning("带圈序号仅支持 1 到 20");
                    return;
                }

                var undoRecord = app.UndoRecord;
                bool undoRecordStarted = false;
                bool restoreScreenUpdating = true;
                bool completed = false;
                try
                {
                    try { restoreScreenUpdating = app.ScreenUpdating; } catch { }
                    undoRecordStarted = TryStartCustomRecord(app, "带圈数字序列");
                    try { app.ScreenUpdating = false; } catch { }

                    string circled = GetCircledNumber(number);
                    Microsoft.Office.Interop.Word.Range replacementRange = null;
                    bool replaced;
                    try
                    {
                        var selectionRange = selection.Range;
                        try { replacementRange = selectionRange.Duplicate; }
                        finally { try { if (selectionRange != null) Marshal.ReleaseComObject(selectionRange); } catch { } }
                        // A null or empty result from GetCircledNumber makes replaced false
                        // without calling TryReplaceRangeText, so the warning path below covers it
                        // too.
                        replaced = !string.IsNullOrEmpty(circled) && Miravik.Word.Common.WordHelper.TryReplaceRangeText(replacementRange, circled);
                    }
                    finally { try { if (replacementRange != null) Marshal.ReleaseComObject(replacementRange); } catch { } }
                    if (!replaced)
                    {
                        Miravik.Mix.Controls.InfoBox.ShowWarning("选区包含字段、超链接或表格结构标记，未执行转换。");
                        // This return runs finally, which closes the undo record, but completed
                        // stays false so no info box follows the warning.
                        return;
                    }
                    completed = true;
                }
                catch (Exception ex)
                {
                    Miravik.Mix.Controls.InfoBox.ShowError(ex.Message);
                    return;
                }
                finally
                {
                    try { app.ScreenUpdating = restoreScreenUpdating; } catch { }
                    if (undoRecordStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    if (completed)
                    {
                        // GetCircledNumber is called again here; number is unchanged, so it
                        // returns the same character that was inserted.
                        Miravik.Mix.Controls.InfoBox.ShowInfo("已转换为带圈序号：" + GetCircledNumber(number) + "。");
                    }
                }
            });
        }

        /// <summary>
        /// Returns null for numbers outside 1 to 20; otherwise adds the number to 9311 and builds
        /// the string for that code point, so consecutive numbers give consecutive characters.
        /// Example: 1 gives code point 9312, 3 gives 9314 and 20 gives 9331.
        /// </summary>
        private static string GetCircledNumber(int number)
        {
            if (number < 1 || number > 20)
                return null;

            return char.ConvertFromUtf32(9311 + number);
        }
        /// <summary>
        /// Opens a named custom undo record so the command's edits undo as one step. Any exception
        /// makes it return false, so the caller skips EndCustomRecord and the edits are made
        /// without a grouped undo entry. It reads app.UndoRecord itself, the same property the
        /// callers read for the closing call.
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
    }
}
