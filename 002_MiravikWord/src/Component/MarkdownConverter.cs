/*
 * Converts a Word selection that holds Markdown text into native Word formatting in place.
 * ImportMarkdownAsHtml first rejects selections it cannot rebuild without loss, then ParseLines
 * turns the text into a flat or nested list of block models, deletes the selection and hands the
 * blocks to RenderBlocks at the old start position. The render helpers share one Range used as an
 * insertion cursor, kept collapsed at its end after each insertion, plus a ConversionContext that
 * counts inserted and skipped images and failed links for the final message. All edits are grouped
 * in one custom undo record, and a failure tries to put the original text back.
 */
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Range = Microsoft.Office.Interop.Word.Range;
using Table = Microsoft.Office.Interop.Word.Table;

namespace Miravik.Word.Component
{
    public static partial class MarkdownConverter
    {
        /// <summary>
        /// Word's COM boolean properties such as Font.Bold take -1 for true and 0 for false, so
        /// these are assigned rather than C# bools.
        /// </summary>
        private const int TrueValue = -1;
        private const int FalseValue = 0;
        /// <summary>
        /// One to six '#' signs, at least one whitespace, then the title; trailing spaces and
        /// closing '#' signs are dropped, so "## Title ##" gives level 2 and "Title", while
        /// "#Title" is not a heading.
        /// </summary>
        private static readonly Regex HeadingRegex = new Regex(@"^(#{1,6})\s+(.+?)\s*#*\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the leading indent, group 2 the marker ('-', '+', '*' or digits followed by
        /// '.' or ')'), group 3 the item text; a marker with no text after it does not match.
        /// </summary>
        private static readonly Regex ListRegex = new Regex(@"^(\s*)([-+*]|\d+[.)])\s+(.+)$", RegexOptions.Compiled);
        /// <summary>
        /// Needs at least two dash groups of three or more dashes separated by '|', so "|---|---|"
        /// matches but a one-column "|---|" does not; colons for alignment are accepted and
        /// ignored.
        /// </summary>
        private static readonly Regex TableSeparatorRegex = new Regex(@"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)+\|?\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Up to three leading spaces, then three or more of the same character '*', '-' or '_',
        /// with optional spaces between them, such as "- - -".
        /// </summary>
        private static readonly Regex ThematicBreakRegex = new Regex(@"^\s{0,3}((\*\s*){3,}|(-\s*){3,}|(_\s*){3,})$", RegexOptions.Compiled);

        public static void ImportMarkdownAsHtml(Document doc)
        {
            if (doc == null) return;
            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                InfoBox.ShowInfoBox("文档受保护，无法转换 Markdown。", "orange");
                return;
            }

            Application app = doc.Application;
            if (app == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 窗口。", "orange");
                return;
            }

            Selection selection = app.Selection;
            if (selection == null)
            {
                InfoBox.ShowInfoBox("未检测到活动 Word 选区。", "orange");
                return;
            }

            // A duplicate is taken so that deleting and measuring this range later does not move
            // the user's live selection object.
            Range sourceRange = selection.Range.Duplicate;
            string markdown = sourceRange.Text;
            // Every early exit below releases sourceRange itself because the finally block further
            // down only covers the conversion attempt.
            if (sourceRange.Start == sourceRange.End || string.IsNullOrWhiteSpace(markdown))
            {
                InfoBox.ShowInfoBox("请先选中要转换的 Markdown 文本。", "red");
                try
                {
                    Marshal.ReleaseComObject(sourceRange);
                }
                catch
                {
                }
                return;
            }

            // These checks all run before anything is deleted, since the conversion deletes the
            // selection and would lose tables, fields, links or shapes inside it.
            if (WordHelper.IsRangeInTable(sourceRange))
            {
                InfoBox.ShowInfoBox("Markdown 转换暂不支持表格内或包含表格的选区，请先在普通文本段落中执行。", "orange", 4000);
                try
                {
                    Marshal.ReleaseComObject(sourceRange);
                }
                catch
                {
                }
                return;
            }

            // A non-null reason means the selection holds fields, hyperlinks, equations or inline
            // shapes, or that one of those could not be read; either way nothing is changed.
            string renderBlockingReason = GetRenderBlockingReason(sourceRange);
            if (!string.IsNullOrEmpty(renderBlockingReason))
            {
                InfoBox.ShowInfoBox($"{renderBlockingReason}。渲染会重建选区，为保留原内容已取消操作；请仅选择待渲染的 Markdown 纯文本。", "orange", 6000);
                try
                {
                    Marshal.ReleaseComObject(sourceRange);
                }
                catch
                {
                }
                return;
            }

            if (HasFloatingShapes(sourceRange))
            {
                InfoBox.ShowInfoBox("选区包含浮动图形或文本框，转换会破坏原对象，已取消操作。", "orange", 4000);
                try
                {
                    Marshal.ReleaseComObject(sourceRange);
                }
                catch
                {
                }
                return;
            }

            // The start position is read before Delete, because after deletion the selection range
            // collapses and this is the only anchor for rendering, reselecting and restoring.
            int start = sourceRange.Start;
            // Parsing happens before any edit, so a selection with no renderable blocks leaves the
            // document untouched.
            List<MarkdownBlock> blocks = ParseBlocks(markdown);
            if (blocks.Count == 0)
            {
                InfoBox.ShowInfoBox("选区中没有可渲染的 Markdown 内容。", "orange");
                try
                {
                    Marshal.ReleaseComObject(sourceRange);
                }
                catch
                {
                }
                return;
            }

            // The context collects counts across all render calls and decides the colour and
            // wording of the result message.
            ConversionContext context = new ConversionContext(doc);
            Range renderedRange = null;
            // The saved ScreenUpdating value and the started flag let the finally block put the
            // application back exactly as far as it was changed.
            Application undoAppForFinally = doc.Application;
            bool oldScreenUpdating = true;
            bool undoRecordStarted = false;
            try
            {
                try
                {
                    oldScreenUpdating = undoAppForFinally.ScreenUpdating;
                }
                catch
                {
                }

                try
                {
                    // A custom undo record makes the deletion and every inserted piece undo as one
                    // step; if the call fails, conversion still proceeds without grouping.
                    undoAppForFinally.UndoRecord.StartCustomRecord("Markdown 转 Word 格式");
                    undoRecordStarted = true;
                }
                catch
                {
                }

                try
                {
                    // Turning off screen updating avoids redrawing after each of the many small
                    // insertions; the saved value is restored in finally.
                    undoAppForFinally.ScreenUpdating = false;
                }
                catch
                {
                }

                object missing = Type.Missing;
                // The Markdown source is removed first and the rendered content is then built in
                // the empty spot at the same position.
                sourceRange.Delete(ref missing, ref missing);

                object rangeStart = start;
                object rangeEnd = start;
                // An empty range at start acts as the insertion cursor; the render helpers grow
                // and collapse it so renderedRange.End tracks the end of the generated content.
                renderedRange = doc.Range(ref rangeStart, ref rangeEnd);
                RenderBlocks(blocks, renderedRange, context, 0);

                // The selection is moved over the generated content, from the saved start to
                // wherever rendering finished.
                selection.SetRange(start, renderedRange.End);
                InfoBox.ShowInfoBox(BuildResultMessage(context), context.HasWarnings ? "orange" : "blue");
            }
            catch (Exception ex)
            {
                try
                {
                    // The record is closed here and the flag cleared, so restoring text happens
                    // after the grouped record and finally does not end it a second time.
                    if (undoRecordStarted)
                    {
                        undoAppForFinally.UndoRecord.EndCustomRecord();
                        undoRecordStarted = false;
                    }
                }
                catch
                {
                }

                // If rendering failed before renderedRange existed, only the deletion happened and
                // the span to clear is empty; Math.Max keeps the end from falling before start.
                int renderedEnd = renderedRange == null ? start : Math.Max(start, renderedRange.End);
                // Restoring deletes whatever was partially rendered between start and renderedEnd
                // and reinserts the original Markdown string.
                bool restored = TryRestoreOriginalText(doc, selection, start, renderedEnd, markdown);
                InfoBox.ShowInfoBox(restored
                    ? "Markdown 转换失败，已恢复原文：" + ex.Message
                    : "Markdown 转换失败，且未能恢复原文：" + ex.Message, "red", 5000);
            }
            finally
            {
                try
                {
                    undoAppForFinally.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                }

                if (undoRecordStarted)
                {
                    try
                    {
                        undoAppForFinally.UndoRecord.EndCustomRecord();
                    }
                    catch
                    {
                    }
                }

                // Every COM reference taken here is released explicitly and release errors are
                // ignored, so cleanup never replaces the original outcome.
                if (renderedRange != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(renderedRange);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    Marshal.ReleaseComObject(sourceRange);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the top-level blocks for the whole text; ParseLines does the work and is called
        /// again for quote contents.
        /// </summary>
        private static List<MarkdownBlock> ParseBlocks(string markdown)
        {
            // Word range text ends paragraphs with '\r'; all line endings are turned into '\n' so
            // the parser only splits on one character.
            string normalized = (markdown ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            // Trailing newlines and '\a' characters are trimmed first so the final paragraph mark
            // does not produce an extra empty line; an empty input still yields one empty line,
            // which ParseLines skips.
            string[] lines = normalized.TrimEnd('\n', '\a').Split('\n');
            return ParseLines(lines, 0, lines.Length);
        }

        /// <summary>
        /// Collects counts of fields, hyperlinks, equations and inline shapes in the range into one
        /// message, or returns null when all four are zero.
        /// </summary>
        private static string GetRenderBlockingReason(Range range)
        {
            Fields fields = null;
            Hyperlinks hyperlinks = null;
            OMaths maths = null;
            InlineShapes inlineShapes = null;
            // currentCheck always names the collection being read, so an exception message says
            // which check failed.
            string currentCheck = "域";

            try
            {
                List<string> items = new List<string>();

                fields = range.Fields;
                int count = fields.Count;
                if (count > 0) items.Add(string.Format("域 {0} 个", count));

                currentCheck = "超链接";
                hyperlinks = range.Hyperlinks;
                count = hyperlinks.Count;
                if (count > 0) items.Add(string.Format("超链接 {0} 个", count));

                currentCheck = "公式";
                maths = range.OMaths;
                count = maths.Count;
                if (count > 0) items.Add(string.Format("公式 {0} 个", count));

                currentCheck = "图片、分隔线或嵌入对象";
                inlineShapes = range.InlineShapes;
                count = inlineShapes.Count;
                if (count > 0) items.Add(string.Format("图片、分隔线或嵌入对象 {0} 个", count));

                // For example two fields and one picture give the prefix followed by the two count
                // items joined with a semicolon.
                return items.Count == 0 ? null : "选区包含：" + string.Join("；", items);
            }
            catch (Exception ex)
            {
                // A read failure is logged and turned into a blocking reason, so an unreadable
                // collection stops the conversion instead of being treated as empty.
                LogHelper.Warn("Markdown 渲染检查" + currentCheck + "失败: " + ex.Message);
                return "无法读取选区中的" + currentCheck + "信息，暂不能确认转换是否安全";
            }
            finally
            {
                // The collections are released in reverse order of acquisition, each in its own
                // try so one failed release does not skip the rest.
                try
                {
                    if (inlineShapes != null) Marshal.ReleaseComObject(inlineShapes);
                }
                catch
                {
                }
                try
                {
                    if (maths != null) Marshal.ReleaseComObject(maths);
                }
                catch
                {
                }
                try
                {
                    if (hyperlinks != null) Marshal.ReleaseComObject(hyperlinks);
                }
                catch
                {
                }
                try
                {
                    if (fields != null) Marshal.ReleaseComObject(fields);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Scans lines[start..end) once, trying block kinds in a fixed order: fence, heading,
        /// thematic break, table, quote, list, then paragraph; the first match consumes its lines
        /// and the loop continues after them.
        /// </summary>
        private static List<MarkdownBlock> ParseLines(string[] lines, int start, int end)
        {
            List<MarkdownBlock> blocks = new List<MarkdownBlock>();
            int i = start;
            while (i < end)
            {
                string line = lines[i] ?? string.Empty;
                // Blank lines only separate blocks and are never stored.
                if (string.IsNullOrWhiteSpace(line))
                {
                    i++;
                    continue;
                }

                string fenceMarker;
                string language;
                if (IsFenceStart(line, out fenceMarker, out language))
                {
                    StringBuilder code = new StringBuilder();
                    i++;
                    // Lines between the fences are copied unparsed; an unclosed fence takes every
                    // remaining line as code.
                    while (i < end && !IsFenceEnd(lines[i], fenceMarker))
                    {
                        if (code.Length > 0) code.AppendLine();
                        code.Append(lines[i]);
                        i++;
                    }
                    // The closing fence line is skipped only when one was found.
                    if (i < end) i++;
                    blocks.Add(new CodeBlockModel { Text = code.ToString(), Language = language });
                    continue;
                }

                Match headingMatch = HeadingRegex.Match(line);
                if (headingMatch.Success)
                {
                    blocks.Add(new HeadingBlockModel
                    {
                        Level = headingMatch.Groups[1].Value.Length,
                        Text = headingMatch.Groups[2].Value
                    });
                    i++;
                    continue;
                }

                // Checked before lists, because a line such as "- - -" also matches ListRegex and
                // must become a break.
                if (ThematicBreakRegex.IsMatch(line))
                {
                    blocks.Add(new ThematicBreakBlockModel());
                    i++;
                    continue;
                }

                // A table needs a header line containing '|' directly followed by a separator
                // line; without the separator the line falls through to the other checks.
                if (i + 1 < end && line.Contains("|") && TableSeparatorRegex.IsMatch(lines[i + 1] ?? string.Empty))
                {
                    TableBlockModel table = new TableBlockModel();
                    table.Rows.Add(SplitTableRow(line));
                    // The header becomes row 0 and the separator line is skipped, so Rows never
                    // contains it.
                    i += 2;
                    // Body rows run until a blank line or a line without '|'; rows may have
                    // different cell counts.
                    while (i < end && !string.IsNullOrWhiteSpace(lines[i]) && lines[i].Contains("|"))
                    {
                        table.Rows.Add(SplitTableRow(lines[i]));
                        i++;
                    }
                    blocks.Add(table);
                    continue;
                }

                if (IsQuoteLine(line))
                {
                    List<string> quoteLines = new List<string>();
                    // Blank lines are kept inside the quote as empty lines, so a quote runs on
                    // across blank lines until a non-blank line without a leading '>'.
                    while (i < end && (IsQuoteLine(lines[i]) || string.IsNullOrWhiteSpace(lines[i])))
                    {
                        string quoteLine = lines[i] ?? string.Empty;
                        if (IsQuoteLine(quoteLine))
                        {
                            quoteLines.Add(StripQuoteMarker(quoteLine));
                        }
                        else
                        {
                            quoteLines.Add(string.Empty);
                        }
                        i++;
                    }

                    // The stripped lines are parsed again, so a quote can hold headings, lists,
                    // code and nested quotes.
                    blocks.Add(new QuoteBlockModel { Blocks = ParseLines(quoteLines.ToArray(), 0, quoteLines.Count) });
                    continue;
                }

                // Consecutive list lines form one ListBlockModel; any non-matching line, including
                // a blank one, ends it, and ordered and bullet items may mix.
                if (ListRegex.Match(line).Success)
                {
                    ListBlockModel list = new ListBlockModel();
                    while (i < end)
                    {
                        Match listMatch = ListRegex.Match(lines[i] ?? string.Empty);
                        if (!listMatch.Success) break;
                        string marker = listMatch.Groups[2].Value;
                        // A tab counts as four spaces and every two spaces add one level, capped
                        // at 8; for example four spaces or one tab give level 2.
                        string indent = listMatch.Groups[1].Value.Replace("\t", "    ");
                        list.Items.Add(new ListItemModel
                        {
                            Ordered = char.IsDigit(marker[0]),
                            Level = Math.Min(8, indent.Length / 2),
                            Text = listMatch.Groups[3].Value
                        });
                        i++;
                    }
                    blocks.Add(list);
                    continue;
                }

                List<string> paragraphLines = new List<string>();
                // A paragraph gathers following lines until a blank line or a line that
                // StartsNewBlock says would open another block.
                while (i < end && !string.IsNullOrWhiteSpace(lines[i]) && !StartsNewBlock(lines, i, end))
                {
                    paragraphLines.Add(lines[i]);
                    i++;
                }

                // Guarantees the loop advances at least one line, so the outer while cannot spin
                // on the same index.
                if (paragraphLines.Count == 0)
                {
                    paragraphLines.Add(line);
                    i++;
                }

                // Lines are joined with '\n', which RenderInlineText later turns into manual line
                // breaks inside one Word paragraph.
                blocks.Add(new ParagraphBlockModel { Text = string.Join("\n", paragraphLines) });
            }

            return blocks;
        }

        /// <summary>
        /// Mirrors the block checks of ParseLines so a paragraph stops exactly where ParseLines
        /// would recognise another block.
        /// </summary>
        private static bool StartsNewBlock(string[] lines, int index, int end)
        {
            string line = lines[index] ?? string.Empty;
            if (HeadingRegex.IsMatch(line) || ListRegex.IsMatch(line) || ThematicBreakRegex.IsMatch(line) || IsQuoteLine(line))
                return true;

            string marker;
            string language;
            if (IsFenceStart(line, out marker, out language))
                return true;

            if (index + 1 < end && line.Contains("|") && TableSeparatorRegex.IsMatch(lines[index + 1] ?? string.Empty))
                return true;

            return false;
        }

        /// <summary>
        /// Accepts a line whose trimmed form starts with three backticks or tildes; fence is the
        /// full run of that character and language is the rest, so "````cs" gives "````" and "cs".
        /// </summary>
        private static bool IsFenceStart(string line, out string fence, out string language)
        {
            string trimmed = (line ?? string.Empty).TrimStart();
            if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
            {
                char marker = trimmed[0];
                int count = 0;
                while (count < trimmed.Length && trimmed[count] == marker) count++;
                fence = new string(marker, count);
                language = trimmed.Substring(count).Trim();
                return count >= 3;
            }

            fence = null;
            language = null;
            return false;
        }

        /// <summary>
        /// A line closes the block when its trimmed form starts with the opening fence, so a longer
        /// fence closes it too and text after the fence is ignored.
        /// </summary>
        private static bool IsFenceEnd(string line, string fence)
        {
            return !string.IsNullOrEmpty(fence) && (line ?? string.Empty).TrimStart().StartsWith(fence, StringComparison.Ordinal);
        }

        private static bool IsQuoteLine(string line)
        {
            return (line ?? string.Empty).TrimStart().StartsWith(">", StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes the first '&gt;' and at most one following space; callers pass only lines for
        /// which IsQuoteLine is true, so index 1 is always valid.
        /// </summary>
        private static string StripQuoteMarker(string line)
        {
            string trimmed = (line ?? string.Empty).TrimStart();
            trimmed = trimmed.Substring(1);
            return trimmed.StartsWith(" ", StringComparison.Ordinal) ? trimmed.Substring(1) : trimmed;
        }

        /// <summary>
        /// Splits a table line into trimmed cells on unescaped '|', removing one optional outer
        /// pipe at each end.
        /// </summary>
        private static List<string> SplitTableRow(string line)
        {
            string raw = (line ?? string.Empty).Trim();
            if (raw.StartsWith("|", StringComparison.Ordinal)) raw = raw.Substring(1);
            if (raw.EndsWith("|", StringComparison.Ordinal)) raw = raw.Substring(0, raw.Length - 1);

            List<string> cells = new List<string>();
            StringBuilder current = new StringBuilder();
            bool escape = false;
            // A backslash makes the next character literal and is itself dropped, so "| a \| b | c
            // |" yields "a | b" and "c".
            foreach (char c in raw)
            {
                if (escape)
                {
                    current.Append(c);
                    escape = false;
                }
                else if (c == '\\')
                {
                    escape = true;
                }
                else if (c == '|')
                {
                    cells.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            // A backslash at the very end has nothing to escape and is kept as text.
            if (escape) current.Append('\\');
            cells.Add(current.ToString().Trim());
            return cells;
        }

        /// <summary>
        /// Each item becomes its own paragraph with Word's default numbering or bullet applied to
        /// it, then one extra paragraph mark closes the list.
        /// </summary>
        private static void RenderList(ListBlockModel list, Range range, ConversionContext context)
        {
            foreach (ListItemModel item in list.Items)
            {
                // The item's start is captured before inserting so the paragraph just written can
                // be addressed after the cursor has moved past it.
                int start = range.End;
                RenderInlineText(item.Text, range, context, InlineFormat.Default);
                InsertParagraphMark(range);

                Range itemRange = null;
                try
                {
                    object rangeStart = start;
                    object rangeEnd = range.End;
                    itemRange = range.Document.Range(ref rangeStart, ref rangeEnd);

                    if (item.Ordered)
                    {
                        object missing = Type.Missing;
                        itemRange.ListFormat.ApplyNumberDefault(ref missing);
                    }
                    else
                    {
                        object missing = Type.Missing;
                        itemRange.ListFormat.ApplyBulletDefault(ref missing);
                    }

                    // Word list levels are 1-based while the model's levels are 0 to 8, so level 0
                    // maps to 1 and the cap of 8 maps to 9.
                    itemRange.ListFormat.ListLevelNumber = item.Level + 1;
                    // Indent grows 18 points per level with an 18-point hanging first line, so
                    // level 2 sits at 54 points and its marker at 36.
                    itemRange.ParagraphFormat.LeftIndent = 18 + item.Level * 18;
                    itemRange.ParagraphFormat.FirstLineIndent = -18;
                }
                finally
                {
                    try
                    {
                        Marshal.ReleaseComObject(itemRange);
                    }
                    catch
                    {
                    }
                }
            }
            InsertParagraphMark(range);
        }

        /// <summary>
        /// Builds a Word table sized by row count and the widest row; rows with fewer cells leave
        /// the remaining cells empty, and the first row is styled as a header.
        /// </summary>
        private static void RenderTable(TableBlockModel table, Range range, ConversionContext context)
        {
            int columns = table.Rows.Select(row => row.Count).DefaultIfEmpty(0).Max();
            // With no cells at all nothing is inserted, not even the trailing paragraph mark.
            if (columns == 0) return;

            Table markdownTable = null;
            try
            {
                object missing = Type.Missing;
                // The table replaces the collapsed cursor position.
                markdownTable = range.Document.Tables.Add(range, table.Rows.Count, columns, ref missing, ref missing);
                markdownTable.Borders.Enable = 1;
                Range firstRange = markdownTable.Range;
                Cell cell = null;
                Range cellRange = null;
                Row row = null;
                Range rowRange = null;
                try
                {
                    // The whole table gets one font first; per-cell inline formatting afterwards
                    // sets bold, italic and strike but not the font name.
                    firstRange.Font.Name = "宋体";
                    firstRange.Font.Size = 10.5f;

                    for (int r = 0; r < table.Rows.Count; r++)
                    {
                        for (int c = 0; c < table.Rows[r].Count; c++)
                        {
                            try
                            {
                                cell = markdownTable.Cell(r + 1, c + 1);
                                cellRange = cell.Range;
                                // Pulling the end back by one excludes the end-of-cell marker, so
                                // inserted text lands inside the cell.
                                cellRange.End = cellRange.End - 1;
                                RenderInlineText(table.Rows[r][c], cellRange, context, InlineFormat.Default);
                            }
                            finally
                            {
                                try
                                {
                                    Marshal.ReleaseComObject(cellRange);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    Marshal.ReleaseComObject(cell);
                                }
                                catch
                                {
                                }
                                cell = null;
                                cellRange = null;
                            }
                        }

                        // The header is bolded after its cells are filled, because
                        // ApplyInlineFormat sets Bold to false on default text and would otherwise
                        // undo it.
                        if (r == 0)
                        {
                            try
                            {
                                row = markdownTable.Rows[1];
                                rowRange = row.Range;
                                rowRange.Font.Bold = TrueValue;
                                rowRange.Shading.BackgroundPatternColor = WdColor.wdColorGray10;
                            }
                            finally
                            {
                                try
                                {
                                    Marshal.ReleaseComObject(rowRange);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    Marshal.ReleaseComObject(row);
                                }
                                catch
                                {
                                }
                                row = null;
                                rowRange = null;
                            }
                        }
                    }

                    // AutoFit runs after all text is in so column widths follow the content.
                    markdownTable.AutoFitBehavior(WdAutoFitBehavior.wdAutoFitContent);
                    // The cursor is moved to the end of the table range so the following paragraph
                    // mark and blocks come after the table.
                    range.SetRange(firstRange.End, firstRange.End);
                }
                finally
                {
                    try
                    {
                        Marshal.ReleaseComObject(firstRange);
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
                    Marshal.ReleaseComObject(markdownTable);
                }
                catch
                {
                }
            }
            InsertParagraphMark(range);
        }

        /// <summary>
        /// Writes an optional language label paragraph and the code lines, then formats everything
        /// from the saved start to the cursor as one block.
        /// </summary>
        private static void RenderCodeBlock(CodeBlockModel code, Range range)
        {
            int start = range.End;
            // The label gets its own bold paragraph only when a language was given after the
            // opening fence.
            if (!string.IsNullOrWhiteSpace(code.Language))
            {
                Range languageRange = InsertText(range, code.Language);
                try
                {
                    languageRange.Font.Bold = TrueValue;
                    languageRange.Font.Color = WdColor.wdColorGray50;
                }
                finally
                {
                    try
                    {
                        Marshal.ReleaseComObject(languageRange);
                    }
                    catch
                    {
                    }
                }
                InsertParagraphMark(range);
            }

            // Code lines were joined with AppendLine, and InsertText turns those line breaks into
            // paragraph marks, so each code line becomes its own paragraph.
            InsertTextAndRelease(range, code.Text ?? string.Empty);
            InsertParagraphMark(range);

            // The block range spans label, code and final mark, so font, indent and shading cover
            // all of them.
            Range blockRange = null;
            try
            {
                object rangeStart = start;
                object rangeEnd = range.End;
                blockRange = range.Document.Range(ref rangeStart, ref rangeEnd);
                blockRange.Font.Name = "Consolas";
                blockRange.Font.Size = 9;
                blockRange.Font.Color = WdColor.wdColorGray80;
                blockRange.ParagraphFormat.LeftIndent = 12;
                blockRange.Shading.BackgroundPatternColor = WdColor.wdColorGray05;
            }
            finally
            {
                try
                {
                    Marshal.ReleaseComObject(blockRange);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Scans text left to right, buffering plain characters and flushing them before each
        /// special span; emphasis is handled by recursing with a copied InlineFormat, which as a
        /// struct leaves the caller's format unchanged.
        /// </summary>
        private static void RenderInlineText(string text, Range range, ConversionContext context, InlineFormat format)
        {
            if (string.IsNullOrEmpty(text)) return;
            int i = 0;
            StringBuilder plain = new StringBuilder();
            while (i < text.Length)
            {
                // Only characters listed in IsEscapable can be escaped; any other backslash stays
                // as plain text.
                if (text[i] == '\\' && i + 1 < text.Length && IsEscapable(text[i + 1]))
                {
                    plain.Append(text[i + 1]);
                    i += 2;
                    continue;
                }

                // A '\n' from a multi-line paragraph becomes a vertical tab, Word's manual line
                // break, keeping the lines in one paragraph.
                if (text[i] == '\n')
                {
                    FlushPlainText(plain, range, format);
                    InsertTextAndRelease(range, "\v");
                    i++;
                    continue;
                }

                InlineLinkModel link;
                int consumed;
                // Links and images are tried before code spans and emphasis, so markers inside the
                // brackets are not parsed as formatting.
                if (TryReadImageOrLink(text, i, out link, out consumed))
                {
                    FlushPlainText(plain, range, format);
                    if (link.IsImage)
                    {
                        InsertImage(link, range, context);
                    }
                    else
                    {
                        InsertHyperlink(link, range, context, format);
                    }
                    i += consumed;
                    continue;
                }

                string content;
                // Code span content is inserted as-is without recursion, so '*' or '_' inside
                // backticks stays literal.
                if (TryReadDelimited(text, i, "`", out content, out consumed))
                {
                    FlushPlainText(plain, range, format);
                    InlineFormat codeFormat = format;
                    codeFormat.Code = true;
                    Range inline = InsertText(range, content);
                    try
                    {
                        ApplyInlineFormat(inline, codeFormat);
                    }
                    finally
                    {
                        try
                        {
                            Marshal.ReleaseComObject(inline);
                        }
                        catch
                        {
                        }
                    }
                    i += consumed;
                    continue;
                }

                // Longer delimiters are tried first, so "***x***" becomes bold italic rather than
                // an italic span around '**'.
                if (TryReadDelimited(text, i, "***", out content, out consumed) || TryReadDelimited(text, i, "___", out content, out consumed))
                {
                    FlushPlainText(plain, range, format);
                    // The copy adds the new flags on top of the enclosing ones, so bold inside
                    // strike keeps both.
                    InlineFormat nextFormat = format;
                    nextFormat.Bold = true;
                    nextFormat.Italic = true;
                    RenderInlineText(content, range, context, nextFormat);
                    i += consumed;
                    continue;
                }

                if (TryReadDelimited(text, i, "**", out content, out consumed) || TryReadDelimited(text, i, "__", out content, out consumed))
                {
                    FlushPlainText(plain, range, format);
                    InlineFormat nextFormat = format;
                    nextFormat.Bold = true;
                    RenderInlineText(content, range, context, nextFormat);
                    i += consumed;
                    continue;
                }

                if (TryReadDelimited(text, i, "~~", out content, out consumed))
                {
                    FlushPlainText(plain, range, format);
                    InlineFormat nextFormat = format;
                    nextFormat.Strike = true;
                    RenderInlineText(content, range, context, nextFormat);
                    i += consumed;
                    continue;
                }

                if (TryReadDelimited(text, i, "*", out content, out consumed) || TryReadDelimited(text, i, "_", out content, out consumed))
                {
                    FlushPlainText(plain, range, format);
                    InlineFormat nextFormat = format;
                    nextFormat.Italic = true;
                    RenderInlineText(content, range, context, nextFormat);
                    i += consumed;
                    continue;
                }

                // A delimiter without a matching close falls through to here and is kept as
                // literal text.
                plain.Append(text[i]);
                i++;
            }
            FlushPlainText(plain, range, format);
        }

        /// <summary>
        /// Finds delimiter at start and its next occurrence; for "**ab**" at 0 with "**", the close
        /// is at 4, content is "ab" and consumed is 6.
        /// </summary>
        private static bool TryReadDelimited(string text, int start, string delimiter, out string content, out int consumed)
        {
            content = null;
            consumed = 0;
            // The delimiter must be followed by at least one more character, otherwise there is no
            // room for content.
            if (start + delimiter.Length >= text.Length || !text.Substring(start).StartsWith(delimiter, StringComparison.Ordinal))
                return false;
            int end = text.IndexOf(delimiter, start + delimiter.Length, StringComparison.Ordinal);
            // An immediately repeated delimiter, which would give empty content, is rejected.
            if (end <= start + delimiter.Length) return false;
            content = text.Substring(start + delimiter.Length, end - start - delimiter.Length);
            consumed = end + delimiter.Length - start;
            return true;
        }

        /// <summary>
        /// Parses "[text](target)" or "![text](target)" starting at start; the first ']' ends the
        /// text and the first ')' after it ends the target, so a target cannot contain ')'.
        /// </summary>
        private static bool TryReadImageOrLink(string text, int start, out InlineLinkModel link, out int consumed)
        {
            link = null;
            consumed = 0;

            // A '!' not followed by '[' is not an image, and the next check then rejects it
            // because it is not '['.
            bool image = text[start] == '!' && start + 1 < text.Length && text[start + 1] == '[';
            int textStart = image ? start + 2 : start + 1;
            if (!image && text[start] != '[') return false;

            int textEnd = text.IndexOf(']', textStart);
            // The ']' must be followed directly by '(' or the brackets are treated as plain text.
            if (textEnd < 0 || textEnd + 1 >= text.Length || text[textEnd + 1] != '(') return false;
            int urlEnd = text.IndexOf(')', textEnd + 2);
            if (urlEnd < 0) return false;

            string target = text.Substring(textEnd + 2, urlEnd - textEnd - 2).Trim();
            string title = null;
            // A quoted title after a space is split off: for the target a.png "Tip" the space is
            // at 5, the title becomes Tip and the URL a.png.
            int space = target.IndexOf(" \"", StringComparison.Ordinal);
            if (space > 0 && target.EndsWith("\"", StringComparison.Ordinal))
            {
                title = target.Substring(space + 2, target.Length - space - 3);
                target = target.Substring(0, space).Trim();
            }

            link = new InlineLinkModel
            {
                IsImage = image,
                Text = text.Substring(textStart, textEnd - textStart),
                Url = target,
                Title = title
            };
            // consumed covers everything through the closing ')', so the caller resumes right
            // after the link.
            consumed = urlEnd + 1 - start;
            return true;
        }

        private static bool IsEscapable(char c)
        {
            return "\\`*_{}[]()#+-.!|>~".IndexOf(c) >= 0;
        }

        /// <summary>
        /// Writes the buffered plain text with the current format and empties the buffer; an empty
        /// buffer inserts nothing.
        /// </summary>
        private static void FlushPlainText(StringBuilder text, Range range, InlineFormat format)
        {
            if (text.Length == 0) return;
            Range inline = InsertText(range, text.ToString());
            try
            {
                ApplyInlineFormat(inline, format);
            }
            finally
            {
                try
                {
                    Marshal.ReleaseComObject(inline);
                }
                catch
                {
                }
            }
            text.Clear();
        }

        private static void InsertHyperlink(InlineLinkModel link, Range range, ConversionContext context, InlineFormat format)
        {
            // With empty link text the URL itself is shown.
            string displayText = string.IsNullOrWhiteSpace(link.Text) ? link.Url : link.Text;
            Range linkRange = InsertText(range, displayText);
            try
            {
                ApplyInlineFormat(linkRange, format);
                // A link without a URL stays as formatted plain text; the return still runs the
                // finally release.
                if (string.IsNullOrWhiteSpace(link.Url)) return;

                object anchor = linkRange;
                object address = link.Url;
                object subAddress = Type.Missing;
                object screenTip = string.IsNullOrWhiteSpace(link.Title) ? Type.Missing : link.Title;
                object textToDisplay = displayText;
                range.Document.Hyperlinks.Add(anchor, ref address, ref subAddress, ref screenTip, ref textToDisplay, Type.Missing);
            }
            catch
            {
                // Any failure, including one from Hyperlinks.Add, leaves the display text in place
                // as plain text and is counted for the warning message.
                context.UnsupportedItems++;
            }
            finally
            {
                try
                {
                    Marshal.ReleaseComObject(linkRange);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Inserts a local picture at the cursor; when no file can be resolved or insertion fails,
        /// bracketed placeholder text is written instead and the image is counted as skipped.
        /// </summary>
        private static void InsertImage(InlineLinkModel link, Range range, ConversionContext context)
        {
            string imagePath = ResolveImagePath(link.Url, context.Document);
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                InsertTextAndRelease(range, "[图片未插入：" + (string.IsNullOrWhiteSpace(link.Text) ? link.Url : link.Text) + "]");
                context.SkippedImages++;
                return;
            }

            try
            {
                InlineShape shape = null;
                try
                {
                    // The picture is embedded in the document rather than linked to the file.
                    shape = range.InlineShapes.AddPicture(imagePath, false, true, range);
                }
                finally
                {
                    if (shape != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(shape);
                        }
                        catch
                        {
                        }
                    }
                }
                Range afterImage = range;
                object collapseEnd = WdCollapseDirection.wdCollapseEnd;
                afterImage.Collapse(ref collapseEnd);
                context.InsertedImages++;
            }
            catch
            {
                InsertTextAndRelease(range, "[图片插入失败：" + Path.GetFileName(imagePath) + "]");
                context.SkippedImages++;
            }
        }

        /// <summary>
        /// Returns an existing local file path for the image target, or null; remote URLs are never
        /// fetched.
        /// </summary>
        private static string ResolveImagePath(string url, Document document)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            Uri uri;
            // An absolute URI counts only when it is a file URI pointing at an existing file, so
            // http and https targets return null.
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return uri.IsFile && File.Exists(uri.LocalPath) ? uri.LocalPath : null;
            }
            if (Path.IsPathRooted(url) && File.Exists(url)) return url;

            try
            {
                // Relative targets are resolved against the document's folder with '/' turned into
                // the platform separator; an unsaved document has an empty Path and gets null.
                if (!string.IsNullOrWhiteSpace(document.Path))
                {
                    string candidate = Path.Combine(document.Path, url.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Clamps the level to 1 to 6 and returns the matching built-in heading style.
        /// </summary>
        private static object GetHeadingStyle(int level)
        {
            switch (Math.Max(1, Math.Min(6, level)))
            {
                case 1: return WdBuiltinStyle.wdStyleHeading1;
                case 2: return WdBuiltinStyle.wdStyleHeading2;
                case 3: return WdBuiltinStyle.wdStyleHeading3;
                case 4: return WdBuiltinStyle.wdStyleHeading4;
                case 5: return WdBuiltinStyle.wdStyleHeading5;
                default: return WdBuiltinStyle.wdStyleHeading6;
            }
        }

        /// <summary>
        /// Appends text at the cursor and returns a new range over exactly the inserted text, which
        /// the caller must release; the cursor is left collapsed after the text.
        /// </summary>
        private static Range InsertText(Range range, string text)
        {
            // For empty text a collapsed range at the cursor is returned, so callers can format
            // and release it the same way.
            if (string.IsNullOrEmpty(text))
            {
                return range.Document.Range(range.End, range.End);
            }

            // Newlines become '\r' paragraph marks, so multi-line text creates separate Word
            // paragraphs.
            string normalized = text.Replace("\r\n", "\r").Replace("\n", "\r");
            int start = range.End;
            range.InsertAfter(normalized);
            // The inserted span is computed from the normalized string's length, which assumes one
            // document position per character.
            int end = start + normalized.Length;
            Range inserted = range.Document.Range(start, end);
            // Collapsing to the end keeps the shared range acting as a cursor for the next
            // insertion.
            range.SetRange(end, end);
            return inserted;
        }

        private static void InsertParagraphMark(Range range)
        {
            InsertTextAndRelease(range, "\r");
        }

        /// <summary>
        /// Inserts text when the caller does not need the inserted range, releasing it at once.
        /// </summary>
        private static void InsertTextAndRelease(Range range, string text)
        {
            Range inserted = InsertText(range, text);
            try
            {
            }
            finally
            {
                try
                {
                    Marshal.ReleaseComObject(inserted);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sets bold, italic and strike on every call, both on and off, so new text does not carry
        /// over formatting from the text before it.
        /// </summary>
        private static void ApplyInlineFormat(Range range, InlineFormat format)
        {
            if (range == null) return;
            range.Font.Bold = format.Bold ? TrueValue : FalseValue;
            range.Font.Italic = format.Italic ? TrueValue : FalseValue;
            range.Font.StrikeThrough = format.Strike ? TrueValue : FalseValue;
            // Code formatting only adds font and shading; nothing here removes them when Code is
            // false.
            if (format.Code)
            {
                range.Font.Name = "Consolas";
                range.Font.Size = 9;
                range.Shading.BackgroundPatternColor = WdColor.wdColorGray05;
            }
        }

        /// <summary>
        /// Removes the partial output between start and renderedEnd, reinserts the original text
        /// and selects it; any COM error makes it return false.
        /// </summary>
        private static bool TryRestoreOriginalText(Document doc, Selection selection, int start, int renderedEnd, string originalText)
        {
            try
            {
                object rangeStart = start;
                object rangeEnd = renderedEnd;
                Range partial = doc.Range(ref rangeStart, ref rangeEnd);
                try
                {
                    object missing = Type.Missing;
                    partial.Delete(ref missing, ref missing);
                    rangeStart = start;
                    rangeEnd = start;
                    // A fresh collapsed range is created at start because the deleted range's
                    // position is no longer reliable for insertion.
                    Range restoreRange = doc.Range(ref rangeStart, ref rangeEnd);
                    try
                    {
                        restoreRange.InsertAfter(originalText ?? string.Empty);
                    }
                    finally
                    {
                        try
                        {
                            Marshal.ReleaseComObject(restoreRange);
                        }
                        catch
                        {
                        }
                    }
                    // The selection length follows the original string, so the user sees the
                    // restored text selected.
                    selection.SetRange(start, start + originalText.Length);
                    return true;
                }
                finally
                {
                    try
                    {
                        Marshal.ReleaseComObject(partial);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports whether the range has floating shapes; a failure to read ShapeRange is treated
        /// as having none.
        /// </summary>
        private static bool HasFloatingShapes(Range range)
        {
            if (range == null) return false;
            try
            {
                return range.ShapeRange.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the success message with one extra line for each non-zero counter.
        /// </summary>
        private static string BuildResultMessage(ConversionContext context)
        {
            List<string> parts = new List<string> { "Markdown 已转换为 Word 原生格式。" };
            if (context.InsertedImages > 0) parts.Add("已插入图片 " + context.InsertedImages + " 张。");
            if (context.SkippedImages > 0) parts.Add("跳过图片 " + context.SkippedImages + " 张（仅支持本地图片）。");
            if (context.UnsupportedItems > 0) parts.Add("有 " + context.UnsupportedItems + " 处链接或内容未能完整处理。");
            return string.Join(Environment.NewLine, parts);
        }

        /// <summary>
        /// Common base for parsed blocks; the concrete type alone tells the renderer what to build.
        /// </summary>
        private abstract class MarkdownBlock
        {
        }

        /// <summary>
        /// Level is the number of '#' signs, from 1 to 6, and Text has the markers removed.
        /// </summary>
        private sealed class HeadingBlockModel : MarkdownBlock
        {
            public int Level { get; set; }
            public string Text { get; set; }
        }

        private sealed class ParagraphBlockModel : MarkdownBlock
        {
            public string Text { get; set; }
        }

        /// <summary>
        /// Holds the blocks parsed from the quote's lines with their '&gt;' markers stripped.
        /// </summary>
        private sealed class QuoteBlockModel : MarkdownBlock
        {
            public List<MarkdownBlock> Blocks { get; set; }
        }

        /// <summary>
        /// Items are kept flat in source order; nesting is expressed only through each item's
        /// Level.
        /// </summary>
        private sealed class ListBlockModel : MarkdownBlock
        {
            public List<ListItemModel> Items { get; private set; }
            public ListBlockModel()
            {
                Items = new List<ListItemModel>();
            }
        }

        private sealed class ListItemModel
        {
            public bool Ordered { get; set; }
            /// <summary>
            /// Level ranges from 0 to 8, derived from the indent width.
            /// </summary>
            public int Level { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Each row is a list of cell strings; row 0 is the header and rows can differ in length.
        /// </summary>
        private sealed class TableBlockModel : MarkdownBlock
        {
            public List<List<string>> Rows { get; private set; }
            public TableBlockModel()
            {
                Rows = new List<List<string>>();
            }
        }

        /// <summary>
        /// Text holds the lines between the fences joined by line breaks; Language is the text
        /// after the opening fence and may be empty.
        /// </summary>
        private sealed class CodeBlockModel : MarkdownBlock
        {
            public string Text { get; set; }
            public string Language { get; set; }
        }

        private sealed class ThematicBreakBlockModel : MarkdownBlock
        {
        }

        /// <summary>
        /// Carries a parsed link or image; Url is the target with any quoted title removed.
        /// </summary>
        private sealed class InlineLinkModel
        {
            public bool IsImage { get; set; }
            public string Text { get; set; }
            public string Url { get; set; }
            /// <summary>
            /// Null unless the target ended with a quoted title; used as the hyperlink's screen
            /// tip.
            /// </summary>
            public string Title { get; set; }
        }

        /// <summary>
        /// A value type, so each recursive render call gets its own copy and adding flags never
        /// alters the caller's format.
        /// </summary>
        private struct InlineFormat
        {
            public bool Bold;
            public bool Italic;
            public bool Strike;
            public bool Code;
            /// <summary>
            /// All flags false, meaning plain text.
            /// </summary>
            public static InlineFormat Default => default(InlineFormat);
        }

        /// <summary>
        /// Shared by every render call of one conversion; it supplies the document for resolving
        /// relative image paths and accumulates counters for the result message.
        /// </summary>
        private sealed class ConversionContext
        {
            public ConversionContext(Document document)
            {
                Document = document;
            }
            public Document Document { get; private set; }
            public int InsertedImages { get; set; }
            public int SkippedImages { get; set; }
            public int UnsupportedItems { get; set; }
            /// <summary>
            /// Skipped images or failed links switch the final message to the warning colour.
            /// </summary>
            public bool HasWarnings { get { return SkippedImages > 0 || UnsupportedItems > 0; } }
        }
    }
}
