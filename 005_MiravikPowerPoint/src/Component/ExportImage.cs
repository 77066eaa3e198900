/*
 * Runs a web-page dialog that exports the active PowerPoint presentation's slides as image files,
 * either one file per slide or stitched into one tall image. One static form instance is kept at a
 * time, and HandleWebMessage routes the page's actions to handlers. Work that touches the
 * presentation goes through PptStaHandler's InvokeOnSTA. Settings arrive as JSON, are normalized
 * against the current slide count and are persisted in application settings. Each slide is
 * exported to a temporary PNG, copied into a Bitmap and the file deleted; ExportImageRules then
 * does the watermarking, file naming and saving.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Component
{
    public class ExportImage
    {
        private const string HOST = "PowerPoint";
        private const string FEATURE_KEY = "btnExportImage";
        /// <summary>
        /// Holds the single open window, or null; the FormClosed handler resets it so a later call
        /// builds a new form.
        /// </summary>
        private static WebViewForm _dialog;

        public static void ShowExportImageDialog()
        {
            try
            {
                // A second request while the window is open only brings the existing window
                // forward, so two dialogs never run at once.
                if (_dialog != null && !_dialog.IsDisposed)
                {
                    _dialog.Activate();
                    return;
                }
                _dialog = new WebViewForm(ResolveHtmlPath(), new Size(906, 628), true, true, true)
                {
                    Text = "导出图片",
                    StartPosition = FormStartPosition.CenterScreen
                };

                _dialog.RegisterHandler(HandleWebMessage);
                _dialog.FormClosed += (sender, args) => { _dialog = null; };
                _dialog.Show();
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开 PowerPoint 导出图片失败：" + ex.Message, ex);
                InfoBox.ShowError("打开导出图片失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first candidate that exists: next to the application base directory, then
        /// under Miravik.Mix in the current directory, then relative to the current directory. If
        /// none exists, the first candidate is still returned, so the form always gets a concrete
        /// path.
        /// </summary>
        private static string ResolveHtmlPath()
        {
            var candidates = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "ExportImage.html"),
                Path.Combine(Directory.GetCurrentDirectory(), "Miravik.Mix", "PublishHtml", "ExportImage.html"),
                Path.Combine("PublishHtml", "ExportImage.html")
            };
            foreach (var path in candidates)
            {
                if (File.Exists(path)) return path;
            }
            return candidates[0];
        }

        private static async Task<JToken> HandleWebMessage(string action, JObject payload, string id)
        {
            try
            {
                switch (action)
                {
                    case "LoadExportImageData":
                        // Loading and preview read the presentation, so they run through
                        // InvokeOnSTA. The folder picker runs on the calling thread.
                        return JToken.FromObject(PptStaHandler.Instance.InvokeOnSTA(() => LoadData()));
                    case "PreviewExportImagePage":
                        return JToken.FromObject(PptStaHandler.Instance.InvokeOnSTA(() => Preview(payload)));
                    case "SelectExportImageFolder":
                        return JToken.FromObject(SelectFolder());
                    case "SaveExportImageConfig":
                        SaveConfig(payload?["config"] as JObject);
                        return JToken.FromObject(new { success = true });
                    case "ExecuteExportImage":
                        // The config is normalized against the live slide count, then saved so the
                        // next LoadData shows it. Only then does the export run, and its result is
                        // both shown in a message box and returned to the page.
                        var config = PptStaHandler.Instance.InvokeOnSTA(() => BuildConfig(payload?["config"] as JObject, GetSlideCount()));
                        SaveConfig(JObject.FromObject(config));
                        var result = PptStaHandler.Instance.InvokeOnSTA(() => ExecuteExport(config));
                        ShowResultInfo(result);
                        return JToken.FromObject(result);
                    case "CloseExportImageWindow":
                        // Returns null; closing fires FormClosed, which clears _dialog.
                        _dialog?.Close();
                        return null;
                    case "OpenExportImageHelp":
                        HelpManager.ShowCtrlHelp(FEATURE_KEY, "导出图片", "图片组*导出图片");
                        return JToken.FromObject(new { success = true });
                    default:
                        // An unknown action gets a success=false reply rather than an exception.
                        return JToken.FromObject(new { success = false, message = "未知操作：" + action });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("PowerPoint 导出图片操作异常：" + action, ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        private static object LoadData()
        {
            // totalPages is raised to at least 1 so the page always has a valid page, while
            // LoadConfig gets the raw count, which can be 0.
            var slideCount = GetSlideCount();
            var presentation = GetActivePresentation();
            var defaultFolder = ExportImageRules.GetDefaultFolder(SafeFullName(presentation), null, "source");
            return new
            {
                success = true,
                host = HOST,
                totalPages = Math.Max(1, slideCount),
                fileName = SafeName(presentation),
                defaultFolder,
                config = LoadConfig(slideCount)
            };
        }

        private static object Preview(JObject payload)
        {
            var slideCount = GetSlideCount();
            // Clamps the requested page to 1..max(1, slideCount): with 10 slides, page 12 becomes
            // 10 and page 0 becomes 1, and a missing page means 1.
            var page = Math.Max(1, Math.Min(payload?["page"]?.Value<int?>() ?? 1, Math.Max(1, slideCount)));
            var config = BuildConfig(payload?["config"] as JObject, slideCount);
            // Every preview overwrites the same temp file, and the page receives it as a file URI.
            var folder = Path.Combine(Path.GetTempPath(), "MiravikExportImagePreview");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "ppt-preview.png");
            using (var bitmap = RenderSlide(page, config.Quality))
            {
                ExportImageRules.ApplyWatermark(bitmap, config.WatermarkMode, config.Watermark);
                ExportImageRules.SaveBitmap(bitmap, path, "PNG");
            }
            return new { success = true, src = new Uri(path).AbsoluteUri };
        }

        private static ExportImageResult ExecuteExport(ExportImageConfig config)
        {
            var result = new ExportImageResult();
            var presentation = GetActivePresentation();
            if (presentation == null)
            {
                result.AddFailure("PowerPoint 演示文稿未初始化。");
                return result;
            }

            var slideCount = GetSlideCount();
            // Only RangeMode "range" uses the user's pages; any other mode covers slides 1 through
            // slideCount.
            var range = config.RangeMode == "range"
                ? ExportImageRules.NormalizeRange(config.StartPage, config.EndPage, slideCount)
                : ExportImageRules.NormalizeRange(1, slideCount, slideCount);
            // A non-positive start or end, as produced for an empty presentation, means nothing is
            // exported.
            if (range.Start <= 0 || range.End <= 0)
            {
                result.AddFailure("没有可导出的页面。");
                return result;
            }

            var folder = ExportImageRules.GetDefaultFolder(SafeFullName(presentation), config.CustomFolder, config.SaveLocation);
            var baseName = Path.GetFileNameWithoutExtension(SafeName(presentation));
            var pageFiles = new List<string>();
            // Pages are rendered one at a time and each bitmap is disposed after saving. The name
            // suffix is "_" plus the page number, so page 3 gets "_3". An exception here leaves
            // earlier files on disk and reaches HandleWebMessage.
            for (var page = range.Start; page <= range.End; page += 1)
            {
                using (var bitmap = RenderSlide(page, config.Quality))
                {
                    ExportImageRules.ApplyWatermark(bitmap, config.WatermarkMode, config.Watermark);
                    var outputPath = ExportImageRules.BuildOutputPath(folder, baseName, "_" + page, config.Format);
                    ExportImageRules.SaveBitmap(bitmap, outputPath, config.Format);
                    pageFiles.Add(outputPath);
                }
            }

            // In long mode the saved page files are composed into one image and counted as a
            // single export. The per-page files are then deleted, and a failed delete is ignored
            // so it cannot fail the export.
            if (config.ExportMode == "long")
            {
                using (var longBitmap = ExportImageRules.ComposeLongImage(pageFiles))
                {
                    var longPath = ExportImageRules.BuildOutputPath(folder, baseName, "_长图", config.Format);
                    ExportImageRules.SaveBitmap(longBitmap, longPath, config.Format);
                    result.Outputs.Add(longPath);
                    result.Exported = 1;
                }
                foreach (var file in pageFiles)
                {
                    try { File.Delete(file); } catch { }
                }
            }
            else
            {
                result.Outputs.AddRange(pageFiles);
                result.Exported = pageFiles.Count;
            }

            return result;
        }

        /// <summary>
        /// slideIndex is 1-based, as in Slides[], and is checked against Slides.Count before
        /// exporting.
        /// </summary>
        private static Bitmap RenderSlide(int slideIndex, string quality)
        {
            var presentation = GetActivePresentation();
            if (presentation == null || slideIndex < 1 || slideIndex > presentation.Slides.Count)
            {
                throw new InvalidOperationException("幻灯片不存在。");
            }
            var folder = Path.Combine(Path.GetTempPath(), "MiravikExportImagePpt");
            Directory.CreateDirectory(folder);
            // A GUID file name keeps repeated renders from colliding in the shared temp folder.
            var tempPath = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
            var slideWidth = presentation.PageSetup.SlideWidth;
            var slideHeight = presentation.PageSetup.SlideHeight;
            // The base width is twice the slide width in points, adjusted by quality. Height keeps
            // the slide's aspect ratio: for a 960x540 slide, a width of 1920 gives 1920*540/960 =
            // 1080, and the result is at least 1.
            var width = ExportImageRules.GetExportWidth(quality, (int)Math.Round(slideWidth * 2));
            var height = Math.Max(1, (int)Math.Round(width * slideHeight / slideWidth));
            presentation.Slides[slideIndex].Export(tempPath, "PNG", width, height);
            try
            {
                // Copying into a new Bitmap lets the loaded Image, which holds the file open, be
                // disposed so the finally block can delete the temp file.
                using (var image = Image.FromFile(tempPath))
                {
                    return new Bitmap(image);
                }
            }
            finally
            {
                try { File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// A blank setting, a null result from deserializing or a thrown error all fall back to a
        /// default config. Either way the returned config has been normalized for the given page
        /// count.
        /// </summary>
        private static ExportImageConfig LoadConfig(int totalPages)
        {
            try
            {
                var json = Settings.Default.ExportImageConfig;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var config = JsonConvert.DeserializeObject<ExportImageConfig>(json);
                    if (config !=null)
                    {
                        return config.Normalize(HOST, totalPages);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("PowerPoint 导出图片配置读取失败：" + ex.Message);
            }
            return new ExportImageConfig().Normalize(HOST, totalPages);
        }

        private static ExportImageConfig BuildConfig(JObject json, int totalPages)
        {
            // A null JSON object, or one that converts to null, yields a default config before
            // normalizing.
            var config = json?.ToObject<ExportImageConfig>() ?? new ExportImageConfig();
            return config.Normalize(HOST, totalPages);
        }

        private static void SaveConfig(JObject json)
        {
            // A null config is ignored. Otherwise only a normalized config is written to settings.
            if (json == null) return;
            var config = BuildConfig(json, GetSlideCount());
            Settings.Default.ExportImageConfig = JsonConvert.SerializeObject(config);
            Settings.Default.Save();
        }

        private static object SelectFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择图片保存位置";
                // Cancelling the dialog or picking a blank path returns success=false.
                if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return new { success = true, path = dialog.SelectedPath };
                }
            }
            return new { success = false, message = "未选择文件夹" };
        }

        private static Microsoft.Office.Interop.PowerPoint.Presentation GetActivePresentation()
        {
            // Prefers the STA handler's application and falls back to PptHandler's pptApp. The
            // result is null when neither exists.
            var app = PptStaHandler.Instance.GetApplication() ?? PptHandler.Instance?.pptApp;
            return app?.ActivePresentation;
        }

        private static int GetSlideCount()
        {
            // Any failure or missing presentation counts as 0 slides, which callers treat as an
            // empty deck.
            try { return GetActivePresentation()?.Slides?.Count ?? 0; }
            catch { return 0; }
        }

        private static string SafeName(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            // Uses a default name when Name is blank or reading it throws.
            try { return string.IsNullOrWhiteSpace(presentation?.Name) ? "演示文稿" : presentation.Name; }
            catch { return "演示文稿"; }
        }

        private static string SafeFullName(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            try
            {
                var full = presentation?.FullName;
                // An empty string is returned when FullName is blank or equals the plain Name, so
                // the value passed to GetDefaultFolder is either empty or differs from the name
                // alone.
                return string.IsNullOrWhiteSpace(full) || full.Equals(SafeName(presentation), StringComparison.OrdinalIgnoreCase) ? string.Empty : full;
            }
            catch { return string.Empty; }
        }

        private static void ShowResultInfo(ExportImageResult result)
        {
            if (result == null) return;
            // Full success shows an info box. A partial export shows a warning with both counts.
            // No output shows the first failure, or a generic message when no failure was
            // recorded.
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
