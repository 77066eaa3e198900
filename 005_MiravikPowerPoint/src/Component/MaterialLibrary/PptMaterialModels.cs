/*
 * Plain data classes for a material library, turned to and from JSON by Json.NET. An item holds an
 * id, title, type, a list of tag strings, a sort order, file paths for a fragment, a thumbnail and
 * backgrounds, counts, the source width and height, and two timestamps. A tag holds its own id,
 * name, order and creation time. The library state bundles the item and tag lists with a root
 * folder string, and capture options carry a title, tags and a page range. JsonProperty attributes
 * fix the key names, so renaming a C# property leaves the stored format unchanged.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Miravik.PowerPoint.Component.MaterialLibrary
{
    public class PptMaterialItem
    {
        public PptMaterialItem()
        {
            // Both lists are created here, so an instance made with new, or by Json.NET from JSON
            // that lacks the key, starts with an empty list instead of null.
            Tags = new List<string>();
            BackgroundPaths = new List<string>();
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
        [JsonProperty("background_paths")]
        public List<string> BackgroundPaths { get; set; }
        [JsonProperty("slide_count")]
        public int SlideCount { get; set; }
        [JsonProperty("object_count")]
        public int ObjectCount { get; set; }
        [JsonProperty("source_width")]
        public float SourceWidth { get; set; }
        [JsonProperty("source_height")]
        public float SourceHeight { get; set; }
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }
        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }
    }

    public class PptMaterialTag
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("sort_order")]
        public int SortOrder { get; set; }
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }
    }

    public class PptMaterialLibraryState
    {
        public PptMaterialLibraryState()
        {
            // All three lists start empty, so a state read from JSON missing any of these keys can
            // still be iterated.
            Materials = new List<PptMaterialItem>();
            Tags = new List<PptMaterialTag>();
            // The element type is object, so Json.NET fills these entries with its own token
            // objects or primitives rather than any fixed class.
            FixedTypes = new List<object>();
        }

        [JsonProperty("materials")]
        public List<PptMaterialItem> Materials { get; set; }
        [JsonProperty("tags")]
        public List<PptMaterialTag> Tags { get; set; }
        [JsonProperty("fixed_types")]
        public List<object> FixedTypes { get; set; }
        [JsonProperty("library_root")]
        public string LibraryRoot { get; set; }
    }

    public class PptMaterialCaptureOptions
    {
        public PptMaterialCaptureOptions()
        {
            Tags = new List<string>();
        }

        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("tags")]
        public List<string> Tags { get; set; }
        /// <summary>
        /// This key is camelCase while every other key in these classes is snake_case, so payloads
        /// must spell it exactly as pageRange.
        /// </summary>
        [JsonProperty("pageRange")]
        public string PageRange { get; set; }
    }
}
