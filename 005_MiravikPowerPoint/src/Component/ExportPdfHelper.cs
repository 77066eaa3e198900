/*
 * Holds the settings, per-item data and result types for exporting presentations to PDF, plus
 * static rules for page ranges, image width and output paths. A config's Normalize coerces each
 * unrecognized string option to its default and then normalizes the nested watermark options, so
 * settings should be normalized before they are read. ExportPdfRules turns a requested page range
 * into a valid 1-based span and builds an output path that no existing file occupied at the time
 * of the check. The batch result collects output paths and failures and reports success only when
 * no failure was added.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Miravik.PowerPoint.Component
{
    public class ExportPdfConfig
    {
        public string ExportType { get; set; } = "pdf";
        public string Quality { get; set; } = "high";
        public string WatermarkMode { get; set; } = "none";
        public string SaveLocation { get; set; } = "source";
        public string CustomFolder { get; set; }
        public ExportPdfWatermarkOptions Watermark { get; set; } = new ExportPdfWatermarkOptions();

        /// <summary>
        /// Any ExportType other than "imagePdf" becomes "pdf", and a null Watermark is replaced
        /// before its own Normalize runs, so that call never sees null; the same instance is
        /// returned for chaining.
        /// </summary>
        public ExportPdfConfig Normalize()
        {
            if (ExportType != "imagePdf")
            {
                ExportType = "pdf";
            }
            if (Quality != "compressed" && Quality != "normal" && Quality != "ultra")
            {
                Quality = "high";
            }
            if (WatermarkMode != "custom")
            {
                WatermarkMode = "none";
            }
            if (SaveLocation != "custom")
            {
                SaveLocation = "source";
            }
            if (Watermark == null)
            {
                Watermark = new ExportPdfWatermarkOptions();
            }
            Watermark.Normalize();
            return this;
        }
    }

    public class ExportPdfWatermarkOptions
    {
        public string Text { get; set; } = "保密文件";
        public string Size { get; set; } = "middle";
        public string Color { get; set; } = "#808080";
        /// <summary>
        /// Normalize clamps this to 5–90, so 0 becomes 5 and 100 becomes 90.
        /// </summary>
        public int Opacity { get; set; } = 20;
        public string Layout { get; set; } = "tile";
        public string Direction { get; set; } = "diagonal";

        /// <summary>
        /// Comparisons are exact and case-sensitive, so "Large" falls back to "middle"; Color is
        /// only checked for blankness, not format.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                Text = "保密文件";
            }
            if (Size != "large" && Size != "small")
            {
                Size = "middle";
            }
            if (string.IsNullOrWhiteSpace(Color))
            {
                Color = "#808080";
            }
            if (Opacity < 5)
            {
                Opacity = 5;
            }
            if (Opacity > 90)
            {
                Opacity = 90;
            }
            if (Layout != "single" && Layout != "bottom")
            {
                Layout = "tile";
            }
            if (Direction != "horizontal")
            {
                Direction = "diagonal";
            }
        }
    }

    public class ExportPdfItem
    {
        public string Key { get; set; }
        public string SourceType { get; set; }
        public int OpenIndex { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public int PageCount { get; set; }
        public int StartPage { get; set; }
        public int EndPage { get; set; }
        public bool Selected { get; set; }
        public bool Valid { get; set; }
        public string Status { get; set; }
    }

    public class ExportPdfRequest
    {
        public ExportPdfConfig Config { get; set; }
        public List<ExportPdfItem> Items { get; set; }
    }

    public class ExportPdfBatchResult
    {
        public List<string> Outputs { get; } = new List<string>();
        public List<ExportPdfFailure> Failures { get; } = new List<ExportPdfFailure>();
        public int Exported { get; set; }
        /// <summary>
        /// Only Failures is consulted, not Exported, so a batch with no items and no failures
        /// counts as a success.
        /// </summary>
        public bool Success { get { return Failures.Count == 0; } }

        /// <summary>
        /// A blank name or message is replaced with fixed fallback text so every failure entry has
        /// something to display.
        /// </summary>
        public void AddFailure(string name, string message)
        {
            Failures.Add(new ExportPdfFailure
            {
                Name = string.IsNullOrWhiteSpace(name) ? "导出PDF" : name,
                Message = string.IsNullOrWhiteSpace(message) ? "未知错误" : message
            });
        }
    }

    public class ExportPdfFailure
    {
        public string Name { get; set; }
        public string Message { get; set; }
    }

    public static class ExportPdfRules
    {
        /// <summary>
        /// A start of zero or less means the first page and an end of zero or less means the last;
        /// both are clamped to 1..totalPages and swapped if reversed. Example: start 8, end 3,
        /// total 5 gives realStart 5 and realEnd 3, swapped to 3–5. A document with no pages yields
        /// 0–0.
        /// </summary>
        public static ExportPdfRange NormalizeRange(int start, int end, int totalPages)
        {
            if (totalPages < 1)
            {
                return new ExportPdfRange { Start = 0, End = 0 };
            }
            int realStart = Clamp(start <= 0 ? 1 : start, 1, totalPages);
            int realEnd = Clamp(end <= 0 ? totalPages : end, 1, totalPages);
            if (realStart > realEnd)
            {
                int temp = realStart;
                realStart = realEnd;
                realEnd = temp;
            }
            return new ExportPdfRange { Start = realStart, End = realEnd };
        }

        public static int GetImageExportWidth(string quality)
        {
            // Unlike Normalize, this trims and lowercases first, so " Ultra " maps to 2880; null
            // or unknown values map to 1920, the same as "high".
            switch ((quality ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "compressed":
                    return 960;
                case "normal":
                    return 1440;
                case "ultra":
                    return 2880;
                case "high":
                default:
                    return 1920;
            }
        }

        /// <summary>
        /// When useSourceFolder is true, customFolder is ignored and the source file's directory is
        /// used; if the folder is still blank, a fixed folder under the desktop is used instead.
        /// The folder is not created here.
        /// </summary>
        public static string BuildOutputPath(string sourcePath, string sourceName, string customFolder, bool useSourceFolder, string suffix)
        {
            string folder = customFolder;
            if (useSourceFolder)
            {
                folder = string.IsNullOrWhiteSpace(sourcePath)
                    ? string.Empty
                    : System.IO.Path.GetDirectoryName(sourcePath);
            }
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "大眼夹PDF导出");
            }

            // The extension is dropped from the name, so "deck.pptx" with suffix "_img" becomes
            // "deck_img.pdf".
            string fileName = System.IO.Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(sourceName) ? "演示文稿" : sourceName);
            fileName = SanitizeFileName(fileName);
            return EnsureUniquePath(System.IO.Path.Combine(folder, fileName + suffix + ".pdf"));
        }

        /// <summary>
        /// Each character the platform rejects in file names becomes an underscore before trimming;
        /// a blank input returns the default name.
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "演示文稿";
            }
            foreach (char invalid in System.IO.Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }
            return fileName.Trim();
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        /// <summary>
        /// Inserts (1), (2) and so on before the extension until no existing file matches, so an
        /// existing "deck.pdf" yields "deck(1).pdf"; a file created at that path after this check
        /// is not detected.
        /// </summary>
        private static string EnsureUniquePath(string path)
        {
            string directory = System.IO.Path.GetDirectoryName(path);
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            string ext = System.IO.Path.GetExtension(path);
            string candidate = path;
            int index = 1;
            while (File.Exists(candidate))
            {
                candidate = System.IO.Path.Combine(directory, string.Format("{0}({1}){2}", name, index, ext));
                index++;
            }
            return candidate;
        }
    }

    /// <summary>
    /// Start and End are inclusive 1-based pages, or both 0 when the document has no pages.
    /// </summary>
    public class ExportPdfRange
    {
        public int Start { get; set; }
        public int End { get; set; }
    }
}
