/*
 * Defines the data exchanged with the batch-replace page: options deserialized from the page's
 * JSON, one result item per scanned or replaced document with its match list, and the host
 * contract that produces those items. The JsonProperty strings fix the camelCase keys in that
 * JSON. A C# property can be renamed without affecting the page, but editing a key string changes
 * what the page must send and read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 批量替换的宿主：扫描/替换当前文档与磁盘上的 Office 文件（Excel、Word、PowerPoint 各自实现）。
    /// </summary>
    public interface IBatchTextReplaceHost
    {
        /// <summary>
        /// Each method returns one item for the current document or for the file at path. The
        /// task-pane caller drops null items and has already run CreateRegex on the options before
        /// calling any of these.
        /// </summary>
        BatchTextReplaceItem ScanCurrent(BatchTextReplaceOptions options);

        BatchTextReplaceItem ReplaceCurrent(BatchTextReplaceOptions options);

        BatchTextReplaceItem ScanOfficeFile(string path, BatchTextReplaceOptions options);

        BatchTextReplaceItem ReplaceOfficeFile(string path, BatchTextReplaceOptions options);
    }

    /// <summary>
    /// 批量替换选项（页面传来）。
    /// </summary>
    public class BatchTextReplaceOptions
    {
        [JsonProperty("findText")]
        public string FindText { get; set; }

        [JsonProperty("replaceText")]
        public string ReplaceText { get; set; }

        [JsonProperty("matchCase")]
        public bool MatchCase { get; set; }

        /// <summary>整词匹配：匹配的前后不能紧挨文字、字母、数字或下划线。</summary>
        [JsonProperty("matchWholeWord")]
        public bool MatchWholeWord { get; set; }

        /// <summary>跳过公式单元格（Excel）。</summary>
        [JsonProperty("skipFormulas")]
        public bool SkipFormulas { get; set; }

        /// <summary>当前文档的范围：selection（当前选区）或 document（整个文档）。</summary>
        [JsonProperty("currentDocumentScope")]
        public string CurrentDocumentScope { get; set; } = "selection";

        /// <summary>匹配方式：literal（原样，默认）、wildcard（* 任意字符，? 单个字符，~ 转义）、regex（正则表达式）。</summary>
        [JsonProperty("matchMode")]
        public string MatchMode { get; set; } = "literal";
    }

    /// <summary>
    /// 一个文档的扫描/替换结果。
    /// </summary>
    public class BatchTextReplaceItem
    {
        public BatchTextReplaceItem()
        {
            // The list is created here and the property has no setter, so Matches is never null on
            // a constructed item and callers add to it in place. PopulateMatches relies on this.
            Matches = new List<BatchTextReplaceMatch>();
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        /// <summary>文档类型，如 Excel。</summary>
        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("matchCount")]
        public int MatchCount { get; set; }

        /// <summary>扫描成功，可以替换。</summary>
        [JsonProperty("canProcess")]
        public bool CanProcess { get; set; }

        /// <summary>页面上默认勾选。</summary>
        [JsonProperty("selected")]
        public bool Selected { get; set; }

        /// <summary>找到的位置（最多 BatchTextReplaceFileService.MaxMatchesPerItem 条）。</summary>
        [JsonProperty("matches")]
        public List<BatchTextReplaceMatch> Matches { get; }
    }

    /// <summary>
    /// 一处匹配：位置（如 Sheet1!B3）、匹配到的文字与前后文。
    /// </summary>
    public class BatchTextReplaceMatch
    {
        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("context")]
        public string Context { get; set; }
    }
}
