/*
 * Turns the selected PowerPoint slides into image files: one vertical strip of slides, a grid laid
 * out in columns with spacing and an optional background, or fixed-size images per slide, plus
 * writing or clearing PowerPoint's export-resolution registry value. The NoUi methods return
 * either the output path or a message text, while ShowExportPictures hosts an HTML page in a
 * WebView and routes its actions to ExecuteExportPictures, which dispatches to the Execute methods
 * that report through InfoBox and open Explorer. Both puzzle exports follow the same steps:
 * Slide.Export writes a temporary JPEG into the output folder, GDI+ draws it onto one large
 * bitmap, the temporary file is deleted, and the bitmap is saved under the presentation name plus
 * a number one past the folder's file count. Grid settings persist as JSON under the Settings
 * folder of MiravikInfo.CurrentPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.PowerPoint;
using System.Text;
using System.Drawing.Text;



namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 幻灯片导图：快速拼图、自由拼图、公众号图与导图设置。
    /// </summary>
    public class ExportPicture
    {
        /// <summary>快速拼图。</summary>
        public static string ExportQuickPuzzleNoUi(string outputDirectory = null, int width = 720, float dpi = 300f)
        {
            // Success and failure both come back as a plain string, either the saved image path or
            // a user-facing message; any exception is logged and turned into an "导出失败：" message
            // instead of propagating.
            try
            {
                Application pptApp = PptHandler.Instance.pptApp;
                if (pptApp == null || pptApp.ActivePresentation == null)
                {
                    return "PowerPoint应用程序未初始化。";
                }

                Selection selection = pptApp.ActiveWindow?.Selection;
                // Only a slide selection is accepted; a shape or text selection is rejected here.
                if (selection == null || selection.Type != PpSelectionType.ppSelectionSlides)
                {
                    return "请选中要导出的幻灯片。";
                }

                string name = pptApp.ActivePresentation.Name;
                // Strips the extension so output files are named after the presentation; the test
                // is case-insensitive and looks only at the end of the name.
                if (name.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - 5);
                if (name.EndsWith(".ppt", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - 4);

                string path = outputDirectory;
                if (string.IsNullOrWhiteSpace(path))
                {
                    // With no directory given, output goes to a folder next to the presentation
                    // named after it, e.g. "Deck 的幻灯片\" beside Deck.pptx.
                    path = pptApp.ActivePresentation.Path + "\\" + name + " 的幻灯片\\";
                }

                float slideWidth = pptApp.ActivePresentation.PageSetup.SlideWidth;
                float slideHeight = pptApp.ActivePresentation.PageSetup.SlideHeight;
                // Height follows the slide aspect ratio and is truncated: a 960×540-point slide at
                // width 720 gives 720*540/960 = 405 pixels per slide.
                int finalWidth = width <= 0 ? 720 : width;
                int finalHeight = (int)(finalWidth * slideHeight / slideWidth);

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                string picturePath;
                // One bitmap holds every selected slide stacked vertically, so three slides at
                // 720×405 give a 720×1215 canvas.
                using (Bitmap bitmap = new Bitmap(finalWidth, finalHeight * selection.SlideRange.Count))
                {
                    // SetResolution only stamps DPI metadata into the saved file; the pixel size
                    // stays finalWidth by the stacked height, so dpi does not add detail here.
                    bitmap.SetResolution(dpi, dpi);
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        for (int i = 1; i <= selection.SlideRange.Count; i++)
                        {
                            Slide slide = selection.SlideRange[i];
                            DirectoryInfo outputFloder = new DirectoryInfo(path);
                            // (i - i + 1) is always 1, so each temporary file is numbered one past
                            // the current file count; because the previous temporary file is
                            // deleted before the next pass, the count and therefore the temporary
                            // name are the same on every iteration.
                            int number = outputFloder.GetFiles().Length + (i - i + 1);
                            string imageName = name + "_" + number.ToString();
                            string filePath = Path.Combine(path, imageName + ".jpg");
                            // PowerPoint renders the slide at exactly finalWidth×finalHeight
                            // pixels, so DrawImage below copies it without resizing.
                            slide.Export(filePath, "jpg", finalWidth, finalHeight);
                            // The Bitmap is disposed before File.Delete because GDI+ keeps the
                            // source file locked while an image loaded from it is open.
                            using (Bitmap image = new Bitmap(filePath))
                            {
                                // Slide i (1-based) lands at y = (i-1)*finalHeight, e.g. the third
                                // slide at 810 when finalHeight is 405.
                                graphics.DrawImage(image, 0, (i - 1) * finalHeight, finalWidth, finalHeight);
                            }
                            File.Delete(filePath);
                        }
                    }

                    DirectoryInfo o = new DirectoryInfo(path);
                    // Counted after all temporary files are gone, so with two files already in the
                    // folder the strip is saved as name_3.jpg.
                    int num = o.GetFiles().Length + 1;
                    picturePath = Path.Combine(path, name + "_" + num.ToString() + ".jpg");
                    bitmap.Save(picturePath, ImageFormat.Jpeg);
                }

                return picturePath;
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 导出快速拼图失败", ex);
                return "导出失败：" + ex.Message;
            }
        }

        /// <summary>自由拼图。</summary>
        public static string ExportFreePuzzleNoUi(
            string outputDirectory = null,
            int horizontalWidth = 720,
            int imageColumns = 2,
            int innerSpacing = 0,
            int outerSpacing = 0,
            string backgroundColor = "#ffffff",
            bool isTransparent = false,
            float dpi = 300f)
        {
            // Same string contract as the quick strip: a path on success, otherwise a message,
            // with exceptions logged and reported as text.
            try
            {
                Application pptApp = PptHandler.Instance.pptApp;
                Selection selection = pptApp?.ActiveWindow?.Selection;
                if (pptApp == null || pptApp.ActivePresentation == null)
                {
                    return "PowerPoint应用程序未初始化。";
                }

                if (selection == null || selection.Type != PpSelectionType.ppSelectionSlides)
                {
                    return "请选中要导出的幻灯片。";
                }

                // Out-of-range arguments fall back to defaults instead of failing: width and
                // columns must be positive, spacings are clamped to zero and a non-positive dpi
                // becomes 300.
                int horizotalWidth = horizontalWidth <= 0 ? 720 : horizontalWidth;
                int columns = imageColumns <= 0 ? 2 : imageColumns;
                int innerSpacingValue = innerSpacing < 0 ? 0 : innerSpacing;
                int outerSpacingValue = outerSpacing < 0 ? 0 : outerSpacing;

                if (dpi <= 0f)
                {
                    dpi = 300f;
                }

                float slideWidth = pptApp.ActivePresentation.PageSetup.SlideWidth;
                float slideHeight = pptApp.ActivePresentation.PageSetup.SlideHeight;

                SlideRange slideRange = selection.SlideRange;
                int slideCount = slideRange.Count;
                // Each row holds a slide index and a full-width flag; every flag is set to 0 here,
                // and the layout pass treats a flag of 1 as a slide spanning the whole inner width
                // on its own row.
                int[,] selectArray = new int[slideCount, 2];
                for (int i = 0; i < slideCount; i++)
                {
                    selectArray[i, 0] = slideRange[i + 1].SlideIndex;
                    selectArray[i, 1] = 0;
                }

                // Layout sizes are computed in 96-DPI units first, with integer division dropping
                // remainders; e.g. width 720, outer 20, inner 10 and 2 columns give an inner width
                // of 680 and cells (680 - 10)/2 = 335 wide, 188 high for a 960×540 slide.
                int imageWidthIn96Dpi = horizotalWidth - outerSpacingValue * 2;
                int imageHeightFullIn96Dpi = (int)(imageWidthIn96Dpi * slideHeight / slideWidth);
                int imageWidthInlineIn96Dpi = (imageWidthIn96Dpi - (columns - 1) * innerSpacingValue) / columns;
                int imageHeightInlineIn96Dpi = (int)(imageWidthInlineIn96Dpi * slideHeight / slideWidth);

                // selectArray.Length counts both columns of every row, so dividing by 2 gives the
                // slide count again.
                int spaceCount = selectArray.Length / 2;
                int[,] layoutArray = new int[spaceCount, 2];
                int columnIndex = 0;
                int rowIndex = 0;
                int rowCount = 0;
                int fullImageCount = 0;

                // columnIndex is the next free column in the current row, rowCount counts grid
                // rows, rowIndex counts all rows including full-width ones, and walk is 1 once a
                // row has wrapped. For 5 slides in 2 columns the pass assigns columns 0,1,0,1,0
                // and ends with rowCount = rowIndex = 3.
                int walk = 0;
                for (int i = 0; i < spaceCount; i++)
                {
                    if (selectArray[i, 1] == 1)
                    {
                        // A full-width slide takes a row of its own and resets the column state,
                        // so the next grid slide starts a fresh row.
                        layoutArray[i, 0] = 1;
                        rowIndex++;
                        columnIndex = 0;
                        walk = 0;
                        fullImageCount++;
                        continue;
                    }

                    layoutArray[i, 0] = 0;
                    if (columnIndex == 0)
                    {
                        // walk separates a fresh row (walk 0: column 0 and the row is counted)
                        // from the slide after a wrap, whose row was already counted and which
                        // goes into column 1 because the wrapping slide took column 0.
                        if (walk == 0)
                        {
                            layoutArray[i, 1] = columnIndex;
                            columnIndex++;
                            rowCount++;
                            rowIndex++;
                        }
                        else
                        {
                            columnIndex++;
                            layoutArray[i, 1] = columnIndex;
                            columnIndex++;
                        }
                    }
                    else if (columnIndex < columns)
                    {
                        layoutArray[i, 1] = columnIndex;
                        columnIndex++;
                    }
                    else
                    {
                        // The row is full: this slide opens a new row in column 0 but columnIndex
                        // is left at 0, so the walk branch above puts the next slide in column 1.
                        columnIndex = 0;
                        layoutArray[i, 1] = columnIndex;
                        rowCount++;
                        rowIndex++;
                        walk = 1;
                    }
                }

                string name = pptApp.ActivePresentation.Name;
                if (name.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(0, name.Length - 5);
                }
                else if (name.EndsWith(".ppt", StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(0, name.Length - 4);
                }

                string path = outputDirectory;
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = pptApp.ActivePresentation.Path + "\\" + name + " 的幻灯片\\";
                }

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // Converts 96-DPI units to output pixels: at 300 DPI the factor is 300/96 = 3.125,
                // so width 720 becomes 2250 pixels.
                int widthPxReal = (int)(horizotalWidth * dpi / 96);
                // Total height is full-width rows, grid rows, one inner gap between each pair of
                // rows and both outer margins; with 5 slides in 2 columns, no spacing and a
                // 960×540 slide, cells are 202 units high and the canvas is (202*3)*3.125 = 1893
                // pixels.
                int heightPxReal =
                    (int)((imageHeightFullIn96Dpi * fullImageCount + imageHeightInlineIn96Dpi * rowCount + innerSpacingValue * (rowIndex - 1) + outerSpacingValue * 2) * dpi / 96);

                // new Bitmap(width, height) is 32-bit ARGB and starts fully transparent, which the
                // isTransparent path relies on.
                using (Bitmap bitmap = new Bitmap(widthPxReal, heightPxReal))
                {
                    bitmap.SetResolution(dpi, dpi);
                    // Every slide is exported first, each at the full canvas width and its own
                    // aspect-ratio height, under a name from the loop index such as Deck_临时_1.jpg;
                    // the drawing pass then scales each one into its cell.
                    for (int i = 1; i <= selection.SlideRange.Count; i++)
                    {
                        Slide slide = selection.SlideRange[i];
                        string imageName = name + "_临时_" + i.ToString();
                        int width = (int)(horizotalWidth * dpi / 96);
                        int height = (int)(width * slideHeight / slideWidth);
                        slide.Export(Path.Combine(path, imageName + ".jpg"), "jpg", width, height);
                    }

                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        // Skipping the fill leaves the canvas transparent; otherwise the whole
                        // canvas is painted with the colour ColorHelper.ParseColor reads from
                        // backgroundColor.
                        if (!isTransparent)
                        {
                            using (var backgroundBrush = new SolidBrush(ColorHelper.ParseColor(backgroundColor)))
                            {
                                graphics.FillRectangle(backgroundBrush, 0, 0, bitmap.Width, bitmap.Height);
                            }
                        }

                        // itemY is the top of the current row in output pixels, starting below the
                        // outer margin; countY is the 1-based position within the current grid
                        // row.
                        int itemY = (int)(outerSpacingValue * dpi / 96);
                        int countY = 1;
                        for (int i = 1; i <= slideCount; i++)
                        {
                            string imageName = name + "_临时_" + i.ToString();
                            string exportPath = Path.Combine(path, imageName + ".jpg");
                            using (Bitmap image = new Bitmap(exportPath))
                            {
                                int itemX;
                                int posY;
                                int itemWidth;
                                int itemHeight;
                                // Full-width slides take the whole inner width and push itemY down
                                // by their height plus one inner gap.
                                if (layoutArray[i - 1, 0] == 1)
                                {
                                    itemWidth = (int)(imageWidthIn96Dpi * dpi / 96);
                                    itemHeight = (int)(imageHeightFullIn96Dpi * dpi / 96);
                                    itemX = (int)(outerSpacingValue * dpi / 96);
                                    posY = itemY;
                                    itemY = itemY + itemHeight + (int)(innerSpacingValue * dpi / 96);
                                }
                                else
                                {
                                    itemWidth = (int)(imageWidthInlineIn96Dpi * dpi / 96);
                                    itemHeight = (int)(imageHeightInlineIn96Dpi * dpi / 96);
                                    // Cell x is the outer margin plus the column times a cell
                                    // width and gap; at 300 DPI with 335-unit cells, 10-unit gaps
                                    // and 20-unit margins, column 1 starts at 62 + 1*(1046 + 31) =
                                    // 1139.
                                    itemX = (int)(outerSpacingValue * dpi / 96) + layoutArray[i - 1, 1] * (itemWidth + (int)(innerSpacingValue * dpi / 96));
                                    posY = itemY;
                                    // The row advances once its last column is filled, or early
                                    // when the next slide is full width so the two do not overlap;
                                    // the i < slideCount test keeps layoutArray[i] in range on the
                                    // last slide.
                                    if (countY < columns)
                                    {
                                        if (i < slideCount && layoutArray[i, 0] == 1)
                                        {
                                            countY = 1;
                                            itemY = itemY + itemHeight + (int)(innerSpacingValue * dpi / 96);
                                        }
                                        else
                                        {
                                            countY++;
                                        }
                                    }
                                    else
                                    {
                                        countY = 1;
                                        itemY = itemY + itemHeight + (int)(innerSpacingValue * dpi / 96);
                                    }
                                }

                                graphics.DrawImage(image, itemX, posY, itemWidth, itemHeight);
                            }
                            // Each temporary export is removed right after its Bitmap is disposed,
                            // releasing the GDI+ file lock.
                            File.Delete(exportPath);
                        }
                    }

                    DirectoryInfo outputFloder = new DirectoryInfo(path);
                    // Numbered after the temporary files are gone; a transparent result is saved
                    // as PNG because JPEG has no alpha channel.
                    int number = outputFloder.GetFiles().Length + 1;
                    string picturePath = Path.Combine(path, name + "_" + number.ToString() + (isTransparent ? ".png" : ".jpg"));
                    if (isTransparent)
                    {
                        bitmap.Save(picturePath, ImageFormat.Png);
                    }
                    else
                    {
                        bitmap.Save(picturePath, ImageFormat.Jpeg);
                    }

                    return picturePath;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 导出自由拼图失败", ex);
                return "导出失败：" + ex.Message;
            }
        }

        /// <summary>公众号图（900×500），有选区则导当前选中幻灯片，否则导第1页。</summary>
        public static string ExportWechatPicturesNoUi(string outputDirectory = null, int width = 900, int height = 500)
        {
            // Returns the exported paths joined by line breaks, or a message; width and height go
            // straight to Slide.Export as the pixel size of each file and are not checked.
            try
            {
                Application pptApp = PptHandler.Instance.pptApp;
                Selection selection = pptApp?.ActiveWindow?.Selection;
                if (pptApp == null || pptApp.ActivePresentation == null)
                {
                    return "PowerPoint应用程序未初始化。";
                }

                string name = pptApp.ActivePresentation.Name;
                if (name.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - 5);
                if (name.EndsWith(".ppt", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - 4);

                string path = outputDirectory;
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = pptApp.ActivePresentation.Path + "\\" + name + " 的幻灯片\\";
                }

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var files = new System.Collections.Generic.List<string>();

                // With no selection the first slide is exported as name_微信.jpg; a slide selection
                // exports each slide in SlideRange order with a 1-based suffix; any other
                // selection type is refused.
                if (selection == null || selection.Type == PpSelectionType.ppSelectionNone)
                {
                    Slide slide = pptApp.ActivePresentation.Slides[1];
                    string filePath = Path.Combine(path, name + "_微信.jpg");
                    slide.Export(filePath, "jpg", width, height);
                    files.Add(filePath);
                }
                else if (selection.Type == PpSelectionType.ppSelectionSlides)
                {
                    for (int i = 1; i <= selection.SlideRange.Count; i++)
                    {
                        Slide slide = selection.SlideRange[i];
                        string filePath = Path.Combine(path, name + "_微信_" + i.ToString() + ".jpg");
                        slide.Export(filePath, "jpg", width, height);
                        files.Add(filePath);
                    }
                }
                else
                {
                    return "请选中幻灯片后再导出公众号图。";
                }

                return string.Join(Environment.NewLine, files);
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 导出公众号图失败", ex);
                return "导出失败：" + ex.Message;
            }
        }

        /// <summary>导图设置（reset=恢复默认，否则按 DPI 写入 PowerPoint 导出设置）。</summary>
        public static string ApplyPictureSettingsNoUi(string settingType, int dpi)
        {
            try
            {
                // The setting type is matched after trimming and lower-casing, so "Reset" or "
                // reset " also restore defaults, and null counts as empty.
                string normalized = (settingType ?? string.Empty).Trim().ToLowerInvariant();
                if (normalized == "reset")
                {
                    ResetPowerPointExportDPI();
                    return "导图设置已恢复默认。";
                }

                // Every other type is treated as a DPI write, which must be positive; the value is
                // then stored in the registry as given.
                if (dpi <= 0)
                {
                    return "DPI 必须为正整数。";
                }

                SetPowerPointExportDPI(dpi);
                return string.Format("导图设置已初始化，DPI={0}。", dpi);
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 导图设置失败", ex);
                return "导图设置失败：" + ex.Message;
            }
        }

/// <summary>
/// Loads PPTHtml\ExportPictures.html under MiravikInfo.CurrentPath into a WebView and registers one
/// handler that maps each action name from the page to an operation, answering with a JSON object
/// holding success plus a message or result; ShowHelp and unknown actions answer null.
/// </summary>
public static System.Windows.Forms.UserControl ShowExportPictures()
{
    string htmlPath = System.IO.Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "ExportPictures.html");
    var webViewControl = new WebViewUserControl(htmlPath);

    webViewControl.RegisterHandler(async (action, payload, id) =>
    {
        switch (action)
        {
            case "ExecuteExportPictures":
                // ExecuteExportPictures catches and reports its own errors through InfoBox, so a
                // failed export normally still answers success here.
                try
                {
                    // 使用STA处理器确保在正确的线程中执行
                    PptStaHandler.Instance.InvokeOnSTA(() =>
                    {
                        ExecuteExportPictures(payload);
                    });
                    
                    return JToken.FromObject(new { success = true, message = "页面导图操作已完成" });
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"执行页面导图失败: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }

            case "PickBackgroundColor":
                try
                {
                    // A null result from the picker means no colour was chosen and is returned as
                    // a failure; a chosen colour is sent to the page as a hex string.
                    var result = ScreenColorPicker.ShowColorPickerSafe(120, 3);
                    if (result.HasValue)
                    {
                        var color = result.Value;
                        var hex = ScreenColorPicker.ColorToHex(color);
                        return JToken.FromObject(new { success = true, result = hex });
                    }
                    else
                    {
                        return JToken.FromObject(new { success = false, message = "未选择颜色" });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"屏幕取色失败: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, message = $"取色失败: {ex.Message}" });
                }

            case "LoadExportPicturesSettings":
                try
                {
                    // LoadExportPicturesSettings already falls back to defaults when the file is
                    // missing or unreadable, so the page receives an object even without a saved
                    // file.
                    var settings = LoadExportPicturesSettings();
                    return JToken.FromObject(new { success = true, result = settings });
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"加载页面导图设置失败: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }

            case "SaveExportPicturesSettings":
                try
                {
                    // The payload is written verbatim as the settings file;
                    // SaveExportPicturesSettings rethrows after logging, so a write error reaches
                    // the page as success = false.
                    SaveExportPicturesSettings(payload);
                    return JToken.FromObject(new { success = true, message = "设置已保存" });
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"保存页面导图设置失败: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }

            case "ShowHelp":
                try
                {
                    // Help parameters default to empty strings when absent; errors from
                    // HelpManager are logged and swallowed, and the page gets null back in every
                    // case.
                    LogHelper.Info("收到ShowHelp请求");
                    
                    // 从payload中获取帮助参数
                    string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                    string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                    string helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                    
                    LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                    
                    // 直接执行帮助功能，不使用PptStaHandler
                    try
                    {
                        LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                        HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                        LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                    }
                    
                    LogHelper.Info("ShowHelp请求处理完成，返回null");
                    return null;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                    return null;
                }

            // Unknown actions get a null reply.
            default:
                return null;
        }
    });

    return webViewControl;
}

/// <summary>
/// Needs an active window and returns early with a notice when nothing is selected, so every
/// branch, the settings branch included, runs only with some selection. deleteType picks the
/// operation: shape for the vertical strip, text for the grid, media for the 900×500 images and
/// link for the registry DPI setting.
/// </summary>
private static void ExecuteExportPictures(JObject data)
{
    try
    {
        var app = PptHandler.Instance.pptApp;
        var sel = app.ActiveWindow.Selection;
        if (sel.Type == PpSelectionType.ppSelectionNone)
        {
            Miravik.Mix.Controls.InfoBox.ShowInfo("请选中要导出的幻灯片");
            return;
        }
        string deleteType = data["deleteType"]?.Value<string>() ?? "";
        // parameters is null when the key is missing or not an object; the quick strip checks for
        // that, while the grid and settings branches index into it and throw into the catch below.
        JObject parameters = data["parameters"] as JObject;
        
        // 根据不同类型执行对应逻辑
        switch (deleteType)
        {
            case "shape":
                ExecuteQuickPuzzle(app, sel, parameters);
                break;
            case "text":
                ExecuteFreePuzzle(app, sel, parameters);
                break;
            case "media":
                ExecuteWechatPictures(app, sel);
                break;
            case "link":
                ExecutePictureSettings(parameters);
                break;
            default:
                Miravik.Mix.Controls.InfoBox.ShowInfo("请选择功能类型");
                break;
        }
    }
    catch (Exception ex)
    {
        // Any failure in a branch, including int.Parse on a non-numeric parameter, ends here with
        // a log entry and a generic notice.
        LogHelper.Error($"页面导图操作失败: {ex.Message}", ex);
        Miravik.Mix.Controls.InfoBox.ShowInfo("操作失败");
    }
}

/// <summary>
/// Fixed 720-pixel width with DPI from the request used only as file metadata; output goes to the
/// folder beside the presentation, then Explorer opens on it.
/// </summary>
private static void ExecuteQuickPuzzle(Microsoft.Office.Interop.PowerPoint.Application app, Microsoft.Office.Interop.PowerPoint.Selection sel, JObject parameters)
{
    if (sel.Type != PpSelectionType.ppSelectionSlides)
    {
        Miravik.Mix.Controls.InfoBox.ShowInfo("请选中要导出的幻灯片");
        return;
    }
    string presentationName = app.ActivePresentation.Name;
    // Contains/Replace removes every occurrence of the extension anywhere in the name, not only a
    // trailing one, and the ".ppt" test runs on what is left after ".pptx" is removed.
    if (presentationName.Contains(".pptx")) presentationName = presentationName.Replace(".pptx", "");
    if (presentationName.Contains(".ppt")) presentationName = presentationName.Replace(".ppt", "");
    // Ends with a separator, so later file paths are formed by plain concatenation with the
    // folder.
    string path = $"{app.ActivePresentation.Path}{Path.DirectorySeparatorChar}{presentationName} 的幻灯片{Path.DirectorySeparatorChar}";
    float slidewidth = app.ActivePresentation.PageSetup.SlideWidth;
    float slideHeight = app.ActivePresentation.PageSetup.SlideHeight;
    int widthInPixel = 720;
    float dpi = 300f;
    // The dpi value is read as a string and parsed as an integer; a value such as "300.5" throws
    // and is reported by the caller's catch.
    if (parameters != null) dpi = int.Parse(parameters["dpi"]?.Value<string>() ?? "300");
    int heightInPixel = (int)(widthInPixel * slideHeight / slidewidth);
    if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
    using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(widthInPixel, heightInPixel * sel.SlideRange.Count))
    {
        bmp.SetResolution(dpi, dpi);
        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
        {
            for (int i = 1; i <= sel.SlideRange.Count; i++)
            {
                var slide = sel.SlideRange[i];
                DirectoryInfo outputFloder = new DirectoryInfo(path);
                // Same numbering as the NoUi strip: one past the file count, and the same name on
                // each pass because the temporary file is deleted before the next one.
                int number = outputFloder.GetFiles().Length + (i - i + 1);
                string imageName = presentationName + "_" + number.ToString();
                slide.Export(path + imageName + ".jpg", "jpg", widthInPixel, heightInPixel);
                using (var img = new System.Drawing.Bitmap(path + imageName + ".jpg"))
                {
                    g.DrawImage(img, 0, (i - 1) * heightInPixel, widthInPixel, heightInPixel);
                }
                System.IO.File.Delete(path + imageName + ".jpg");
            }
        }
        DirectoryInfo o = new DirectoryInfo(path);
        int num = o.GetFiles().Length + 1;
        bmp.Save(path + presentationName + "_" + num.ToString() + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
    }
    // Explorer is opened on the output folder once the strip is saved.
    System.Diagnostics.Process.Start(@"Explorer.exe", @path);
    InfoBox.ShowInfo("快速拼图完成");
}

private static void ExecuteFreePuzzle(Microsoft.Office.Interop.PowerPoint.Application app, Microsoft.Office.Interop.PowerPoint.Selection sel, JObject parameters)
{
    if (sel.Type != PpSelectionType.ppSelectionSlides)
    {
        Miravik.Mix.Controls.InfoBox.ShowInfo("请选中要导出的幻灯片");
        return;
    }

    // The width comes from the saved settings file, not from the request, and falls back to 720
    // when the key is absent or the file cannot be read or parsed.
    int horizotalWidth = 720;
    try
    {
        var settings = LoadExportPicturesSettings();
        if (settings != null && settings["horizontalWidth"] != null)
        {
            horizotalWidth = int.Parse(settings["horizontalWidth"]?.Value<string>() ?? "720");
        }
    }
    catch
    {
        horizotalWidth = 720;
    }

    // The remaining options come from the request: numbers are read as strings and parsed with
    // int.Parse, isTransparent through Value<bool>.
    int imageColumns = int.Parse(parameters["imageColumns"]?.Value<string>() ?? "2");
    int innerSpacing = int.Parse(parameters["innerSpacing"]?.Value<string>() ?? "0");
    int outerSpacing = int.Parse(parameters["outerSpacing"]?.Value<string>() ?? "0");
    string backgroundColor = parameters["backgroundColor"]?.Value<string>() ?? "#ffffff";
    bool isTransparent = parameters["isTransparent"]?.Value<bool>() ?? false;

    // Invalid values stop the export with a message here rather than being replaced by defaults.
    if (horizotalWidth <= 0 || imageColumns <= 0 || innerSpacing < 0 || outerSpacing < 0)
    {
        Miravik.Mix.Controls.InfoBox.ShowInfo("水平宽度/列数必须是正整数，间隔大小必须是非负整数");
        return;
    }

    float slidewidth = app.ActivePresentation.PageSetup.SlideWidth;
    float slideHeight = app.ActivePresentation.PageSetup.SlideHeight;
    SlideRange slideRange = sel.SlideRange;
    int slideCount = slideRange.Count;
    int[] positionNumber = new int[slideCount];
    for (int i = 1; i <= slideCount; i++)
    {
        positionNumber[i - 1] = slideRange[i].SlideIndex;
    }
    // After sorting, the indices are ascending whatever order the selection came in; the current
    // selection is cleared and that range is selected again.
    Array.Reverse(positionNumber);
    Array.Sort(positionNumber);
    sel.Unselect();
    app.ActivePresentation.Slides.Range(positionNumber).Select();

    int[,] selectArray = new int[positionNumber.Count(), 2];
    for (int i = 0; i < positionNumber.Count(); i++)
    {
        selectArray[i, 0] = positionNumber[i];
        selectArray[i, 1] = 0;
    }

    int width96 = horizotalWidth - outerSpacing * 2;
    int heightFull96 = (int)(width96 * slideHeight / slidewidth);
    int widthInline96 = (width96 - (imageColumns - 1) * innerSpacing) / imageColumns;
    int heightInline96 = (int)(widthInline96 * slideHeight / slidewidth);

    int spaceCount = selectArray.Length / 2;
    int[,] layoutArray = new int[spaceCount, 2];
    // Same layout pass as the NoUi grid, with y as the next column index, not a vertical position,
    // allCount as the count of all rows and walk marking a wrapped row; 5 slides in 2 columns give
    // columns 0,1,0,1,0 and three rows.
    int fullCount = 0, y = 0, rowCount = 0, walk = 0, allCount = 0;
    for (int i = 0; i < spaceCount; i++)
    {
        if (selectArray[i, 1] == 1)
        {
            layoutArray[i, 0] = 1;
            allCount++;
            y = 0;
            walk = 0;
            fullCount++;
        }
        else
        {
            layoutArray[i, 0] = 0;
            if (y == 0)
            {
                if (walk == 0) { layoutArray[i, 1] = y; y++; rowCount++; allCount++; }
                else { y++; layoutArray[i, 1] = y; y++; }
            }
            else if (y < imageColumns)
            {
                layoutArray[i, 1] = y;
                y++;
            }
            else
            {
                y = 0;
                layoutArray[i, 1] = y;
                rowCount++;
                allCount++;
                walk = 1;
            }
        }
    }

    string name = app.ActivePresentation.Name;
    if (name.Contains(".pptx")) name = name.Replace(".pptx", "");
    else if (name.Contains(".ppt")) name = name.Replace(".ppt", "");
    string path = $"{app.ActivePresentation.Path}{Path.DirectorySeparatorChar}{name} 的幻灯片{Path.DirectorySeparatorChar}";
    if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }

    // 设置默认DPI为300
    float dpi = 300f;
    // DPI from the request, default 300, sets both the pixel scale of the canvas and the file
    // metadata here.
    if (parameters != null)
        dpi = int.Parse(parameters["dpi"]?.Value<string>() ?? "300");
    
    int widthPxReal = (int)(horizotalWidth * dpi / 96);
    // allCount - 1 inner gaps separate the rows, so a single row adds no gap.
    int heightPxReal = (int)((heightFull96 * fullCount + heightInline96 * rowCount + innerSpacing * (allCount - 1) + outerSpacing * 2) * dpi / 96);

    using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(widthPxReal, heightPxReal))
    {
        bmp.SetResolution(dpi, dpi);

        // 先批量导出所有临时图片
        for (int i = 1; i <= sel.SlideRange.Count; i++)
        {
            var slide = sel.SlideRange[i];
            string imageName = name + "_临时_" + i.ToString();
            int width = (int)(horizotalWidth * dpi / 96);
            int height = (int)(width * slideHeight / slidewidth);
            slide.Export(path + imageName + ".jpg", "jpg", width, height);
        }

        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp))
        {
            // 背景处理
            if (!isTransparent)
            {
                System.Drawing.Color backColor = ColorHelper.ParseColor(backgroundColor);
                using (var bgBrush = new System.Drawing.SolidBrush(backColor))
                {
                    g.FillRectangle(bgBrush, 0, 0, bmp.Width, bmp.Height);
                }
            }

            // y2 is the top of the current row in output pixels and countY the 1-based position
            // within that row.
            int y2 = (int)(outerSpacing * dpi / 96);
            int countY = 1;
            for (int i = 1; i <= slideCount; i++)
            {
                string imageName = name + "_临时_" + i.ToString();
                using (System.Drawing.Bitmap tmpBmp = new System.Drawing.Bitmap(path + imageName + ".jpg"))
                {
                    int xTmp = 0;
                    int yTmp = 0;
                    int widthTmp = 0;
                    int heightTmp = 0;
                    if (layoutArray[i - 1, 0] == 1)
                    {
                        widthTmp = (int)(width96 * dpi / 96);
                        heightTmp = (int)(heightFull96 * dpi / 96);
                        xTmp = (int)(outerSpacing * dpi / 96);
                        yTmp = y2;
                        y2 = y2 + heightTmp + (int)(innerSpacing * dpi / 96);
                    }
                    else
                    {
                        widthTmp = (int)(widthInline96 * dpi / 96);
                        heightTmp = (int)(heightInline96 * dpi / 96);
                        xTmp = (int)(outerSpacing * dpi / 96) + layoutArray[i - 1, 1] * (widthTmp + (int)(innerSpacing * dpi / 96));
                        yTmp = y2;
                        // A row closes when its last column is used or the next slide is full
                        // width; the last slide only increments countY since nothing follows it.
                        if (countY < imageColumns)
                        {
                            if (i < slideCount)
                            {
                                if (layoutArray[i, 0] == 1)
                                {
                                    countY = 1;
                                    y2 = y2 + heightTmp + (int)(innerSpacing * dpi / 96);
                                }
                                else { countY++; }
                            }
                            else { countY++; }
                        }
                        else
                        {
                            countY = 1;
                            y2 = y2 + heightTmp + (int)(innerSpacing * dpi / 96);
                        }
                    }
                    g.DrawImage(tmpBmp, xTmp, yTmp, widthTmp, heightTmp);
                }
                // The temporary file is deleted after its Bitmap is disposed, releasing the lock.
                System.IO.File.Delete(path + imageName + ".jpg");
            }
        }

        DirectoryInfo outputFloder = new DirectoryInfo(path);
        int number = outputFloder.GetFiles().Length + 1;
        // The number is one past the files left once the temporaries are removed; PNG keeps the
        // transparent background.
        string savePath = path + name + "_" + number.ToString() + (isTransparent ? ".png" : ".jpg");
        if (isTransparent)
        {
            bmp.Save(savePath, System.Drawing.Imaging.ImageFormat.Png);
        }
        else
        {
            bmp.Save(savePath, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
    }

    System.Diagnostics.Process.Start(@"Explorer.exe", @path);
    InfoBox.ShowInfo("自由拼图完成");
}

/// <summary>
/// Exports at a fixed 900×500 pixels; with no selection only the first slide goes out as
/// name_微信.jpg, with a slide selection each slide becomes name_微信_i.jpg in SlideRange order.
/// </summary>
private static void ExecuteWechatPictures(Microsoft.Office.Interop.PowerPoint.Application app, Microsoft.Office.Interop.PowerPoint.Selection sel)
{
    string presentationName = app.ActivePresentation.Name;
    if (presentationName.Contains(".pptx")) presentationName = presentationName.Replace(".pptx", "");
    if (presentationName.Contains(".ppt")) presentationName = presentationName.Replace(".ppt", "");
    string path = $"{app.ActivePresentation.Path}{Path.DirectorySeparatorChar}{presentationName} 的幻灯片{Path.DirectorySeparatorChar}";
    if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
    
    if (sel.Type == PpSelectionType.ppSelectionNone)
    {
        app.ActivePresentation.Slides[1].Export(path + presentationName + "_微信.jpg", "jpg", 900, 500);
    }
    else if (sel.Type == PpSelectionType.ppSelectionSlides)
    {
        for (int i = 1; i <= sel.SlideRange.Count; i++)
        {
            sel.SlideRange[i].Export(path + presentationName + "_微信_" + i.ToString() + ".jpg", "jpg", 900, 500);
        }
    }
    System.Diagnostics.Process.Start(@"Explorer.exe", @path);
    InfoBox.ShowInfo("公众号图导出完成");
}

/// <summary>
/// dpi (default 96) and horizontalWidth are parsed before the try, so a non-numeric value is
/// reported by the caller's catch rather than here; settingType must be exactly "reset",
/// case-sensitive, to restore defaults.
/// </summary>
private static void ExecutePictureSettings(JObject parameters)
{
    string settingType = parameters["settingType"]?.Value<string>() ?? "";
    int dpi = int.Parse(parameters["dpi"]?.Value<string>() ?? "96");
    int horizontalWidth = int.Parse(parameters["horizontalWidth"]?.Value<string>() ?? "720");

    try
    {
        if (settingType == "reset")
        {
            ResetPowerPointExportDPI();
            InfoBox.ShowInfo("保存成功：导图设置已恢复默认");
        }
        else
        {
            SetPowerPointExportDPI(dpi);
            InfoBox.ShowInfo($"保存成功：导图设置已初始化，DPI设置为{dpi}");
        }
    }
    catch (Exception ex)
    {
        InfoBox.ShowInfo($"导图设置失败: {ex.Message}");
    }
}

/// <summary>
/// Writes ExportBitmapResolution, the DWORD PowerPoint reads for picture-export resolution, under
/// HKCU for each listed Office version; a version whose Options key is missing is skipped because
/// OpenSubKey returns null.
/// </summary>
private static void SetPowerPointExportDPI(int dpi)
{
    try
    {
        // 设置PowerPoint的导出DPI设置（支持2007-2016+版本）
        string[] versions = { "12.0", "14.0", "15.0", "16.0" };
        string[] versionNames = { "2007", "2010", "2013", "2016+" };
        
        foreach (string version in versions)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Microsoft\Office\{version}\PowerPoint\Options", true))
                {
                    if (key != null)
                    {
                        key.SetValue("ExportBitmapResolution", dpi, Microsoft.Win32.RegistryValueKind.DWord);
                        // versionNames runs parallel to versions, so IndexOf maps the key number
                        // to its label for the log.
                        LogHelper.Info($"已设置PowerPoint {versionNames[Array.IndexOf(versions, version)]} 导出DPI为{dpi}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure for one version is logged as a warning and the loop moves on, so the
                // outer rethrow is left for errors raised outside the loop.
                LogHelper.Warning($"设置PowerPoint {version} DPI失败: {ex.Message}");
            }
        }
    }
    catch (Exception ex)
    {
        LogHelper.Error($"设置PowerPoint导出DPI失败: {ex.Message}", ex);
        throw;
    }
}

/// <summary>
/// Removes the same value from each version's Options key so PowerPoint goes back to its own
/// default; DeleteValue with false does not throw when the value is absent.
/// </summary>
private static void ResetPowerPointExportDPI()
{
    try
    {
        // 重置PowerPoint的导出DPI设置为默认值（支持2007-2016+版本）
        string[] versions = { "12.0", "14.0", "15.0", "16.0" };
        string[] versionNames = { "2007", "2010", "2013", "2016+" };
        
        foreach (string version in versions)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($@"SOFTWARE\Microsoft\Office\{version}\PowerPoint\Options", true))
                {
                    if (key != null)
                    {
                        key.DeleteValue("ExportBitmapResolution", false);
                        LogHelper.Info($"已重置PowerPoint {versionNames[Array.IndexOf(versions, version)]} 导出DPI设置");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"重置PowerPoint {version} DPI失败: {ex.Message}");
            }
        }
    }
    catch (Exception ex)
    {
        LogHelper.Error($"重置PowerPoint导出DPI失败: {ex.Message}", ex);
        throw;
    }
}

/// <summary>
/// A missing file and any read or parse error both yield the default object, so callers always get
/// a JObject. Numbers are stored as strings except dpi, and readers call Value&lt;string&gt;()
/// before int.Parse, which handles either form.
/// </summary>
private static JObject LoadExportPicturesSettings()
{
    try
    {
        string settingsPath = Path.Combine(MiravikInfo.CurrentPath, "Settings", "ExportPicturesSettings.json");
        if (File.Exists(settingsPath))
        {
            string json = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
            return JObject.Parse(json);
        }
        // The catch below returns an identical copy, so a change to the defaults has to be made in
        // both places.
        return new JObject
        {
            ["deleteType"] = "shape",
            ["horizontalWidth"] = "720",
            ["imageColumns"] = "2",
            ["innerSpacing"] = "0",
            ["outerSpacing"] = "0",
            ["backgroundColor"] = "#ffffff",
            ["isTransparent"] = false,
            ["dpi"] = 96
        };
    }
    catch (Exception ex)
    {
        LogHelper.Error($"加载页面导图设置失败: {ex.Message}", ex);
        return new JObject
        {
            ["deleteType"] = "shape",
            ["horizontalWidth"] = "720",
            ["imageColumns"] = "2",
            ["innerSpacing"] = "0",
            ["outerSpacing"] = "0",
            ["backgroundColor"] = "#ffffff",
            ["isTransparent"] = false,
            ["dpi"] = 96
        };
    }
}

/// <summary>
/// The payload is written verbatim in UTF-8, replacing any previous file, with the Settings folder
/// created first; errors are logged and rethrown so the caller can report failure.
/// </summary>
private static void SaveExportPicturesSettings(JObject settings)
{
    try
    {
        string settingsDir = Path.Combine(MiravikInfo.CurrentPath, "Settings");
        if (!Directory.Exists(settingsDir))
        {
            Directory.CreateDirectory(settingsDir);
        }
        string settingsPath = Path.Combine(settingsDir, "ExportPicturesSettings.json");
        string json = settings.ToString();
        File.WriteAllText(settingsPath, json, System.Text.Encoding.UTF8);
        LogHelper.Info("页面导图设置已保存");
    }
    catch (Exception ex)
    {
        LogHelper.Error($"保存页面导图设置失败: {ex.Message}", ex);
        throw;
    }
}
    }
}
