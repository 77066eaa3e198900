// Part of OfficeHost, the stand-in for Microsoft Word (a Windows-only host program): the script
// commands of a Word document — type a paragraph, select paragraphs or text, add a table, set a
// paragraph's style — done through the Word object model as a user's edits would be, and the
// print-out of the document (each paragraph with its style and format, tables as rows).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Word = Microsoft.Office.Interop.Word;

namespace OfficeHost.Script
{
    /// <summary>
    /// Runs Word script commands against the active document and echoes a line for each to output;
    /// TryRun returns false for a command it does not know. The commands go through the Word object
    /// model. "type" and "table" append at the end through TypeParagraph and AddTable, each of
    /// which first makes sure the last paragraph is empty, and the selection commands set
    /// app.Selection. TypedEmpty records, per document, the text left by an empty "type", so the
    /// next "type" adds a new paragraph instead of writing into that one. Print lists paragraphs,
    /// then each table once at its first paragraph, then headers, footers and shapes.
    /// </summary>
    internal static class WordCommands
    {
        public static bool TryRun(Word.Application app, string command, string rest, TextWriter output)
        {
            Word.Document doc = app.ActiveDocument;
            List<string> words = ScriptValues.Split(rest);
            switch (command)
            {
                case "type":
                    {
                        // ^l and ^m are Word's marks for a manual line break and a page break.
                        string text = Unquote(rest).Replace("^l", "\v").Replace("^m", "\f");
                        Word.Paragraph p = TypeParagraph(doc, text);
                        output.WriteLine("  ¶" + IndexOf(doc, p) + " ← " + text);
                        return true;
                    }
                case "selectpara":
                    {
                        string arg = words.FirstOrDefault() ?? throw new ArgumentException("用法: selectpara N[-M]");
                        string[] parts = arg.Split('-');
                        int first = int.Parse(parts[0], CultureInfo.InvariantCulture);
                        int last = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : first;
                        Word.Paragraphs ps = doc.Paragraphs;
                        if (first < 1 || last < first || last > ps.Count) throw new ArgumentException("文档只有 " + ps.Count + " 段: " + arg);
                        app.Selection.SetRange(ps[first].Range.Start, ps[last].Range.End);
                        output.WriteLine("  选中 ¶" + first + (last > first ? "-¶" + last : "") + " " + Show(app.Selection.Range));
                        return true;
                    }
                case "selecttext":
                    {
                        string text = Unquote(rest);
                        if (text.Length == 0) throw new ArgumentException("用法: selecttext 文本");
                        Word.Range r = doc.Content;
                        r.Find.ClearFormatting();
                        bool found = r.Find.Execute(FindText: text.Replace("^", "^^"), MatchCase: true, MatchWholeWord: false, MatchWildcards: false,
                            Forward: true, Wrap: Word.WdFindWrap.wdFindStop);
                        if (!found) throw new ArgumentException("文档中没有 “" + text + "”");
                        r.Select();
                        output.WriteLine("  选中 " + Show(app.Selection.Range));
                        return true;
                    }
                case "table":
                    {
                        if (words.Count < 2) throw new ArgumentException("用法: table 行数 列数 [单元格文本…]");
                        int rows = int.Parse(words[0], CultureInfo.InvariantCulture), columns = int.Parse(words[1], CultureInfo.InvariantCulture);
                        Word.Table t = AddTable(doc, rows, columns, words.Skip(2).ToList());
                        output.WriteLine("  表格 " + doc.Tables.Count + ": " + t.Rows.Count + " 行 × " + t.Columns.Count + " 列");
                        return true;
                    }
                case "style":
                    {
                        if (words.Count < 2) throw new ArgumentException("用法: style N 样式名");
                        int n = int.Parse(words[0], CultureInfo.InvariantCulture);
                        string name = Unquote(rest.TrimStart().Substring(words[0].Length));
                        Word.Paragraphs ps = doc.Paragraphs;
                        if (n < 1 || n > ps.Count) throw new ArgumentException("文档只有 " + ps.Count + " 段: " + n);
                        Word.Paragraph p = ps[n];
                        p.Style = doc.Styles[name];
                        output.WriteLine("  ¶" + n + " 样式 " + ((Word.Style)p.Style).NameLocal);
                        return true;
                    }
                case "header":
                case "footer":
                    {
                        // The first section's primary header or footer.
                        Word.Section section = doc.Sections[1];
                        Word.HeaderFooter hf = command == "header" ? section.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary]
                            : section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        hf.Range.Text = Unquote(rest);
                        output.WriteLine("  " + (command == "header" ? "页眉" : "页脚") + " ← " + Unquote(rest));
                        return true;
                    }
                case "saveas":
                    {
                        // saveas <path>: File > Save As for the active document (exports and saving jobs need a saved one).
                        string path = Path.GetFullPath(Unquote(rest));
                        doc.SaveAs2(path);
                        output.WriteLine("  已保存 " + path);
                        return true;
                    }
                default:
                    return false;
            }
        }

        private static string Unquote(string s)
        {
            s = (s ?? "").Trim();
            return s.Length >= 2 && s.StartsWith("\"", StringComparison.Ordinal) && s.EndsWith("\"", StringComparison.Ordinal) ? s.Substring(1, s.Length - 2) : s;
        }

        // The document's text right after "type" left an empty paragraph, so that the next "type" keeps it.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Word.Document, string> TypedEmpty =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Word.Document, string>();

        /// <summary>
        /// Writes text as a new last paragraph, the cursor after it. An empty last paragraph (of a blank
        /// document, or after a table) is written into, unless "type" itself left it empty.
        /// </summary>
        public static Word.Paragraph TypeParagraph(Word.Document doc, string text)
        {
            Word.Paragraph last = doc.Paragraphs.Last;
            bool typedEmpty = TypedEmpty.TryGetValue(doc, out string after) && after == doc.Content.Text;
            if (last.Range.Text != "\r" || typedEmpty)
            {
                doc.Content.InsertParagraphAfter();
                last = doc.Paragraphs.Last;
            }
            Word.Range r = last.Range;
            r.MoveEnd(Word.WdUnits.wdCharacter, -1);
            r.Text = text;
            r.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
            r.Select();
            TypedEmpty.Remove(doc);
            if (text.Length == 0) TypedEmpty.Add(doc, doc.Content.Text);
            return last;
        }

        /// <summary>Adds a table at the end of the document (before its last, empty paragraph) and fills its cells row by row.</summary>
        public static Word.Table AddTable(Word.Document doc, int rows, int columns, IList<string> values)
        {
            Word.Paragraph last = doc.Paragraphs.Last;
            if (last.Range.Text != "\r")
            {
                doc.Content.InsertParagraphAfter();
                last = doc.Paragraphs.Last;
            }
            Word.Table t = doc.Tables.Add(last.Range, rows, columns);
            t.Borders.Enable = 1;
            for (int i = 0; i < values.Count && i < rows * columns; i++)
            {
                t.Cell(i / columns + 1, i % columns + 1).Range.Text = values[i];
            }
            return t;
        }

        private static int IndexOf(Word.Document doc, Word.Paragraph p)
        {
            int i = 0;
            foreach (Word.Paragraph x in doc.Paragraphs)
            {
                i++;
                if (x.Equals(p)) return i;
            }
            return -1;
        }

        private static string Show(Word.Range r)
        {
            string text = (r.Text ?? "").Replace("\r\a", " | ").Replace("\r", "¶").Replace("\v", "↵").Replace("\t", "→");
            if (text.Length > 60) text = text.Substring(0, 57) + "…";
            return "[" + r.Start + "," + r.End + ") \"" + text + "\"";
        }

        internal static string AlignmentName(Word.WdParagraphAlignment a)
        {
            switch (a)
            {
                case Word.WdParagraphAlignment.wdAlignParagraphLeft: return "左对齐";
                case Word.WdParagraphAlignment.wdAlignParagraphCenter: return "居中";
                case Word.WdParagraphAlignment.wdAlignParagraphRight: return "右对齐";
                case Word.WdParagraphAlignment.wdAlignParagraphJustify: return "两端对齐";
                case Word.WdParagraphAlignment.wdAlignParagraphDistribute: return "分散对齐";
                default: return "混合对齐";
            }
        }

        private static string Num(float v) => Math.Abs(v) >= 9999998 ? "?" : v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>One paragraph: style, font, size, bold, alignment, indents, list number and text.</summary>
        internal static string Describe(Word.Paragraph p)
        {
            Word.Range r = p.Range;
            Word.Font f = r.Font;
            Word.ParagraphFormat pf = p.Format;
            var parts = new List<string>();
            parts.Add("[" + ((p.Style as Word.Style)?.NameLocal ?? "?") + "]");
            string farEast = f.NameFarEast, ascii = f.Name;
            parts.Add("字体=" + (farEast.Length == 0 ? "?" : farEast) + (ascii != farEast ? "/" + (ascii.Length == 0 ? "?" : ascii) : ""));
            parts.Add(Num(f.Size) + "pt");
            if (f.Bold == -1) parts.Add("加粗");
            else if (f.Bold != 0) parts.Add("部分加粗");
            if (f.Italic == -1) parts.Add("倾斜");
            parts.Add(AlignmentName(pf.Alignment));
            var indent = new List<string>();
            if (pf.LeftIndent != 0) indent.Add("左" + Num(pf.LeftIndent) + "pt");
            if (pf.RightIndent != 0) indent.Add("右" + Num(pf.RightIndent) + "pt");
            if (pf.FirstLineIndent != 0)
            {
                float chars = pf.CharacterUnitFirstLineIndent;
                indent.Add((pf.FirstLineIndent > 0 ? "首行" : "悬挂") + Num(Math.Abs(pf.FirstLineIndent)) + "pt" + (chars != 0 ? "(" + Num(chars) + "字符)" : ""));
            }
            parts.Add("缩进=" + (indent.Count == 0 ? "0" : string.Join(",", indent)));
            if (pf.OutlineLevel != Word.WdOutlineLevel.wdOutlineLevelBodyText && (int)pf.OutlineLevel < 10) parts.Add("大纲" + (int)pf.OutlineLevel + "级");
            string label = r.ListFormat.ListString;
            string text = (r.Text ?? "").TrimEnd('\r', '\a').Replace("\v", "↵").Replace("\t", "→").Replace("\f", "⤓");
            return string.Join(" ", parts) + "  \"" + (label.Length > 0 ? label + " " : "") + text + "\"";
        }

        public static void Print(Word.Application app, TextWriter output)
        {
            Word.Document doc = app.ActiveDocument;
            Word.Paragraphs ps = doc.Paragraphs;
            var tables = new List<Word.Table>();
            foreach (Word.Table t in doc.Tables) tables.Add(t);
            output.WriteLine("  文档 " + doc.Name + ": " + ps.Count + " 段, " + tables.Count + " 个表格, " + doc.Sections.Count + " 节; 选区 " + Show(app.Selection.Range));
            int index = 0;
            var printed = new HashSet<int>();
            foreach (Word.Paragraph p in ps)
            {
                index++;
                Word.Range r = p.Range;
                int tableNo = tables.FindIndex(t => r.Start >= t.Range.Start && r.Start < t.Range.End);
                if (tableNo < 0)
                {
                    output.WriteLine("  ¶" + index + " " + Describe(p));
                    continue;
                }
                if (!printed.Add(tableNo)) continue;
                Word.Table table = tables[tableNo];
                output.WriteLine("  ¶" + index + " 表格 " + (tableNo + 1) + " (" + table.Rows.Count + " 行 × " + table.Columns.Count + " 列):");
                foreach (Word.Row row in table.Rows)
                {
                    var cells = new List<string>();
                    foreach (Word.Cell c in row.Cells)
                    {
                        string text = (c.Range.Text ?? "").Replace("\r\a", "").Replace("\r", "¶");
                        Word.Font f = c.Range.Font;
                        cells.Add(text + (f.Bold == -1 && text.Length > 0 ? "(加粗)" : ""));
                    }
                    output.WriteLine("      行" + row.Index + ": " + string.Join(" | ", cells));
                }
            }
            foreach (Word.Section s in doc.Sections)
            {
                string header = s.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text.TrimEnd('\r');
                string footer = s.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text.TrimEnd('\r');
                if (header.Length > 0) output.WriteLine("  第" + s.Index + "节页眉: \"" + header.Replace("\r", "¶") + "\"");
                if (footer.Length > 0) output.WriteLine("  第" + s.Index + "节页脚: \"" + footer.Replace("\r", "¶") + "\"");
            }
            if (doc.Shapes.Count > 0)
            {
                foreach (Word.Shape sh in doc.Shapes) output.WriteLine("  形状 " + sh.Name + " (" + sh.Type + ") 环绕=" + sh.WrapFormat.Type);
            }
        }
    }
}
