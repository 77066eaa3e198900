/*
 * Applies one look, read from the "DefaultTable" section of the INI file, to every table on the
 * slide shown in PowerPoint's active window. That look covers grid borders, cell fill, font name,
 * size and colour, and a separate fill and font colour for the first row.
 * HandleSetDefaultTableStyle blocks overlapping runs with a static flag under a lock, then starts
 * SetDefaultTableStyleAsync on the thread pool. That method moves all COM work onto
 * PptStaHandler's STA thread and reports the outcome to the caller's form as a
 * "SetDefaultTableStyleComplete" message. The parameterless SetDefaultTableStyle makes the same
 * checks on the calling thread and reports only through InfoBox; both paths style the slide
 * through the private per-slide method and its two border helpers.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Miravik.Common;
using Miravik.Mix.Controls;
using System.Threading.Tasks;

namespace Miravik.Component
{
    public class TableStyler
    {        
        /// <summary>
        /// Shared by every caller of HandleSetDefaultTableStyle: it is set only there and cleared
        /// in that method's background task, so a second request made while a run is in progress
        /// gets a busy reply instead. SetDefaultTableStyleAsync and the parameterless overload do
        /// not read this flag.
        /// </summary>
        private static bool _isProcessing = false;
        private static readonly object _lockObject = new object();

        /// <summary>
        /// 处理设置默认表格样式的异步请求
        /// </summary>
        public static JToken HandleSetDefaultTableStyle(dynamic form)
        {
            // The test and the set happen inside one lock, so two requests that arrive together
            // cannot both see false and both start a run.
            lock (_lockObject)
            {
                if (_isProcessing)
                {
                    // form is dynamic, so SendSafeMessage is bound at run time; any failure is
                    // swallowed so that the busy reply itself never throws back to the caller.
                    if (form != null)
                    {
                        try
                        {
                            form.SendSafeMessage("SetDefaultTableStyleComplete", new
                            {
                                success = false,
                                message = "正在处理中，请勿重复操作",
                                isBusy = true
                            });
                        }
                        catch
                        {
                        }
                    }
                    // Both exits return null; the real result reaches the form later as a message,
                    // never as this return value.
                    return null;
                }
                    _isProcessing = true;
            }

            // 使用Task.Run确保在线程池中执行，避免阻塞UI线程
            _ = Task.Run(async () =>
            {
                // Awaiting inside try means the finally runs only after the whole STA job ends,
                // whether it finishes or throws, so the busy flag cannot stay set after a failure.
                try
                {
                    await SetDefaultTableStyleAsync(form);
                }
                finally
                {
                    // The reset takes the same lock as the check above, so a new request sees
                    // either the old run still busy or the flag already cleared.
                    lock (_lockObject)
                    {
                        _isProcessing = false;
                    }
                }
            });

            // Returns at once, before any styling has happened.
            return null;
        }

        public static async Task SetDefaultTableStyleAsync(dynamic form = null)
        {
            // The outer Task.Run keeps the caller's thread free; InvokeOnSTAAsync then runs the
            // delegate on the handler's STA thread, because the PowerPoint interop objects used
            // below are reached from there.
            await Task.Run(async () =>
            {
                // 获取STA处理器实例并将任务切换到STA线程
                var sta = PptStaHandler.Instance;
                await sta.InvokeOnSTAAsync(() =>
                {
                    try
                    {
                        // Gets the application object from the same handler whose thread this
                        // delegate runs on.
                        var application = PptStaHandler.Instance.GetApplication();
                        
                        // 检查是否有活动的演示文稿
                        if (application.ActiveWindow == null)
                        {
                            var noPresentationMsg = "当前没有打开的演示文稿。";
                            InfoBox.ShowInfo(noPresentationMsg);
                            // Every early exit sends success = false, count = 0 and isBusy =
                            // false, so the form gets a complete reply even when nothing was
                            // styled.
                            if (form != null)
                            {
                                try
                                {
                                    form.SendSafeMessage("SetDefaultTableStyleComplete", new
                                    {
                                        success = false,
                                        message = noPresentationMsg,
                                        count = 0,
                                        isBusy = false
                                    });
                                }
                                catch { }
                            }
                            return;
                        }

                        // 获取当前幻灯片
                        Slide currentSlide = null;
                        try
                        {
                            // Two failures are told apart here: the cast throws
                            // InvalidCastException when the view's Slide is not a Slide, and
                            // reading the view can throw COMException when there is no active
                            // view; each ends the run with its own message.
                            currentSlide = (Slide)application.ActiveWindow.View.Slide;
                        }
                        catch (InvalidCastException)
                        {
                            var invalidViewMsg = "当前视图不是幻灯片视图。";
                            InfoBox.ShowInfo(invalidViewMsg);
                            if (form != null)
                            {
                                try
                                {
                                    form.SendSafeMessage("SetDefaultTableStyleComplete", new
                                    {
                                        success = false,
                                        message = invalidViewMsg,
                                        count = 0,
                                        isBusy = false
                                    });
                                }
                                catch { }
                            }
                            return;
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                            var noActiveViewMsg = "没有活动的幻灯片视图。";
                            InfoBox.ShowInfo(noActiveViewMsg);
                            if (form != null)
                            {
                                try
                                {
                                    form.SendSafeMessage("SetDefaultTableStyleComplete", new
                                    {
                                        success = false,
                                        message = noActiveViewMsg,
                                        count = 0,
                                        isBusy = false
                                    });
                                }
                                catch { }
                            }
                            return;
                        }
                        
                        int totalProcessed = 0;
                        
                        // When the view yields null, neither a count dialog nor a completion
                        // message is produced.
                        if (currentSlide != null)
                        {
                            try
                            {
                                // totalProcessed keeps 0 unless this call returns, so if it throws
                                // partway the count reported below is 0 even for tables already
                                // styled.
                                totalProcessed = SetDefaultTableStyle(currentSlide);
                            }
                            catch (Exception ex)
                            {
                                InfoBox.ShowError($"{ex.Message}\r\n\r\n{ex.Source}");
                            }
                            finally
                            {
                                // Runs after the error box too, so a failed styling pass still
                                // shows the completion text and sends success = true with its
                                // count.
                                var completeMessage = $"表格样式设置完成，共处理 {totalProcessed} 个表格。";
                                InfoBox.ShowInfo(completeMessage);
                                
                                if (form != null)
                                {
                                    try
                                    {
                                        form.SendSafeMessage("SetDefaultTableStyleComplete", new
                                        {
                                            success = true,
                                            message = completeMessage,
                                            count = totalProcessed,
                                            isBusy = false
                                        });
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches anything outside the slide styling, such as failures while
                        // getting the application or window; this reply carries no count field.
                        InfoBox.ShowError($"设置表格样式时发生错误: {ex.Message}\r\n\r\n{ex.Source}");
                        
                        if (form != null)
                        {
                            try
                            {
                                form.SendSafeMessage("SetDefaultTableStyleComplete", new
                                {
                                    success = false,
                                    message = ex.Message,
                                    isBusy = false
                                });
                            }
                            catch { }
                        }
                    }
                }
                );
            });
        }
        
        /// <summary>
        /// Same checks and messages as the async path, but it runs on the calling thread with no
        /// STA switch, no busy flag and no form reply.
        /// </summary>
        public static void SetDefaultTableStyle()
        {
            // 直接使用SetDefaultTableStyleAsync的同步版本
            try
            {
                var application =PptStaHandler.Instance.GetApplication();
                
                // 检查是否有活动的演示文稿
                if (application.ActiveWindow == null)
                {
                    InfoBox.ShowInfo("当前没有打开的演示文稿。");
                    return;
                }

                // 获取当前幻灯片
                Slide currentSlide = null;
                try
                {
                    // Same cast as in the async path: InvalidCastException for a non-slide view,
                    // COMException when there is no active view.
                    currentSlide = (Slide)application.ActiveWindow.View.Slide;
                }
                catch (InvalidCastException)
                {
                    // 当前视图不是幻灯片视图
                    InfoBox.ShowInfo("当前视图不是幻灯片视图。");
                    return;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // 没有活动的幻灯片视图
                    InfoBox.ShowInfo("没有活动的幻灯片视图。");
                    return;
                }
                
                int totalProcessed = 0;
                
                if (currentSlide != null)
                {
                    try
                    {
                        // An exception here leaves totalProcessed at 0, and the finally still
                        // shows the completion box after the error box.
                        totalProcessed = SetDefaultTableStyle(currentSlide);
                    }
                    catch (Exception ex)
                    {
                        InfoBox.ShowError($"{ex.Message}\r\n\r\n{ex.Source}");
                    }
                    finally
                    {
                        InfoBox.ShowInfo($"表格样式设置完成，共处理 {totalProcessed} 个表格。");
                    }
                }
            }
            catch (Exception ex)
            {
                InfoBox.ShowError($"设置表格样式时发生错误: {ex.Message}\r\n\r\n{ex.Source}");
            }
        }

        /// <summary>
        /// Reads every setting again on each call and returns the number of table shapes visited; a
        /// throw from config parsing or styling means no count is returned.
        /// </summary>
        private static int SetDefaultTableStyle(Slide slide)
        {

            int processedCount = 0;

            // 从配置文件中获取表格样式设置
            Color cellBgColor = ColorHelper.ParseColorFromString(IniFunction.getString("DefaultTable", "CellBgColor", "255,255,255", IniFunction.FileName));
            string fontName = IniFunction.getString("DefaultTable", "FontName", "Calibri", IniFunction.FileName);
            // float.Parse throws FormatException on a value that is not a number, which the
            // caller's catch reports before any table is touched.
            float fontSize = float.Parse(IniFunction.getString("DefaultTable", "FontSize", "20", IniFunction.FileName));
            Color fontColor = ColorHelper.ParseColorFromString(IniFunction.getString("DefaultTable", "FontColor", "0,0,0", IniFunction.FileName));
            Color gridLineColor = ColorHelper.ParseColorFromString(IniFunction.getString("DefaultTable", "GridLineColor", "192,192,192", IniFunction.FileName));
            Color headerBgColor = ColorHelper.ParseColorFromString(IniFunction.getString("DefaultTable", "HeaderBgColor", "0,120,215", IniFunction.FileName));
            Color headerFontColor = ColorHelper.ParseColorFromString(IniFunction.getString("DefaultTable", "HeaderFontColor", "255,255,255", IniFunction.FileName));

            // 遍历幻灯片中的所有形状，查找表格
            foreach (Shape shape in slide.Shapes)
            {
                // Only shapes that hold a table are counted; other shapes on the slide are
                // skipped.
                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    // Counted before styling, so the count includes a table whose styling later
                    // throws, though the throw stops the count from being returned.
                    processedCount++;
                    
                    // 获取表格对象
                    Microsoft.Office.Interop.PowerPoint.Table table = shape.Table;
                    
                    // 使用更强制性的方式设置边框，确保所有边框都能正确应用
                    for (int rowIndex = 1; rowIndex <= table.Rows.Count; rowIndex++)
                    {
                        // Rows and columns are indexed from 1, as Table.Cell expects; this first
                        // pass borders every cell before any fill or text change.
                        for (int colIndex = 1; colIndex <= table.Columns.Count; colIndex++)
                        {
                            // 获取每个单元格
                            Microsoft.Office.Interop.PowerPoint.Cell cell = table.Cell(rowIndex, colIndex);
                            
                            // 设置单元格四边边框为网格线颜色
                            ApplyBorders(cell, gridLineColor, 1);
                        }
                    }
                    
                    // 遍历表格中的所有单元格
                    for (int rowIndex = 1; rowIndex <= table.Rows.Count; rowIndex++)
                    {
                        // The second pass applies borders again, then fill, font and colours, so a
                        // cell's lines are set both before and after its fill changes.
                        for (int colIndex = 1; colIndex <= table.Columns.Count; colIndex++)
                        {
                            // 获取单元格
                            Microsoft.Office.Interop.PowerPoint.Cell cell = table.Cell(rowIndex, colIndex);
                            
                            // 确保边框应用
                            ApplyBorders(cell, gridLineColor, 1);
                            
                            // 判断这是否是标题行（第一行为标题行）
                            bool isHeaderRow = rowIndex == 1;
                            
                            // 获取单元格的Fill
                            Microsoft.Office.Interop.PowerPoint.FillFormat cellFillFormat = cell.Shape.Fill;
                            
                            // 使用鲁棒的背景色设置方法
                            CellFillHelper.SetCellBackgroundRobust(cellFillFormat, cellBgColor);
                            
                            // 获取文本范围
                            Microsoft.Office.Core.TextRange2 textRange = cell.Shape.TextFrame2.TextRange;
                            
                            // 设置文本格式
                            textRange.Font.Name = fontName;
                            // The whole cell text range is set at once, so every run in the cell
                            // gets the same name and size.
                            textRange.Font.Size = fontSize;
                            
                            // 设置文本颜色
                            int colorValue = (fontColor.R | (fontColor.G << 8) | (fontColor.B << 16));
                            // The value is packed with red in the low byte and blue in the high
                            // byte, the layout this RGB property takes; for 0,0,0 the result is 0.
                            textRange.Font.Fill.ForeColor.RGB = colorValue;

                            // 手动设置边框颜色
                            SetBordersColor(cell.Borders, gridLineColor);
                            
                            // 为标题行设置特殊了样式颜色
                            if (isHeaderRow)
                            {
                                // 标题行背景色设置
                                CellFillHelper.SetCellBackgroundRobust(cellFillFormat, headerBgColor);
                                //标题行文字颜色设置
                                byte r = headerFontColor.R;
                                // The header row was already given the body fill and font colour
                                // above; this branch overwrites both, so only rows 2 and up keep
                                // the body colours.
                                byte g = headerFontColor.G;
                                byte b = headerFontColor.B;
                                // With the default header font colour 255,255,255 this is 255 |
                                // 65280 | 16711680 = 16777215; with 0,120,215 it would be 0 |
                                // 30720 | 14090240 = 14120960.
                                int headerColorValue = (r | (g << 8) | (b << 16));
                                textRange.Font.Fill.ForeColor.RGB = headerColorValue;
                            }
                        }
                    }
                }
            }

            // Counts tables, not cells, so a slide with two tables of any size returns 2.
            return processedCount;
        }

        /// <summary>
        /// 手动设置表格边框颜色
        /// </summary>
        private static void SetBordersColor(Borders borders, Color color)
        {
            // Sets colour only; weight and visibility are left to ApplyBorders, which runs before
            // this for each cell.
            byte r = color.R;
            byte g = color.G;
            byte b = color.B;
            int colorValue = (r | (g << 8) | (b << 16));
            
            // 顺序设置四个边框颜色
            borders[PpBorderType.ppBorderTop].ForeColor.RGB = colorValue;
            // Same packed value for every side, in the same red-low, blue-high layout as the text
            // colours.
            borders[PpBorderType.ppBorderBottom].ForeColor.RGB = colorValue;
            borders[PpBorderType.ppBorderLeft].ForeColor.RGB = colorValue;
            borders[PpBorderType.ppBorderRight].ForeColor.RGB = colorValue;
            
            // 设置对角线边框颜色
            borders[PpBorderType.ppBorderDiagonalDown].ForeColor.RGB = colorValue;
            // The two diagonals get the grid colour as well, though this method never changes
            // whether they are shown.
            borders[PpBorderType.ppBorderDiagonalUp].ForeColor.RGB = colorValue;
        }

        /// <summary>
        /// 手动设置表格边框，确保四个边框都正确应用
        /// </summary>
        private static void ApplyBorders(Microsoft.Office.Interop.PowerPoint.Cell cell, Color color, float weight)
        {
            // The weight is given in points; both callers pass 1.
            byte r = color.R;
            byte g = color.G;
            byte b = color.B;
            // Packed the same way as in SetBordersColor, so the two helpers always write the same
            // value for the same colour.
            int colorValue = (r | (g << 8) | (b << 16));
            
            // 获取单元格的边框对象
            Microsoft.Office.Interop.PowerPoint.Borders borders = cell.Borders;
            
            // 遍历四个主要边框，确保所有边框都被正确设置
            foreach (PpBorderType borderType in new PpBorderType[] 
            { 
                PpBorderType.ppBorderTop, 
                PpBorderType.ppBorderBottom, 
                PpBorderType.ppBorderLeft, 
                PpBorderType.ppBorderRight 
            })
            {
                // Only the four outer sides are touched here; the diagonals keep whatever weight
                // and visibility they had.
                Microsoft.Office.Interop.PowerPoint.LineFormat border = borders[borderType];
                
                // 强制设置边框宽度
                border.Weight = weight;
                
                // 强制设置边框颜色
                border.ForeColor.RGB = colorValue;
                
                // 强制显示边框
                border.Visible = MsoTriState.msoTrue;
            }
        }
    }
}
