/*
 * Data record for one plain-text material entry, serialized with Newtonsoft.Json under snake_case
 * names such as sort_order and created_at.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 文字素材：Word、PowerPoint、Excel 共用的纯文本素材库中的一条。
    /// </summary>
    public class PlainTextMaterialItem
    {
        public PlainTextMaterialItem()
        {
            // Tags starts as an empty list, so a new item, or JSON with no tags field, has a
            // non-null list.
            Tags = new List<string>();
        }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        /// <summary>标签 id。</summary>
        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        [JsonProperty("sort_order")]
        public int SortOrder { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }
    }
}
