/*
 * Provides the Word side of batch find-and-replace. A scan counts matches paragraph by paragraph
 * inside a scope range. A replace reruns that scan, then rewrites the matching paragraphs from
 * last to first through WordHelper.TryReplaceRangeText, which refuses ranges with fields,
 * hyperlinks or cell marks. The active document is changed inside one custom undo record and is
 * not saved. Files on disk are opened hidden, saved only when at least one paragraph changed, and
 * closed without saving anything further. Match counting and replacement text come from
 * BatchTextReplaceFileService.
 */
using System;
using System.IO;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Word.Common;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// 批量替换的 Word 宿主：按段落扫描/替换当前文档（选区或全文）与磁盘上的 Word 文件。
    /// 含域或超链接的段落只计数不替换，以免覆盖域代码。
    /// </summary>
    internal sealed class BatchTextReplaceHost : IBatchTextReplaceHost
    {
        public BatchTextReplaceItem ScanCurrent(BatchTextReplaceOptions options)
        {
            var app = GetApplication();
            if (app == null || app.Documents.Count == 0) return Failed("当前文件", "未打开 Word 文档");
            return ScanDocument(app.ActiveDocument, options, "当前打开文档", GetCurrentScope(app, options), string.Empty);
        }

        public BatchTextReplaceItem ReplaceCurrent(BatchTextReplaceOptions options)
        {
            var app = GetApplication();
            if (app == null || app.Documents.Count == 0) return Failed("当前文件", "未打开 Word 文档");
            Word.Document doc = app.ActiveDocument;
            // A protected active document is rejected before any scan.
            if (doc.ProtectionType != Word.WdProtectionType.wdNoProtection) return Failed("当前打开文档", "文档受保护，无法替换");

            Word.Range scope = GetCurrentScope(app, options);
            var result = ScanDocument(doc, options, "当前打开文档", scope, string.Empty);
            // Replacement runs only when the scan succeeded and found matches; otherwise the scan
            // result is returned as it is.
            if (!result.CanProcess || result.MatchCount == 0) return result;

            bool recordStarted = false;
            try
            {
                // Undo-record errors are ignored. The record is ended in finally, and only if it
                // was started, so an exception during replacement still closes it.
                try { app.UndoRecord.StartCustomRecord("批量替换"); recordStarted = true; } catch { }
                int replaced = ReplaceInRange(doc, scope, options);
                result.Status = replaced > 0 ? "已替换" : "未替换（匹配位于域或超链接中）";
            }
            finally
            {
                if (recordStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
            }
            return result;
        }

        public BatchTextReplaceItem ScanOfficeFile(string path, BatchTextReplaceOptions options)
        {
            Word.Document doc = null;
            try
            {
                // Opened read-only and always closed without saving, so scanning leaves the file
                // on disk unchanged.
                doc = Open(path, true);
                return ScanDocument(doc, options, Path.GetFileName(path), doc.Content, path);
            }
            catch (Exception ex) { return Failed(path, "读取失败：" + ex.Message); }
            finally { Close(doc); }
        }

        public BatchTextReplaceItem ReplaceOfficeFile(string path, BatchTextReplaceOptions options)
        {
            Word.Document doc = null;
            try
            {
                // Open rejects files with the read-only attribute before Word is asked to open
                // them.
                doc = Open(path, false);
                var scan = ScanDocument(doc, options, Path.GetFileName(path), doc.Content, path);
                // A file with no matches is never saved, so its stored contents stay as they were.
                if (!scan.CanProcess || scan.MatchCount == 0) return scan;
                int replaced = ReplaceInRange(doc, doc.Content, options);
                if (replaced > 0)
                {
                    doc.Save();
                    scan.Status = "已替换";
                }
                else
                {
                    scan.Status = "未替换（匹配位于域或超链接中）";
                }
                return scan;
            }
            catch (Exception ex) { return Failed(path, "替换失败：" + ex.Message); }
            finally { Close(doc); }
        }

        private static Word.Application GetApplication()
        {
            // Uses the WordStaHandler application, or WordHandler's wordApp when that is null.
            return WordStaHandler.Instance.GetApplication() ?? WordHandler.Instance?.wordApp;
        }

        /// <summary>当前文档的范围：scope 为 selection 且有选区时为选区，否则为全文。</summary>
        private static Word.Range GetCurrentScope(Word.Application app, BatchTextReplaceOptions options)
        {
            if (string.Equals(options.CurrentDocumentScope, "selection", StringComparison.OrdinalIgnoreCase)
                && WordOperators.HasRealSelection(app.Selection))
            {
                return app.Selection.Range.Duplicate;
            }
            // Any other scope value, or no real selection, uses the whole document content.
            return app.ActiveDocument.Content;
        }

        private static Word.Document Open(string path, bool readOnly)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("文件不存在", path);
            // The read-only attribute is checked only for writing, so such files can still be
            // scanned.
            if (!readOnly && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) throw new InvalidOperationException("只读文件，已跳过");
            var app = GetApplication();
            if (app == null) throw new InvalidOperationException("无法连接 Word/WPS 宿主");
            object file = path;
            object readOnlyArg = readOnly;
            object visible = false;
            // Opened invisibly, passing only file, ReadOnly and Visible.
            return app.Documents.Open(ref file, ReadOnly: ref readOnlyArg, Visible: ref visible);
        }

        private static void Close(Word.Document doc)
        {
            if (doc == null) return;
            try
            {
                // Changes not already saved by ReplaceOfficeFile are discarded, and close errors
                // are swallowed.
                object saveChanges = Word.WdSaveOptions.wdDoNotSaveChanges;
                object missing = Type.Missing;
                doc.Close(ref saveChanges, ref missing, ref missing);
            }
            catch { }
        }

        private static BatchTextReplaceItem ScanDocument(Word.Document doc, BatchTextReplaceOptions options, string name, Word.Range scope, string path)
        {
            var item = new BatchTextReplaceItem { Name = name, Path = path, Kind = "Word", Selected = true };
            // Returns before CanProcess is set to true, so the replace paths stop here.
            if (string.IsNullOrEmpty(options.FindText)) { item.Status = "请先输入查找内容"; return item; }
            try
            {
                Word.Paragraphs paragraphs = scope.Paragraphs;
                int count = paragraphs.Count;
                for (int i = 1; i <= count; i++)
                {
                    // i counts paragraphs within the scope rather than the whole document, so
                    // "第1段" is the first paragraph of a selection.
                    string text = ParagraphText(doc, paragraphs[i].Range, scope, out _);
                    int hits = BatchTextReplaceFileService.CountMatches(text, options);
                    if (hits > 0)
                    {
                        item.MatchCount += hits;
                        BatchTextReplaceFileService.PopulateMatches(item, text, options, "第" + i + "段");
                    }
                }
                // Selected follows whether anything matched, so documents without matches start unticked.
                item.CanProcess = true;
                item.Selected = item.MatchCount > 0;
                item.Status = item.MatchCount > 0 ? "已找到" : "未找到";
            }
            catch (Exception ex) { item.Status = "扫描失败：" + ex.Message; }
            return item;
        }

        /// <summary>逐段（从后往前）替换，跳过含域或超链接的段落；返回改动的段落数。</summary>
        private static int ReplaceInRange(Word.Document doc, Word.Range scope, BatchTextReplaceOptions options)
        {
            int changed = 0;
            Word.Paragraphs paragraphs = scope.Paragraphs;
            // Going from last to first means a length change in one paragraph does not move the
            // positions of the earlier paragraphs still waiting to be processed.
            for (int i = paragraphs.Count; i >= 1; i--)
            {
                string text = ParagraphText(doc, paragraphs[i].Range, scope, out Word.Range content);
                // content is null when the paragraph lies outside the scope.
                if (content == null || BatchTextReplaceFileService.CountMatches(text, options) == 0) continue;
                string replaced = BatchTextReplaceFileService.Replace(text, options);
                // A paragraph counts only when its text actually changed and the write was
                // accepted.
                if (replaced != text && WordHelper.TryReplaceRangeText(content, replaced)) changed++;
            }
            return changed;
        }

        /// <summary>段落在 scope 内、不含段落与单元格结束标记的文字及其范围。</summary>
        private static string ParagraphText(Word.Document doc, Word.Range paragraphRange, Word.Range scope, out Word.Range content)
        {
            // Clips the paragraph to the scope. Example: paragraph 100–150 with selection 120–200
            // gives 120–150.
            int start = Math.Max(paragraphRange.Start, scope.Start);
            int end = Math.Min(paragraphRange.End, scope.End);
            content = null;
            if (end <= start) return string.Empty;

            Word.Range part = doc.Range(start, end);
            // Trailing paragraph and cell marks are trimmed, so content covers only the text
            // itself. Example: "abc\r" starting at 120 gives the content range 120–123.
            string text = (part.Text ?? string.Empty).TrimEnd('\r', '\a');
            content = doc.Range(start, start + text.Length);
            return text;
        }

        private static BatchTextReplaceItem Failed(string path, string status)
        {
            // Name is taken from the file name part of path; Status carries the reason shown to
            // the user.
            return new BatchTextReplaceItem { Name = Path.GetFileName(path), Path = path, Kind = "Word", Status = status };
        }
    }
}
