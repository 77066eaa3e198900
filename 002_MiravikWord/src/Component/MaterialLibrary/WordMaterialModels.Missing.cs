/*
 * Defines the JSON models for the material library: tags as stored in the tag file, and the title
 * and tag ids sent by the page when capturing a material.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Miravik.Word.Component.MaterialLibrary
{
    /// <summary>
    /// 素材标签：tags.json 中的一项，与 WordMaterialItem.Tags 中的 id 对应。
    /// </summary>
    public class WordMaterialTag
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("sort_order")]
        public int SortOrder { get; set; }

        /// <summary>
        /// Read and written by Newtonsoft.Json as a DateTime under the created_at key.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// 收藏素材时页面传入的标题与标签。
    /// </summary>
    public class WordMaterialCaptureOptions
    {
        /// <summary>
        /// Tags starts as an empty list, so options built without tags never carry a null list.
        /// </summary>
        public WordMaterialCaptureOptions()
        {
            Tags = new List<string>();
        }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("tags")]
        public List<string> Tags { get; set; }
    }
}
