/*
 * Scans and replaces text in Excel workbooks, either the workbook open in the host or one opened
 * from a path. Every entry point runs ScanWorkbook first, which counts matches into a
 * BatchTextReplaceItem. Replacing goes ahead only when that scan set CanProcess and found at least
 * one match. Counting and replacing take the same branch: when formulas are skipped or the match
 * mode is not "literal", each cell is read and rewritten through BatchTextReplaceFileService;
 * otherwise Excel's own Find and Replace are used. Workbooks opened from a path are closed without
 * saving in finally, so the replace path saves explicitly first.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.Excel;
using Miravik.Mix.Common;
using Miravik.Common;

namespace Miravik.Excel.Component
{
    /// <summary>Excel 宿主实现批量替换接口。</summary>
    internal sealed class BatchTextReplaceHost : IBatchTextReplaceHost
    {
        /// <summary>
        /// Passes current as true, so a "selection" scope counts only the host's current selection
        /// instead of every sheet.
        /// </summary>
        public BatchTextReplaceItem ScanCurrent(BatchTextReplaceOptions options)
        {
            var app = GetApplication();
            if (app == null || app.ActiveWorkbook == null) return Failed("当前文件", "未打开 Excel/WPS 工作簿");
            return ScanWorkbook(app.ActiveWorkbook, options, "当前打开工作簿", true);
        }

        public BatchTextReplaceItem ReplaceCurrent(BatchTextReplaceOptions options)
        {
            var app = GetApplication();
            if (app == null || app.ActiveWorkbook == null) return Failed("当前文件", "未打开 Excel/WPS 工作簿");
            var result = ScanWorkbook(app.ActiveWorkbook, options, "当前打开工作簿", true);
            // The scan result is returned as is when the find text is empty, the scan threw, or
            // nothing matched, so its Status already says why.
            if (!result.CanProcess || result.MatchCount == 0) return result;
            // 当前工作簿替换仅支持当前选区。
            if (string.Equals(options.CurrentDocumentScope, "selection", StringComparison.OrdinalIgnoreCase))
            {
                // RangeReplace snapshots into UnDoManager.token, so the undo session is opened here.
                UnDoManager.token = UnDoManager.Begin("IxmeZo");
                // Undo only works if the session is opened before this call, because RangeReplace
                // records into UnDoManager.token.
                string message = Miravik.Excel.Controls.RFunction.RangeReplace(options.FindText, options.ReplaceText, options.MatchCase, options.MatchWholeWord, null);
                // Any message containing "成功" maps to a fixed status; any other message becomes
                // the status, while MatchCount still holds the scan's count.
                result.Status = message.Contains("成功") ? "已替换" : message;
                return result;
            }
            // For any scope other than selection, the scan result and its matches are thrown away
            // and a failure item is returned.
            return Failed("当前打开工作簿", "整本工作簿替换需逐工作表建立撤销快照，当前版本请先选择目标区域");
        }

        public BatchTextReplaceItem ScanOfficeFile(string path, BatchTextReplaceOptions options)
        {
            Workbook workbook = null;
            // Opens the file read-only and shows its file name while keeping the full path. A
            // failure to open or scan becomes a status, and Close(false) in finally discards any
            // change.
            try { workbook = Open(path, true); return ScanWorkbook(workbook, options, System.IO.Path.GetFileName(path), false, path); }
            catch (Exception ex) { return Failed(path, "读取失败：" + ex.Message); }
            finally { if (workbook != null) { try { workbook.Close(false); } catch { } } }
        }

        public BatchTextReplaceItem ReplaceOfficeFile(string path, BatchTextReplaceOptions options)
        {
            Workbook workbook = null;
            try
            {
                // Open throws when the file carries the read-only attribute, and the catch below
                // turns that into a "替换失败" status.
                workbook = Open(path, false);
                var scan = ScanWorkbook(workbook, options, System.IO.Path.GetFileName(path), false, path);
                if (!scan.CanProcess || scan.MatchCount == 0) return scan;
                // The scan for a path always covers every sheet, because current is false.
                // Replacing likewise covers every sheet's UsedRange, so both look at the same
                // cells.
                foreach (Worksheet sheet in workbook.Worksheets) ReplaceRange(sheet.UsedRange, options);
                // The save must come before the Close(false) in finally, which would otherwise
                // drop the changes.
                workbook.Save(); scan.Status = "已替换"; return scan;
            }
            catch (Exception ex) { return Failed(path, "替换失败：" + ex.Message); }
            finally { if (workbook != null) { try { workbook.Close(false); } catch { } } }
        }

        private static Microsoft.Office.Interop.Excel.Application GetApplication()
        {
            var app = ExcelStaHandler.Instance.GetApplication();
            // Falls back to the application held by ExcelHandler when the STA handler has none.
            if (app == null && ExcelHandler.Instance != null) app = ExcelHandler.Instance.xlApp;
            return app;
        }

        private static Workbook Open(string path, bool readOnly)
        {
            // These checks throw, and the callers' catch blocks turn the messages into item
            // statuses. The read-only attribute check applies only when opening for writing.
            if (!File.Exists(path)) throw new FileNotFoundException("文件不存在", path);
            if (!readOnly && (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) throw new InvalidOperationException("只读文件，已跳过");
            var app = GetApplication();
            if (app == null) throw new InvalidOperationException("无法连接 Excel/WPS 宿主");
            // UpdateLinks 0 opens without updating external links, and the seventh argument,
            // IgnoreReadOnlyRecommended, is true, so the file opens without the read-only
            // recommendation prompt.
            return app.Workbooks.Open(path, 0, readOnly, Type.Missing, Type.Missing, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        private static BatchTextReplaceItem ScanWorkbook(Workbook workbook, BatchTextReplaceOptions options, string name, bool current, string path = "")
        {
            var item = new BatchTextReplaceItem { Name = name, Path = path, Kind = "Excel", Selected = true };
            // With empty find text, CanProcess is never set, so both replace paths stop at their
            // scan check.
            if (options.FindText == null || options.FindText.Length == 0) { item.Status = "请先输入查找内容"; return item; }
            try
            {
                if (current && string.Equals(options.CurrentDocumentScope, "selection", StringComparison.OrdinalIgnoreCase))
                {
                    var app = GetApplication();
                    // When the selection is not a Range, such as a shape, the cast yields null and
                    // CountRange returns 0.
                    item.MatchCount = CountRange(app.Selection as Range, options, item, "当前选区");
                }
                else foreach (Worksheet sheet in workbook.Worksheets) item.MatchCount += CountRange(sheet.UsedRange, options, item, sheet.Name);
                // These are set only after counting succeeds. Selected is replaced by whether any
                // match exists, overriding the initial true.
                item.CanProcess = true; item.Selected = item.MatchCount > 0;
                item.Status = item.MatchCount > 0 ? "已找到" : "未找到";
            }
            catch (Exception ex) { item.Status = "扫描失败：" + ex.Message; }
            return item;
        }

        /// <summary>
        /// Totals matches in a range in one of two ways. The per-cell branch adds up CountMatches
        /// for each cell and records locations on item. The native branch counts matching cells
        /// rather than occurrences and records no locations.
        /// </summary>
        private static int CountRange(Range range, BatchTextReplaceOptions options, BatchTextReplaceItem item = null, string location = "工作表")
        {
            if (range == null) return 0;
            // 跳过公式或非字面匹配模式时逐单元格计数。
            if (options.SkipFormulas || !string.Equals(options.MatchMode, "literal", StringComparison.OrdinalIgnoreCase))
            {
                int total = 0;
                foreach (Range cell in range.Cells)
                {
                    try
                    {
                        // A cell that throws while being read is skipped by the empty catch and
                        // adds nothing to the total.
                        if (options.SkipFormulas && Convert.ToBoolean(cell.HasFormula)) continue;
                        string text = Convert.ToString(cell.Value2);
                        int hits = BatchTextReplaceFileService.CountMatches(text, options);
                        total += hits;
                        // Addresses are requested without absolute markers, so a hit in B3 of
                        // "Sheet1" is recorded as "Sheet1!B3".
                        if (hits > 0 && item != null)
                            BatchTextReplaceFileService.PopulateMatches(item, text, options, location + "!" + cell.get_Address(false, false, XlReferenceStyle.xlA1));
                    }
                    catch { }
                }
                return total;
            }
            // xlWhole requires the whole cell value to equal the find text. It does not test word
            // boundaries.
            object lookAt = options.MatchWholeWord ? XlLookAt.xlWhole : XlLookAt.xlPart;
            Range found = range.Find(options.FindText, Type.Missing, XlFindLookIn.xlValues, lookAt, XlSearchOrder.xlByRows, XlSearchDirection.xlNext, options.MatchCase, Type.Missing, false);
            if (found == null) return 0;
            // FindNext wraps around, so the loop stops when it comes back to the first address.
            // With hits in A1 and C4, it counts A1 and C4, gets A1 again, and returns 2.
            string first = found.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1); int count = 0;
            do
            {
                count++;
                found = range.FindNext(found);
            } while (found != null && !string.Equals(found.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1), first, StringComparison.OrdinalIgnoreCase));
            return count;
        }

        /// <summary>
        /// Takes the same branch as CountRange, so the cells that were counted are the ones that
        /// get rewritten.
        /// </summary>
        private static void ReplaceRange(Range range, BatchTextReplaceOptions options)
        {
            if (range == null) return;
            // 跳过公式或非字面匹配模式时逐单元格替换。
            if (options.SkipFormulas || !string.Equals(options.MatchMode, "literal", StringComparison.OrdinalIgnoreCase))
            {
                foreach (Range cell in range.Cells)
                {
                    try
                    {
                        if (options.SkipFormulas && Convert.ToBoolean(cell.HasFormula)) continue;
                        string old = Convert.ToString(cell.Value2);
                        // Value2 is written only when a match exists, so cells without a match are
                        // left untouched.
                        if (BatchTextReplaceFileService.CountMatches(old, options) > 0)
                            cell.Value2 = BatchTextReplaceFileService.Replace(old, options);
                    }
                    catch { }
                }
                // This return keeps the native Replace below from running again over cells already
                // handled one by one.
                return;
            }
            // 普通替换使用 Excel 原生 Replace。
            range.Replace(options.FindText, options.ReplaceText ?? string.Empty, options.MatchWholeWord ? XlLookAt.xlWhole : XlLookAt.xlPart, XlSearchOrder.xlByRows, options.MatchCase, Type.Missing, false, false);
        }

        /// <summary>
        /// The name is the file name of path. For a fixed label such as "当前文件", that is the label
        /// itself.
        /// </summary>
        private static BatchTextReplaceItem Failed(string path, string status) { return new BatchTextReplaceItem { Name = System.IO.Path.GetFileName(path), Path = path, Kind = "Excel", Status = status }; }
    }
}
