/*
 * Reads paragraph styles and page setup from the active Word document into AutoFormatHandler
 * parameter objects, serves them to an HTML panel hosted in a WebView, and writes changes and
 * saved style groups back. ShowStyleTuningPane registers one message handler that routes each
 * action string to a Handle method; the tuning-data, locate, global-settings and save handlers
 * reply with a JToken carrying a success flag. Style data comes from GetCurrentStylesByLevel,
 * which keeps only ten fixed level names and converts Word point values into lines, characters and
 * line multiples, while ApplyStyleToWordStyle and HandleApplyGlobalSettingsOnSta convert back to
 * points. Page-setting writes run on the STA thread through WordStaHandler inside one custom undo
 * record, and saved groups are merged into a JSON file keyed by group name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.Word;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace Miravik.Word.Components
{
    /// <summary>
    /// 样式参数调整的帮助类，处理与Word文档的交互和样式参数的读取、修改功能
    /// </summary>
    public static partial class StyleTuningHelper
    {
        /// <summary>
        /// 检查文档中是否存在多种样式
        /// </summary>
        public static bool HasMultipleStyles(Document doc)
        {
            // The set removes duplicate names, so the result is true only when the valid
            // paragraphs use at least two distinct style names; an empty document or one that uses
            // a single style returns false.
            HashSet<string> styleNames = new HashSet<string>();
            System.Collections.Generic.List<Paragraph> validParagraphs = AutoFormatHandler.GetValidParagraphs(doc);

            foreach (Paragraph para in validParagraphs)
            {
                // Range.Style comes back as an untyped COM value, and the as-cast gives null when
                // it is not a Style, so such paragraphs are skipped instead of throwing.
                Style style = para.Range.Style as Style;
                if (style != null && !string.IsNullOrEmpty(style.NameLocal))
                {
                    styleNames.Add(style.NameLocal);
                }
            }

            // Example: paragraphs styled 正文, 正文 and 标题 1 give the set {正文, 标题 1}, whose count of 2
            // returns true.
            return styleNames.Count > 1;
        }

        /// <summary>
        /// 获取当前文档中各级别的样式参数
        /// </summary>
        public static (Dictionary<string, AutoFormatHandler.ParagraphStyleParam> styles, System.Collections.Generic.List<Paragraph> validParagraphs) GetCurrentStylesByLevel(Document doc)
        {
            // Keyed by the style's local name; only names found in allLevels get an entry, so the
            // dictionary holds at most ten items whatever the document contains.
            var result = new Dictionary<string, AutoFormatHandler.ParagraphStyleParam>();
            // Matching is exact and case-sensitive against these local names, so a style whose
            // NameLocal differs, even only by spacing, is ignored by every level-based step in
            // this class.
            string[] allLevels = { "标题", "副标题", "标题 1", "标题 2", "标题 3", "标题 4", "标题 5", "标题 6", "标题 7", "正文" };

            // 获取所有有效段落
            System.Collections.Generic.List<Paragraph> validParagraphs = AutoFormatHandler.GetValidParagraphs(doc);

            // 记录文档中出现的每种样式
            var styleToParagraphCount = new Dictionary<string, Style>();

            // First pass over the paragraphs: collect each distinct style name once, keeping the
            // Style object from the first paragraph that uses it.
            foreach (Paragraph para in validParagraphs)
            {
                Style wordStyle = para.Range.Style as Style;

                if (wordStyle != null)
                {
                    string styleName = wordStyle.NameLocal;

                    // 记录样式名到样式的映射
                    if (!styleToParagraphCount.ContainsKey(styleName))
                    {
                        // The first Style seen for a name wins; later paragraphs with the same
                        // name leave the entry unchanged.
                        styleToParagraphCount[styleName] = wordStyle;
                    }
                }
            }

            // 批量遍历所有样式，避免逐级遍历
            foreach (var kvp in styleToParagraphCount)
            {
                string styleName = kvp.Key;
                Style wordStyle = kvp.Value;

                // 查找使用该样式的代表段落
                Paragraph representativeParagraph = null;
                // Every key in the map came from this same list, so the search normally stops at
                // the paragraph that first supplied the name; each test is a COM call, so cost
                // grows with paragraphs times distinct styles.
                foreach (Paragraph para in validParagraphs)
                {
                    Style paraStyle = para.Range.Style as Style;
                    if (paraStyle != null && paraStyle.NameLocal == styleName)
                    {
                        representativeParagraph = para;
                        break;
                    }
                }

                if (representativeParagraph != null)
                {
                    // 只处理标准层级中的样式
                    string levelName = styleName;
                    // Array.Exists with an exact comparison keeps only the fixed levels; other
                    // names such as list or table styles get no entry in result.
                    if (Array.Exists(allLevels, level => level == levelName))
                    {
                        // 获取标准化后的行距参数
                        var (normalizedLineSpacing, normalizedLineSpacingRule) = GetNormalizedLineSpacing(wordStyle.ParagraphFormat);
                        
                        // 读取Word中的参数值
                        var styleParams = new AutoFormatHandler.ParagraphStyleParam
                        {
                            FontName = GetValidFontName(wordStyle.Font.Name),
                            FontSize = GetValidFontSize(wordStyle.Font.Size),
                            FontColor = GetFontColorString(wordStyle.Font),
                            Bold = IsBold(wordStyle.Font.Bold),
                            Italic = IsItalic(wordStyle.Font.Italic),
                            Alignment = GetAlignmentString(wordStyle.ParagraphFormat.Alignment),
                            FirstLineIndentChars = GetFirstLineIndentChars(wordStyle.ParagraphFormat, doc),
                            SpaceBefore = wordStyle.ParagraphFormat.SpaceBefore / 12, // 转换为行数
                            SpaceAfter = wordStyle.ParagraphFormat.SpaceAfter / 12,  // 转换为行数
                            LineSpacing = normalizedLineSpacing,
                            LineSpacingRule = normalizedLineSpacingRule
                        };

                        // Each level name is visited once because the outer loop runs over
                        // distinct names, so this assignment never overwrites an earlier level.
                        result[levelName] = styleParams;
                    }
                }
            }

            // The paragraph list is returned unfiltered, including paragraphs whose styles are not
            // in allLevels, so callers can reuse it without another GetValidParagraphs pass.
            return (result, validParagraphs);
        }

        /// <summary>
        /// 获取当前文档全局设置（页边距、页眉页脚等）
        /// </summary>
        public static AutoFormatHandler.GlobalSettings GetCurrentGlobalSettings(Document doc)
        {
            // A null document yields null rather than a settings object; callers that read fields
            // of the result must have a document first.
            if (doc == null)
                return null;

            // Margins and header/footer distances are read from the document-level PageSetup,
            // while header, footer and page-number state below is taken from the first section
            // only.
            PageSetup pageSetup = doc.PageSetup;
            Microsoft.Office.Interop.Word.Application wordApp = doc.Application;

            // 检查页眉页脚显示状态
            bool showHeader = false;
            bool showFooter = false;
            bool showPageNumber = false;
            // These defaults remain in the result when the footer has no page numbers or when
            // reading fails before they are assigned.
            string pageNumberPosition = "bottom-center"; // 默认值
            string pageNumberFormat = "arabic"; // 默认值

            try
            {
                // Word collections are 1-based, so Sections[1] is the first section; the Count
                // check avoids indexing an empty collection.
                if (doc.Sections.Count > 0)
                {
                    var firstSection = doc.Sections[1];
                    var header = firstSection.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary];
                    var footer = firstSection.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary];

                    // 检查是否显示页眉页脚
                    showHeader = pageSetup.HeaderDistance > 0;
                    showFooter = pageSetup.FooterDistance > 0;

                    // 检查是否显示页码
                    if (footer.PageNumbers.Count > 0)
                    {
                        showPageNumber = true;
                        
                        // 获取页码位置和格式
                        var pageNumber = footer.PageNumbers[1];
                        // The position always starts with "bottom-" because only the footer is
                        // examined; alignments other than left, center and right, such as inside
                        // or outside, are reported as center.
                        switch (pageNumber.Alignment)
                        {
                            case WdPageNumberAlignment.wdAlignPageNumberLeft:
                                pageNumberPosition = "bottom-left";
                                break;
                            case WdPageNumberAlignment.wdAlignPageNumberCenter:
                                pageNumberPosition = "bottom-center";
                                break;
                            case WdPageNumberAlignment.wdAlignPageNumberRight:
                                pageNumberPosition = "bottom-right";
                                break;
                            default:
                                pageNumberPosition = "bottom-center";
                                break;
                        }

                        // 获取页码格式
                        switch (footer.PageNumbers.NumberStyle)
                        {
                            case WdPageNumberStyle.wdPageNumberStyleArabic:
                                pageNumberFormat = "arabic";
                                break;
                            case WdPageNumberStyle.wdPageNumberStyleNumberInDash:
                                pageNumberFormat = "number-in-dash";
                                break;
                            case WdPageNumberStyle.wdPageNumberStyleLowercaseLetter:
                                pageNumberFormat = "lowercase-letter";
                                break;
                            case WdPageNumberStyle.wdPageNumberStyleUppercaseLetter:
                                pageNumberFormat = "uppercase-letter";
                                break;
                            case WdPageNumberStyle.wdPageNumberStyleLowercaseRoman:
                                pageNumberFormat = "lowercase-roman";
                                break;
                            case WdPageNumberStyle.wdPageNumberStyleUppercaseRoman:
                                pageNumberFormat = "uppercase-roman";
                                break;
                            default:
                                pageNumberFormat = "arabic";
                                break;
                        }
                    }
                    else
                    {
                        showPageNumber = false;
                    }
                }
            }
            catch
            {
                // 读取页眉页脚状态失败时视为不显示
                showHeader = false;
                showFooter = false;
                // Position and format are not reset here, so they keep either their defaults or
                // whatever was assigned before the exception.
                showPageNumber = false;
            }

            // Each distance is converted by Word's PointsToCentimeters and rounded to two
            // decimals, e.g. 72 pt becomes 2.54 cm. These reads sit outside the try block, so a
            // failure here propagates to the caller.
            return new AutoFormatHandler.GlobalSettings
            {
                topMarginCM = Math.Round((double)wordApp.PointsToCentimeters(pageSetup.TopMargin), 2),
                bottomMarginCM = Math.Round((double)wordApp.PointsToCentimeters(pageSetup.BottomMargin), 2),
                leftMarginCM = Math.Round((double)wordApp.PointsToCentimeters(pageSetup.LeftMargin), 2),
                rightMarginCM = Math.Round((double)wordApp.PointsToCentimeters(pageSetup.RightMargin), 2),
                headerCM = Math.Round((double)wordApp.PointsToCentimeters(pageSetup.HeaderDistance), 2),
                footerCM = Math.Round((double)wordApp.PointsToCentimeters(pageSetup.FooterDistance), 2),
                showHeader = showHeader,
                showFooter = showFooter,
                showPageNumber = showPageNumber,
                pageNumber = new AutoFormatHandler.PageNumberSetting
                {
                    position = pageNumberPosition,
                    format = pageNumberFormat
                }
            };
        }

        /// <summary>
        /// 获取段落对齐方式对应的字符串
        /// </summary>
        private static string GetAlignmentString(WdParagraphAlignment alignment)
        {
            // Any alignment without its own case, such as distributed, is reported as "justify",
            // which is also what ApplyStyleToWordStyle uses for unknown strings, so such values
            // round-trip as justified.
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
                    return "justify";
            }
        }

        /// <summary>
        /// 获取首行缩进字符数
        /// </summary>
        private static float GetFirstLineIndentChars(Paragraph para, Document doc)
        {
            // 简化处理：按固定字号换算字符数
            if (para.FirstLineIndent <= 0)
                return 0;

            // 假设12磅为1字符（小四号字体）
            float charSize = 12; // 小四号字体默认值
            // Zero and negative (hanging) indents both give 0; otherwise points are divided by a
            // fixed 12-point character, so a 24 pt indent reads as 2 characters regardless of the
            // real font size.
            return para.FirstLineIndent / charSize;
        }

        /// <summary>
        /// Same conversion as the Paragraph overload but reads the style's ParagraphFormat;
        /// GetCurrentStylesByLevel calls this one. ApplyStyleToWordStyle multiplies by 12 again, so
        /// 2 characters round-trip to 24 pt.
        /// </summary>
        private static float GetFirstLineIndentChars(ParagraphFormat paraFormat, Document doc)
        {
            // 简化处理：按固定字号换算字符数
            if (paraFormat.FirstLineIndent <= 0)
                return 0;

            // 假设12磅为1字符（小四号字体）
            float charSize = 12; // 小四号字体默认值
            return paraFormat.FirstLineIndent / charSize;
        }
        
        /// <summary>
        /// 将Word的行距参数映射到标准化的前端参数
        /// </summary>
        private static (float lineSpacing, string lineSpacingRule) GetNormalizedLineSpacing(ParagraphFormat paraFormat)
        {
            // Both the rule and the raw LineSpacing value are read because the meaning of
            // LineSpacing depends on the rule.
            var wordRule = paraFormat.LineSpacingRule;
            float wordLineSpacing = paraFormat.LineSpacing;
            
            // 映射到前端标准化的参数
            switch (wordRule)
            {
                // For the single, 1.5 and double rules the stored LineSpacing value is ignored and
                // the fixed multiple is returned.
                case WdLineSpacing.wdLineSpaceSingle:
                    return (1.0f, "multiple");
                case WdLineSpacing.wdLineSpace1pt5:
                    return (1.5f, "multiple");
                case WdLineSpacing.wdLineSpaceDouble:
                    return (2.0f, "multiple");
                case WdLineSpacing.wdLineSpaceMultiple:
                    // With the multiple rule Word stores the spacing in points where 12 equals one
                    // line, so 18 becomes 1.5 and 24 becomes 2; a zero or negative value falls
                    // back to 1.5.
                    return (wordLineSpacing > 0 ? wordLineSpacing / 12 : 1.5f, "multiple");
                case WdLineSpacing.wdLineSpaceAtLeast:
                case WdLineSpacing.wdLineSpaceExactly:
                    // At-least and exact spacing are both reported with the rule "exactly" and the
                    // raw point value, e.g. 20 pt gives (20, "exactly"); a non-positive value
                    // gives 12.
                    return (wordLineSpacing > 0 ? wordLineSpacing : 12, "exactly");
                default:
                    // Any rule value not covered above is reported as a 1.5 line multiple.
                    return (1.5f, "multiple"); // 默认1.5倍行距
            }
        }

        /// <summary>
        /// 确保字体名称有效
        /// </summary>
        private static string GetValidFontName(string fontName)
        {
            // Null, empty and the placeholder names "Normal" and "默认" are replaced with 宋体; any
            // other string, even one naming a font that is not installed, passes through
            // unchanged.
            if (string.IsNullOrEmpty(fontName) || fontName == "Normal" || fontName == "默认")
                return "宋体"; // 默认字体

            return fontName;
        }
        
        /// <summary>
        /// 确保字体颜色值有效
        /// </summary>
        private static string GetValidFontColor(string fontColor)
        {
            // Null or empty colors become black before any parsing is attempted.
            if (string.IsNullOrEmpty(fontColor))
                return "RGB(0,0,0)"; // 默认黑色
                
            // 检查是否为有效的RGB格式
            if (fontColor.StartsWith("RGB(") && fontColor.EndsWith(")"))
            {
                // 解析RGB值
                var match = System.Text.RegularExpressions.Regex.Match(fontColor, @"RGB\((\d+),(\d+),(\d+)\)");
                // The pattern allows no spaces, so "RGB(255,0,0)" passes while "RGB(255, 0, 0)"
                // fails the match and falls through to black.
                if (match.Success)
                {
                    int r = int.Parse(match.Groups[1].Value);
                    int g = int.Parse(match.Groups[2].Value);
                    int b = int.Parse(match.Groups[3].Value);
                    
                    // 确保RGB值在有效范围内
                    if (r >= 0 && r <= 255 && g >= 0 && g <= 255 && b >= 0 && b <= 255)
                    {
                        // The original string is returned unchanged only when all three components
                        // are within 0 to 255; "RGB(300,0,0)" matches the pattern but fails this
                        // range test and becomes black.
                        return fontColor;
                    }
                }
            }
            
            return "RGB(0,0,0)"; // 默认黑色
        }
        
        /// <summary>
        /// 确保字体大小值有效
        /// </summary>
        private static float GetValidFontSize(float fontSize)
        {
            // Zero and negative sizes fall back to 12 pt; any positive value, including fractional
            // sizes such as 10.5, is kept as given.
            if (fontSize <= 0 || fontSize == -1)
                return 12f; // 默认12磅（小四号）
                
            return fontSize;
        }

        /// <summary>
        /// 确保粗体值有效
        /// </summary>
        private static bool IsBold(int boldValue)
        {
            // COM booleans arrive as -1 for true, so both -1 and 1 count as bold; every other
            // value, including 0, is treated as not bold.
            return boldValue == 1 || boldValue == -1; // 1或-1均视为粗体
        }

        /// <summary>
        /// 确保斜体值有效
        /// </summary>
        private static bool IsItalic(int italicValue)
        {
            // Same rule as IsBold: -1 and 1 mean italic, anything else means not italic.
            return italicValue == 1 || italicValue == -1; // 1或-1均视为斜体
        }

        /// <summary>
        /// 获取字体颜色字符串
        /// </summary>
        public static string GetFontColorString(Font font)
        {
            try
            {
                // WdColor is an enum, so the cast yields the packed integer Word uses, which can
                // be negative for special values such as the automatic color.
                int colorValue = (int)font.Color;

                // 如果颜色为自动颜色，直接返回黑色
                if (colorValue == -16777216)
                    return "RGB(0,0,0)";

                // 提取RGB分量，注意Word的颜色顺序是BGR
                int red = colorValue & 0xFF;           // 提取红色分量（最低8位）
                int green = (colorValue >> 8) & 0xFF;  // 提取绿色分量（中间8位）
                int blue = (colorValue >> 16) & 0xFF;  // 提取蓝色分量（最高8位）

                return $"RGB({red},{green},{blue})";
            }
            catch
            {
                // Any failure while reading the color, such as a COM error, yields black instead
                // of propagating.
                return "RGB(0,0,0)"; // 默认黑色
            }
        }
        
        /// <summary>
        /// 确保行距值有效
        /// </summary>
        private static float GetValidLineSpacing(ParagraphFormat paraFormat)
        {
            // Uses the same rule-to-number mapping as GetNormalizedLineSpacing but returns only
            // the number, so a multiple of 1.5 and an exact value of 1.5 pt cannot be told apart
            // from the result.
            var wordRule = paraFormat.LineSpacingRule;
            float wordLineSpacing = paraFormat.LineSpacing;

            switch (wordRule)
            {
                case WdLineSpacing.wdLineSpaceSingle:
                    return 1.0f;
                case WdLineSpacing.wdLineSpace1pt5:
                    return 1.5f;
                case WdLineSpacing.wdLineSpaceDouble:
                    return 2.0f;
                case WdLineSpacing.wdLineSpaceMultiple:
                    return wordLineSpacing > 0 ? wordLineSpacing / 12 : 1.5f;
                case WdLineSpacing.wdLineSpaceAtLeast:
                case WdLineSpacing.wdLineSpaceExactly:
                    return wordLineSpacing > 0 ? wordLineSpacing : 12;
                default:
                    return 1.5f; // 默认1.5倍行距
            }
        }

        /// <summary>
        /// 显示样式参数调整面板
        /// </summary>
        public static System.Windows.Forms.UserControl ShowStyleTuningPane()
        {
            // 加载本地HTML文件
            string htmlFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "StyleTuning.html");
            Uri startupUri = new Uri(htmlFilePath);
            // The panel loads StyleTuning.html from the WordHtml folder under the application base
            // directory, so that file must ship next to the binaries.
            var control = new WebViewUserControl(startupUri.AbsoluteUri)
            {
                Text = "样式参数调整"
            };

            // 注册消息处理程序
            control.RegisterHandler(async (action, payload, id) =>
            {
                // Each message from the page carries an action name and a JSON payload; the
                // returned JToken is the reply the control sends back for that message.
                switch (action)
                {
                    case "GetTuningData":
                        // The tuning-data and locate handlers run directly on the callback's
                        // thread, while the two apply handlers marshal their work onto the STA
                        // thread.
                        return await HandleGetTuningData();

                    case "LocateToParagraph":
                        return await HandleLocateToParagraph(payload);

                    case "ApplyStyleToLevel":
                        return await HandleApplyStyleToLevel(payload);

                    case "ApplyGlobalSettings":
                        return await HandleApplyGlobalSettings(payload);

                    case "SaveToCustomStyleGroupWithName":
                        return await HandleSaveToCustomStyleGroupWithName(payload);

                    default:
                        // An unrecognized action raises an exception whose message includes the
                        // action name instead of returning a JSON reply.
                        throw new Exception($"未知操作: {action}");
                }
            });

            // 注册WebView2准备就绪后的回调
            control.AddOnReadyActionAsync(async web =>
            {
            });

            control.SetOnClosingCallback(webview =>
            {
            });

            return control;
        }

        /// <summary>
        /// 处理获取调整数据请求
        /// </summary>
        private static async Task<JToken> HandleGetTuningData()
        {
            try
            {
                // Word is reached through the WordHandler singleton; a null handler or a null
                // wordApp both produce the same "not detected" reply.
                var wordHandler = WordHandler.Instance;
                var wordApp = wordHandler?.wordApp;

                if (wordApp == null)
                    return JToken.FromObject(new { success = false, message = "未检测到 Word 应用程序。" });

                var doc = wordApp.ActiveDocument;
                if (doc == null)
                    return JToken.FromObject(new { success = false, message = "未检测到活动文档。" });

                // 使用GetCurrentStylesByLevel函数获取样式数据
                var (stylesByLevel, validParagraphs) = GetCurrentStylesByLevel(doc);
                
                // 构建样式列表
                var validStyles = new List<object>();

                // A document using one style name or none is rejected with a message asking the
                // user to apply a style group first.
                if (!HasMultipleStyles(doc))
                    return JToken.FromObject(new { success = false, message = "文档没有检测到有效的样式结构，请先应用样式组。" });

                // 获取所有唯一的样式
                var uniqueStyles = new Dictionary<string, Style>();
                // Repeats the distinct-name collection from GetCurrentStylesByLevel, keeping the
                // first Style object seen for each name.
                foreach (Paragraph para in validParagraphs)
                {
                    Style wordStyle = para.Range.Style as Style;
                    if (wordStyle != null)
                    {
                        string styleName = wordStyle.NameLocal;
                        if (!uniqueStyles.ContainsKey(styleName))
                        {
                            uniqueStyles[styleName] = wordStyle;
                        }
                    }
                }

                // PRD中定义的有效样式层级
                string[] allLevels = { "标题", "副标题", "标题 1", "标题 2", "标题 3", "标题 4", "标题 5", "标题 6", "标题 7", "正文" };
                var customSortedStyles = new List<object>();

                // 查找"正文"样式，稍后单独处理
                object normalStyle = null;

                foreach (var styleInfo in uniqueStyles)
                {
                    string styleName = styleInfo.Key;
                    Style wordStyle = styleInfo.Value;

                    // 查找使用该样式的代表段落
                    Paragraph representativeParagraph = null;
                    foreach (Paragraph para in validParagraphs)
                    {
                        Style paraStyle = para.Range.Style as Style;
                        if (paraStyle != null && paraStyle.NameLocal == styleName)
                        {
                            representativeParagraph = para;
                            break;
                        }
                    }

                    if (representativeParagraph != null)
                    {
                        // 只处理标准层级中的样式
                        string levelName = styleName;
                        // The same exact-name filter as in GetCurrentStylesByLevel, so only names
                        // that also have an entry in stylesByLevel can pass the check below.
                        if (Array.Exists(allLevels, level => level == levelName))
                        {
                            // paraIndex is the representative paragraph's character offset
                            // integer-divided by 1024, not a paragraph number; an offset of 3000
                            // gives 2.
                            int paraIndex = representativeParagraph.Range.Start / 1024; // 估计段落位置
                            string text = representativeParagraph.Range.Text.Trim();
                            // Preview text is the trimmed paragraph, cut to its first 12
                            // characters plus "..." when longer: a 20-character paragraph shows 12
                            // characters and the ellipsis, while 12 or fewer are shown whole.
                            string church = text.Length > 12 ? text.Substring(0, 12) + "..." : text;

                            // Guards the indexer below; an entry is missing only if the two scans
                            // disagreed about a style name.
                            if (stylesByLevel.ContainsKey(levelName))
                            {
                                // JToken.FromObject serializes this anonymous object with its
                                // property names as written, so renaming any of them changes the
                                // JSON the page receives.
                                var styleItem = new
                                {
                                    level = levelName,
                                    church = church,
                                    paraIndex = paraIndex,
                                    styleParams = stylesByLevel[levelName],
                                    styleName = styleName  // 添加实际样式名称，便于定位
                                };

                                // The 正文 entry is held back instead of being added in scan order.
                                if (levelName == "正文")
                                {
                                    normalStyle = styleItem;
                                }
                                else
                                {
                                    customSortedStyles.Add(styleItem);
                                }
                            }
                        }
                    }
                }

                // 将"正文"样式放到最后
                if (normalStyle != null)
                {
                    // Appending here keeps 正文 as the last item in the list no matter where its
                    // first paragraph appears in the document.
                    customSortedStyles.Add(normalStyle);
                }

                validStyles = customSortedStyles;

                // 获取当前全局设置
                var globalSettings = GetCurrentGlobalSettings(doc);

                // 返回数据（页边距和页眉页脚设置）
                return JToken.FromObject(new
                {
                    success = true,
                    validStyles = validStyles,
                    globalSettings = globalSettings, // 返回当前页边距和页眉页脚设置
                    hasValidStyles = validStyles.Count > 0
                });
            }
            catch (Exception ex)
            {
                // Any exception, including COM failures, is reported as success false with the
                // exception message for the page to display.
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 处理定位到段落请求
        /// </summary>
        private static async Task<JToken> HandleLocateToParagraph(JToken payload)
        {
            try
            {
                // Value<string> gives null when styleName is absent, and Array.Exists then finds
                // no match, so a missing name is rejected with the unsupported-style message.
                string styleName = payload.Value<string>("styleName");

                // 检查是否为有效样式名
                string[] allLevels = { "标题", "副标题", "标题 1", "标题 2", "标题 3", "标题 4", "标题 5", "标题 6", "标题 7", "正文" };
                if (!Array.Exists(allLevels, level => level == styleName))
                {
                    return JToken.FromObject(new { success = false, message = $"不支持的样式类型：{styleName}" });
                }

                var wordHandler = WordHandler.Instance;
                var wordApp = wordHandler?.wordApp;

                if (wordApp == null)
                    return JToken.FromObject(new { success = false, message = "未检测到 Word 应用程序。" });

                var doc = wordApp.ActiveDocument;
                if (doc == null)
                    return JToken.FromObject(new { success = false });

                // 使用GetCurrentStylesByLevel函数获取有效段落
                var (_, validParagraphs) = GetCurrentStylesByLevel(doc);

                // 查找使用该样式的第一个段落（样式名称完全匹配）
                foreach (Paragraph para in validParagraphs)
                {
                    Style paraStyle = para.Range.Style as Style;
                    // The first paragraph in document order whose style local name matches exactly
                    // is chosen.
                    if (paraStyle != null && paraStyle.NameLocal == styleName)
                    {
                        // 选择该段落
                        para.Range.Select();
                        return JToken.FromObject(new { success = true });
                    }
                }

                // 如果没找到使用该样式的段落
                return JToken.FromObject(new { success = false });
            }
            catch
            {
                // Any exception, such as a COM failure while selecting, gives a bare failure with
                // no message.
                return JToken.FromObject(new { success = false });
            }
        }

        /// <summary>
        /// 处理应用样式调整请求
        /// </summary>
        private static Task<JToken> HandleApplyStyleToLevel(JToken payload)
        {
            // 使用STA线程执行Word操作
            return Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                // The delegate runs through WordStaHandler.InvokeOnSTAAsync, whose task carries
                // the JToken result back to the message dispatcher; the payload is captured
                // unchanged.
                return HandleApplyStyleToLevelOnSta(payload);
            });
        }

        /// <summary>
        /// 将调整应用到Word样式
        /// </summary>
        private static void ApplyStyleToWordStyle(Style wordStyle, AutoFormatHandler.ParagraphStyleParam styleParams, Document doc)
        {
            // 设置字体参数
            wordStyle.Font.Name = styleParams.FontName;
            // Values are written in the inverse units of GetCurrentStylesByLevel: characters and
            // lines multiplied by 12 become points, and booleans become Word integers.
            wordStyle.Font.Size = styleParams.FontSize;
            // Bold and italic are written as 1 or 0; IsBold and IsItalic accept 1 when the style
            // is read back.
            wordStyle.Font.Bold = styleParams.Bold ? (int)1 : (int)0;
            wordStyle.Font.Italic = styleParams.Italic ? (int)1 : (int)0;

            // 设置段落参数
            switch (styleParams.Alignment)
            {
                // Alignment strings are matched case-sensitively; any other string, including
                // null, falls to the default and becomes justified.
                case "left":
                    wordStyle.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphLeft;
                    break;
                case "center":
                    wordStyle.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphCenter;
                    break;
                case "right":
                    wordStyle.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphRight;
                    break;
                case "justify":
                    wordStyle.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphJustify;
                    break;
                default:
                    wordStyle.ParagraphFormat.Alignment = WdParagraphAlignment.wdAlignParagraphJustify;
                    break;
            }

            // 设置首行缩进（字符数转换为磅值）
            if (styleParams.FirstLineIndentChars > 0)
            {
                // 简化处理：按固定字号把字符数换算为磅值
                float charSize = 12; // 小四号字体默认值
                // Characters become points at a fixed 12 pt each: 2 characters gives a 24 pt
                // first-line indent. Zero and negative values take the else branch and clear the
                // indent.
                wordStyle.ParagraphFormat.FirstLineIndent = styleParams.FirstLineIndentChars * charSize;
            }
            else
            {
                wordStyle.ParagraphFormat.FirstLineIndent = 0;
            }

            // 设置段前段后间距（磅值）
            wordStyle.ParagraphFormat.SpaceBefore = styleParams.SpaceBefore * 12;   // 行数转换为磅值
            // Lines become points at 12 pt per line: 0.5 lines before a paragraph gives 6 pt, the
            // inverse of the division done when reading.
            wordStyle.ParagraphFormat.SpaceAfter = styleParams.SpaceAfter * 12;    // 行数转换为磅值

            // 设置行距（根据前端传递的LineSpacingRule参数）
            switch (styleParams.LineSpacingRule)
            {
                // A multiple of 1.5 is stored as 18 with the multiple rule, which Word shows as
                // 1.5 lines; GetNormalizedLineSpacing divides by 12 to read it back.
                case "multiple":
                    wordStyle.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceMultiple;
                    wordStyle.ParagraphFormat.LineSpacing = styleParams.LineSpacing * 12;
                    break;
                case "exactly":
                    wordStyle.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceExactly;
                    wordStyle.ParagraphFormat.LineSpacing = styleParams.LineSpacing * 12;
                    break;
                default:
                    // A missing or unknown rule string is treated the same as "multiple".
                    wordStyle.ParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpaceMultiple;
                    wordStyle.ParagraphFormat.LineSpacing = styleParams.LineSpacing * 12; // 默认为多倍行距
                    break;
            }
        }

        /// <summary>
        /// 处理应用页面设置请求（简化版）
        /// 页眉页脚显示状态跟随文档划分，自动检测并应用
        /// </summary>
        private static Task<JToken> HandleApplyGlobalSettings(JToken payload)
        {
            // 使用STA线程执行Word操作
            return Miravik.Common.WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                // The same STA pattern as HandleApplyStyleToLevel; the JToken built on the STA
                // thread becomes the task's result.
                return HandleApplyGlobalSettingsOnSta(payload);
            });
        }

        /// <summary>
        /// 在STA线程中实际执行应用页面设置（简化版）
        /// 页眉页脚显示状态跟随文档划分，自动检测并应用
        /// </summary>
        private static JToken HandleApplyGlobalSettingsOnSta(JToken payload)
        {
            try
            {
                // Newtonsoft maps the payload's globalSettings object onto GlobalSettings; if the
                // key is missing, indexing gives null and the call throws, which the outer catch
                // turns into an error dialog.
                var globalSettings = payload["globalSettings"].ToObject<AutoFormatHandler.GlobalSettings>();

                // 获取文档
                var wordHandler = WordHandler.Instance;
                var wordApp = wordHandler?.wordApp;

                if (wordApp == null)
                {
                    // Failures here are shown to the user in a dialog as well as returned in the
                    // JSON reply.
                    InfoBox.ShowError("未检测到 Word 应用程序。");
                    return JToken.FromObject(new { success = false, message = "未检测到 Word 应用程序。" });
                }

                var doc = wordApp.ActiveDocument;
                if (doc == null)
                {
                    // No document gives a bare failure with no dialog.
                    return JToken.FromObject(new { success = false });
                }

                // 检查文档保护
                if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                {
                    // Any protection type other than none stops the operation before anything is
                    // changed.
                    InfoBox.ShowWarning("文档受保护，无法调整页面样式。");
                    return JToken.FromObject(new { success = false, message = "文档受保护，无法调整页面样式。" });
                }

                var app = doc.Application;

                // 将所有应用修改封装到单次可撤销记录中
                var undoRecord = app.UndoRecord;
                // Tracks whether StartCustomRecord succeeded, so EndCustomRecord in the finally
                // block is only called when a record is open.
                var recordStarted = false;
                // Defaults to true so that, if reading the current value fails, the finally block
                // turns screen updating back on instead of leaving it off.
                bool originalScreenUpdating = true;

                try
                {
                    // 禁用屏幕刷新，显著提升批量操作速度
                    try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                    // Order matters: the original ScreenUpdating is saved before it is turned off,
                    // and the undo record opens before any edit so every change below lands in one
                    // undo step. Each call has its own try so one failure does not block the
                    // others.
                    try { undoRecord.StartCustomRecord("调整页面样式"); recordStarted = true; } catch { }
                    try { app.ScreenUpdating = false; } catch { }

                    // 应用页边距和页眉页脚设置（所有节）
                    if (doc.Sections.Count > 0)
                    {
                        // Every section gets the same margins and header/footer settings, so
                        // per-section differences in the document are replaced by the single
                        // values from the panel.
                        foreach (Section section in doc.Sections)
                        {
                            PageSetup sectionPageSetup = section.PageSetup;
                            // Only the primary header and footer are touched; first-page and
                            // even-page variants keep their content and page numbers.
                            var header = section.Headers[WdHeaderFooterIndex.wdHeaderFooterPrimary];
                            var footer = section.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary];

                            // 应用页边距
                            sectionPageSetup.TopMargin = app.CentimetersToPoints((float)globalSettings.topMarginCM);
                            sectionPageSetup.BottomMargin = app.CentimetersToPoints((float)globalSettings.bottomMarginCM);
                            sectionPageSetup.LeftMargin = app.CentimetersToPoints((float)globalSettings.leftMarginCM);
                            sectionPageSetup.RightMargin = app.CentimetersToPoints((float)globalSettings.rightMarginCM);

                            // 页眉页脚显示状态跟随文档划分，直接应用前端设置
                            if (globalSettings.showHeader)
                            {
                                // 显示页眉
                                sectionPageSetup.HeaderDistance = app.CentimetersToPoints((float)globalSettings.headerCM);
                            }
                            else
                            {
                                // 不显示页眉：清除页眉内容并设置距离为0
                                try
                                {
                                    // Text is cleared first and the range then deleted, passing
                                    // Type.Missing for the optional Unit and Count arguments of
                                    // the COM call.
                                    header.Range.Text = "";
                                    object missing = Type.Missing;
                                    header.Range.Delete(ref missing, ref missing);
                                }
                                catch
                                {
                                    // 如果删除页眉内容失败，尝试清除文本
                                    header.Range.Text = "";
                                }
                                // A zero distance is what GetCurrentGlobalSettings reads back as a
                                // hidden header.
                                sectionPageSetup.HeaderDistance = 0f;
                            }

                            if (globalSettings.showFooter)
                            {
                                // 显示页脚
                                sectionPageSetup.FooterDistance = app.CentimetersToPoints((float)globalSettings.footerCM);
                            }
                            else
                            {
                                // 不显示页脚：清除页脚内容并设置距离为0
                                try
                                {
                                    footer.Range.Text = "";
                                    object missing = Type.Missing;
                                    footer.Range.Delete(ref missing, ref missing);
                                }
                                catch
                                {
                                    // 如果删除页脚内容失败，尝试清除文本
                                    footer.Range.Text = "";
                                }
                                // As with the header, a zero distance is later read back as a
                                // hidden footer.
                                sectionPageSetup.FooterDistance = 0f;
                            }

                            // 处理页码设置
                            if (globalSettings.showPageNumber)
                            {
                                // 页码在页脚中显示，即使不显示页脚也需要启用页脚区域
                                if (!globalSettings.showFooter)
                                {
                                    // 如果不显示页脚，但需要显示页码，则临时启用页脚区域
                                    sectionPageSetup.FooterDistance = app.CentimetersToPoints((float)globalSettings.footerCM);
                                    // The footer distance set to 0 just above is overwritten with
                                    // footerCM, because page numbers live in the footer; its
                                    // content was already cleared, so afterwards it holds only the
                                    // new page number.
                                    footer = section.Footers[WdHeaderFooterIndex.wdHeaderFooterPrimary];
                                }

                                // 删除页脚中已有的所有页码
                                if (footer.PageNumbers.Count > 0)
                                {
                                    // 禁用重新开始编号，删除页码
                                    footer.PageNumbers.RestartNumberingAtSection = false;
                                    
                                    // 删除页脚中所有页码（从后往前删除，避免索引问题）
                                    for (int i = footer.PageNumbers.Count; i >= 1; i--)
                                    {
                                        // Deleting from the last index down keeps the remaining
                                        // indices valid: with three page numbers the loop deletes
                                        // 3, then 2, then 1.
                                        footer.PageNumbers[i].Delete();
                                    }
                                }

                                // 转换页码位置
                                WdPageNumberAlignment alignment;
                                // Only "bottom-left" and "bottom-right" have cases; every other
                                // string, including null, places the number in the center.
                                switch (globalSettings.pageNumber.position)
                                {
                                    case "bottom-left":
                                        alignment = WdPageNumberAlignment.wdAlignPageNumberLeft;
                                        break;
                                    case "bottom-right":
                                        alignment = WdPageNumberAlignment.wdAlignPageNumberRight;
                                        break;
                                    default: // "bottom-center"
                                        alignment = WdPageNumberAlignment.wdAlignPageNumberCenter;
                                        break;
                                }

                                // 转换页码格式
                                WdPageNumberStyle pageNumberStyle;
                                // These strings are the same ones GetCurrentGlobalSettings
                                // produces, so settings read from a document can be applied back
                                // unchanged; an unknown string gives Arabic numerals.
                                switch (globalSettings.pageNumber.format)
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
                                    default: // "arabic"
                                        pageNumberStyle = WdPageNumberStyle.wdPageNumberStyleArabic;
                                        break;
                                }

                                // 设置页码格式（必须在添加页码之前设置）
                                footer.PageNumbers.NumberStyle = pageNumberStyle;

                                // 添加新页码到页脚
                                footer.PageNumbers.Add(alignment);
                            }
                            else
                            {
                                // 不显示页码：删除页脚中已有的所有页码
                                if (footer.PageNumbers.Count > 0)
                                {
                                    // 禁用重新开始编号，删除页码
                                    footer.PageNumbers.RestartNumberingAtSection = false;
                                    
                                    // 删除页脚中所有页码（从后往前删除，避免索引问题）
                                    for (int i = footer.PageNumbers.Count; i >= 1; i--)
                                    {
                                        // Same backward deletion as above, used here when page
                                        // numbers are turned off.
                                        footer.PageNumbers[i].Delete();
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // 恢复屏幕刷新并结束撤销记录
                    try { app.ScreenUpdating = originalScreenUpdating; } catch { }
                    // EndCustomRecord is only attempted when a record was opened, and its own
                    // failure is ignored so the finally block cannot throw.
                    if (recordStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                }

                // The confirmation dialog is reached only when the whole section loop completed
                // without an exception.
                InfoBox.ShowInfo("页面设置已应用");

                return JToken.FromObject(new { success = true });
            }
            catch (Exception ex)
            {
                // Changes made before the exception stay in the document, grouped in the custom
                // undo record that the finally block closed; the reply carries no message, only
                // the dialog shows it.
                InfoBox.ShowError($"应用页面设置失败：{ex.Message}");
                return JToken.FromObject(new { success = false });
            }
        }

        /// <summary>
        /// 处理保存自定义样式组请求
        /// </summary>
        private static async Task<JToken> HandleSaveToCustomStyleGroupWithName(JToken payload)
        {
            try
            {
                // 从payload中获取样式组名称
                string styleGroupName = payload.Value<string>("styleGroupName");

                // 验证样式组名称
                if (string.IsNullOrWhiteSpace(styleGroupName))
                {
                    // Whitespace-only names are refused before Word is touched.
                    InfoBox.ShowWarning("样式组名称不能为空");
                    return JToken.FromObject(new { success = false, message = "样式组名称不能为空" });
                }

                // 获取当前文档中已调整的样式数据
                var wordHandler = WordHandler.Instance;
                var wordApp = wordHandler?.wordApp;

                if (wordApp == null)
                {
                    InfoBox.ShowError("未检测到 Word 应用程序。");
                    return JToken.FromObject(new { success = false, message = "未检测到 Word 应用程序。" });
                }

                var doc = wordApp.ActiveDocument;
                if (doc == null)
                {
                    InfoBox.ShowError("未检测到活动文档。");
                    return JToken.FromObject(new { success = false, message = "未检测到活动文档。" });
                }

                // 使用GetCurrentStylesByLevel函数获取最新的样式数据
                var (currentStyles, _) = GetCurrentStylesByLevel(doc);
                
                // 获取当前全局设置
                var currentGlobalSettings = GetCurrentGlobalSettings(doc);

                // An empty dictionary means none of the document's style names matched the fixed
                // levels.
                if (currentStyles == null || currentStyles.Count == 0)
                {
                    InfoBox.ShowError("未检测到有效的样式结构。");
                    return JToken.FromObject(new { success = false, message = "未检测到有效的样式结构。" });
                }

                // 构建要保存的样式数据结构，包含当前样式数据和全局设置
                var styleGroupData = new AutoFormatHandler.TemplateParams
                {
                    globalSettings = new AutoFormatHandler.GlobalSettings
                    {
                        topMarginCM = currentGlobalSettings.topMarginCM,
                        bottomMarginCM = currentGlobalSettings.bottomMarginCM,
                        leftMarginCM = currentGlobalSettings.leftMarginCM,
                        rightMarginCM = currentGlobalSettings.rightMarginCM,
                        headerCM = currentGlobalSettings.headerCM,
                        footerCM = currentGlobalSettings.footerCM,
                        showHeader = currentGlobalSettings.showHeader,
                        showFooter = currentGlobalSettings.showFooter,
                        showPageNumber = currentGlobalSettings.showPageNumber,
                        pageNumber = new AutoFormatHandler.PageNumberSetting
                        {
                            position = currentGlobalSettings.pageNumber.position,
                            format = currentGlobalSettings.pageNumber.format
                        }
                    },
                    styles = new Dictionary<string, AutoFormatHandler.ParagraphStyleParam>()
                };

                // 从当前样式数据中提取PRD定义的标准层级样式
                string[] standardLevels = { "标题", "副标题", "标题 1", "标题 2", "标题 3", "标题 4", "标题 5", "标题 6", "标题 7", "正文" };
                // Collects every level except 正文, which is held in normalStyle so it can be
                // inserted after the others.
                Dictionary<string, AutoFormatHandler.ParagraphStyleParam> allStyles = 
                    new Dictionary<string, AutoFormatHandler.ParagraphStyleParam>();
                AutoFormatHandler.ParagraphStyleParam normalStyle = null;

                // 遍历所有样式，只保留标准层级中的样式
                foreach (var style in currentStyles)
                {
                    if (Array.Exists(standardLevels, level => level == style.Key))
                    {
                        // Every field is copied into a new object, so the saved group does not
                        // share parameter instances with currentStyles.
                        var styleParams = new AutoFormatHandler.ParagraphStyleParam
                        {
                            FontName = style.Value.FontName,
                            FontSize = style.Value.FontSize,
                            FontColor = style.Value.FontColor,
                            Bold = style.Value.Bold,
                            Italic = style.Value.Italic,
                            Alignment = style.Value.Alignment,
                            FirstLineIndentChars = style.Value.FirstLineIndentChars,
                            SpaceBefore = style.Value.SpaceBefore,
                            SpaceAfter = style.Value.SpaceAfter,
                            LineSpacing = style.Value.LineSpacing,
                            LineSpacingRule = style.Value.LineSpacingRule
                        };

                        if (style.Key == "正文")
                        {
                            normalStyle = styleParams;
                        }
                        else
                        {
                            allStyles[style.Key] = styleParams;
                        }
                    }
                }

                // 先添加除"正文"外的样式
                foreach (var style in allStyles)
                {
                    // The non-正文 levels are inserted first, then 正文 is added after them.
                    styleGroupData.styles[style.Key] = style.Value;
                }

                // "正文"样式最后添加
                if (normalStyle != null)
                {
                    styleGroupData.styles["正文"] = normalStyle;
                }

                // 检查样式组名称是否已存在
                var existingCustomTemplates = AutoFormatHandler.GetCustomTemplates();
                // The duplicate check runs after the data is built; an existing name is refused
                // here because SaveCustomStyleGroupToJson itself would overwrite that key without
                // asking.
                if (existingCustomTemplates.ContainsKey(styleGroupName))
                {
                    InfoBox.ShowWarning($"已存在样式组：{styleGroupName}");
                    
                    return JToken.FromObject(new { success = false, message = "已存在样式组" });
                }

                // 保存为自定义样式组，使用用户指定的名称
                SaveCustomStyleGroupToJson(styleGroupName, styleGroupData);

                InfoBox.ShowInfo($"已保存为自定义样式组：{styleGroupName}");

                return JToken.FromObject(new { success = true, message = $"已保存为自定义样式组：{styleGroupName}" });
            }
            catch (Exception ex)
            {
                InfoBox.ShowError($"保存样式组失败：{ex.Message}");
                // Unlike most failures in this method, this reply includes the exception message
                // as well as showing a dialog.
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }
        /// <summary>
        /// 将前端发送的样式数据转换为TemplateParams格式
        /// 注意：现在前端直接发送与TemplateParams完全兼容的JSON格式
        /// </summary>
        public static AutoFormatHandler.TemplateParams ConvertFrontendDataToTemplateParams(JToken templateData)
        {
            // Builds TemplateParams from a JSON object with optional globalSettings and styles
            // sections; a missing section leaves globalSettings unset or styles empty instead of
            // failing.
            try
            {
                // 创建TemplateParams对象
                var templateParams = new AutoFormatHandler.TemplateParams();

                // 读取全局设置（如果前端发送了）
                if (templateData["globalSettings"] != null)
                {
                    // Each centimetre value is read as float and rounded to two decimals, e.g.
                    // 2.5400001 becomes 2.54; pageNumber must be present as an object for its
                    // fields to be read.
                    var gs = templateData["globalSettings"];
                    templateParams.globalSettings = new AutoFormatHandler.GlobalSettings
                    {
                        topMarginCM = Math.Round((double)gs.Value<float>("topMarginCM"), 2),
                        bottomMarginCM = Math.Round((double)gs.Value<float>("bottomMarginCM"), 2),
                        leftMarginCM = Math.Round((double)gs.Value<float>("leftMarginCM"), 2),
                        rightMarginCM = Math.Round((double)gs.Value<float>("rightMarginCM"), 2),
                        headerCM = Math.Round((double)gs.Value<float>("headerCM"), 2),
                        footerCM = Math.Round((double)gs.Value<float>("footerCM"), 2),
                        showHeader = gs.Value<bool>("showHeader"),
                        showFooter = gs.Value<bool>("showFooter"),
                        showPageNumber = gs.Value<bool>("showPageNumber"),
                        pageNumber = new AutoFormatHandler.PageNumberSetting
                        {
                            position = gs["pageNumber"].Value<string>("position"),
                            format = gs["pageNumber"].Value<string>("format")
                        }
                    };
                }

                // 初始化样式字典
                templateParams.styles = new Dictionary<string, AutoFormatHandler.ParagraphStyleParam>();

                // 遍历字符串级别名，查找对应的样式数据
                if (templateData["styles"] != null)
                {
                    // styles must be a JSON object: each child is cast to JProperty, whose name
                    // becomes the level key and whose value holds that level's parameters.
                    foreach (var styleItem in templateData["styles"])
                    {
                        var keyValuePair = (JProperty)styleItem;
                        var styleName = keyValuePair.Name;
                        var styleData = keyValuePair.Value;

                        // 处理行距参数：确保获取正确的行距值
                        float lineSpacing = 0;
                        // A missing or empty rule is replaced with "multiple" further down.
                        string lineSpacingRule = styleData.Value<string>("LineSpacingRule");
                        
                        // 确保LineSpacing值是数字而非字符串
                        var lineSpacingToken = styleData["LineSpacing"];
                        // LineSpacing may arrive as text or as a number; a string is parsed with
                        // float.TryParse, which uses the current culture's number format.
                        if (lineSpacingToken.Type == JTokenType.String)
                        {
                            // 如果是字符串，尝试转换为float
                            if (float.TryParse(lineSpacingToken.Value<string>(), out float parsedValue))
                            {
                                // Example: "1.5" becomes 1.5, while a string that cannot be
                                // parsed, such as "abc", falls back to 1.5.
                                lineSpacing = parsedValue;
                            }
                            else
                            {
                                // 默认为1.5倍行距
                                lineSpacing = 1.5f;
                            }
                        }
                        else
                        {
                            // A numeric token is converted directly. A style with no LineSpacing
                            // key makes lineSpacingToken null, and reading its Type throws, which
                            // the outer catch rewraps.
                            lineSpacing = lineSpacingToken.Value<float>();
                        }
                        
                        // 确保行距规则有效
                        if (string.IsNullOrEmpty(lineSpacingRule))
                        {
                            // 默认为多倍行距
                            lineSpacingRule = "multiple";
                        }
                        
                        // 创建ParagraphStyleParam对象
                        templateParams.styles[styleName] = new AutoFormatHandler.ParagraphStyleParam
                        {
                            FontName = GetValidFontName(styleData.Value<string>("FontName")),
                            FontSize = GetValidFontSize(styleData.Value<float>("FontSize")),
                            FontColor = GetValidFontColor(styleData.Value<string>("FontColor")),
                            Bold = IsBold(styleData.Value<bool>("Bold") ? (int)-1 : (int)0),
                            Italic = IsItalic(styleData.Value<bool>("Italic") ? (int)-1 : (int)0),
                            Alignment = styleData.Value<string>("Alignment"),
                            FirstLineIndentChars = styleData.Value<float>("FirstLineIndentChars"),
                            SpaceBefore = styleData.Value<float>("SpaceBefore"),
                            SpaceAfter = styleData.Value<float>("SpaceAfter"),
                            LineSpacing = lineSpacing,
                            LineSpacingRule = lineSpacingRule
                        };
                    }
                }

                // Font name, size and color go through the same validators used when reading Word,
                // and Bold and Italic are mapped to -1 or 0 and back through IsBold and IsItalic,
                // so true stays true and false stays false.
                return templateParams;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a new exception carrying only the original message
                // text.
                throw new Exception($"数据转换失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 保存自定义样式组到JSON文件
        /// </summary>
        public static void SaveCustomStyleGroupToJson(string customName, AutoFormatHandler.TemplateParams templateParams)
        {
            try
            {
                // The store is a single file under Resources/json in the application base
                // directory, holding every custom group as one property keyed by its name.
                string jsonFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "json", "AutoFormatCustomParams.json");

                // 读取现有的自定义参数
                JObject existingParams;
                if (File.Exists(jsonFilePath))
                {
                    string jsonString = File.ReadAllText(jsonFilePath, Encoding.UTF8);
                    // The existing file must parse as a JSON object; any other content makes
                    // JObject.Parse throw, which is rewrapped below.
                    existingParams = JObject.Parse(jsonString);
                }
                else
                {
                    // 创建新的自定义参数对象
                    existingParams = new JObject();
                }

                // 添加或更新样式组
                existingParams[customName] = JToken.FromObject(templateParams);

                // 写入文件
                string updatedJson = existingParams.ToString(Formatting.Indented);
                // The whole file is rewritten with indented formatting, and an existing group with
                // the same name is replaced; Encoding.UTF8 writes a byte-order mark at the start
                // of the file.
                File.WriteAllText(jsonFilePath, updatedJson, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // The caller sees a new exception carrying only the original message, prefixed
                // with the save-failure text.
                throw new Exception($"保存自定义样式组失败: {ex.Message}");
            }
        }
    }
}
