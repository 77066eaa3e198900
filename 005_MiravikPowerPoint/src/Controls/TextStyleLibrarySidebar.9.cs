/*
 * Applies one text style (font name, also used as the East Asian font, plus size, bold flag and
 * RGB color) to every text-bearing shape on the slide shown in PowerPoint's active window.
 * ApplyTemplateToCurrentSlide finds the application, window and slide through PptHandler and turns
 * the weight and hex color into a bool and three components. It then tries a generated VBA macro
 * (ApplyTemplateUsingVBA) and falls back to walking the shapes through the COM object model
 * (ApplyTemplateUsingCOM) only when the VBA route throws. The COM route styles plain text frames,
 * SmartArt nodes and table cells directly and hands group shapes to ApplyTemplateToGroup, which
 * recurses through nested groups. After either route succeeds, the slide is refreshed, passed
 * again to ForceApplyTemplateToAllText, and a macro named PersistTemplateSettings is run, whose
 * failure is only logged.
 */
using System;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using Miravik.Model;
using Miravik.Common;
using Miravik.PowerPoint.Component;

namespace Miravik.PowerPoint.Controls
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>
    /// 文字样式库侧边栏
    /// </summary>
    public partial class TextStyleLibrarySidebar : UserControl
    {
        #region 模板样式应用方法

        /// <summary>
        /// 将选中的模板样式应用到当前幻灯片
        /// </summary>
        /// <param name="fontName">字体名称</param>
        /// <param name="fontSize">字体大小</param>
        /// <param name="fontWeight">字体粗细</param>
        /// <param name="color">字体颜色</param>
        private static void ApplyTemplateToCurrentSlide(string fontName, int fontSize, string fontWeight, string color)
        {
            // Every exception raised in this block, including the three explicit ones below,
            // reaches the catch at the bottom and is rethrown with the prefix 应用模板样式失败, so callers
            // always get a plain Exception whose message carries the whole chain of messages.
            try
            {
                // 使用PptHandler获取PowerPoint应用程序对象
                PowerPoint.Application app = Miravik.Common.PptHandler.Instance.pptApp;
                
                if (app == null)
                {
                    // Thrown before any slide is touched; after the outer catch rewraps it, the
                    // caller sees 应用模板样式失败: PowerPoint应用程序未初始化.
                    throw new Exception("PowerPoint应用程序未初始化");
                }
                
                // 获取活动窗口
                PowerPoint.DocumentWindow activeWindow = app.ActiveWindow;
                if (activeWindow == null)
                {
                    throw new Exception("没有活动窗口");
                }
                
                // 直接使用当前幻灯片，而不是主母版样式
                PowerPoint.Slide currentSlide = (PowerPoint.Slide)activeWindow.View.Slide;
                // Only the slide shown in the active window is styled, not masters or other
                // slides; a null slide stops here before any shape is changed.
                if (currentSlide == null)
                {
                    throw new Exception("没有当前幻灯片");
                }
                
                // 解析字体粗细
                bool isBold = fontWeight.ToLower() == "bold" || fontWeight.ToLower() == "粗体";
                
                // 解析颜色（将RGB十六进制转换为RGB分量）
                int[] rgbColor = ConvertHexToRgb(color);
                
                // Order matters: the VBA route runs first and the COM route runs only if it
                // throws. The VBA macro ends with ActivePresentation.Save, so a successful first
                // attempt also saves the presentation, which the COM route never does. fontWeight
                // must be non-null, since ToLower above would otherwise throw into the outer
                // catch.
                try
                {
                    // 先尝试通过VBA方式应用（如果VBA可用）
                    ApplyTemplateUsingVBA(currentSlide, fontName, fontSize, isBold, rgbColor);
                }
                catch (Exception vbaEx)
                {
                    // VBA失败，降级到COM方式
                    LogHelper.Warn($"VBA应用模板样式失败，改用COM方式：{vbaEx.Message}");
                    
                    try
                    {
                        // The COM route receives the same already-parsed values, so the weight and
                        // color are interpreted once for both routes.
                        ApplyTemplateUsingCOM(currentSlide, fontName, fontSize, isBold, rgbColor);
                    }
                    catch (Exception ex)
                    {
                        // When both routes fail, only the COM error's message is carried on, and
                        // the outer catch wraps it again, giving 应用模板样式失败: 模板样式应用失败: followed by
                        // the COM message; the VBA error appears only in the warning log.
                        throw new Exception($"模板样式应用失败: {ex.Message}");
                    }
                }
                
                // 强制刷新幻灯片显示，确保用户可以立即看到效果
                ForceRefreshAndSync(app, activeWindow);
                
                // 再次外层确保全部文本框被覆盖（增强补刀）
                ForceApplyTemplateToAllText(currentSlide, fontName, fontSize, isBold, rgbColor);
                
                // 额外：对当前幻灯片整体设置基础/基础EA字体，并再次确保中文字符应用（双重保障）
                try
                {
                    // Doubling each double quote lets the font name sit inside a VBA string
                    // literal; a name such as My "Bold" Font becomes My ""Bold"" Font between the
                    // quotes.
                    string safeFont = fontName.Replace("\"", "\"\"");
                    // Four identical blocks of seven values (font, far-east font, size,
                    // True/False, red, green, blue) fill {0} to {27}: text frames, their
                    // per-character pass, SmartArt nodes and their per-character pass. The last
                    // two arguments fill {28} and {29}, so table cells get only the font names.
                    // Characters whose Asc is above 127 are restyled one by one. The empty
                    // ErrorHandler makes any VBA error end the sub quietly.
                    string vbaScript = string.Format(@"
Sub PersistTemplateSettings()
    Dim sld As Slide
    Dim shp As Shape
    Dim tr As TextRange
    Dim i As Long
    
    On Error GoTo ErrorHandler
    
    Set sld = ActiveWindow.View.Slide
    
    For Each shp In sld.Shapes
        If shp.HasTextFrame Then
            If shp.TextFrame.HasText Then
                Set tr = shp.TextFrame.TextRange
                tr.Font.Name = ""{0}""
                tr.Font.NameFarEast = ""{1}""
                tr.Font.Size = {2}
                tr.Font.Bold = {3}
                tr.Font.Color.RGB = RGB({4}, {5}, {6})
                
                For i = 1 To tr.Length
                    If Asc(Mid(tr.Text, i, 1)) > 127 Then
                        tr.Characters(i, 1).Font.Name = ""{7}""
                        tr.Characters(i, 1).Font.NameFarEast = ""{8}""
                        tr.Characters(i, 1).Font.Size = {9}
                        tr.Characters(i, 1).Font.Bold = {10}
                        tr.Characters(i, 1).Font.Color.RGB = RGB({11}, {12}, {13})
                    End If
                Next i
            End If
        End If
        
        If shp.HasSmartArt Then
            Dim node As SmartArtNode
            For Each node In shp.SmartArt.AllNodes
                If node.TextFrame2.HasText Then
                    Set tr = node.TextFrame2.TextRange
                    tr.Font.Name = ""{14}""
                    tr.Font.NameFarEast = ""{15}""
                    tr.Font.Size = {16}
                    tr.Font.Bold = {17}
                    tr.Font.Fill.ForeColor.RGB = RGB({18}, {19}, {20})
                    
                    For i = 1 To tr.Length
                        If Asc(Mid(tr.Text, i, 1)) > 127 Then
                            tr.Characters(i, 1).Font.Name = ""{21}""
                            tr.Characters(i, 1).Font.NameFarEast = ""{22}""
                            tr.Characters(i, 1).Font.Size = {23}
                            tr.Characters(i, 1).Font.Bold = {24}
                            tr.Characters(i, 1).Font.Fill.ForeColor.RGB = RGB({25}, {26}, {27})
                        End If
                    Next i
                End If
            Next node
        End If
        
        If shp.HasTable Then
            Dim r As Long, c As Long
            For r = 1 To shp.Table.Rows.Count
                For c = 1 To shp.Table.Columns.Count
                    If shp.Table.Cell(r, c).Shape.HasTextFrame Then
                        If shp.Table.Cell(r, c).Shape.TextFrame.HasText Then
                            Set tr = shp.Table.Cell(r, c).Shape.TextFrame.TextRange
                            tr.Font.Name = ""{28}""
                            tr.Font.NameFarEast =""{29}""
                        End If
                    End If
                Next c
            Next r
        End If
    Next shp
    
    Application.ScreenUpdating = True
    Application.ScreenUpdating = False
    
    Exit Sub
    
ErrorHandler:
End Sub
", 
                    safeFont, safeFont, fontSize, isBold ? "True" : "False", rgbColor[0], rgbColor[1], rgbColor[2],
                    safeFont, safeFont, fontSize, isBold ? "True" : "False", rgbColor[0], rgbColor[1], rgbColor[2],
                    safeFont, safeFont, fontSize, isBold ? "True" : "False", rgbColor[0], rgbColor[1], rgbColor[2],
                    safeFont, safeFont, fontSize, isBold ? "True" : "False", rgbColor[0], rgbColor[1], rgbColor[2],
                    safeFont, safeFont);
                
                // Application.Run calls the macro by name. Any error from this step goes to the
                // catch below, which only logs a warning, so the formatting already applied stays
                // and the method returns normally.
                app.Run("PersistTemplateSettings");
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"持久化模板样式设置失败：{ex.Message}");
            }
        }

            catch (Exception ex)
            {
                // Only the message is copied into the new exception; the original exception is not
                // attached as InnerException, so its stack trace is lost here.
                throw new Exception($"应用模板样式失败: {ex.Message}");
            }
        }

        /// <summary>
            /// 使用 VBA 方式应用模板样式（更完整的方式）
            /// </summary>
            private static void ApplyTemplateUsingVBA(PowerPoint.Slide slide, string fontName, int fontSize, bool isBold, int[] rgbColor)
            {
                // Errors from building or running the script are logged as errors and rethrown
                // with throw;, which keeps the original stack, so ApplyTemplateToCurrentSlide can
                // fall back to the COM route.
                try
                {
                    string safeFont = fontName.Replace("\"", "\"\"");
                    // The macro finds its slide by SlideIndex ({0}) inside ActivePresentation, so
                    // the passed slide must belong to the active presentation. The other 28
                    // arguments are four blocks of seven, filling text frames, their per-character
                    // pass, SmartArt nodes and table cells. On Error Resume Next skips failing
                    // statements inside the macro instead of raising them. Example: slide 3,
                    // Arial, 24, bold, red gives Slides(3), tr.Font.Size = 24, tr.Font.Bold = True
                    // and RGB(255, 0, 0).
                    string vbaScript = string.Format(@"
Sub ApplyTemplateStyle()
    On Error Resume Next
    
    Dim sld As Slide
    Dim shp As Shape
    Dim tr As TextRange
    Dim i As Integer
    
    Set sld = ActivePresentation.Slides({0})
    
    For Each shp In sld.Shapes
        If shp.HasTextFrame Then
            If shp.TextFrame.HasText Then
                Set tr = shp.TextFrame.TextRange
                tr.Font.Name = ""{1}""
                tr.Font.NameFarEast = ""{2}""
                tr.Font.Size = {3}
                tr.Font.Bold = {4}
                tr.Font.Color.RGB = RGB({5}, {6}, {7})
                
                ' 逐字符检查并应用样式（确保中文字符也被正确应用）
                For i = 1 To tr.Length
                    If Asc(Mid(tr.Text, i, 1)) > 127 Then
                        tr.Characters(i, 1).Font.Name = ""{8}""
                        tr.Characters(i, 1).Font.NameFarEast = ""{9}""
                        tr.Characters(i, 1).Font.Size = {10}
                        tr.Characters(i, 1).Font.Bold = {11}
                        tr.Characters(i, 1).Font.Color.RGB = RGB({12}, {13}, {14})
                    End If
                Next i
            End If
        End If
        
        ' 处理SmartArt
        If shp.HasSmartArt Then
            Dim sa As SmartArt
            Dim node As SmartArtNode
            Dim nodeTr As TextRange
            
            Set sa = shp.SmartArt
            For Each node In sa.AllNodes
                If node.TextFrame2.HasText Then
                    Set nodeTr = node.TextFrame2.TextRange
                    nodeTr.Font.Name = ""{15}""
                    nodeTr.Font.NameFarEast = ""{16}""
                    nodeTr.Font.Size = {17}
                    nodeTr.Font.Bold = {18}
                    nodeTr.Font.Fill.ForeColor.RGB = RGB({19}, {20}, {21})
                End If
            Next node
        End If
        
        ' 处理表格
        If shp.HasTable Then
            Dim tbl As Table
            Dim r As Long, c As Long
            Dim cellTr As TextRange
            
            Set tbl = shp.Table
            For r = 1 To tbl.Rows.Count
                For c = 1 To tbl.Columns.Count
                    If tbl.Cell(r, c).Shape.HasTextFrame Then
                        If tbl.Cell(r, c).Shape.TextFrame.HasText Then
                            Set cellTr = tbl.Cell(r, c).Shape.TextFrame.TextRange
                            cellTr.Font.Name = ""{22}""
                            cellTr.Font.NameFarEast = ""{23}""
                            cellTr.Font.Size = {24}
                            cellTr.Font.Bold = {25}
                            cellTr.Font.Color.RGB = RGB({26}, {27}, {28})
                        End If
                    End If
                Next c
            Next r
        End If
    Next shp
    
    Application.ScreenRefresh
    ActivePresentation.Save
    
    On Error GoTo 0
End Sub",
                        ((PowerPoint._Slide)slide).SlideIndex,
                        safeFont, safeFont, fontSize, isBold ? "True" : "False", rgbColor[0], rgbColor[1], rgbColor[2],
                        safeFont, safeFont, fontSize, isBold ? "True" : "False", rgbColor[0], rgbColor[1], rgbColor[2],
                        safeFont, safeFont, fontSize, isBold ? "True" : "False", rgbColor[0], rgbColor[1], rgbColor[2],
                        safeFont, safeFont, fontSize, isBold ? "True" : "False", rgbColor[0], rgbColor[1], rgbColor[2]);
                
                // 使用 VBAHelperV2 执行 VBA 脚本
                VBAHelperV2 helper = new VBAHelperV2();
                // The entry name passed here must match the Sub name declared in the script above.
                helper.ExecuteVbaFromString(vbaScript, "ApplyTemplateStyle");
                    }
            catch (Exception vbaEx)
            {
                LogHelper.Error($"执行VBA应用模板样式失败: {vbaEx.Message}", vbaEx);
                throw;
            }
        }

        /// <summary>
            /// 使用COM方式应用模板样式
            /// </summary>
            private static void ApplyTemplateUsingCOM(PowerPoint.Slide slide, string fontName, int fontSize, bool isBold, int[] rgbColor)
            {
                // The outer catch sees only errors outside the per-shape try, such as enumerating
                // the Shapes collection; these are logged and rethrown, and
                // ApplyTemplateToCurrentSlide then reports failure.
                try
                {
                    int processedCount = 0;
                    
                    // 遍历所有形状
                    foreach (PowerPoint.Shape shape in ((PowerPoint._Slide)slide).Shapes)
                    {
                        // Each shape has its own try, so a shape that throws is logged and skipped
                        // while the remaining shapes are still styled.
                        try
                        {
                            // 处理文本框
                            if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                // Empty text frames are skipped and keep their existing
                                // formatting.
                                if (shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    PowerPoint.TextRange textRange = shape.TextFrame.TextRange;
                                    
                                    // 先设置整个文本范围
                                    textRange.Font.Name = fontName;
                                    textRange.Font.NameFarEast = fontName;  // 设置东亚字体名称，确保中文显示
                                    textRange.Font.Size = fontSize;
                                    // Font.Bold is an MsoTriState, so the bool is mapped to
                                    // msoTrue or msoFalse.
                                    textRange.Font.Bold = isBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                                    // Office packs color with red in the lowest byte, then green,
                                    // then blue. For example, 255, 128, 0 gives 255 | 32768 | 0 =
                                    // 33023 (0x0080FF). Each component must lie in 0 to 255, or it
                                    // spills into its neighbour's byte.
                                    textRange.Font.Color.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);
                                    
                                    processedCount++;
                                }
                            }

                            // 处理SmartArt
                            if (shape.HasSmartArt == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                // SmartArt, table and group handling each have their own try, so a
                                // failure in one is logged without skipping the later checks for
                                // the same shape.
                                try
                                {
                                    // 直接遍历SmartArt的所有节点，而不是通过形状
                                    foreach (Microsoft.Office.Core.SmartArtNode node in shape.SmartArt.AllNodes)
                                    {
                                        // Nodes are reached through TextFrame2, so the range is a
                                        // TextRange2, and its color is set through
                                        // Font.Fill.ForeColor instead of Font.Color. Unlike the
                                        // VBA macro, this route has no per-character pass.
                                        if (node.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                        {
                                            Microsoft.Office.Core.TextRange2 tr = node.TextFrame2.TextRange;
                                            tr.Font.Name = fontName;
                                            tr.Font.NameFarEast = fontName;
                                            tr.Font.Size = fontSize;
                                            tr.Font.Bold = isBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                                            tr.Font.Fill.ForeColor.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);
                                        }
                                    }
                                    processedCount++;
                                }
                                catch (Exception smartArtEx)
                                {
                                    LogHelper.Warn($"模板样式处理SmartArt失败：{smartArtEx.Message}");
                                }
                            }

                            // 处理表格
                            if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                try
                                {
                                    PowerPoint.Table table = shape.Table;
                                    // Table rows and columns are 1-based, so both loops run from 1
                                    // to Count inclusive.
                                    for (int r = 1; r <= table.Rows.Count; r++)
                                    {
                                        for (int c = 1; c <= table.Columns.Count; c++)
                                        {
                                            // Each cell with text gets the full style, color
                                            // included, the same as a plain text frame.
                                            PowerPoint.Cell cell = table.Cell(r, c);
                                            if (cell.Shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                                            {
                                                if (cell.Shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                                {
                                                    PowerPoint.TextRange tr = cell.Shape.TextFrame.TextRange;
                                                    tr.Font.Name = fontName;
                                                    tr.Font.NameFarEast = fontName;
                                                    tr.Font.Size = fontSize;
                                                    tr.Font.Bold = isBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                                                    tr.Font.Color.RGB = rgbColor[0] | (rgbColor[1] << 8) | (rgbColor[2] << 16);
                                                }
                                            }
                                        }
                                    }
                                    processedCount++;
                                }
                                catch (Exception tableEx)
                                {
                                    LogHelper.Warn($"模板样式处理表格失败：{tableEx.Message}");
                                }
                            }

                            // 处理组合形状
                            if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                            {
                                // Groups are recognised by shape type, and their members are
                                // styled through ApplyTemplateToGroup rather than through the
                                // branches above.
                                try
                                {
                                    ApplyTemplateToGroup(shape, fontName, fontSize, isBold, rgbColor);
                                    processedCount++;
                                }
                                catch (Exception groupEx)
                                {
                                    LogHelper.Warn($"模板样式处理分组失败：{groupEx.Message}");
                                }
                            }
                        }
                        catch (Exception shapeEx)
                        {
                            LogHelper.Warn($"模板样式处理形状失败：{shapeEx.Message}");
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Logged as an error and rethrown, so the failure surfaces in
                    // ApplyTemplateToCurrentSlide as the final 模板样式应用失败 exception.
                    LogHelper.Error($"COM应用模板样式失败: {ex.Message}", ex);
                    throw;
                }
            }

            /// <summary>
        /// 递归应用模板样式到组合形状中的所有文本框
        /// </summary>
        /// <param name="groupShape">组合形状对象</param>
        /// <param name="fontName">字体名称</param>
        /// <param name="fontSize">字体大小</param>
        /// <param name="isBold">是否加粗</param>
        /// <param name="rgbColor">RGB颜色分量</param>
        private static void ApplyTemplateToGroup(PowerPoint.Shape groupShape, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            // Any exception stops this group's walk at the failing member with nothing logged:
            // members already visited keep the new style and later ones stay unchanged. Because
            // each nested call has its own catch, a failure inside an inner group does not stop
            // its parent's loop.
            try
            {
                // 遍历组合内的所有子形状
                foreach (PowerPoint.Shape subShape in groupShape.GroupItems)
                {
                    // 如果子形状仍然是分组，递归处理
                    if (subShape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                    {
                        // Recursion goes as deep as the group nesting; only non-group members are
                        // passed to ApplyTemplateToShape.
                        ApplyTemplateToGroup(subShape, fontName, fontSize, isBold, rgbColor);
                    }
                    else
                    {
                        // 处理具有文本框的子形状
                        ApplyTemplateToShape(subShape, fontName, fontSize, isBold, rgbColor);
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        #endregion
    }


}
