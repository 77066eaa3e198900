using Newtonsoft.Json;
using System.ComponentModel;

namespace Miravik.Word.Data {
  /// <summary>
  /// 公文格式页面设置配置类
  /// </summary>
  public class OfficialPageSetupSettings {
        /// <summary>
        /// 设置行间距为固定值
        /// </summary>
        [JsonProperty("fixedLineSpacing")]
        [Description("设置行间距为固定值")]
        public bool FixedLineSpacing { get; set; } = false;

        /// <summary>
        /// 文档中嵌入不常用字体（如小标宋）
        /// </summary>
        [JsonProperty("embedFonts")]
        [Description("文档中嵌入不常用字体，如小标宋")]
        public bool EmbedFonts { get; set; } = false;

        /// <summary>
        /// 上边距（毫米）
        /// </summary>
        [JsonProperty("marginTop")]
        [Description("上边距，单位毫米")]
        public double MarginTop { get; set; } = 37.0;

        /// <summary>
        /// 下边距（毫米）
        /// </summary>
        [JsonProperty("marginBottom")]
        [Description("下边距，单位毫米")]
        public double MarginBottom { get; set; } = 35.0;

        /// <summary>
        /// 左边距（毫米）
        /// </summary>
        [JsonProperty("marginLeft")]
        [Description("左边距，单位毫米")]
        public double MarginLeft { get; set; } = 28.0;

        /// <summary>
        /// 右边距（毫米）
        /// </summary>
        [JsonProperty("marginRight")]
        [Description("右边距，单位毫米")]
        public double MarginRight { get; set; } = 26.0;

        /// <summary>
        /// 页脚距边界（毫米）
        /// </summary>
        [JsonProperty("marginFooter")]
        [Description("页脚距边界，单位毫米")]
        public double MarginFooter { get; set; } = 24.7;

        /// <summary>
        /// 精确控制每页行数和字数
        /// </summary>
        [JsonProperty("preciseControl")]
        [Description("精确控制每页行数和字数")]
        public bool PreciseControl { get; set; } = true;

        /// <summary>
        /// 每页行数（15-30）
        /// </summary>
        [JsonProperty("linesPerPage")]
        [Description("每页行数，范围15-30")]
        public int LinesPerPage { get; set; } = 22;

        /// <summary>
        /// 每行字数（20-35）
        /// </summary>
        [JsonProperty("charsPerLine")]
        [Description("每行字数，范围20-35")]
        public int CharsPerLine { get; set; } = 28;

        /// <summary>
        /// 行间距（磅）
        /// </summary>
        [JsonProperty("lineSpacingValue")]
        [Description("行间距数值，单位磅，范围20-40")]
        public double LineSpacingValue { get; set; } = 28.0;

        /// <summary>
        /// 显示隐藏文字但不打印
        /// </summary>
        [JsonProperty("showHiddenText")]
        [Description("显示隐藏文字但不打印")]
        public bool ShowHiddenText { get; set; } = true;
    }

  }
