/*
 * Builds an ordered list of plain-text blocks from the active Word selection, counting how many
 * pieces were read and how many were skipped. Extract duplicates the selection's range, lets
 * TryAddSelectedShapes add selected shapes, and for a non-empty text selection gathers the
 * overlapping tables once so that paragraph extraction can leave out table text that the table
 * step then renders as a grid. Paragraph, table and anchored-shape steps all append to one shared
 * WordEntry list, which is sorted by document position and then by insertion order before becoming
 * numbered blocks. Every COM object taken is released in a finally block, and a failure on one
 * item is counted as skipped instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;
using Application = Microsoft.Office.Interop.Word.Application;

namespace Miravik.Word.Component
{
    public static partial class WordCopyTextExtractor
    {
        /// <summary>
        /// Returns a failure result when there is no active document or selection, nothing is
        /// selected, every entry is blank, or an exception escapes the inner steps; otherwise it
        /// returns the result with Blocks numbered from zero in document order and a count message.
        /// </summary>
        public static CopyTextExtractionResult Extract(CopyTextOptions options)
        {
            var result = new CopyTextExtractionResult();
            var entries = new List<WordEntry>();

            try
            {
                // The null-conditional chain means that a missing handler or Word application
                // takes the same "cannot get document" path as having no open document.
                var app = WordHandler.Instance?.wordApp;
                if (app?.ActiveDocument == null)
                {
                    return CopyTextExtractionResult.Fail("无法获取当前 Word 文档。");
                }

                var selection = app.Selection;
                if (selection == null)
                {
                    return CopyTextExtractionResult.Fail("请先选择要复制的内容。");
                }

                Microsoft.Office.Interop.Word.Range selectedRangeSource = null;
                Microsoft.Office.Interop.Word.Range selectedRange = null;
                try
                {
                    // The duplicate is a separate Range, so the range read from the Selection can
                    // be released right away while selectedRange stays usable until the outer
                    // finally releases it.
                    selectedRangeSource = selection.Range;
                    selectedRange = selectedRangeSource?.Duplicate;
                }
                finally
                {
                    if (selectedRangeSource != null)
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(selectedRangeSource);
                        }
                        catch { }
                    }
                }

                // A collapsed range, such as an insertion point where Start equals End, counts as
                // no text, so in that case only selected shapes can let the call go on.
                var hasTextSelection = selectedRange != null && selectedRange.Start != selectedRange.End;

                try
                {
                    // Shapes are tried before the emptiness check, so a selection made only of
                    // shapes still goes on even when there is no text.
                    var hasSelectedShape = TryAddSelectedShapes(selection, options, entries, result);
                    if (!hasTextSelection && !hasSelectedShape)
                    {
                        return CopyTextExtractionResult.Fail("请先选择要复制的内容。");
                    }

                    if (hasTextSelection)
                    {
                        // This one table list feeds both the paragraph step, which skips table
                        // paragraphs, and the table step, which renders them; the caller owns
                        // these references and releases them in the finally below.
                        var intersectTables = GetIntersectingTables(selection, selectedRange);
                        try
                        {
                            // The call order only matters for ties: Order is the entry count at
                            // insertion time, so when a paragraph and an anchored shape share a
                            // Start, the paragraph added here sorts first.
                            AddParagraphEntries(selectedRange, intersectTables, options, entries, result);
                            AddTableEntries(selectedRange, intersectTables, options, entries, result);
                            AddAnchoredShapeEntries(selectedRange, options, entries, result);
                        }
                        finally
                        {
                            foreach (var table in intersectTables)
                            {
                                try
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(table);
                                }
                                catch { }
                            }
                        }
                    }

                    // Numbering is applied after blanks are dropped, so the numbers have no gaps;
                    // for example, entries at Start 50 "A", 10 "  " and 30 "B" sort to 10, 30, 50,
                    // the blank is skipped, B gets 0 and A gets 1.
                    var order = 0;
                    foreach (var entry in entries.OrderBy(e => e.Start).ThenBy(e => e.Order))
                    {
                        if (string.IsNullOrWhiteSpace(entry.Text))
                        {
                            result.SkippedCount++;
                            continue;
                        }

                        result.Blocks.Add(new CopyTextBlock
                        {
                            Text = entry.Text,
                            Order = order++
                        });
                    }

                    // Reached when every entry, including shape entries, was blank, so a selection
                    // with sources but no visible text still fails.
                    if (result.Blocks.Count == 0)
                    {
                        return CopyTextExtractionResult.Fail("选区中没有可复制的文本。");
                    }

                    result.Message = $"已提取 {result.Blocks.Count} 个文本块。";
                    return result;
                }
                finally
                {
                    // Released only here because every extraction step above reads selectedRange's
                    // Start and End.
                    if (selectedRange != null)
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(selectedRange);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any COM or other exception not caught by the per-item handlers ends up here, and
                // its message is appended to the failure text.
                return CopyTextExtractionResult.Fail("提取 Word 文本失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Adds one entry per non-table paragraph in the selection, placed at the paragraph's start
        /// position; the text is the whole paragraph's range, not only the selected part of it,
        /// unlike the table step, which clips cells to the selection.
        /// </summary>
        private static void AddParagraphEntries(Microsoft.Office.Interop.Word.Range selectionRange, IList<Table> tables, CopyTextOptions options, List<WordEntry> entries, CopyTextExtractionResult result)
        {
            Paragraphs paragraphs = null;
            try
            {
                paragraphs = selectionRange.Paragraphs;
                foreach (Paragraph paragraph in paragraphs)
                {
                    Microsoft.Office.Interop.Word.Range paragraphRange = null;
                    try
                    {
                        paragraphRange = paragraph.Range;
                        // Table paragraphs are skipped here because AddTableEntries emits them as
                        // a grid; without this skip, cell text would appear twice.
                        if (IsRangeInsideTable(paragraphRange, tables))
                        {
                            // The continue still runs the finally block, so both the paragraph and
                            // its range are released.
                            continue;
                        }

                        // CleanWordText turns Word's paragraph and cell marks into line breaks
                        // first, and NormalizeText then applies the caller's options to that
                        // cleaned text.
                        var text = CopyTextService.NormalizeText(CleanWordText(paragraphRange.Text), options);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            entries.Add(new WordEntry
                            {
                                Text = text,
                                Start = paragraphRange.Start,
                                Order = entries.Count
                            });
                            // SourceCount counts only paragraphs that produced non-blank text;
                            // blank paragraphs add neither a source nor a skip.
                            result.SourceCount++;
                        }
                    }
                    catch
                    {
                        // A failure on one paragraph is counted and the loop goes on with the
                        // next.
                        result.SkippedCount++;
                    }
                    finally
                    {
                        try
                        {
                            if (paragraphRange != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(paragraphRange);
                            }
                        }
                        catch { }

                        try
                        {
                            // Each item from the COM enumeration is released on every pass,
                            // whether the paragraph was used, skipped or failed.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(paragraph);
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                try
                {
                    if (paragraphs != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(paragraphs);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Collects the tables touching the selection from three sources in turn: the range's own
        /// Tables, the table WordHelper returns for the selection, and a scan of all document
        /// tables by position. Each source only adds tables not already in the list, and the
        /// returned references must be released by the caller.
        /// </summary>
        private static IList<Table> GetIntersectingTables(Selection selection, Microsoft.Office.Interop.Word.Range selectionRange)
        {
            var tables = new List<Table>();
            Tables rangeTables = null;

            try
            {
                rangeTables = selectionRange.Tables;
                foreach (Table table in rangeTables)
                {
                    tables.Add(table);
                }
            }
            catch { }
            finally
            {
                try
                {
                    if (rangeTables != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(rangeTables);
                    }
                }
                catch { }
            }

            var currentTable = WordHelper.GetCurrentTable(selection);
            if (currentTable != null)
            {
                // Contains uses the list's equality check; when it finds a match, this extra
                // reference is not needed and is released right away.
                if (!tables.Contains(currentTable))
                {
                    tables.Add(currentTable);
                }
                else
                {
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(currentTable);
                    }
                    catch { }
                }
            }

            if (selectionRange.Document != null)
            {
                Tables documentTables = null;
                try
                {
                    documentTables = selectionRange.Document.Tables;
                    foreach (Table table in documentTables)
                    {
                        Microsoft.Office.Interop.Word.Range tableRange = null;
                        bool shouldKeep = false;
                        try
                        {
                            tableRange = table.Range;
                            // The overlap test is strict at both ends: a selection of 10..20 and a
                            // table of 20..40 give 10 < 40 but not 20 > 20, so a table that only
                            // touches the selection's end is not added.
                            if (selectionRange.Start < tableRange.End && selectionRange.End > tableRange.Start && !tables.Contains(table))
                            {
                                tables.Add(table);
                                shouldKeep = true;
                            }
                        }
                        catch { }
                        finally
                        {
                            if (tableRange != null)
                            {
                                try
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tableRange);
                                }
                                catch { }
                            }
                            // Tables that were not added are released at once, while added ones
                            // live on in the returned list until the caller releases them.
                            if (!shouldKeep)
                            {
                                try
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(table);
                                }
                                catch { }
                            }
                        }
                    }
                }
                finally
                {
                    try
                    {
                        if (documentTables != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(documentTables);
                        }
                    }
                    catch { }
                }
            }

            return tables;
        }

        /// <summary>
        /// Reports whether a range lies in a table, first by asking Word through wdWithInTable,
        /// which answers for any table at all, and then by overlap against the given tables; a null
        /// range or list gives false, and a failed Word query falls through to the overlap test.
        /// </summary>
        private static bool IsRangeInsideTable(Microsoft.Office.Interop.Word.Range range, IList<Table> tables)
        {
            if (range == null || tables == null)
            {
                return false;
            }

            try
            {
                if (System.Convert.ToBoolean(range.Information[WdInformation.wdWithInTable]))
                {
                    return true;
                }
            }
            catch { }

            foreach (Table table in tables)
            {
                Microsoft.Office.Interop.Word.Range tableRange = null;
                try
                {
                    tableRange = table.Range;
                    // The same strict overlap as the table scan: a paragraph at 5..15 and a table
                    // starting at 15 do not overlap, because 15 > 15 is false.
                    if (range.Start < tableRange.End && range.End > tableRange.Start)
                    {
                        return true;
                    }
                }
                catch { }
                finally
                {
                    if (tableRange != null)
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(tableRange);
                        }
                        catch { }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// For each table, finds the cells overlapping the selection, sizes a grid to their
        /// bounding rows and columns, fills it with each cell's selected text, and adds one entry
        /// placed at the table's start. For example, selected cells (2,3), (2,4) and (3,3) give
        /// rows 2..3 and columns 3..4, a 2×2 grid in which (3,4) stays empty.
        /// </summary>
        private static void AddTableEntries(Microsoft.Office.Interop.Word.Range selectionRange, IList<Table> tables, CopyTextOptions options, List<WordEntry> entries, CopyTextExtractionResult result)
        {
            if (selectionRange == null)
            {
                return;
            }

            foreach (Table table in tables)
            {
                Microsoft.Office.Interop.Word.Range tableRange = null;
                Cells cells = null;
                List<Cell> selectedCells = new List<Cell>();

                try
                {
                    // Mins start at int.MaxValue and maxes at 0, so if no cell matches, the bounds
                    // stay inverted and the check after the loop catches it.
                    var minRow = int.MaxValue;
                    var minCol = int.MaxValue;
                    var maxRow = 0;
                    var maxCol = 0;

                    tableRange = table.Range;
                    cells = tableRange.Cells;
                    foreach (Cell cell in cells)
                    {
                        Microsoft.Office.Interop.Word.Range cellRange = null;
                        var isSelectedCell = false;
                        try
                        {
                            cellRange = cell.Range;
                            // A cell ending exactly at the selection's start, or starting exactly
                            // at its end, does not count as selected.
                            if (cellRange.End <= selectionRange.Start || cellRange.Start >= selectionRange.End)
                            {
                                continue;
                            }

                            selectedCells.Add(cell);
                            isSelectedCell = true;

                            var rowIndex = cell.RowIndex;
                            var colIndex = cell.ColumnIndex;
                            minRow = Math.Min(minRow, rowIndex);
                            minCol = Math.Min(minCol, colIndex);
                            maxRow = Math.Max(maxRow, rowIndex);
                            maxCol = Math.Max(maxCol, colIndex);
                        }
                        finally
                        {
                            if (cellRange != null)
                            {
                                try
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(cellRange);
                                }
                                catch { }
                            }
                            // Cells kept in selectedCells are needed for the second pass and are
                            // released in the table's outer finally; every other cell is released
                            // here.
                            if (!isSelectedCell)
                            {
                                try
                                {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(cell);
                                }
                                catch { }
                            }
                        }
                    }

                    // A listed table with no overlapping cell, for example one that came only from
                    // the current-table source, counts as one skip and produces no entry.
                    if (selectedCells.Count == 0 || maxRow < minRow || maxCol < minCol)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    var rowCount = maxRow - minRow + 1;
                    var columnCount = maxCol - minCol + 1;
                    var matrix = new List<IList<string>>();
                    for (var r = 0; r < rowCount; r++)
                    {
                        var row = new List<string>();
                        for (var c = 0; c < columnCount; c++)
                        {
                            row.Add(string.Empty);
                        }

                        matrix.Add(row);
                    }

                    foreach (Cell cell in selectedCells)
                    {
                        try
                        {
                            var rowOffset = cell.RowIndex - minRow;
                            var colOffset = cell.ColumnIndex - minCol;
                            // Row and column indices are read again from Word, so they are checked
                            // against the grid before writing; an index outside it is counted as
                            // skipped.
                            if (rowOffset < 0 || rowOffset >= matrix.Count || colOffset < 0 || colOffset >= matrix[rowOffset].Count)
                            {
                                result.SkippedCount++;
                                continue;
                            }

                            Microsoft.Office.Interop.Word.Range cellRange = null;
                            Microsoft.Office.Interop.Word.Range clippedRange = null;
                            try
                            {
                                cellRange = cell.Range;
                                var rangeStart = cellRange.Start;
                                // The end-of-cell mark is one position (its text reads "\r\a"); for
                                // example a cell at 100..106 gives a text end of 105, so a
                                // selection of 102..110 clips to 102..105.
                                var rangeEnd = Math.Max(rangeStart, cellRange.End - 1);    // 排除单元格结束符，避免包含表格末尾换行/终结符
                                // The cell's text span is intersected with the selection, so a
                                // cell that is only partly selected gives only its selected
                                // characters.
                                var selectionStart = Math.Max(rangeStart, selectionRange.Start);
                                var selectionEnd = Math.Min(rangeEnd, selectionRange.End);

                                // An empty intersection leaves that grid slot as an empty string
                                // and adds no source; the finally block still releases both
                                // ranges.
                                if (selectionEnd <= selectionStart)
                                {
                                    continue;
                                }

                                clippedRange = cellRange.Duplicate;
                                // SetRange is applied to the duplicate, so the cell's own range is
                                // not moved while it is narrowed to the clipped span.
                                clippedRange.SetRange(selectionStart, selectionEnd);
                                var text = CleanWordText(clippedRange.Text);
                                matrix[rowOffset][colOffset] = CopyTextService.NormalizeText(text, options);
                                // SourceCount counts cells here, so a table with four filled cells
                                // adds four sources but only one entry.
                                result.SourceCount++;
                            }
                            finally
                            {
                                if (clippedRange != null)
                                {
                                    try
                                    {
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(clippedRange);
                                    }
                                    catch { }
                                }
                                if (cellRange != null)
                                {
                                    try
                                    {
                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(cellRange);
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch
                        {
                            result.SkippedCount++;
                        }
                    }

                    // The whole grid, including empty slots, is passed as one matrix, and the
                    // options decide how rows and columns are joined into a single string.
                    var tableText = CopyTextService.BuildTableText(matrix, options);
                    if (!string.IsNullOrWhiteSpace(tableText))
                    {
                        entries.Add(new WordEntry
                        {
                            Text = tableText,
                            Start = tableRange.Start,
                            Order = entries.Count
                        });
                    }
                }
                catch
                {
                    // Any failure for a table as a whole counts one skip; the finally still
                    // releases the cells collected so far, the Cells collection and the table
                    // range.
                    result.SkippedCount++;
                }
                finally
                {
                    foreach (var cell in selectedCells)
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(cell);
                        }
                        catch { }
                    }

                    if (cells != null)
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(cells);
                        }
                        catch { }
                    }
                    if (tableRange != null)
                    {
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(tableRange);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Scans every shape in the document, not only the selected ones, and keeps those whose
        /// anchor starts inside the selection, counting both ends; with a selection of 100..200, an
        /// anchor at 200 is kept and one at 201 is not. Each kept shape's text is placed at its
        /// anchor's start.
        /// </summary>
        private static void AddAnchoredShapeEntries(Microsoft.Office.Interop.Word.Range selectionRange, CopyTextOptions options, List<WordEntry> entries, CopyTextExtractionResult result)
        {
            Shapes shapes = null;
            try
            {
                shapes = selectionRange.Document.Shapes;
                foreach (Shape shape in shapes)
                {
                    Microsoft.Office.Interop.Word.Range anchor = null;
                    try
                    {
                        anchor = shape.Anchor;
                        // A shape without an anchor, or one anchored outside the selection, is
                        // skipped without being counted, and its finally still releases it.
                        if (anchor == null || anchor.Start < selectionRange.Start || anchor.Start > selectionRange.End)
                        {
                            continue;
                        }

                        var text = ExtractShapeText(shape, options, result);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            entries.Add(new WordEntry
                            {
                                Text = text,
                                Start = anchor.Start,
                                Order = entries.Count
                            });
                        }
                    }
                    catch
                    {
                        // A failure while reading the anchor or the text of one shape is counted
                        // as one skip, and the scan goes on.
                        result.SkippedCount++;
                    }
                    finally
                    {
                        try
                        {
                            if (anchor != null)
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(anchor);
                            }
                        }
                        catch { }
                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(shape);
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                try
                {
                    if (shapes != null)
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(shapes);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Collects text pieces through CollectShapeText and joins the non-blank ones with line
        /// breaks; with no usable pieces the result is an empty string, which callers treat as
        /// blank and drop.
        /// </summary>
        private static string ExtractShapeText(Shape shape, CopyTextOptions options, CopyTextExtractionResult result)
        {
            var parts = new List<string>();
            CollectShapeText(shape, options, parts, result);
            return string.Join(Environment.NewLine, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Turns Word's control marks into plain line breaks: "\r\a" is replaced before a lone
        /// "\a", so a cell-end pair becomes a break and not a bare carriage return, and trailing
        /// breaks are trimmed, so "Hello\r" becomes "Hello". Null or empty input gives an empty
        /// string.
        /// </summary>
        private static string CleanWordText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text
                .Replace("\r\a", Environment.NewLine)
                .Replace("\a", string.Empty)
                .Replace("\r", Environment.NewLine)
                .TrimEnd('\r', '\n', '\a');
        }

        /// <summary>
        /// Start is a character position in the document and is the main sort key; Order is the
        /// list count when the entry was added and only breaks ties between equal Starts.
        /// </summary>
        private class WordEntry
        {
            public string Text { get; set; }

            public int Start { get; set; }

            public int Order { get; set; }
        }
    }
}
