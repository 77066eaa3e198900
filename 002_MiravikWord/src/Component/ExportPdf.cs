/*
 * Lists Word documents for a web-based "export to PDF" dialog and exports the chosen page ranges
 * as PDF files. ShowExportPdfDialog keeps a single dialog alive, and every request from its page
 * goes through HandleWebMessage, which replies with a JSON object carrying a success flag. Work
 * that touches Word or shows pickers is routed through WordStaHandler's InvokeOnSTAAsync. The
 * export runs in order: BuildRequest reads the page payload, ExecuteExport filters the selected
 * items, and ExportOne resolves, measures and writes each document. ExportOne adds its outcome to
 * one shared ExportPdfBatchResult, which ShowResultInfo then summarises. The settings JSON is the
 * only state kept between sessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    public partial class ExportPdf
    {
        private const string FEATURE_KEY = "btnExportPdf";
        /// <summary>
        /// Holds the one open dialog; it is reset to null when the form closes, so the next call
        /// builds a new one.
        /// </summary>
        private static WebViewForm _dialog;

        public static void ShowExportPdfDialog()
        {
            try
            {
                // The IsDisposed check also covers a form that was disposed without this field
                // being cleared, so a dead form is never reactivated.
                if (_dialog != null && !_dialog.IsDisposed)
                {
                    _dialog.Activate();
                    return;
                }

                var size = new System.Drawing.Size(906, 628);
                _dialog = new WebViewForm(ResolveHtmlPath(), size, false, true, true)
                {
                    Text = "导出PDF",
                    StartPosition = FormStartPosition.CenterScreen
                };
                _dialog.RegisterHandler(HandleWebMessage);
                // Clearing the field here is what lets a later call rebuild the dialog instead of
                // activating a closed form.
                _dialog.FormClosed += (sender, args) => _dialog = null;
                _dialog.Show();
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开 Word 导出PDF失败：" + ex.Message, ex);
                InfoBox.ShowError("打开导出PDF失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Probes three candidate locations in order and returns the first that exists. If none
        /// exists it still returns the base-directory path, so the form always receives a path.
        /// </summary>
        private static string ResolveHtmlPath()
        {
            foreach (var path in new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "Miravik.Word", "WordHtml", "ExportPdf.html"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "ExportPdf.html"),
                Path.Combine("WordHtml", "ExportPdf.html")
            })
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "ExportPdf.html");
        }

        /// <summary>
        /// Maps each action name sent by the page to a handler. An unknown action or any exception
        /// becomes a success=false reply with a message, so the page always gets an answer instead
        /// of an unhandled fault.
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JObject payload, string id)
        {
            try
            {
                switch (action)
                {
                    case "LoadExportPdfData":
                        // The config is read before the document list, so the page gets saved
                        // settings, open documents and capabilities in one reply.
                        var config = LoadConfig();
                        var docs = await WordStaHandler.Instance.InvokeOnSTAAsync(GetOpenDocumentItems).ConfigureAwait(false);
                        return JToken.FromObject(new { success = true, config, items = docs, capabilities = GetCapabilities() });

                    case "AddExportPdfFiles":
                        var files = await WordStaHandler.Instance.InvokeOnSTAAsync(SelectDocumentFiles).ConfigureAwait(false);
                        return JToken.FromObject(new { success = true, items = files });

                    case "SelectExportPdfFolder":
                        return JToken.FromObject(SelectFolder());

                    case "SaveExportPdfConfig":
                        SaveConfig(payload?["config"] as JObject);
                        return JToken.FromObject(new { success = true });

                    case "ExecuteExportPdf":
                        var request = BuildRequest(payload);
                        // The config is saved before the export starts, so the user's choices
                        // persist even if every item then fails.
                        SaveConfig(payload?["config"] as JObject);
                        // The request was fully built from the payload above, so the lambda
                        // captures only plain data.
                        var result = await WordStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteExport(request)).ConfigureAwait(false);
                        ShowResultInfo(result);
                        return JToken.FromObject(result);

                    case "OpenExportPdfHelp":
                        HelpManager.ShowCtrlHelp(FEATURE_KEY, "导出PDF", "导出*导出PDF");
                        return JToken.FromObject(new { success = true });

                    default:
                        return JToken.FromObject(new { success = false, message = "未知操作：" + action });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Word 导出PDF操作异常：" + action, ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Tells the shared page what the Word variant supports. Both watermark and image output
        /// are reported false, so the page can hide those options.
        /// </summary>
        private static object GetCapabilities()
        {
            return new
            {
                appName = "Word",
                documentLabel = "Word",
                addButtonText = "添加Word文件",
                watermarkable = false,
                imageOutputSupported = false,
                notes = new[]
                {
                    "默认列出当前已打开的 Word 文档，也可以添加本地 Word 文件批量导出。",
                    "每个文件可单独设置起止页，超出页数的范围会在导出前按实际页数校验。",
                    "未保存文档会导出到桌面的大眼夹PDF导出目录；本地文件默认导出到源文件同目录。",
                    "Word 版本当前导出普通 PDF，不对原始文档写入水印或图片化处理。"
                }
            };
        }

        /// <summary>
        /// Returns normalized settings from user settings. An empty string, unparsable JSON or a
        /// null result all fall back to defaults; a read error is logged as a warning and never
        /// rethrown.
        /// </summary>
        private static ExportPdfConfig LoadConfig()
        {
            try
            {
                var json = Properties.Settings.Default.ExportPdfConfig;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var config = JsonConvert.DeserializeObject<ExportPdfConfig>(json);
                    if (config != null)
                    {
                        return config.Normalize();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("Word 导出PDF配置读取失败：" + ex.Message);
            }

            return new ExportPdfConfig().Normalize();
        }

        private static void SaveConfig(JObject json)
        {
            if (json == null)
            {
                return;
            }

            // A payload that deserializes to null falls back to defaults. Normalizing before
            // storing keeps the saved JSON limited to ExportType "pdf" and SaveLocation "source"
            // or "custom".
            var config = json.ToObject<ExportPdfConfig>()?.Normalize() ?? new ExportPdfConfig().Normalize();
            Properties.Settings.Default.ExportPdfConfig = JsonConvert.SerializeObject(config);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// A cancelled dialog or empty selection yields an empty list, so the page adds nothing.
        /// </summary>
        private static List<ExportPdfItem> SelectDocumentFiles()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "添加要导出的Word文件";
                dialog.Filter = "Word 文件(*.doc;*.docx;*.docm;*.rtf)|*.doc;*.docx;*.docm;*.rtf|所有文件(*.*)|*.*";
                dialog.Multiselect = true;
                if (dialog.ShowDialog() != DialogResult.OK || dialog.FileNames.Length == 0)
                {
                    return new List<ExportPdfItem>();
                }

                return BuildFileItems(dialog.FileNames);
            }
        }

        /// <summary>
        /// Builds one item per file that still exists, measuring its page count through Word. A
        /// file already open in Word is reused; otherwise it is opened read-only and invisible only
        /// for counting, then closed. A failure on one file becomes an invalid item with the error
        /// text, and the remaining files are still processed. With no Word application the result
        /// is empty.
        /// </summary>
        private static List<ExportPdfItem> BuildFileItems(IEnumerable<string> fileNames)
        {
            var result = new List<ExportPdfItem>();
            var app = WordStaHandler.Instance.GetApplication() ?? WordHandler.Instance?.wordApp;
            if (app == null)
            {
                return result;
            }

            // Paths that no longer exist are dropped silently rather than reported.
            foreach (var path in fileNames.Where(File.Exists))
            {
                Word.Document doc = null;
                // Marks documents opened by this method, so documents the user already had open
                // are never closed here.
                var opened = false;
                try
                {
                    doc = FindOpenDocument(app, path);
                    if (doc == null)
                    {
                        object filePath = path;
                        object readOnly = true;
                        object visible = false;
                        doc = app.Documents.Open(ref filePath, ReadOnly: ref readOnly, Visible: ref visible);
                        opened = true;
                    }

                    var pages = SafePageCount(doc);
                    // Defaults the range to the whole document. For example, 12 pages gives
                    // StartPage 1 and EndPage 12, while 0 pages marks the item invalid.
                    result.Add(new ExportPdfItem
                    {
                        Key = "path:" + path,
                        SourceType = "path",
                        Name = Path.GetFileName(path),
                        Path = path,
                        PageCount = pages,
                        StartPage = 1,
                        EndPage = pages,
                        Selected = true,
                        Status = pages > 0 ? "校验成功" : "没有可导出的页面",
                        Valid = pages > 0
                    });
                }
                catch (Exception ex)
                {
                    result.Add(new ExportPdfItem
                    {
                        Key = "path:" + path,
                        SourceType = "path",
                        Name = Path.GetFileName(path),
                        Path = path,
                        Status = "校验失败：" + ex.Message,
                        Valid = false
                    });
                }
                finally
                {
                    // Close errors are swallowed so the COM release below still runs; changes are
                    // discarded because the file was only read.
                    if (opened && doc != null)
                    {
                        try
                        {
                            object notSaved = Word.WdSaveOptions.wdDoNotSaveChanges;
                            object originalFormat = Type.Missing;
                            object routeDocument = Type.Missing;
                            doc.Close(ref notSaved, ref originalFormat, ref routeDocument);
                        }
                        catch { }

                        try
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(doc);
                        }
                        catch { }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns either the chosen path or a failure message, in the same success/message shape
        /// as the other actions.
        /// </summary>
        private static object SelectFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择PDF保存位置";
                if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return new { success = true, path = dialog.SelectedPath };
                }
            }

            return new { success = false, message = "未选择文件夹" };
        }

        /// <summary>
        /// A missing config or items array falls back to defaults or an empty list. Page numbers
        /// are taken as sent and are only clamped later, in ExportOne.
        /// </summary>
        private static ExportPdfRequest BuildRequest(JToken payload)
        {
            return new ExportPdfRequest
            {
                Config = (payload?["config"] as JObject)?.ToObject<ExportPdfConfig>()?.Normalize() ?? new ExportPdfConfig().Normalize(),
                Items = (payload?["items"] as JArray)?.ToObject<List<ExportPdfItem>>() ?? new List<ExportPdfItem>()
            };
        }

        /// <summary>
        /// Returns a result with a single failure when Word cannot be reached or nothing is
        /// selected. Otherwise each selected item is exported independently into the same result,
        /// so one failure does not stop the rest.
        /// </summary>
        private static ExportPdfBatchResult ExecuteExport(ExportPdfRequest request)
        {
            var result = new ExportPdfBatchResult();
            var app = WordStaHandler.Instance.GetApplication() ?? WordHandler.Instance?.wordApp;
            if (app == null)
            {
                result.AddFailure("Word", "无法获取 Word 应用程序。");
                return result;
            }

            var items = (request.Items ?? new List<ExportPdfItem>()).Where(i => i.Selected).ToList();
            if (items.Count == 0)
            {
                result.AddFailure("导出PDF", "请至少勾选一个文件。");
                return result;
            }

            foreach (var item in items)
            {
                ExportOne(app, item, request.Config, result);
            }

            return result;
        }

        /// <summary>
        /// Recounts pages at export time, because the document may have changed since the list was
        /// built, then clamps the requested range and writes that span to a unique PDF path. Every
        /// error is recorded as a failure for this item.
        /// </summary>
        private static void ExportOne(Word.Application app, ExportPdfItem item, ExportPdfConfig config, ExportPdfBatchResult result)
        {
            Word.Document doc = null;
            var opened = false;

            try
            {
                // The out flag reports whether this call opened the document; only then does the
                // finally block close and release it.
                doc = ResolveDocument(app, item, out opened);
                if (doc == null)
                {
                    result.AddFailure(item.Name, "无法打开文件。");
                    return;
                }

                var totalPages = SafePageCount(doc);
                var range = ExportPdfRules.NormalizeRange(item.StartPage, item.EndPage, totalPages);
                // NormalizeRange returns zeros only when the document has no pages.
                if (range.Start <= 0 || range.End <= 0)
                {
                    result.AddFailure(item.Name, "没有可导出的页面。");
                    return;
                }

                var useSourceFolder = config.SaveLocation != "custom";
                // A document with no file on disk gets an empty source path from SafeFullName, so
                // BuildOutputPath falls back to the desktop export folder.
                var output = ExportPdfRules.BuildOutputPath(SafeFullName(doc), SafeName(doc), config.CustomFolder, useSourceFolder, string.Empty, "Word文档");
                output = ExportPdfRules.NormalizePdfOutputPath(output);
                // Needed because the desktop fallback or a custom folder may not exist yet;
                // CreateDirectory does nothing when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // Positional arguments: do not open the PDF afterwards, optimise for print, export
                // From..To pages, content only, exclude document properties, keep IRM, no
                // bookmarks, include structure tags, bitmap missing fonts, not PDF/A.
                doc.ExportAsFixedFormat(
                    output,
                    Word.WdExportFormat.wdExportFormatPDF,
                    false,
                    Word.WdExportOptimizeFor.wdExportOptimizeForPrint,
                    Word.WdExportRange.wdExportFromTo,
                    range.Start,
                    range.End,
                    Word.WdExportItem.wdExportDocumentContent,
                    false,
                    true,
                    Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                    true,
                    true,
                    false,
                    Type.Missing);

                // Counted only after ExportAsFixedFormat returns without throwing.
                result.Exported++;
                result.Outputs.Add(output);
            }
            catch (Exception ex)
            {
                result.AddFailure(item.Name, ex.Message);
            }
            finally
            {
                if (opened && doc != null)
                {
                    try
                    {
                        object notSaved = Word.WdSaveOptions.wdDoNotSaveChanges;
                        object originalFormat = Type.Missing;
                        object missing = Type.Missing;
                        doc.Close(ref notSaved, ref originalFormat, ref missing);
                    }
                    catch { }

                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(doc);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reading a COM property can throw, so a blank name or an error both yield the default
        /// name.
        /// </summary>
        private static string SafeName(Word.Document doc)
        {
            try { return string.IsNullOrWhiteSpace(doc?.Name) ? "Word文档" : doc.Name; }
            catch { return "Word文档"; }
        }

        /// <summary>
        /// Returns an empty string when FullName is blank or equals the bare name, as it does for a
        /// document never saved to disk. Callers treat that as "no source folder".
        /// </summary>
        private static string SafeFullName(Word.Document doc)
        {
            try
            {
                var path = doc?.FullName;
                return string.IsNullOrWhiteSpace(path) || path.Equals(SafeName(doc), StringComparison.OrdinalIgnoreCase) ? string.Empty : path;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// A null document or a failing statistics call yields 0, which callers treat as nothing to
        /// export.
        /// </summary>
        private static int SafePageCount(Word.Document doc)
        {
            try
            {
                object missing = Type.Missing;
                return doc?.ComputeStatistics(Word.WdStatistic.wdStatisticPages, ref missing) ?? 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Shows one of three outcomes. With no failures it reports the count; with 2 exported and
        /// 1 failed it warns "2 exported, 1 failed"; with none exported it shows the first
        /// failure's message.
        /// </summary>
        private static void ShowResultInfo(ExportPdfBatchResult result)
        {
            if (result == null)
            {
                return;
            }

            if (result.Success)
            {
                InfoBox.ShowInfo($"导出完成，共导出 {result.Exported} 个PDF。");
            }
            else if (result.Exported > 0)
            {
                InfoBox.ShowWarning($"已导出 {result.Exported} 个PDF，失败 {result.Failures.Count} 个。");
            }
            else
            {
                InfoBox.ShowError(result.Failures.FirstOrDefault()?.Message ?? "导出失败。");
            }
        }
    }
}
