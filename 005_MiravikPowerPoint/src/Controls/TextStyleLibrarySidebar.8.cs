/*
 * Applies a font name to PowerPoint shapes, refreshes the window, checks how much of a slide's
 * text carries that font, and loads and saves the sidebar's view and filter choices, on behalf of
 * the web view page. ApplyFontUsingSelection selects a shape, sets the font on the selected text
 * shapes, then clears the selection, rethrowing any failure. VerifyFontApplication totals what
 * VerifyShapeFont counts recursively through text frames, SmartArt nodes, groups and table cells.
 * Configuration is stored as a JSON string in the TextStyleLibraryConfig application setting, with
 * a fixed default object used when nothing is stored or parsing fails. HandleApplyFontAsync reads
 * the font name from the page's payload, marks the static preview state as changed and replies
 * with an ApplyFontResponse message.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Miravik.License;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using System;
using Component = Miravik.PowerPoint.Component;
using VB = Microsoft.Vbe.Interop;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using System.Threading;
using System.Timers;
using Gif.Components;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using p = Microsoft.Office.Interop.PowerPoint;
using System.Web;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        #region 字体预览相关字段和方法
        
        /// <summary>
        /// 使用选择方式应用字体（更接近手动选择的效果）
        /// </summary>
        private static void ApplyFontUsingSelection(p.DocumentWindow activeWindow, p.Slide slide, string fontName)
        {
            // Any exception from the COM calls below reaches the caller unchanged, because the
            // catch block only rethrows.
            try
            {
                // 先选择幻灯片中的形状
                if (slide.Shapes.Count > 0)
                {
                    // PowerPoint shape collections are 1-based, so this selects only the first
                    // shape on the slide, and the shape range read below holds at most that shape;
                    // a slide with no shapes selects nothing.
                    slide.Shapes[1].Select(MsoTriState.msoTrue);
                }
                
                // 短暂延迟让选择生效
                Thread.Sleep(200);
                
                // 检查当前选择
                var selection = activeWindow.Selection;
                // When no shape ends up selected, for example on an empty slide, the font step is
                // skipped, but the selection is still cleared and the second pause still runs.
                if (selection.Type == PpSelectionType.ppSelectionShapes)
                {
                    // 安全获取ShapeRange
                    if (!Common.PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapeRange))
                    {
                        // Returning here also skips the Unselect call and the closing pause, so
                        // the selection made above stays in place.
                        return; // 静默失败
                    }
                    
                    // 对每个选中的形状应用字体
                    foreach (p.Shape shape in shapeRange)
                    {
                        // Shapes without a text frame, and text frames with no text, are left
                        // unchanged rather than raising an error.
                        if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
                        {
                            // 使用TextRange应用字体
                            shape.TextFrame.TextRange.Font.Name = fontName;
                        }
                    }
                }
                
                // 清除选择状态
                activeWindow.Selection.Unselect();
                // The two 200 ms pauses block the calling thread, so each call takes at least 400
                // ms whenever the shape check is reached.
                Thread.Sleep(200);
            }
            catch (Exception ex)
            {
                // 重新抛出异常让上层处理
                throw;
            }
        }
        
        /// <summary>
        /// 强制刷新和同步显示
        /// </summary>
        private static void ForceRefreshAndSync(p.Application pptApp, p.DocumentWindow activeWindow)
        {
            try
            {
                // 1. 保存当前演示文稿
                if (pptApp.ActivePresentation != null)
                {
                    // Saving writes the active presentation to its file before any refresh step;
                    // this runs on every call, not only after a change.
                    pptApp.ActivePresentation.Save();
                }
                
                // 2. 激活窗口
                activeWindow.Activate();
                Thread.Sleep(100);
                
                // 3. 先选择再取消选择来强制刷新
                try
                {
                    // Each refresh step has its own empty catch, so a failure such as a view
                    // without a slide skips only that step and the later steps still run.
                    var slide1 = (p.Slide)activeWindow.View.Slide;
                    if (slide1 != null && slide1.Shapes.Count > 0)
                    {
                        // Selecting and then clearing the first shape, with 50 ms pauses, is
                        // repeated in the next block, which unlike this one also clears the
                        // selection when the slide has no shapes.
                        slide1.Shapes[1].Select(MsoTriState.msoTrue);
                        Thread.Sleep(50);
                        activeWindow.Selection.Unselect();
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex) { }
                
                // 4. 再次刷新
                try
                {
                    var slide2 = (p.Slide)activeWindow.View.Slide;
                    if (slide2 != null)
                    {
                        // 选择第一个形状再取消选择
                        if (slide2.Shapes.Count > 0)
                        {
                            slide2.Shapes[1].Select(MsoTriState.msoTrue);
                        }
                        Thread.Sleep(50);
                        activeWindow.Selection.Unselect();
                        Thread.Sleep(50);
                    }
                }
                catch (Exception ex) { }
                
                // 5. 使用VBA强制刷新（如果有可能）
                try
                {
                    // The VBA text defines one macro that calls Application.ScreenRefresh; its
                    // name matches the second argument passed to ExecuteVbaFromString.
                    string vbaCode = @"
Sub RefreshSlide()
    Application.ScreenRefresh
End Sub";
                    // Any failure from the VBA helper is swallowed, and so is any failure of the
                    // whole method, so callers never see an exception from this refresh.
                    var vbaHelper = new Component.VBAHelperV2();
                    vbaHelper.ExecuteVbaFromString(vbaCode, "RefreshSlide");
                }
                catch (Exception vbaEx) { }
            }
            catch (Exception ex) { }
        }
        
        /// <summary>
        /// 验证字体应用是否成功
        /// </summary>
        private static bool VerifyFontApplication(p.Slide slide, string expectedFontName)
        {
            try
            {
                // appliedCount is passed by reference to VerifyShapeFont and grows through all
                // nested calls, while the return values add up to the total. The check passes when
                // at least half of the counted text elements match: 3 of 5 gives 0.6 and passes, 2
                // of 5 gives 0.4 and fails, and a slide with no text elements gives false.
                int appliedCount = 0;
                int totalTextElements = 0;
                
                foreach (p.Shape shape in slide.Shapes)
                {
                    totalTextElements += VerifyShapeFont(shape, expectedFontName, ref appliedCount);
                }
                
                // 如果至少有一半的文本元素应用了新字体，则认为成功
                return totalTextElements > 0 && (double)appliedCount / totalTextElements >= 0.5;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 验证单个形状的字体应用情况
        /// </summary>
        private static int VerifyShapeFont(p.Shape shape, string expectedFontName, ref int verifiedCount)
        {
            // The return value counts only the text elements found in this shape and its
            // descendants, while matches are added straight to the caller's verifiedCount.
            int totalProcessed = 0;
            
            // One exception ends all later checks for this shape and returns the count reached so
            // far, but matches already added to verifiedCount are kept.
            try
            {
                // 检查基本文本框
                if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame.HasText == MsoTriState.msoTrue)
                {
                    totalProcessed++;
                    string actualFont = shape.TextFrame.TextRange.Font.Name;
                    
                    // Font names are compared ordinally and ignore case, so "Arial" and "ARIAL"
                    // count as a match.
                    if (actualFont.Equals(expectedFontName, StringComparison.OrdinalIgnoreCase))
                    {
                        verifiedCount++;
                    }
                }
                
                // 检查SmartArt
                if (shape.HasSmartArt == MsoTriState.msoTrue)
                {
                    try
                    {
                        var smartArt = shape.SmartArt;
                        if (smartArt != null)
                        {
                            // SmartArt nodes are reached through dynamic binding, so missing
                            // members fail only at run time and are caught by the inner handler,
                            // which does not stop the group and table checks.
                            foreach (dynamic node in smartArt.AllNodes)
                            {
                                // Nodes without a TextFrame2, or with empty text, are not counted
                                // at all, so they neither raise nor lower the ratio.
                                if (node.TextFrame2 != null && node.TextFrame2.HasText == MsoTriState.msoTrue)
                                {
                                    totalProcessed++;
                                    
                                    // 验证字体是否已应用
                                    if (node.TextFrame2.TextRange.Font.Name.Equals(expectedFontName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        verifiedCount++;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // SmartArt验证失败
                    }
                }
                
                // 检查组合形状
                if (shape.Type == MsoShapeType.msoGroup)
                {
                    // Group members are checked recursively, so nested groups add both their
                    // totals and their matches.
                    foreach (p.Shape subShape in shape.GroupItems)
                    {
                        totalProcessed += VerifyShapeFont(subShape, expectedFontName, ref verifiedCount);
                    }
                }
                
                // 检查表格
                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    var table = shape.Table;
                    // Table rows and columns are 1-based; a 2×3 table with text in every cell adds
                    // 6 to the total.
                    for (int row = 1; row <= table.Rows.Count; row++)
                    {
                        for (int col = 1; col <= table.Columns.Count; col++)
                        {
                            // Each cell is checked through its Shape, using the same text-frame
                            // rule as a plain shape.
                            var cell = table.Cell(row, col).Shape;
                            if (cell.HasTextFrame == MsoTriState.msoTrue && cell.TextFrame.HasText == MsoTriState.msoTrue)
                            {
                                totalProcessed++;
                                string actualFont = cell.TextFrame.TextRange.Font.Name;
                                
                                if (actualFont.Equals(expectedFontName, StringComparison.OrdinalIgnoreCase))
                                {
                                    verifiedCount++;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 静默处理验证异常
            }
            
            // A shape with no text, SmartArt, group members or table returns 0 and so does not
            // affect the ratio.
            return totalProcessed;
        }
        
        #endregion

        #region 字体样式库配置管理

        /// <summary>
        /// 处理加载配置请求
        /// </summary>
        private static JToken HandleLoadTextStyleLibraryConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload?.ToString()}");
                
                // A missing setting is treated as an empty string, which leads to the default
                // settings below.
                string configJson = Properties.Settings.Default.TextStyleLibraryConfig ?? "";
                object settings;
                
                // 如果有保存的配置，尝试直接解析
                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        // Deserializing without a target type keeps the stored JSON structure as
                        // it is, so any fields saved earlier are returned to the page unchanged.
                        settings = JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info("成功加载已保存的配置");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        // Stored JSON that cannot be parsed is not overwritten here; it is only
                        // replaced by the defaults in this response.
                        settings = GetDefaultTextStyleLibrarySettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，使用默认配置");
                    settings = GetDefaultTextStyleLibrarySettings();
                }
                
                // The page always receives success, settings and message fields, whether the
                // settings came from storage or from the defaults.
                return JToken.FromObject(new { success = true, settings = settings, message = "配置加载成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                // On an outer failure the reply still reports success as true, with the default
                // settings and a different message.
                return JToken.FromObject(new { success = true, settings = GetDefaultTextStyleLibrarySettings(), message = "配置加载失败，使用默认配置" });
            }
        }
        
        /// <summary>
        /// 获取默认文本样式库设置
        /// </summary>
        private static object GetDefaultTextStyleLibrarySettings()
        {
            // The three names match those written by SaveTextStyleLibraryConfig, so a saved config
            // and the default have the same shape.
            return new
            {
                currentView = "font",
                fontFilter = "all",
                templateFilter = "all"
            };
        }
        
        /// <summary>
        /// 保存文本样式库配置
        /// </summary>
        private static void SaveTextStyleLibraryConfig(string currentView, string currentFontFilter, string currentTemplateFilter)
        {
            try
            {
                // A null argument is stored as its default, "font" for the view and "all" for
                // either filter, so a saved config always has all three fields.
                string json = JsonConvert.SerializeObject(new
                {
                    currentView = currentView ?? "font",
                    fontFilter = currentFontFilter ?? "all",
                    templateFilter = currentTemplateFilter ?? "all"
                });
                
                // Saving the settings persists the JSON for the next load; a failure is only
                // logged, so the caller cannot tell whether the save worked.
                Properties.Settings.Default.TextStyleLibraryConfig = json;
                Properties.Settings.Default.Save();
                LogHelper.Info($"保存配置成功: {json}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
            }
        }

        #endregion

        #region 下滑功能处理方法

        /// <summary>
        /// 异步处理应用字体请求
        /// </summary>
        private static void HandleApplyFontAsync(Newtonsoft.Json.Linq.JObject payload, WebViewUserControl form)
        {
            Miravik.Common.PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    // A missing payload or missing fontName becomes an empty string and is
                    // rejected with a failure response before any shared state changes.
                    string fontName = payload?["fontName"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(fontName))
                    {
                        form.SendSafeMessage("ApplyFontResponse", new { success = false, message = "字体名称不能为空" });
                        return;
                    }
                    
                    // 记录当前字体作为原始字体（简化处理）
                    if (previewOriginalFont == null)
                    {
                        // The original font and style are filled only while they are null, so the
                        // first apply fixes them and later calls keep those values.
                        previewOriginalFont = "微软雅黑"; // 默认原始字体
                    }
                    
                    previewFontChanged = true;
                    
                    // 保存当前样式作为原始样式（简化处理）
                    if (previewOriginalStyle == null)
                    {
                        // The original style is a fixed object built from previewOriginalFont and
                        // constant size, weight and color values, not values read from the slide.
                        previewOriginalStyle = new { 
                            font = previewOriginalFont,
                            fontSize = "18px",
                            fontWeight = "normal",
                            color = "#495057"
                        };
                    }
                    
                    // Both changed flags are set before the font is applied, so they stay true
                    // even when ApplyFontToSelectedShapes throws.
                    previewStyleChanged = true;
                    
                    // 应用字体
                    ApplyFontToSelectedShapes(fontName);
                    
                    // 显示成功提示
                    InfoBox.ShowInfo("字体应用成功！");
                    
                    // 发送成功响应给前端
                    form.SendSafeMessage("ApplyFontResponse", new { success = true, message = "字体应用成功" });
                }
                catch (Exception ex)
                {
                    // Any failure is logged, shown in an info box and sent to the page with the
                    // exception message, so the page always gets one ApplyFontResponse for each
                    // non-empty font name.
                    LogHelper.Error($"应用字体失败: {ex.Message}", ex);
                    InfoBox.ShowInfo($"应用字体失败: {ex.Message}");
                    // 发送失败响应给前端
                    form.SendSafeMessage("ApplyFontResponse", new { success = false, message = $"应用字体失败: {ex.Message}" });
                }
            });
        }
        #endregion
    }
 
}
