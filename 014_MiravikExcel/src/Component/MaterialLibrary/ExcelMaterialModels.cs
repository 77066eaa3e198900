/*
 * Plain data classes for a material library, mapped to snake_case JSON keys through
 * Newtonsoft.Json JsonProperty attributes. ExcelMaterialItem describes one stored material,
 * ExcelMaterialTag one tag and ExcelMaterialCaptureOptions the title and tags supplied when
 * capturing a material. ExcelMaterialLibraryState groups the materials, tags, fixed types and
 * library root into one serializable object. The constructors shown fill each list property with
 * an empty list, so a freshly built object never starts with a null list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Miravik.Excel.Component.MaterialLibrary
{
    public class ExcelMaterialItem
    {
        public ExcelMaterialItem()
        {
            // Starts as an empty list so callers can add tags straight away without a null check.
            Tags = new List<string>();
        }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Holds plain strings rather than ExcelMaterialTag objects.
        /// </summary>
        [JsonProperty("tags")]
        public List<string> Tags { get; set; }

        [JsonProperty("sort_order")]
        public int SortOrder { get; set; }

        [JsonProperty("fragment_path")]
        public string FragmentPath { get; set; }

        [JsonProperty("thumbnail_path")]
        public string ThumbnailPath { get; set; }

        /// <summary>
        /// When a JSON payload omits this or the other count fields, they keep the int default of
        /// 0.
        /// </summary>
        [JsonProperty("slide_count")]
        public int SlideCount { get; set; }

        [JsonProperty("object_count")]
        public int ObjectCount { get; set; }

        [JsonProperty("row_count")]
        public int RowCount { get; set; }

        [JsonProperty("column_count")]
        public int ColumnCount { get; set; }

        [JsonProperty("preview_text")]
        public string PreviewText { get; set; }

        /// <summary>
        /// If the key is absent, the value stays DateTime.MinValue.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }
    }

    public class ExcelMaterialTag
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

    public class ExcelMaterialLibraryState
    {
        public ExcelMaterialLibraryState()
        {
            Materials = new List<ExcelMaterialItem>();
            Tags = new List<ExcelMaterialTag>();
            FixedTypes = new List<object>();
        }

        [JsonProperty("materials")]
        public List<ExcelMaterialItem> Materials { get; set; }

        [JsonProperty("tags")]
        public List<ExcelMaterialTag> Tags { get; set; }

        /// <summary>
        /// Declared as object, so Newtonsoft.Json deserializes each element as a generic JSON token
        /// rather than a typed class.
        /// </summary>
        [JsonProperty("fixed_types")]
        public List<object> FixedTypes { get; set; }

        /// <summary>
        /// Unlike the lists, this is not set in the constructor and stays null until assigned.
        /// </summary>
        [JsonProperty("library_root")]
        public string LibraryRoot { get; set; }
    }

    public class ExcelMaterialCaptureOptions
    {
        public ExcelMaterialCaptureOptions()
        {
            Tags = new List<string>();
        }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("tags")]
        public List<string> Tags { get; set; }
    }
}
