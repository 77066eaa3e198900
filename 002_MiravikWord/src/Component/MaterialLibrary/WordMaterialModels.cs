/*
 * Defines the JSON shapes for the Word material library: one record per saved material and a state
 * object holding the material list, tags, fixed types and library root. Property names map to
 * snake_case keys through JsonProperty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Miravik.Word.Component.MaterialLibrary
{
    public class WordMaterialItem
    {
        /// <summary>
        /// Tags starts as an empty list so an item read from JSON without a tags key still has a
        /// usable list.
        /// </summary>
        public WordMaterialItem()
        {
            Tags = new List<string>();
        }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        [JsonProperty("sort_order")]
        public int SortOrder { get; set; }

        [JsonProperty("fragment_path")]
        public string FragmentPath { get; set; }

        [JsonProperty("thumbnail_path")]
        public string ThumbnailPath { get; set; }

        /// <summary>
        /// Counts default to 0 when their keys are absent.
        /// </summary>
        [JsonProperty("slide_count")]
        public int SlideCount { get; set; }

        [JsonProperty("object_count")]
        public int ObjectCount { get; set; }

        [JsonProperty("preview_text")]
        public string PreviewText { get; set; }

        /// <summary>
        /// Parsed by Newtonsoft.Json into DateTime; a missing key leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }
    }

    public class WordMaterialLibraryState
    {
        /// <summary>
        /// All three lists start empty so a state file lacking any of these keys deserializes to
        /// empty lists rather than null.
        /// </summary>
        public WordMaterialLibraryState()
        {
            Materials = new List<WordMaterialItem>();
            Tags = new List<WordMaterialTag>();
            FixedTypes = new List<object>();
        }

        [JsonProperty("materials")]
        public List<WordMaterialItem> Materials { get; set; }

        [JsonProperty("tags")]
        public List<WordMaterialTag> Tags { get; set; }

        /// <summary>
        /// Elements are typed object, so Newtonsoft.Json keeps whatever it finds, typically as
        /// JObject or JValue instances.
        /// </summary>
        [JsonProperty("fixed_types")]
        public List<object> FixedTypes { get; set; }

        [JsonProperty("library_root")]
        public string LibraryRoot { get; set; }
    }
}
