/*
 * Plain data shapes passed between the web page and the export code. The config is persisted as
 * JSON and normalized on every load and save. Items describe one document each, a request bundles
 * config and items, and the batch result collects output paths and failures across items.
 */
using System.Collections.Generic;

namespace Miravik.Word.Component
{
    /// <summary>
    /// Word 导出 PDF 配置。Word 暂时只有 PDF 一种导出格式。
    /// </summary>
    public class ExportPdfConfig
    {
        public string ExportType { get; set; } = "pdf";
        public string SaveLocation { get; set; } = "source";
        public string CustomFolder { get; set; }

        /// <summary>
        /// Forces ExportType to "pdf" and collapses any SaveLocation other than "custom", including
        /// null, to "source". It returns this so it can be chained after deserializing.
        /// </summary>
        public ExportPdfConfig Normalize()
        {
            ExportType = "pdf";
            if (SaveLocation != "custom")
            {
                SaveLocation = "source";
            }
            return this;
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
        /// <summary>
        /// Page numbers are 1-based; NormalizeRange clamps them against the live page count at
        /// export time.
        /// </summary>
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
        /// <summary>
        /// Computed, not stored: any recorded failure makes the whole batch unsuccessful, even when
        /// other items exported.
        /// </summary>
        public bool Success => Failures.Count == 0;
        public List<string> Outputs { get; } = new List<string>();
        public List<ExportPdfFailure> Failures { get; } = new List<ExportPdfFailure>();

        /// <summary>
        /// Blank names and messages are replaced with defaults, so the summary dialog never shows
        /// an empty entry.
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
}
