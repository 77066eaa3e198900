using Newtonsoft.Json;
using System.Collections.Generic;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// “复制文本”的选项（页面传来）。
    /// </summary>
    public class CopyTextOptions
    {
        /// <summary>Excel：是否包含隐藏的行列。</summary>
        [JsonProperty("includeHiddenRowsColumns")]
        public bool IncludeHiddenRowsColumns { get; set; }

        /// <summary>PowerPoint 形状顺序：topLeft（默认，先上后左）、leftTop、selection（按选择顺序）。</summary>
        [JsonProperty("powerPointSortMode")]
        public string PowerPointSortMode { get; set; }
    }

    /// <summary>
    /// 提取出的一段文本（一个区域、段落、表格或形状）。
    /// </summary>
    public class CopyTextBlock
    {
        [JsonProperty("order")]
        public int Order { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("left")]
        public float Left { get; set; }

        [JsonProperty("top")]
        public float Top { get; set; }
    }

    /// <summary>
    /// 宿主提取器的结果。
    /// </summary>
    public class CopyTextExtractionResult
    {
        public CopyTextExtractionResult()
        {
            Blocks = new List<CopyTextBlock>();
        }

        [JsonProperty("success")]
        public bool Success { get; set; } = true;

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("blocks")]
        public List<CopyTextBlock> Blocks { get; }

        /// <summary>读取到的来源单元格/段落数。</summary>
        [JsonProperty("sourceCount")]
        public int SourceCount { get; set; }

        /// <summary>跳过的（隐藏或空白）来源数。</summary>
        [JsonProperty("skippedCount")]
        public int SkippedCount { get; set; }

        public static CopyTextExtractionResult Fail(string message)
        {
            return new CopyTextExtractionResult { Success = false, Message = message };
        }
    }
}
