/*
 * Reads the Word selection and table cells, and writes text only where it will not overwrite
 * fields, hyperlinks or cell structure. Each write path checks RangeContainsFieldsOrHyperlinks
 * first and returns false instead of writing. Cell writes go through GetCellContentRange, so the
 * trailing paragraph mark and end-of-cell mark survive. Intermediate COM objects are released in
 * finally blocks. Cells returned by GetCompleteSelectedTableCells belong to the caller until
 * ReleaseOwnedTableCells is called. Most failures become logs, false or empty results;
 * InsertBuildingBlockByName throws instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Miravik.Common;

namespace Miravik.Word.Common
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// Word 选区、表格单元格与安全文本替换的公共方法。
    /// 写入文本前统一检查域、超链接与表格结构标记，避免整体覆盖这些对象。
    /// </summary>
    public static class WordHelper
    {
        /// <summary>单元格结束标记（Cell.Range.Text 以 "\r\a" 结尾）。</summary>
        private const char EndOfCellMark = '\a';

        /// <summary>
        /// Range 是否位于表格内；读取失败时按不在表格内处理。
        /// </summary>
        public static bool IsRangeInTable(Word.Range range)
        {
            if (range == null)
            {
                return false;
            }

            try
            {
                object within = range.Information[Word.WdInformation.wdWithInTable];
                // Information returns an object, so only a boxed true counts as inside a table;
                // any other value, and any failure, counts as outside.
                return within is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Range 内是否含有域或超链接（这类对象不能用整体文本覆盖）。
        /// 检查失败时按“含有”处理，调用方走跳过分支。
        /// </summary>
        public static bool RangeContainsFieldsOrHyperlinks(Word.Range range)
        {
            if (range == null)
            {
                return false;
            }

            Word.Fields fields = null;
            Word.Hyperlinks hyperlinks = null;
            try
            {
                fields = range.Fields;
                hyperlinks = range.Hyperlinks;
                return fields.Count > 0 || hyperlinks.Count > 0;
            }
            catch
            {
                // A failed read counts as containing such objects, so writers skip the range
                // rather than risk overwriting it.
                return true;
            }
            finally
            {
                // Both collections are released on every path, including after a failed read; the
                // release helper ignores null.
                ReleaseComObject(hyperlinks);
                ReleaseComObject(fields);
            }
        }

        /// <summary>
        /// 用 text 替换 range 的文字。range 含域、超链接或跨越单元格结束标记时不写入并返回 false。
        /// </summary>
        public static bool TryReplaceRangeText(Word.Range range, string text)
        {
            if (range == null)
            {
                return false;
            }

            try
            {
                // This check comes before any write, so a refused range is left completely
                // unchanged.
                if (RangeContainsFieldsOrHyperlinks(range))
                {
                    return false;
                }

                string current = range.Text ?? string.Empty;
                // An '\a' in the text means the range reaches a cell's end mark, so the write is
                // refused rather than replacing that mark along with the text.
                if (current.IndexOf(EndOfCellMark) >= 0)
                {
                    return false;
                }

                // A null text clears the range.
                range.Text = text ?? string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("替换文本失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 选区中被完整选中的表格单元格（按 Selection.Cells 的顺序）。
        /// 选区不在表格内、或光标只落在单元格内部而未选满单元格时返回空列表。
        /// 返回的单元格由调用方通过 <see cref="ReleaseOwnedTableCells"/> 释放。
        /// </summary>
        public static List<Word.Cell> GetCompleteSelectedTableCells(Word.Selection selection)
        {
            var result = new List<Word.Cell>();
            if (selection == null)
            {
                return result;
            }

            Word.Range selectionRange = null;
            Word.Cells cells = null;
            try
            {
                selectionRange = selection.Range;
                if (!IsRangeInTable(selectionRange))
                {
                    return result;
                }

                cells = selection.Cells;
                int count = cells.Count;
                // Word collections are 1-based.
                for (int i = 1; i <= count; i++)
                {
                    Word.Cell cell = cells[i];
                    // Word reports several cells only when whole cells are selected. A single
                    // cell counts only when the selection covers its text up to the end-of-cell
                    // mark.
                    if (count > 1 || CoversCell(selectionRange, cell))
                    {
                        result.Add(cell);
                    }
                    else
                    {
                        // Cells that are not kept are released at once, so the caller owns only
                        // the cells in the returned list.
                        ReleaseComObject(cell);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("读取选中的表格单元格失败: " + ex.Message);
                // On failure the cells already collected are released, and an empty list is
                // returned instead of a partial one.
                ReleaseOwnedTableCells(result);
                result.Clear();
            }
            finally
            {
                // These are released on every path, including the early return when the selection
                // is outside a table.
                ReleaseComObject(cells);
                ReleaseComObject(selectionRange);
            }

            return result;
        }

        /// <summary>
        /// 文档当前选区中被完整选中的表格单元格。
        /// </summary>
        public static List<Word.Cell> GetCompleteSelectedTableCells(Word.Document doc)
        {
            if (doc == null)
            {
                return new List<Word.Cell>();
            }

            // Reads the application's current selection, which is not looked up through doc
            // itself.
            return GetCompleteSelectedTableCells(doc.Application.Selection);
        }

        /// <summary>
        /// 选区是否完整选中了至少一个表格单元格。
        /// </summary>
        public static bool HasCompleteTableCellSelection(Word.Selection selection)
        {
            List<Word.Cell> cells = GetCompleteSelectedTableCells(selection);
            try
            {
                return cells.Count > 0;
            }
            finally
            {
                // The cells are only counted here, so they are released before returning.
                ReleaseOwnedTableCells(cells);
            }
        }

        /// <summary>
        /// 释放 GetCompleteSelectedTableCells 交给调用方的单元格对象。
        /// </summary>
        public static void ReleaseOwnedTableCells(IList<Word.Cell> cells)
        {
            if (cells == null)
            {
                return;
            }

            foreach (Word.Cell cell in cells)
            {
                ReleaseComObject(cell);
            }
        }

        /// <summary>
        /// 选区所在的表格：选区在表格内时返回其第一张表格，否则返回 null。
        /// </summary>
        public static Word.Table GetCurrentTable(Word.Selection selection)
        {
            if (selection == null)
            {
                return null;
            }

            Word.Range range = null;
            Word.Tables tables = null;
            try
            {
                range = selection.Range;
                if (!IsRangeInTable(range))
                {
                    return null;
                }

                tables = range.Tables;
                // Only the first table in the range is returned; it is not released here, so it
                // belongs to the caller while range and tables are released.
                return tables.Count > 0 ? tables[1] : null;
            }
            catch
            {
                return null;
            }
            finally
            {
                ReleaseComObject(tables);
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 用 text 替换单元格内容（保留段落标记与单元格结束标记）。单元格含域或超链接时返回 false。
        /// </summary>
        public static bool TryReplaceCellText(Word.Cell cell, string text)
        {
            if (cell == null)
            {
                return false;
            }

            Word.Range contentRange = null;
            try
            {
                // Writes go to the trimmed range, so the paragraph mark and end-of-cell mark at
                // the end of the cell stay in place.
                contentRange = GetCellContentRange(cell);
                if (RangeContainsFieldsOrHyperlinks(contentRange))
                {
                    return false;
                }

                contentRange.Text = text ?? string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("替换单元格文本失败: " + ex.Message);
                return false;
            }
            finally
            {
                ReleaseComObject(contentRange);
            }
        }

        /// <summary>
        /// 在单元格原有内容之前（atStart）或之后插入 text，原内容保留。单元格含域或超链接时返回 false。
        /// </summary>
        public static bool TryInsertCellText(Word.Cell cell, string text, bool atStart)
        {
            if (cell == null)
            {
                return false;
            }

            Word.Range contentRange = null;
            try
            {
                contentRange = GetCellContentRange(cell);
                if (RangeContainsFieldsOrHyperlinks(contentRange))
                {
                    return false;
                }

                if (atStart)
                {
                    // On the trimmed range this puts text before the existing content, and
                    // InsertAfter puts it just before the trailing marks.
                    contentRange.InsertBefore(text ?? string.Empty);
                }
                else
                {
                    contentRange.InsertAfter(text ?? string.Empty);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("插入单元格文本失败: " + ex.Message);
                return false;
            }
            finally
            {
                ReleaseComObject(contentRange);
            }
        }

        /// <summary>
        /// 要处理的段落：有真实选区时为选区所在段落，否则为整篇文档的段落。
        /// </summary>
        public static Word.Paragraphs GetTargetParagraphs(Word.Document doc, Word.Selection sel)
        {
            // Falls back to the whole document when sel is null or HasRealSelection rejects it; a
            // null doc then yields null.
            if (sel != null && WordOperators.HasRealSelection(sel))
            {
                return sel.Range.Paragraphs;
            }

            return doc?.Paragraphs;
        }

        /// <summary>
        /// 取消段落的首行缩进（字符单位与磅值两种设置都清零）。
        /// </summary>
        public static void FirstLineIndent2CharsNone(Word.Paragraph para)
        {
            if (para == null)
            {
                return;
            }

            Word.ParagraphFormat format = para.Format;
            format.CharacterUnitFirstLineIndent = 0;
            format.FirstLineIndent = 0;
        }

        /// <summary>
        /// 去掉段首用作缩进的空白（半角/全角空格、不间断空格、制表符）。
        /// </summary>
        public static void ClearIndent(Word.Paragraph para)
        {
            if (para == null)
            {
                return;
            }

            Word.Range range = null;
            try
            {
                range = para.Range;
                string text = range.Text ?? string.Empty;
                int count = 0;
                while (count < text.Length && IsIndentWhitespace(text[count]))
                {
                    count++;
                }

                if (count == 0)
                {
                    return;
                }

                // A duplicate is narrowed, so range keeps covering the whole paragraph and is the
                // object released in finally.
                Word.Range leading = range.Duplicate;
                leading.SetRange(range.Start, range.Start + count);
                // Going through TryReplaceRangeText leaves the indent untouched when the paragraph
                // holds fields or hyperlinks; the result is not checked.
                TryReplaceRangeText(leading, string.Empty);
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// 按名称在已加载模板（活动文档所附模板优先）的构建基块中查找并插入到当前选区。
        /// name 可以是“类别:名称”或只写名称；找不到时抛出异常，由调用方提示 operationName。
        /// </summary>
        public static void InsertBuildingBlockByName(string name, string operationName, bool autoNumber = false, bool cancelSelectionAfterInsert = false)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("构建基块名称为空。", nameof(name));
            }

            // Fails before any lookup when there is no application or no open document.
            Word.Application app = WordStaHandler.Instance.GetApplication();
            if (app == null || app.Documents.Count == 0)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            Word.Document doc = app.ActiveDocument;
            // The attached template is searched first, then each template in app.Templates in
            // order; the first match wins.
            Word.BuildingBlock block = FindBuildingBlock(doc.AttachedTemplate as Word.Template, name);
            if (block == null)
            {
                foreach (Word.Template template in app.Templates)
                {
                    block = FindBuildingBlock(template, name);
                    if (block != null)
                    {
                        break;
                    }
                }
            }

            if (block == null)
            {
                throw new InvalidOperationException($"未找到构建基块“{name}”，无法{operationName}。");
            }

            Word.Selection selection = app.Selection;
            // The block is inserted as rich text at the selection's range.
            Word.Range inserted = block.Insert(selection.Range, true);
            if (autoNumber && inserted != null)
            {
                // Numbered content (SEQ/page fields) is brought up to date right after insertion.
                inserted.Fields.Update();
            }

            if (cancelSelectionAfterInsert)
            {
                // Collapses the selection to its end point, leaving no selected text.
                selection.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            }

            LogHelper.Info($"{operationName}：已插入构建基块 {name}");
        }

        /// <summary>
        /// 文档第一页的字数（Word 统计口径）；文档只有一页时为全文字数。
        /// </summary>
        public static int GetFirstPageWordCount(Word.Document doc)
        {
            if (doc == null)
            {
                return 0;
            }

            Word.Range content = doc.Content;
            Word.Range secondPage = doc.GoTo(Word.WdGoToItem.wdGoToPage, Word.WdGoToDirection.wdGoToAbsolute, 2);
            int end = content.End;
            // A page-2 result that does not start after the document start is treated as no second
            // page, so the whole content is counted.
            if (secondPage != null && secondPage.Start > content.Start)
            {
                end = secondPage.Start;
            }

            Word.Range firstPage = doc.Range(content.Start, end);
            // Counts words by Word's own rules.
            return firstPage.ComputeStatistics(Word.WdStatistic.wdStatisticWords);
        }

        private static Word.BuildingBlock FindBuildingBlock(Word.Template template, string name)
        {
            if (template == null)
            {
                return null;
            }

            try
            {
                Word.BuildingBlockEntries entries = template.BuildingBlockEntries;
                int count = entries.Count;
                // Matches the bare entry name or "Category:Name", ordinal and case-sensitive.
                // Example: "Tables:Caption" matches the entry Caption in category Tables. When a
                // name occurs in several categories, the first entry in collection order wins.
                for (int i = 1; i <= count; i++)
                {
                    Word.BuildingBlock entry = entries.Item(i);
                    string qualified = entry.Category.Name + ":" + entry.Name;
                    if (string.Equals(entry.Name, name, StringComparison.Ordinal)
                        || string.Equals(qualified, name, StringComparison.Ordinal))
                    {
                        return entry;
                    }
                }
            }
            catch (Exception ex)
            {
                // A template that cannot be read is logged and treated as not found, so the caller
                // moves on to the next template.
                LogHelper.Warn("读取构建基块失败: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// 单元格内容所在的 Range：去掉末尾的段落标记与单元格结束标记。
        /// </summary>
        private static Word.Range GetCellContentRange(Word.Cell cell)
        {
            Word.Range range = cell.Range.Duplicate;
            Word.Range probe = range.Duplicate;
            try
            {
                // Each pass looks at the last character position and drops it while its text is
                // only '\r' or '\a'. This removes the end-of-cell mark and any trailing paragraph
                // marks. For a cell whose text ends "abc" the loop stops after "c"; an empty cell
                // collapses to its start. An empty probe text stops the loop.
                while (range.End > range.Start)
                {
                    probe.SetRange(range.End - 1, range.End);
                    string last = probe.Text;
                    if (string.IsNullOrEmpty(last) || last.Trim('\r', EndOfCellMark).Length != 0)
                    {
                        break;
                    }
                    // Shrinks the range by one position, to the start of the probed character.
                    range.End = probe.Start;
                }
            }
            finally
            {
                ReleaseComObject(probe);
            }

            return range;
        }

        /// <summary>
        /// Example: a cell range 10–15 is covered by a selection 10–14 or 8–20, but not by 11–15 or
        /// by a caret at 12.
        /// </summary>
        private static bool CoversCell(Word.Range selectionRange, Word.Cell cell)
        {
            Word.Range cellRange = null;
            try
            {
                cellRange = cell.Range;
                // The end-of-cell mark itself need not be inside the selection; a bare caret
                // never counts as a selected cell.
                return selectionRange.End > selectionRange.Start
                    && selectionRange.Start <= cellRange.Start
                    && selectionRange.End >= cellRange.End - 1;
            }
            finally
            {
                ReleaseComObject(cellRange);
            }
        }

        private static bool IsIndentWhitespace(char c)
        {
            // Half-width space, ideographic space U+3000, no-break space U+00A0 and tab.
            return c == ' ' || c == '\u3000' || c == '\u00A0' || c == '\t';
        }

        private static void ReleaseComObject(object comObject)
        {
            // Nulls and non-COM objects are skipped and release errors are swallowed, so this can
            // run in finally blocks without replacing the original exception.
            if (comObject == null || !Marshal.IsComObject(comObject))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }
    }
}
