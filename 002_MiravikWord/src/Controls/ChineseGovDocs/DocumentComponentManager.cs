/*
 * Inserts fixed layout pieces into the active Word document: named building blocks, a red bottom
 * border on the current paragraph, a date line, and a one- or two-row bordered table. Every public
 * operation runs its Word calls through WordStaHandler.Instance.InvokeOnSTAAsync. The operations
 * that edit directly share one pattern: reject a protected document, validate the selection, save
 * and switch off screen updating, open a custom undo record, edit, then restore screen updating
 * and close the record in finally. COM objects taken along the way go to ReleaseOwnedComObject,
 * child objects before their parents, and errors are shown through InfoBox instead of being
 * rethrown.
 */
using System;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Word;
using System.Drawing;
using System.Runtime.InteropServices;
using Miravik.Word.Common;
using DrawingFont = System.Drawing.Font;
using Task = System.Threading.Tasks.Task;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>
    /// All members are static and the class keeps no state, so each call reads the current
    /// application, document and selection afresh.
    /// </summary>
    public class DocumentComponentManager
    {
        /// <summary>
        /// Delegates to InsertBuildingBlock, so the result depends entirely on WordHelper finding a
        /// building block whose name equals the first string exactly; the second string labels the
        /// operation in error messages.
        /// </summary>
        public static async Task InsertSingleIssuer()
        {
            await InsertBuildingBlock("版头:单行发文机关", "插入单行发文机关");
        }

        /// <summary>
        /// Same path as InsertSingleIssuer, differing only in the building block name and operation
        /// label passed on.
        /// </summary>
        public static async Task InsertJointIssuer()
        {
            await InsertBuildingBlock("版头:联合发文机关", "插入联合发文机关");
        }

        	/// <summary>
        	/// Gives the first paragraph of the selection a single red bottom border of 2.25 pt, as
        	/// one undo step, and refuses to work inside tables.
        	/// </summary>
        	public static async Task InsertSeparatorLine()
	        {
	            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
	            {
	                var app = WordStaHandler.Instance.GetApplication();
	                // This check sits outside every try block, so the exception is not handled in
	                // this method and leaves the STA delegate.
	                if (app == null || app.ActiveDocument == null)
	                    throw new InvalidOperationException("Word 应用程序或文档未初始化");

	                // Any protection type other than none stops the operation before screen
	                // updating or the undo record are touched, so the finally below is never
	                // entered.
	                if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
	                {
	                    InfoBox.ShowWarning("文档受保护，无法插入分隔线！");
	                    return;
	                }

	                    var selection = app.Selection;
	                    if (selection == null)
	                    {
	                        InfoBox.ShowWarning("无法取得当前选区，请先在文档中定位光标后重试。");
	                        return;
	                    }

	                    // A selection of whole table cells is rejected here, before any state is
	                    // changed; a caret inside a cell is caught later by IsRangeInTable.
	                    if (WordHelper.HasCompleteTableCellSelection(selection))
	                    {
	                        InfoBox.ShowWarning("分隔线只能应用于正文段落，不能应用于表格单元格。");
	                        return;
	                    }

		                    // These defaults are what the outer finally uses if reading
		                    // ScreenUpdating fails or no undo record could be opened.
		                    bool previousScreenUpdating = true;
		                    bool hasCustomRecord = false;

		                    try
		                    {
	                        // Each ScreenUpdating access has its own empty catch so that a failure
	                        // to read or set it never aborts the insertion.
	                        try { previousScreenUpdating = app.ScreenUpdating; } catch { }
	                        try { app.ScreenUpdating = false; } catch { }
	                        // Groups all edits below into one undo entry when Word allows it; the
	                        // returned flag decides whether EndCustomRecord runs later.
	                        hasCustomRecord = TryStartCustomRecord(app, "插入分隔线");

	                        // Declared outside the inner try so the inner finally can release
	                        // whatever was obtained, even when an exception stops the chain
	                        // halfway.
	                        Microsoft.Office.Interop.Word.Range? selectionRange = null;
	                        Microsoft.Office.Interop.Word.Range? paragraphRange = null;
	                        Microsoft.Office.Interop.Word.Paragraphs? paragraphs = null;
	                        Microsoft.Office.Interop.Word.Paragraph? paragraph = null;
	                        Microsoft.Office.Interop.Word.ParagraphFormat? paragraphFormat = null;
	                        Microsoft.Office.Interop.Word.Borders? borders = null;
	                        Microsoft.Office.Interop.Word.Border? bottomBorder = null;

	                        try
	                        {
	                            selectionRange = selection.Range;
	                            if (selectionRange == null || WordHelper.IsRangeInTable(selectionRange))
	                                throw new InvalidOperationException("分隔线只能插入正文段落。");

	                            paragraphs = selectionRange.Paragraphs;
	                            // Word collections are 1-based, so index 1 is the first paragraph;
	                            // with a selection spanning three paragraphs only the first one
	                            // receives the border.
	                            paragraph = paragraphs != null && paragraphs.Count > 0
	                                ? paragraphs[1]
	                                : null;
	                            paragraphRange = paragraph?.Range;

	                            // The paragraph range is checked again because a selection that
	                            // starts in body text can still have its first paragraph resolve
	                            // into a table.
	                            if (paragraphRange == null || WordHelper.IsRangeInTable(paragraphRange))
	                                throw new InvalidOperationException("分隔线只能插入正文段落。");

	                            // paragraph is not null here, since a null paragraph gives a null
	                            // paragraphRange, which already threw above.
	                            paragraphFormat = paragraph!.Format;
	                            borders = paragraphFormat.Borders;
	                            bottomBorder = borders[WdBorderType.wdBorderBottom];
	                            // Style, width and colour are set on the same Border object, so
	                            // the three settings together describe one border line.
	                            bottomBorder.LineStyle = WdLineStyle.wdLineStyleSingle;
	                            bottomBorder.LineWidth = WdLineWidth.wdLineWidth225pt;
	                            bottomBorder.Color = WdColor.wdColorRed;
	                        }
		                        finally
		                        {
		                            // Releases in reverse order of acquisition; null entries from
		                            // an early throw are skipped by ReleaseOwnedComObject.
		                            ReleaseOwnedComObject(bottomBorder);
		                            ReleaseOwnedComObject(borders);
		                            ReleaseOwnedComObject(paragraphFormat);
		                            ReleaseOwnedComObject(paragraphRange);
		                            ReleaseOwnedComObject(paragraph);
		                            ReleaseOwnedComObject(paragraphs);
		                            ReleaseOwnedComObject(selectionRange);
		                        }

		                        // Reached only when the border was applied without an exception;
		                        // the same text goes to the status bar and to an info box.
		                        string statusMessage = "分隔线插入完成";
	                        app.StatusBar = statusMessage;
	                        InfoBox.ShowInfo(statusMessage);
	                    }
	                    catch (Exception ex)
	                    {
	                        // Catches the InvalidOperationException thrown for table positions as
	                        // well as COM errors, and shows its message to the user.
	                        InfoBox.ShowError($"插入分隔线时出错: {ex.Message}");
	                    }
	                finally
	                {
	                    // Runs after success and after a caught error alike, putting screen
	                    // updating back to its earlier value before closing the undo record.
	                    try { app.ScreenUpdating = previousScreenUpdating; } catch { }
	                    if (hasCustomRecord)
	                        EndCustomRecord(app);
	                }
	            });
	        }

        /// <summary>
        /// Inserts the top letter-line building block through InsertBuildingBlock.
        /// </summary>
        public static async Task InsertLetterLineTop()
        {
            await InsertBuildingBlock("版头:函线(上沿)", "插入信函线(上)");
        }

        /// <summary>
        /// Inserts the bottom letter-line building block through InsertBuildingBlock.
        /// </summary>
        public static async Task InsertLetterLineBottom()
        {
            await InsertBuildingBlock("版头:函线(下沿)", "插入信函线(下)");
        }

        	/// <summary>
        	/// Inserts the current date followed by a paragraph mark at the caret and formats it
        	/// with OfficialSettings.NormalFont, as one undo step; a non-empty selection is refused
        	/// rather than replaced.
        	/// </summary>
        	public static async Task InsertDate()
	        {
	            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
	            {
	                var app = WordStaHandler.Instance.GetApplication();
	                if (app == null || app.ActiveDocument == null)
	                    throw new InvalidOperationException("Word 应用程序或文档未初始化");

	                if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
	                {
	                    InfoBox.ShowWarning("文档受保护，无法插入日期！");
	                    return;
	                }

	                    var selection = app.Selection;
	                    if (selection == null)
	                    {
	                        InfoBox.ShowWarning("无法取得当前选区，请先在文档中定位光标后重试。");
	                        return;
	                    }

	                    bool hasTextSelection = false;
	                    Microsoft.Office.Interop.Word.Range? selectionRange = null;
	                    try
	                    {
	                        selectionRange = selection.Range;
	                        // A caret has equal Start and End; a selection with Start 10 and End
	                        // 15 counts as text and leads to the warning below.
	                        hasTextSelection = selectionRange != null && selectionRange.Start != selectionRange.End;
	                    }
	                    finally
	                    {
	                        // The probe range is released at once because only the boolean is
	                        // needed afterwards.
	                        ReleaseOwnedComObject(selectionRange);
	                    }

	                    if (hasTextSelection)
	                    {
	                        InfoBox.ShowWarning("请先取消文本选区，再在需要的位置插入日期。");
	                        return;
	                    }

		                    bool previousScreenUpdating = true;
		                    bool hasCustomRecord = false;

		                    try
		                    {
	                        try { previousScreenUpdating = app.ScreenUpdating; } catch { }
	                        hasCustomRecord = TryStartCustomRecord(app, "插入日期");
	                        try { app.ScreenUpdating = false; } catch { }

	                        var normalFont = OfficialSettings.NormalFont;
	                        // Duplicate gives a separate range, so collapsing and moving it leaves
	                        // the user's selection where it was.
	                        var rangeBuilder = selection.Range.Duplicate;
	                        try
	                        {
	                            // After collapsing to the end, InsertAfter places the text at the
	                            // caret and the range grows to cover exactly the inserted
	                            // characters.
	                            rangeBuilder.Collapse(WdCollapseDirection.wdCollapseEnd);
	                            // The format writes month and day without leading zeros, and the
	                            // trailing carriage return makes the date end its own paragraph.
	                            rangeBuilder.InsertAfter($"{DateTime.Now:yyyy年M月d日}\r");
	                            // Widens the range one character past the inserted text before the
	                            // font is applied.
	                            rangeBuilder.SetRange(rangeBuilder.Start, rangeBuilder.End + 1);
	                            ApplyFont(rangeBuilder, normalFont);
	                        }
	                        finally
	                        {
	                            // Released even if inserting or formatting throws, so the
	                            // duplicate range does not outlive this call.
	                            ReleaseOwnedComObject(rangeBuilder);
	                        }

	                        string statusMessage = "日期插入完成";
	                        app.StatusBar = statusMessage;
	                        InfoBox.ShowInfo(statusMessage);
	                    }
	                    catch (Exception ex)
	                    {
	                        InfoBox.ShowError($"插入日期时出错: {ex.Message}");
	                    }
	                finally
	                {
	                    try { app.ScreenUpdating = previousScreenUpdating; } catch { }
	                    if (hasCustomRecord)
	                        EndCustomRecord(app);
	                }
	            });
	        }

        /// <summary>
        /// Inserts a one-row edition-mark table at the caret as one undo step, with the table work
        /// done by InsertEditionMarkTable.
        /// </summary>
        public static async Task InsertSingleLineEditionMark()
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");

                if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法插入版记！");
                    return;
                }

                bool hasCustomRecord = false;
                bool previousScreenUpdating = true;
                try
                {
                    try { previousScreenUpdating = app.ScreenUpdating; } catch { }
                    hasCustomRecord = TryStartCustomRecord(app, "插入单行版记");
                    try { app.ScreenUpdating = false; } catch { }
                    // A false result means InsertEditionMarkTable has already shown its own
                    // message, so the success message is skipped while the finally still restores
                    // screen updating and closes the undo record.
                    if (!InsertEditionMarkTable(app, 1)) return;
                    string statusMessage = "单行版记插入完成";
                    app.StatusBar = statusMessage;
                    InfoBox.ShowInfo(statusMessage);
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError($"插入单行版记时出错: {ex.Message}");
                }
                finally
                {
                    try { app.ScreenUpdating = previousScreenUpdating; } catch { }
                    if (hasCustomRecord)
                        EndCustomRecord(app);
                }
            });
        }

        /// <summary>
        /// Same flow as InsertSingleLineEditionMark but asks InsertEditionMarkTable for two rows,
        /// which also adds the inner horizontal border.
        /// </summary>
        public static async Task InsertDoubleLineEditionMark()
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");

                if (app.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法插入版记！");
                    return;
                }

                bool hasCustomRecord = false;
                bool previousScreenUpdating = true;
                try
                {
                    try { previousScreenUpdating = app.ScreenUpdating; } catch { }
                    hasCustomRecord = TryStartCustomRecord(app, "插入双行版记");
                    try { app.ScreenUpdating = false; } catch { }
                    if (!InsertEditionMarkTable(app, 2)) return;
                    string statusMessage = "双行版记插入完成";
                    app.StatusBar = statusMessage;
                    InfoBox.ShowInfo(statusMessage);
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError($"插入双行版记时出错: {ex.Message}");
                }
                finally
                {
                    try { app.ScreenUpdating = previousScreenUpdating; } catch { }
                    if (hasCustomRecord)
                        EndCustomRecord(app);
                }
            });
        }

	        /// <summary>
	        /// Builds a one-column table with lineNumber rows at the end of the selection, sets its
	        /// position, width, row height, borders, vertical centring and footer font, and returns
	        /// true only when all of this finished; any error is shown here and turned into false.
	        /// </summary>
	        private static bool InsertEditionMarkTable(Microsoft.Office.Interop.Word.Application app, int lineNumber)
	        {
	            // Returns false without any message, so callers then end silently.
	            if (app == null || app.ActiveDocument == null) return false;
	            // Values below one are raised to one, so 0 or -3 both give a single-row table.
	            if (lineNumber < 1) lineNumber = 1;
	            try
	            {
	                Microsoft.Office.Interop.Word.Tables? tables = null;
	                var selection = app.Selection;
	                if (selection == null)
	                {
	                    InfoBox.ShowWarning("无法取得当前选区，请先在正文中定位光标后重试。");
	                    return false;
	                }

	                Microsoft.Office.Interop.Word.Range? insertionRange = null;
	                Microsoft.Office.Interop.Word.Table? table = null;
	                try
	                {
	                    tables = app.ActiveDocument.Tables;
	                    Microsoft.Office.Interop.Word.Range? selectionRange = null;
	                    try
	                    {
	                        selectionRange = selection.Range;
	                        // The duplicate is kept while the selection's own range is released
	                        // immediately in the finally below.
	                        insertionRange = selectionRange?.Duplicate;
	                    }
	                    finally
	                    {
	                        ReleaseOwnedComObject(selectionRange);
	                    }

	                    if (insertionRange == null)
	                        throw new InvalidOperationException("无法定位当前正文插入位置。");
	                    // Both checks are needed: IsRangeInTable catches a caret inside a table,
	                    // HasCompleteTableCellSelection catches selected whole cells.
	                    if (WordHelper.IsRangeInTable(insertionRange) || WordHelper.HasCompleteTableCellSelection(selection))
	                        throw new InvalidOperationException("版记必须插入正文段落，不能插入表格单元格中。");

	                    // Collapsing to the end makes the table go after any selected text instead
	                    // of replacing it.
	                    insertionRange.Collapse(WdCollapseDirection.wdCollapseEnd);
	                    int rows = lineNumber;
	                    int cols = 1;
	                    var missing = Type.Missing;
	                    // Type.Missing fills the optional table behaviour arguments of Tables.Add
	                    // so Word uses its defaults.
	                    table = tables.Add(insertionRange, rows, cols, ref missing, ref missing);

	                    Microsoft.Office.Interop.Word.Rows? rowsCollection = null;
	                    Microsoft.Office.Interop.Word.Borders? borders = null;
	                    try
	                    {
	                        rowsCollection = table.Rows;
	                        // The relative position is set before VerticalPosition so the position
	                        // value below is read against the margin.
	                        rowsCollection.RelativeVerticalPosition = WdRelativeVerticalPosition.wdRelativeVerticalPositionMargin;
	                        rowsCollection.VerticalPosition = -999997;
	                        table.PreferredWidth = 443;
	                        rowsCollection.Height = 28.5f;
	                        rowsCollection.Alignment = WdRowAlignment.wdAlignRowLeft;

	                        borders = table.Borders;
	                        borders[WdBorderType.wdBorderTop].LineStyle = WdLineStyle.wdLineStyleSingle;
	                        borders[WdBorderType.wdBorderTop].LineWidth = WdLineWidth.wdLineWidth100pt;
	                        borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleSingle;
	                        borders[WdBorderType.wdBorderBottom].LineWidth = WdLineWidth.wdLineWidth100pt;
	                        // Only a table with more than one row has an inner horizontal line;
	                        // with two rows it is 0.75 pt, thinner than the 1 pt top and bottom
	                        // lines.
	                        if (lineNumber > 1)
	                        {
	                            borders[WdBorderType.wdBorderHorizontal].LineStyle = WdLineStyle.wdLineStyleSingle;
	                            borders[WdBorderType.wdBorderHorizontal].LineWidth = WdLineWidth.wdLineWidth075pt;
	                        }
	                    }
	                    finally
	                    {
	                        ReleaseOwnedComObject(borders);
	                        ReleaseOwnedComObject(rowsCollection);
	                    }

	                    Microsoft.Office.Interop.Word.Range? cellRange = null;
	                    Microsoft.Office.Interop.Word.Cells? cells = null;
	                    try
	                    {
	                        // The whole table range is used so vertical centring and the font
	                        // reach every cell in one call each.
	                        cellRange = table.Range;
	                        cells = cellRange.Cells;
	                        cells.VerticalAlignment = WdCellVerticalAlignment.wdCellAlignVerticalCenter;
	                        ApplyFont(cellRange, OfficialSettings.FootFont);
	                    }
	                    finally
	                    {
	                        ReleaseOwnedComObject(cells);
	                        ReleaseOwnedComObject(cellRange);
	                    }

	                    return true;
	                }
	                finally
	                {
	                    // The table and ranges are released both on success and when a step
	                    // throws, before the outer catch runs.
	                    ReleaseOwnedComObject(table);
	                    ReleaseOwnedComObject(insertionRange);
	                    ReleaseOwnedComObject(tables);
	                }
	            }
	            catch (Exception ex)
	            {
	                // Shows the error here and reports false, so the calling operation does not
	                // also show a success message.
	                InfoBox.ShowError($"创建版记表格时出错: {ex.Message}");
	                return false;
	            }
	        }

	        /// <summary>
	        /// Copies name, size, bold and italic from a System.Drawing font onto the current
	        /// selection; Word takes Bold and Italic as integers, hence 1 or 0, and a failure is
	        /// shown in an error box.
	        /// </summary>
	        private static void SetFont(Microsoft.Office.Interop.Word.Application app, DrawingFont font)
	        {
	            if (app == null || font == null) return;

	            try
	            {
	                app.Selection.Font.Name = font.Name;
	                app.Selection.Font.Size = font.Size;
	                app.Selection.Font.Bold = font.Bold ? 1 : 0;
	                app.Selection.Font.Italic = font.Italic ? 1 : 0;
	            }
	            catch (Exception ex)
	            {
	                InfoBox.ShowError($"设置字体时出错: {ex.Message}");
	            }
	        }

	        /// <summary>
	        /// Same mapping as SetFont but on a given range, and a failure is only logged as a
	        /// warning, so the insertion that called it still counts as complete.
	        /// </summary>
	        private static void ApplyFont(Microsoft.Office.Interop.Word.Range range, DrawingFont font)
	        {
	            if (range == null || font == null) return;

	            try
	            {
	                range.Font.Name = font.Name;
	                range.Font.Size = font.Size;
	                range.Font.Bold = font.Bold ? 1 : 0;
	                range.Font.Italic = font.Italic ? 1 : 0;
	            }
	            catch (Exception ex)
	            {
	                LogHelper.Warn($"设置版记表格字体失败: {ex.Message}");
	            }
	        }

	        /// <summary>
	        /// Returns false instead of throwing when Word cannot open the record, so callers carry
	        /// on without undo grouping and skip EndCustomRecord.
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
	        /// Errors are swallowed so closing the record inside a finally can never hide the
	        /// original result or exception.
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
	        /// Null is ignored and release errors are swallowed, which lets finally blocks release
	        /// partly filled chains without extra checks.
	        /// </summary>
	        private static void ReleaseOwnedComObject(object? comObject)
	        {
	            if (comObject == null) return;

	            try
	            {
	                Marshal.ReleaseComObject(comObject);
	            }
	            catch
	            {
	            }
	        }

        /// <summary>
        /// Does no protection or selection checks of its own; those, the undo handling and the
        /// insertion are left to WordHelper, and any exception is shown with the operation name as
        /// prefix.
        /// </summary>
        private static async Task InsertBuildingBlock(string buildingBlockName, string operationName)
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    WordHelper.InsertBuildingBlockByName(
                        buildingBlockName,
                        operationName,
                        autoNumber: false,
                        cancelSelectionAfterInsert: true);
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError($"{operationName}时出错: {ex.Message}");
                }
            });
        }
    }
}
