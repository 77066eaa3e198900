/*
 * Reads heading-recognition regexes and formatting templates from JSON files under the
 * application's Resources/json folder. It then sorts a Word document's paragraphs into a generated
 * title, a subtitle, numbered heading levels and body text, and restyles the document through Word
 * interop. ParseParagraphsFromWord returns the classified list, a count of leading paragraphs it
 * skipped and the filtered paragraph objects, which is the shape ApplyStylesToParagraphs takes
 * together with a TemplateParams. The static fields _titleTypes and _presetTemplates are rebuilt
 * by LoadParams, which parsing calls first, and the order of the pattern list decides which
 * numbering type a paragraph gets. Applying styles takes a pure-arabic or a mixed path; both set
 * margins, headers, footers and page numbers, then attach heading paragraphs to document lists
 * named after their level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Word.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Word;

namespace Miravik.Word.Components
{
    public static partial class AutoFormatHandler
    {
        // 标题类型正则列表
        private static List<TitleTypePattern> _titleTypes;

        // 预置自动排版排版配置
        public static Dictionary<string, TemplateParams> _presetTemplates;

        // 保留手动编号的编号类型
        private static readonly HashSet<string> PreserveManualNumberingTypes = new HashSet<string> { "singleArabic", "arabicDot2", "arabicDot3", "arabicDot4", "parenArabic" };

        /// <summary>
        /// Names of the arabic-only numbering types; when every numbered paragraph carries one of
        /// these, or none, ApplyStylesToParagraphs takes the pure-numbering path. Unlike
        /// PreserveManualNumberingTypes it includes arabicDot and lacks parenArabic.
        /// </summary>
        private static readonly HashSet<string> PureNumberingTypes = new HashSet<string> { "singleArabic", "arabicDot", "arabicDot2", "arabicDot3", "arabicDot4" };

        // 段落分类结果类
        public class ParagraphStructure
        {
            /// <summary>
            /// ParseParagraphsFromWord also sets Type to 副标题 for the subtitle and to 标题 1 through
            /// 标题 7 for numbered headings, the Word style name of that level.
            /// </summary>
            public string Type { get; set; }    // "标题" 或 "正文"
            /// <summary>
            /// Values in use: -2 for the generated title, -1 for the subtitle, 1 to 7 for numbered
            /// headings in order of first appearance of each numbering type, and 8 for body text;
            /// GetStyleLevel maps these to style levels.
            /// </summary>
            public int Level { get; set; }      // 标题层级
            /// <summary>
            /// Holds the Word list string in front of the range text, since parsing reads text with
            /// numbering; the trailing paragraph mark stays in.
            /// </summary>
            public string Text { get; set; }    // 带编号的完整文本
            /// <summary>
            /// Set only for numbered headings and null for title, subtitle and body, which is what
            /// IsOnlyPureNumberingTypes and the mixed apply path test.
            /// </summary>
            public string NumberingType { get; set; }  // 编号类型（如 heavenlyStem）
        }

        /// <summary>
        /// 段落样式参数类
        /// </summary>
        public class ParagraphStyleParam
        {
            /// <summary>
            /// 字体名称
            /// </summary>
            public string FontName { get; set; }

            /// <summary>
            /// 字体大小（磅）
            /// </summary>
            public float FontSize { get; set; }

            /// <summary>
            /// 是否加粗
            /// </summary>
            public bool Bold { get; set; }

            /// <summary>
            /// 是否斜体
            /// </summary>
            public bool Italic { get; set; }

            /// <summary>
            /// 对齐方式
            /// </summary>
            public string Alignment { get; set; }

            /// <summary>
            /// 段落首行缩进字符数
            /// </summary>
            public float FirstLineIndentChars { get; set; }

            /// <summary>
            /// 段前间距（磅）
            /// </summary>
            public float SpaceBefore { get; set; }

            /// <summary>
            /// 段后间距（磅）
            /// </summary>
            public float SpaceAfter { get; set; }

            /// <summary>
            /// 行距
            /// </summary>
            public float LineSpacing { get; set; }

            /// <summary>
            /// 行距规则（单倍/1.5倍/固定值等）
            /// </summary>
            public string LineSpacingRule { get; set; }

            /// <summary>
            /// 字体颜色 RGB(r,g,b)
            /// </summary>
            public string FontColor { get; set; } = "RGB(0,0,0)";
        }

        // 标题类型正则定义类
        private class TitleTypePattern
        {
            public string name { get; set; }           // 类型名称（如"heavenlyStem"）
            /// <summary>
            /// Tried against at most the first ten characters after leading whitespace, and a match
            /// counts only if it starts at index 0; see MatchTitlePattern.
            /// </summary>
            public string pattern { get; set; }        // 正则表达式
        }

        // JSON配置类
        private class AutoFormatParams
        {
            public List<TitleTypePattern> titleTypes { get; set; }  // 标题类型定义
            public Dictionary<string, TemplateParams> preset { get; set; }
            public Dictionary<string, TemplateParams> custom { get; set; }
        }

        // 样式参数类（核心，包含全局设置）
        public class TemplateParams
        {
            /// <summary>
            /// A null globalSettings makes ApplyGlobalSettings return at once, so margins, headers
            /// and page numbers stay as they are.
            /// </summary>
            public GlobalSettings globalSettings { get; set; }
            /// <summary>
            /// Keyed by style name; in this class only the "subtitle" entry is read, by both apply
            /// paths, and a template without it throws KeyNotFoundException as soon as a subtitle
            /// paragraph is styled.
            /// </summary>
            public Dictionary<string, ParagraphStyleParam> styles { get; set; }
        }

        // 全局设置类
        public class GlobalSettings
        {
            /// <summary>
            /// All six distances are centimetres; ApplyGlobalSettings converts each through
            /// Application.CentimetersToPoints and writes the same values to every section.
            /// </summary>
            public double topMarginCM { get; set; }
            public double bottomMarginCM { get; set; }
            public double leftMarginCM { get; set; }
            public double rightMarginCM { get; set; }
            public double headerCM { get; set; }
            public double footerCM { get; set; }
            /// <summary>
            /// When false, the text of the primary, first-page and even-page header (or footer) is
            /// emptied and its distance set to 0.
            /// </summary>
            public bool showHeader { get; set; }
            public bool showFooter { get; set; }
            /// <summary>
            /// When true, pageNumber must be non-null, because its position and format are read
            /// without a check.
            /// </summary>
            public bool showPageNumber { get; set; }
            public PageNumberSetting pageNumber { get; set; }
        }

        // 页码设置类
        public class PageNumberSetting
        {
            /// <summary>
            /// bottom-left and bottom-right pick left or right alignment; any other value, null
            /// included, centres the number.
            /// </summary>
            public string position { get; set; }
            /// <summary>
            /// number-in-dash, lowercase-letter, uppercase-letter, lowercase-roman and
            /// uppercase-roman select those Word styles; anything else gives arabic numbers.
            /// </summary>
            public string format { get; set; }
        }


        /// <summary>
        /// 加载标题类型和预置格式模板
        /// </summary>
        public static void LoadParams()
        {
            // 从程序目录下的JSON文件加载
            string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "json", "AutoFormatData.json");

            // A missing data file throws FileNotFoundException, so ParseParagraphsFromWord and
            // ClearManualNumbering, which call this first, fail with it as well.
            if (!System.IO.File.Exists(jsonPath))
            {
                throw new FileNotFoundException($"未找到自动排版数据文件: {jsonPath}");
            }

            // Runs on every call, so both static fields are rebuilt from disk each time and
            // earlier contents are replaced.
            string jsonContent = File.ReadAllText(jsonPath, Encoding.UTF8);
            JObject root = JObject.Parse(jsonContent);

            // 反序列化
            _titleTypes = root["titleTypes"].ToObject<List<TitleTypePattern>>();

            // 加载预置模板
            _presetTemplates = new Dictionary<string, TemplateParams>();

            // 遍历所有属性，跳过titleTypes，其他都是模板配置
            foreach (var property in root)
            {
                // Every top-level key except titleTypes is taken as a template name: keys
                // titleTypes, x and y yield the presets x and y.
                if (property.Key != "titleTypes")
                {
                    // ToObject uses Newtonsoft's default mapping, so JSON property names must line
                    // up with TemplateParams, GlobalSettings and ParagraphStyleParam; unknown keys
                    // are ignored and missing ones keep their defaults.
                    _presetTemplates[property.Key] = property.Value.ToObject<TemplateParams>();
                }
            }
        }

        /// <summary>
        /// Reads user-defined templates from AutoFormatCustomParams.json beside the preset file,
        /// treating the whole root object as a name-to-template map. A missing file, malformed JSON
        /// or any failed conversion gives an empty dictionary instead of an exception.
        /// </summary>
        public static Dictionary<string, TemplateParams> GetCustomTemplates()
        {
            try
            {
                string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "json", "AutoFormatCustomParams.json");

                if (!System.IO.File.Exists(jsonPath))
                    return new Dictionary<string, TemplateParams>();

                string jsonContent = File.ReadAllText(jsonPath, Encoding.UTF8);

                JObject root = JObject.Parse(jsonContent);

                // The null fallback means every path of this method returns a dictionary, never
                // null.
                return root.ToObject<Dictionary<string, TemplateParams>>() ?? new Dictionary<string, TemplateParams>();
            }
            catch
            {
                return new Dictionary<string, TemplateParams>();
            }
        }

        /// <summary>
        /// paragraphs must line up with validParagraphs shifted by skippedParagraphsCount, as
        /// ParseParagraphsFromWord returns them, and template must be non-null because both paths
        /// read its globalSettings. validParagraphs defaults to null but is indexed whenever
        /// paragraphs is non-empty. An empty list counts as pure, so the pure path still adds a
        /// list template and applies the global settings.
        /// </summary>
        public static void ApplyStylesToParagraphs(Microsoft.Office.Interop.Word.Document doc, List<ParagraphStructure> paragraphs, TemplateParams template, int skippedParagraphsCount = 0, List<Microsoft.Office.Interop.Word.Paragraph> validParagraphs = null)
        {
            if (doc == null || paragraphs == null) return;
            // 检查是否只需要纯编号处理
            if (IsOnlyPureNumberingTypes(paragraphs))
            {
                // 纯编号处理
                ProcessPureNumberingTypes(doc, paragraphs, template, skippedParagraphsCount, validParagraphs);
            }
            else
            {
                // 原有的混合编号处理逻辑
                ProcessMixedNumberingTypes(doc, paragraphs, template, skippedParagraphsCount, validParagraphs);
            }
        }

        // 获取段落的对齐方式字符串
        private static string GetAlignmentString(Microsoft.Office.Interop.Word.WdParagraphAlignment alignment)
        {
            // Maps Word's alignment enum to lowercase English names; distributed and any other
            // alignment fall back to left, and the names differ from the Chinese ones
            // ConvertAlignment reads.
            switch (alignment)
            {
                case WdParagraphAlignment.wdAlignParagraphLeft:
                    return "left";
                case WdParagraphAlignment.wdAlignParagraphCenter:
                    return "center";
                case WdParagraphAlignment.wdAlignParagraphRight:
                    return "right";
                case WdParagraphAlignment.wdAlignParagraphJustify:
                    return "justify";
                default:
                    return "left";
            }
        }

        // 设置字体颜色
        private static void ApplyFontColor(Microsoft.Office.Interop.Word.Font font, string colorString)
        {
            // Null or empty leaves the current font colour alone, whereas text that fails to parse
            // turns the font black.
            if (string.IsNullOrEmpty(colorString)) return;

            try
            {
                // 支持的颜色格式：
                // 1. "自动" 或 "RGB(0,0,0)" (黑色)
                // 2. "RGB(r,g,b)"

                if (colorString == "自动" || colorString == "RGB(0,0,0)")
                {
                    font.Color = WdColor.wdColorBlack;
                    return;
                }

                // 解析 RGB(r,g,b) 格式
                if (colorString.StartsWith("RGB(") && colorString.EndsWith(")"))
                {
                    // The pattern allows no spaces, so RGB(255, 0, 0) fails here and ends as
                    // black.
                    var match = Regex.Match(colorString, @"RGB\((\d+),(\d+),(\d+)\)");
                    if (match.Success)
                    {
                        // The groups hold only digits, but a number too large for int throws
                        // OverflowException, which the catch turns into black.
                        int r = int.Parse(match.Groups[1].Value);
                        int g = int.Parse(match.Groups[2].Value);
                        int b = int.Parse(match.Groups[3].Value);

                        // 将RGB转换为BGR格式（Word使用BGR）
                        int colorValue = (r) | (g << 8) | (b << 16);
                        // Word keeps red in the low byte: RGB(255,128,0) packs to 255 | 128<<8 =
                        // 33023, hex 0x0080FF.
                        font.Color = (WdColor)colorValue;
                        return;
                    }
                }

                // 默认黑色
                font.Color = WdColor.wdColorBlack;
            }
            catch
            {
                // 解析失败使用黑色
                font.Color = WdColor.wdColorBlack;
            }
        }

        // 获取段落文本（包含自动编号）
        private static string GetParagraphTextWithNumbering(Paragraph paragraph, bool writeToDocument = false)
        {
            // Word auto-numbering is not part of Range.Text, so the list string is read from
            // ListFormat and put in front to rebuild the text a reader sees.
            ListFormat listFormat = paragraph.Range.ListFormat;
            if (listFormat != null && listFormat.ListType != WdListType.wdListNoNumbering)
            {
                string numberText = listFormat.ListString; // "1、"或"（一）"
                string docText = paragraph.Range.Text;

                // 如果需要写入文档，将编号文本写到段落开头
                if (writeToDocument && !string.IsNullOrEmpty(numberText))
                {
                    // With writeToDocument the collapsed start range and the list string go to
                    // WordHelper.TryReplaceRangeText so the number becomes real paragraph text;
                    // ParseParagraphsFromWord does this before ClearAutoNumbering, so the number
                    // survives as typed text once the list is removed.
                    Microsoft.Office.Interop.Word.Range insertRange = paragraph.Range;
                    insertRange.Collapse(WdCollapseDirection.wdCollapseStart);
                    if (!WordHelper.TryReplaceRangeText(insertRange, numberText))
                    {
                        // When that write fails the text comes back without the number, so pattern
                        // matching then treats the paragraph as unnumbered.
                        return docText;
                    }
                }

                // 返回完整文本
                return numberText + docText;
            }
            else
            {
                // Paragraphs without auto-numbering return their range text unchanged, paragraph
                // mark included.
                return paragraph.Range.Text;
            }
        }

        // 清除自动编号
        private static void ClearAutoNumbering(Paragraph paragraph)
        {
            // Errors from Word are swallowed, so a paragraph can keep its list formatting with
            // nothing reported.
            try
            {
                ListFormat listFormat = paragraph.Range.ListFormat;
                if (listFormat != null && listFormat.ListType != WdListType.wdListNoNumbering)
                {
                    // wdNumberParagraph removes the list numbering of this paragraph's range only.
                    listFormat.RemoveNumbers(WdNumberType.wdNumberParagraph);
                }
            }
            catch
            {
                // ignore
            }
        }

        // 清除手动编号（如：1、xx 或 一、xx）
        private static void ClearManualNumbering(Paragraph paragraph)
        {
            // Reloads the JSON on each call so _titleTypes is filled even if nothing else has
            // loaded it; a missing data file therefore throws from here.
            string text = paragraph.Range.Text;
            LoadParams();
            foreach (var titlePattern in _titleTypes)
            {
                // The first pattern in list order that matches at the start decides how many
                // characters are removed.
                var match = MatchTitlePattern(text, titlePattern.pattern);
                if (match != null)
                {
                    int deleteLength = match.Length;
                    Microsoft.Office.Interop.Word.Range deleteRange = paragraph.Range;
                    // The range spans match.Length characters from the paragraph start, for
                    // example 2 for a two-character prefix such as 一、, and that span is replaced
                    // by an empty string.
                    deleteRange.SetRange(paragraph.Range.Start, paragraph.Range.Start + deleteLength);
                    WordHelper.TryReplaceRangeText(deleteRange, string.Empty);
                    break;
                }
            }
        }

        /// <summary>
        /// 判断是否为中文字符
        /// </summary>
        private static bool IsChineseCharacter(char c)
        {
            // Covers only the CJK Unified Ideographs block U+4E00 to U+9FFF; extension blocks, CJK
            // punctuation and full-width digits return false.
            return c >= '\u4e00' && c <= '\u9fff';
        }

        /// <summary>
        /// 通用标题匹配（兼容JSON中的复杂表达式）
        /// </summary>
        private static Match MatchTitlePattern(string text, string pattern, int maxMatchLength = 10)
        {
            // Blank text or pattern gives null, the same as no match, so callers need only a null
            // check.
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(pattern))
                return null;

            // 只处理前maxMatchLength个字符
            string trimmed = text.TrimStart();
            if (trimmed.Length == 0)
                return null;
            // With the default limit of 10, a paragraph starting with spaces and then 1、text is
            // matched against 1、text cut to ten characters, and a pattern that needs eleven
            // characters can never match.
            string matchText = trimmed.Length > maxMatchLength ? trimmed.Substring(0, maxMatchLength) : trimmed;

            // Regex.Match returns the first match anywhere in the string, so the index test below
            // is what anchors patterns that lack ^.
            Match match = Regex.Match(matchText, pattern);
            // 严格要求匹配必须在文本开头
            if (match.Success && match.Index == 0)
            {
                // match.Index and match.Length refer to the trimmed, shortened text, not to the
                // text passed in.
                return match;
            }
            return null;
        }

        /// <summary>
        /// Collects, in document order, the paragraphs the formatter may touch; parsing and both
        /// apply paths index this same list, so its order links classification results to
        /// paragraphs.
        /// </summary>
        public static List<Microsoft.Office.Interop.Word.Paragraph> GetValidParagraphs(Microsoft.Office.Interop.Word.Document doc)
        {
            var validParagraphs = new List<Microsoft.Office.Interop.Word.Paragraph>();
            var paragraphs = doc.Content.Paragraphs;

            foreach (Microsoft.Office.Interop.Word.Paragraph para in paragraphs)
            {
                // 验证逻辑
                if (WordHelper.IsRangeInTable(para.Range)) continue;
                // A paragraph inside a table or holding any field or hyperlink is left out
                // entirely, so it is neither classified nor restyled.
                if (para.Range.Fields.Count > 0) continue;
                if (para.Range.Hyperlinks.Count > 0) continue;
                // Word reports -1, its true value, only when the whole range is hidden, so partly
                // hidden paragraphs stay in the list.
                if (para.Range.Font.Hidden == -1) continue; // 隐藏文本
                // A paragraph's text ends with its paragraph mark, which counts as whitespace, so
                // empty paragraphs are dropped here.
                if (string.IsNullOrWhiteSpace(para.Range.Text)) continue; // 空段落

                validParagraphs.Add(para);
            }
            return validParagraphs;
        }

        /// <summary>
        /// 从Word文档中批量解析段落
        /// </summary>
        /// <param name="doc">Word文档对象</param>
        /// <param name="maxLevels">最大层级限制（默认7）</param>
        /// <returns>
        /// 包含三个内容的元组：
        /// 1. paragraphs: 解析后的段落结构列表
        /// 2. skipped: 跳过的段落数量（用于后续处理）
        /// 3. validParagraphs: 参与解析的有效段落
        /// </returns>
        public static (List<ParagraphStructure> paragraphs, int skipped, List<Microsoft.Office.Interop.Word.Paragraph> validParagraphs) ParseParagraphsFromWord(Microsoft.Office.Interop.Word.Document doc, int maxLevels = 7)
        {
            // Reloads the patterns first; their order matters because every scan below stops at
            // the first matching pattern.
            LoadParams();
            var paragraphs = new List<ParagraphStructure>();
            // A null document gives an empty list, a skipped count of 0 and no paragraphs, which
            // the apply methods accept.
            if (doc == null) return (paragraphs,0, new List<Microsoft.Office.Interop.Word.Paragraph>());

            // 获取有效段落
            var validParagraphs = GetValidParagraphs(doc);

            // 重新编号逻辑开始
            bool titleFound = false;
            bool subTitleFound = false;
            bool docTitleMissing = false;                  // 是否跳过自动创建标题
            int skippedManualParagraphsCount = 0;           // 跳过的段落数量
            // Types get levels in order of first appearance: if the first numbered heading uses
            // heavenlyStem and the next new type is arabicDot2, they become levels 1 and 2 however
            // the JSON orders them.
            var levelMap = new Dictionary<string, int>();   // 编号类型→层级映射
            int level = 1;                                  // 当前可用层级
            var titlePatterns = _titleTypes;             // 标题类型正则（编号提取）

            // 阶段1：预扫描文档，检查是否有标题
            int firstTitleIndex = -1;
            // The two prescans read without writing, so the document is unchanged until the main
            // loop inserts list numbers.
            for (int i = 0; i < validParagraphs.Count; i++)
            {
                string paraText = GetParagraphTextWithNumbering(validParagraphs[i]);
                string detectedType = null;

                foreach (var pattern in titlePatterns)
                {
                    Match match = MatchTitlePattern(paraText, pattern.pattern);
                    if (match != null)
                    {
                        detectedType = pattern.name;
                        string content = paraText.Substring(match.Length).Trim();
                        break;
                    }
                }

                if (detectedType != null)
                {
                    // firstTitleIndex stays -1 when no paragraph matches; then no title or
                    // subtitle is created and nothing is skipped, so every paragraph is numbered
                    // heading or body.
                    firstTitleIndex = i;
                    break;
                }
            }

            // 阶段2：统计第一个编号标题之前不是标题的段落数
            int nonTitleCountInFirstFour = 0;
            if (firstTitleIndex != -1)
            {
                // firstTitleIndex is the first match, so every earlier paragraph fails all
                // patterns here too and the count ends equal to firstTitleIndex.
                for (int i = 0; i < firstTitleIndex; i++)
                {
                    string paraText = GetParagraphTextWithNumbering(validParagraphs[i]);
                    bool isTitle = false;
                    foreach (var pattern in titlePatterns)
                    {
                        Match match = MatchTitlePattern(paraText, pattern.pattern);
                        if (match != null)
                        {
                            isTitle = true;
                            break;
                        }
                    }

                    if (!isTitle)
                    {
                        nonTitleCountInFirstFour++;
                    }
                }

                // 如果不是标题的段落数大于2，则不自动创建标题
                if (nonTitleCountInFirstFour > 2)
                {
                    // Set when the first numbered heading sits at index 3 or later; those three or
                    // more leading paragraphs are then skipped in the main loop and get no
                    // styling.
                    docTitleMissing = true;
                }
            }

            // 遍历需要编号的段落
            for (int i = 0; i < validParagraphs.Count; i++)
            {
                var para = validParagraphs[i];
                // Passing true writes the list string into the paragraph; each branch below then
                // calls ClearAutoNumbering, so the number remains only as typed text.
                var text = GetParagraphTextWithNumbering(para,true);

                // 🔥 标题补充逻辑（自动创建标题和副标题）
                if (!docTitleMissing && !titleFound && firstTitleIndex != -1 && i < firstTitleIndex)
                {
                    // Reached only when the first numbered heading is at index 1 or 2; the earlier
                    // paragraphs did not match in the prescan, so normally index 0 becomes the
                    // title here.
                    bool isNaturalNumber = false;
                    foreach (var pattern in _titleTypes)
                    {
                        Match math = MatchTitlePattern(text, pattern.pattern);
                        if (math != null)
                        {
                            string content = text.Substring(math.Length).Trim();
                            isNaturalNumber = true;
                            break;
                        }
                    }

                    // Level -2 marks the generated title; GetStyleLevel turns it into style level
                    // 8, so both apply paths give it the style 标题 8.
                    if (!isNaturalNumber)
                    {
                        // 强制创建标题
                        paragraphs.Add(new ParagraphStructure { Type = "标题", Level = -2, Text = text });
                        titleFound = true;
                        ClearAutoNumbering(para); // 清除自动编号
                        continue;
                    }
                }

                // 副标题补充逻辑（标题之后的第一个段落，且满足限制条件）
                if (!docTitleMissing && titleFound && !subTitleFound)
                {
                    // 检查是否有编号
                    bool hasNumbering = false;
                    // Only a match whose remaining content is at most 20 characters counts as
                    // numbering here; a longer numbered paragraph goes on to the length test
                    // below.
                    foreach (var pattern in _titleTypes)
                    {
                        Match match = MatchTitlePattern(text, pattern.pattern);
                        if (match != null)
                        {
                            string content = text.Substring(match.Length).Trim();
                            if (content.Length <= 20) // 有编号且长度合适，留待后续检测
                            {
                                hasNumbering = true;
                                break;
                            }
                        }
                    }

                    if (!hasNumbering)
                    {
                        // 检查是否符合副标题条件：长度不超过20字且文档中还没有副标题
                        string contentForLength = text;
                        // Removes a matched prefix again so only the content is measured, which
                        // keeps the number out of the 20-character count.
                        foreach (var pattern in _titleTypes)
                        {
                            Match match = MatchTitlePattern(text, pattern.pattern);
                            if (match != null)
                            {
                                contentForLength = text.Substring(match.Length).Trim();
                                break;
                            }
                        }

                        // 清理换行符和空白字符后再检查长度
                        string cleanedContent = Regex.Replace(contentForLength, @"[\s\r\n]+", "");
                        // Whitespace is stripped before counting, so 18 characters followed by
                        // spaces and the paragraph mark still make a subtitle, while 21 visible
                        // characters make body text.
                        if (cleanedContent.Length <= 20)
                        {
                            paragraphs.Add(new ParagraphStructure { Type = "副标题", Level = -1, Text = text });
                            subTitleFound = true;
                            ClearAutoNumbering(para);
                            continue;
                        }
                        else
                        {
                            // 副标题长度超过20字，转为正文
                            paragraphs.Add(new ParagraphStructure { Type = "正文", Level = 8, Text = text });
                            // The subtitle slot is used up on every branch, numbered ones
                            // included, so only the paragraph right after the title is ever
                            // considered for it.
                            subTitleFound = true;
                            ClearAutoNumbering(para);
                            continue;
                        }
                    }
                    else
                    {
                        // 有编号，将subTitleFound设为true，不影响后续标题识别
                        subTitleFound = true;
                    }
                }

                // Skipped paragraphs add no entry while every other paragraph adds exactly one,
                // which is why the apply methods index validParagraphs at i +
                // skippedParagraphsCount.
                if (docTitleMissing && i < firstTitleIndex)
                {
                    skippedManualParagraphsCount++;
                    continue;
                }

                string detectedPatternType = null;
                string detectedNumberingType = null;

                // The first pattern that passes decides the type; a rejected singleArabic match
                // continues with the next pattern instead of ending the search.
                foreach (var pattern in titlePatterns)
                {
                    Match match = MatchTitlePattern(text, pattern.pattern);
                    if (match != null)
                    {
                        if (pattern.name == "singleArabic")
                        {
                            string matchedNum = match.Value.TrimEnd();
                            // A dotted match such as 1.2 is refused for singleArabic so a later
                            // pattern may claim it; matchedNum is the match without trailing
                            // whitespace.
                            if (matchedNum.Length > 1 && matchedNum.Contains("."))
                            {
                                continue;
                            }

                            string numberedContent = text.Substring(match.Length).Trim();
                            // singleArabic also needs the content after the number to start with a
                            // CJK ideograph, so a number followed by Latin text or nothing is not
                            // taken by it.
                            if (string.IsNullOrEmpty(numberedContent) || !IsChineseCharacter(numberedContent[0]))
                            {
                                continue;
                            }
                        }
                        detectedPatternType = pattern.name;
                        detectedNumberingType = pattern.name;
                        string content = text.Substring(match.Length).Trim();
                        break;
                    }
                }

                // Unmatched paragraphs, and matched ones whose type received no level, fall
                // through to the body entry at the end of the loop.
                if (detectedPatternType != null)
                {
                    // 新编号类型 → 分配新层级
                    if (!levelMap.ContainsKey(detectedPatternType) && level <= maxLevels)
                    {
                        // After seven types have levels, level is 8 and the condition fails, so
                        // any further new type gets no level and its paragraphs become body text.
                        levelMap[detectedPatternType] = level++; // 分配层级并递增
                    }

                    // 找到该编号类型的层级（即使是新分配的）
                    if (levelMap.ContainsKey(detectedPatternType))
                    {
                        int currentLevel = levelMap[detectedPatternType];
                        if (currentLevel <= maxLevels)
                        {
                            string styleName;
                            // With maxLevels above 7, levels 8 and up get the type 正文 here while
                            // keeping their level and numbering type.
                            switch (currentLevel)
                            {
                                case 1: styleName = "标题 1"; break;
                                case 2: styleName = "标题 2"; break;
                                case 3: styleName = "标题 3"; break;
                                case 4: styleName = "标题 4"; break;
                                case 5: styleName = "标题 5"; break;
                                case 6: styleName = "标题 6"; break;
                                case 7: styleName = "标题 7"; break;
                                default: styleName = "正文"; break;
                            }

                            paragraphs.Add(new ParagraphStructure
                            {
                                Type = styleName,
                                Level = currentLevel,
                                Text = text,
                                NumberingType = detectedNumberingType
                            });

                            // Headings keep NumberingType so the apply step can tell them from
                            // body text and pick list formats for their level.
                            ClearAutoNumbering(para);
                            continue;
                        }
                        else
                        {
                            paragraphs.Add(new ParagraphStructure { Type = "正文", Level = 8, Text = text });
                            ClearAutoNumbering(para);
                            continue;
                        }
                    }
                }

                // Body entries use level 8, which GetStyleLevel maps to 9, the value both apply
                // paths treat as non-heading.
                paragraphs.Add(new ParagraphStructure { Type = "正文", Level = 8, Text = text });
                ClearAutoNumbering(para);
                // 重新编号逻辑结束
            }
            // The skipped count is 0 unless docTitleMissing is set, in which case it equals
            // firstTitleIndex.
            return (paragraphs, skippedManualParagraphsCount, validParagraphs);
        }

        /// <summary>
        /// 应用全局设置（边距、页眉页脚、页码）
        /// </summary>
        private static void ApplyGlobalSettings(Microsoft.Office.Interop.Word.Document doc, GlobalSettings globalSettings)
        {
            if (doc == null || globalSettings == null) return;

            GlobalSettings global = globalSettings;

            // 页边距
            int sectionCount = doc.Sections.Count;
            // Word sections are 1-based; each one receives the same margins, so any per-section
            // margins are overwritten.
            for (int sectionIndex = 1; sectionIndex <= sectionCount; sectionIndex++)
            {
                Microsoft.Office.Interop.Word.Section section = null;
                PageSetup pageSetup = null;
                HeaderFooter footer = null;
                PageNumbers pageNumbers = null;
                try
                {
                    section = doc.Sections[sectionIndex];
                    pageSetup = section.PageSetup;
                    // CentimetersToPoints uses 28.35 points per centimetre, so a 2.54 cm margin
                    // becomes 72 points.
                    pageSetup.TopMargin = doc.Application.CentimetersToPoints((float)global.topMarginCM);
                    pageSetup.BottomMargin = doc.Application.CentimetersToPoints((float)global.bottomMarginCM);
                    pageSetup.LeftMargin = doc.Application.CentimetersToPoints((float)global.leftMarginCM);
                    pageSetup.RightMargin = doc.Application.CentimetersToPoints((float)global.rightMarginCM);
                    if (global.showHeader)
                    {
                        pageSetup.HeaderDistance = doc.Application.CentimetersToPoints((float)global.headerCM);
                    }
                    else
                    {
                        // The three header variants are emptied before the distance is set to 0,
                        // and the same pattern follows for footers.
                        ClearHeaderFooterContents(section, true);
                        pageSetup.HeaderDistance = 0f;
                    }

                    if (global.showFooter)
                    {
                        pageSetup.FooterDistance = doc.Application.CentimetersToPoints((float)global.footerCM);
                    }
                    else
                    {
                        ClearHeaderFooterContents(section, false);
                        pageSetup.FooterDistance = 0f;
                    }

                    // 页码
                    footer = section.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary];
                    if (global.showPageNumber)
                    {
                        if (!global.showFooter)
                        {
                            // When footers are hidden the distance was just set to 0, so showing
                            // page numbers puts footerCM back for the footer that holds them.
                            pageSetup.FooterDistance = doc.Application.CentimetersToPoints((float)global.footerCM);
                        }

                        // 先清理掉旧页码
                        pageNumbers = footer.PageNumbers;
                        if (pageNumbers.Count > 0)
                        {
                            // RestartNumberingAtSection false makes this section continue the
                            // count of the previous one.
                            pageNumbers.RestartNumberingAtSection = false;
                            // Counting down from Count, each Delete removes the highest index, so
                            // pageNumbers[i] stays valid while the collection shrinks.
                            for (int i = pageNumbers.Count; i >= 1; i--)
                            {
                                PageNumber existingNumber = null;
                                try
                                {
                                    existingNumber = pageNumbers[i];
                                    existingNumber.Delete();
                                }
                                finally
                                {
                                    if (existingNumber != null)
                                    {
                                        // Each COM wrapper is released in finally even when Delete
                                        // throws, and errors from the release itself are ignored.
                                        try { Marshal.ReleaseComObject(existingNumber); } catch { }
                                    }
                                }
                            }
                        }

                        // 位置
                        WdPageNumberAlignment pageNumberAlignment;
                        switch (global.pageNumber.position)
                        {
                            case "bottom-left":
                                pageNumberAlignment = WdPageNumberAlignment.wdAlignPageNumberLeft;
                                break;
                            case "bottom-right":
                                pageNumberAlignment = WdPageNumberAlignment.wdAlignPageNumberRight;
                                break;
                            default:
                                pageNumberAlignment = WdPageNumberAlignment.wdAlignPageNumberCenter;
                                break;
                        }
                        // 格式

                        WdPageNumberStyle pageNumberStyle;
                        switch (global.pageNumber.format)
                        {
                            case "number-in-dash":
                                pageNumberStyle = WdPageNumberStyle.wdPageNumberStyleNumberInDash;
                                break;
                            case "lowercase-letter":
                                pageNumberStyle = WdPageNumberStyle.wdPageNumberStyleLowercaseLetter;
                                break;
                            case "uppercase-letter":
                                pageNumberStyle = WdPageNumberStyle.wdPageNumberStyleUppercaseLetter;
                                break;
                            case "lowercase-roman":
                                pageNumberStyle = WdPageNumberStyle.wdPageNumberStyleLowercaseRoman;
                                break;
                            case "uppercase-roman":
                                pageNumberStyle = WdPageNumberStyle.wdPageNumberStyleUppercaseRoman;
                                break;
                            default:
                                pageNumberStyle = WdPageNumberStyle.wdPageNumberStyleArabic;
                                break;
                        }
                        // NumberStyle is set on the collection before Add, so the number added
                        // next uses that style.
                        pageNumbers.NumberStyle = pageNumberStyle;
                        PageNumber newPageNumber = null;
                        try
                        {
                            // Only the primary footer gets a page number; first-page and even-page
                            // footers are not touched by this step.
                            newPageNumber = pageNumbers.Add(pageNumberAlignment);
                        }
                        finally
                        {
                            if (newPageNumber != null)
                            {
                                try { Marshal.ReleaseComObject(newPageNumber); } catch { }
                            }
                        }
                    }
                    else
                    {
                        // 不显示页码时，清理现有页码
                        pageNumbers = footer.PageNumbers;
                        if (pageNumbers.Count > 0)
                        {
                            pageNumbers.RestartNumberingAtSection = false;
                            // 从后往前删除以避免集合索引变化
                            for (int i = pageNumbers.Count; i >= 1; i--)
                            {
                                PageNumber existingNumber = null;
                                try
                                {
                                    existingNumber = pageNumbers[i];
                                    existingNumber.Delete();
                                }
                                finally
                                {
                                    if (existingNumber != null)
                                    {
                                        try { Marshal.ReleaseComObject(existingNumber); } catch { }
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Wrappers are released in reverse order of acquisition and only if obtained,
                    // so a failure partway still frees what exists; the exception itself is not
                    // caught and ends the method.
                    if (pageNumbers != null)
                    {
                        try { Marshal.ReleaseComObject(pageNumbers); } catch { }
                    }
                    if (footer != null)
                    {
                        try { Marshal.ReleaseComObject(footer); } catch { }
                    }
                    if (pageSetup != null)
                    {
                        try { Marshal.ReleaseComObject(pageSetup); } catch { }
                    }
                    if (section != null)
                    {
                        try { Marshal.ReleaseComObject(section); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Empties the primary, first-page and even-page header or footer of one section, chosen by
        /// isHeader, by setting each range's text to an empty string. Every HeaderFooter and Range
        /// wrapper is released in finally, and errors from the release are ignored.
        /// </summary>
        private static void ClearHeaderFooterContents(Microsoft.Office.Interop.Word.Section section, bool isHeader)
        {
            WdHeaderFooterIndex[] indices =
            {
                WdHeaderFooterIndex.wdHeaderFooterPrimary,
                WdHeaderFooterIndex.wdHeaderFooterFirstPage,
                WdHeaderFooterIndex.wdHeaderFooterEvenPages
            };

            foreach (var index in indices)
            {
                HeaderFooter headerFooter = null;
                Microsoft.Office.Interop.Word.Range range = null;
                try
                {
                    headerFooter = isHeader ? section.Headers[index] : section.Footers[index];
                    range = headerFooter?.Range;
                    if (range != null)
                    {
                        range.Text = string.Empty;
                    }
                }
                finally
                {
                    if (range != null)
                    {
                        try { Marshal.ReleaseComObject(range); } catch { }
                    }
                    if (headerFooter != null)
                    {
                        try { Marshal.ReleaseComObject(headerFooter); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// 检查段落列表是否只包含纯编号类型的段落
        /// </summary>
        private static bool IsOnlyPureNumberingTypes(List<ParagraphStructure> paragraphs)
        {
            // A null or empty list counts as pure, which sends it down the pure path of
            // ApplyStylesToParagraphs.
            if (paragraphs == null || paragraphs.Count == 0)
                return true;

            foreach (var para in paragraphs)
            {
                // 如果段落有NumberingType且不是纯编号类型，返回false
                if (!string.IsNullOrEmpty(para.NumberingType) && !PureNumberingTypes.Contains(para.NumberingType))
                {
                    // One numbered paragraph of another type, heavenlyStem for example, is enough
                    // for the mixed path; paragraphs without a NumberingType never decide.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 为段落创建并关联多级列表
        /// </summary>
        private static void CreateAndLinkMultiLevelList(Microsoft.Office.Interop.Word.Document doc, List<ParagraphStructure> paragraphs)
        {
            try
            {
                // 创建多级列表模板
                ListTemplate listTemplate = doc.ListTemplates.Add(OutlineNumbered: true);

                // 分析每个层级的编号类型
                var levelNumberingTypes = AnalyzeLevelNumberingTypes(paragraphs);

                // 设置7级列表
                for (int i = 1; i <= 7; i++)
                {
                    // ListLevels is 1-based; all seven levels are set even when the document uses
                    // fewer.
                    var listLevel = listTemplate.ListLevels[i];
                    // For i from 1 to 7 this gives 标题 1 to 标题 7, so each list level is linked to
                    // the heading style with the same number; levels with no numbered heading fall
                    // back to arabicDot.
                    string styleName = GetStyleNameByLevel(i); // 标题1-7或正文

                    // 根据分析结果设置编号格式
                    string numberingType = levelNumberingTypes.ContainsKey(i) ? levelNumberingTypes[i] : "arabicDot";

                    // 先设置编号格式，再设置其他属性
                    SetLevelNumberingFormat(listLevel, numberingType);

                    // 最后设置样式关联
                    listLevel.LinkedStyle = styleName;

                }
            }
            catch (Exception ex)
            {
                // Any COM error here is logged and swallowed, so styling goes on without the
                // template.
                LogHelper.Warning("创建多级列表失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 分析段落列表中每个层级的编号类型
        /// </summary>
        private static Dictionary<int, string> AnalyzeLevelNumberingTypes(List<ParagraphStructure> paragraphs)
        {
            // Keeps the first type seen per level: for (1, heavenlyStem), (2, arabicDot2), (1,
            // arabicDot) the result is {1: heavenlyStem, 2: arabicDot2}.
            var levelNumberingTypes = new Dictionary<int, string>();

            // 分析每个层级首次出现的编号类型
            foreach (var para in paragraphs)
            {
                // Title and subtitle have negative levels and body text has no numbering type, so
                // only numbered headings reach the map.
                if (!string.IsNullOrEmpty(para.NumberingType) && para.Level > 0)
                {
                    int wordLevel = MapMiravikLevelToWordLevel(para.Level);
                    if (!levelNumberingTypes.ContainsKey(wordLevel))
                    {
                        levelNumberingTypes[wordLevel] = para.NumberingType;
                    }
                }
            }

            return levelNumberingTypes;
        }

        /// <summary>
        /// 确定需要重置编号的段落索引
        /// 规则：当层级从大变小时（如标题2下的第一个标题3），需要重置
        /// </summary>
        private static HashSet<int> DetermineResetNumberingIndices(List<ParagraphStructure> paragraphs)
        {
            // Marks a heading when, looking back, a heading of the same level is found with a
            // smaller level number in between: for levels 2, 3, 2, 3 only index 3 is marked, since
            // index 1 has no earlier level 3 and index 2 meets no smaller level before its twin.
            var resetIndices = new HashSet<int>();

            if (paragraphs == null || paragraphs.Count == 0)
                return resetIndices;

            // 从第二个段落开始检查（第一个段落不需要重置）
            for (int i = 1; i < paragraphs.Count; i++)
            {
                var current = paragraphs[i];

                // 只处理标题段落（Level 2-7），排除标题1，因为标题1不需要重置（它就是上一级）
                if (current.Level < 2 || current.Level > 7)
                    continue;

                int? parentIndex = null;
                bool hasHigherLevel = false;

                // 向前查找同层级段落或更高级别段落
                for (int j = i - 1; j >= 0; j--)
                {
                    var prev = paragraphs[j];

                    // 找到同层级的段落
                    if (prev.Level == current.Level)
                    {
                        parentIndex = j;
                        break;
                    }

                    // 如果遇到更高级别的段落，说明不是从大层级回到小层级
                    if (prev.Level < current.Level)
                    {
                        hasHigherLevel = true;
                    }
                }

                // 规则：必须同时满足两个条件才需要重置
                // 1. 找到了同层级的父段落
                // 2. 父段落和当前段落之间曾经出现过更高级别的段落
                //    这表示是从大层级（如标题2）回到小层级（如标题3），需要重置编号
                if (parentIndex.HasValue && hasHigherLevel)
                {
                    resetIndices.Add(i); // 需要重置
                }
            }

            return resetIndices;
        }

        /// <summary>
        /// Miravik Level → Word列表级别（1-7）
        /// </summary>
        private static int MapMiravikLevelToWordLevel(int miravikLevel)
        {
            // Miravik Level 1-7 对应 标题1-7（列表级别1-7）
            return miravikLevel;
        }

        /// <summary>
        /// 根据层级获取样式名称
        /// </summary>
        private static string GetStyleNameByLevel(int level)
        {
            // Uses the same names as the switch in ParseParagraphsFromWord, so a level's list link
            // and its paragraph type agree.
            switch (level)
            {
                case 1: return "标题 1";
                case 2: return "标题 2";
                case 3: return "标题 3";
                case 4: return "标题 4";
                case 5: return "标题 5";
                case 6: return "标题 6";
                case 7: return "标题 7";
                default: return "正文";
            }
        }

        /// <summary>
        /// 设置列表级别的编号格式
        /// </summary>
        private static void SetLevelNumberingFormat(ListLevel level, string numberingType)
        {
            // 标准设置：段首0，文本开始0，制表位0
            level.NumberPosition = 0;
            // Number, text and tab positions at 0 with no trailing character put the number at the
            // left margin directly against the heading text.
            level.TextPosition = 0;
            level.TabPosition = 0;

            // 关键设置：编号后不跟随字符
            level.TrailingCharacter = WdTrailingCharacter.wdTrailingNone;
            // Types other than these five keep whatever format and style the level had when the
            // template was added; only the positions above change.
            switch (numberingType)
            {
                case "singleArabic":
                case "arabicDot":
                    // %n stands for the current number of list level n, so on level 2 the format
                    // "%1 " shows the level-1 counter, and "%1.%2" gives numbers such as 3.2.
                    level.NumberFormat = "%1 ";
                    level.NumberStyle = WdListNumberStyle.wdListNumberStyleArabic;
                    break;
                case "arabicDot2":
                    level.NumberFormat = "%1.%2";
                    level.NumberStyle = WdListNumberStyle.wdListNumberStyleArabic;
                    break;
                case "arabicDot3":
                    level.NumberFormat = "%1.%2.%3";
                    level.NumberStyle = WdListNumberStyle.wdListNumberStyleArabic;
                    break;
                case "arabicDot4":
                    level.NumberFormat = "%1.%2.%3.%4";
                    level.NumberStyle = WdListNumberStyle.wdListNumberStyleArabic;
                    break;
            }
        }

        /// <summary>
        /// 应用样式到段落
        /// </summary>
        private static void ApplyStyleToParagraph(Microsoft.Office.Interop.Word.Paragraph paragraph, ParagraphStyleParam styleParam)
        {
            // A null paragraph or style leaves the paragraph as it is.
            if (paragraph == null || styleParam == null) return;

            var range = paragraph.Range;
            var paragraphFormat = paragraph.Format;
            var font = range.Font;

            // 字体
            if (!string.IsNullOrEmpty(styleParam.FontName))
                font.Name = styleParam.FontName;
            // An empty font name or a size of 0 or less keeps the paragraph's current font name or
            // size.
            if (styleParam.FontSize > 0)
                font.Size = styleParam.FontSize;

            // Word interop takes 1 and 0 here, so false clears any bold or italic already present.
            font.Bold = styleParam.Bold ? 1 : 0;
            font.Italic = styleParam.Italic ? 1 : 0;

            // 应用字体颜色
            ApplyFontColor(font, styleParam.FontColor);

            // 段落格式
            paragraphFormat.Alignment = ConvertAlignment(styleParam.Alignment);

            if (styleParam.FirstLineIndentChars > 0)
            {

                float charWidthPoints = 0;
                if (font != null)
                {
                    // 根据字号计算一个字符的宽度
                    charWidthPoints = font.Size * 1.0f;
                }
                else
                {
                    charWidthPoints = 21f;
                }
                // Indent is the character count times the font size in points: 2 characters at 16
                // pt give 32 pt, and the size read is the one set just above.
                float indentWidth = charWidthPoints * styleParam.FirstLineIndentChars;
                paragraphFormat.FirstLineIndent = indentWidth;
            }
            
            // Negative spacing is clamped to 0 rather than left unchanged.
            paragraphFormat.SpaceBefore = styleParam.SpaceBefore >= 0 ? styleParam.SpaceBefore : 0;
            paragraphFormat.SpaceAfter = styleParam.SpaceAfter >= 0 ? styleParam.SpaceAfter : 0;

            // A line spacing of 0 or less keeps both the rule and the value already on the
            // paragraph.
            if (styleParam.LineSpacing > 0)
            {
                // 固定值 gives exact spacing; 单倍行距, 多倍行距 and 最小值 select single, multiple and
                // at-least, and any other rule name falls back to single while still writing
                // LineSpacing.
                switch (styleParam.LineSpacingRule)
                {
                    case "固定值":
                        paragraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceExactly;
                        paragraphFormat.LineSpacing = styleParam.LineSpacing;
                        break;
                    default:
                        paragraphFormat.LineSpacingRule =
                            styleParam.LineSpacingRule == "单倍行距" ? WdLineSpacing.wdLineSpaceSingle :
                            styleParam.LineSpacingRule == "多倍行距" ? WdLineSpacing.wdLineSpaceMultiple :
                            styleParam.LineSpacingRule == "最小值" ? WdLineSpacing.wdLineSpaceAtLeast :
                            WdLineSpacing.wdLineSpaceSingle;

                        paragraphFormat.LineSpacing = styleParam.LineSpacing;
                        break;
                }
            }
        }

        /// <summary>
        /// 转换对齐方式
        /// </summary>
        private static WdParagraphAlignment ConvertAlignment(string alignment)
        {
            // Chinese alignment names come from the template; null or unknown names give left
            // alignment.
            switch (alignment)
            {
                case "左对齐": return WdParagraphAlignment.wdAlignParagraphLeft;
                case "居中对齐": return WdParagraphAlignment.wdAlignParagraphCenter;
                case "右对齐": return WdParagraphAlignment.wdAlignParagraphRight;
                case "两端对齐": return WdParagraphAlignment.wdAlignParagraphJustify;
                default: return WdParagraphAlignment.wdAlignParagraphLeft;
            }
        }

        /// <summary>
        /// 处理纯编号类型的段落
        /// </summary>
        private static void ProcessPureNumberingTypes(Microsoft.Office.Interop.Word.Document doc, List<ParagraphStructure> paragraphs, TemplateParams template, int skippedParagraphsCount, List<Microsoft.Office.Interop.Word.Paragraph> validParagraphs)
        {
            // Exceptions inside this loop propagate to the caller, whereas the mixed path logs
            // them per paragraph and moves on.
            if (doc == null || paragraphs == null) return;

            // 创建多级列表
            CreateAndLinkMultiLevelList(doc, paragraphs);

            // 应用全局设置
            ApplyGlobalSettings(doc, template.globalSettings);

            for (int i = 0; i < paragraphs.Count; i++)
            {
                // With 3 skipped paragraphs, entry 0 is styled onto validParagraphs[3]; an index
                // past the end of the list is passed over.
                int currentIndex = i + skippedParagraphsCount;
                if (currentIndex >= validParagraphs.Count) continue;

                var paragraph = validParagraphs[currentIndex];
                var structure = paragraphs[i];

                // 确定该段落的层级
                int styleLevel = GetStyleLevel(structure.Level);
                // 应用Normal样式的予以处理
                if (styleLevel != 9)
                {
                    // 应用对应层级的Word样式
                    paragraph.Range.set_Style(doc.Styles[$"标题 {styleLevel}"]);

                    // 关联列表到该样式（确保列表编号生效）
                    // 注意：必须从document.Lists中获取列表，而不是从listFormat中获取
                    Microsoft.Office.Interop.Word.List associatedList = null;
                    // Lists are found by the name "miravik_{Level}", so all paragraphs at one
                    // level share one list.
                    if (DocHelper.DocListExists(doc, $"miravik_{structure.Level}"))
                    {
                        associatedList = doc.Lists[$"miravik_{structure.Level}"];
                    }
                    else
                    {
                        // 创建多级列表模板时没有判断级别关系，可能会错位
                        string methodNmae = "Miravik.Word.Components.AutoFormatHandler.ProcessMixedNumberingTypes";
                        // DocHelper.AddDocListByLevel builds the list when none named for this
                        // level exists yet; the title's Level -2 reaches this too, under the name
                        // miravik_-2.
                        associatedList = DocHelper.AddDocListByLevel(doc, methodNmae, structure.Level);
                    }
                    if (associatedList != null)
                    {
                        // 使用关联的列表来应用样式
                        associatedList.ApplyToRange(paragraph.Range);
                        // The heading style is set again after ApplyToRange, so it is the last
                        // formatting placed on the paragraph.
                        paragraph.Range.Style = ((Microsoft.Office.Interop.Word.Document)doc).Styles[$"标题 {styleLevel}"];
                    }
                    else
                    {
                        // 降级方案：若关联失败，至少应用样式（编号可能不生效，但最大程度保证流程畅通）
                        paragraph.Range.set_Style(doc.Styles[$"标题 {styleLevel}"]);
                    }
                }
                else
                {
                    // Style level 9 covers subtitle and body: the subtitle takes the template's
                    // subtitle parameters and all else the 正文 style.
                    if (structure.Type == "副标题") ApplyStyleToParagraph(paragraph, template.styles["subtitle"]);
                    else paragraph.Range.set_Style(doc.Styles["正文"]);
                }
            }
        }

        /// <summary>
        /// 处理混合编号类型的段落（原有逻辑）
        /// </summary>
        private static void ProcessMixedNumberingTypes(Microsoft.Office.Interop.Word.Document doc, List<ParagraphStructure> paragraphs, TemplateParams template, int skippedParagraphsCount, List<Microsoft.Office.Interop.Word.Paragraph> validParagraphs)
        {
            if (doc == null || paragraphs == null) return;

            // 应用全局设置
            ApplyGlobalSettings(doc, template.globalSettings);

            for (int i = 0; i < paragraphs.Count; i++)
            {
                // Same offset as the pure path, so both rely on the entry-per-paragraph rule of
                // ParseParagraphsFromWord.
                int currentIndex = i + skippedParagraphsCount;
                if (currentIndex >= validParagraphs.Count) continue;

                var paragraph = validParagraphs[currentIndex];
                var structure = paragraphs[i];

                try
                {
                    // 确定该段落的样式层级
                    int styleLevel = GetStyleLevel(structure.Level);
                    // 应用Normal样式的予以处理
                    if (styleLevel != 9)
                    {
                        // 应用对应层级的Word样式
                        paragraph.Range.set_Style(doc.Styles[$"标题 {styleLevel}"]);

                        // 关联列表到该样式（确保列表编号生效）
                        // 注意：必须从document.Lists中获取列表，而不是从listFormat中获取
                        Microsoft.Office.Interop.Word.List associatedList = null;

                        // 只需要明确编号类型的标题段落才需要应用列表，否则正常标题附加上列表也会显示编号
                        if (!string.IsNullOrEmpty(structure.NumberingType))
                        {
                            // 第一步：确保列表已创建
                            if (DocHelper.DocListExists(doc, $"miravik_{structure.Level}"))
                            {
                                associatedList = doc.Lists[$"miravik_{structure.Level}"];
                            }
                            else
                            {
                                // 创建多级列表模板时没有判断级别关系，可能会错位
                                string methodNmae = "Miravik.Word.Components.AutoFormatHandler.ProcessMixedNumberingTypes";
                                associatedList = DocHelper.AddDocListByLevel(doc, methodNmae, structure.Level);
                            }


                            // 第二步：检查该段落是否确实需要重新编号
                            // 这个检查确保只在真正需要跳过下级编号时才调用SetRange
                            if (DocHelper.ShouldResetNumbering(paragraph, doc, structure.Level))
                            {
                                // The reset branch runs only with a list; when none could be found
                                // or made, the paragraph keeps the heading style set above and
                                // gets no numbering.
                                if (associatedList != null)
                                {
                                    // 第三步：应用列表或者设置某个段落列表重新编号SetRange
                                    associatedList.ApplyToRange(paragraph.Range);
                                    // DocHelper.SetRangeForParagraphNumbering runs after
                                    // ApplyToRange, so it works on a paragraph that already
                                    // belongs to the list.
                                    DocHelper.SetRangeForParagraphNumbering(paragraph);
                                    associatedList.ListParagraphs[1].Range.Text = associatedList.ListParagraphs[1].Range.Text + " ";
                                    paragraph.Range.Style = ((Microsoft.Office.Interop.Word.Document)doc).Styles[$"标题 {styleLevel}"];
                                    ReleaseHelper.ReleaseAll(associatedList);
                                }
                            }
                            else
                            {
                                // 不需要重新编号，但仍然需要应用列表以获得编号
                                associatedList?.ApplyToRange(paragraph.Range);
                                // The style is set again after the list, so the heading style is
                                // the last formatting on the paragraph.
                                paragraph.Range.Style = ((Microsoft.Office.Interop.Word.Document)doc).Styles[$"标题 {styleLevel}"];
                                ReleaseHelper.ReleaseAll(associatedList);
                            }
                        }
                        else
                        {
                            // 没有明确编号类型时只应用样式
                            paragraph.Range.set_Style(doc.Styles[$"标题 {styleLevel}"]);
                            // continue still runs the finally block, so the paragraph goes to
                            // ReleaseHelper on this path too.
                            continue;
                        }
                    }
                    else
                    {
                        // As in the pure path, the subtitle uses the template's subtitle
                        // parameters and body text the 正文 style.
                        if (structure.Type == "副标题") ApplyStyleToParagraph(paragraph, template.styles["subtitle"]);
                        else paragraph.Range.set_Style(doc.Styles["正文"]);
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure on one paragraph is logged and the loop goes on with the next.
                    LogHelper.Warning("应用样式到段落失败：" + ex.Message);
                }
                finally
                {
                    ReleaseHelper.ReleaseAll(paragraph);
                }
            }
        }

        /// <summary>
        /// 将段落级别转换为Word标题样式级别（1-9）
        /// </summary>
        private static int GetStyleLevel(int level)
        {
            // 映射：-1 → 9(副标题), -2 → 8(标题), 1 → 1, 2 → 2, ..., 7 → 7
            switch (level)
            {
                // 9 is never turned into a style name; both apply paths read it as the non-heading
                // case, while 8 builds the style name 标题 8 for the title.
                case -1:
                    return 9;
                case -2:
                    return 8;
                case 1: return 1;  // 标题1
                case 2: return 2;  // 标题2
                case 3: return 3;  // 标题3
                case 4: return 4;  // 标题4
                case 5: return 5;  // 标题5
                case 6: return 6;  // 标题6
                case 7: return 7;  // 标题7
                case 8: return 9;  // 正文
                // Any other level, 0 for example, is treated as body text.
                default: return 9;
            }
        }
    }
}
