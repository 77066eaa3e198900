/*
 * Gathers the text of PowerPoint shapes, serves a fixed font list as JSON, keeps a favourite-fonts
 * list in a JSON file beside the add-in, and applies a chosen font to the current selection.
 * CollectShapeText walks one shape and its children and adds to a list the caller owns.
 * GetFavoriteFonts, SaveFavoriteFonts and IsFontFavorited all go through the FavoriteFontsFilePath
 * property, which makes sure the Data folder exists before a path is handed out.
 * ApplyFontToSelectedShapes reads the shared PowerPoint application from PptHandler, hands each
 * selected shape to ApplyFontToShapeWithCOM, and reports failure to its caller only by throwing.
 */
using Miravik.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.PowerPoint.Controls
{
    using Office = Microsoft.Office.Core;
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

public partial class TextStyleLibrarySidebar : UserControl
    {
/// <summary>
        /// 递归收集所有文本（包括SmartArt、组合和表格中的文本）
        /// </summary>
        private static void CollectShapeText(PowerPoint.Shape shape, List<string> texts)
        {
            // 1. 收集常规文本框和形状中的文本
            if (shape.HasTextFrame == Office.MsoTriState.msoTrue && shape.TextFrame.HasText == Office.MsoTriState.msoTrue)
            {
                // The four checks below are independent, so a single shape can add text from
                // several of them. Texts come out in this order: frame text, SmartArt nodes, group
                // children depth first, then table cells row by row.
                string text = shape.TextFrame.TextRange.Text;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Only trimmed, non-blank text is kept, and duplicates are not removed, so the
                    // same caption on two shapes appears twice.
                    texts.Add(text.Trim());
                }
            }

            // 2. 收集SmartArt中的文本
            if (shape.HasSmartArt == Office.MsoTriState.msoTrue)
            {
                // Any COM or dynamic-binding error while reading SmartArt is swallowed here, so a
                // failing diagram adds nothing but the frame, group and table steps still run.
                try
                {
                    var smartArt = shape.SmartArt;
                    if (smartArt != null)
                    {
                        // AllNodes is iterated as dynamic, so member names such as TextFrame2 are
                        // bound at run time, and a missing member throws into the catch below.
                        foreach (dynamic node in smartArt.AllNodes)
                        {
                            // SmartArt节点文本（如流程图、组织结构图的文本）
                            if (node.TextFrame2 != null && node.TextFrame2.HasText == Office.MsoTriState.msoTrue)
                            {
                                // Nodes are read through TextFrame2, not TextFrame, and each
                                // node's text is trimmed and added like frame text.
                                string nodeText = node.TextFrame2.TextRange.Text;
                                if (!string.IsNullOrWhiteSpace(nodeText))
                                {
                                    texts.Add(nodeText.Trim());
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // 3. 收集组合形状中的文本（递归处理组合内的子形状）
            if (shape.Type == Office.MsoShapeType.msoGroup)
            {
                // Group members are handled by the same method recursively, so nested groups are
                // flattened into the one list. Errors here are not caught and reach the caller.
                foreach (PowerPoint.Shape groupedShape in shape.GroupItems)
                {
                    CollectShapeText(groupedShape, texts);
                }
            }

            // 4. 收集表格中的文本
            if (shape.HasTable == Office.MsoTriState.msoTrue)
            {
                // Table access is not wrapped in a try, so a COM error on any cell stops the walk
                // and propagates to the caller.
                PowerPoint.Table table = shape.Table;
                // Rows, columns and Cell indexes are 1-based in PowerPoint interop. A 2×3 table
                // visits (1,1),(1,2),(1,3),(2,1),… to (2,3).
                for (int row = 1; row <= table.Rows.Count; row++)
                {
                    for (int col = 1; col <= table.Columns.Count; col++)
                    {
                        string cellText = table.Cell(row, col).Shape.TextFrame.TextRange.Text;
                        if (!string.IsNullOrWhiteSpace(cellText))
                        {
                            texts.Add(cellText.Trim());
                        }
                    }
                }
            }
        }


        // 检查字体是否安装
        private static bool IsFontInstalled(string fontName)
        {
            try
            {
                // The FontFamily constructor throws when GDI+ cannot find the family, and that
                // lands in the catch and returns false.
                using (var fontFamily = new System.Drawing.FontFamily(fontName))
                {
                    // The resolved family name is compared to the request without regard to case,
                    // so "arial" matches "Arial".
                    return fontFamily.Name.Equals(fontName, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // Any failure, including a null or unknown name, is reported as "not installed".
                return false;
            }
        }

        // 获取字体列表并返回JSON
        private static async Task<JToken> HandleGetFontList()
        {
            // The list is hard-coded and no installed font is probed, so isCustom only marks which
            // array an entry came from.
            try
            {
                // 系统常规字体
                var systemFonts = new[]
                {
                    new { value = "宋体", text = "宋体", isCustom = false },
                    new { value = "黑体", text = "黑体", isCustom = false },
                    new { value = "楷体", text = "楷体", isCustom = false },
                    new { value = "微软雅黑", text = "微软雅黑", isCustom = false },
                    new { value = "Arial", text = "Arial", isCustom = false },
                    new { value = "Times New Roman", text = "Times New Roman", isCustom = false },
                    new { value = "Verdana", text = "Verdana", isCustom = false },
                    new { value = "Courier New", text = "Courier New", isCustom = false }
                };

                // 自定义字体
                var customFonts = new[]
                {
                    new { value = "方正粗黑宋简体", text = "方正粗黑宋简体", isCustom = true },
                    new { value = "方正粗倩简体", text = "方正粗倩简体", isCustom = true },
                    new { value = "方正楷体简体", text = "方正楷体简体", isCustom = true },
                    new { value = "方正仿宋简体", text = "方正仿宋简体", isCustom = true },
                    new { value = "方正魏碑简体", text = "方正魏碑简体", isCustom = true },
                    new { value = "方正细黑宋简体", text = "方正细黑宋简体", isCustom = true },
                    new { value = "方正超粗黑简体", text = "方正超粗黑简体", isCustom = true },
                    new { value = "方正黑刚简体", text = "方正黑刚简体", isCustom = true },
                    new { value = "汉仪楷体简", text = "汉仪楷体简", isCustom = true },
                    new { value = "汉仪楷体繁体", text = "汉仪楷体繁体", isCustom = true },
                    new { value = "汉仪汉简体", text = "汉仪汉简体", isCustom = true },
                    new { value = "汉仪书魂体简", text = "汉仪书魂体简", isCustom = true },
                    new { value = "汉仪字酷堂卓绰体简", text = "汉仪字酷堂卓绰体简", isCustom = true },
                    new { value = "汉仪文黑-85W简", text = "汉仪文黑-85W简", isCustom = true },
                    new { value = "方正宋三简体", text = "方正宋三简体", isCustom = true },
                    new { value = "方正黄草简体", text = "方正黄草简体", isCustom = true },
                    new { value = "方正综艺体简体", text = "方正综艺体简体", isCustom = true },
                    new { value = "方正行楷简体", text = "方正行楷简体", isCustom = true },
                    new { value = "汉仪魏碑简", text = "汉仪魏碑简", isCustom = true },
                    new { value = "汉仪旗黑-65简", text = "汉仪旗黑-65简", isCustom = true },
                    new { value = "汉仪大黑简", text = "汉仪大黑简", isCustom = true },
                    new { value = "汉仪大黑繁", text = "汉仪大黑繁", isCustom = true },
                    new { value = "汉仪彩云体简", text = "汉仪彩云体简", isCustom = true },
                    new { value = "汉仪水滴体简", text = "汉仪水滴体简", isCustom = true },
                    new { value = "汉仪桃花源简", text = "汉仪桃花源简", isCustom = true },
                    new { value = "汉仪超粗宋简", text = "汉仪超粗宋简", isCustom = true },
                    new { value = "汉仪铁线篆简", text = "汉仪铁线篆简", isCustom = true },
                    new { value = "汉仪尚艺体简", text = "汉仪尚艺体简", isCustom = true },
                    new { value = "汉仪凌波体简", text = "汉仪凌波体简", isCustom = true },
                    new { value = "汉仪小隶书简", text = "汉仪小隶书简", isCustom = true },
                    new { value = "方正粗宋简体", text = "方正粗宋简体", isCustom = true },
                    new { value = "文道苍黑", text = "文道苍黑", isCustom = true },
                    new { value = "文道空心顶圆体", text = "文道空心顶圆体", isCustom = true },
                    new { value = "文道珍中体", text = "文道珍中体", isCustom = true },
                    new { value = "文道顶针刻宋1号", text = "文道顶针刻宋1号", isCustom = true },
                    new { value = "文道顶针刻宋2号", text = "文道顶针刻宋2号", isCustom = true },
                    new { value = "文道黑八-75W", text = "文道黑八-75W", isCustom = true },
                    new { value = "文道黑八-85W", text = "文道黑八-85W", isCustom = true },
                    new { value = "文道黑棒-85W", text = "文道黑棒-85W", isCustom = true },
                    new { value = "文道黑棒-125W", text = "文道黑棒-125W", isCustom = true },
                    new { value = "文道黑棒-300W", text = "文道黑棒-300W", isCustom = true },
                    new { value = "文道黑棒55字库", text = "文道黑棒55字库", isCustom = true },
                    new { value = "文道雅圆1", text = "文道雅圆1", isCustom = true },
                    new { value = "方正黄书简体", text = "方正黄书简体", isCustom = true },
                    new { value = "优点黑体", text = "优点黑体", isCustom = true },
                    new { value = "优点行楷", text = "优点行楷", isCustom = true },
                    new { value = "优点圆体", text = "优点圆体", isCustom = true },
                    new { value = "优点综艺", text = "优点综艺", isCustom = true },
                    new { value = "优设好身体", text = "优设好身体", isCustom = true },
                    new { value = "优设标题黑", text = "优设标题黑", isCustom = true },
                    new { value = "寒蝉端黑体", text = "寒蝉端黑体", isCustom = true },
                    new { value = "闽体", text = "闽体", isCustom = true },
                    new { value = "小赖字体", text = "小赖字体", isCustom = true },
                    new { value = "诗宋体", text = "诗宋体", isCustom = true },
                    new { value = "得意黑", text = "得意黑", isCustom = true },
                    new { value = "思源宋体", text = "思源宋体", isCustom = true },
                    new { value = "方正中雅宋简体", text = "方正中雅宋简体", isCustom = true },
                    new { value = "Rufscript010", text = "Rufscript010", isCustom = true },
                    new { value = "卡勒敦体CLM", text = "卡勒敦体CLM", isCustom = true },
                    new { value = "安向远深圳手迹", text = "安向远深圳手迹", isCustom = true },
                    new { value = "DejaVu Sans Condensed", text = "DejaVu Sans Condensed", isCustom = true },
                    new { value = "Century Gothic Paneuropean", text = "Century Gothic Paneuropean", isCustom = true },
                    new { value = "DejaVu Sans Mono for Powerline", text = "DejaVu Sans Mono for Powerline", isCustom = true },
                    new { value = "UD新绰古", text = "UD新绰古", isCustom = true },
                    new { value = "江戸紫勘亭流", text = "江戸紫勘亭流", isCustom = true }
                };

                // 合并所有字体（系统字体 + 自定义字体）
                var allFonts = new { systemFonts, customFonts };
                // Task.FromResult makes the await complete at once, so the method runs
                // synchronously. The result has the shape {success, data:{systemFonts,
                // customFonts}, count:{systemCount, customCount, total}}, and total is the sum of
                // the two array lengths.
                return await Task.FromResult(JToken.FromObject(new { 
                    success = true, 
                    data = allFonts,
                    count = new { 
                        systemCount = systemFonts.Length, 
                        customCount = customFonts.Length,
                        total = systemFonts.Length + customFonts.Length
                    }
                }));
            }
            catch (Exception ex)
            {
                // On failure the caller gets {success:false, message}, with no data or count
                // fields.
                return Newtonsoft.Json.Linq.JToken.FromObject(new { success = false, message = "获取字体列表失败: " + ex.Message });
            }
        }

        // 获取收藏字体文件路径
        private static string FavoriteFontsFilePath
        {
            get
            {
                // The path is rebuilt on every read of the property, under the application's base
                // directory, not under a per-user folder.
                string dataDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
                if (!System.IO.Directory.Exists(dataDir))
                {
                    // Creating the folder here means each reader and writer of the favourites file
                    // can assume the directory exists, and it runs every time the property is
                    // read.
                    System.IO.Directory.CreateDirectory(dataDir);
                }
                return System.IO.Path.Combine(dataDir, "FavoriteFonts.json");
            }
        }


        // 获取收藏字体列表
        private static List<object> GetFavoriteFonts()
        {
            try
            {
                // A missing file is a normal first-run state and yields an empty list, not an
                // error.
                if (!System.IO.File.Exists(FavoriteFontsFilePath))
                {
                    return new List<object>();
                }

                // The file is read as UTF-8 so that CJK font names survive the round trip through
                // SaveFavoriteFonts.
                string favoriteFontsJson = System.IO.File.ReadAllText(FavoriteFontsFilePath, System.Text.Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(favoriteFontsJson))
                {
                    return new List<object>();
                }

                try
                {
                    // Elements deserialise as JObject or primitive values, not typed objects. A
                    // file holding the literal null becomes an empty list through the ?? fallback.
                    return JsonConvert.DeserializeObject<List<object>>(favoriteFontsJson) ?? new List<object>();
                }
                catch (JsonSerializationException)
                {
                    // JSON格式不匹配，删除文件并返回空列表，避免重复调用
                    try
                    {
                        // Only a shape mismatch, such as a top-level object instead of an array,
                        // deletes the file. Malformed JSON text raises a reader exception instead,
                        // which falls to the outer catch and leaves the file in place.
                        System.IO.File.Delete(FavoriteFontsFilePath);
                    }
                    catch { }
                    
                    return new List<object>();
                }
            }
            catch (Exception)
            {
                // Every other failure, including I/O errors, is reported as an empty list, so
                // callers cannot tell "no favourites" from "unreadable file".
                return new List<object>();
            }
        }

        // 保存收藏字体列表
        private static void SaveFavoriteFonts(List<object> favoriteFonts)
        {
            try
            {
                // The whole list is rewritten each time, with no merge, so callers must load,
                // change and save the full list. Write errors are silently dropped.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(favoriteFonts, Formatting.Indented);
                System.IO.File.WriteAllText(FavoriteFontsFilePath, json, System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }

        // 检查字体是否已收藏
        private static bool IsFontFavorited(string fontValue)
        {
            try
            {
                var favoriteFonts = GetFavoriteFonts();
                // Each element is treated as dynamic, so a JObject's "value" property is looked up
                // and turned into its plain string form. Elements without "value" compare as null
                // and never match. A primitive element makes the binder throw, and the whole check
                // then returns false.
                return favoriteFonts.Any(f => ((dynamic)f)?.value?.ToString() == fontValue);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 为选中的形状应用字体
        private static void ApplyFontToSelectedShapes(string fontName)
        {
            try
            {
                // The application comes from the shared PptHandler singleton, so this static
                // method depends on that handler having been set up first.
                PowerPoint.Application pptApplication = PptHandler.Instance.pptApp;

                if (pptApplication == null)
                {
                    throw new Exception("PowerPoint应用程序未初始化");
                }

                var activeWindow = pptApplication.ActiveWindow;

                if (activeWindow == null)
                {
                    throw new Exception("没有活动窗口");
                }

                // Only a shape-type selection is accepted. A text cursor inside a shape or a slide
                // selection in the thumbnails leaves hasValidShapes false and leads to the "select
                // first" exception.
                PowerPoint.Selection selection = activeWindow.Selection;
                bool hasValidShapes = false;
                PowerPoint.ShapeRange shapeRange = null;

                // 检查选中的形状
                if (selection != null && selection.Type == PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    try
                    {
                        // PowerPointSelectionGuard decides whether the range can be obtained, and
                        // an exception from it is treated the same as a false result.
                        if (Miravik.PowerPoint.Common.PowerPointSelectionGuard.TryGetShapeRange(selection, out shapeRange))
                        {
                            hasValidShapes = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // 如果没有形状选中，返回错误
                if (!hasValidShapes)
                {
                    throw new Exception("请先选中要应用字体的文本对象");
                }

                // 为每个选中的形状应用字体
                int totalShapesProcessed = 0;
                // ShapeRange is 1-based. Each shape is tried on its own, so one failing shape does
                // not stop the rest.
                for (int shapeIndex = 1; shapeIndex <= shapeRange.Count; shapeIndex++)
                {
                    try
                    {
                        PowerPoint.Shape shape = shapeRange[shapeIndex];
                        
                        // ApplyFontToShapeWithCOM returns a count that is added to the total. Two
                        // shapes returning 1 and 0 give a total of 1, which counts as success.
                        int processedShapes = ApplyFontToShapeWithCOM(shape, fontName);
                        totalShapesProcessed += processedShapes;
                    }
                    catch (Exception)
                    {
                    }
                }

                // A total of zero, from all shapes failing or none holding text, is reported as an
                // error rather than a silent no-op.
                if (totalShapesProcessed == 0)
                {
                    throw new Exception("选中的形状中没有可应用字体的文本对象");
                }

                // 强制刷新确保生效
                ForceRefreshAndSync(pptApplication, activeWindow);
            }
            catch (Exception)
            {
                // Each exception, including the message ones thrown above, is rethrown unchanged
                // so that the caller can show its message.
                throw;
            }
        }
    }
}
