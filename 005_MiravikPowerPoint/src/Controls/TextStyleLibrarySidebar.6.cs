/*
 * Sets one font on all the text of a slide in one of two ways. ApplyFontUsingVBA builds a VBA
 * macro as a string with the font name spliced into it, then hands that text and the Sub name
 * ApplyFontToAllShapes to VBAHelperV2 to run. The macro handles text frames, SmartArt nodes and
 * table cells, and it reaches nested groups through ApplyFontToGroup. ApplyFontUsingCOM stays in
 * C#: it loops over the given slide's shapes and adds up the counts that ApplyFontToShapeWithCOM
 * returns for each one. Both methods are static and share no state.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Miravik.PowerPoint.Component;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace Miravik.PowerPoint.Controls {
    public partial class TextStyleLibrarySidebar : UserControl {
        #region VBA 方法

        /// <summary>
        /// 使用 VBA 方式应用字体
        /// 直接操作 Shape 的 TextFrame
        /// </summary>
        private static void ApplyFontUsingVBA(Slide slide, string fontName) {
            // VBA string literals write a quote as two quotes, so the name is escaped before it is
            // spliced in. For example, a name My"Font becomes My""Font inside the literal. The
            // macro never receives the slide argument. It reads ActiveWindow.View.Slide, so it
            // changes the slide shown in the active window. On each text range it first sets
            // Font.Name and Font.NameFarEast on the whole range. It then sets both again on each
            // character whose Asc code is above 127. If a step fails, the handler prints
            // Err.Description, and Resume Next carries on after the failing statement instead of
            // stopping the run. appliedCount and totalCount are only printed to the debug output
            // and are never returned to C#.
            VBAHelperV2 vbaHelper = new VBAHelperV2();

            // 为了防止字体名称包含引号，需要进行转义
            string escapedFontName = fontName.Replace("\"", "\"\"");

            // 构建 VBA 代码
            string vbaCode = $@"
Sub ApplyFontToAllShapes()
    Dim shp As Shape
    Dim node As SmartArtNode
    Dim r As Long, c As Long
    Dim appliedCount As Long
    Dim totalCount As Long
    Dim textRange As TextRange
    Dim i As Long
    
    On Error GoTo ErrorHandler
    
    Debug.Print ""开始应用字体: {escapedFontName}""
    appliedCount = 0
    totalCount = 0
    
    ' 处理所有形状
    For Each shp In ActiveWindow.View.Slide.Shapes
        totalCount = totalCount + 1
        Debug.Print ""处理形状: "" & shp.Name
        
        ' 普通文本框 - 增强版，逐字符应用字体
        If shp.HasTextFrame = msoTrue And shp.TextFrame.HasText = msoTrue Then
            Debug.Print ""  应用字体到文本框: "" & shp.TextFrame.TextRange.Text
            Set textRange = shp.TextFrame.TextRange
            
            ' 先设置整体字体
            textRange.Font.Name = ""{escapedFontName}""
            textRange.Font.NameFarEast = ""{escapedFontName}""
            
            ' 逐字符检查并应用字体（确保中文字符也被正确应用）
            For i = 1 To textRange.Length
                If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                    ' 中文字符，确保使用正确的字体
                    textRange.Characters(i, 1).Font.Name = ""{escapedFontName}""
                    textRange.Characters(i, 1).Font.NameFarEast = ""{escapedFontName}""
                    Debug.Print ""    中文字符字体已设置: "" & Mid(textRange.Text, i, 1)
                End If
            Next i
            
            appliedCount = appliedCount + 1
            Debug.Print ""  文本框字体已设置为: "" & textRange.Font.Name
        End If
        
        ' SmartArt - 增强版
        If shp.HasSmartArt = msoTrue Then
            Debug.Print ""  处理SmartArt: "" & shp.Name
            For Each node In shp.SmartArt.AllNodes
                If node.TextFrame2.HasText = msoTrue Then
                    Debug.Print ""    应用字体到SmartArt节点: "" & node.TextFrame2.TextRange.Text
                    Set textRange = node.TextFrame2.TextRange
                    
                    ' 先设置整体字体
                    textRange.Font.Name = ""{escapedFontName}""
                    textRange.Font.NameFarEast = ""{escapedFontName}""
                    
                    ' 逐字符检查并应用字体
                    For i = 1 To textRange.Length
                        If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                            textRange.Characters(i, 1).Font.Name = ""{escapedFontName}""
                            textRange.Characters(i, 1).Font.NameFarEast = ""{escapedFontName}""
                        End If
                    Next i
                    
                    appliedCount = appliedCount + 1
                    Debug.Print ""    SmartArt节点字体已设置为: "" & textRange.Font.Name
                End If
            Next node
        End If
        
        ' 分组
        If shp.Type = msoGroup Then
            Debug.Print ""  处理分组: "" & shp.Name
            ApplyFontToGroup shp, ""{escapedFontName}""
        End If
        
        ' 表格 - 增强版
        If shp.HasTable = msoTrue Then
            Debug.Print ""  处理表格: "" & shp.Name
            For r = 1 To shp.Table.Rows.Count
                For c = 1 To shp.Table.Columns.Count
                    If shp.Table.Cell(r, c).Shape.HasTextFrame = msoTrue And shp.Table.Cell(r, c).Shape.TextFrame.HasText = msoTrue Then
                        Debug.Print ""    应用字体到表格单元格: "" & shp.Table.Cell(r, c).Shape.TextFrame.TextRange.Text
                        Set textRange = shp.Table.Cell(r, c).Shape.TextFrame.TextRange
                        
                        ' 先设置整体字体
                        textRange.Font.Name = ""{escapedFontName}""
                        textRange.Font.NameFarEast = ""{escapedFontName}""
                        
                        ' 逐字符检查并应用字体
                        For i = 1 To textRange.Length
                            If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                                textRange.Characters(i, 1).Font.Name = ""{escapedFontName}""
                                textRange.Characters(i, 1).Font.NameFarEast = ""{escapedFontName}""
                            End If
                        Next i
                        
                        appliedCount = appliedCount + 1
                        Debug.Print ""    表格单元格字体已设置为: "" & textRange.Font.Name
                    End If
                Next c
            Next r
        End If
    Next shp
    
    Debug.Print ""字体应用完成，共处理 "" & totalCount & "" 个形状，成功应用 "" & appliedCount & "" 个文本对象""
    Exit Sub
    
ErrorHandler:
    Debug.Print ""VBA执行错误: "" & Err.Description
    Resume Next
End Sub

Sub ApplyFontToGroup(groupShape As Shape, fontName As String)
    Dim shp As Shape
    Dim node As SmartArtNode
    Dim textRange As TextRange
    Dim i As Long
    
    On Error GoTo ErrorHandler
    
    For Each shp In groupShape.GroupItems
        ' 普通文本框 - 增强版
        If shp.HasTextFrame = msoTrue And shp.TextFrame.HasText = msoTrue Then
            Debug.Print ""    分组内应用字体到文本框: "" & shp.TextFrame.TextRange.Text
            Set textRange = shp.TextFrame.TextRange
            
            ' 先设置整体字体
            textRange.Font.Name = fontName
            textRange.Font.NameFarEast = fontName
            
            ' 逐字符检查并应用字体
            For i = 1 To textRange.Length
                If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                    textRange.Characters(i, 1).Font.Name = fontName
                    textRange.Characters(i, 1).Font.NameFarEast = fontName
                End If
            Next i
        End If
        
        ' SmartArt - 增强版
        If shp.HasSmartArt = msoTrue Then
            For Each node In shp.SmartArt.AllNodes
                If node.TextFrame2.HasText = msoTrue Then
                    Debug.Print ""    分组内应用字体到SmartArt节点: "" & node.TextFrame2.TextRange.Text
                    Set textRange = node.TextFrame2.TextRange
                    
                    ' 先设置整体字体
                    textRange.Font.Name = ""{escapedFontName}""
                    textRange.Font.NameFarEast = ""{escapedFontName}""
                    
                    ' 逐字符检查并应用字体
                    For i = 1 To textRange.Length
                        If Asc(Mid(textRange.Text, i, 1)) > 127 Then
                            textRange.Characters(i, 1).Font.Name = ""{escapedFontName}""
                            textRange.Characters(i, 1).Font.NameFarEast = ""{escapedFontName}""
                        End If
                    Next i
                End If
            Next node
        End If
        
        ' 递归处理子分组
        If shp.Type = msoGroup Then
            ApplyFontToGroup shp, ""{escapedFontName}""
        End If
    Next shp
    Exit Sub
    
ErrorHandler:
    Debug.Print ""分组处理错误: "" & Err.Description
    Resume Next
End Sub
";

            // 执行 VBA 代码（运行命名的 Sub）
            vbaHelper.ExecuteVbaFromString(vbaCode, "ApplyFontToAllShapes");
        }
        #endregion

        /// <summary>
        /// 使用 COM 方式应用字体
        /// 遍历所有 Shape，逐个应用字体
        /// </summary>
        private static void ApplyFontUsingCOM(Slide slide, string fontName) {
            // Running total of text objects changed across the whole slide. The caller gets no
            // count back; the total is only used for the zero check below.
            int appliedCount = 0;

            // Only the top-level shapes of the slide are listed here. Any descent into groups,
            // tables or SmartArt is left to ApplyFontToShapeWithCOM.
            foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes) {
                // Each shape adds whatever count the helper returns for it. For example, shapes
                // reporting 1, 0 and 2 give a total of 3, and the method returns normally.
                appliedCount += ApplyFontToShapeWithCOM(shape, fontName);
            }

            // A total of zero, as on a slide with no shapes or with no text the helper changes, is
            // turned into an exception instead of a silent return. The VBA path has no matching
            // check, because its counts never leave the macro.
            if (appliedCount == 0) {
                // The message says that no text object was found to apply the font to. Callers
                // must catch this exception to tell an empty slide apart from a successful run,
                // since success gives no return value.
                throw new Exception("没有找到可应用字体的文本对象");
            }
        }
    }
}
