/*
 * Page-range and output-path rules for the PDF export. NormalizeRange turns any requested range
 * into a valid 1-based span. BuildOutputPath picks a folder, sanitises the file name and avoids
 * overwriting existing files. NormalizePdfOutputPath makes the result absolute with a .pdf
 * extension.
 */
using System;
using System.IO;

namespace Miravik.Word.Component
{
    /// <summary>
    /// Word 导出 PDF 的页码范围与输出路径规则。
    /// </summary>
    public static class ExportPdfRules
    {
        /// <summary>
        /// Non-positive start means page 1 and non-positive end means the last page; both are then
        /// clamped to 1..totalPages and swapped if reversed. With 12 pages, (0, 50) gives 1..12 and
        /// (9, 3) gives 3..9. A document with no pages gives 0..0.
        /// </summary>
        public static ExportPdfRange NormalizeRange(int start, int end, int totalPages)
        {
            if (totalPages < 1)
            {
                return new ExportPdfRange { Start = 0, End = 0 };
            }

            var safeStart = Math.Max(1, Math.Min(start <= 0 ? 1 : start, totalPages));
            var safeEnd = Math.Max(1, Math.Min(end <= 0 ? totalPages : end, totalPages));
            if (safeStart > safeEnd)
            {
                var temp = safeStart;
                safeStart = safeEnd;
                safeEnd = temp;
            }

            return new ExportPdfRange { Start = safeStart, End = safeEnd };
        }

        /// <summary>
        /// Uses the source file's folder when requested, else the custom folder. Either one being
        /// blank falls back to a fixed folder on the desktop.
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

            // Strips the source extension, so "Report.docx" becomes "Report" before the suffix and
            // ".pdf" are added.
            var baseName = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(sourceName) ? defaultName : sourceName);
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                baseName = baseName.Replace(invalid, '_');
            }

            var output = Path.Combine(folder, $"{baseName.Trim()}{suffix}.pdf");
            var dir = Path.GetDirectoryName(output);
            var name = Path.GetFileNameWithoutExtension(output);
            var ext = Path.GetExtension(output);
            var index = 1;
            // Appends an increasing counter until the name is free. If Report.pdf exists, the
            // result is Report(1).pdf, then Report(2).pdf, and so on.
            while (File.Exists(output))
            {
                output = Path.Combine(dir, $"{name}({index++}){ext}");
            }
            return output;
        }

        /// <summary>
        /// Throws on a blank path. Otherwise it resolves a relative path against the current
        /// directory and forces a .pdf extension, so "out.txt" becomes a full path ending in
        /// "out.pdf".
        /// </summary>
        public static string NormalizePdfOutputPath(string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new InvalidOperationException("PDF保存路径不能为空。");
            }

            var normalized = Path.GetFullPath(outputPath);
            if (!string.Equals(Path.GetExtension(normalized), ".pdf", StringComparison.OrdinalIgnoreCase))
            {
                normalized = Path.ChangeExtension(normalized, ".pdf");
            }
            return normalized;
        }
    }

    public class ExportPdfRange
    {
        public int Start { get; set; }
        public int End { get; set; }
    }
}
