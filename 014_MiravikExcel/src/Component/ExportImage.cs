/*
 * Runs an export-to-image dialog for Excel that turns the current selection, the active sheet or
 * every worksheet into image files. An HTML page in a single WebViewForm sends named actions to
 * HandleWebMessage, which routes each one to a handler and returns a JSON reply. Work that touches
 * Excel objects is run through RunOnExcelSta so it executes on the Excel STA thread. Options are
 * normalized into an ExportImageConfig and kept in user settings. Each image is made by copying a
 * range as a picture to the clipboard, reading it back, then resizing, watermarking and saving it.
 */
namespace Miravik.Excel.Component;

using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel.Properties;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

public class ExportImage
{
    private const string HOST = "Excel";
    private const string FEATURE_KEY = "btnExportImage";
    private const long MaxExportImageCells = 200000L;
    /// <summary>
    /// Holds the one open dialog. It is cleared when the form closes, so at most one export window
    /// exists at a time.
    /// </summary>
    private static WebViewForm _dialog;
    #region 界面及数据交互
    public static void ShowExportImageDialog()
    {
        try
        {
            // A second request brings the existing window to the front instead of opening another.
            if (_dialog != null && !_dialog.IsDisposed)
            {
                _dialog.Activate();
                return;
            }

            _dialog = new WebViewForm(ResolveHtmlPath(), new Size(906, 628), false, true, true)
            {
                Text = "导出图片",
                StartPosition = FormStartPosition.CenterScreen
            };
            _dialog.RegisterHandler(HandleWebMessage);
            // Resetting the field lets the next ShowExportImageDialog call build a fresh form
            // rather than activate a disposed one.
            _dialog.FormClosed += (sender, args) => _dialog = null;
            _dialog.Show();
        }
        catch (Exception ex)
        {
            LogHelper.Error("打开 Excel 导出图片失败：" + ex.Message, ex);
            InfoBox.ShowError("打开导出图片失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first of three candidate paths that exists on disk. If none exists it still
    /// returns the base-directory path, so the form always gets a path.
    /// </summary>
    private static string ResolveHtmlPath()
    {
        string[] candidates =
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "ExportImage.html"),
            Path.Combine(Directory.GetCurrentDirectory(), "Miravik.Mix", "PublishHtml", "ExportImage.html"),
            Path.Combine("PublishHtml", "ExportImage.html")
        };
        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return candidates[0];
    }

    /// <summary>
    /// Every branch returns an already completed task. An exception in any handler is logged and
    /// becomes a reply with success false and the exception message, so the page always gets an
    /// answer.
    /// </summary>
    private static Task<JToken> HandleWebMessage(string action, JObject payload, string id)
    {
        try
        {
            switch (action)
            {
                case "LoadExportImageData":
                    return Success(RunOnExcelSta(LoadData));
                case "PreviewExportImagePage":
                    return Success(RunOnExcelSta(() => Preview(payload)));
                case "SelectExportImageFolder":
                    // SelectFolder's result already carries its own success flag, so it is sent as
                    // is rather than through Success.
                    return Task.FromResult(JToken.FromObject(SelectFolder()));
                case "SaveExportImageConfig":
                    // A missing or non-object config is ignored by SaveConfig, and the reply still
                    // reports success.
                    SaveConfig(payload?["config"] as JObject);
                    return Success(new { });
                case "ExecuteExportImage":
                    // The normalized config is saved before exporting, so the chosen options
                    // persist even when the export fails.
                    var config = BuildConfig(payload?["config"] as JObject, GetPageCount());
                    SaveConfig(JObject.FromObject(config));
                    var result = RunOnExcelSta(() => ExecuteExport(config));
                    // The summary message box is shown before the full result, with its output
                    // paths and failures, is returned to the page.
                    ShowResultInfo(result);
                    return Task.FromResult(JToken.FromObject(result));
                case "CloseExportImageWindow":
                    _dialog?.Close();
                    return Task.FromResult<JToken>(null);
                case "OpenExportImageHelp":
                    HelpManager.ShowCtrlHelp(FEATURE_KEY, "导出图片", "文件操作*导出图片");
                    return Success(new { });
                default:
                    return Task.FromResult(JToken.FromObject(new { success = false, message = "未知操作：" + action }));
            }
        }
        catch (Exception ex)
        {
            LogHelper.Error("Excel 导出图片操作异常：" + action, ex);
            return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
        }
    }

    /// <summary>
    /// Turns an anonymous reply into a JObject and adds success true only when the reply has none.
    /// For example, an empty object becomes {"success":true}, while a reply that sets success keeps
    /// its own value.
    /// </summary>
    private static Task<JToken> Success(object data)
    {
        JObject value = JObject.FromObject(data ?? new { });
        if (value["success"] == null)
        {
            value["success"] = true;
        }

        return Task.FromResult<JToken>(value);
    }

    /// <summary>
    /// Blocks until the delegate has run on the Excel STA thread, then returns the value captured
    /// by the closure. If the delegate never assigns it, the default of T is returned.
    /// </summary>
    private static T RunOnExcelSta<T>(Func<T> action)
    {
        T result = default;
        ExcelStaHandler.Instance.InvokeOnSTAAndWait(() => result = action());
        return result;
    }

    /// <summary>
    /// Gathers everything the page needs to open: the sheet count (at least 1), the workbook name,
    /// a default folder based on the "source" location, and the saved or default config.
    /// </summary>
    private static object LoadData()
    {
        int pageCount = GetPageCount();
        Workbook workbook = GetActiveWorkbook();
        string defaultFolder = ExportImageRules.GetDefaultFolder(SafeFullName(workbook), null, "source");
        return new
        {
            success = true,
            host = HOST,
            pageCount = Math.Max(1, pageCount),
            workbookName = SafeName(workbook),
            defaultFolder,
            config = LoadConfig(pageCount)
        };
    }

    /// <summary>
    /// The page number is clamped to 1 through the sheet count and is used only in workbook mode.
    /// Each preview overwrites the same temp PNG, and the page gets it back as a file URI.
    /// </summary>
    private static object Preview(JObject payload)
    {
        int pageCount = GetPageCount();
        ExportImageConfig config = BuildConfig(payload?["config"] as JObject, pageCount);
        int page = ReadInt(payload, "page", 1, 1, Math.Max(1, pageCount));
        string tempFolder = Path.Combine(Path.GetTempPath(), "MiravikExportImagePreview");
        Directory.CreateDirectory(tempFolder);
        string outputPath = Path.Combine(tempFolder, "excel-preview.png");
        using (Bitmap bitmap = CaptureExcelBitmap(config.RangeMode, page, config.Quality))
        {
            ExportImageRules.ApplyWatermark(bitmap, config.WatermarkMode, config.Watermark);
            ExportImageRules.SaveBitmap(bitmap, outputPath, "PNG");
        }

        return new { success = true, url = new Uri(outputPath).AbsoluteUri };
    }

    /// <summary>
    /// Workbook mode writes one file per worksheet with the suffix "_1", "_2" and so on. A failing
    /// sheet is recorded, and the loop moves on to the next one. Any other mode writes a single
    /// file. There, an exception is not caught here and reaches HandleWebMessage's catch.
    /// </summary>
    private static ExportImageResult ExecuteExport(ExportImageConfig config)
    {
        ExportImageResult result = new ExportImageResult();
        Workbook workbook = GetActiveWorkbook();
        if (workbook == null)
        {
            result.AddFailure("Excel 工作簿未初始化。");
            return result;
        }

        string folder = ExportImageRules.GetDefaultFolder(SafeFullName(workbook), config.CustomFolder, config.SaveLocation);
        string baseName = Path.GetFileNameWithoutExtension(SafeName(workbook));
        if (config.RangeMode == "workbook")
        {
            Sheets sheets = workbook.Worksheets;
            int total = SafeSheetCount(sheets);
            // Excel collections are 1-based, so the loop runs from 1 to the count inclusive.
            for (int i = 1; i <= total; i++)
            {
                Worksheet ws = null;
                try
                {
                    ws = sheets[i] as Worksheet;
                    using (Bitmap bitmap = CaptureWorksheetBitmap(ws, config.Quality))
                    {
                        ExportImageRules.ApplyWatermark(bitmap, config.WatermarkMode, config.Watermark);
                        string outputPath = ExportImageRules.BuildOutputPath(folder, baseName, "_" + i, config.Format);
                        ExportImageRules.SaveBitmap(bitmap, outputPath, config.Format);
                        result.Outputs.Add(outputPath);
                        result.Exported++;
                    }
                }
                catch (Exception ex)
                {
                    // The name is read again inside the catch because ws may be null or its Name
                    // may throw. Either way it falls back to "Sheet" plus the index.
                    string name = SafeWorksheetName(ws, i);
                    LogHelper.Warning("Excel export image sheet failed: " + name + ", " + ex.Message);
                    result.AddFailure(name + ": " + ex.Message);
                }
            }
        }
        else
        {
            using (Bitmap bitmap = CaptureExcelBitmap(config.RangeMode, 1, config.Quality))
            {
                ExportImageRules.ApplyWatermark(bitmap, config.WatermarkMode, config.Watermark);
                string suffix = config.RangeMode == "selection" ? "_选区" : "_工作表";
                string outputPath = ExportImageRules.BuildOutputPath(folder, baseName, suffix, config.Format);
                ExportImageRules.SaveBitmap(bitmap, outputPath, config.Format);
                result.Outputs.Add(outputPath);
                result.Exported++;
            }
        }

        return result;
    }

    /// <summary>
    /// Reads an optional integer and clamps it to a range. int.TryParse sets value to 0 when it
    /// fails, so the default is written back. Missing or JSON-null tokens keep the default. For
    /// example, with a default of 1 and bounds 1..3, "abc" gives 1 and "7" gives 3.
    /// </summary>
    private static int ReadInt(JToken payload, string name, int defaultValue, int minValue, int maxValue)
    {
        int value = defaultValue;
        try
        {
            JToken token = payload?[name];
            if (token != null
                && token.Type != JTokenType.Null
                && !int.TryParse(Convert.ToString(token, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                value = defaultValue;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Info("Export image read int option failed, use default. option=" + name
                + ", default=" + defaultValue + ", error=" + ex.Message);
            value = defaultValue;
        }

        if (value < minValue)
        {
            return minValue;
        }

        if (value > maxValue)
        {
            return maxValue;
        }

        return value;
    }

    /// <summary>
    /// "currentSheet" captures the active sheet's used range, and "workbook" captures the sheet
    /// picked by page. Every other mode is treated as a selection. A selection that is not a cell
    /// range falls back to the active sheet's used range. A range selection with no single
    /// contiguous visible area is rejected with a message.
    /// </summary>
    private static Bitmap CaptureExcelBitmap(string rangeMode, int page, string quality)
    {
        Excel.Application app = GetApplication();
        if (app == null)
        {
            throw new InvalidOperationException("Excel 应用程序未初始化。");
        }

        if (rangeMode == "currentSheet")
        {
            return CaptureWorksheetBitmap(app.ActiveSheet as Worksheet, quality);
        }

        if (rangeMode == "workbook")
        {
            Sheets sheets = null;
            sheets = app.ActiveWorkbook?.Worksheets;
            // The index is clamped to the sheet count. For example, page 5 with 3 sheets captures
            // sheet 3.
            int index = Math.Max(1, Math.Min(page, SafeSheetCount(sheets)));
            return CaptureWorksheetBitmap(sheets?[index] as Worksheet, quality);
        }

        Excel.Range selection = null;
        Excel.Range range = null;
        bool ownsRange = false;
        try
        {
            selection = app.Selection as Excel.Range;
            range = NormalizeSelectionRange(app, selection);
            // Only a range produced by NormalizeSelectionRange is released in the finally block.
            // The UsedRange fallback is left alone.
            ownsRange = range != null;
            if (range == null && selection != null)
            {
                throw new InvalidOperationException("当前选区没有可导出的连续可见单元格，请重新选择一个连续区域。");
            }

            if (range == null)
            {
                range = (app.ActiveSheet as Worksheet)?.UsedRange;
                ownsRange = false;
            }

            return CaptureRangeBitmap(range, quality);
        }
        finally
        {
            if (ownsRange)
            {
                ReleaseComObject(range);
            }
        }
    }

    /// <summary>
    /// Narrows the selection to its used, visible cells through ExcelCommon.UsedVisibleRange, using
    /// the cell cap. It returns null when that gives nothing, gives several areas, or throws. The
    /// caller then treats null with a non-null selection as an unusable selection. A null app or
    /// null selection is passed straight through.
    /// </summary>
    private static Excel.Range NormalizeSelectionRange(Excel.Application app, Excel.Range selection)
    {
        if (app == null || selection == null)
        {
            return selection;
        }

        Excel.Range normalized = null;
        bool keepNormalized = false;
        try
        {
            normalized = ExcelCommon.UsedVisibleRange(selection, MaxExportImageCells);
            if (normalized == null)
            {
                return null;
            }

            if (!HasSingleArea(normalized))
            {
                return null;
            }

            keepNormalized = true;
            return normalized;
        }
        catch (Exception ex)
        {
            LogHelper.Info("导出图片收敛整行整列选区失败，保留原选区: " + ex.Message);
            return null;
        }
        finally
        {
            // The narrowed range is released on every path except the one that hands it back to
            // the caller.
            if (!keepNormalized)
            {
                ReleaseComObject(normalized);
            }
        }
    }

    /// <summary>
    /// True only when the range exists and has exactly one area, which gives a single rectangle to
    /// copy as one picture.
    /// </summary>
    private static bool HasSingleArea(Excel.Range range)
    {
        Excel.Areas areas = null;
        areas = range?.Areas;

        return areas != null && areas.Count == 1;
    }

    private static Bitmap CaptureWorksheetBitmap(Worksheet sheet, string quality)
    {
        if (sheet == null)
        {
            throw new InvalidOperationException("没有可导出的工作表。");
        }

        return CaptureRangeBitmap(sheet.UsedRange, quality);
    }

    /// <summary>
    /// Clears the clipboard first so that an older image is not picked up. It then copies the range
    /// as a screen-appearance bitmap and polls up to 10 times at 50 ms, about half a second. The
    /// clipboard image is disposed after resizing. The resized bitmap belongs to the caller, and
    /// every caller disposes it with using.
    /// </summary>
    private static Bitmap CaptureRangeBitmap(Excel.Range range, string quality)
    {
        if (range == null)
        {
            throw new InvalidOperationException("没有可导出的区域。");
        }

        if (IsRangeTooLargeForImage(range))
        {
            throw new InvalidOperationException("导出图片区域超过 " + MaxExportImageCells.ToString("N0")
                + " 个单元格，请缩小选区后重试。");
        }

        Clipboard.Clear();
        range.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlBitmap);
        Image image = null;
        for (int i = 0; i < 10; i++)
        {
            if (Clipboard.ContainsImage())
            {
                image = Clipboard.GetImage();
                break;
            }

            System.Threading.Thread.Sleep(50);
        }

        if (image == null)
        {
            throw new InvalidOperationException("未能从 Excel 获取图片。");
        }

        using (image)
        {
            return ExportImageRules.ResizeImage(image, quality);
        }
    }

    /// <summary>
    /// Over the cell cap this only logs, and the export continues. It returns true only for a null
    /// range, which CaptureRangeBitmap has already rejected.
    /// </summary>
    private static bool IsRangeTooLargeForImage(Excel.Range range)
    {
        if (range == null)
        {
            return true;
        }

        long cells = GetRangeCellCount(range);
        if (cells > MaxExportImageCells)
        {
            LogHelper.Info("导出图片选区包含 " + cells.ToString("N0") + " 个单元格，超过提示阈值 " + MaxExportImageCells.ToString("N0") + "，将继续导出。");
        }

        return false;
    }

    /// <summary>
    /// A null range or a failed count gives long.MaxValue, so the size check logs it as over the
    /// cap.
    /// </summary>
    private static long GetRangeCellCount(Excel.Range range)
    {
        if (range == null)
        {
            return long.MaxValue;
        }

        try
        {
            return ExcelRangeMetrics.GetCellCount(range);
        }
        catch (Exception ex)
        {
            LogHelper.Info("ExportImage.GetRangeCellCount 读取选区大小失败，按保护值处理: " + ex.Message);
            return long.MaxValue;
        }
    }

    /// <summary>
    /// A blank setting, JSON that deserializes to null, or a read error all fall back to a default
    /// config in selection mode. Both paths pass through Normalize with the host and page count.
    /// </summary>
    private static ExportImageConfig LoadConfig(int totalPages)
    {
        try
        {
            string saved = Settings.Default.ExportImageConfig;
            if (!string.IsNullOrWhiteSpace(saved))
            {
                ExportImageConfig config = JsonConvert.DeserializeObject<ExportImageConfig>(saved);
                if (config != null)
                {
                    return config.Normalize(HOST, totalPages);
                }
            }
        }
        catch (Exception ex)
        {
            LogHelper.Warning("Excel 导出图片配置读取失败：" + ex.Message);
        }

        return new ExportImageConfig { RangeMode = "selection" }.Normalize(HOST, totalPages);
    }

    /// <summary>
    /// A null object, or one that converts to null, becomes a default config before normalizing.
    /// Conversion exceptions are not caught here.
    /// </summary>
    private static ExportImageConfig BuildConfig(JObject json, int totalPages)
    {
        return (json?.ToObject<ExportImageConfig>() ?? new ExportImageConfig()).Normalize(HOST, totalPages);
    }

    /// <summary>
    /// The config is normalized against the current sheet count before it is serialized and written
    /// to user settings.
    /// </summary>
    private static void SaveConfig(JObject json)
    {
        if (json == null)
        {
            return;
        }

        ExportImageConfig config = BuildConfig(json, GetPageCount());
        Settings.Default.ExportImageConfig = JsonConvert.SerializeObject(config);
        Settings.Default.Save();
    }

    /// <summary>
    /// Cancelling the dialog or getting an empty path both produce a success false reply.
    /// </summary>
    private static object SelectFolder()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "选择图片保存位置";
            if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                return new { success = true, path = dialog.SelectedPath };
            }
        }

        return new { success = false, message = "未选择文件夹" };
    }

    /// <summary>
    /// Prefers the application held by the STA handler and falls back to the one held by
    /// ExcelHandler.
    /// </summary>
    private static Excel.Application GetApplication()
    {
        return ExcelStaHandler.Instance.GetApplication() ?? ExcelHandler.Instance?.xlApp;
    }

    private static Workbook GetActiveWorkbook()
    {
        return GetApplication()?.ActiveWorkbook;
    }

    /// <summary>
    /// Never below 1. With no workbook, the sheets collection is null and SafeSheetCount also gives
    /// 1.
    /// </summary>
    private static int GetPageCount()
    {
        Workbook workbook = GetActiveWorkbook();
        Sheets sheets = null;
        sheets = workbook?.Worksheets;

        return Math.Max(1, SafeSheetCount(sheets));
    }

    /// <summary>
    /// Reading Count through COM can throw. A failure, or a null collection, is counted as one
    /// sheet.
    /// </summary>
    private static int SafeSheetCount(Sheets sheets)
    {
        try
        {
            return sheets?.Count ?? 1;
        }
        catch (Exception ex)
        {
            LogHelper.Info("导出图片读取工作表数量失败，按 1 页处理: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Skips null and non-COM values, and logs release failures instead of throwing, so it can run
    /// inside finally blocks.
    /// </summary>
    private static void ReleaseComObject(object value)
    {
        if (value == null || !System.Runtime.InteropServices.Marshal.IsComObject(value))
        {
            return;
        }

        try
        {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
        }
        catch (Exception ex)
        {
            LogHelper.Info("导出图片释放 COM 对象失败: " + ex.Message);
        }
    }

    private static string SafeWorksheetName(Worksheet worksheet, int index)
    {
        try
        {
            string name = worksheet?.Name;
            return string.IsNullOrWhiteSpace(name) ? "Sheet" + index : name;
        }
        catch (Exception ex)
        {
            LogHelper.Info("Export image failed to read sheet name, fallback to index: " + ex.Message);
            return "Sheet" + index;
        }
    }

    /// <summary>
    /// A blank or unreadable name becomes a fixed fallback name. That name is also the base for
    /// output file names.
    /// </summary>
    private static string SafeName(Workbook workbook)
    {
        try
        {
            return string.IsNullOrWhiteSpace(workbook?.Name) ? "Excel工作簿" : workbook.Name;
        }
        catch (Exception ex)
        {
            LogHelper.Info("导出图片读取工作簿名失败，使用默认名称: " + ex.Message);
            return "Excel工作簿";
        }
    }

    /// <summary>
    /// Returns empty when FullName is blank or equals the plain name, as with a workbook that has
    /// never been saved. GetDefaultFolder then gets no source path.
    /// </summary>
    private static string SafeFullName(Workbook workbook)
    {
        try
        {
            string fullName = workbook?.FullName;
            return string.IsNullOrWhiteSpace(fullName) || fullName.Equals(SafeName(workbook), StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : fullName;
        }
        catch (Exception ex)
        {
            LogHelper.Info("导出图片读取工作簿完整路径失败，按未保存工作簿处理: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// A successful result gets an info box with the count. A partial export gets a warning with
    /// both counts. Nothing exported shows the first failure, or a generic message when there are
    /// no failures.
    /// </summary>
    private static void ShowResultInfo(ExportImageResult result)
    {
        if (result == null)
        {
            return;
        }

        if (result.Success)
        {
            InfoBox.ShowInfo("导出完成，共导出 " + result.Exported + " 个图片文件。");
            return;
        }

        if (result.Exported > 0)
        {
            InfoBox.ShowWarning("已导出 " + result.Exported + " 个图片文件，失败 " + result.Failures.Count + " 项。");
            return;
        }

        InfoBox.ShowError(result.Failures.FirstOrDefault() ?? "导出图片失败。");
    }
    #endregion
}
