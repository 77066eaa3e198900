using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Miravik.Word.Data {

  /// <summary>
  /// 样式
  /// </summary>
  public class Style {

    /// <summary>
    /// 奇偶页
    /// </summary>
    [JsonProperty]
    public bool IsOddPage = false;

    /// <summary>
    /// 页面设置的ID
    /// </summary>
    [JsonProperty]
    public int id = 1;

    /// <summary>
    /// 页面设置的名称
    /// </summary>
    [JsonProperty]
    public string Name = "排版规则";

    /// <summary>
    /// 页面设置的描述
    /// </summary>
    [JsonProperty]
    public string Describe = "无";

    /// <summary>
    /// 上边距，厘米
    /// </summary>
    [JsonProperty]
    public float TopMargin = 3.7f;

    /// <summary>
    /// 左边距，厘米
    /// </summary>
    [JsonProperty]
    public float LeftMargin = 2.8f;

    /// <summary>
    /// 下边距，厘米
    /// </summary>
    [JsonProperty]
    public float BottomMargin = 3.5f;

    /// <summary>
    /// 右边距，厘米
    /// </summary>
    [JsonProperty]
    public float RightMargin = 2.6f;

    /// <summary>
    /// 段落样式列表
    /// </summary>
    [JsonProperty]
    public List<ParagraphStyle> ParagraphStyles;

    /// <summary>
    /// 将样式序列化为 JSON 字符串。
    /// </summary>
    /// <param name="style">样式对象。</param>
    /// <returns>JSON 字符串。</returns>
    public static string Style2JSON(Style style) {
      return JsonConvert.SerializeObject(style, Newtonsoft.Json.Formatting.Indented);
    }

    /// <summary>
    /// 将 JSON 字符串转换为样式对象。
    /// </summary>
    /// <param name="json">JSON 字符串。</param>
    /// <returns>样式对象。</returns>
    public static Style JSON2Style(string json) {
      Style styleInfo = new Style();
      // The instance created above is discarded; the result is null for JSON text "null" and
      // Newtonsoft exceptions propagate on malformed input.
      styleInfo = JsonConvert.DeserializeObject<Style>(json);
      return styleInfo;
    }

    /// <summary>
    /// 追加段落样式。
    /// </summary>
    /// <param name="style">段落样式。</param>
    public void AddParagraphStyle(ParagraphStyle style) {
      // The list is null until the first add or until JSON supplies it, so callers must not assume
      // it exists.
      if (ParagraphStyles == null) {
        ParagraphStyles = new List<ParagraphStyle>();
      }

      ParagraphStyles.Add(style);
    }

    /// <summary>
    /// 去除重复的段落样式。
    /// </summary>
    public void RemoveDuplicateParagraphStyle() {
      // A null list stays null rather than becoming empty.
      if (ParagraphStyles == null) {
        return;
      }

      // Styles with the same Regex and OutlineLevel count as duplicates even if fonts or spacing
      // differ; the earliest in list order is kept, so insertion order decides which settings
      // survive. For example, two entries with Regex "^一、" and level 1 collapse to the first one.
      ParagraphStyles = ParagraphStyles
        .GroupBy(style => new { style.Regex, style.OutlineLevel })
        .Select(group => group.First())
        .ToList();

    }

  }

  /// <summary>
  /// 文章结构
  /// </summary>
  public class ParagraphStyle {

    /// <summary>
    /// 段落正则表达式
    /// </summary>
    [JsonProperty]
    public string Regex = string.Empty;

    /// <summary>
    /// 段落名称
    /// </summary>
    [JsonProperty]
    public string Name = "段落";

    /// <summary>
    /// 段落对齐方式
    /// </summary>
    [JsonProperty]
    public string Alignment = "左对齐";

    /// <summary>
    /// 段落向左向右缩进
    /// </summary>
    [JsonProperty]
    public int Indent = 0;

    /// <summary>
    /// 段落首行缩进
    /// </summary>
    [JsonProperty]
    public int FirstLineIndent = 2;

    /// <summary>
    /// 行间距为最小值或固定值
    /// </summary>
    [JsonProperty]
    public bool IsMultiple = false;

    /// <summary>
    /// 行间距
    /// </summary>
    [JsonProperty]
    public float LineHeight = 1.5f;

    /// <summary>
    /// 段前
    /// </summary>
    [JsonProperty]
    public float BeforeSpace = 3.0f;

    /// <summary>
    /// 段后
    /// </summary>
    [JsonProperty]
    public float AfterSpace = 3.0f;

    /// <summary>
    /// 字体大小
    /// </summary>
    [JsonProperty]
    public float FontSize = 16f;

    /// <summary>
    /// 中文字体
    /// </summary>
    [JsonProperty]
    public string ChineseFont = "仿宋";

    /// <summary>
    /// 英文字体
    /// </summary>
    [JsonProperty]
    public string EnglishFont = "仿宋";

    /// <summary>
    /// 是否加粗
    /// </summary>
    [JsonProperty]
    public bool IsBold = false;

    /// <summary>
    /// 是否倾斜
    /// </summary>
    [JsonProperty]
    public bool IsItalic = false;

    /// <summary>
    /// 是否有下划线
    /// </summary>
    [JsonProperty]
    public bool IsUnderLine = false;

    /// <summary>
    /// 段落大纲
    /// </summary>
    [JsonProperty]
    public int OutlineLevel = 0;
  }
}
