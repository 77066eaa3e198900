/*
 * Adds a PowerPoint sidebar whose button opens a separate window hosting a web view of a local
 * page, FontUnify.html, and answers that page's requests. ShowFontUnifyForm builds the web view
 * and registers one message handler. The handler dispatches on the action string to read slide
 * text, apply fonts and styles to selected shapes, load and save settings and favorite fonts, and
 * report preview state. Every window shares the static preview fields, so a font or style applied
 * in one window changes what RestoreOriginal* reports in all of them. The first GetSlideText or
 * Apply/Select action must set the baseline before the restore actions return it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Miravik.Common;
using Miravik.Mix;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// 文字样式库侧边栏控件 - 打开统一字体设置窗口的入口
    /// </summary>
    public partial class TextStyleLibrarySidebar : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// Baseline font reported on restore. It is static, so all windows share it. It stays null
        /// until the first slide-text, Apply or Select action sets it to the fixed value "微软雅黑".
        /// Nothing here resets it to null.
        /// </summary>
        private static string previewOriginalFont;
        /// <summary>
        /// Set to true by ApplyFont, ApplyStyle, SelectFont and SelectStyle. It is set back to
        /// false only by the first slide-text read, while the baseline is still null. Restoring
        /// does not clear it.
        /// </summary>
        private static bool previewFontChanged;
        /// <summary>
        /// Anonymous object holding fontFamily, fontSize, fontWeight and color. It is built once,
        /// on the first Apply/Select, and JToken.FromObject serializes it as originalStyle in the
        /// RestoreOriginalStyle reply.
        /// </summary>
        private static object previewOriginalStyle;
        /// <summary>
        /// Set to true alongside previewFontChanged by the Apply/Select actions. No code here ever
        /// sets it back to false.
        /// </summary>
        private static bool previewStyleChanged;
        
        /// <summary>
        /// DoubleBuffered is set before the child controls are built, so the panel paints through
        /// an off-screen buffer and flickers less.
        /// </summary>
        public TextStyleLibrarySidebar()
        {
            DoubleBuffered = true;
            InitializeComponent();
        }

        /// <summary>
        /// Lays out a title, a description and a button in a one-column, three-row table. Each
        /// click builds a fresh web view and a fresh non-modal Form, so several font windows can be
        /// open at the same time, all sharing the static preview state.
        /// </summary>
        private void InitializeComponent()
        {
            Dock = System.Windows.Forms.DockStyle.Fill;
            BackColor = System.Drawing.Color.White;
            MinimumSize = new System.Drawing.Size(380, 0);
            Padding = new System.Windows.Forms.Padding(0, 0, 0, 0);

            var titleLabel = new System.Windows.Forms.Label()
            {
                Text = "统一字体功能",
                Font = new System.Drawing.Font("微软雅黑", 16F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(210, 71, 38),
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };

            var descriptionLabel = new System.Windows.Forms.Label()
            {
                Text = "点击下方按钮打开统一字体设置窗口",
                Font = new System.Drawing.Font("微软雅黑", 12F),
                ForeColor = System.Drawing.Color.Gray,
                AutoSize = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };

            var btnShowForm = CreateStyledButton("打开统一字体设置", 200, 48);
            btnShowForm.Font = new System.Drawing.Font("微软雅黑", 14F, System.Drawing.FontStyle.Bold);
            btnShowForm.Click += (s, e) =>
            {
                var fontUnifyControl = ShowFontUnifyForm();
                var frm = new System.Windows.Forms.Form();
                frm.Text = "统一字体";
                frm.Width = 860;
                frm.Height = 600;
                frm.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                frm.Controls.Add(fontUnifyControl);
                fontUnifyControl.Dock = System.Windows.Forms.DockStyle.Fill;
                frm.Show();
            };

            var mainLayout = new System.Windows.Forms.TableLayoutPanel()
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                Padding = new System.Windows.Forms.Padding(20)
            };
            mainLayout.Controls.Add(titleLabel, 0, 0);
            mainLayout.Controls.Add(descriptionLabel, 0, 1);
            mainLayout.Controls.Add(btnShowForm, 0, 2);

            Controls.Add(mainLayout);
        }

        /// <summary>
        /// Shared flat button style. The nested FlatAppearance initializer sets properties on the
        /// button's existing FlatAppearance object. Hover and press use darker shades of the base
        /// color. The 20-pixel top margin separates the button from the description row.
        /// </summary>
        private System.Windows.Forms.Button CreateStyledButton(string text, int width, int height)
        {
            return new System.Windows.Forms.Button()
            {
                Text = text,
                Width = width,
                Height = height,
                Font = new System.Drawing.Font("微软雅黑", 12F),
                BackColor = System.Drawing.Color.FromArgb(255, 226, 96, 58),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Margin = new System.Windows.Forms.Padding(0, 20, 0, 0),
                FlatAppearance =
                {
                    BorderSize = 0,
                    MouseOverBackColor = System.Drawing.Color.FromArgb(255, 210, 71, 38),
                    MouseDownBackColor = System.Drawing.Color.FromArgb(178, 42, 12)
                }
            };
        }

        /// <summary>
        /// Returns a web view whose handlers are already registered, but it shows nothing itself.
        /// The caller must place the control in a container, as the sidebar button does with its
        /// Form.
        /// </summary>
        public static System.Windows.Forms.UserControl ShowFontUnifyForm()
        {
            WebViewUserControl fontUnifyForm = CreateFontUnifyForm();
            RegisterFontUnifyMessageHandlers(fontUnifyForm);
            return fontUnifyForm;
        }

        private static WebViewUserControl CreateFontUnifyForm()
        {
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PPTHtml", "FontUnify.html");
            var uri = new Uri(htmlPath);
            
            return new WebViewUserControl(uri.AbsoluteUri)
            {
                Text = "统一字体"
            };
        }

        /// <summary>
        /// One async handler receives action, payload and id; id is not read here. The if-chain
        /// returns from the first matching action. Most branches turn exceptions into { success =
        /// false, message } replies, and any unmatched action falls through to the "unknown action"
        /// reply at the end.
        /// </summary>
        private static void RegisterFontUnifyMessageHandlers(WebViewUserControl form)
        {
            form.RegisterHandler(async (action, payload, id) =>
            {
                // Both action names run the same branch.
                if (action == "GetSlideText" || action == "GetCurrentSlideText")
                {
                    try
                    {
                        // GetCurrentSlideAllText returns error text instead of throwing. So a
                        // missing presentation still produces success = true, with that error text
                        // as the slide text.
                        string slideText = GetCurrentSlideAllText();
                        
                        // Only the first read seeds the baseline and clears the changed flag.
                        // Later reads leave an earlier Apply/Select mark in place.
                        if (previewOriginalFont == null)
                        {
                            previewOriginalFont = "微软雅黑";
                            previewFontChanged = false;
                        }
                        
                        return JToken.FromObject(new { success = true, text = slideText });
                    }
                    catch (Exception)
                    {
                        return JToken.FromObject(new { success = false, message = "获取幻灯片文本失败，请重试" });
                    }
                }

                if (action == "GetFontList")
                {
                    try
                    {
                        // The handler lambda is async so this branch can await the font-list
                        // result.
                        return await HandleGetFontList();
                    }
                    catch (Exception)
                    {
                        return JToken.FromObject(new { success = false, message = "获取字体列表失败，请重试" });
                    }
                }

                if (action == "ApplyFont")
                {
                    try
                    {
                        // A null payload or a missing key both give "", which the next check
                        // rejects.
                        var fontData = payload?["fontName"]?.ToString() ?? "";
                        if (string.IsNullOrEmpty(fontData))
                        {
                            return JToken.FromObject(new { success = false, message = "字体名称不能为空" });
                        }
                        
                        if (previewOriginalFont == null)
                        {
                            previewOriginalFont = "微软雅黑";
                        }
                        
                        // Both changed flags are set before the shapes are touched. If
                        // ApplyFontToSelectedShapes throws, the flags stay true even though the
                        // reply reports failure.
                        previewFontChanged = true;
                        
                        if (previewOriginalStyle == null)
                        {
                            // The default style takes its fontFamily from the baseline font, so
                            // the two restore replies agree on the font name.
                            previewOriginalStyle = new
                            {
                                fontFamily = previewOriginalFont,
                                fontSize = "18px",
                                fontWeight = "normal",
                                color = "#495057"
                            };
                        }
                        previewStyleChanged = true;

                        ApplyFontToSelectedShapes(fontData);
                        
                        return JToken.FromObject(new { success = true, message = "字体应用成功" });
                    }
                    catch (Exception ex)
                    {
                        return JToken.FromObject(new { success = false, message = "应用字体失败: " + ex.Message });
                    }
                }

                // HandleApplyFontAsync is called without await. The handler returns null straight
                // away instead of a status object. The form is passed along to that call.
                if (action == "ApplyFontAsync")
                {
                    // Logs the raw payload JSON.
                    LogHelper.Info($"应用字体（异步）: {payload}");

                    HandleApplyFontAsync(payload, form);

                    return null;
                }
                
                if (action == "LoadConfig")
                {
                    LogHelper.Info("文字样式库 - 加载配置");
                    // This branch has no try/catch, so an exception from
                    // HandleLoadTextStyleLibraryConfig leaves the handler instead of becoming a
                    // failure reply.
                    return HandleLoadTextStyleLibraryConfig(payload, form);
                }
                
                if (action == "SaveTextStyleLibraryConfig")
                {
                    try
                    {
                        // Missing keys fall back to "font", "all" and "all" before saving.
                        var currentView = payload?["currentView"]?.ToString() ?? "font";
                        var currentFontFilter = payload?["currentFontFilter"]?.ToString() ?? "all";
                        var currentTemplateFilter = payload?["currentTemplateFilter"]?.ToString() ?? "all";
                        SaveTextStyleLibraryConfig(
                            currentView,
                            currentFontFilter,
                            currentTemplateFilter
                        );
                        return JToken.FromObject(new { success = true, message = "配置保存成功" });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("保存配置失败: " + ex.Message, ex);
                        return JToken.FromObject(new { success = false, message = "保存配置失败: " + ex.Message });
                    }
                }
                
                if (action == "GetFavoriteFonts")
                {
                    try
                    {
                        var favoriteFonts = GetFavoriteFonts();
                        // The anonymous member takes its name from the variable, so the reply key
                        // is favoriteFonts.
                        return JToken.FromObject(new { success = true, favoriteFonts });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("获取收藏字体失败: " + ex.Message, ex);
                        return JToken.FromObject(new { success = false, message = "获取收藏字体失败，请重试" });
                    }
                }
                
                if (action == "SaveFavoriteFonts")
                {
                    try
                    {
                        // A missing favoriteFonts key passes an empty list to SaveFavoriteFonts
                        // rather than skipping the save.
                        var favoriteFonts = payload?["favoriteFonts"]?.ToObject<List<object>>() ?? new List<object>();
                        SaveFavoriteFonts(favoriteFonts);
                        return JToken.FromObject(new { success = true, message = "收藏字体保存成功" });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("保存收藏字体失败: " + ex.Message, ex);
                        return JToken.FromObject(new { success = false, message = "保存收藏字体失败，请重试" });
                    }
                }

                // Only reports the baseline font so the page can reset its own preview. It changes
                // neither PowerPoint nor the flags, so repeated calls return the same answer.
                if (action == "RestoreOriginalFonts")
                {
                    try
                    {
                        if (previewOriginalFont != null && previewFontChanged)
                        {
                             return JToken.FromObject(new { success = true, message = "预览区原始字体恢复成功", originalFont = previewOriginalFont });
                        }
                        
                        return JToken.FromObject(new { success = true, message = "预览区字体未发生变化，无需恢复" });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("恢复原始字体失败: " + ex.Message, ex);
                        return JToken.FromObject(new { success = false, message = "恢复原始字体失败，请重试" });
                    }
                }

                if (action == "RestoreOriginalStyle")
                {
                    try
                    {
                        // Either flag paired with its baseline is enough. When the font was only
                        // read, never applied or selected, the second reply is sent instead.
                        if ((previewFontChanged && previewOriginalFont != null) || 
                            (previewStyleChanged && previewOriginalStyle != null))
                        {
                             return JToken.FromObject(new { success = true, message = "预览区原始样式恢复成功", originalFont = previewOriginalFont, originalStyle = previewOriginalStyle });
                        }
                        
                        return JToken.FromObject(new { success = true, message = "预览区样式未发生变化，无需恢复" });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("恢复原始样式失败: " + ex.Message, ex);
                        return JToken.FromObject(new { success = false, message = "恢复原始样式失败，请重试" });
                    }
                }

                if (action == "ApplyStyle")
                {
                    try
                    {
                        var styleName = payload?["styleName"]?.ToString() ?? "";
                        var fontName = payload?["fontName"]?.ToString() ?? "";
                        // A missing fontSize defaults to 16. A non-numeric value makes ToObject
                        // throw, which the outer catch turns into the generic failure reply.
                        var fontSize = payload?["fontSize"]?.ToObject<int>() ?? 16;
                        var fontWeight = payload?["fontWeight"]?.ToString() ?? "normal";
                        var color = payload?["color"]?.ToString() ?? "#000000";
                        
                        if (string.IsNullOrEmpty(styleName) || string.IsNullOrEmpty(fontName))
                        {
                            return JToken.FromObject(new { success = false, message = "样式名称和字体名称不能为空" });
                        }
                        
                        if (previewOriginalFont == null)
                        {
                            previewOriginalFont = "微软雅黑";
                        }
                        
                        previewFontChanged = true;
                        
                        if (previewOriginalStyle == null)
                        {
                            previewOriginalStyle = new
                            {
                                fontFamily = previewOriginalFont,
                                fontSize = "18px",
                                fontWeight = "normal",
                                color = "#495057"
                            };
                        }
                        previewStyleChanged = true;

                        // The inner catch reports failures of ApplyStyleToSelectedShapes with
                        // ex.Message and does not log them. The outer catch handles payload
                        // parsing errors and does log.
                        try
                        {
                            ApplyStyleToSelectedShapes(styleName, fontName, fontSize, fontWeight, color);
                            return JToken.FromObject(new { success = true, message = "样式 '" + styleName + "' 应用成功" });
                        }
                        catch (Exception ex)
                        {
                            return JToken.FromObject(new { success = false, message = "应用样式失败: " + ex.Message });
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("应用样式失败: " + ex.Message, ex);
                        return JToken.FromObject(new { success = false, message = "应用样式失败，请重试" });
                    }
                }

                if (action == "GetStyleList")
                {
                    try
                    {
                        var styleList = GetStyleList();
                        return JToken.FromObject(new { success = true, styles = styleList });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("获取样式列表失败: " + ex.Message, ex);
                        return JToken.FromObject(new { success = false, message = "获取样式列表失败，请重试" });
                    }
                }
                
                // Unlike ApplyFont, this branch only updates the shared preview state and does not
                // call anything that touches the slide's shapes.
                if (action == "SelectFont")
                {
                    try
                    {
                        var fontName = payload?["fontName"]?.ToString() ?? "";
                        if (string.IsNullOrEmpty(fontName))
                        {
                            return JToken.FromObject(new { success = false, message = "字体名称不能为空" });
                        }
                        
                        if (previewOriginalFont == null)
                        {
                            previewOriginalFont = "微软雅黑";
                        }
                        
                        previewFontChanged = true;
                        
                        if (previewOriginalStyle == null)
                        {
                            previewOriginalStyle = new
                            {
                                fontFamily = previewOriginalFont,
                                fontSize = "18px",
                                fontWeight = "normal",
                                color = "#495057"
                            };
                        }
                        previewStyleChanged = true;

                        return JToken.FromObject(new { success = true, message = "字体选择成功" });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("字体选择失败: " + ex.Message, ex);
                        return JToken.FromObject(new { success = false, message = "字体选择失败，请重试" });
                    }
                }
                
                // Like SelectFont, this branch updates only the preview state. It requires a style
                // name as well as a font name.
                if (action == "SelectStyle")
                {
                    try
                    {
                        var styleName = payload?["styleName"]?.ToString() ?? "";
                        var fontName = payload?["fontName"]?.ToString() ?? "";
                        var fontSize = payload?["fontSize"]?.ToObject<int>() ?? 16;
                        var fontWeight = payload?["fontWeight"]?.ToString();
                        var color = payload?["color"]?.ToString();
                        
                        if (string.IsNullOrEmpty(styleName) || string.IsNullOrEmpty(fontName))
                        {
                            return JToken.FromObject(new { success = false, message = "样式名称和字体名称不能为空" });
                        }
                        
                        if (previewOriginalFont == null)
                        {
                            previewOriginalFont = "微软雅黑";
                        }
                        
                        previewFontChanged = true;
                        
                        if (previewOriginalStyle == null)
                        {
                            previewOriginalStyle = new
                            {
                                fontFamily = previewOriginalFont,
                                fontSize = "18px",
                                fontWeight = "normal",
                                color = "#495057"
                            };
                        }
                        previewStyleChanged = true;

                        return JToken.FromObject(new { success = true, message = "样式选择成功" });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("样式选择失败: " + ex.Message, ex);
                        return JToken.FromObject(new { success = false, message = "样式选择失败，请重试" });
                    }
                }
                
                // When the sidebar button created the window, the web view was added directly to
                // the Form, so Parent is that Form. Under any other container the cast gives null,
                // nothing closes, and success = true is still returned.
                if (action == "CloseWindow")
                {
                    var parentForm = form.Parent as System.Windows.Forms.Form;
                    if (parentForm != null)
                    {
                        parentForm.Close();
                    }
                    return JToken.FromObject(new { success = true });
                }
                
                // Every action that matches no branch ends here, and the action name is echoed in
                // the message.
                return JToken.FromObject(new { success = false, message = "未知操作: " + action });
            });
        }

        /// <summary>
        /// Every failure becomes a user-readable string instead of an exception, so callers cannot
        /// tell error text from real slide text.
        /// </summary>
        private static string GetCurrentSlideAllText()
        {
            try
            {
                // The PowerPoint application comes from the PptHandler singleton.
                var app = PptHandler.Instance.pptApp;
                if (app == null)
                {
                    return "错误：PowerPoint应用程序未初始化";
                }

                // The checks run from application, to presentation, to window, to slide. Each
                // missing level returns its own message before the next level is accessed.
                if (app.Presentations.Count == 0)
                {
                    return "错误：没有打开的演示文稿";
                }

                var docWindow = app.ActiveWindow;
                if (docWindow == null)
                {
                    return "错误：没有活动窗口";
                }

                // Any exception from this COM access, including a failed cast, is caught below and
                // returned as error text.
                var slide = (Slide)docWindow.View.Slide;
                if (slide == null)
                {
                    return "错误：没有当前幻灯片";
                }

                var allTextParts = new System.Collections.Generic.List<string>();

                // 遍历当前幻灯片的所有形状
                foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                {
                    // CollectShapeText appends each shape's text to the shared list, in shape
                    // order.
                    CollectShapeText(shape, allTextParts);
                }

                // Parts are joined with "\n". For example, "Title" and "Body" give "Title\nBody".
                // Two empty parts give "\n", which is not empty, so that case does not get the
                // no-text message.
                var result = string.Join("\n", allTextParts);
                
                if (string.IsNullOrEmpty(result))
                {
                    return "当前幻灯片没有文本内容";
                }

                return result;
            }
            catch (Exception ex)
            {
                // The exception message is appended to the returned text instead of being logged.
                return "获取幻灯片内容时出错: " + ex.Message;
            }
        }

    }
}
