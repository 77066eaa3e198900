/*
 * Provides static helpers for a Word add-in. They pick the paragraphs a formatting command should
 * act on, replace text inside a Word Range, list installed fonts, and keep a short list of font
 * conversions in application settings. Text replacement enters through SmartReplace, which chooses
 * between .NET regular expressions applied to a range's Text and Word's native Find/Replace. It
 * then sends the work to a per-cell table variant, a paragraph-by-paragraph variant or a
 * whole-range variant, each ending in WordReplaceRegex, WordReplaceFind or a direct overwrite
 * through WordHelper.TryReplaceRangeText. COM objects obtained along the way are released with
 * Marshal.ReleaseComObject in finally blocks, and release errors are ignored. The font-conversion
 * methods load, change and save a JSON list held in Settings, falling back to copies of
 * CommonConversionFonts.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Miravik.Word.Common
{
    /// <summary>
    /// Word 操作工具类（静态方法工具类）
    /// </summary>
    public partial class WordOperators
    {
        /// <summary>
        /// 获取用于段落格式化的 Paragraphs。
        /// 仅在存在真实文本选区时使用选区所在段落；没有有效选区时
        /// 使用光标当前所在段落，从而保证格式菜单总能产生段落效果。
        /// </summary>
        public static Paragraphs GetTargetParagraphs(Selection selection)
        {
            // A null selection yields null rather than throwing, so callers must check the result
            // before formatting.
            if (selection == null)
            {
                return null;
            }

            // With only a caret (a zero-length selection), formatting is redirected to the
            // paragraph holding the caret; with a real selection the selection's own Paragraphs
            // collection is returned at the end.
            if (!HasRealSelection(selection))
            {
                Paragraphs selectionParagraphs = null;
                Paragraph paragraph = null;
                Range paragraphRange = null;
                try
                {
                    selectionParagraphs = selection.Paragraphs;
                    // An empty collection yields null, the same as a null selection.
                    if (selectionParagraphs == null || selectionParagraphs.Count == 0)
                    {
                        return null;
                    }

                    // Word collections are 1-based, so index 1 is the first paragraph touched by
                    // the collapsed selection.
                    paragraph = selectionParagraphs[1];
                    paragraphRange = paragraph.Range;
                    // The returned collection is computed before the finally block releases the
                    // paragraph, its range and the selection's collection; only this new
                    // collection goes back to the caller, who owns its release.
                    return paragraphRange.Paragraphs;
                }
                finally
                {
                    if (paragraphRange != null)
                    {
                        try { Marshal.ReleaseComObject(paragraphRange); } catch { }
                    }
                    if (paragraph != null)
                    {
                        try { Marshal.ReleaseComObject(paragraph); } catch { }
                    }
                    if (selectionParagraphs != null)
                    {
                        try { Marshal.ReleaseComObject(selectionParagraphs); } catch { }
                    }
                }
            }

            // Real selection: the selection's paragraphs are returned unchanged, and ownership of
            // this COM object passes to the caller.
            return selection.Paragraphs;
        }

        /// <summary>
        /// 判断当前 Selection 是否包含真实文本区间。
        /// Word 中普通光标也会暴露为一个长度为 0 的 Selection。
        /// </summary>
        public static bool HasRealSelection(Selection selection)
        {
            if (selection == null)
            {
                return false;
            }

            Range selectionRange = null;
            try
            {
                selectionRange = selection.Range;
                // A caret has Start equal to End, for example 120 and 120, which counts as no
                // selection; Start 120 with End 135 counts as a 15-character selection.
                return selectionRange != null && selectionRange.Start != selectionRange.End;
            }
            catch
            {
                // Any COM failure while reading the range is treated as no selection, which makes
                // GetTargetParagraphs fall back to the caret paragraph.
                return false;
            }
            finally
            {
                if (selectionRange != null)
                {
                    try { Marshal.ReleaseComObject(selectionRange); } catch { }
                }
            }
        }

        /// <summary>
        /// 执行日常文本编辑的智能替换。
        /// 不含表格且长度较短的普通范围使用正则替换；包含表格或较长的范围使用 Word 原生 Find。
        /// 显式使用正则元字符时优先保持调用方原本的高级匹配表达式。
        /// </summary>
        public static int SmartReplace(Microsoft.Office.Interop.Word.Range range, string pattern, string replacement)
        {
            if (range == null)
            {
                return 0;
            }

            // A short plain range must not intersect a table and its text must be under 5000
            // characters; for example a 4999-character paragraph qualifies while a 5000-character
            // one does not.
            bool isPlainShortRange = !RangeIntersectsTable(range) && range.Text.Length < 5000;
            // The presence of '+', '{' or '|' forces the regex path even for long or table ranges,
            // so a pattern such as "a+" on a 10000-character range still keeps regex semantics.
            bool hasExplicitRegexSyntax = pattern.Contains("+") || pattern.Contains("{") ||
                                          pattern.Contains("|");

            // Word's native Find takes over only when both tests fail: the range touches a table
            // or is long, and the pattern has none of those three characters.
            bool useRegex = isPlainShortRange || hasExplicitRegexSyntax;
            return SmartReplace(range, pattern, replacement, useRegex);
        }

        /// <summary>
        /// 智能文本替换：按是否启用正则选择正则替换或 Word 原生 Range.Find；
        /// 包含表格时按单元格处理，包含域、超链接或公式时逐段替换。
        /// </summary>
        public static int SmartReplace(Microsoft.Office.Interop.Word.Range range,
                                       string pattern,
                                       string replacement,
                                       bool useRegex)
        {
            if (range == null)
            {
                return 0;
            }

            int totalReplaced = 0;
            // The table check is done once up front and drives the choice in both the regex and
            // the Find branch.
            bool containsTable = RangeIntersectsTable(range);
            try
            {
                if (useRegex)
                {
                    // Table ranges are never overwritten as a whole: regex replacement in a table
                    // goes paragraph by paragraph outside the table and cell by cell inside it.
                    if (containsTable)
                    {
                        totalReplaced = WordReplaceRegexInTableCells(range, pattern, replacement);
                        LogHelper.Warn("文本替换范围包含表格，已按单元格正文执行正则替换: " + pattern);
                    }
                    else
                    {
                        // Outside tables, any field, hyperlink or equation in the range switches
                        // to the per-paragraph variant, which skips paragraphs holding such
                        // objects; otherwise the whole range text is rewritten at once.
                        totalReplaced = RangeContainsProtectedContent(range)
                            ? WordReplaceRegexInPlainParagraphs(range, pattern, replacement)
                            : WordReplaceRegex(range, pattern, replacement);
                    }
                }
                else
                {
                    // In Find mode wildcard matching is decided from the pattern alone, and the
                    // table, protected-content or whole-range choice mirrors the regex branch.
                    bool useWildcard = ShouldUseWildcard(pattern);
                    totalReplaced = containsTable
                        ? WordReplaceFindInTableCells(range, pattern, replacement, useWildcard)
                        : RangeContainsProtectedContent(range)
                            ? WordReplaceFindInPlainParagraphs(range, pattern, replacement, useWildcard)
                            : WordReplaceFind(range, pattern, replacement, useWildcard);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed; because totalReplaced is only assigned when
                // the chosen helper returns, a helper that throws leaves the result at 0.
                LogHelper.Error("文本替换时出错：" + ex.Message + "，模式：" + pattern + "，替换：" + replacement, ex);
            }

            // The unit of the count differs by path: WordReplaceRegex counts 1 per rewritten
            // range, the regex table helper counts 1 per changed paragraph or cell, and
            // WordReplaceFind counts each individual match.
            return totalReplaced;
        }

        /// <summary>
        /// 判断 Range 内是否包含域、超链接或公式等不能用整体文本覆盖的 Word 对象。
        /// 正文段落在这些场景下改用逐段 Range 替换；表格场景已经按单元格处理。
        /// </summary>
        private static bool RangeContainsProtectedContent(Microsoft.Office.Interop.Word.Range range)
        {
            // The three collections are held in locals so each can be released in the finally
            // block, even if a later property read throws.
            Microsoft.Office.Interop.Word.Fields fields = null;
            Microsoft.Office.Interop.Word.Hyperlinks hyperlinks = null;
            Microsoft.Office.Interop.Word.OMaths oMaths = null;

            try
            {
                if (range == null)
                {
                    return false;
                }

                fields = range.Fields;
                hyperlinks = range.Hyperlinks;
                oMaths = range.OMaths;

                // True as soon as any field, hyperlink or OMath equation is present; for example a
                // range holding a single hyperlink and nothing else counts as protected.
                return fields.Count > 0 || hyperlinks.Count > 0 || oMaths.Count > 0;
            }
            catch
            {
                // On any COM error the range is treated as protected, so callers take the
                // per-paragraph path or skip the range instead of overwriting it.
                return true;
            }
            finally
            {
                if (oMaths != null)
                {
                    try { Marshal.ReleaseComObject(oMaths); } catch { }
                }
                if (hyperlinks != null)
                {
                    try { Marshal.ReleaseComObject(hyperlinks); } catch { }
                }
                if (fields != null)
                {
                    try { Marshal.ReleaseComObject(fields); } catch { }
                }
            }
        }

        /// <summary>
        /// 在包含域或超链接的正文范围内逐段正则替换，跳过表格和特殊对象，
        /// 避免整体覆盖域代码或易失性文本。
        /// </summary>
        private static int WordReplaceRegexInPlainParagraphs(Microsoft.Office.Interop.Word.Range scope,
                                                             string pattern,
                                                             string replacement)
        {
            if (scope == null)
            {
                return 0;
            }

            int totalReplaced = 0;
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            try
            {
                // Range.Paragraphs includes paragraphs only partly inside scope at its edges,
                // which is why each one is clipped to scope below.
                paragraphs = scope.Paragraphs;
                int paraCount = paragraphs == null ? 0 : paragraphs.Count;
                // The bound is captured once before the loop, so replacements made inside the loop
                // do not change how many indices are visited.
                for (int i = 1; i <= paraCount; i++)
                {
                    Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                    Microsoft.Office.Interop.Word.Range para = null;
                    Microsoft.Office.Interop.Word.Range duplicatedRange = null;
                    try
                    {
                        paragraph = paragraphs[i];
                        para = paragraph.Range;
                        // Paragraphs inside tables are left to the table helpers, and paragraphs
                        // with fields, hyperlinks or equations are skipped so their codes are not
                        // overwritten.
                        if (WordHelper.IsRangeInTable(para) || RangeContainsProtectedContent(para))
                        {
                            continue;
                        }

                        // The paragraph is clipped to its overlap with scope; for example
                        // paragraph 100–180 with scope 150–400 gives 150–180, and an empty or
                        // inverted overlap is skipped.
                        int start = Math.Max(scope.Start, para.Start);
                        int end = Math.Min(scope.End, para.End);
                        if (end <= start)
                        {
                            continue;
                        }

                        // A duplicate is narrowed so that the paragraph's own Range object is not
                        // moved by SetRange.
                        duplicatedRange = para.Duplicate;
                        duplicatedRange.SetRange(start, end);
                        // Each changed paragraph adds at most 1, because WordReplaceRegex counts a
                        // rewritten range, not individual matches.
                        totalReplaced += WordReplaceRegex(duplicatedRange, pattern, replacement);
                    }
                    catch (Exception cellEx)
                    {
                        // A failure in one paragraph is logged and the loop continues with the
                        // next one.
                        LogHelper.Warn("正文段落正则替换失败，已跳过: " + cellEx.Message);
                    }
                    finally
                    {
                        // Objects are released in reverse order of acquisition: the duplicate,
                        // then the paragraph's range, then the paragraph.
                        if (duplicatedRange != null)
                        {
                            try { Marshal.ReleaseComObject(duplicatedRange); } catch { }
                        }
                        if (para != null)
                        {
                            try { Marshal.ReleaseComObject(para); } catch { }
                        }
                        if (paragraph != null)
                        {
                            try { Marshal.ReleaseComObject(paragraph); } catch { }
                        }
                    }
                }
            }
            finally
            {
                if (paragraphs != null)
                {
                    try { Marshal.ReleaseComObject(paragraphs); } catch { }
                }
            }

            return totalReplaced;
        }

        /// <summary>
        /// 在包含域或超链接的正文范围内逐段执行 Find 替换，避免直接覆盖域代码。
        /// </summary>
        private static int WordReplaceFindInPlainParagraphs(Microsoft.Office.Interop.Word.Range scope,
                                                            string pattern,
                                                            string replacement,
                                                            bool wildcard)
        {
            if (scope == null)
            {
                return 0;
            }

            int totalReplaced = 0;
            Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
            try
            {
                paragraphs = scope.Paragraphs;
                int paraCount = paragraphs == null ? 0 : paragraphs.Count;
                for (int i = 1; i <= paraCount; i++)
                {
                    Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                    Microsoft.Office.Interop.Word.Range para = null;
                    Microsoft.Office.Interop.Word.Range duplicatedRange = null;
                    try
                    {
                        paragraph = paragraphs[i];
                        para = paragraph.Range;
                        // The skip rules match the regex variant: table paragraphs and paragraphs
                        // with protected content are not touched.
                        if (WordHelper.IsRangeInTable(para) || RangeContainsProtectedContent(para))
                        {
                            continue;
                        }

                        // Clipping works as in the regex variant; for example paragraph 0–50 with
                        // scope 30–90 searches only 30–50.
                        int start = Math.Max(scope.Start, para.Start);
                        int end = Math.Min(scope.End, para.End);
                        if (end <= start)
                        {
                            continue;
                        }

                        duplicatedRange = para.Duplicate;
                        duplicatedRange.SetRange(start, end);
                        // Here every Find match is counted, so a paragraph with three matches adds
                        // 3 to the total.
                        totalReplaced += WordReplaceFind(duplicatedRange, pattern, replacement, wildcard);
                    }
                    catch (Exception cellEx)
                    {
                        // The failing paragraph is logged and skipped, and the remaining
                        // paragraphs are still processed.
                        LogHelper.Warn("正文段落 Find 替换失败，已跳过: " + cellEx.Message);
                    }
                    finally
                    {
                        if (duplicatedRange != null)
                        {
                            try { Marshal.ReleaseComObject(duplicatedRange); } catch { }
                        }
                        if (para != null)
                        {
                            try { Marshal.ReleaseComObject(para); } catch { }
                        }
                        if (paragraph != null)
                        {
                            try { Marshal.ReleaseComObject(paragraph); } catch { }
                        }
                    }
                }
            }
            finally
            {
                if (paragraphs != null)
                {
                    try { Marshal.ReleaseComObject(paragraphs); } catch { }
                }
            }

            return totalReplaced;
        }

        /// <summary>
        /// 判断替换范围是否与表格相交。
        /// </summary>
        private static bool RangeIntersectsTable(Microsoft.Office.Interop.Word.Range range)
        {
            if (range == null)
            {
                return false;
            }

            Microsoft.Office.Interop.Word.Tables rangeTables = null;
            Microsoft.Office.Interop.Word.Cells rangeCells = null;
            try
            {
                // First check: tables or cells reported directly by the range itself.
                rangeTables = range.Tables;
                rangeCells = range.Cells;
                // A positive count returns true at once; when both are zero, or reading them
                // throws, the method falls through to a scan of every table in the document.
                if (rangeTables.Count > 0 || rangeCells.Count > 0)
                {
                    return true;
                }
            }
            catch { }
            finally
            {
                if (rangeCells != null)
                {
                    try { Marshal.ReleaseComObject(rangeCells); } catch { }
                }
                if (rangeTables != null)
                {
                    try { Marshal.ReleaseComObject(rangeTables); } catch { }
                }
            }

            try
            {
                Microsoft.Office.Interop.Word.Document doc = range.Document;
                if (doc == null)
                {
                    return false;
                }

                Microsoft.Office.Interop.Word.Tables docTables = doc.Tables;
                try
                {
                    // Overlap uses half-open intervals: range [s,e) and table [ts,te) intersect
                    // when s < te and e > ts, so range 50–60 and table 60–90 do not intersect
                    // while 50–61 does.
                    foreach (Microsoft.Office.Interop.Word.Table table in docTables)
                    {
                        Microsoft.Office.Interop.Word.Range tableRange = null;
                        try
                        {
                            tableRange = table.Range;
                            if (range.Start < tableRange.End && range.End > tableRange.Start)
                            {
                                return true;
                            }
                        }
                        finally
                        {
                            if (tableRange != null)
                            {
                                try { Marshal.ReleaseComObject(tableRange); } catch { }
                            }
                            // Each enumerated Table is released in the finally block, including
                            // when the loop leaves early through the return above.
                            try { Marshal.ReleaseComObject(table); } catch { }
                        }
                    }
                }
                finally
                {
                    try { Marshal.ReleaseComObject(docTables); } catch { }
                }
            }
            catch (Exception ex)
            {
                // A failed scan is logged and reported as no intersection, which sends
                // SmartReplace to the non-table helpers.
                LogHelper.Warn("检查文本替换范围中的表格失败: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// 表格内正则替换：用 Cells + .Text 替代 Find，避免 Word 卡顿和污染内容。
        /// </summary>
        private static int WordReplaceRegexInTableCells(Microsoft.Office.Interop.Word.Range scope,
                                                        string pattern,
                                                        string replacement)
        {
            if (scope == null)
            {
                return 0;
            }

            int totalReplaced = 0;
            // Cells are keyed by "Start:End" text so that a cell range met twice within this call
            // is processed only once.
            var seenTableCellRanges = new HashSet<string>(StringComparer.Ordinal);
            Regex regex;
            try
            {
                // The pattern is compiled once for all paragraphs and cells; an invalid pattern is
                // logged and the method returns 0 before touching the document.
                regex = new Regex(pattern, RegexOptions.None);
            }
            catch (ArgumentException argEx)
            {
                LogHelper.Error("表格内正则表达式无效: " + pattern, argEx);
                return 0;
            }

            try
            {
                Microsoft.Office.Interop.Word.Document doc = scope.Document;
                if (doc == null)
                {
                    return 0;
                }

                Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;
                try
                {
                    // Part A: paragraphs of scope that lie outside tables get their clipped text
                    // rewritten directly with the compiled regex.
                    paragraphs = scope.Paragraphs;
                    int paraCount = paragraphs == null ? 0 : paragraphs.Count;
                    for (int i = 1; i <= paraCount; i++)
                    {
                        Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                        Microsoft.Office.Interop.Word.Range para = null;
                        Microsoft.Office.Interop.Word.Range duplicatedRange = null;
                        try
                        {
                            paragraph = paragraphs[i];
                            para = paragraph.Range;
                            // Table paragraphs are skipped here because Part B reaches them
                            // through their cells, and paragraphs with protected content are
                            // skipped entirely.
                            if (WordHelper.IsRangeInTable(para) || RangeContainsProtectedContent(para))
                            {
                                continue;
                            }

                            int start = Math.Max(scope.Start, para.Start);
                            int end = Math.Min(scope.End, para.End);
                            if (end <= start)
                            {
                                continue;
                            }

                            duplicatedRange = para.Duplicate;
                            duplicatedRange.SetRange(start, end);
                            string oldText = duplicatedRange.Text;
                            // The regex runs on the clipped text only; the range is overwritten
                            // only when the text changed and TryReplaceRangeText reports success,
                            // adding 1 per paragraph.
                            string newText = regex.Replace(oldText, replacement);
                            if (!string.Equals(oldText, newText, StringComparison.Ordinal) &&
                                WordHelper.TryReplaceRangeText(duplicatedRange, newText))
                            {
                                totalReplaced++;
                            }
                        }
                        catch (Exception cellEx)
                        {
                            LogHelper.Warn("正文段落正则替换失败，已跳过: " + cellEx.Message);
                        }
                        finally
                        {
                            if (duplicatedRange != null)
                            {
                                try { Marshal.ReleaseComObject(duplicatedRange); } catch { }
                            }
                            if (para != null)
                            {
                                try { Marshal.ReleaseComObject(para); } catch { }
                            }
                            if (paragraph != null)
                            {
                                try { Marshal.ReleaseComObject(paragraph); } catch { }
                            }
                        }
                    }
                }
                finally
                {
                    if (paragraphs != null)
                    {
                        try { Marshal.ReleaseComObject(paragraphs); } catch { }
                    }
                }

                // Part B: every table in the document is visited by index, and tables not
                // overlapping scope are skipped.
                Microsoft.Office.Interop.Word.Tables tables = null;
                try
                {
                    tables = doc.Tables;
                    int tableCount = tables == null ? 0 : tables.Count;

                    for (int ti = 1; ti <= tableCount; ti++)
                    {
                        Microsoft.Office.Interop.Word.Table table = null;
                        Microsoft.Office.Interop.Word.Range tRange = null;
                        Microsoft.Office.Interop.Word.Cells cells = null;
                        try
                        {
                            table = tables[ti];
                            tRange = table.Range;

                            // This is the negation of the half-open overlap test in
                            // RangeIntersectsTable: a scope that ends exactly at the table start,
                            // or starts exactly at the table end, is skipped.
                            if (scope.Start >= tRange.End || scope.End <= tRange.Start)
                            {
                                continue;
                            }

                            cells = tRange.Cells;
                            int cellCount = cells == null ? 0 : cells.Count;

                            for (int ci = 1; ci <= cellCount; ci++)
                            {
                                Microsoft.Office.Interop.Word.Cell cell = null;
                                Microsoft.Office.Interop.Word.Range cellRange = null;
                                try
                                {
                                    cell = cells[ci];
                                    // A duplicate is used so that trimming and clipping below do
                                    // not move the cell's own range.
                                    cellRange = cell.Range.Duplicate;

                                    // A cell range shorter than 2 has no room for the two trailing
                                    // characters cut off next, so it is skipped.
                                    if (cellRange.End - cellRange.Start < 2)
                                    {
                                        continue;
                                    }

                                    // The key comes from the cell's full extent before trimming;
                                    // for example a cell spanning 200–208 gives the key "200:208".
                                    string cellRangeKey = cellRange.Start.ToString() + ":" + cellRange.End.ToString();
                                    if (!seenTableCellRanges.Add(cellRangeKey))
                                    {
                                        continue;
                                    }

                                    // The final two characters at the cell end are dropped, so the
                                    // regex never sees or rewrites the end-of-cell mark; a cell
                                    // 200–208 becomes 200–206.
                                    cellRange.End -= 2;

                                    // Cells holding fields, hyperlinks or equations are left
                                    // untouched, as in the paragraph variants.
                                    if (RangeContainsProtectedContent(cellRange))
                                    {
                                        continue;
                                    }

                                    // The trimmed cell is clipped to scope, so a selection
                                    // covering part of a cell changes only that part; for example
                                    // cell 200–206 with scope 0–203 becomes 200–203.
                                    int cellStart = Math.Max(scope.Start, cellRange.Start);
                                    int cellEnd = Math.Min(scope.End, cellRange.End);
                                    if (cellEnd <= cellStart)
                                    {
                                        continue;
                                    }

                                    cellRange.SetRange(cellStart, cellEnd);

                                    string oldText = cellRange.Text;
                                    // Each cell whose text changed and was written back adds 1 to
                                    // the count.
                                    string newText = regex.Replace(oldText, replacement);
                                    if (!string.Equals(oldText, newText, StringComparison.Ordinal) &&
                                        WordHelper.TryReplaceRangeText(cellRange, newText))
                                    {
                                        totalReplaced++;
                                    }
                                }
                                catch (Exception cellEx)
                                {
                                    // A failing cell is logged and skipped, and the loop continues
                                    // with the next cell.
                                    LogHelper.Warn("表格单元格正则替换失败，已跳过: " + cellEx.Message);
                                }
                                finally
                                {
                                    if (cellRange != null)
                                    {
                                        try { Marshal.ReleaseComObject(cellRange); } catch { }
                                    }
                                    if (cell != null)
                                    {
                                        try { Marshal.ReleaseComObject(cell); } catch { }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (cells != null)
                            {
                                try { Marshal.ReleaseComObject(cells); } catch { }
                            }
                            if (tRange != null)
                            {
                                try { Marshal.ReleaseComObject(tRange); } catch { }
                            }
                            if (table != null)
                            {
                                try { Marshal.ReleaseComObject(table); } catch { }
                            }
                        }
                    }
                }
                finally
                {
                    if (tables != null)
                    {
                        try { Marshal.ReleaseComObject(tables); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error outside the per-item handlers ends the run, but replacements already
                // written stay in the document and their count is still returned.
                LogHelper.Error("表格内正则替换失败: " + ex.Message, ex);
            }

            return totalReplaced;
        }

        /// <summary>
        /// 表格内替换：用 Cells + .Text 替代 Find，保证范围限制生效，不污染表格结构。
        /// 
        /// 表格内只处理两部分：
        ///   A. 相交范围内的正文段落
        ///   B. 每个单元格自己的文本范围
        /// 
        /// 不处理表格对象范围、不处理整行 / 整列 / 整表。
        /// 单元格范围会扣除末尾的单元格标记，避免 Find 先把空单元格匹配成一个带标记的范围。
        /// </summary>
        private static int WordReplaceFindInTableCells(Microsoft.Office.Interop.Word.Range scope,
                                                       string pattern,
                                                       string replacement,
                                                       bool wildcard)
        {
            if (scope == null)
            {
                return 0;
            }

            int totalReplaced = 0;
            // As in the regex variant, cell ranges are de-duplicated by their "Start:End" key
            // within one call.
            var seenTableCellRanges = new HashSet<string>(StringComparer.Ordinal);

            try
            {
                Microsoft.Office.Interop.Word.Document doc = scope.Document;
                if (doc == null)
                {
                    return 0;
                }

                // Part A enumerates scope.Paragraphs with foreach; table paragraphs and paragraphs
                // with protected content are skipped, and the rest get Find replacement clipped to
                // scope.
                foreach (Microsoft.Office.Interop.Word.Paragraph paragraph in scope.Paragraphs)
                {
                    Microsoft.Office.Interop.Word.Range para = null;
                    try
                    {
                        para = paragraph.Range;
                        if (WordHelper.IsRangeInTable(para) || RangeContainsProtectedContent(para))
                        {
                            continue;
                        }

                        int start = Math.Max(scope.Start, para.Start);
                        int end = Math.Min(scope.End, para.End);
                        if (end <= start)
                        {
                            continue;
                        }

                        // The clipped duplicate gets its own try/finally so it is released right
                        // after its search, even if WordReplaceFind throws.
                        Microsoft.Office.Interop.Word.Range duplicatedRange = para.Duplicate;
                        try
                        {
                            duplicatedRange.SetRange(start, end);
                            // WordReplaceFind counts individual matches, so the total here is a
                            // match count and not a paragraph count.
                            totalReplaced += WordReplaceFind(duplicatedRange, pattern, replacement, wildcard);
                        }
                        finally
                        {
                            try { Marshal.ReleaseComObject(duplicatedRange); } catch { }
                        }
                    }
                    catch (Exception paraEx)
                    {
                        // A failing paragraph is logged and skipped, and the remaining paragraphs
                        // and Part B still run.
                        LogHelper.Warn("表格相交范围的正文 Find 替换失败，已跳过: " + paraEx.Message);
                    }
                    finally
                    {
                        if (para != null)
                        {
                            try { Marshal.ReleaseComObject(para); } catch { }
                        }
                    }
                }

                Microsoft.Office.Interop.Word.Tables tables = null;
                try
                {
                    // Part B enumerates every document table with foreach; each enumerated Table
                    // and Cell is released in the finally blocks below.
                    tables = doc.Tables;

                    foreach (Microsoft.Office.Interop.Word.Table table in tables)
                    {
                        Microsoft.Office.Interop.Word.Range tRange = null;
                        Microsoft.Office.Interop.Word.Cells cells = null;
                        try
                        {
                            tRange = table.Range;

                            // Tables entirely before or after scope are skipped with the same
                            // half-open test as the regex variant.
                            if (scope.Start >= tRange.End || scope.End <= tRange.Start)
                            {
                                continue;
                            }

                            cells = tRange.Cells;

                            foreach (Microsoft.Office.Interop.Word.Cell cell in cells)
                            {
                                Microsoft.Office.Interop.Word.Range cellRange = null;
                                try
                                {
                                    cellRange = cell.Range.Duplicate;

                                    // Ranges too short to hold the two-character cell end are
                                    // skipped before any key is recorded.
                                    if (cellRange.End - cellRange.Start < 2)
                                    {
                                        continue;
                                    }

                                    // The key uses the untrimmed cell extent, so the same cell
                                    // seen again is skipped before any search runs.
                                    string cellRangeKey = cellRange.Start.ToString() + ":" + cellRange.End.ToString();
                                    if (!seenTableCellRanges.Add(cellRangeKey))
                                    {
                                        continue;
                                    }

                                    // Trimming the end-of-cell characters keeps Find from matching
                                    // an empty cell as a range that includes the mark, as the
                                    // summary describes.
                                    cellRange.End -= 2;

                                    if (RangeContainsProtectedContent(cellRange))
                                    {
                                        continue;
                                    }

                                    // Clipping to scope limits Find to the selected part of the
                                    // cell; a cell entirely outside scope yields an empty overlap
                                    // and is skipped.
                                    int cellStart = Math.Max(scope.Start, cellRange.Start);
                                    int cellEnd = Math.Min(scope.End, cellRange.End);
                                    if (cellEnd <= cellStart)
                                    {
                                        continue;
                                    }

                                    cellRange.SetRange(cellStart, cellEnd);
                                    // Each cell's individual Find matches are added to the total.
                                    totalReplaced += WordReplaceFind(cellRange, pattern, replacement, wildcard);
                                }
                                catch (Exception cellEx)
                                {
                                    LogHelper.Warn("表格单元格 Find 替换失败，已跳过: " + cellEx.Message);
                                }
                                finally
                                {
                                    if (cellRange != null)
                                    {
                                        try { Marshal.ReleaseComObject(cellRange); } catch { }
                                    }
                                    if (cell != null)
                                    {
                                        try { Marshal.ReleaseComObject(cell); } catch { }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            if (cells != null)
                            {
                                try { Marshal.ReleaseComObject(cells); } catch { }
                            }
                            if (tRange != null)
                            {
                                try { Marshal.ReleaseComObject(tRange); } catch { }
                            }
                            if (table != null)
                            {
                                try { Marshal.ReleaseComObject(table); } catch { }
                            }
                        }
                    }
                }
                finally
                {
                    if (tables != null)
                    {
                        try { Marshal.ReleaseComObject(tables); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here are logged, and the matches counted before the failure are still
                // returned.
                LogHelper.Error("表格内 Find 替换失败: " + ex.Message, ex);
            }

            return totalReplaced;
        }

        /// <summary>
        /// 判断 pattern 是否应该使用 Word 通配符模式。
        /// 普通单字符符号（逗号、分号、冒号等）不被解释为字符集语法，
        /// 以保持 "所有逗号替换为冒号" 等场景下行为一致。
        /// </summary>
        private static bool ShouldUseWildcard(string pattern)
        {
            // A null or empty pattern disables wildcards.
            if (string.IsNullOrEmpty(pattern))
            {
                return false;
            }

            // A one-character pattern made of common punctuation or bracket characters, such as
            // ',' or '?', is always searched as a literal.
            if (pattern.Length == 1)
            {
                char c = pattern[0];
                if (c == ',' || c == ';' || c == ':' || c == '?' || c == '!' ||
                    c == '[' || c == ']' || c == '(' || c == ')' || c == '-' ||
                    c == '~' || c == '"' || c == '\'')
                {
                    return false;
                }
            }

            // Wildcard mode is turned on only when the pattern contains both the substrings "[[]"
            // and "[]]"; every other pattern, for example "a*b", is searched literally.
            if (pattern.Contains("[[]") && pattern.Contains("[]]"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces the pattern in the range's whole text with .NET Regex and, if anything changed,
        /// writes the new text back through WordHelper.TryReplaceRangeText; the result is 1 when
        /// the range was rewritten and 0 otherwise, never the number of matches.
        /// </summary>
        public static int WordReplaceRegex(Microsoft.Office.Interop.Word.Range range, string pattern, string replacement)
        {
            if (range == null)
            {
                return 0;
            }

            int replaceCount = 0;
            try
            {
                string text = range.Text;
                // An empty range text leaves nothing to replace.
                if (string.IsNullOrEmpty(text))
                {
                    return 0;
                }

                // A cheap check on quote characters runs before any regex work; see
                // ContainsPatternLiterals.
                if (!ContainsPatternLiterals(text, pattern))
                {
                    return 0;
                }

                try
                {
                    // Constructing the Regex checks the pattern; bad syntax raises
                    // ArgumentException, which is logged and yields 0.
                    var regex = new Regex(pattern, RegexOptions.None);
                }
                catch (ArgumentException argEx)
                {
                    LogHelper.Error("正则表达式无效：" + pattern + "，错误：" + argEx.Message);
                    return 0;
                }

                // The static Regex.Replace rewrites every match in one string, so three commas in
                // the text still lead to a single write to the range.
                string newText = Regex.Replace(text, pattern, replacement);
                // Ordinal comparison means that any character change, including a change in case
                // only, counts as a change worth writing.
                if (!string.Equals(text, newText, System.StringComparison.Ordinal) &&
                    WordHelper.TryReplaceRangeText(range, newText))
                {
                    replaceCount = 1;
                }
            }
            catch (Exception ex)
            {
                // Errors from reading the text or writing it back are logged, and the method
                // returns 0.
                LogHelper.Error("正则替换出错：" + ex.Message + "，模式：" + pattern + "，替换：" + replacement, ex);
            }

            return replaceCount;
        }

        /// <summary>
        /// 判断模式中是否包含文本中实际存在的字面量字符（如引号）。
        /// 如果模式中包含引号但文本中没有，跳过该范围，
        /// 这是一种性能优化，用于处理不会被替换的文本范围。
        /// </summary>
        private static bool ContainsPatternLiterals(string text, string pattern)
        {
            // An empty text or pattern returns false, which WordReplaceRegex treats as nothing to
            // replace.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern))
            {
                return false;
            }

            // A pattern with a straight double quote is ruled out only when the text has no
            // straight, left curly or right curly double quote; a pattern with straight quotes
            // against text holding only curly quotes still proceeds.
            if (pattern.Contains("\"") && !text.Contains("\"") &&
                !text.Contains('“') && !text.Contains('”'))
            {
                return false;
            }

            // A pattern with a curly double quote needs at least one curly double quote in the
            // text; straight quotes in the text do not count for this test.
            if (pattern.Contains('“') || pattern.Contains('”'))
            {
                if (!text.Contains('“') && !text.Contains('”'))
                {
                    return false;
                }
            }

            // Every other pattern passes: this filter can only rule a range out, never confirm a
            // match.
            return true;
        }

        /// <summary>
        /// Runs Word's Find with wdReplaceOne in a loop over the range, counting each replacement,
        /// and stops after 10000 replacements; when wildcard is true the pattern is read as Word
        /// wildcard syntax.
        /// </summary>
        public static int WordReplaceFind(Microsoft.Office.Interop.Word.Range range, string pattern, string replacement, bool wildcard = false)
        {
            if (range == null)
            {
                return 0;
            }

            int replaceCount = 0;
            Microsoft.Office.Interop.Word.Range searchRange = null;
            Microsoft.Office.Interop.Word.Find find = null;
            try
            {
                // rangeStart is a fixed lower bound, while rangeEnd is re-read from range on each
                // pass because Word ranges stretch or shrink as replacements change the text
                // length.
                int rangeStart = range.Start;
                int rangeEnd = range.End;

                // Find runs on a duplicate so the caller's range keeps its bounds while Execute
                // moves searchRange onto each match.
                searchRange = range.Duplicate;
                find = searchRange.Find;

                // Formatting criteria are cleared so that only text is matched and no formatting
                // is applied on replace.
                find.ClearFormatting();
                find.Replacement.ClearFormatting();

                find.Text = pattern;
                find.Replacement.Text = replacement;
                find.Forward = true;
                // wdFindStop keeps the search from wrapping around past the end of searchRange.
                find.Wrap = WdFindWrap.wdFindStop;
                find.MatchWildcards = wildcard;

                // The 10000 limit bounds the loop even if replacements keep producing new matches.
                while (replaceCount < 10000)
                {
                    rangeEnd = range.End;
                    // The loop stops when searchRange has slipped before the start of the target
                    // range or has reached its current end.
                    if (searchRange.Start < rangeStart || searchRange.Start >= rangeEnd)
                    {
                        break;
                    }

                    int matchStart = searchRange.Start;
                    // Each Execute replaces at most one match; false means no further match in
                    // searchRange.
                    if (!find.Execute(Replace: WdReplace.wdReplaceOne))
                    {
                        break;
                    }

                    replaceCount++;

                    // After a successful replace searchRange covers the inserted text, so its End
                    // is where the next search starts; for example a match at 40 replaced by "abc"
                    // leaves End at 43.
                    int newStart = searchRange.End;
                    // If the window did not move past the match start while a non-empty
                    // replacement was inserted, the start is forced one character forward so the
                    // same spot is not matched again.
                    if (newStart <= matchStart && !string.IsNullOrEmpty(replacement))
                    {
                        newStart = matchStart + 1;
                    }

                    rangeEnd = range.End;
                    // Searching ends once the next start reaches the current end of the target
                    // range.
                    if (newStart >= rangeEnd)
                    {
                        break;
                    }

                    // The search window is reset to cover the rest of the target range, from the
                    // new start to its current end.
                    searchRange.SetRange(newStart, rangeEnd);

                    // The previous Find is released and a fresh one is taken from the reset range,
                    // so every criterion must be set again below.
                    if (find != null)
                    {
                        try { Marshal.ReleaseComObject(find); }
                        catch { }
                        find = null;
                    }

                    find = searchRange.Find;
                    find.ClearFormatting();
                    find.Replacement.ClearFormatting();
                    find.Text = pattern;
                    find.Replacement.Text = replacement;
                    find.Forward = true;
                    find.Wrap = WdFindWrap.wdFindStop;
                    find.MatchWildcards = wildcard;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the pattern and wildcard flag, and the matches
                // replaced before the failure are still returned.
                LogHelper.Error($"Find 替换出错：{ex.Message}，模式：{pattern}，替换：{replacement}，通配符：{wildcard}", ex);
            }
            finally
            {
                // Formatting on the last Find is cleared before release, and every cleanup step
                // ignores its own errors.
                if (find != null)
                {
                    try
                    {
                        find.ClearFormatting();
                        find.Replacement.ClearFormatting();
                    }
                    catch { }
                    try { Marshal.ReleaseComObject(find); }
                    catch { }
                }
                if (searchRange != null)
                {
                    try { Marshal.ReleaseComObject(searchRange); }
                    catch { }
                }
            }

            return replaceCount;
        }

        /// <summary>
        /// 获取系统已安装的所有字体名称，常用字体优先
        /// </summary>
        /// <returns>系统字体名称列表 + 常用字体，常用字体优先置顶</returns>
        public static List<string> GetAvailableFonts()
        {
            // Installed font names come first from GetSystemFonts and are then reordered so that
            // the preferred fonts lead the list.
            return AddPreferredFonts(GetSystemFonts());
        }

        public static List<string> GetSystemFonts()
        {
            List<string> fontList = new List<string>();

            // Font families are enumerated through System.Drawing; a failure returns whatever was
            // collected so far, which may be an empty list.
            try
            {
                foreach (FontFamily family in FontFamily.Families)
                {
                    string name = family.Name;
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        fontList.Add(name);
                    }
                }
            }
            catch (Exception)
            {
            }

            return fontList;
        }

        /// <summary>
        /// Moves the installed preferred fonts to the top in the order of the array below and then
        /// removes case-insensitive duplicates; preferred fonts that are not installed are never
        /// added.
        /// </summary>
        public static List<string> AddPreferredFonts(List<string> fonts)
        {
            // A null input is treated as an empty list, so the result is then an empty list.
            if (fonts == null)
            {
                fonts = new List<string>();
            }

            string[] preferredFonts = new[]
            {
                "宋体", "小标宋体", "仿宋_GB2312", "黑体", "楷体_GB2312",
                "Times New Roman", "Arial", "Microsoft YaHei", "Open Sans",
                "SimSun", "SimHei", "Calibri", "Tahoma"
            };

            // Walking the array backwards and inserting each hit at index 0 leaves the hits in
            // forward array order; for example, with Arial and Calibri installed the list starts
            // Arial, Calibri.
            foreach (string preferredFont in Enumerable.Reverse(preferredFonts))
            {
                // Only the first case-insensitive match is moved, and it is re-inserted with the
                // spelling from the array.
                int existingIndex = fonts.FindIndex(f => string.Equals(f, preferredFont, StringComparison.OrdinalIgnoreCase));
                if (existingIndex >= 0)
                {
                    fonts.RemoveAt(existingIndex);
                    fonts.Insert(0, preferredFont);
                }
            }

            // Distinct keeps the first occurrence, so a later duplicate of a moved font drops out
            // while the entry at the top stays.
            return fonts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// 初始化常用转换字体列表（默认值，仅用于填充 Settings）
        /// </summary>
        public static readonly List<CommonFontConversion> CommonConversionFonts = new List<CommonFontConversion>
        {
            new CommonFontConversion 
            { 
                // Ids 1 to 5 are fixed here; AddCommonConversionFont gives a new entry the highest
                // existing id plus one, so an entry added after these defaults gets 6.
                Id = 1, 
                Name = "仿宋GB2312 → 仿宋", 
                SourceFont = "仿宋_GB2312", 
                TargetFont = "仿宋" 
            },
            new CommonFontConversion 
            { 
                Id = 2, 
                Name = "仿宋 → 仿宋GB2312", 
                SourceFont = "仿宋", 
                TargetFont = "仿宋_GB2312" 
            },
            new CommonFontConversion 
            { 
                Id = 3, 
                Name = "楷体GB2312 → 楷体", 
                SourceFont = "楷体_GB2312", 
                TargetFont = "楷体" 
            },
            new CommonFontConversion 
            { 
                Id = 4, 
                Name = "楷体 → 楷体GB2312", 
                SourceFont = "楷体", 
                TargetFont = "楷体_GB2312" 
            },
            new CommonFontConversion 
            { 
                Id = 5, 
                Name = "方正小标宋 → 黑体", 
                SourceFont = "方正小标宋", 
                TargetFont = "黑体" 
            }
        };

        /// <summary>
        /// 从 Settings 加载常用转换字体配置
        /// </summary>
        public static List<CommonFontConversion> LoadCommonConversionFontsFromSettings()
        {
            try
            {
                // The whole conversion list is stored as one JSON string in the user Settings.
                string json = Word.Properties.Settings.Default.CommonConversionFonts;
                
                // An empty setting is seeded with a copy of the defaults, which is also saved so
                // that later loads find stored data.
                if (string.IsNullOrEmpty(json))
                {
                    // 如果 Settings 中没有数据，初始化默认值
                    var defaults = new List<CommonFontConversion>(WordOperators.CommonConversionFonts);
                    WordOperators.SaveCommonConversionFontsToSettings(defaults);
                    return defaults;
                }
                
                // A JSON value that deserializes to null falls back to a fresh copy of the
                // defaults without saving it.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<CommonFontConversion>>(json) 
                       ?? new List<CommonFontConversion>(WordOperators.CommonConversionFonts);
            }
            catch (Exception)
            {
                // Any failure, including malformed JSON, returns a copy of the defaults and leaves
                // the stored value unchanged.
                return new List<CommonFontConversion>(WordOperators.CommonConversionFonts);
            }
        }

        /// <summary>
        /// 保存常用转换字体配置到 Settings
        /// </summary>
        public static void SaveCommonConversionFontsToSettings(List<CommonFontConversion> configs)
        {
            try
            {
                // Serialization and save errors are swallowed, so callers get no signal when the
                // settings were not written.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(configs);
                Word.Properties.Settings.Default.CommonConversionFonts = json;
                Word.Properties.Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 添加新的转换字体配置（最多 5 条，重复的不添加）
        /// </summary>
        public static (List<CommonFontConversion> configs, bool wasAdded) AddCommonConversionFont(
            string sourceFont, string targetFont)
        {
            // The list is re-read from Settings on every call, so it reflects the latest save.
            var currentConfigs = WordOperators.LoadCommonConversionFontsFromSettings();
            bool wasAdded = false;

            // 检查是否重复
            var existing = currentConfigs.FirstOrDefault(c =>
                c.SourceFont == sourceFont && c.TargetFont == targetFont);

            // Duplicates are matched on exact, case-sensitive source and target names; a duplicate
            // returns the current list with wasAdded false and nothing is saved.
            if (existing != null)
            {
                LogHelper.Info($"字体转换已存在: {sourceFont} → {targetFont}，无需添加");
                return (currentConfigs, wasAdded);
            }

            // 添加新配置
            var newConfig = new CommonFontConversion
            {
                Id = currentConfigs.Count > 0 ? currentConfigs.Max(c => c.Id) + 1 : 1,
                Name = $"{sourceFont}→{targetFont}",
                SourceFont = sourceFont,
                TargetFont = targetFont
            };

            // New entries go to the front, so the newest conversion is listed first.
            currentConfigs.Insert(0, newConfig);
            wasAdded = true;
            
            // 最多保留 5 条
            if (currentConfigs.Count > 5)
            {
                // Keeping the first five drops the oldest entries at the end; for example, adding
                // one entry to the five defaults leaves the new entry followed by defaults 1 to 4.
                currentConfigs = currentConfigs.Take(5).ToList();
            }
            
            // 保存到 Settings
            WordOperators.SaveCommonConversionFontsToSettings(currentConfigs);
            // The log records the addition even when the save above failed silently.
            LogHelper.Info($"新增字体转换: {sourceFont} → {targetFont}");
            
            return (currentConfigs, wasAdded);
        }

        /// <summary>
        /// 重置为默认值
        /// </summary>
        public static List<CommonFontConversion> ResetCommonConversionFontsToDefault()
        {
            try
            {
                // A copy of the defaults is saved and returned, so edits to the returned list do
                // not change CommonConversionFonts.
                var defaults = new List<CommonFontConversion>(WordOperators.CommonConversionFonts);
                WordOperators.SaveCommonConversionFontsToSettings(defaults);
                LogHelper.Info("常用字体转换配置已重置为默认值");
                return defaults;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"重置常用字体转换配置失败: {ex.Message}");
                return WordOperators.CommonConversionFonts;
            }
        }
    }
}
