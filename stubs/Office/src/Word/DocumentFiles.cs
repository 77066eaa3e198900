// Stands in for Microsoft Word's file formats (Word is a Windows host program that is not available
// here): saving writes plain text (.txt), HTML (.htm/.html), a PDF of the text (one CJK-capable
// standard font, lines wrapped by the page estimate, no pictures), or a small valid .docx package
// (paragraphs with style, alignment, indents, spacing; runs with font, size, bold, italic, colour;
// tables; page breaks; the first section's page size and margins) — also for .doc, which holds the
// .docx package. Opening and inserting files reads these back, and simple HTML (headings,
// paragraphs, bold/italic, line breaks, lists, tables).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Word
{
    public partial class Document
    {
        public void Save()
        {
            // A document that has never been saved throws here, whereas Word shows its Save As
            // dialog for such a document.
            if (string.IsNullOrEmpty(Path)) throw new System.Runtime.InteropServices.COMException("文档尚未保存过，请使用 SaveAs2 指定文件名。");
            DocumentFiles.Save(this, FullName, null);
            Saved = true;
        }

        public void SaveAs2(object FileName = null, object FileFormat = null, object LockComments = null, object Password = null,
            object AddToRecentFiles = null, object WritePassword = null, object ReadOnlyRecommended = null, object EmbedTrueTypeFonts = null,
            object SaveNativePictureFormat = null, object SaveFormsData = null, object SaveAsAOCELetter = null, object Encoding = null,
            object InsertLineBreaks = null, object AllowSubstitutions = null, object LineEnding = null, object AddBiDiMarks = null,
            object CompatibilityMode = null)
        {
            // Only FileName and FileFormat are used. Every other argument, such as Password,
            // WritePassword, Encoding or LineEnding, is ignored. Word applies them, for example
            // encrypting the file when Password is set.
            string path = FileName == null || FileName is Missing ? System.IO.Path.Combine(Environment.CurrentDirectory, Name) : Convert.ToString(FileName);
            path = System.IO.Path.GetFullPath(path);
            DocumentFiles.Save(this, path, FileFormat == null || FileFormat is Missing ? (WdSaveFormat?)null : (WdSaveFormat)Convert.ToInt32(FileFormat));
            this.Path = System.IO.Path.GetDirectoryName(path);
            Name = System.IO.Path.GetFileName(path);
            Saved = true;
        }

        public void SaveAs2(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
            => SaveAs2(FileName, FileFormat, LockComments, Password, AddToRecentFiles, WritePassword, ReadOnlyRecommended, EmbedTrueTypeFonts,
                SaveNativePictureFormat, SaveFormsData, SaveAsAOCELetter, Encoding, InsertLineBreaks, AllowSubstitutions, LineEnding, AddBiDiMarks, null);

        public void SaveAs2(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks, ref object CompatibilityMode)
            => SaveAs2(FileName, FileFormat, LockComments, Password, AddToRecentFiles, WritePassword, ReadOnlyRecommended, EmbedTrueTypeFonts,
                SaveNativePictureFormat, SaveFormsData, SaveAsAOCELetter, Encoding, InsertLineBreaks, AllowSubstitutions, LineEnding, AddBiDiMarks, CompatibilityMode);

        /// <summary>Writes a copy; the document keeps its own name and path.</summary>
        public void SaveCopyAs(object FileName = null, object FileFormat = null, object LockComments = null, object Password = null,
            object AddToRecentFiles = null, object WritePassword = null, object ReadOnlyRecommended = null, object EmbedTrueTypeFonts = null,
            object SaveNativePictureFormat = null, object SaveFormsData = null, object SaveAsAOCELetter = null, object Encoding = null,
            object InsertLineBreaks = null, object AllowSubstitutions = null, object LineEnding = null, object AddBiDiMarks = null,
            object CompatibilityMode = null)
        {
            DocumentFiles.Save(this, System.IO.Path.GetFullPath(Convert.ToString(FileName)),
                FileFormat == null || FileFormat is Missing ? (WdSaveFormat?)null : (WdSaveFormat)Convert.ToInt32(FileFormat));
        }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport = false,
            WdExportOptimizeFor OptimizeFor = WdExportOptimizeFor.wdExportOptimizeForPrint, WdExportRange Range = WdExportRange.wdExportAllDocument,
            int From = 1, int To = 1, WdExportItem Item = WdExportItem.wdExportDocumentContent, bool IncludeDocProps = true, bool KeepIRM = true,
            WdExportCreateBookmarks CreateBookmarks = WdExportCreateBookmarks.wdExportCreateNoBookmarks, bool DocStructureTags = true,
            bool BitmapMissingFonts = true, bool UseISO19005_1 = false, object FixedFormatExtClassPtr = null)
        {
            // Only PDF is produced, while Word also exports XPS with wdExportFormatXPS.
            // OpenAfterExport, Item, IncludeDocProps and CreateBookmarks are ignored. Word opens
            // the file afterwards when asked and can write bookmarks.
            if (ExportFormat != WdExportFormat.wdExportFormatPDF) throw new System.Runtime.InteropServices.COMException("此 Word 替身只能导出 PDF。");
            int from = 1, to = int.MaxValue;
            // wdExportSelection falls through to the whole document here, whereas Word exports
            // just the selection. The current page comes from the layout estimate rather than from
            // Word's real pagination, so it can differ from the page Word would pick.
            if (Range == WdExportRange.wdExportFromTo)
            {
                from = From;
                to = To;
            }
            else if (Range == WdExportRange.wdExportCurrentPage)
            {
                from = to = Layout.Of(this).PageOf(MainStory, SelectionObject.Start);
            }
            File.WriteAllBytes(OutputFileName, DocumentFiles.Pdf(this, from, to));
        }
    }

    internal static class DocumentFiles
    {
        private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace Wn = W;

        private static WdSaveFormat FormatOf(string path, WdSaveFormat? given)
        {
            if (given.HasValue) return given.Value;
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".txt": return WdSaveFormat.wdFormatText;
                case ".htm":
                case ".html": return WdSaveFormat.wdFormatHTML;
                case ".pdf": return WdSaveFormat.wdFormatPDF;
                default: return WdSaveFormat.wdFormatXMLDocument;
            }
        }

        internal static void Save(Document doc, string path, WdSaveFormat? format)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) throw new System.Runtime.InteropServices.COMException("找不到文件夹: " + dir);
            switch (FormatOf(path, format))
            {
                case WdSaveFormat.wdFormatText:
                // wdFormatUnicodeText is written as UTF-8 with a byte order mark, the same as
                // plain text, whereas Word writes that format as UTF-16.
                case WdSaveFormat.wdFormatUnicodeText:
                    File.WriteAllText(path, PlainText(doc.MainStory), new UTF8Encoding(true));
                    break;
                case WdSaveFormat.wdFormatHTML:
                // Both HTML formats give the same minimal markup with inline CSS. Word's
                // wdFormatHTML keeps Office-specific markup that only the filtered format leaves
                // out.
                case WdSaveFormat.wdFormatFilteredHTML:
                    File.WriteAllText(path, Html(doc), new UTF8Encoding(false));
                    break;
                case WdSaveFormat.wdFormatPDF:
                    File.WriteAllBytes(path, Pdf(doc, 1, int.MaxValue));
                    break;
                // Every other format, including wdFormatDocument, wdFormatRTF and the template
                // formats, gets the .docx package. Word writes binary .doc, RTF or a template for
                // these.
                default:
                    WriteDocx(doc, path);
                    break;
            }
        }

        /// <summary>Paragraphs as lines; cells separated by tabs, rows by line ends.</summary>
        internal static string PlainText(Story s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s.Text[i];
                if (i == s.Length - 1 && c == '\r') break;
                if (c == '\a')
                {
                    CellData cell = s.Info[i].Cell;
                    bool rowEnd = i + 1 >= s.Length || s.Info[i + 1].Cell?.Row != cell.Row;
                    sb.Append(rowEnd ? "\r\n" : "\t");
                }
                else if (c == '\r') sb.Append("\r\n");
                else if (c == '\v') sb.Append("\r\n");
                else if (c == '\u0001') continue;
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static CharFormat Resolved(Story s, int pos)
        {
            var r = new CharFormat();
            foreach (CharFormat f in s.FontChain(pos).Reverse()) f.CopySetTo(r);
            return r;
        }

        private static ParaFormat ResolvedPara(Story s, int mark)
        {
            var r = new ParaFormat();
            foreach (ParaFormat f in s.ParaChain(mark).Reverse()) f.CopySetTo(r);
            r.Style = s.Info[mark].Para?.Style;
            return r;
        }

        // ---------------- HTML ----------------

        private static string Html(Document doc)
        {
            Story s = doc.MainStory;
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>").Append(WebUtility.HtmlEncode(doc.Name)).Append("</title></head><body>\n");
            TableData openTable = null;
            RowData openRow = null;
            foreach (int mark in s.ParagraphEnds(0, s.Length))
            {
                int start = s.ParagraphStartAt(mark);
                CellData cell = s.Info[mark].Cell;
                if (openTable != null && cell?.Table != openTable)
                {
                    sb.Append("</td></tr></table>\n");
                    openTable = null;
                    openRow = null;
                }
                if (cell != null)
                {
                    if (openTable == null)
                    {
                        sb.Append("<table border=\"1\" style=\"border-collapse:collapse\">");
                        openTable = cell.Table;
                    }
                    if (openRow != cell.Row)
                    {
                        if (openRow != null) sb.Append("</td></tr>");
                        sb.Append("<tr><td>");
                        openRow = cell.Row;
                    }
                    else if (start > 0 && s.Text[start - 1] == '\a')
                    {
                        sb.Append("</td><td>");
                    }
                }
                ParaFormat p = ResolvedPara(s, mark);
                int level = p.OutlineLevel.HasValue && p.OutlineLevel.Value != WdOutlineLevel.wdOutlineLevelBodyText ? Math.Min(6, (int)p.OutlineLevel.Value) : 0;
                string tag = level > 0 ? "h" + level : "p";
                var css = new List<string>();
                if (p.Alignment.HasValue) css.Add("text-align:" + (p.Alignment == WdParagraphAlignment.wdAlignParagraphCenter ? "center"
                    : p.Alignment == WdParagraphAlignment.wdAlignParagraphRight ? "right" : p.Alignment == WdParagraphAlignment.wdAlignParagraphLeft ? "left" : "justify"));
                if ((p.FirstLineIndent ?? 0) != 0) css.Add("text-indent:" + Pt(p.FirstLineIndent.Value));
                if ((p.LeftIndent ?? 0) != 0) css.Add("margin-left:" + Pt(p.LeftIndent.Value));
                sb.Append('<').Append(tag);
                if (p.Style != null) sb.Append(" class=\"").Append(WebUtility.HtmlEncode(p.Style.NameLocal)).Append('"');
                sb.Append(" style=\"").Append(string.Join(";", css)).Append("\">");
                string label = Numbering.ListString(s, mark);
                if (label.Length > 0) sb.Append(WebUtility.HtmlEncode(label + " "));
                AppendRuns(s, start, mark, sb);
                sb.Append("</").Append(tag).Append(">\n");
            }
            if (openTable != null) sb.Append("</td></tr></table>\n");
            sb.Append("</body></html>\n");
            return sb.ToString();
        }

        private static string Pt(float v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "pt";

        private static void AppendRuns(Story s, int start, int end, StringBuilder sb)
        {
            int i = start;
            while (i < end)
            {
                CharFormat f = s.Info[i].Font;
                int j = i;
                while (j < end && s.Info[j].Font == f) j++;
                CharFormat r = Resolved(s, i);
                string text = WebUtility.HtmlEncode(s.Text.ToString(i, j - i).Replace("\u0001", "").Replace("\f", "")).Replace("\v", "<br>");
                var css = new List<string>();
                if (r.NameFarEast != null) css.Add("font-family:'" + r.NameFarEast + "','" + r.Name + "'");
                if (r.Size.HasValue) css.Add("font-size:" + Pt(r.Size.Value));
                if ((r.Bold ?? 0) != 0) css.Add("font-weight:bold");
                if ((r.Italic ?? 0) != 0) css.Add("font-style:italic");
                if (r.Color.HasValue && r.Color != WdColor.wdColorAutomatic) css.Add("color:" + Hex(r.Color.Value));
                sb.Append("<span style=\"").Append(string.Join(";", css)).Append("\">").Append(text).Append("</span>");
                i = j;
            }
        }

        private static string Hex(WdColor c)
        {
            int v = (int)c;
            return "#" + (v & 0xFF).ToString("X2") + ((v >> 8) & 0xFF).ToString("X2") + ((v >> 16) & 0xFF).ToString("X2");
        }

        // ---------------- DOCX ----------------

        private static void WriteDocx(Document doc, string path)
        {
            Story s = doc.MainStory;
            var body = new XElement(Wn + "body");
            var usedStyles = new HashSet<Style>();
            XElement table = null, row = null, cellEl = null;
            TableData openTable = null;
            RowData openRow = null;
            CellData openCell = null;
            foreach (int mark in s.ParagraphEnds(0, s.Length))
            {
                int start = s.ParagraphStartAt(mark);
                CellData cell = s.Info[mark].Cell;
                if (openTable != null && cell?.Table != openTable)
                {
                    body.Add(table);
                    openTable = null;
                }
                XElement container = body;
                if (cell != null)
                {
                    if (openTable != cell.Table)
                    {
                        openTable = cell.Table;
                        table = new XElement(Wn + "tbl", new XElement(Wn + "tblPr",
                            new XElement(Wn + "tblW", new XAttribute(Wn + "w", 0), new XAttribute(Wn + "type", "auto")),
                            Borders(cell.Table.Borders, "tblBorders")),
                            new XElement(Wn + "tblGrid", cell.Table.Columns.Select(c => new XElement(Wn + "gridCol", new XAttribute(Wn + "w", (int)(c.Width * 20))))));
                        openRow = null;
                    }
                    if (openRow != cell.Row)
                    {
                        openRow = cell.Row;
                        row = new XElement(Wn + "tr");
                        table.Add(row);
                        openCell = null;
                    }
                    if (openCell != cell)
                    {
                        openCell = cell;
                        cellEl = new XElement(Wn + "tc", new XElement(Wn + "tcPr",
                            new XElement(Wn + "tcW", new XAttribute(Wn + "w", (int)((cell.Width ?? cell.Column.Width) * 20)), new XAttribute(Wn + "type", "dxa")),
                            Borders(cell.Borders, "tcBorders"),
                            cell.Shading != WdColor.wdColorAutomatic ? new XElement(Wn + "shd", new XAttribute(Wn + "val", "clear"), new XAttribute(Wn + "fill", Hex(cell.Shading).TrimStart('#'))) : null));
                        row.Add(cellEl);
                    }
                    container = cellEl;
                }
                container.Add(DocxParagraph(s, start, mark, usedStyles));
            }
            if (openTable != null) body.Add(table);
            // Only the first section's page setup is written, so later sections take the first
            // one's size and margins. Headers, footers, pictures and fields are not saved, whereas
            // Word saves every section and these parts.
            SectionData sec = doc.SectionList()[0];
            body.Add(new XElement(Wn + "sectPr",
                new XElement(Wn + "pgSz", new XAttribute(Wn + "w", Twips(sec.PageWidth)), new XAttribute(Wn + "h", Twips(sec.PageHeight)),
                    sec.Orientation == WdOrientation.wdOrientLandscape ? new XAttribute(Wn + "orient", "landscape") : null),
                new XElement(Wn + "pgMar", new XAttribute(Wn + "top", Twips(sec.TopMargin)), new XAttribute(Wn + "right", Twips(sec.RightMargin)),
                    new XAttribute(Wn + "bottom", Twips(sec.BottomMargin)), new XAttribute(Wn + "left", Twips(sec.LeftMargin)),
                    new XAttribute(Wn + "header", Twips(sec.HeaderDistance)), new XAttribute(Wn + "footer", Twips(sec.FooterDistance)), new XAttribute(Wn + "gutter", 0))));
            var document = new XDocument(new XElement(Wn + "document", new XAttribute(XNamespace.Xmlns + "w", W), body));
            var styles = new XElement(Wn + "styles", new XAttribute(XNamespace.Xmlns + "w", W));
            foreach (Style st in usedStyles)
            {
                var rPr = RunProperties(st.CharData);
                var pPr = ParagraphProperties(st.ParaData, null);
                styles.Add(new XElement(Wn + "style", new XAttribute(Wn + "type", "paragraph"), new XAttribute(Wn + "styleId", StyleId(st)),
                    new XElement(Wn + "name", new XAttribute(Wn + "val", st.EnglishName ?? st.NameLocal)),
                    st.BaseStyleData != null ? new XElement(Wn + "basedOn", new XAttribute(Wn + "val", StyleId(st.BaseStyleData))) : null,
                    pPr, rPr));
            }
            if (File.Exists(path)) File.Delete(path);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Entry(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                    + "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/></Types>");
                Entry(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                Entry(zip, "word/_rels/document.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                Entry(zip, "word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + document.Root.ToString(SaveOptions.DisableFormatting));
                Entry(zip, "word/styles.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + styles.ToString(SaveOptions.DisableFormatting));
            }
        }

        private static void Entry(ZipArchive zip, string name, string content)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(content);
        }

        private static int Twips(float points) => (int)Math.Round(points * 20);

        private static string StyleId(Style s) => Regex.Replace(s.EnglishName ?? s.NameLocal, @"\s", "");

        private static XElement Borders(BorderSet set, string name)
        {
            if (set.Lines.Count == 0) return null;
            var el = new XElement(Wn + name);
            foreach (var kv in set.Lines)
            {
                string side = kv.Key == WdBorderType.wdBorderTop ? "top" : kv.Key == WdBorderType.wdBorderLeft ? "left" : kv.Key == WdBorderType.wdBorderBottom ? "bottom"
                    : kv.Key == WdBorderType.wdBorderRight ? "right" : kv.Key == WdBorderType.wdBorderHorizontal ? "insideH" : kv.Key == WdBorderType.wdBorderVertical ? "insideV" : null;
                if (side == null) continue;
                // Line styles other than none, double and dotted are saved as single, whereas Word
                // keeps dashed and other border styles as they are.
                string val = kv.Value.LineStyle == WdLineStyle.wdLineStyleNone ? "nil" : kv.Value.LineStyle == WdLineStyle.wdLineStyleDouble ? "double"
                    : kv.Value.LineStyle == WdLineStyle.wdLineStyleDot ? "dotted" : "single";
                el.Add(new XElement(Wn + side, new XAttribute(Wn + "val", val), new XAttribute(Wn + "sz", (int)kv.Value.LineWidth)));
            }
            return el;
        }

        private static XElement RunProperties(CharFormat f)
        {
            var rPr = new XElement(Wn + "rPr");
            if (f.Name != null || f.NameFarEast != null)
            {
                rPr.Add(new XElement(Wn + "rFonts", f.Name != null ? new XAttribute(Wn + "ascii", f.Name) : null, f.Name != null ? new XAttribute(Wn + "hAnsi", f.Name) : null,
                    f.NameFarEast != null ? new XAttribute(Wn + "eastAsia", f.NameFarEast) : null));
            }
            if (f.Bold.HasValue) rPr.Add(new XElement(Wn + "b", new XAttribute(Wn + "val", f.Bold != 0 ? "1" : "0")));
            if (f.Italic.HasValue) rPr.Add(new XElement(Wn + "i", new XAttribute(Wn + "val", f.Italic != 0 ? "1" : "0")));
            if (f.Color.HasValue && f.Color != WdColor.wdColorAutomatic) rPr.Add(new XElement(Wn + "color", new XAttribute(Wn + "val", Hex(f.Color.Value).TrimStart('#'))));
            if (f.Size.HasValue) rPr.Add(new XElement(Wn + "sz", new XAttribute(Wn + "val", (int)Math.Round(f.Size.Value * 2))));
            // Any underline style is saved as single, whereas Word keeps double, dotted and the
            // other underline kinds.
            if (f.Underline.HasValue && f.Underline != WdUnderline.wdUnderlineNone) rPr.Add(new XElement(Wn + "u", new XAttribute(Wn + "val", "single")));
            return rPr.HasElements ? rPr : null;
        }

        private static XElement ParagraphProperties(ParaFormat p, Style style)
        {
            var pPr = new XElement(Wn + "pPr");
            if (style != null) pPr.Add(new XElement(Wn + "pStyle", new XAttribute(Wn + "val", StyleId(style))));
            if ((p.PageBreakBefore ?? 0) != 0) pPr.Add(new XElement(Wn + "pageBreakBefore"));
            if (p.SpaceBefore.HasValue || p.SpaceAfter.HasValue || p.LineSpacing.HasValue)
            {
                var spacing = new XElement(Wn + "spacing");
                if (p.SpaceBefore.HasValue) spacing.Add(new XAttribute(Wn + "before", Twips(p.SpaceBefore.Value)));
                if (p.SpaceAfter.HasValue) spacing.Add(new XAttribute(Wn + "after", Twips(p.SpaceAfter.Value)));
                if (p.LineSpacing.HasValue && p.LineSpacingRule.HasValue)
                {
                    bool exact = p.LineSpacingRule == WdLineSpacing.wdLineSpaceExactly || p.LineSpacingRule == WdLineSpacing.wdLineSpaceAtLeast;
                    spacing.Add(new XAttribute(Wn + "line", exact ? Twips(p.LineSpacing.Value) : (int)Math.Round(p.LineSpacing.Value / 12f * 240)));
                    spacing.Add(new XAttribute(Wn + "lineRule", p.LineSpacingRule == WdLineSpacing.wdLineSpaceExactly ? "exact" : p.LineSpacingRule == WdLineSpacing.wdLineSpaceAtLeast ? "atLeast" : "auto"));
                }
                pPr.Add(spacing);
            }
            if (p.LeftIndent.HasValue || p.RightIndent.HasValue || p.FirstLineIndent.HasValue)
            {
                var ind = new XElement(Wn + "ind");
                if (p.LeftIndent.HasValue) ind.Add(new XAttribute(Wn + "left", Twips(p.LeftIndent.Value)));
                if (p.RightIndent.HasValue) ind.Add(new XAttribute(Wn + "right", Twips(p.RightIndent.Value)));
                if (p.FirstLineIndent.HasValue)
                {
                    ind.Add(p.FirstLineIndent.Value >= 0 ? new XAttribute(Wn + "firstLine", Twips(p.FirstLineIndent.Value)) : new XAttribute(Wn + "hanging", Twips(-p.FirstLineIndent.Value)));
                }
                if ((p.CharacterUnitFirstLineIndent ?? 0) > 0) ind.Add(new XAttribute(Wn + "firstLineChars", (int)Math.Round(p.CharacterUnitFirstLineIndent.Value * 100)));
                pPr.Add(ind);
            }
            if (p.Alignment.HasValue)
            {
                string jc = p.Alignment == WdParagraphAlignment.wdAlignParagraphCenter ? "center" : p.Alignment == WdParagraphAlignment.wdAlignParagraphRight ? "right"
                    : p.Alignment == WdParagraphAlignment.wdAlignParagraphLeft ? "left" : p.Alignment == WdParagraphAlignment.wdAlignParagraphDistribute ? "distribute" : "both";
                pPr.Add(new XElement(Wn + "jc", new XAttribute(Wn + "val", jc)));
            }
            if (p.OutlineLevel.HasValue && p.OutlineLevel != WdOutlineLevel.wdOutlineLevelBodyText) pPr.Add(new XElement(Wn + "outlineLvl", new XAttribute(Wn + "val", (int)p.OutlineLevel.Value - 1)));
            return pPr.HasElements ? pPr : null;
        }

        private static XElement DocxParagraph(Story s, int start, int mark, HashSet<Style> usedStyles)
        {
            ParaFormat own = s.Info[mark].Para ?? new ParaFormat();
            Style style = own.Style;
            for (Style st = style; st != null; st = st.BaseStyleData) usedStyles.Add(st);
            var p = new XElement(Wn + "p", ParagraphProperties(own, style));
            string label = Numbering.ListString(s, mark);
            // The list label is written as literal text at the start of the paragraph, so the
            // saved file has no live numbering. Word saves list paragraphs with numbering
            // properties and renumbers them when the file is opened.
            if (label.Length > 0) p.Add(new XElement(Wn + "r", new XElement(Wn + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), label + Numbering.Trailing(s, mark))));
            int i = start;
            while (i < mark)
            {
                CharFormat f = s.Info[i].Font;
                int j = i;
                while (j < mark && s.Info[j].Font == f) j++;
                var run = new XElement(Wn + "r", RunProperties(f));
                var text = new StringBuilder();
                void Flush()
                {
                    if (text.Length == 0) return;
                    run.Add(new XElement(Wn + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text.ToString()));
                    text.Clear();
                }
                for (int k = i; k < j; k++)
                {
                    char c = s.Text[k];
                    if (c == '\t') { Flush(); run.Add(new XElement(Wn + "tab")); }
                    else if (c == '\v') { Flush(); run.Add(new XElement(Wn + "br")); }
                    else if (c == '\f') { Flush(); run.Add(new XElement(Wn + "br", new XAttribute(Wn + "type", "page"))); }
                    else if (c == '\u0001') continue;
                    else if (c < 0x20) continue;
                    else text.Append(c);
                }
                Flush();
                p.Add(run);
                i = j;
            }
            return p;
        }

        /// <summary>Reads a file into an empty document (its main story).</summary>
        internal static void Load(Document doc, string path)
        {
            if (!File.Exists(path)) throw new System.Runtime.InteropServices.COMException("找不到文件: " + path);
            Fragment f = ReadFragment(path, doc);
            doc.Content.ReplaceWith(f);
            // A fragment's last paragraph mark becomes the story's: drop the empty paragraph left after it.
            Story s = doc.MainStory;
            if (s.Length >= 2 && s.Text[s.Length - 1] == '\r' && s.Text[s.Length - 2] == '\r')
            {
                s.Info[s.Length - 1].Para = s.Info[s.Length - 2].Para;
                s.Delete(s.Length - 2, s.Length - 1);
            }
        }

        /// <summary>A file's content as a fragment to insert: .docx, .html/.htm, else text.</summary>
        internal static Fragment ReadFragment(string path, Document doc)
        {
            if (!File.Exists(path)) throw new System.Runtime.InteropServices.COMException("找不到文件: " + path);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            byte[] head = File.ReadAllBytes(path).Take(2).ToArray();
            if (head.Length == 2 && head[0] == 'P' && head[1] == 'K') return ReadDocx(path, doc);
            string text = File.ReadAllText(path);
            if (ext == ".htm" || ext == ".html" || Regex.IsMatch(text, @"^\s*(<!DOCTYPE html|<html)", RegexOptions.IgnoreCase)) return ReadHtml(text, doc);
            return Fragment.FromText(text.TrimEnd('\r', '\n') + "\r");
        }

        private static Fragment ReadDocx(string path, Document doc)
        {
            var f = new Fragment();
            XDocument document, styles = null;
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry main = zip.GetEntry("word/document.xml") ?? throw new System.Runtime.InteropServices.COMException("不是 Word 文档: " + path);
                using (Stream st = main.Open()) document = XDocument.Load(st);
                ZipArchiveEntry stylesEntry = zip.GetEntry("word/styles.xml");
                if (stylesEntry != null) using (Stream st = stylesEntry.Open()) styles = XDocument.Load(st);
            }
            var styleNames = new Dictionary<string, string>();
            if (styles != null)
            {
                foreach (XElement st in styles.Root.Elements(Wn + "style"))
                {
                    string id = (string)st.Attribute(Wn + "styleId");
                    string name = (string)st.Element(Wn + "name")?.Attribute(Wn + "val");
                    if (id != null && name != null) styleNames[id] = name;
                }
            }
            XElement body = document.Root.Element(Wn + "body");
            var builder = new FragmentBuilder(doc);
            // Only paragraphs and tables placed directly in the body are read. Content inside
            // content controls (w:sdt), section breaks, headers and pictures are skipped, whereas
            // Word shows them all.
            foreach (XElement el in body.Elements())
            {
                if (el.Name == Wn + "p") ReadDocxParagraph(el, builder, styleNames, null);
                else if (el.Name == Wn + "tbl") ReadDocxTable(el, builder, styleNames);
            }
            return builder.Result;
        }

        private static void ReadDocxTable(XElement tbl, FragmentBuilder builder, Dictionary<string, string> styleNames)
        {
            var table = new TableData();
            foreach (XElement g in tbl.Element(Wn + "tblGrid")?.Elements(Wn + "gridCol") ?? Enumerable.Empty<XElement>())
            {
                table.Columns.Add(new ColumnData { Width = ((int?)g.Attribute(Wn + "w") ?? 2000) / 20f });
            }
            foreach (XElement tr in tbl.Elements(Wn + "tr"))
            {
                var row = new RowData();
                table.Rows.Add(row);
                int c = 0;
                // gridSpan and vMerge are not read, so merged cells come back as separate plain
                // cells, each taking the next grid column. Word merges them.
                foreach (XElement tc in tr.Elements(Wn + "tc"))
                {
                    while (table.Columns.Count <= c) table.Columns.Add(new ColumnData());
                    var cell = new CellData { Table = table, Row = row, Column = table.Columns[c++] };
                    string fill = (string)tc.Element(Wn + "tcPr")?.Element(Wn + "shd")?.Attribute(Wn + "fill");
                    if (fill != null && fill != "auto" && int.TryParse(fill, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                    {
                        cell.Shading = (WdColor)(((rgb >> 16) & 0xFF) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16));
                    }
                    List<XElement> paras = tc.Elements(Wn + "p").ToList();
                    for (int i = 0; i < paras.Count; i++) ReadDocxParagraph(paras[i], builder, styleNames, cell, i == paras.Count - 1);
                    if (paras.Count == 0) builder.EndParagraph('\a', new ParaFormat(), cell);
                }
            }
        }

        private static void ReadDocxParagraph(XElement p, FragmentBuilder builder, Dictionary<string, string> styleNames, CellData cell, bool lastInCell = true)
        {
            XElement pPr = p.Element(Wn + "pPr");
            var para = new ParaFormat();
            string styleId = (string)pPr?.Element(Wn + "pStyle")?.Attribute(Wn + "val");
            if (styleId != null) para.Style = builder.StyleNamed(styleNames.TryGetValue(styleId, out string n) ? n : styleId);
            string jc = (string)pPr?.Element(Wn + "jc")?.Attribute(Wn + "val");
            if (jc != null) para.Alignment = jc == "center" ? WdParagraphAlignment.wdAlignParagraphCenter : jc == "right" ? WdParagraphAlignment.wdAlignParagraphRight
                : jc == "left" || jc == "start" ? WdParagraphAlignment.wdAlignParagraphLeft : jc == "distribute" ? WdParagraphAlignment.wdAlignParagraphDistribute : WdParagraphAlignment.wdAlignParagraphJustify;
            XElement ind = pPr?.Element(Wn + "ind");
            if (ind != null)
            {
                if (ind.Attribute(Wn + "left") != null) para.LeftIndent = (int)ind.Attribute(Wn + "left") / 20f;
                if (ind.Attribute(Wn + "right") != null) para.RightIndent = (int)ind.Attribute(Wn + "right") / 20f;
                if (ind.Attribute(Wn + "firstLine") != null) para.FirstLineIndent = (int)ind.Attribute(Wn + "firstLine") / 20f;
                if (ind.Attribute(Wn + "hanging") != null) para.FirstLineIndent = -(int)ind.Attribute(Wn + "hanging") / 20f;
                if (ind.Attribute(Wn + "firstLineChars") != null) para.CharacterUnitFirstLineIndent = (int)ind.Attribute(Wn + "firstLineChars") / 100f;
            }
            XElement spacing = pPr?.Element(Wn + "spacing");
            if (spacing != null)
            {
                if (spacing.Attribute(Wn + "before") != null) para.SpaceBefore = (int)spacing.Attribute(Wn + "before") / 20f;
                if (spacing.Attribute(Wn + "after") != null) para.SpaceAfter = (int)spacing.Attribute(Wn + "after") / 20f;
                if (spacing.Attribute(Wn + "line") != null)
                {
                    string rule = (string)spacing.Attribute(Wn + "lineRule") ?? "auto";
                    int line = (int)spacing.Attribute(Wn + "line");
                    para.LineSpacingRule = rule == "exact" ? WdLineSpacing.wdLineSpaceExactly : rule == "atLeast" ? WdLineSpacing.wdLineSpaceAtLeast : WdLineSpacing.wdLineSpaceMultiple;
                    para.LineSpacing = rule == "auto" ? line / 240f * 12f : line / 20f;
                }
            }
            if (pPr?.Element(Wn + "pageBreakBefore") != null) para.PageBreakBefore = -1;
            string outline = (string)pPr?.Element(Wn + "outlineLvl")?.Attribute(Wn + "val");
            if (outline != null && int.TryParse(outline, out int lvl) && lvl < 9) para.OutlineLevel = (WdOutlineLevel)(lvl + 1);
            // Runs are taken only directly from the paragraph or from inside a hyperlink, and the
            // link itself is not kept. Text inside tracked insertions, simple fields or content
            // controls is dropped, whereas Word shows it.
            foreach (XElement r in p.Elements().SelectMany(e => e.Name == Wn + "hyperlink" ? e.Elements(Wn + "r") : new[] { e }).Where(e => e.Name == Wn + "r"))
            {
                var font = new CharFormat();
                XElement rPr = r.Element(Wn + "rPr");
                if (rPr != null)
                {
                    XElement fonts = rPr.Element(Wn + "rFonts");
                    font.Name = (string)fonts?.Attribute(Wn + "ascii");
                    font.NameFarEast = (string)fonts?.Attribute(Wn + "eastAsia");
                    if (rPr.Element(Wn + "b") != null) font.Bold = (string)rPr.Element(Wn + "b").Attribute(Wn + "val") == "0" ? 0 : -1;
                    if (rPr.Element(Wn + "i") != null) font.Italic = (string)rPr.Element(Wn + "i").Attribute(Wn + "val") == "0" ? 0 : -1;
                    if (rPr.Element(Wn + "sz") != null) font.Size = (int)rPr.Element(Wn + "sz").Attribute(Wn + "val") / 2f;
                    string color = (string)rPr.Element(Wn + "color")?.Attribute(Wn + "val");
                    if (color != null && color != "auto" && int.TryParse(color, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                    {
                        font.Color = (WdColor)(((rgb >> 16) & 0xFF) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16));
                    }
                    // Any w:u element gives a single underline, even one whose val is none. Word
                    // reads val="none" as no underline and keeps the other underline kinds.
                    if (rPr.Element(Wn + "u") != null) font.Underline = WdUnderline.wdUnderlineSingle;
                }
                foreach (XElement part in r.Elements())
                {
                    if (part.Name == Wn + "t") builder.Text(part.Value, font, cell);
                    else if (part.Name == Wn + "tab") builder.Text("\t", font, cell);
                    else if (part.Name == Wn + "br") builder.Text((string)part.Attribute(Wn + "type") == "page" ? "\f" : "\v", font, cell);
                }
            }
            builder.EndParagraph(cell != null && lastInCell ? '\a' : '\r', para, cell);
        }

        /// <summary>Simple HTML: block elements become paragraphs (h1-h6 with the heading styles), tables become tables.</summary>
        private static Fragment ReadHtml(string html, Document doc)
        {
            var builder = new FragmentBuilder(doc);
            Match bodyMatch = Regex.Match(html, @"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string body = bodyMatch.Success ? bodyMatch.Groups[1].Value : html;
            body = Regex.Replace(body, @"<(script|style|head)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            body = Regex.Replace(body, @"<!--.*?-->", "", RegexOptions.Singleline);
            var font = new CharFormat();
            int bold = 0, italic = 0;
            ParaFormat para = new ParaFormat();
            TableData table = null;
            RowData row = null;
            CellData cell = null;
            bool cellHasText = false;
            var listCounters = new Stack<int>();
            bool pending = false;
            CharFormat Current() => new CharFormat { Bold = bold > 0 ? -1 : (int?)null, Italic = italic > 0 ? -1 : (int?)null };
            void EndBlock()
            {
                if (!pending) return;
                builder.EndParagraph('\r', para, cell);
                para = new ParaFormat();
                pending = false;
                cellHasText = true;
            }
            // Only the tags handled in the switch below have an effect. Attributes other than a
            // table's border, CSS, links and images are ignored, and unknown tags are passed over.
            // Word's HTML import keeps styles, hyperlinks and pictures.
            foreach (Match m in Regex.Matches(body, @"<(/?)([a-zA-Z0-9]+)([^>]*)>|([^<]+)"))
            {
                if (m.Groups[4].Success)
                {
                    string text = WebUtility.HtmlDecode(Regex.Replace(m.Groups[4].Value, @"\s+", " "));
                    if (!pending && text.Trim().Length == 0) continue;
                    builder.Text(pending ? text : text.TrimStart(), Current(), cell);
                    pending = true;
                    continue;
                }
                bool close = m.Groups[1].Value == "/";
                string tag = m.Groups[2].Value.ToLowerInvariant();
                switch (tag)
                {
                    case "b":
                    case "strong":
                        bold += close ? -1 : 1;
                        break;
                    case "i":
                    case "em":
                        italic += close ? -1 : 1;
                        break;
                    case "br":
                        builder.Text("\v", Current(), cell);
                        pending = true;
                        break;
                    case "h1":
                    case "h2":
                    case "h3":
                    case "h4":
                    case "h5":
                    case "h6":
                        EndBlock();
                        // Heading tags set only the style. No outline level or font is applied
                        // here unless the document's heading style already carries them.
                        if (!close) para = new ParaFormat { Style = builder.StyleNamed("Heading " + tag.Substring(1)) };
                        break;
                    case "p":
                    case "div":
                    case "pre":
                    case "blockquote":
                        EndBlock();
                        break;
                    case "ol":
                    case "ul":
                        EndBlock();
                        if (!close) listCounters.Push(tag == "ol" ? 1 : 0);
                        else if (listCounters.Count > 0) listCounters.Pop();
                        break;
                    case "li":
                        EndBlock();
                        if (!close && listCounters.Count > 0)
                        {
                            int n = listCounters.Pop();
                            builder.Text(n > 0 ? n + ". " : "\u2022 ", Current(), cell);
                            listCounters.Push(n > 0 ? n + 1 : 0);
                            pending = true;
                        }
                        break;
                    case "table":
                        EndBlock();
                        if (!close)
                        {
                            table = new TableData();
                            foreach (WdBorderType t in new[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderLeft, WdBorderType.wdBorderBottom, WdBorderType.wdBorderRight, WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical })
                            {
                                if (Regex.IsMatch(m.Groups[3].Value, @"border\s*=\s*""?[1-9]", RegexOptions.IgnoreCase)) table.Borders[t].LineStyle = WdLineStyle.wdLineStyleSingle;
                            }
                        }
                        else
                        {
                            table = null;
                            row = null;
                        }
                        break;
                    case "tr":
                        if (!close && table != null)
                        {
                            row = new RowData();
                            table.Rows.Add(row);
                        }
                        break;
                    case "td":
                    case "th":
                        if (table == null || row == null) break;
                        if (!close)
                        {
                            int index = table.Rows.Count == 0 ? 0 : builder.CellsInRow(row);
                            while (table.Columns.Count <= index) table.Columns.Add(new ColumnData());
                            cell = new CellData { Table = table, Row = row, Column = table.Columns[index] };
                            cellHasText = false;
                            if (tag == "th") bold++;
                        }
                        else if (cell != null)
                        {
                            if (pending) builder.EndParagraph('\a', para, cell);
                            else builder.EndParagraph('\a', new ParaFormat(), cell);
                            para = new ParaFormat();
                            pending = false;
                            if (tag == "th") bold = Math.Max(0, bold - 1);
                            cell = null;
                        }
                        break;
                }
            }
            EndBlock();
            float width = doc == null ? 415f : doc.SectionList()[0].TextWidth;
            builder.SizeColumns(width);
            return builder.Result;
        }

        /// <summary>Builds a fragment paragraph by paragraph.</summary>
        private sealed class FragmentBuilder
        {
            private readonly Document _doc;
            internal readonly Fragment Result = new Fragment();
            private readonly List<TableData> _tables = new List<TableData>();

            internal FragmentBuilder(Document doc) { _doc = doc; }

            internal Style StyleNamed(string name)
            {
                if (_doc == null || string.IsNullOrEmpty(name)) return null;
                try
                {
                    return _doc.Styles.Resolve(name);
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    return _doc.Styles.Add(name);
                }
            }

            internal void Text(string text, CharFormat font, CellData cell)
            {
                foreach (char c in text.Replace("\r\n", "\v").Replace('\n', '\v').Replace("\r", "\v"))
                {
                    Result.Text += c;
                    Result.Infos.Add(new CharInfo { Font = font.IsEmpty ? null : font, Cell = cell });
                }
            }

            internal void EndParagraph(char mark, ParaFormat para, CellData cell)
            {
                Result.Text += mark;
                Result.Infos.Add(new CharInfo { Para = para, Cell = cell });
                if (cell != null && !_tables.Contains(cell.Table)) _tables.Add(cell.Table);
            }

            internal int CellsInRow(RowData row)
            {
                var cells = new HashSet<CellData>();
                foreach (CharInfo i in Result.Infos)
                {
                    if (i.Cell != null && i.Cell.Row == row) cells.Add(i.Cell);
                }
                return cells.Count;
            }

            internal void SizeColumns(float width)
            {
                foreach (TableData t in _tables)
                {
                    foreach (ColumnData c in t.Columns) c.Width = width / Math.Max(1, t.Columns.Count);
                }
            }
        }

        // ---------------- PDF ----------------

        /// <summary>
        /// A PDF of the text: pages as the estimate lays them out, each paragraph's lines at its
        /// font size and alignment, in Adobe's standard Chinese font (STSong-Light, UCS-2), which
        /// readers supply. Pages from..to (1-based) only.
        /// </summary>
        internal static byte[] Pdf(Document doc, int from, int to)
        {
            Story s = doc.MainStory;
            var pages = new List<StringBuilder>();
            var pageSizes = new List<(float w, float h)>();
            StringBuilder page = null;
            float y = 0;
            SectionData sec = null;
            void NewPage(SectionData d)
            {
                page = new StringBuilder();
                pages.Add(page);
                pageSizes.Add((d.PageWidth, d.PageHeight));
                sec = d;
                y = d.PageHeight - d.TopMargin;
            }
            foreach (int mark in s.ParagraphEnds(0, s.Length))
            {
                SectionData d = doc.SectionAt(s, mark);
                if (page == null) NewPage(d);
                int start = s.ParagraphStartAt(mark);
                ParaFormat p = ResolvedPara(s, mark);
                CharFormat f = Resolved(s, start < mark ? start : mark);
                float size = f.Size ?? 10.5f;
                if ((p.PageBreakBefore ?? 0) != 0 && y < sec.PageHeight - sec.TopMargin) NewPage(d);
                string label = Numbering.ListString(s, mark);
                string text = (label.Length > 0 ? label + " " : "") + s.Slice(start, mark, false).Replace("\u0001", "").Replace("\t", "    ");
                float avail = sec.TextWidth - (p.LeftIndent ?? 0) - (p.RightIndent ?? 0);
                float line = size * 1.3f * ((p.LineSpacingRule == WdLineSpacing.wdLineSpaceMultiple ? p.LineSpacing ?? 12f : 12f) / 12f);
                y -= p.SpaceBefore ?? 0;
                int cut = -1;
                foreach (string hard in text.Split('\v', '\f'))
                {
                    // A page break inside the paragraph starts the rest on the next page, as the estimate counts it.
                    if (cut >= 0 && text[cut] == '\f') NewPage(d);
                    cut += hard.Length + 1;
                    var lines = new List<string>();
                    var current = new StringBuilder();
                    float x = p.FirstLineIndent ?? 0;
                    foreach (char c in hard)
                    {
                        // Glyph width is guessed as one em for characters from U+2E80 up and half
                        // an em for the rest. Line breaks, centring and right alignment therefore
                        // differ from Word, which measures the real font.
                        float w = (c >= 0x2E80 ? 1f : 0.5f) * size;
                        if (x + w > avail && current.Length > 0)
                        {
                            lines.Add(current.ToString());
                            current.Clear();
                            x = 0;
                        }
                        current.Append(c);
                        x += w;
                    }
                    lines.Add(current.ToString());
                    for (int li = 0; li < lines.Count; li++)
                    {
                        // Lines are not kept together and no widow or orphan control is applied,
                        // so a paragraph can split at any line. Word's keep-with-next and widow
                        // settings can move lines to the next page.
                        if (y - line < sec.BottomMargin) NewPage(d);
                        y -= line;
                        float textWidth = lines[li].Sum(c => (c >= 0x2E80 ? 1f : 0.5f) * size);
                        float left = sec.LeftMargin + (p.LeftIndent ?? 0) + (li == 0 ? p.FirstLineIndent ?? 0 : 0);
                        if (p.Alignment == WdParagraphAlignment.wdAlignParagraphCenter) left = sec.LeftMargin + (p.LeftIndent ?? 0) + (avail - textWidth) / 2;
                        else if (p.Alignment == WdParagraphAlignment.wdAlignParagraphRight) left = sec.LeftMargin + (p.LeftIndent ?? 0) + avail - textWidth;
                        if (lines[li].Length == 0) continue;
                        var hex = new StringBuilder();
                        foreach (char c in lines[li]) hex.Append(((int)c).ToString("X4"));
                        // Each line is written with only its position and font size. Bold, italic,
                        // colour, underline, table grid lines, headers and footers do not appear,
                        // whereas Word's PDF export draws them.
                        page.Append(string.Format(CultureInfo.InvariantCulture, "BT /F1 {0:0.##} Tf {1:0.##} {2:0.##} Td <{3}> Tj ET\n", size, left, y, hex));
                    }
                }
                y -= p.SpaceAfter ?? 0;
                if (s.Text[mark] == '\f' && mark + 1 < s.Length) NewPage(doc.SectionAt(s, mark + 1));
            }
            var chosen = Enumerable.Range(0, pages.Count).Where(i => i + 1 >= from && i + 1 <= to).ToList();
            if (chosen.Count == 0) throw new System.Runtime.InteropServices.COMException("页码范围无效。");
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                null,
                "<< /Type /Font /Subtype /Type0 /BaseFont /STSong-Light /Encoding /UniGB-UCS2-H /DescendantFonts [4 0 R] >>",
                "<< /Type /Font /Subtype /CIDFontType0 /BaseFont /STSong-Light /CIDSystemInfo << /Registry (Adobe) /Ordering (GB1) /Supplement 2 >> /FontDescriptor 5 0 R /DW 1000 >>",
                "<< /Type /FontDescriptor /FontName /STSong-Light /Flags 6 /FontBBox [-25 -254 1000 880] /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 93 >>"
            };
            var kids = new List<string>();
            foreach (int i in chosen)
            {
                string content = pages[i].ToString();
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
                int contentId = objects.Count;
                objects.Add(string.Format(CultureInfo.InvariantCulture, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>",
                    pageSizes[i].w, pageSizes[i].h, contentId));
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
