/*
 * Applies one font to every text element on PowerPoint's current slide by trying several
 * strategies in turn and then re-checking the result. ApplyFontToCurrentSlide gets the running
 * application from PptHandler.Instance and resolves the active window's slide. It passes that
 * slide through VBA, COM and selection-based helpers, interleaved with refresh calls, fixed sleeps
 * and verification. Once verification passes, it runs generated VBA macros through VBAHelperV2 to
 * set the font again and save the presentation. CheckCurrentFontStatus walks the slide's shapes
 * before and after the change and swallows any error it meets.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.PowerPoint.Component;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using System.Net.Http;
using Microsoft.Office.Core;
using System.Diagnostics;
using Font = System.Drawing.Font;
using Clipboard = System.Windows.Forms.Clipboard;
using System.Threading;

namespace Miravik.PowerPoint.Controls
{
    public partial class TextStyleLibrarySidebar : UserControl
    {
        /// <summary>
        /// 应用字体到当前幻灯片的所有文本元素
        /// </summary>
        /// <param name="fontName">字体名称</param>
        private static void ApplyFontToCurrentSlide(string fontName)
        {
            // The outer catch only rethrows, so every exception raised below, including the
            // precondition failures, reaches the caller unchanged.
            try
            {
                // These three checks run in order: no application, then no active window, then no
                // slide in the active view; each throws before any font work starts.
                var pptApp = Miravik.Common.PptHandler.Instance.pptApp;
                if (pptApp == null)
                {
                    throw new Exception("PowerPoint应用程序未初始化");
                }

                var activeWindow = pptApp.ActiveWindow;
                if (activeWindow == null)
                {
                    throw new Exception("没有活动窗口");
                }

                // The cast yields null rather than throwing when the view holds no slide, which is
                // what lets the null check below report it.
                var slide = activeWindow.View.Slide as Slide;
                if (slide == null)
                {
                    throw new Exception("没有当前幻灯片");
                }

                // 先检查当前字体
                CheckCurrentFontStatus(slide);

                // The three strategies form a fallback chain: COM is tried only if VBA throws, and
                // selection only if COM also throws, so normally just one of them runs.
                try
                {
                    ApplyFontUsingVBA(slide, fontName);
                }
                catch (Exception vbaEx)
                {
                    try
                    {
                        ApplyFontUsingCOM(slide, fontName);
                    }
                    catch (Exception comEx)
                    {
                        try
                        {
                            ApplyFontUsingSelection(activeWindow, slide, fontName);
                        }
                        catch (Exception selEx)
                        {

                            // All three messages are folded into one exception, so the caller sees
                            // why each strategy failed.
                            throw new Exception($"所有字体应用方案都失败了: VBA={vbaEx.Message}, COM={comEx.Message}, Selection={selEx.Message}");
                        }
                    }
                }

                
                // The slide is refreshed between the first application and the forced pass, and
                // again after the pause, so that verification reads settled values.
                ForceRefreshAndSync(pptApp, activeWindow);

                
                try
                {
                    // This second pass over all text is best effort: a failure here is ignored and
                    // the method goes on to verification.
                    ForceApplyFontToAllText(slide, fontName);
                }
                catch (Exception finalEx)
                {
                }

                
                // Fixed 200 ms pause before the second refresh; it blocks the calling thread.
                System.Threading.Thread.Sleep(200);

                
                ForceRefreshAndSync(pptApp, activeWindow);

               
                CheckCurrentFontStatus(slide);

                
                // Verification decides everything that follows: persistence and the final check
                // run only when it is true, and the method throws at the end only when it is still
                // false.
                bool verificationSuccess = VerifyFontApplication(slide, fontName);

                
                // Exactly one retry: the VBA strategy runs again, followed by a refresh and a
                // fresh verification; an error in the retry leaves verificationSuccess false.
                if (!verificationSuccess)
                {
                    try
                    {
                        ApplyFontUsingVBA(slide, fontName);
                        ForceRefreshAndSync(pptApp, activeWindow);

                        verificationSuccess = VerifyFontApplication(slide, fontName);
                    }
                    catch (Exception retryEx)
                    {

                    }
                }

                // Makes the name safe to embed in a VBA string literal: each double quote is
                // doubled and CR/LF are removed so the literal stays on one line. For example, A"B
                // becomes A""B, which VBA reads back as A"B; a null name becomes empty.
                string vbaFontName = (fontName ?? string.Empty).Replace("\"", "\"\"").Replace("\r", string.Empty).Replace("\n", string.Empty);

                if (verificationSuccess)
                {
                    try
                    {
                        // The macro sets Name and NameFarEast on plain text frames, SmartArt nodes
                        // and table cells, then sets each character whose code is above 127 one at
                        // a time. On Error with Resume Next makes a failing statement print and
                        // continue rather than stop the loop, and the macro saves the active
                        // presentation whenever it has unsaved changes.
                        string persistenceVbaCode = $@"
Sub PersistFontSettings()
    Dim sld As Slide
    Dim shp As Shape
    Dim tr As TextRange
    Dim i As Long
    
    On Error GoTo ErrorHandler
    
    Set sld = ActiveWindow.View.Slide
    
    ' 禁用自动更正和主题覆盖
    Application.AutoCorrect.DisplayAutoLayoutOptions = False
    
    For Each shp In sld.Shapes
        If shp.HasTextFrame Then
            If shp.TextFrame.HasText Then
                Set tr = shp.TextFrame.TextRange
                
                ' 设置字体属性
                tr.Font.Name = ""{vbaFontName}""
                tr.Font.NameFarEast = ""{vbaFontName}""
                
                ' 逐字符确保字体设置
                For i = 1 To tr.Length
                    If Asc(Mid(tr.Text, i, 1)) > 127 Then
                        tr.Characters(i, 1).Font.Name = ""{vbaFontName}""
                        tr.Characters(i, 1).Font.NameFarEast = ""{vbaFontName}""
                    End If
                Next i
            End If
        End If
        
        ' 处理SmartArt
        If shp.HasSmartArt Then
            Dim node As SmartArtNode
            For Each node In shp.SmartArt.AllNodes
                If node.TextFrame2.HasText Then
                    Set tr = node.TextFrame2.TextRange
                    tr.Font.Name = ""{vbaFontName}""
                    tr.Font.NameFarEast = ""{vbaFontName}""
                    
                    For i = 1 To tr.Length
                        If Asc(Mid(tr.Text, i, 1)) > 127 Then
                            tr.Characters(i, 1).Font.Name = ""{vbaFontName}""
                            tr.Characters(i, 1).Font.NameFarEast = ""{vbaFontName}""
                        End If
                    Next i
                End If
            Next node
        End If
        
        ' 处理表格
        If shp.HasTable Then
            Dim r As Long, c As Long
            For r = 1 To shp.Table.Rows.Count
                For c = 1 To shp.Table.Columns.Count
                    If shp.Table.Cell(r, c).Shape.HasTextFrame Then
                        If shp.Table.Cell(r, c).Shape.TextFrame.HasText Then
                            Set tr = shp.Table.Cell(r, c).Shape.TextFrame.TextRange
                            tr.Font.Name = ""{vbaFontName}""
                            tr.Font.NameFarEast = ""{vbaFontName}""
                            
                            For i = 1 To tr.Length
                                If Asc(Mid(tr.Text, i, 1)) > 127 Then
                                    tr.Characters(i, 1).Font.Name = ""{vbaFontName}""
                                    tr.Characters(i, 1).Font.NameFarEast = ""{vbaFontName}""
                                End If
                            Next i
                        End If
                    End If
                Next c
            Next r
        End If
    Next shp
    
    ' 强制刷新屏幕
    Application.ScreenRefresh
    
    ' 保存演示文稿以确保更改持久化
    If Not ActivePresentation.Saved Then
        ActivePresentation.Save
    End If
    
    Exit Sub
    
ErrorHandler:
    Debug.Print ""字体持久化错误: "" & Err.Description
    Resume Next
End Sub";

                        var persistenceHelper = new VBAHelperV2();
                        // The second argument must match the Sub name declared in the generated
                        // code; a 300 ms pause follows the run.
                        persistenceHelper.ExecuteVbaFromString(persistenceVbaCode, "PersistFontSettings");
                        System.Threading.Thread.Sleep(300);
                    }
                    catch (Exception persistEx)
                    {

                    }
                }

                // Persistence is followed by a 500 ms wait and a second verification; a failure
                // here triggers one more forced pass and a smaller macro, but it does not change
                // verificationSuccess, so it never causes the final throw.
                if (verificationSuccess)
                {

                    System.Threading.Thread.Sleep(500);

                    bool finalVerification = VerifyFontApplication(slide, fontName);
                    if (!finalVerification)
                    {
                        try
                        {
                            ForceApplyFontToAllText(slide, fontName);
                            System.Threading.Thread.Sleep(200);


                            // This lighter macro touches only shapes with a text frame that holds
                            // text, not SmartArt or tables, and it skips the per-character pass.
                            string finalFixVbaCode = $@"
Sub FinalFontApplication()
    Dim sld As Slide
    Dim shp As Shape
    Dim tr As TextRange
    
    Set sld = ActiveWindow.View.Slide
    
    For Each shp In sld.Shapes
        If shp.HasTextFrame Then
            If shp.TextFrame.HasText Then
                Set tr = shp.TextFrame.TextRange
                tr.Font.Name = ""{vbaFontName}""
                tr.Font.NameFarEast = ""{vbaFontName}""
            End If
        End If
    Next shp
    
    Application.ScreenRefresh
End Sub";

                            var finalHelper = new VBAHelperV2();
                            finalHelper.ExecuteVbaFromString(finalFixVbaCode, "FinalFontApplication");
                        }
                        catch (Exception finalEx)
                        {
                        }
                    }
                }

                // Reached with false only when both the first verification and the retry failed;
                // persistence was skipped in that case.
                if (!verificationSuccess)
                {
                    throw new Exception("字体应用验证失败，请检查PowerPoint状态或手动刷新");
                }
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// 检查当前字体状态
        /// </summary>
        private static void CheckCurrentFontStatus(Slide slide)
        {
            // Any COM error during the walk is caught here, so a call to this method never fails
            // its caller.
            try
            {
                int shapeCount = 0;
                foreach (Microsoft.Office.Interop.PowerPoint.Shape sh in slide.Shapes)
                {
                    shapeCount++;
                    
                    // Both tri-state flags must be msoTrue; a shape with an empty text frame is
                    // skipped.
                    if (sh.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && sh.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        var textRange = sh.TextFrame.TextRange;
                       
                    }
                    // SmartArt is handled in its own try block, so an error in one shape's nodes
                    // does not stop the walk over the remaining shapes.
                    if (sh.HasSmartArt == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        try
                        {
                            var smartArt = sh.SmartArt;
                            if (smartArt != null)
                            {
                                // The nodes are typed dynamic, so their TextFrame2 members are
                                // resolved at run time through COM late binding.
                                foreach (dynamic node in smartArt.AllNodes)
                                {
                                    if (node.TextFrame2 != null && node.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        var smartArtText = node.TextFrame2.TextRange;
                                    }
                                }
                            }
                        }
                        catch (Exception smartArtEx)
                        {

                        }
                    }
                }
            }
            catch (Exception ex)
            {
               
            }
        }

    }
}
