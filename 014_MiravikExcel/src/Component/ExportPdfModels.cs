/*
 * Holds the data passed between the web page and the exporter: settings, the items listed in the
 * dialog, an export request, and a batch result that gathers per-item failures. The static rules
 * build the output PDF path, choosing the source, custom or desktop folder, cleaning the file name
 * and avoiding overwrites by adding a number.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Miravik.Excel.Component
{
    public class ExportPdfConfig
    {
        public string ExportType { get; set; } = "pdf";
        public string SaveLocation { get; set; } = "source";
        public string CustomFolder { get; set; }

        /// <summary>
        /// Forces ExportType to "pdf" and turns any SaveLocation other than "custom", including
        /// null, into "source". It changes this instance in place and returns it for chaining.
        /// </summary>
        public ExportPdfConfig Normalize()
        {
            ExportType = "pdf";
            if (SaveLocation != "custom") SaveLocation = "source";
            return this;
        }
    }

    /// <summary>
    /// Key is "path:" plus the full path or "open:" plus the 1-based OpenIndex. OpenIndex is used
    /// only when Path is empty.
    /// </summary>
    public class ExportPdfItem
    {
        public string Key { get; set; }
        public string SourceType { get; set; } // open / path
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
        public int Exported { get; set; }
        public List<ExportPdfFailure> Failures { get; } = new List<ExportPdfFailure>();
        public List<string> Outputs { get; } = new List<string>();
        /// <summary>
        /// True when no failure was recorded, regardless of Exported.
        /// </summary>
        public bool Success => Failures.Count == 0;

        /// <summary>
        /// A blank name or message is replaced with default text, so every failure can be shown.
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
        /// With useSourceFolder the source's directory is used, and customFolder is ignored. A
        /// blank result falls back to an export folder on the desktop. Characters that are invalid
        /// in file names become '_'. If the file exists, "(n)" is appended: with C:\a\Report.pdf
        /// present, "Report.xlsx" gives C:\a\Report(1).pdf, then Report(2).pdf. This is checked
        /// only against the files present at call time.
        /// </summary>
        public static string BuildOutputPath(string sourcePath, string sourceName, string customFolder, bool useSourceFolder, string suffix, string defaultName)
        {
            var folder = customFolder;
            if (useSourceFolder)
            {
                folder = string.IsNullOrWhiteSpace(sourcePath) ? string.Empty : Path.GetDirectoryName(sourcePath);
            }

            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "大眼夹PDF导出");
            }

            // The extension of the source name is dropped, so "Book.xlsx" becomes "Book".
            var baseName = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(sourceName) ? defaultName : sourceName);
            foreach (var ch in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(ch, '_');
            var output = Path.Combine(folder, baseName.Trim() + suffix + ".pdf");
            var dir = Path.GetDirectoryName(output);
            var name = Path.GetFileNameWithoutExtension(output);
            var ext = Path.GetExtension(output);
            int i = 1;
            while (File.Exists(output))
            {
                output = Path.Combine(dir, string.Format("{0}({1}){2}", name, i++, ext));
            }

            return output;
        }

        /// <summary>
        /// A blank path throws. Otherwise it returns the absolute path, and any extension other
        /// than ".pdf" (case-insensitive) is replaced, so "out.xlsx" becomes "out.pdf".
        /// </summary>
        public static string NormalizePdfOutputPath(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new InvalidOperationException("PDF保存路径不能为空。");
            }

            var fullPath = Path.GetFullPath(outputPath);
            return string.Equals(Path.GetExtension(fullPath), ".pdf", StringComparison.OrdinalIgnoreCase)
                ? fullPath
                : Path.ChangeExtension(fullPath, ".pdf");
        }
    }
}
