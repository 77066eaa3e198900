/*
 * Runs a batch PowerPoint-to-PDF export driven by a web page: the page sends named actions to
 * HandleWebMessage, which loads and saves settings, lists open or picked presentations, and runs
 * the export. Every access to PowerPoint objects goes through PptStaHandler.Instance.InvokeOnSTA,
 * and the application comes from PptStaHandler or, failing that, PptHandler. For each selected
 * item, ExportOne saves a copy into a fresh temp folder, deletes slides outside the chosen range,
 * optionally stamps a watermark, and writes either a direct PDF or an image-based PDF built from
 * per-slide PNGs. The source is closed only if this code opened it, and the temp folder is then
 * removed. Outcomes collect in an ExportPdfBatchResult, which is shown in a message box and
 * returned to the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace Miravik.PowerPoint.Component
{
    public class ExportPdf
    {
        /// <summary>
        /// Key handed to HelpManager when the page asks for help.
        /// </summary>
        private const string FEATURE_KEY = "btnExportPdf";
        /// <summary>
        /// Name given to every watermark text box that AddWatermarkText creates, so all such shapes
        /// share one name.
        /// </summary>
        private const string WATERMARK_NAME = "__MiravikExportPdfWatermark";
        /// <summary>
        /// The one dialog instance; it is cleared on close so the next call builds a new form.
        /// </summary>
        private static WebViewForm _dialog;
        /// <summary>
        /// Embeddable variant that loads the same page and uses the same message handler as the
        /// dialog.
        /// </summary>
        public static UserControl ShowExportPdf()
        {
            var uc = new WebViewUserControl(ResolveHtmlPath());
            uc.RegisterHandler(HandleWebMessage);
            return uc;
        }

        public static void ShowExportPdfDialog()
        {
            try
            {
                // A second request brings the existing window forward instead of opening a
                // duplicate.
                if (_dialog != null && !_dialog.IsDisposed)
                {
                    _dialog.Activate();
                    return;
                }
                _dialog = new WebViewForm(ResolveHtmlPath(), new Size(906, 628), false, true, true)
                {
                    Text = "导出PDF",
                    StartPosition = FormStartPosition.CenterScreen
                };
                _dialog.RegisterHandler(HandleWebMessage);
                // Without this reset, the IsDisposed check alone would guard against reuse, but
                // clearing the field also releases the closed form.
                _dialog.FormClosed += (sender, args) => _dialog = null;
                _dialog.Show();
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开导出PDF失败：" + ex.Message, ex);
                InfoBox.ShowError("打开导出PDF失败：" + ex.Message);
            }
        }

        private static string ResolveHtmlPath()
        {
            // Candidates are tried in order: a subfolder of the working directory, then the
            // application base directory, then a path relative to the current directory.
            var candidates = new[]
            {
                Path.Combine(Directory.GetCurrentDirectory(), "Miravik.PowerPoint", "PPTHtml", "ExportPdf.html"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PPTHtml", "ExportPdf.html"),
                Path.Combine("PPTHtml", "ExportPdf.html")
            };
            // If no candidate exists, the base-directory path is returned anyway, so the web view
            // always receives a definite path.
            return candidates.FirstOrDefault(File.Exists) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PPTHtml", "ExportPdf.html");
        }

        /// <summary>
        /// Dispatches page actions by name. Every branch returns a JSON object, and any exception
        /// is caught and turned into { success = false, message }, so the page always gets a reply.
        /// </summary>
        private static async Task<JToken> HandleWebMessage(string action, JObject payload, string id)
        {
            try
            {
                switch (action)
                {
                    // Initial load: saved settings, the presentations currently open, and fixed
                    // option labels and notices for the page.
                    case "LoadExportPdfData":
                        return JToken.FromObject(new
                        {
                            success = true,
                            config = LoadConfig(),
                            items = GetOpenPresentationItems(),
                            options = new
                            {
                                supported = "PowerPoint",
                                label = "PPT",
                                addButton = "添加PPT文件",
                                premiumAvailable = true,
                                watermarkAvailable = true,
                                notices = new[]
                                {
                                    "默认列出当前已打开的演示文稿，也可以添加本地 PPT 文件批量导出。",
                                    "每个文件可单独设置起止页，超出页数的范围会在导出前按实际页数校验。",
                                    "自定义水印只写入临时副本，不会修改原始演示文稿。",
                                    "图片型PDF会增加导出时间，适合需要压平内容或降低可编辑性的文件。"
                                }
                            }
                        });
                    case "AddExportPdfFiles":
                        return JToken.FromObject(new { success = true, items = SelectPresentationFiles() });
                    case "SelectExportPdfFolder":
                        return JToken.FromObject(SelectFolder());
                    case "SaveExportPdfConfig":
                        // If the payload has no config object, SaveConfig returns without changing
                        // the stored settings.
                        SaveConfig(payload?["config"] as JObject);
                        return JToken.FromObject(new { success = true });
                    case "ExecuteExportPdf":
                    {
                        // The request is built before settings are saved, so a malformed payload
                        // saves nothing. Settings are saved before the export runs, so they
                        // persist even if every file then fails.
                        var request = BuildRequest(payload);
                        SaveConfig(payload?["config"] as JObject);
                        var result = ExecuteExport(request);
                        // The native message box appears before the JSON reply goes back to the
                        // page.
                        ShowResultInfo(result);
                        return JToken.FromObject(result);
                    }
                    case "OpenExportPdfHelp":
                        HelpManager.ShowCtrlHelp(FEATURE_KEY, "导出PDF", "扩展工具*导出PDF");
                        return JToken.FromObject(new { success = true });
                    default:
                        LogHelper.Warning("导出PDF 未知操作：" + action);
                        return JToken.FromObject(new { success = false, message = "未知操作：" + action });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("导出PDF 操作异常：" + action, ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Empty settings, invalid JSON or JSON that deserializes to null all fall back to a
        /// normalized default. A read error is only logged as a warning.
        /// </summary>
        private static ExportPdfConfig LoadConfig()
        {
            try
            {
                var json = Properties.Settings.Default.ExportPdfConfig;
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var config = JsonConvert.DeserializeObject<ExportPdfConfig>(json);
                    if (config != null) return config.Normalize();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("导出PDF 配置读取失败：" + ex.Message);
            }
            return new ExportPdfConfig().Normalize();
        }

        private static void SaveConfig(JObject json)
        {
            if (json == null) return;
            // JSON that converts to null is stored as the normalized default. Normalizing before
            // storing keeps saved settings in the same shape that LoadConfig returns.
            var config = json.ToObject<ExportPdfConfig>()?.Normalize() ?? new ExportPdfConfig().Normalize();
            Properties.Settings.Default.ExportPdfConfig = JsonConvert.SerializeObject(config);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Builds one item per open presentation. Unsaved ones have an empty full name, so they get
        /// key "open:i" and are found later by OpenIndex; saved ones are keyed "path:" plus their
        /// full path. Only the last presentation is preselected: with 3 open, only i = 3 has
        /// Selected true. The range defaults to 1..pageCount, and zero slides marks the item
        /// invalid.
        /// </summary>
        private static List<ExportPdfItem> GetOpenPresentationItems()
        {
            return PptStaHandler.Instance.InvokeOnSTA(() =>
            {
                var items = new List<ExportPdfItem>();
                var app = PptStaHandler.Instance.GetApplication() ?? PptHandler.Instance?.pptApp;
                if (app?.Presentations == null) return items;

                // The Presentations collection is 1-based, so the loop runs from 1 to Count
                // inclusive.
                for (var i = 1; i <= app.Presentations.Count; i++)
                {
                    var presentation = app.Presentations[i];
                    var fullName = SafeFullName(presentation);
                    var pageCount = SafeSlideCount(presentation);
                    items.Add(new ExportPdfItem
                    {
                        Key = string.IsNullOrWhiteSpace(fullName) ? "open:" + i : "path:" + fullName,
                        SourceType = string.IsNullOrWhiteSpace(fullName) ? "open" : "path",
                        OpenIndex = i,
                        Name = SafeName(presentation),
                        Path = fullName,
                        PageCount = pageCount,
                        StartPage = 1,
                        EndPage = pageCount,
                        Selected = i == app.Presentations.Count,
                        Status = pageCount > 0 ? "校验成功" : "没有可导出的页面",
                        Valid = pageCount > 0
                    });
                }
                return items;
            });
        }

        private static List<ExportPdfItem> SelectPresentationFiles()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "添加要导出的PPT文件";
                dialog.Filter = "PowerPoint 文件(*.ppt;*.pptx;*.pptm)|*.ppt;*.pptx;*.pptm|所有文件(*.*)|*.*";
                dialog.Multiselect = true;
                // Cancelling or picking nothing returns an empty list, which the page receives as
                // a successful reply with no items.
                if (dialog.ShowDialog() != DialogResult.OK || dialog.FileNames.Length == 0)
                    return new List<ExportPdfItem>();

                return BuildFileItems(dialog.FileNames);
            }
        }

        /// <summary>
        /// Validates picked files by counting their slides. Paths that do not exist are skipped
        /// silently. A file that is already open is reused; any other file is opened read-only,
        /// without a window, and closed again in finally. Any error gives an item that is
        /// unselected and invalid, carrying the error text.
        /// </summary>
        private static List<ExportPdfItem> BuildFileItems(IEnumerable<string> fileNames)
        {
            return PptStaHandler.Instance.InvokeOnSTA(() =>
            {
                var items = new List<ExportPdfItem>();
                var app = PptStaHandler.Instance.GetApplication() ?? PptHandler.Instance?.pptApp;
                if (app == null) return items;

                foreach (var filePath in fileNames.Where(File.Exists))
                {
                    Presentation presentation = null;
                    var openedByUs = false;
                    try
                    {
                        presentation = FindOpenPresentation(app, filePath);
                        if (presentation == null)
                        {
                            presentation = app.Presentations.Open(filePath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
                            openedByUs = true;
                        }
                        var pageCount = SafeSlideCount(presentation);
                        items.Add(new ExportPdfItem
                        {
                            Key = "path:" + filePath,
                            SourceType = "path",
                            Name = Path.GetFileName(filePath),
                            Path = filePath,
                            PageCount = pageCount,
                            StartPage = 1,
                            EndPage = pageCount,
                            Selected = true,
                            Status = pageCount > 0 ? "校验成功" : "没有可导出的页面",
                            Valid = pageCount > 0
                        });
                    }
                    catch (Exception ex)
                    {
                        items.Add(new ExportPdfItem
                        {
                            Key = "path:" + filePath,
                            SourceType = "path",
                            Name = Path.GetFileName(filePath),
                            Path = filePath,
                            PageCount = 0,
                            StartPage = 0,
                            EndPage = 0,
                            Selected = false,
                            Status = "校验失败：" + ex.Message,
                            Valid = false
                        });
                    }
                    finally
                    {
                        // Only presentations this loop opened are closed, so a file the user
                        // already had open stays open.
                        if (openedByUs && presentation != null)
                        {
                            try
                            {
                                presentation.Close();
                            }
                            catch
                            {
                                // 保持列表校验结果可返回，关闭失败不影响前端提示。
                            }
                        }
                    }
                }
                return items;
            });
        }

        /// <summary>
        /// Returns an anonymous result; cancelling or an empty path gives success false with a
        /// message.
        /// </summary>
        private static object SelectFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择PDF保存位置";
                if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                    return new { success = true, folder = dialog.SelectedPath };
            }
            return new { success = false, message = "未选择文件夹" };
        }

        /// <summary>
        /// A missing or non-object config becomes the normalized default. Missing items become an
        /// empty list, which ExecuteExport then reports as "select at least one file".
        /// </summary>
        private static ExportPdfRequest BuildRequest(JToken payload)
        {
            var request = new ExportPdfRequest();
            request.Config = (payload?["config"] as JObject)?.ToObject<ExportPdfConfig>()?.Normalize() ?? new ExportPdfConfig().Normalize();
            request.Items = (payload?["items"] as JArray)?.ToObject<List<ExportPdfItem>>() ?? new List<ExportPdfItem>();
            return request;
        }

        /// <summary>
        /// Runs the whole batch on the STA thread. Only items with Selected set are processed, in
        /// their given order. ExportOne catches its own errors, so one failing file is recorded and
        /// the rest still export.
        /// </summary>
        private static ExportPdfBatchResult ExecuteExport(ExportPdfRequest request)
        {
            return PptStaHandler.Instance.InvokeOnSTA(() =>
            {
                var result = new ExportPdfBatchResult();
                var app = PptStaHandler.Instance.GetApplication() ?? PptHandler.Instance?.pptApp;
                if (app == null)
                {
                    result.AddFailure("PowerPoint", "无法获取 PowerPoint 应用程序。");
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
            });
        }

        private static void ExportOne(Application app, ExportPdfItem item, ExportPdfConfig config, ExportPdfBatchResult result)
        {
            // Each item gets its own GUID-named folder, so copies and images from different items
            // never collide; the folder is deleted in finally.
            var tempRoot = Path.Combine(Path.GetTempPath(), "MiravikExportPdf", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            Presentation target = null;
            Presentation source = null;
            var openedSource = false;

            try
            {
                // openedSource becomes true only when the file had to be opened here from its
                // path; it decides whether finally closes the source.
                source = ResolvePresentation(app, item, out openedSource);
                if (source == null)
                {
                    result.AddFailure(item.Name, "无法打开文件。");
                    return;
                }

                var currentPageCount = SafeSlideCount(source);
                // The range is rechecked against the slide count at export time, since the file
                // may have changed after it was listed. A non-positive start or end means nothing
                // to export.
                var range = ExportPdfRules.NormalizeRange(item.StartPage, item.EndPage, currentPageCount);
                if (range.Start <= 0 || range.End <= 0)
                {
                    result.AddFailure(item.Name, "没有可导出的页面。");
                    return;
                }

                var workingPath = BuildTemporaryPresentationPath(source, item, tempRoot);
                // The copy is taken with SaveCopyAs, so slide deletion and the watermark only ever
                // touch the temp file, never the source.
                source.SaveCopyAs(workingPath, PpSaveAsFileType.ppSaveAsDefault, MsoTriState.msoTriStateMixed);
                // The copy is opened read-only without a window, and finally closes it without
                // saving.
                target = app.Presentations.Open(workingPath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
                DeleteSlidesOutsideRange(target, range.Start, range.End);
                if (config.WatermarkMode == "custom")
                    AddWatermark(target, config.Watermark);

                // Any SaveLocation other than "custom" means saving beside the current file. The
                // output path is built from the source's path and name, not the temp copy's, so
                // the PDF carries the original name.
                var saveCurrentName = config.SaveLocation != "custom";
                var output = ExportPdfRules.BuildOutputPath(SafeFullName(source), SafeName(source), config.CustomFolder, saveCurrentName, string.Empty);
                // The result is forced to a full path ending in .pdf, and its folder is created if
                // it is missing.
                output = NormalizePdfOutputPath(output);
                Directory.CreateDirectory(Path.GetDirectoryName(output));

                // "imagePdf" routes through per-slide PNGs. Any other type exports the trimmed
                // copy directly as a screen-quality PDF of all its slides.
                if (config.ExportType == "imagePdf")
                    ExportImagePdf(app, target, output, tempRoot, config.Quality);
                else
                    target.ExportAsFixedFormat(output, PpFixedFormatType.ppFixedFormatTypePDF, PpFixedFormatIntent.ppFixedFormatIntentScreen, MsoTriState.msoFalse, PpPrintHandoutOrder.ppPrintHandoutVerticalFirst, PpPrintOutputType.ppPrintOutputSlides, MsoTriState.msoFalse, null, PpPrintRangeType.ppPrintAll);

                // An item is counted only after the export call returns without throwing.
                result.Exported++;
                result.Outputs.Add(output);
            }
            catch (Exception ex)
            {
                result.AddFailure(item.Name, ex.Message);
            }
            finally
            {
                // Cleanup errors are swallowed so every step still runs. The folder is deleted
                // last, after the copies are closed.
                try { if (target != null) target.Close(); } catch { }
                if (openedSource)
                {
                    try { if (source != null) source.Close(); } catch { }
                }
                TryDeleteDirectory(tempRoot);
            }
        }

        /// <summary>
        /// The extension comes from the source's full name, then the item path, then the display
        /// name, lower-cased. Anything other than .ppt/.pptx/.pptm becomes .pptx; for example, an
        /// unsaved "演示文稿1" with no path yields "source.pptx", while ".PPTM" stays macro-enabled as
        /// "source.pptm".
        /// </summary>
        private static string BuildTemporaryPresentationPath(Presentation source, ExportPdfItem item, string tempRoot)
        {
            var extension = Path.GetExtension(SafeFullName(source));
            if (string.IsNullOrWhiteSpace(extension))
                extension = Path.GetExtension(item?.Path);
            if (string.IsNullOrWhiteSpace(extension))
                extension = Path.GetExtension(SafeName(source));

            extension = (extension ?? string.Empty).ToLowerInvariant();
            if (extension != ".ppt" && extension != ".pptx" && extension != ".pptm")
                extension = ".pptx";

            return Path.Combine(tempRoot, "source" + extension);
        }

        /// <summary>
        /// An empty path throws, and ExportOne records that as the item's failure. A relative path
        /// resolves against the current directory. "D:\out\deck.pptx" becomes "D:\out\deck.pdf",
        /// while "report.PDF" is kept because the comparison ignores case.
        /// </summary>
        private static string NormalizePdfOutputPath(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
                throw new InvalidOperationException("PDF保存路径不能为空。");

            var normalized = Path.GetFullPath(outputPath);
            if (!string.Equals(Path.GetExtension(normalized), ".pdf", StringComparison.OrdinalIgnoreCase))
                normalized = Path.ChangeExtension(normalized, ".pdf");
            return normalized;
        }

        /// <summary>
        /// Items with a path reuse an open presentation, which is then not closed. Otherwise the
        /// file is opened read-only without a window, and closeAfterUse is set. Items without a
        /// path use OpenIndex as a position in the current collection; an out-of-range index
        /// returns null, which the caller reports as a failure.
        /// </summary>
        private static Presentation ResolvePresentation(Application app, ExportPdfItem item, out bool closeAfterUse)
        {
            closeAfterUse = false;
            if (!string.IsNullOrWhiteSpace(item.Path))
            {
                var opened = FindOpenPresentation(app, item.Path);
                if (opened != null) return opened;
                closeAfterUse = true;
                return app.Presentations.Open(item.Path, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);
            }
            if (item.OpenIndex > 0 && item.OpenIndex <= app.Presentations.Count)
                return app.Presentations[item.OpenIndex];
            return null;
        }

        /// <summary>
        /// Paths are compared after GetFullPath and without regard to case; presentations without a
        /// saved path never match.
        /// </summary>
        private static Presentation FindOpenPresentation(Application app, string path)
        {
            if (app?.Presentations == null || string.IsNullOrWhiteSpace(path)) return null;
            var target = Path.GetFullPath(path);
            for (var i = 1; i <= app.Presentations.Count; i++)
            {
                var presentation = app.Presentations[i];
                var full = SafeFullName(presentation);
                if (!string.IsNullOrWhiteSpace(full) && string.Equals(Path.GetFullPath(full), target, StringComparison.OrdinalIgnoreCase))
                    return presentation;
            }
            return null;
        }

        /// <summary>
        /// Walks from the last slide to the first, so a deletion never shifts slides still to be
        /// visited. With 5 slides and range 2..3, slides 5, 4 and 1 are deleted, leaving the
        /// original 2 and 3.
        /// </summary>
        private static void DeleteSlidesOutsideRange(Presentation presentation, int start, int end)
        {
            for (var i = presentation.Slides.Count; i >= 1; i--)
            {
                if (i < start || i > end)
                    presentation.Slides[i].Delete();
            }
        }

        /// <summary>
        /// Each slide is exported as a PNG whose width comes from the quality setting and whose
        /// height keeps the slide's aspect ratio. For a 960×540-point slide and a width of 1920,
        /// the height is Round(1920 × 540 / 960) = 1080.
        /// </summary>
        private static void ExportImagePdf(Application app, Presentation source, string outputPath, string tempRoot, string quality)
        {
            var imageFolder = Path.Combine(tempRoot, "images");
            Directory.CreateDirectory(imageFolder);
            var slideWidth = source.PageSetup.SlideWidth;
            var slideHeight = source.PageSetup.SlideHeight;
            var imageWidth = ExportPdfRules.GetImageExportWidth(quality);
            var imageHeight = (int)Math.Round(imageWidth * slideHeight / slideWidth);
            var images = new List<string>();

            for (var i = 1; i <= source.Slides.Count; i++)
            {
                var imagePath = Path.Combine(imageFolder, i.ToString("0000") + ".png");
                source.Slides[i].Export(imagePath, "PNG", imageWidth, imageHeight);
                images.Add(imagePath);
            }

            Presentation imagePresentation = null;
            try
            {
                // A windowless new presentation with the same page size gets one blank slide per
                // image, each picture embedded and stretched to cover the full slide. That
                // presentation is then exported and closed without saving; the PNGs are removed
                // with ExportOne's temp folder.
                imagePresentation = app.Presentations.Add(MsoTriState.msoFalse);
                imagePresentation.PageSetup.SlideWidth = slideWidth;
                imagePresentation.PageSetup.SlideHeight = slideHeight;
                foreach (var image in images)
                {
                    var slide = imagePresentation.Slides.Add(imagePresentation.Slides.Count + 1, PpSlideLayout.ppLayoutBlank);
                    slide.Shapes.AddPicture(image, MsoTriState.msoFalse, MsoTriState.msoTrue, 0, 0, slideWidth, slideHeight);
                }
                imagePresentation.ExportAsFixedFormat(outputPath, PpFixedFormatType.ppFixedFormatTypePDF, PpFixedFormatIntent.ppFixedFormatIntentScreen, MsoTriState.msoFalse, PpPrintHandoutOrder.ppPrintHandoutVerticalFirst, PpPrintOutputType.ppPrintOutputSlides, MsoTriState.msoFalse, null, PpPrintRangeType.ppPrintAll);
            }
            finally
            {
                try { if (imagePresentation != null) imagePresentation.Close(); } catch { }
            }
        }

        /// <summary>
        /// Blank text falls back to "保密文件", otherwise the text is trimmed. Size "large" maps to 28
        /// pt, "small" to 16, anything else to 22. Opacity divided by 100 is used directly as fill
        /// transparency, clamped to 0..0.9: 30 gives 0.3, 150 gives 0.9, -5 gives 0. A null layout
        /// means tiled; any direction other than "horizontal" is diagonal.
        /// </summary>
        private static void AddWatermark(Presentation presentation, ExportPdfWatermarkOptions options)
        {
            options = options ?? new ExportPdfWatermarkOptions();
            var text = string.IsNullOrWhiteSpace(options.Text) ? "保密文件" : options.Text.Trim();
            var fontSize = options.Size == "large" ? 28f : options.Size == "small" ? 16f : 22f;
            // ToOle produces the integer colour form that the shape RGB property below expects.
            var rgb = ColorTranslator.ToOle(ParseColor(options.Color));
            var transparency = Math.Max(0f, Math.Min(0.9f, (options.Opacity / 100f)));
            var layout = options.Layout ?? "tile";
            var diagonal = options.Direction != "horizontal";

            for (var i = 1; i <= presentation.Slides.Count; i++)
            {
                var slide = presentation.Slides[i];
                // "single" centres a 360×60 box: on a 960×540 slide, left = 480 − 180 = 300 and
                // top = 270 − 30 = 240. "bottom" is always horizontal, a 240×45 box at left 700,
                // top 470, ending 20 points from the right and 25 from the bottom. Any other
                // layout tiles.
                if (layout == "single")
                {
                    AddWatermarkText(slide, text, rgb, transparency, fontSize, diagonal, presentation.PageSetup.SlideWidth / 2f - 180f, presentation.PageSetup.SlideHeight / 2f - 30f, 360f, 60f);
                }
                else if (layout == "bottom")
                {
                    AddWatermarkText(slide, text, rgb, transparency, fontSize, false, presentation.PageSetup.SlideWidth - 260f, presentation.PageSetup.SlideHeight - 70f, 240f, 45f);
                }
                else
                {
                    AddTiledWatermark(slide, text, rgb, transparency, fontSize, diagonal, presentation.PageSetup.SlideWidth, presentation.PageSetup.SlideHeight);
                }
            }
        }

        /// <summary>
        /// The grid starts above and left of the slide and runs past its far edges, so partial
        /// boxes cover the borders. On 960×540, y takes -30, 85, 200, 315, 430, 545 (6 rows) and x
        /// takes -40 to 1040 in steps of 180 (7 columns), giving 42 boxes per slide.
        /// </summary>
        private static void AddTiledWatermark(Slide slide, string text, int rgb, float transparency, float fontSize, bool diagonal, float slideWidth, float slideHeight)
        {
            const float xStep = 180f;
            const float yStep = 115f;
            for (float y = -30f; y < slideHeight + 80f; y += yStep)
            {
                for (float x = -40f; x < slideWidth + 120f; x += xStep)
                {
                    AddWatermarkText(slide, text, rgb, transparency, fontSize, diagonal, x, y, 150f, 45f);
                }
            }
        }

        /// <summary>
        /// Each box has no fill and no outline, text centred both ways, and is rotated -35° when
        /// diagonal.
        /// </summary>
        private static void AddWatermarkText(Slide slide, string text, int rgb, float transparency, float fontSize, bool diagonal, float left, float top, float width, float height)
        {
            var shape = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, left, top, width, height);
            shape.Name = WATERMARK_NAME;
            shape.Rotation = diagonal ? -35f : 0f;
            shape.Fill.Visible = MsoTriState.msoFalse;
            shape.Line.Visible = MsoTriState.msoFalse;
            shape.TextFrame2.TextRange.Text = text;
            shape.TextFrame2.TextRange.Font.Size = fontSize;
            shape.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = rgb;
            shape.TextFrame2.TextRange.Font.Fill.Transparency = transparency;
            shape.TextFrame2.TextRange.ParagraphFormat.Alignment = MsoParagraphAlignment.msoAlignCenter;
            shape.TextFrame2.VerticalAnchor = MsoVerticalAnchor.msoAnchorMiddle;
        }

        /// <summary>
        /// FromHtml accepts forms such as "#RRGGBB" or a colour name; a blank value or a parse
        /// exception gives gray.
        /// </summary>
        private static Color ParseColor(string color)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(color))
                    return ColorTranslator.FromHtml(color);
            }
            catch
            {
                // 颜色解析失败时使用默认值。
            }
            return Color.Gray;
        }

        /// <summary>
        /// A blank name or any COM error yields the placeholder "演示文稿".
        /// </summary>
        private static string SafeName(Presentation presentation)
        {
            try { return string.IsNullOrWhiteSpace(presentation?.Name) ? "演示文稿" : presentation.Name; }
            catch { return "演示文稿"; }
        }

        /// <summary>
        /// Returns empty when FullName is blank or equals Name; callers read empty as "no file
        /// path" and fall back to OpenIndex or another source. Errors also give empty.
        /// </summary>
        private static string SafeFullName(Presentation presentation)
        {
            try
            {
                var full = presentation?.FullName;
                return string.IsNullOrWhiteSpace(full) || full.Equals(SafeName(presentation), StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : full;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// A null presentation, missing slides or a COM error counts as 0, which callers treat as
        /// having no exportable pages.
        /// </summary>
        private static int SafeSlideCount(Presentation presentation)
        {
            try { return presentation?.Slides?.Count ?? 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Full success shows the count. A partial result warns with exported and failed counts. If
        /// nothing was exported, the first failure message is shown, or a generic text when there
        /// is none.
        /// </summary>
        private static void ShowResultInfo(ExportPdfBatchResult result)
        {
            if (result == null) return;
            if (result.Success)
            {
                InfoBox.ShowInfo($"导出完成，共导出 {result.Exported} 个PDF。");
                return;
            }
            if (result.Exported > 0)
            {
                InfoBox.ShowWarning($"已导出 {result.Exported} 个PDF，失败 {result.Failures.Count} 个。");
                return;
            }
            InfoBox.ShowError(result.Failures.FirstOrDefault()?.Message ?? "导出失败。");
        }

        /// <summary>
        /// Deletes the folder recursively. Errors are ignored, so an export that already finished
        /// is still reported as it happened.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch
            {
                // 清理临时目录失败不影响导出结果。
            }
        }
    }
}
