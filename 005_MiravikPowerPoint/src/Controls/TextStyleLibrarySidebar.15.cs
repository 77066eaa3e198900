/*
 * Applies one text style (font name for both Latin and East Asian text, size, bold and colour) to
 * the text of shapes, SmartArt, tables and groups on the slide in PowerPoint's active window.
 * ApplyStyleToCurrentSlide finds the application, window and slide. It then tries
 * ApplyStyleUsingVBA, which generates and runs a VBA macro, and falls back to ApplyStyleUsingCOM,
 * which sets the same properties through interop and hands group shapes to the recursive
 * ApplyStyleToGroup. After either path it refreshes, applies the style to all text again and
 * verifies the result, retrying the VBA path once before giving up. All methods here are static
 * and share no fields: they take the style as arguments and reach PowerPoint through
 * PptHandler.Instance or the active window.
 */
using Miravik.Common;
using Miravik.Model;
using Miravik.PowerPoint.Component;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DataFormat = System.Windows.Forms.DataFormats;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
using TextRange = Microsoft.Office.Interop.PowerPoint.TextRange;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        #region 私有方法
        // 样式应用方法 - 与字体应用逻辑类似
        private static void ApplyStyleToCurrentSlide(string styleName, string fontName, int fontSize, string fontWeight, string color)
        {
            // Every failure below, from a missing window to a failed verification, leaves this
            // method as an exception. The final catch rethrows with a bare throw, so callers see
            // the original exception type and stack trace.
            try
            {
                // The application, the active window and the current slide are each checked for
                // null in turn, and a plain Exception is thrown at the first one missing, so
                // nothing past these checks runs without a slide.
                var pptApp = PptHandler.Instance.pptApp;
                if (pptApp == null)
                    throw new Exception("PowerPoint应用程序未初始化");

                var activeWindow = pptApp.ActiveWindow;
                if (activeWindow == null)
                    throw new Exception("没有活动窗口");

                // If View.Slide returns an object that is not a Slide, the cast throws
                // InvalidCastException before the null check and that exception propagates as is.
                var slide = (Slide)activeWindow.View.Slide;
                if (slide == null)
                    throw new Exception("没有当前幻灯片");

                // fontWeight is lower-cased and compared with "bold" and with its Chinese
                // equivalent. Any other value, such as "normal" or "600", gives non-bold. A null
                // fontWeight throws NullReferenceException here.
                bool isBold = fontWeight.ToLower() == "bold" || fontWeight.ToLower() == "粗体";
                // Both apply paths read this array at indexes 0, 1 and 2 without checking its
                // length, so it must hold at least three entries.
                int[] rgbColor = ConvertHexToRgb(color);

                // 先检查现有文本框的状态
                CheckCurrentFontStatus(slide);

                // 使用与字体应用相同的多层次策略
                // 方案1：优先使用VBA（更直接的方法）
                try
                {
                    // The VBA path runs first. The COM path runs only if the VBA path throws, and
                    // the method fails with a message carrying both error texts only if both paths
                    // throw. Errors raised by individual statements inside the macro are caught by
                    // its own On Error handler and skipped, so they do not surface here.
                    ApplyStyleUsingVBA(slide, fontName, fontSize, isBold, rgbColor);
                }
                catch (Exception ex)
                {
                    // 方案2：VBA失败时使用COM方式
                    try
                    {
                        // Reached only after the VBA attempt threw. ex stays in scope so that its
                        // message can be joined with the COM message if this call throws as well.
                        ApplyStyleUsingCOM(slide, fontName, fontSize, isBold, rgbColor);
                    }
                    catch (Exception ex2)
                    {
                        throw new Exception($"所有样式应用方案都失败了: VBA={ex.Message}, COM={ex2.Message}");
                    }
                }

                // 强制刷新和确保同步：样式应用后立即执行（参照字体应用逻辑）
                ForceRefreshAndSync(pptApp, activeWindow);
                
                // 额外确保所有文本都应用了当前样式（解决新文本无样式的问题）
                ForceApplyStyleToAllText(slide, fontName, fontSize, isBold, rgbColor);

                // 验证样式是否正确应用（只检查，不再循环重新应用）
                bool verificationPassed = VerifyStyleApplication(slide, fontName, fontSize, isBold);
                
                // Verification is given only the font name, size and bold flag, not the colour, so
                // a colour difference alone does not trigger this retry.
                if (!verificationPassed)
                {
                    // 如果验证失败，尝试重新应用一次（只尝试一次，避免循环）
                    try
                    {
                        // The retry uses only the VBA path, with no COM fallback, and refreshes
                        // before checking again so that verification reads the updated state. If
                        // anything here throws, the exception is swallowed and verificationPassed
                        // stays false.
                        ApplyStyleUsingVBA(slide, fontName, fontSize, isBold, rgbColor);
                        ForceRefreshAndSync(pptApp, activeWindow);
                        // 最后一次验证
                        verificationPassed = VerifyStyleApplication(slide, fontName, fontSize, isBold);
                    }
                    catch (Exception)
                    {
                        // 重新应用失败，继续执行
                    }
                }
                
                // Reached when the first check and the single retry both failed, or when the retry
                // threw before it could verify.
                if (!verificationPassed)
                {
                    throw new Exception("样式应用验证失败，请检查PowerPoint状态或手动刷新");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        // 使用VBA应用样式（参照字体应用逻辑）
        private static void ApplyStyleUsingVBA(Slide slide, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            // The macro source is built by interpolating the arguments straight into the VBA text.
            // The font name has each double quote doubled so it stays inside a VBA string literal:
            // Ab"c becomes Ab""c, which VBA reads back as Ab"c. The size is inserted as a bare
            // integer, bold as True or False, and the colour as RGB(rgbColor[0], rgbColor[1],
            // rgbColor[2]). The macro walks ActiveWindow.View.Slide itself rather than the slide
            // argument.
            var vbaHelper = new VBAHelperV2();

            // 转义字体名称中的特殊字符
            string escapedFontName = fontName.Replace("\"", "\"\"");

            // VBA脚本：参照字体应用逻辑，遍历所有形状并应用样式
            string vbaScript = $"""

        Sub ApplyStyleToAllShapes()
            Dim shp As Shape
            Dim node As SmartArtNode
            Dim r As Long, c As Long
            Dim appliedCount As Long
            Dim totalCount As Long
            Dim textRange As TextRange
            Dim i As Long
            
            On Error GoTo ErrorHandler
            
            Debug.Print "开始应用样式: {escapedFontName}, 大小: {fontSize}, 粗细: {(isBold ? "粗体" : "正常")}"
            appliedCount = 0
            totalCount = 0
            
            ' 处理所有形状
            For Each shp In ActiveWindow.View.Slide.Shapes
                totalCount = totalCount + 1
                Debug.Print "处理形状: " & shp.Name
                
                ' 普通文本框 - 与字体应用相同的逻辑
                If shp.HasTextFrame = msoTrue And shp.TextFrame.HasText = msoTrue Then
                    Debug.Print "  应用样式到文本框: " & shp.TextFrame.TextRange.Text
                    Set textRange = shp.TextFrame.TextRange
                    
                    ' 先设置整体样式
                    textRange.Font.Name = "{escapedFontName}"
                    textRange.Font.NameFarEast = "{escapedFontName}"
                    textRange.Font.Size = {fontSize}
                    textRange.Font.Bold = {(isBold ? "True" : "False")}
                    textRange.Font.Color.RGB = RGB({rgbColor[0]}, {rgbColor[1]}, {rgbColor[2]})
                    
                    ' 逐字符检查并应用样式（确保中文字符也被正确应用）
                    For i = 1 To textRange.Length
                        If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                            ' 中文字符，确保使用正确的样式
                            textRange.Characters(i, 1).Font.Name = "{escapedFontName}"
                            textRange.Characters(i, 1).Font.NameFarEast = "{escapedFontName}"
                            textRange.Characters(i, 1).Font.Size = {fontSize}
                            textRange.Characters(i, 1).Font.Bold = {(isBold ? "True" : "False")}
                            textRange.Characters(i, 1).Font.Color.RGB = RGB({rgbColor[0]}, {rgbColor[1]}, {rgbColor[2]})
                            Debug.Print "    中文字符样式已设置: " & Mid(textRange.Text, i, 1)
                        End If
                    Next i
                    
                    appliedCount = appliedCount + 1
                    Debug.Print "  文本框样式已设置为: " & textRange.Font.Name & ", 大小: " & textRange.Font.Size
                End If
                
                ' SmartArt - 与字体应用相同的逻辑
                If shp.HasSmartArt = msoTrue Then
                    Debug.Print "  处理SmartArt: " & shp.Name
                    For Each node In shp.SmartArt.AllNodes
                        If node.TextFrame2.HasText = msoTrue Then
                            Debug.Print "    应用样式到SmartArt节点: " & node.TextFrame2.TextRange.Text
                            Set textRange = node.TextFrame2.TextRange
                            
                            ' 先设置整体样式
                            textRange.Font.Name = "{escapedFontName}"
                            textRange.Font.NameFarEast = "{escapedFontName}"
                            textRange.Font.Size = {fontSize}
                            textRange.Font.Bold = {(isBold ? "True" : "False")}
                            textRange.Font.Fill.ForeColor.RGB = RGB({rgbColor[0]}, {rgbColor[1]}, {rgbColor[2]})
                            
                            ' 逐字符检查并应用样式
                            For i = 1 To textRange.Length
                                If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                                    textRange.Characters(i, 1).Font.Name = "{escapedFontName}"
                                    textRange.Characters(i, 1).Font.NameFarEast = "{escapedFontName}"
                                    textRange.Characters(i, 1).Font.Size = {fontSize}
                                    textRange.Characters(i, 1).Font.Bold = {(isBold ? "True" : "False")}
                                    textRange.Characters(i, 1).Font.Fill.ForeColor.RGB = RGB({rgbColor[0]}, {rgbColor[1]}, {rgbColor[2]})
                                End If
                            Next i
                            
                            appliedCount = appliedCount + 1
                            Debug.Print "    SmartArt节点样式已设置为: " & textRange.Font.Name
                        End If
                    Next node
                End If
                
                ' 分组 - 与字体应用相同的逻辑
                If shp.Type = msoGroup Then
                    Debug.Print "  处理分组: " & shp.Name
                    ApplyStyleToGroup shp, "{escapedFontName}", {fontSize}, {(isBold ? "True" : "False")}, RGB({rgbColor[0]}, {rgbColor[1]}, {rgbColor[2]})
                End If
                
                ' 表格 - 与字体应用相同的逻辑
                If shp.HasTable = msoTrue Then
                    Debug.Print "  处理表格: " & shp.Name
                    For r = 1 To shp.Table.Rows.Count
                        For c = 1 To shp.Table.Columns.Count
                            If shp.Table.Cell(r, c).Shape.HasTextFrame = msoTrue And shp.Table.Cell(r, c).Shape.TextFrame.HasText = msoTrue Then
                                Debug.Print "    应用样式到表格单元格: " & shp.Table.Cell(r, c).Shape.TextFrame.TextRange.Text
                                Set textRange = shp.Table.Cell(r, c).Shape.TextFrame.TextRange
                                
                                ' 先设置整体样式
                                textRange.Font.Name = "{escapedFontName}"
                                textRange.Font.NameFarEast = "{escapedFontName}"
                                textRange.Font.Size = {fontSize}
                                textRange.Font.Bold = {(isBold ? "True" : "False")}
                                textRange.Font.Color.RGB = RGB({rgbColor[0]}, {rgbColor[1]}, {rgbColor[2]})
                                
                                ' 逐字符检查并应用样式
                                For i = 1 To textRange.Length
                                    If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                                        textRange.Characters(i, 1).Font.Name = "{escapedFontName}"
                                        textRange.Characters(i, 1).Font.NameFarEast = "{escapedFontName}"
                                        textRange.Characters(i, 1).Font.Size = {fontSize}
                                        textRange.Characters(i, 1).Font.Bold = {(isBold ? "True" : "False")}
                                        textRange.Characters(i, 1).Font.Color.RGB = RGB({rgbColor[0]}, {rgbColor[1]}, {rgbColor[2]})
                                    End If
                                Next i
                                
                                appliedCount = appliedCount + 1
                                Debug.Print "    表格单元格样式已设置为: " & textRange.Font.Name
                            End If
                        Next c
                    Next r
                End If
            Next shp
            
            Debug.Print "样式应用完成，共处理 " & totalCount & " 个形状，成功应用 " & appliedCount & " 个文本对象"
            Exit Sub
            
        ErrorHandler:
            Debug.Print "VBA执行错误: " & Err.Description
            Resume Next
        End Sub

        Sub ApplyStyleToGroup(groupShape As Shape, fontName As String, fontSize As Long, isBold As Boolean, colorRGB As Long)
            Dim shp As Shape
            Dim node As SmartArtNode
            Dim textRange As TextRange
            Dim i As Long
            
            On Error GoTo ErrorHandler
            
            For Each shp In groupShape.GroupItems
                ' 普通文本框 - 与字体应用相同的逻辑
                If shp.HasTextFrame = msoTrue And shp.TextFrame.HasText = msoTrue Then
                    Debug.Print "    分组内应用样式到文本框: " & shp.TextFrame.TextRange.Text
                    Set textRange = shp.TextFrame.TextRange
                    
                    ' 先设置整体样式
                    textRange.Font.Name = fontName
                    textRange.Font.NameFarEast = fontName
                    textRange.Font.Size = fontSize
                    textRange.Font.Bold = isBold
                    textRange.Font.Color.RGB = colorRGB
                    
                    ' 逐字符检查并应用样式
                    For i = 1 To textRange.Length
                        If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                            textRange.Characters(i, 1).Font.Name = fontName
                            textRange.Characters(i, 1).Font.NameFarEast = fontName
                            textRange.Characters(i, 1).Font.Size = fontSize
                            textRange.Characters(i, 1).Font.Bold = isBold
                            textRange.Characters(i, 1).Font.Color.RGB = colorRGB
                        End If
                    Next i
                End If
                
                ' SmartArt - 与字体应用相同的逻辑
                If shp.HasSmartArt = msoTrue Then
                    For Each node In shp.SmartArt.AllNodes
                        If node.TextFrame2.HasText = msoTrue Then
                            Debug.Print "    分组内应用样式到SmartArt节点: " & node.TextFrame2.TextRange.Text
                            Set textRange = node.TextFrame2.TextRange
                            
                            ' 先设置整体样式
                            textRange.Font.Name = fontName
                            textRange.Font.NameFarEast = fontName
                            textRange.Font.Size = fontSize
                            textRange.Font.Bold = isBold
                            textRange.Font.Fill.ForeColor.RGB = colorRGB
                            
                            ' 逐字符检查并应用样式
                            For i = 1 To textRange.Length
                                If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                                    textRange.Characters(i, 1).Font.Name = fontName
                                    textRange.Characters(i, 1).Font.NameFarEast = fontName
                                    textRange.Characters(i, 1).Font.Size = fontSize
                                    textRange.Characters(i, 1).Font.Bold = isBold
                                    textRange.Characters(i, 1).Font.Fill.ForeColor.RGB = colorRGB
                                End If
                            Next i
                        End If
                    Next node
                End If
                
                ' 递归处理子分组
                If shp.Type = msoGroup Then
                    ApplyStyleToGroup shp, fontName, fontSize, isBold, colorRGB
                End If
            Next shp
            Exit Sub
            
        ErrorHandler:
            Debug.Print "分组处理错误: " & Err.Description
            Resume Next
        End Sub

        """;

            // ApplyStyleToAllShapes is the entry point. It checks text frames, SmartArt, groups
            // and tables in separate If blocks, so one shape can be styled by more than one block.
            // Groups go to the nested ApplyStyleToGroup sub, which handles text frames and
            // SmartArt and recurses into sub-groups, but does not handle tables. After styling a
            // range as a whole, both subs set the same properties again on every character whose
            // Asc code is above 127. On error, each sub prints the error with Debug.Print and
            // resumes at the next statement.
            vbaHelper.ExecuteVbaFromString(vbaScript, "ApplyStyleToAllShapes");
        }

        // 使用COM方式应用样式（VBA失败时的备用方案，参照字体应用逻辑）
        private static void ApplyStyleUsingCOM(Slide slide, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            // Used only after the VBA path threw. Unlike the macro, it styles each range once as a
            // whole and has no per-character pass.
            try
            {
                // Incremented once for each text frame, and once for each SmartArt shape, table or
                // group as a whole, not once per node or cell.
                int appliedCount = 0;

                // 遍历所有形状
                foreach (Shape shape in slide.Shapes)
                {
                    // An exception on one shape is logged as a warning and the loop moves on to
                    // the next shape, so one failing shape does not stop the rest of the slide.
                    try
                    {
                        // 处理普通文本框 - 与字体应用使用相同的处理方式
                        if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            // The text frame, SmartArt, table and group checks are independent
                            // ifs, so a shape that matches more than one of them is styled by each
                            // matching branch.
                            TextRange textRange = shape.TextFrame.TextRange;
                            textRange.Font.Name = fontName;
                            // NameFarEast is set to the same font as Name, so East Asian
                            // characters use the chosen font too.
                            textRange.Font.NameFarEast = fontName;
                            textRange.Font.Size = fontSize;
                            // Bold is written as the Office tri-state value, and only msoTrue or
                            // msoFalse is ever set.
                            textRange.Font.Bold = isBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                            // Packs rgbColor[0] into bits 16–23, rgbColor[1] into bits 8–15 and
                            // rgbColor[2] into bits 0–7, because << binds tighter than |. For
                            // {255, 128, 0} this gives 16711680 | 32768 | 0 = 16744448. Nothing
                            // masks the components, so a value above 255 spills into the
                            // neighbouring byte.
                            textRange.Font.Color.RGB = rgbColor[0] << 16 | rgbColor[1] << 8 | rgbColor[2];
                            appliedCount++;
                        }

                        // 处理SmartArt - 与字体应用使用相同的处理方式
                        if (shape.HasSmartArt == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            // SmartArt has its own try, so a failure while walking the nodes logs
                            // a SmartArt warning and still lets the table and group checks run for
                            // the same shape.
                            try
                            {
                                // 遍历SmartArt节点
                                foreach (SmartArtNode node in shape.SmartArt.AllNodes)
                                {
                                    // Node text is reached through TextFrame2, whose range is the
                                    // Office TextRange2 type. That type takes its colour through
                                    // Font.Fill.ForeColor rather than Font.Color, as the next
                                    // lines show.
                                    if (node.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        // 设置节点文本样式
                                        TextRange2 textRange = node.TextFrame2.TextRange;
                                        textRange.Font.Name = fontName;
                                        textRange.Font.NameFarEast = fontName;
                                        textRange.Font.Size = fontSize;
                                        textRange.Font.Bold = isBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                                        textRange.Font.Fill.ForeColor.RGB = rgbColor[0] << 16 | rgbColor[1] << 8 | rgbColor[2];
                                    }
                                }
                                // Counted once per SmartArt shape, after all its nodes, and only
                                // if the node loop finished without throwing.
                                appliedCount++;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn($"样式处理SmartArt失败：{ex.Message}");
                            }
                        }

                        // 处理表格 - 与字体应用使用相同的处理方式
                        if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            // Like SmartArt, tables have their own try, so a cell failure logs a
                            // table warning and stops only the remaining cells of this table.
                            try
                            {
                                // 遍历表格单元格
                                Microsoft.Office.Interop.PowerPoint.Table table = shape.Table;
                                // Interop table rows and columns are 1-based, so both loops run
                                // from 1 up to Count inclusive. A table with 3 rows and 2 columns
                                // visits (1,1), (1,2), (2,1) and so on up to (3,2).
                                for (int r = 1; r <= table.Rows.Count; r++)
                                {
                                    for (int c = 1; c <= table.Columns.Count; c++)
                                    {
                                        Cell cell = table.Cell(r, c);
                                        // A cell is styled only when its shape has a text frame
                                        // with text, so empty cells are left as they are.
                                        if (cell.Shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && cell.Shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                        {
                                            TextRange textRange = cell.Shape.TextFrame.TextRange;
                                            textRange.Font.Name = fontName;
                                            textRange.Font.NameFarEast = fontName;
                                            textRange.Font.Size = fontSize;
                                            textRange.Font.Bold = isBold ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
                                            textRange.Font.Color.RGB = rgbColor[0] << 16 | rgbColor[1] << 8 | rgbColor[2];
                                        }
                                    }
                                }
                                // One count per table, not per cell.
                                appliedCount++;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn($"样式处理表格失败：{ex.Message}");
                            }
                        }

                        // 处理分组形状 - 递归处理分组形状内的所有子形状
                        if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                        {
                            // ApplyStyleToGroup catches exceptions from its own loop, so failures
                            // inside a group do not reach the warning below, and appliedCount
                            // still increments once the call returns.
                            try
                            {
                                ApplyStyleToGroup(shape, fontName, fontSize, isBold, rgbColor);
                                appliedCount++;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warn($"样式处理分组失败：{ex.Message}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warn($"样式处理形状失败：{ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-shape try, such as enumerating
                // slide.Shapes. The error is logged and rethrown so that ApplyStyleToCurrentSlide
                // can build its combined VBA and COM message.
                LogHelper.Error("COM应用样式失败: " + ex.Message, ex);
                throw;
            }
        }

        // 分组内递归应用样式方法（参照字体应用逻辑）
        private static void ApplyStyleToGroup(Microsoft.Office.Interop.PowerPoint.Shape groupShape, string fontName, int fontSize, bool isBold, int[] rgbColor)
        {
            // Walks the group's items depth first: nested groups recurse, and every other item is
            // styled through ApplyStyleToShape. The try wraps the whole loop, so the first
            // exception at one level ends the remaining items at that level and is discarded
            // without logging. A recursive call catches its own exceptions, so after a failure
            // inside a sub-group the parent goes on to its next item.
            try
            {
                foreach (Shape item in groupShape.GroupItems)
                {
                    if (item.Type == MsoShapeType.msoGroup)
                    {
                        // 子分组递归处理
                        ApplyStyleToGroup(item, fontName, fontSize, isBold, rgbColor);
                    }
                    else
                    {
                        // 应用样式到子分组内的单个形状 - 使用与字体应用相同的处理方式
                        ApplyStyleToShape(item, fontName, fontSize, isBold, rgbColor);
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
