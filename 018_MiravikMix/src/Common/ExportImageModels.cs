using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 导出图片的设置（页面传来，按宿主保存在其 Settings 中）。
    /// </summary>
    public class ExportImageConfig
    {
        /// <summary>PNG（默认）、JPG 或 BMP。</summary>
        [JsonProperty("format")]
        public string Format { get; set; }

        /// <summary>清晰度：standard（原尺寸，默认）、high（2 倍）、ultra（3 倍）。</summary>
        [JsonProperty("quality")]
        public string Quality { get; set; }

        /// <summary>
        /// 导出范围。Excel：selection（默认）、currentSheet、workbook；
        /// 其它宿主：all（默认）、range（StartPage～EndPage）。
        /// </summary>
        [JsonProperty("rangeMode")]
        public string RangeMode { get; set; }

        /// <summary>水印文字。</summary>
        [JsonProperty("watermark")]
        public string Watermark { get; set; }

        /// <summary>水印方式：none（默认）、center（居中一处）、tile（平铺）。</summary>
        [JsonProperty("watermarkMode")]
        public string WatermarkMode { get; set; }

        /// <summary>single（每页一张，默认）或 long（另拼一张长图）。</summary>
        [JsonProperty("exportMode")]
        public string ExportMode { get; set; }

        /// <summary>保存位置：source（源文件所在文件夹，默认）、desktop、custom（CustomFolder）。</summary>
        [JsonProperty("saveLocation")]
        public string SaveLocation { get; set; }

        [JsonProperty("customFolder")]
        public string CustomFolder { get; set; }

        [JsonProperty("startPage")]
        public int StartPage { get; set; }

        [JsonProperty("endPage")]
        public int EndPage { get; set; }

        /// <summary>
        /// 把各项限制在可用的取值内（未知取值换成默认值），页码限制在 1～maxPage。返回自身。
        /// </summary>
        public ExportImageConfig Normalize(string host, int maxPage)
        {
            bool excel = string.IsNullOrEmpty(host) || string.Equals(host, "Excel", StringComparison.OrdinalIgnoreCase);
            Format = Pick(ExportImageRules.NormalizeFormat(Format), "PNG", "PNG", "JPG", "BMP");
            Quality = Pick(ExportImageRules.NormalizeQuality(Quality), "standard", "standard", "high", "ultra");
            RangeMode = excel
                ? Pick(RangeMode, "selection", "selection", "currentSheet", "workbook")
                : Pick(RangeMode, "all", "all", "range");
            WatermarkMode = Pick(WatermarkMode, "none", "none", "center", "tile");
            Watermark = (Watermark ?? string.Empty).Trim();
            if (Watermark.Length > 50)
            {
                Watermark = Watermark.Substring(0, 50);
            }
            ExportMode = Pick(ExportMode, "single", "single", "long");
            SaveLocation = Pick(SaveLocation, "source", "source", "desktop", "custom");
            CustomFolder = (CustomFolder ?? string.Empty).Trim();
            ExportImageRange range = ExportImageRules.NormalizeRange(StartPage <= 0 ? 1 : StartPage, EndPage <= 0 ? maxPage : EndPage, maxPage);
            StartPage = range.Start;
            EndPage = range.End;
            return this;
        }

        private static string Pick(string value, string fallback, params string[] allowed)
        {
            foreach (string item in allowed)
            {
                if (string.Equals(value?.Trim(), item, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            return fallback;
        }
    }

    /// <summary>
    /// 导出的页码范围（含两端）；没有可导出的页时为 0～0。
    /// </summary>
    public class ExportImageRange
    {
        public int Start { get; set; }

        public int End { get; set; }
    }

    /// <summary>
    /// 一次导出的结果。
    /// </summary>
    public class ExportImageResult
    {
        public ExportImageResult()
        {
            Failures = new List<string>();
            Outputs = new List<string>();
        }

        /// <summary>已导出的图片数。</summary>
        [JsonProperty("exported")]
        public int Exported { get; set; }

        [JsonProperty("failures")]
        public List<string> Failures { get; }

        /// <summary>写出的文件。</summary>
        [JsonProperty("outputs")]
        public List<string> Outputs { get; }

        /// <summary>至少导出一张且没有失败。</summary>
        [JsonProperty("success")]
        public bool Success
        {
            get { return Exported > 0 && Failures.Count == 0; }
        }

        public void AddFailure(string message)
        {
            Failures.Add(string.IsNullOrWhiteSpace(message) ? "导出图片失败。" : message);
        }
    }
}
