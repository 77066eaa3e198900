/*
 * Defines data classes for code-library entries, with each property mapped to a camelCase JSON key
 * for Newtonsoft.Json. PublicCodeItem inherits every field of MyCodeItem and adds author, like and
 * usage counts, so both libraries share one shape for the common fields.
 */
using Newtonsoft.Json;

namespace Miravik.Word.Component
{
    /// <summary>
    /// 我的代码库（Data\MyCodeLibrary.json）中的一段代码。
    /// </summary>
    public class MyCodeItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        /// <summary>
        /// The version is kept as plain text and is never parsed here.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }

        /// <summary>最后修改时间（yyyy-MM-ddTHH:mm:ss.fffZ 文本）。</summary>
        [JsonProperty("lastModified")]
        public string LastModified { get; set; }
    }

    /// <summary>
    /// 公开代码库（Data\PublicCodeLibrary.json）中的一段代码：另有作者、点赞数与使用次数。
    /// </summary>
    public class PublicCodeItem : MyCodeItem
    {
        [JsonProperty("author")]
        public string Author { get; set; }

        /// <summary>
        /// Likes and UsageCount are plain ints, so an entry without these keys deserializes with 0.
        /// </summary>
        [JsonProperty("likes")]
        public int Likes { get; set; }

        [JsonProperty("usageCount")]
        public int UsageCount { get; set; }
    }
}
