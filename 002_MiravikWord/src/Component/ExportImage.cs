/*
 * Opens a single web dialog for exporting pages of the active Word document as images, and answers
 * the page's named messages through one handler. Work that reads or changes the document runs on
 * the STA thread through WordStaHandler, while choosing a folder and closing the window run
 * directly. Each page is rendered from the active pane's enhanced metafile bits, resized by
 * quality, watermarked and saved. In "long" mode the per-page files are stitched into one image
 * and then deleted. Settings from the page or from user settings pass through Normalize with the
 * current page count before they are used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Component
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// Word 导出图片入口

    /// </summary>
    public class ExportImage
    {
        private const string HOST = "Word";
        private const string FEATURE_KEY = "btnExportImage";

        /// <summary>
        /// Holds the one open dialog. The FormClosed handler resets it to null, so the next call
        /// builds a fresh form instead of activating a closed one.
        /// </summary>
        private static WebViewForm _dialog;

        /// <summary>
        /// 显示 Word 导出图片对话框

        /// </summary>
        public static void ShowExportImageDialog()
        {
            try
            {
                // Opening the dialog again while it exists only brings it to the front. The
                // IsDisposed check also covers a form that was disposed without its FormClosed
                // handler clearing this field.
                if (_dialog != null && !_dialog.IsDisposed)
                {
                    _dialog.Activate();
                    return;
                }

                string htmlPath = ResolveHtmlPath();
                _dialog = new WebViewForm(htmlPath, new Size(906, 628), false, true, true)
                {
                    Text = "导出图片",
                    StartPosition = FormStartPosition.CenterScreen
                };
                // Every message the page sends goes to HandleWebMessage, and the token it returns
                // is sent back as the reply.
                _dialog.RegisterHandler(HandleWebMessage);
                _dialog.FormClosed += (sender, args) => _dialog = null;
                _dialog.Show();
            }
            catch (Exception ex)
            {
                // Any failure while resolving the path or building the form is logged and shown to
                // the user, and is not thrown to the caller.
                LogHelper.Error("打开 Word 导出图片失败：" + ex.Message, ex);
                InfoBox.ShowError("打开导出图片失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 解析导出图片 HTML 路径

        /// </summary>
        private static string ResolveHtmlPath()
        {
            // Candidates in order of priority: the application base directory, a Miravik.Mix
            // folder under the current directory, then a path relative to the current directory.
            string[] paths = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "ExportImage.html"),
                Path.Combine(Directory.GetCurrentDirectory(), "Miravik.Mix", "PublishHtml", "ExportImage.html"),
                Path.Combine("PublishHtml", "ExportImage.html")
            };

            foreach (string path in paths)
            {
                if (File.Exists(path)) return path;
            }

            // When no candidate exists, the first one is returned anyway, so the caller always
            // gets a path.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "ExportImage.html");
        }

        /// <summary>
        /// 处理 WebView 消息

        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JObject payload, string id)
        {
            try
            {
                // Actions that touch the document are marshalled with InvokeOnSTAAsync.
                // SelectExportImageFolder shows its folder dialog directly on the calling thread.
                switch (action)
                {
                    case "LoadExportImageData":
                        return JToken.FromObject(await WordStaHandler.Instance.InvokeOnSTAAsync(() => LoadData()));
                    case "PreviewExportImagePage":
                        return JToken.FromObject(await WordStaHandler.Instance.InvokeOnSTAAsync(() => Preview(payload)));
                    case "SelectExportImageFolder":
                        return JToken.FromObject(SelectFolder());
                    case "SaveExportImageConfig":
                        // Success is reported only after the STA call completes. A missing config
                        // is ignored by SaveConfig but is still reported as success.
                        await WordStaHandler.Instance.InvokeOnSTAAsync(() => SaveConfig(payload?["config"] as JObject));
                        return JToken.FromObject(new { success = true });
                    case "ExecuteExportImage":
                        JObject configJson = payload?["config"] as JObject;
                        // The page count is read and the config is built inside the same STA call
                        // as the export, so the range is normalized against the document as it is
                        // exported. The result box is shown before the reply is returned.
                        ExportImageResult exportResult = await WordStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteExport(BuildConfig(configJson, GetPageCount()), GetActiveDocument()));
                        ShowResultInfo(exportResult);
                        return JToken.FromObject(exportResult);
                    case "CloseExportImageWindow":
                        _dialog?.Close();
                        // Closing sends back a null reply.
                        return null;
                    case "OpenExportImageHelp":
                        HelpManager.ShowCtrlHelp(FEATURE_KEY, "导出图片", "导出*导出图片");
                        return JToken.FromObject(new { success = true });
                    default:
                        // An unknown action name gets a failure object rather than an exception.
                        return JToken.FromObject(new { success = false, message = "未知操作：" + action });
                }
            }
            catch (Exception ex)
            {
                // Any exception in any action is logged and turned into a success=false reply that
                // carries the message, so the page still receives an answer.
                LogHelper.Error("Word 导出图片操作异常：" + action, ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 加载对话框数据

        /// </summary>
        private static object LoadData()
        {
            // The total is 0 when there is no document or counting fails. The page is told at
            // least 1 so it has a usable range, while LoadConfig receives the raw total.
            int total = GetPageCount();
            Word.Document doc = GetActiveDocument();
            // A null custom folder and the "source" location ask for the default folder derived
            // from the document path. For a document without a folder part, that path is empty.
            string sourceFolder = ExportImageRules.GetDefaultFolder(SafeFullName(doc), null, "source");
            return new
            {
                success = true,
                hostName = HOST,
                totalPages = Math.Max(1, total),
                fileName = SafeName(doc),
                defaultFolder = sourceFolder,
                config = LoadConfig(total)
            };
        }

        /// <summary>
        /// 预览当前页

        /// </summary>
        private static object Preview(JObject payload)
        {
            Word.Document doc = GetActiveDocument();
            int total = GetPageCount(doc);
            // Clamps the requested page to the range 1 to max(1, total). For example, page 9 with
            // total 5 gives 5, page 0 gives 1, and a total of 0 gives 1.
            int page = Math.Max(1, Math.Min(payload?["page"]?.Value<int>() ?? 1, Math.Max(1, total)));
            ExportImageConfig config = BuildConfig(payload?["config"] as JObject, total);
            // Each preview overwrites the same temporary PNG, so only the latest preview is on
            // disk. The page receives it as a file URI.
            string dir = Path.Combine(Path.GetTempPath(), "MiravikExportImagePreview");
            Directory.CreateDirectory(dir);
            string output = Path.Combine(dir, "word-preview.png");
            using (Bitmap image = RenderPage(doc, page, config.Quality))
            {
                ExportImageRules.ApplyWatermark(image, config.WatermarkMode, config.Watermark);
                ExportImageRules.SaveBitmap(image, output, "PNG");
            }
            return new { success = true, url = new Uri(output).AbsoluteUri };
        }

        /// <summary>
        /// 执行导出

        /// </summary>
        private static ExportImageResult ExecuteExport(ExportImageConfig config, Word.Document doc)
        {
            ExportImageResult result = new ExportImageResult();
            // A missing document yields a result with one failure and no outputs.
            if (doc == null)
            {
                result.AddFailure("Word 文档未初始化。");
                return result;
            }

            int total = GetPageCount(doc);
            // In "range" mode the user's start and end pages are normalized against the total. Any
            // other mode exports every page from 1 to total.
            ExportImageRange range = config.RangeMode == "range"
                ? ExportImageRules.NormalizeRange(config.StartPage, config.EndPage, total)
                : ExportImageRules.NormalizeRange(1, total, total);
            // A non-positive bound from NormalizeRange, such as one from a total of 0, means there
            // is nothing to export.
            if (range.Start <= 0 || range.End <= 0)
            {
                result.AddFailure("没有可导出的页面。");
                return result;
            }

            string folder = ExportImageRules.GetDefaultFolder(SafeFullName(doc), config.CustomFolder, config.SaveLocation);
            string baseName = Path.GetFileNameWithoutExtension(SafeName(doc));
            List<string> generated = new List<string>();
            // A failure on one page is recorded and the loop continues, so the other pages are
            // still exported. Each file name is the document base name plus "_" and the page
            // number.
            for (int page = range.Start; page <= range.End; page++)
            {
                try
                {
                    using (Bitmap image = RenderPage(doc, page, config.Quality))
                    {
                        ExportImageRules.ApplyWatermark(image, config.WatermarkMode, config.Watermark);
                        string output = ExportImageRules.BuildOutputPath(folder, baseName, "_" + page, config.Format);
                        ExportImageRules.SaveBitmap(image, output, config.Format);
                        // A missing or zero-length file counts as a failure for that page, and the
                        // file is not added to the generated list.
                        if (!File.Exists(output) || new FileInfo(output).Length <= 0)
                        {
                            throw new IOException("图片文件未生成或为空。");
                        }
                        generated.Add(output);
                    }
                }
                catch (Exception ex)
                {
                    result.AddFailure($"第 {page} 页导出失败：{ex.Message}");
                }
            }

            // When no page succeeded, the result carries only the failures and Exported keeps its
            // default value.
            if (generated.Count == 0)
            {
                return result;
            }

            if (config.ExportMode == "long")
            {
                try
                {
                    // The long image is composed from the generated files in page order.
                    using (Bitmap assembled = ExportImageRules.ComposeLongImage(generated))
                    {
                        string output = ExportImageRules.BuildOutputPath(folder, baseName, "_长图", config.Format);
                        ExportImageRules.SaveBitmap(assembled, output, config.Format);
                        if (!File.Exists(output) || new FileInfo(output).Length <= 0)
                        {
                            throw new IOException("长图文件未生成或为空。");
                        }
                        result.Outputs.Add(output);
                        result.Exported = 1;
                    }
                }
                catch (Exception ex)
                {
                    result.AddFailure("长图合成失败：" + ex.Message);
                    // If composing fails, the result reports no exported files even though pages
                    // were rendered.
                    result.Exported = 0;
                }
                finally
                {
                    // The temporary page files are deleted whether composing succeeds or fails,
                    // and delete errors are ignored. In long mode only the composed image remains,
                    // and after a failure no page images are left.
                    foreach (string file in generated)
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
            }
            else
            {
                // In separate mode the per-page files are the outputs, and Exported equals their
                // count.
                result.Outputs.AddRange(generated);
                result.Exported = generated.Count;
            }

            return result;
        }

        /// <summary>
        /// 渲染 Word 页面位图

        /// </summary>
        private static Bitmap RenderPage(Word.Document doc, int pageIndex, string quality)
        {
            Word.Pages pages = null;
            Word.Page page = null;
            try
            {
                // Pages come from the active window's active pane, so pageIndex counts pages as
                // that pane lays them out (1-based). A null anywhere in that chain is reported as
                // a missing page.
                pages = doc?.ActiveWindow?.ActivePane?.Pages;
                if (pages == null || pageIndex < 1 || pageIndex > pages.Count)
                {
                    throw new InvalidOperationException("页面不存在。");
                }

                page = pages[pageIndex];
                // The metafile bytes are loaded into an Image, and ResizeImage returns a separate
                // bitmap, so the stream and the metafile can be disposed before the bitmap is
                // returned.
                using (MemoryStream stream = new MemoryStream((byte[])page.EnhMetaFileBits))
                using (Image metafile = Image.FromStream(stream))
                {
                    return ExportImageRules.ResizeImage(metafile, quality);
                }
            }
            finally
            {
                // The COM wrappers for the page and the pages collection are released on both
                // success and failure. Release errors are swallowed so they don't hide a rendering
                // exception.
                if (page != null)
                {
                    try { Marshal.ReleaseComObject(page); } catch { }
                }
                if (pages != null)
                {
                    try { Marshal.ReleaseComObject(pages); } catch { }
                }
            }
        }

        /// <summary>
        /// 加载配置

        /// </summary>
        private static ExportImageConfig LoadConfig(int totalPages)
        {
            try
            {
                // The config is kept as JSON in user settings. Blank or unreadable JSON falls back
                // to a normalized default config, and a read failure is logged only as a warning.
                string json = Settings.Default.ExportImageConfig;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    ExportImageConfig config = JsonConvert.DeserializeObject<ExportImageConfig>(json);
                    if (config != null) return config.Normalize(HOST, totalPages);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("Word 导出图片配置读取失败：" + ex.Message);
            }
            return new ExportImageConfig().Normalize(HOST, totalPages);
        }

        /// <summary>
        /// 构建配置

        /// </summary>
        private static ExportImageConfig BuildConfig(JObject json, int totalPages)
        {
            // A null JSON object gives a default config. Both cases are normalized with the host
            // name and the page count.
            return (json?.ToObject<ExportImageConfig>() ?? new ExportImageConfig()).Normalize(HOST, totalPages);
        }

        /// <summary>
        /// 保存配置

        /// </summary>
        private static void SaveConfig(JObject json)
        {
            // A null config leaves the saved settings unchanged. What is stored is the normalized
            // config, not the raw JSON from the page.
            if (json == null) return;
            ExportImageConfig config = BuildConfig(json, GetPageCount());
            Settings.Default.ExportImageConfig = JsonConvert.SerializeObject(config);
            Settings.Default.Save();
        }

        /// <summary>
        /// 选择保存文件夹

        /// </summary>
        private static object SelectFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择图片保存位置";
                // Cancelling or choosing a blank path returns a failure object with a message.
                if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return new { success = true, path = dialog.SelectedPath };
                }
            }
            return new { success = false, message = "未选择文件夹" };
        }

        /// <summary>
        /// 获取活动文档

        /// </summary>
        private static Word.Document GetActiveDocument()
        {
            // Prefers the STA handler's Word application and falls back to WordHandler's instance.
            // If neither is available, the result is a null document.
            Word.Application app = WordStaHandler.Instance.GetApplication() ?? WordHandler.Instance?.wordApp;
            return app?.ActiveDocument;
        }

        /// <summary>
        /// 获取页数

        /// </summary>
        private static int GetPageCount()
        {
            return GetPageCount(GetActiveDocument());
        }

        /// <summary>
        /// 获取页数

        /// </summary>
        private static int GetPageCount(Word.Document doc)
        {
            try
            {
                if (doc == null) return 0;
                // The document is repaginated first so the count follows the current layout. If
                // repagination fails, the count is still attempted, and any other failure or a
                // null document returns 0.
                try { doc.Repaginate(); } catch { }
                object missing = Type.Missing;
                return doc.ComputeStatistics(Word.WdStatistic.wdStatisticPages, ref missing);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 安全文件名

        /// </summary>
        private static string SafeName(Word.Document doc)
        {
            try
            {
                // A blank name, or an exception while reading it, falls back to a fixed default
                // name.
                return string.IsNullOrWhiteSpace(doc?.Name) ? "Word文档" : doc.Name;
            }
            catch
            {
                return "Word文档";
            }
        }

        /// <summary>
        /// 安全文件路径

        /// </summary>
        private static string SafeFullName(Word.Document doc)
        {
            try
            {
                string fullName = doc?.FullName;
                // Returns empty when FullName is blank or equal to the bare name, meaning there is
                // no folder part. Callers then have no source path to derive a folder from.
                return string.IsNullOrWhiteSpace(fullName) || fullName.Equals(SafeName(doc), StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : fullName;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 展示导出结果

        /// </summary>
        private static void ShowResultInfo(ExportImageResult result)
        {
            // Full success shows an info box with the count. A partial export shows a warning with
            // both the exported and failed counts, and no exports shows the first failure or a
            // generic error.
            if (result == null) return;
            if (result.Success)
            {
                InfoBox.ShowInfo($"导出完成，共导出 {result.Exported} 个图片文件。");
            }
            else if (result.Exported > 0)
            {
                InfoBox.ShowWarning($"已导出 {result.Exported} 个图片文件，失败 {result.Failures.Count} 项。");
            }
            else
            {
                InfoBox.ShowError(result.Failures.FirstOrDefault() ?? "导出图片失败。");
            }
        }
    }
}
