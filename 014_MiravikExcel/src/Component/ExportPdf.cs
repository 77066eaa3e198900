/*
 * Runs a single Excel-to-PDF export window whose web page sends named actions that
 * HandleWebMessage dispatches to loading settings, listing open workbooks, picking files or a
 * folder, saving settings and exporting. Every call that touches the Excel object model goes
 * through RunOnExcelSta, so it runs on the Excel STA thread while the caller waits. Settings
 * persist as JSON in the application settings and are normalized on every load and save. An export
 * walks the selected items and resolves each one to a workbook that is already open, opened
 * read-only from its path, or picked by its open index. It then writes the PDF next to the source
 * or into a chosen folder, closes only workbooks it opened itself, and gathers the outcome in a
 * batch result that decides the final message box.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// Excel 导出 PDF 工具。
    /// </summary>
    public class ExportPdf
    {
        /// <summary>
        /// Help key passed to HelpManager when the page asks for help.
        /// </summary>
        private const string FEATURE_KEY = "btnExportPdf";
        /// <summary>
        /// The one live dialog; it is cleared on close so the next call builds a fresh window
        /// instead of touching a disposed one.
        /// </summary>
        private static WebViewForm _dialog;

        public static void ShowExportPdfDialog()
        {
            try
            {
                // A second request while the window is open only brings it to the front, so there
                // is never more than one dialog.
                if (_dialog != null && !_dialog.IsDisposed)
                {
                    _dialog.Activate();
                    return;
                }

                _dialog = new WebViewForm(ResolveHtmlPath(), new System.Drawing.Size(906, 628), false, true, true)
                {
                    Text = "导出PDF",
                    StartPosition = FormStartPosition.CenterScreen
                };
                // The handler is registered before Show so messages the page sends as soon as it
                // loads are not lost.
                _dialog.RegisterHandler(HandleWebMessage);
                _dialog.FormClosed += (_, __) => _dialog = null;
                _dialog.Show();
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开 Excel 导出PDF失败：" + ex.Message, ex);
                InfoBox.ShowError("打开导出PDF失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Tries the three candidate locations in order and returns the first that exists. If none
        /// exist it still returns the base-directory path, so the form always receives a path.
        /// </summary>
        private static string ResolveHtmlPath()
        {
            var candidates = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "Miravik.Excel", "ExcelHtml", "ExportPdf.html"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "ExportPdf.html"),
                Path.Combine("ExcelHtml", "ExportPdf.html")
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelHtml", "ExportPdf.html");
        }

        /// <summary>
        /// Every branch finishes synchronously and returns a completed task. Plain results are
        /// wrapped by Success, while folder and export results are returned as built because they
        /// carry their own success flag. Any exception becomes {success = false, message} instead
        /// of reaching the page.
        /// </summary>
        private static System.Threading.Tasks.Task<JToken> HandleWebMessage(string action, JObject payload, string id)
        {
            try
            {
                switch (action)
                {
                    case "LoadExportPdfData":
                        // Open workbooks are read on the STA thread, but settings and capabilities
                        // need no Excel access.
                        return Success(new
                        {
                            config = LoadConfig(),
                            items = RunOnExcelSta(GetOpenWorkbookItems),
                            capabilities = GetCapabilities()
                        });
                    case "AddExportPdfFiles":
                        return Success(new { items = RunOnExcelSta(SelectWorkbookFiles) });
                    case "SelectExportPdfFolder":
                        // The folder dialog needs no Excel object, so it runs directly without the
                        // STA wrapper.
                        return System.Threading.Tasks.Task.FromResult(JToken.FromObject(SelectFolder()));
                    case "SaveExportPdfConfig":
                        SaveConfig(payload?["config"] as JObject);
                        return Success(new { });
                    case "ExecuteExportPdf":
                        // The request is parsed before the settings are saved, and the settings
                        // are saved even if the export later fails. The message box is shown
                        // before the page receives the result.
                        var request = BuildRequest(payload);
                        SaveConfig(payload?["config"] as JObject);
                        var result = RunOnExcelSta(() => ExecuteExport(request));
                        ShowResultInfo(result);
                        return System.Threading.Tasks.Task.FromResult(JToken.FromObject(result));
                    case "OpenExportPdfHelp":
                        HelpManager.ShowCtrlHelp(FEATURE_KEY, "导出PDF", "扩展工具*导出PDF");
                        return Success(new { });
                    default:
                        return System.Threading.Tasks.Task.FromResult(JToken.FromObject(new { success = false, message = "未知操作：" + action }));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Excel 导出PDF操作异常：" + action, ex);
                return System.Threading.Tasks.Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        /// <summary>
        /// Adds success = true only when the data has neither "success" nor "Success", so a
        /// caller's own flag wins. For example, new { } becomes {"success": true}.
        /// </summary>
        private static System.Threading.Tasks.Task<JToken> Success(object data)
        {
            var jobj = JObject.FromObject(data ?? new { });
            if (jobj["success"] == null && jobj["Success"] == null) jobj["success"] = true;
            return System.Threading.Tasks.Task.FromResult((JToken)jobj);
        }

        /// <summary>
        /// The closure stores the value in result, and the method returns it right after
        /// InvokeOnSTAAndWait, which relies on that call waiting until the action has run.
        /// </summary>
        private static T RunOnExcelSta<T>(Func<T> action)
        {
            T result = default(T);
            ExcelStaHandler.Instance.InvokeOnSTAAndWait(() => result = action());
            return result;
        }

        /// <summary>
        /// Static text and feature flags that the page uses to label itself; print-area and
        /// PDF-repair options are reported as unavailable.
        /// </summary>
        private static object GetCapabilities()
        {
            return new
            {
                scopeText = "Excel",
                documentTypeText = "Excel",
                emptyStateButtonText = "添加Excel文件",
                canSetPrintArea = false,
                canRepairPdfOutput = false,
                notes = new[]
                {
                    "默认列出当前已打开的 Excel 工作簿，也可以添加本地 Excel 文件批量导出。",
                    "页数按工作簿打印页导出，实际分页以 Excel 页面设置和打印区域为准。",
                    "未保存工作簿会导出到桌面的大眼夹PDF导出目录；本地文件默认导出到源文件同目录。",
                    "Excel 版本当前导出普通 PDF，不对原始工作簿写入水印或图片化处理。"
                }
            };
        }

        /// <summary>
        /// Falls back to default settings when the stored text is blank, deserializes to null, or
        /// fails to parse. Parse errors are logged only as a warning.
        /// </summary>
        private static ExportPdfConfig LoadConfig()
        {
            try
            {
                var raw = Miravik.Excel.Properties.Settings.Default.ExportPdfConfig;
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    var config = JsonConvert.DeserializeObject<ExportPdfConfig>(raw);
                    if (config != null) return config.Normalize();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("Excel 导出PDF配置读取失败：" + ex.Message);
            }

            return new ExportPdfConfig().Normalize();
        }

        /// <summary>
        /// A null config leaves the stored settings untouched. Otherwise the config is normalized
        /// before it is stored, so only known SaveLocation values are persisted.
        /// </summary>
        private static void SaveConfig(JObject json)
        {
            if (json == null) return;
            var config = json.ToObject<ExportPdfConfig>()?.Normalize() ?? new ExportPdfConfig().Normalize();
            Miravik.Excel.Properties.Settings.Default.ExportPdfConfig = JsonConvert.SerializeObject(config);
            Miravik.Excel.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Excel collections are 1-based. A saved workbook is keyed by its full path and an unsaved
        /// one by "open:" plus its index. Only the last workbook starts selected. PageCount and
        /// EndPage hold the worksheet count with a floor of 1, so a 3-sheet book gives 1..3 and a
        /// book with no worksheets gives 1..1 but is marked invalid.
        /// </summary>
        private static List<ExportPdfItem> GetOpenWorkbookItems()
        {
            var items = new List<ExportPdfItem>();
            // Uses the STA handler's application and falls back to ExcelHandler's when that is
            // null.
            var app = ExcelStaHandler.Instance.GetApplication() ?? ExcelHandler.Instance?.xlApp;
            if (app?.Workbooks == null) return items;

            for (int i = 1; i <= app.Workbooks.Count; i++)
            {
                var wb = app.Workbooks[i];
                var sheetCount = SafeSheetCount(wb);
                var fullName = SafeFullName(wb);
                items.Add(new ExportPdfItem
                {
                    Key = string.IsNullOrWhiteSpace(fullName) ? "open:" + i : "path:" + fullName,
                    SourceType = string.IsNullOrWhiteSpace(fullName) ? "open" : "path",
                    OpenIndex = i,
                    Name = SafeName(wb),
                    Path = fullName,
                    PageCount = Math.Max(sheetCount, 1),
                    StartPage = 1,
                    EndPage = Math.Max(sheetCount, 1),
                    Selected = i == app.Workbooks.Count,
                    Status = sheetCount > 0 ? "校验成功" : "没有可导出的工作表",
                    Valid = sheetCount > 0
                });
            }

            return items;
        }

        /// <summary>
        /// Cancelling, or confirming with no files, returns an empty list, so the page adds
        /// nothing.
        /// </summary>
        private static List<ExportPdfItem> SelectWorkbookFiles()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "添加要导出的Excel文件";
                dialog.Filter = "Excel 文件(*.xls;*.xlsx;*.xlsm)|*.xls;*.xlsx;*.xlsm|所有文件(*.*)|*.*";
                dialog.Multiselect = true;
                if (dialog.ShowDialog() != DialogResult.OK || dialog.FileNames.Length == 0)
                {
                    return new List<ExportPdfItem>();
                }

                return BuildFileItems(dialog.FileNames);
            }
        }

        /// <summary>
        /// Checks each chosen file by reading its worksheet count. Paths that do not exist are
        /// skipped silently. A workbook that is already open is reused and left open; any other
        /// file is opened read-only and closed without saving in finally. A failure still yields an
        /// item, marked invalid with the error text.
        /// </summary>
        private static List<ExportPdfItem> BuildFileItems(IEnumerable<string> fileNames)
        {
            var items = new List<ExportPdfItem>();
            var app = ExcelStaHandler.Instance.GetApplication() ?? ExcelHandler.Instance?.xlApp;
            if (app == null) return items;

            foreach (var path in fileNames.Where(File.Exists))
            {
                Workbook wb = null;
                bool close = false;
                try
                {
                    wb = FindOpenWorkbook(app, path);
                    if (wb == null)
                    {
                        // The third argument is ReadOnly = true, so a file opened here to check it
                        // cannot be saved over.
                        wb = app.Workbooks.Open(path, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        close = true;
                    }

                    var sheetCount = SafeSheetCount(wb);
                    items.Add(new ExportPdfItem
                    {
                        Key = "path:" + path,
                        SourceType = "path",
                        Name = Path.GetFileName(path),
                        Path = path,
                        PageCount = Math.Max(sheetCount, 1),
                        StartPage = 1,
                        EndPage = Math.Max(sheetCount, 1),
                        Selected = true,
                        Status = sheetCount > 0 ? "校验成功" : "没有可导出的工作表",
                        Valid = sheetCount > 0
                    });
                }
                catch (Exception ex)
                {
                    items.Add(new ExportPdfItem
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
                    // Only workbooks opened in this loop are closed, so the user's open workbooks
                    // are never closed here.
                    if (close && wb != null)
                    {
                        try { wb.Close(false); }
                        catch (Exception closeEx) { LogHelper.Info("ExportPdf close validation workbook failed: " + closeEx.Message); }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Returns its own success flag. A cancelled dialog or a blank path gives success = false
        /// with a message.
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
        /// A missing or non-object config falls back to normalized defaults, and missing items
        /// become an empty list, so the export can run with no further null checks.
        /// </summary>
        private static ExportPdfRequest BuildRequest(JToken payload)
        {
            var config = (payload?["config"] as JObject)?.ToObject<ExportPdfConfig>()?.Normalize() ?? new ExportPdfConfig().Normalize();
            var items = (payload?["items"] as JArray)?.ToObject<List<ExportPdfItem>>() ?? new List<ExportPdfItem>();
            return new ExportPdfRequest { Config = config, Items = items };
        }

        /// <summary>
        /// Only Selected items are exported. One item's failure is recorded and does not stop the
        /// rest. Having no Excel application or no selection ends the run with a single failure.
        /// </summary>
        private static ExportPdfBatchResult ExecuteExport(ExportPdfRequest request)
        {
            var result = new ExportPdfBatchResult();
            var app = ExcelStaHandler.Instance.GetApplication() ?? ExcelHandler.Instance?.xlApp;
            if (app == null)
            {
                result.AddFailure("Excel", "无法获取 Excel 应用程序。");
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
        /// Any SaveLocation other than "custom" writes next to the source file. An unsaved workbook
        /// has an empty full name, so it falls back to the desktop folder inside BuildOutputPath.
        /// The target directory is created first because ExportAsFixedFormat does not create
        /// folders.
        /// </summary>
        private static void ExportOne(Microsoft.Office.Interop.Excel.Application app, ExportPdfItem item, ExportPdfConfig config, ExportPdfBatchResult result)
        {
            Workbook wb = null;
            bool close = false;
            try
            {
                wb = ResolveWorkbook(app, item, out close);
                if (wb == null)
                {
                    result.AddFailure(item.Name, "无法打开文件。");
                    return;
                }

                var useSource = config.SaveLocation != "custom";
                var output = ExportPdfRules.BuildOutputPath(SafeFullName(wb), SafeName(wb), config.CustomFolder, useSource, string.Empty, "Excel工作簿");
                output = ExportPdfRules.NormalizePdfOutputPath(output);
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                wb.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, output);
                result.Exported++;
                result.Outputs.Add(output);
            }
            catch (Exception ex)
            {
                result.AddFailure(item.Name, ex.Message);
            }
            finally
            {
                if (close && wb != null)
                {
                    try { wb.Close(false); }
                    catch (Exception closeEx) { LogHelper.Info("ExportPdf close exported workbook failed: " + closeEx.Message); }
                }
            }
        }

        /// <summary>
        /// A stored path takes precedence over OpenIndex. closeAfterUse is true only when the
        /// workbook is opened here (read-only), telling ExportOne to close it. An index outside
        /// 1..Count returns null, which the caller reports as "cannot open".
        /// </summary>
        private static Workbook ResolveWorkbook(Microsoft.Office.Interop.Excel.Application app, ExportPdfItem item, out bool closeAfterUse)
        {
            closeAfterUse = false;
            if (!string.IsNullOrWhiteSpace(item.Path))
            {
                var opened = FindOpenWorkbook(app, item.Path);
                if (opened != null) return opened;
                closeAfterUse = true;
                return app.Workbooks.Open(item.Path, Type.Missing, true, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }

            if (item.OpenIndex > 0 && item.OpenIndex <= app.Workbooks.Count)
            {
                return app.Workbooks[item.OpenIndex];
            }

            return null;
        }

        /// <summary>
        /// Compares fully resolved paths case-insensitively, so relative and differently cased
        /// spellings of the same file match. Unsaved workbooks have an empty full name and are
        /// skipped.
        /// </summary>
        private static Workbook FindOpenWorkbook(Microsoft.Office.Interop.Excel.Application app, string path)
        {
            if (app?.Workbooks == null || string.IsNullOrWhiteSpace(path)) return null;
            var full = Path.GetFullPath(path);
            for (int i = 1; i <= app.Workbooks.Count; i++)
            {
                var wb = app.Workbooks[i];
                var existing = SafeFullName(wb);
                if (!string.IsNullOrWhiteSpace(existing) && string.Equals(Path.GetFullPath(existing), full, StringComparison.OrdinalIgnoreCase))
                {
                    return wb;
                }
            }

            return null;
        }

        /// <summary>
        /// Any error while reading the name, or a blank name, gives the fallback workbook name
        /// instead of an exception.
        /// </summary>
        private static string SafeName(Workbook workbook)
        {
            try { return string.IsNullOrWhiteSpace(workbook?.Name) ? "Excel工作簿" : workbook.Name; }
            catch { return "Excel工作簿"; }
        }

        /// <summary>
        /// An unsaved workbook's FullName equals its Name, so in that case, or on a blank name or
        /// any error, this returns empty, meaning the workbook has no file path.
        /// </summary>
        private static string SafeFullName(Workbook workbook)
        {
            try
            {
                var fullName = workbook?.FullName;
                return string.IsNullOrWhiteSpace(fullName) || fullName.Equals(SafeName(workbook), StringComparison.OrdinalIgnoreCase) ? string.Empty : fullName;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Counts only the Worksheets collection and returns 0 on null or error, which callers
        /// treat as "nothing to export".
        /// </summary>
        private static int SafeSheetCount(Workbook workbook)
        {
            try { return workbook?.Worksheets?.Count ?? 0; }
            catch { return 0; }
        }

        /// <summary>
        /// No failures gives an info box. A mix of exports and failures gives a warning with both
        /// counts. When nothing was exported it shows the first failure's message, or a generic
        /// text if the list is empty.
        /// </summary>
        private static void ShowResultInfo(ExportPdfBatchResult result)
        {
            if (result == null) return;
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
