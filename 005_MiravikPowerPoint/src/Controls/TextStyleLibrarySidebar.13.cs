/*
 * Supplies a fixed catalogue of text styles and applies a chosen style's font, size, weight and
 * color to the shapes selected in the active PowerPoint window. The apply path runs in order: it
 * takes the shared application from the PptHandler.Instance singleton, checks that a window and a
 * shape selection exist, converts the weight and hex color once, and hands each shape to
 * ApplyStyleToShapeWithCOM. It then totals what that helper reports and ends with
 * ForceRefreshAndSync. Every failure reaches the caller as an exception whose message is meant for
 * the user; the catalogue method instead returns an empty list on failure.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using Miravik.Common;
using Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// 文字风格库边栏控件
    /// </summary>
    public partial class TextStyleLibrarySidebar : UserControl
    {
        // 获取样式列表
        private static List<object> GetStyleList()
        {
            // If building the list throws, the catch below turns the failure into an empty list,
            // so callers get no styles rather than an exception.
            try
            {
                // Holds 20 entries: 4 business, 5 artistic, 5 chinese and 6 general. Every
                // initializer declares the same property names and types in the same order, so C#
                // gives all of them one shared anonymous type. Boxing them as object means
                // consumers must read the properties by reflection, dynamic access or
                // serialization. The value keys are all distinct, while icons and colors repeat;
                // for example, two entries share the same icon character.
                return new List<object>
                {
                    // 商务风格
                    new
                    {
                        // In every entry, name and description are display text, and value is the
                        // lookup key. Category is one of business, artistic, chinese or general.
                        // fontWeight is either normal or bold, and color is a #RRGGBB hex string.
                        name = "商务风格",
                        value = "business",
                        category = "business",
                        description = "专业商务风格，适合正式场合",
                        fontName = "微软雅黑",
                        fontSize = 16,
                        fontWeight = "normal",
                        color = "#2C3E50",
                        icon = "商"
                    },
                    new
                    {
                        name = "商务标题",
                        value = "business_title",
                        category = "business",
                        description = "商务标题风格，突出重要信息",
                        fontName = "微软雅黑",
                        fontSize = 20,
                        fontWeight = "bold",
                        color = "#1A252F",
                        icon = "标"
                    },
                    new
                    {
                        name = "商务正文",
                        value = "business_body",
                        category = "business",
                        description = "商务正文风格，清晰易读",
                        fontName = "微软雅黑",
                        fontSize = 14,
                        fontWeight = "normal",
                        color = "#34495E",
                        icon = "正"
                    },
                    new
                    {
                        name = "商务强调",
                        value = "business_emphasis",
                        category = "business",
                        description = "商务强调风格，突出重点内容",
                        fontName = "微软雅黑",
                        fontSize = 16,
                        fontWeight = "bold",
                        color = "#E74C3C",
                        icon = "强"
                    },
                    
                    // 艺术风格
                    new
                    {
                        name = "创意风格",
                        value = "creative",
                        category = "artistic",
                        description = "创意艺术风格，适合设计展示",
                        fontName = "华文琥珀",
                        fontSize = 18,
                        fontWeight = "bold",
                        color = "#E74C3C",
                        icon = "创"
                    },
                    new
                    {
                        name = "清新文艺",
                        value = "fresh_art",
                        category = "artistic",
                        description = "清新文艺风格",
                        fontName = "微软雅黑",
                        fontSize = 16,
                        fontWeight = "normal",
                        color = "#27AE60",
                        icon = "清"
                    },
                    new
                    {
                        name = "艺术标题",
                        value = "artistic_title",
                        category = "artistic",
                        description = "艺术标题风格，富有创意",
                        fontName = "华文行楷",
                        fontSize = 22,
                        fontWeight = "bold",
                        color = "#8E44AD",
                        icon = "艺"
                    },
                    new
                    {
                        name = "设计风格",
                        value = "design_style",
                        category = "artistic",
                        description = "现代设计风格，时尚前卫",
                        fontName = "等线 Light",
                        fontSize = 18,
                        fontWeight = "normal",
                        color = "#E67E22",
                        icon = "设"
                    },
                    new
                    {
                        name = "创意正文",
                        value = "creative_body",
                        category = "artistic",
                        description = "创意正文风格，活泼有趣",
                        fontName = "华文新魏",
                        fontSize = 15,
                        fontWeight = "normal",
                        color = "#16A085",
                        icon = "趣"
                    },
                    
                    // 国风风格
                    new
                    {
                        name = "国风标题",
                        value = "chinese_title",
                        category = "chinese",
                        description = "传统国风标题风格",
                        fontName = "宋体",
                        fontSize = 20,
                        fontWeight = "bold",
                        color = "#C0392B",
                        icon = "国"
                    },
                    new
                    {
                        name = "古韵风格",
                        value = "ancient_style",
                        category = "chinese",
                        description = "古韵悠长风格，传统典雅",
                        fontName = "楷体",
                        fontSize = 18,
                        fontWeight = "normal",
                        color = "#8B4513",
                        icon = "古"
                    },
                    new
                    {
                        name = "书法风格",
                        value = "calligraphy",
                        category = "chinese",
                        description = "书法艺术风格，笔走龙蛇",
                        fontName = "华文行楷",
                        fontSize = 19,
                        fontWeight = "bold",
                        color = "#2E8B57",
                        icon = "书"
                    },
                    new
                    {
                        name = "国风正文",
                        value = "chinese_body",
                        category = "chinese",
                        description = "国风正文风格，古色古香",
                        fontName = "宋体",
                        fontSize = 16,
                        fontWeight = "normal",
                        color = "#8B0000",
                        icon = "香"
                    },
                    new
                    {
                        name = "传统强调",
                        value = "traditional_emphasis",
                        category = "chinese",
                        description = "传统强调风格，庄重典雅",
                        fontName = "黑体",
                        fontSize = 17,
                        fontWeight = "bold",
                        color = "#8B008B",
                        icon = "典"
                    },
                    
                    // 原有风格
                    new
                    {
                        name = "简约风格",
                        value = "simple",
                        category = "general",
                        description = "简约现代风格，适合技术展示",
                        fontName = "等线",
                        fontSize = 14,
                        fontWeight = "normal",
                        color = "#34495E",
                        icon = "简"
                    },
                    new
                    {
                        name = "教育风格",
                        value = "education",
                        category = "general",
                        description = "教育学术风格，适合教学展示",
                        fontName = "楷体",
                        fontSize = 16,
                        fontWeight = "normal",
                        color = "#27AE60",
                        icon = "教"
                    },
                    new
                    {
                        name = "科技风格",
                        value = "tech",
                        category = "general",
                        description = "科技未来风格，适合技术演示",
                        fontName = "等线 Light",
                        fontSize = 15,
                        fontWeight = "normal",
                        color = "#3498DB",
                        icon = "科"
                    },
                    new
                    {
                        name = "现代风格",
                        value = "modern",
                        category = "general",
                        description = "现代简约风格，时尚大方",
                        fontName = "微软雅黑",
                        fontSize = 15,
                        fontWeight = "normal",
                        color = "#2C3E50",
                        icon = "现"
                    },
                    new
                    {
                        name = "专业风格",
                        value = "professional",
                        category = "general",
                        description = "专业严谨风格，适合报告",
                        fontName = "等线",
                        fontSize = 16,
                        fontWeight = "normal",
                        color = "#34495E",
                        icon = "专"
                    },
                    new
                    {
                        name = "清晰风格",
                        value = "clear",
                        category = "general",
                        description = "清晰易读风格，适合阅读",
                        fontName = "微软雅黑",
                        fontSize = 14,
                        fontWeight = "normal",
                        color = "#2C3E50",
                        icon = "清"
                    }
                };
            }
            catch (Exception)
            {
                // An empty list is the only failure signal; the caller is not told why the list is
                // empty.
                return new List<object>();
            }
        }

        // 应用样式到选中的形状
        private static void ApplyStyleToSelectedShapes(string styleName, string fontName, int fontSize, string fontWeight, string color)
        {
            // The outer catch only rethrows, so each message thrown below, and any exception from
            // the COM calls, reaches the caller unchanged.
            try
            {
                // The application object is shared process-wide through the singleton rather than
                // passed in.
                var pptApp = PptHandler.Instance.pptApp;
                if (pptApp == null)
                {
                    // Stops before any selection access, because every later step reads through
                    // the application object.
                    throw new Exception("PowerPoint应用程序未初始化");
                }

                // Styling targets only the active window, so selections in other open windows are
                // ignored.
                var activeWindow = pptApp.ActiveWindow;
                if (activeWindow == null)
                {
                    throw new Exception("没有活动窗口");
                }

                // A null selection leaves hasShapeSelection false and ends in the select-first
                // message below.
                var selection = activeWindow.Selection;
                // Stays false unless the guard below succeeds, so every failure to get shapes
                // takes the same select-first path.
                bool hasShapeSelection = false;
                ShapeRange targetShapes = null;

                // Only a whole-shape selection qualifies. If the caret is inside a text box, the
                // selection type differs, so the user gets the select-first message even though
                // text is active.
                if (selection != null && selection.Type == PpSelectionType.ppSelectionShapes)
                {
                    // Any exception from the guard is swallowed here, so a failed range lookup is
                    // treated the same as having no selection.
                    try
                    {
                        // The guard reports success through its return value and supplies the
                        // range through the out parameter; targetShapes stays null when it fails.
                        if (Miravik.PowerPoint.Common.PowerPointSelectionGuard.TryGetShapeRange(selection, out targetShapes))
                        {
                            // Set only on success, which ensures targetShapes is non-null when the
                            // loop below runs.
                            hasShapeSelection = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // 如果没有选中形状，抛出提示
                if (!hasShapeSelection)
                {
                    // Thrown before any font or color work, so nothing is changed when there is no
                    // usable shape selection.
                    throw new Exception("请先选中要应用样式的文本对象");
                }

                // 转换字体样式
                bool isBold = fontWeight.ToLower() == "bold" || fontWeight.ToLower() == "粗体";
                // The color is parsed once, outside the loop, so every shape gets the same RGB
                // values. The line above treats bold case-insensitively and also accepts the
                // Chinese word for bold; any other weight, including normal, gives isBold false. A
                // null fontWeight throws there and reaches the caller.
                int[] rgbColor = ConvertHexToRgb(color);

                // 遍历选中的形状并应用样式
                int appliedCount = 0;
                // PowerPoint COM collections are 1-based, so the loop runs from 1 up to and
                // including Count.
                for (int i = 1; i <= targetShapes.Count; i++)
                {
                    // An exception on one shape is swallowed so the remaining shapes are still
                    // processed; that shape simply adds nothing to appliedCount.
                    try
                    {
                        Shape Shape = targetShapes[i];
                        // The helper's integer result is summed. For instance, if it returned 0
                        // for a picture and 1 for each of two text boxes, appliedCount would end
                        // at 2 and no error would follow.
                        appliedCount += ApplyStyleToShapeWithCOM(Shape, fontName, fontSize, isBold, rgbColor);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Zero means no shape was styled, either because none held text or because every
                // attempt threw.
                if (appliedCount == 0)
                {
                    // Throwing here also skips the refresh, since nothing changed.
                    throw new Exception("选中的形状中没有可应用样式的文本对象");
                }

                // The refresh runs only after at least one shape has been styled.
                ForceRefreshAndSync(pptApp, activeWindow);
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }
    }
}
