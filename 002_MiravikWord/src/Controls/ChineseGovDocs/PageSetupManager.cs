/*
 * Hosts an official-document page setup panel in a web view and carries out its requests against
 * the running Word instance. Each action sent from the page is routed by name to a handler, and
 * each handler replies with a JSON object, usually shaped as success plus message. Every Word call
 * runs inside WordStaHandler.Instance.InvokeOnSTAAsync, and document edits are wrapped in one
 * custom undo record with screen updating paused. Settings the page applies are written to the
 * user settings file, and the settings path is kept in Settings.Default; resetting clears that
 * file and points the setting back at the default JSON. Two further entry points, which the panel
 * does not call, insert a landscape page section and a left binding line into the active document.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Word;
using Miravik.Common;
using System.IO;
using Miravik.Word.Controls.ChineseGovDocs;
using System.Windows.Forms;
using Miravik.Model;
using Miravik.Word;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.Word.Data;
using static Miravik.Mix.WinformHelper;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>
    /// 公文页面设置管理器 - 直接使用独立的公文页面设置界面
    /// 功能：调用Word原生页面设置、配置文件管理、打开Word选项
    /// </summary>
    public class PageSetupManager
    {
        /// <summary>
        /// 显示精确公文页面设置 - 直接使用独立页面设置界面
        /// </summary>
        public static void ShowOfficialPageSetup()
        {
            // The control is passed as a factory delegate, so the web view is built only when
            // WindowTask invokes it.
            WindowTask.Show("页面设置", () => OfficialPageSetupUserControl());
        }

        /// <summary>
        /// 显示官方页面设置界面
        /// </summary>
        private static UserControl OfficialPageSetupUserControl()
        {
            // The panel's HTML is resolved relative to MiravikInfo.CurrentPath, so the WordHtml
            // folder has to ship next to that location.
            var layoutPath = Path.Combine(MiravikInfo.CurrentPath, "WordHtml", "OfficialPageSetup.html");
            var webView = new WebViewUserControl(layoutPath);
            // The handler's return value is the reply to the page's request. An exception from any
            // case, including the unknown-action throw, is caught below and turned into
            // {success:false, message}, so the page always gets an answer.
            webView.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "OpenPageSetup":
                            LogHelper.Info("打开Word页面设置对话框");
                            return await OpenWordPageSetup(payload);
                        case "OpenWordOptions":
                            LogHelper.Info("打开Word选项对话框");
                            return await OpenWordOptions(payload);
                        case "ApplyPageSettings":
                            LogHelper.Info("应用页面设置");
                            return await ApplyPageSettingsAsync(payload);
                        case "ToggleHiddenText":
                            LogHelper.Info("切换隐藏文字显示");
                            return await ToggleHiddenText(payload);

                        case "SaveDocumentWithEmbedFonts":
                            LogHelper.Info("保存文档并嵌入字体");
                            return await SaveDocumentWithEmbedFonts(payload);
                        case "ResetToDefaultSettings":
                            LogHelper.Info("重置为默认配置");
                            return await ResetToDefaultSettings();
                        // An action name with no matching case is logged as a warning and then
                        // thrown, so it reaches the page as a failure reply.
                        default:
                            LogHelper.Warning($"未知操作: {action}");
                            throw new Exception($"未知操作: {action}");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"处理操作 {action} 时发生错误: {ex.Message}");
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            // 添加页面加载就绪后的动作
            webView.AddOnReadyActionAsync(async (web) =>
            {
                // This runs only once the page reports ready, so the initial settings are never
                // posted to a page that cannot receive them yet. The settings object is nested
                // under a layoutSettings key in the message.
                var layoutSettings = await LoadSettingsForWebView();
                webView.SendSafeMessage("InitializeWithDocument", new { layoutSettings });
                LogHelper.Info("公文页面设置界面初始化完成");
            });

            webView.Show();
            // The closing callback is registered after Show. The media stop is started with a
            // discard, so closing does not wait for it to finish.
            webView.SetOnClosingCallback((webview) =>
            {
                _ = WebViewJsToolkit.StopAllMediaAsync(webview);
                LogHelper.Info("公文页面设置界面已关闭");
            });
            return webView;
        }

        #region Word原生功能调用

        /// <summary>
        /// 直接打开Word页面设置对话框
        /// </summary>
        private static async Task<JToken> OpenWordPageSetup(JToken payload)
        {
            try
            {
                // A missing type falls back to "pageSetup". The value is used only in the log
                // line, so every type opens the same dialog. A null payload makes this line throw,
                // and the catch below reports it as a failure.
                var type = payload["type"]?.ToString() ?? "pageSetup";

                return JToken.FromObject(await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var wordApp = WordStaHandler.Instance.GetApplication();

                    if (wordApp == null)
                    {
                        throw new InvalidOperationException("Word应用程序未初始化");
                    }

                    // 直接打开Word原生页面设置对话框
                    // wdDialogFilePageSetup = 178
                    var dialog = wordApp.Dialogs[WdWordDialog.wdDialogFilePageSetup];
                    // Missing.Value fills the optional argument of Dialog.Show. The call returns
                    // after the user closes the dialog, so the success reply means the dialog was
                    // shown, not that any setting changed.
                    object missing = System.Reflection.Missing.Value;
                    dialog.Show(ref missing);

                    LogHelper.Info($"已打开Word页面设置对话框，类型: {type}");
                    return JToken.FromObject(new { success = true, message = "页面设置对话框已打开" });
                }));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"打开Word页面设置对话框失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 打开Word选项对话框
        /// </summary>
        private static async Task<JToken> OpenWordOptions(JToken payload)
        {
            try
            {
                // As with the page setup dialog, the type only labels the log entry and defaults
                // to "save". The options dialog always opens on Word's own default tab.
                var type = payload["type"]?.ToString() ?? "save";

                return JToken.FromObject(await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var wordApp = WordStaHandler.Instance.GetApplication();

                    if (wordApp == null)
                    {
                        throw new InvalidOperationException("Word应用程序未初始化");
                    }

                    // 打开Word选项对话框
                    // wdDialogToolsOptions = 974
                    var dialog = wordApp.Dialogs[WdWordDialog.wdDialogToolsOptions];
                    object missing = System.Reflection.Missing.Value;
                    dialog.Show(ref missing);

                    LogHelper.Info($"已打开Word选项对话框，类型: {type}");
                    return JToken.FromObject(new { success = true, message = "Word选项对话框已打开" });
                }));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"打开Word选项对话框失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        #endregion

        #region 业务逻辑方法

        /// <summary>
        /// 应用页面设置到Word文档
        /// </summary>
        private static async Task<JToken> ApplyPageSettingsAsync(JToken payload)
        {
            try
            {
                // The page sends its values under pageSettings. Without that key the call fails at
                // once with an error box, and Word is not touched.
                var pageSettings = payload["pageSettings"];
                if (pageSettings == null)
                {
                    InfoBox.ShowError("页面设置数据为空");
                    return JToken.FromObject(new { success = false, message = "页面设置数据为空" });
                }

                // Any failure inside this call arrives as an exception and is handled by the outer
                // catch, which logs it, shows an error box and returns a failure reply.
                var success = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var wordApp = WordStaHandler.Instance.GetApplication();
                    Microsoft.Office.Interop.Word.Document doc = wordApp?.ActiveDocument;
                    if (wordApp == null || doc == null)
                    {
                        throw new InvalidOperationException("Word应用程序或文档未初始化");
                    }

                    // Protected documents are rejected before the undo record is opened, so no
                    // empty undo step is left behind.
                    if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                    {
                        throw new InvalidOperationException("文档受保护，无法应用页面设置。");
                    }

                    // These flags let the finally block below restore only what was actually
                    // changed. If StartCustomRecord throws, undoStarted stays false and
                    // EndCustomRecord is skipped.
                    UndoRecord undo = wordApp.UndoRecord;
                    bool undoStarted = false;
                    bool originalScreenUpdating = true;

                    try
                    {
                        // Each COM access here is wrapped in its own empty catch, so a host that
                        // rejects screen-updating or undo calls still applies the settings.
                        try { originalScreenUpdating = wordApp.ScreenUpdating; } catch { }

                        try
                        {
                            // Opening a custom record groups every change below into one undo
                            // step, so a single Undo reverts the whole apply.
                            undo.StartCustomRecord("应用页面设置");
                            undoStarted = true;
                        }
                        catch { }

                        // Screen updating is turned off only after the undo record opens. The
                        // finally block puts back the value read earlier rather than forcing it to
                        // true.
                        try { wordApp.ScreenUpdating = false; } catch { }

                        // Margins arrive in millimetres and are multiplied by 2.835 to give
                        // points; for example, a marginTop of 37 becomes 37 × 2.835 = 104.895 pt.
                        // A missing key converts from null to 0 and sets a zero margin, while a
                        // missing flag converts to false and skips its block.
                        var pageSetup = doc.PageSetup;

                        // 转换单位：毫米转磅
                        float cmToPoints = 2.835f; // 1毫米 = 2.835磅

                        // 设置页边距（从毫米转换为磅）
                        pageSetup.TopMargin = Convert.ToSingle(pageSettings["marginTop"]) * cmToPoints;
                        pageSetup.BottomMargin = Convert.ToSingle(pageSettings["marginBottom"]) * cmToPoints;
                        pageSetup.LeftMargin = Convert.ToSingle(pageSettings["marginLeft"]) * cmToPoints;
                        pageSetup.RightMargin = Convert.ToSingle(pageSettings["marginRight"]) * cmToPoints;
                        pageSetup.FooterDistance = Convert.ToSingle(pageSettings["marginFooter"]) * cmToPoints;

                        // 设置纸张大小为A4
                        pageSetup.PaperSize = WdPaperSize.wdPaperA4;

                        // 设置精准控制：每页行数和每行字数
                        if (Convert.ToBoolean(pageSettings["preciseControl"]))
                        {
                            // Line and character grids are written only when preciseControl is
                            // true. Otherwise the document keeps its current LinesPage and
                            // CharsLine.
                            pageSetup.LinesPage = Convert.ToInt32(pageSettings["linesPerPage"]);
                            pageSetup.CharsLine = Convert.ToInt32(pageSettings["charsPerLine"]);
                        }

                        // 设置行距：固定值
                        if (Convert.ToBoolean(pageSettings["fixedLineSpacing"]))
                        {
                            // The spacing value is in points and is written to every paragraph in
                            // the document. Exact spacing fixes each line's height at this value
                            // whatever the font size.
                            float lineSpacingValue = Convert.ToSingle(pageSettings["lineSpacingValue"]);
                            doc.Paragraphs.Format.LineSpacing = lineSpacingValue;
                            doc.Paragraphs.Format.LineSpacingRule = WdLineSpacing.wdLineSpaceExactly;
                        }

                        // 嵌入字体选项通知
                        if (Convert.ToBoolean(pageSettings["embedFonts"]))
                        {
                            // No document property is set here. The embedFonts flag only takes
                            // effect through SaveDocumentWithEmbedFonts when the document is
                            // saved.
                            LogHelper.Info("字体嵌入设置已启用，将在保存文档时生效");
                        }
                    }
                    finally
                    {
                        // 恢复屏幕刷新状态
                        try { wordApp.ScreenUpdating = originalScreenUpdating; } catch { }

                        // 结束Undo记录
                        if (undoStarted)
                        {
                            // EndCustomRecord runs only if StartCustomRecord succeeded, and it
                            // runs even when a setting above threw, so the undo stack is not left
                            // with an open record.
                            try { undo.EndCustomRecord(); } catch { }
                        }
                    }

                    LogHelper.Info("页面设置已应用到Word文档");
                    return true;
                });

                // The lambda returns true or throws, so this branch only handles a false result
                // from the STA call itself.
                if (!success)
                {
                    InfoBox.ShowError("Word页面设置应用失败");
                    return JToken.FromObject(new { success = false, message = "Word页面设置应用失败" });
                }

                // 保存配置到用户配置文件（保存用户选择的配置）
                try
                {
                    // The settings are persisted only after Word accepted them. A failed save is
                    // only logged and the reply still reports success, since the document has
                    // already changed.
                    bool saveSuccess = SaveSettingsFromWebView(pageSettings.ToString());
                    if (saveSuccess)
                    {
                        LogHelper.Info("用户配置已保存到配置文件");
                    }
                    else
                    {
                        LogHelper.Warning("用户配置保存到配置文件失败，但Word文档设置已应用");
                    }
                }
                catch (Exception saveEx)
                {
                    LogHelper.Error($"保存用户配置时发生错误: {saveEx.Message}，但Word文档设置已应用");
                }

                // The info box and the success reply are the last steps, reached only once Word
                // and the save attempt have both finished.
                InfoBox.ShowInfo("页面设置已成功应用");
                return JToken.FromObject(new { success = true, message = "页面设置已成功应用" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用页面设置失败: {ex.Message}");
                InfoBox.ShowError($"应用页面设置失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 切换隐藏文字显示
        /// </summary>
        private static async Task<JToken> ToggleHiddenText(JToken payload)
        {
            try
            {
                // A missing show key converts from null to false, which hides hidden text.
                var show = Convert.ToBoolean(payload["show"]);

                return JToken.FromObject(await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var wordApp = WordStaHandler.Instance.GetApplication();

                    if (wordApp == null)
                    {
                        throw new InvalidOperationException("Word应用程序未初始化");
                    }

                    if (wordApp.ActiveWindow == null)
                    {
                        throw new InvalidOperationException("没有可用的 Word 文档窗口。");
                    }

                    // The setting belongs to the active window's view, not to the document, so
                    // other windows on the same document keep their own state.
                    wordApp.ActiveWindow.View.ShowHiddenText = show;

                    LogHelper.Info($"隐藏文字显示已切换为: {show}");
                    return JToken.FromObject(new { success = true, message = "隐藏文字显示设置已更新" });
                }));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"切换隐藏文字显示失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 获取当前文档的页面设置
        /// </summary>
        private static async Task<JToken> GetCurrentPageSettings()
        {
            try
            {
                return JToken.FromObject(await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var wordApp = WordStaHandler.Instance.GetApplication();

                    // This checks the document before reading PageSetup, so a missing document is
                    // reported as an error instead of a null dereference.
                    if (wordApp == null || wordApp.ActiveDocument == null)
                    {
                        throw new InvalidOperationException("Word应用程序或文档未初始化");
                    }

                    var pageSetup = wordApp.ActiveDocument.PageSetup;

                    // 转换单位：从磅转换为毫米
                    var marginTop = pageSetup.TopMargin / 2.835f; // 磅转毫米
                    // This reverses the millimetre conversion used when applying, and each value
                    // is rounded to one decimal place; for example, 72 pt / 2.835 = 25.397, which
                    // rounds to 25.4 mm.
                    var marginBottom = pageSetup.BottomMargin / 2.835f;
                    var marginLeft = pageSetup.LeftMargin / 2.835f;
                    var marginRight = pageSetup.RightMargin / 2.835f;
                    var marginFooter = pageSetup.FooterDistance / 2.835f;

                    // The shape matches what LoadSettingsForWebView sends, so the page can read
                    // either one. embedFonts is always false because Word does not report it here.
                    var settings = new
                    {
                        marginTop = Math.Round(marginTop, 1),
                        marginBottom = Math.Round(marginBottom, 1),
                        marginLeft = Math.Round(marginLeft, 1),
                        marginRight = Math.Round(marginRight, 1),
                        marginFooter = Math.Round(marginFooter, 1),
                        linesPerPage = pageSetup.LinesPage,
                        charsPerLine = pageSetup.CharsLine,
                        showHiddenText = wordApp.ActiveWindow.View.ShowHiddenText,
                        embedFonts = false
                    };

                    LogHelper.Info("已获取当前文档页面设置");
                    return settings;
                }));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取当前文档页面设置失败: {ex.Message}");
                // On failure the reply is a success/message object rather than the settings shape,
                // so a caller has to check for success before reading margins.
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 保存文档并嵌入字体
        /// </summary>
        private static async Task<JToken> SaveDocumentWithEmbedFonts(JToken payload)
        {
            try
            {
                // A missing embedFonts converts to false, and the document is then saved without
                // embedded fonts.
                var embedFonts = Convert.ToBoolean(payload["embedFonts"]);
                var filePath = payload["filePath"]?.ToString();

                return JToken.FromObject(await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var wordApp = WordStaHandler.Instance.GetApplication();

                    if (wordApp == null || wordApp.ActiveDocument == null)
                    {
                        throw new InvalidOperationException("Word 应用程序或文档未初始化");
                    }

                    var doc = wordApp.ActiveDocument;

                    // 如果没有提供文件路径，尝试使用当前文档路径
                    if (string.IsNullOrEmpty(filePath))
                    {
                        // A document that has never been saved has an empty Path and nowhere to
                        // write to. The method replies with a failure and does not open a save
                        // prompt.
                        if (string.IsNullOrWhiteSpace(doc.Path))
                        {
                            return JToken.FromObject(new { success = false, message = "当前文档尚未保存，请先在 Word/WPS 中保存文档，或选择保存位置后再嵌入字体。" });
                        }

                        // Path plus Name points at the document's own file, so with no filePath
                        // the save overwrites the current file in place.
                        filePath = Path.Combine(doc.Path, doc.Name);
                    }

                    // 保存文档并设置是否嵌入字体
                    // wdFormatDocumentDefault = 16
                    object saveFormat = WdSaveFormat.wdFormatDocumentDefault;
                    // SaveAs2 takes its arguments by reference, so each value is boxed into an
                    // object local first. Missing.Value marks the arguments left at Word's
                    // defaults.
                    object fileName = filePath;
                    object missing = System.Reflection.Missing.Value;

                    // 设置嵌入字体选项 - 创建装箱对象以传递引用
                    object embedTrueTypeFonts = embedFonts;
                    object saveNativePictureFormat = false;
                    object saveFormsData = false;

                    // The eighth argument is EmbedTrueTypeFonts and the ninth and tenth are
                    // SaveNativePictureFormat and SaveFormsData. Moving an argument changes which
                    // option is set. The file is written in Word's default document format.
                    doc.SaveAs2(ref fileName, ref saveFormat, ref missing, ref missing, ref missing, ref missing,
                               ref missing, ref embedTrueTypeFonts, ref saveNativePictureFormat, ref saveFormsData,
                               ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);

                    // The log line records whether fonts were embedded, but the reply to the page
                    // carries the same message in both cases.
                    LogHelper.Info(embedFonts ? $"文档已保存并嵌入字体: {filePath}" : $"文档已保存: {filePath}");
                    return JToken.FromObject(new { success = true, message = "文档保存成功" });
                }));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存文档失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }
        /// <summary>
        /// 加载配置数据供WebView使用
        /// </summary>
        public static async Task<JToken> LoadSettingsForWebView()
        {
            try
            {
                // 优先从用户配置文件加载最后一次应用的设置
                var layoutSettings = OfficialDocumentLayoutSettingsManager.LoadSettings();

                // Property names are camelCase because the page's script reads them directly. They
                // must match the keys ApplyPageSettingsAsync reads, since the page sends them back
                // on apply.
                return JToken.FromObject(new
                {
                    marginTop = layoutSettings.PageSetup.MarginTop,
                    marginBottom = layoutSettings.PageSetup.MarginBottom,
                    marginLeft = layoutSettings.PageSetup.MarginLeft,
                    marginRight = layoutSettings.PageSetup.MarginRight,
                    marginFooter = layoutSettings.PageSetup.MarginFooter,
                    linesPerPage = layoutSettings.PageSetup.LinesPerPage,
                    charsPerLine = layoutSettings.PageSetup.CharsPerLine,
                    showHiddenText = layoutSettings.PageSetup.ShowHiddenText,
                    embedFonts = layoutSettings.PageSetup.EmbedFonts
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}");
                // These built-in values, with margins in millimetres, are used only when loading
                // fails. The same numbers are repeated in ResetToDefaultSettings' fallback, so the
                // two copies must be changed together.
                return JToken.FromObject(new
                {
                    marginTop = 37.0,
                    marginBottom = 35.0,
                    marginLeft = 28.0,
                    marginRight = 26.0,
                    marginFooter = 24.7,
                    linesPerPage = 22,
                    charsPerLine = 28,
                    showHiddenText = false,
                    embedFonts = false
                });
            }
        }

        /// <summary>
        /// 从WebView保存配置
        /// </summary>
        public static bool SaveSettingsFromWebView(string pageSetupJson)
        {
            try
            {
                // The page's camelCase keys bind to the settings class's properties because
                // Json.NET matches names case-insensitively by default. A JSON null deserializes
                // to null and returns false, and any exception also returns false.
                var pageSetup = JsonConvert.DeserializeObject<OfficialPageSetupSettings>(pageSetupJson);
                if (pageSetup == null) return false;

                var layoutSettings = new OfficialDocumentLayoutSettings
                {
                    PageSetup = pageSetup,
                    LastModifiedTime = DateTime.Now
                };

                // 使用统一的保存方法
                bool saved = OfficialDocumentLayoutSettingsManager.SaveUserSettings(layoutSettings);

                // 成功保存后更新Settings.Default
                if (saved)
                {
                    // The stored path is updated only after a successful save, so Settings.Default
                    // never points at a file that failed to write.
                    string userSettingsPath = OfficialDocumentLayoutSettingsManager.GetUserSettingsPath();
                    Miravik.Word.Properties.Settings.Default.LastOfficialDocSettingsPath = userSettingsPath;
                    Miravik.Word.Properties.Settings.Default.Save();
                }

                return saved;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 重置为默认配置
        /// </summary>
        public static async Task<JToken> ResetToDefaultSettings()
        {
            try
            {
                // 清除用户配置文件
                OfficialDocumentLayoutSettingsManager.ClearUserSettings();

                // 重置Settings.Default.LastOfficialDocSettingsPath为默认路径
                Miravik.Word.Properties.Settings.Default.LastOfficialDocSettingsPath = "Data/DefaultOfficialDocumentLayoutSettings.json";
                // The order matters: the user file is cleared and the setting is pointed back at
                // the default JSON before ResetToDefault produces the values returned to the page.
                Miravik.Word.Properties.Settings.Default.Save();

                // 重置为默认配置
                var defaultSettings = OfficialDocumentLayoutSettingsManager.ResetToDefault();

                // showHiddenText is always reset to false, whatever the default file holds.
                var defaultData = new
                {
                    marginTop = defaultSettings.PageSetup.MarginTop,
                    marginBottom = defaultSettings.PageSetup.MarginBottom,
                    marginLeft = defaultSettings.PageSetup.MarginLeft,
                    marginRight = defaultSettings.PageSetup.MarginRight,
                    marginFooter = defaultSettings.PageSetup.MarginFooter,
                    linesPerPage = defaultSettings.PageSetup.LinesPerPage,
                    charsPerLine = defaultSettings.PageSetup.CharsPerLine,
                    showHiddenText = false,
                    embedFonts = defaultSettings.PageSetup.EmbedFonts
                };

                // 通知用户已重置
                InfoBox.ShowInfo("设置已重置为默认值");

                // The reply is the bare settings object without a success flag, so the page treats
                // it as new form values in either outcome.
                return JToken.FromObject(defaultData);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"重置配置失败: {ex.Message}");
                InfoBox.ShowWarning($"重置配置失败，已使用内置默认值：{ex.Message}");

                // 返回内置默认值
                var builtInDefault = new
                {
                    marginTop = 37.0,
                    marginBottom = 35.0,
                    marginLeft = 28.0,
                    marginRight = 26.0,
                    marginFooter = 24.7,
                    linesPerPage = 22,
                    charsPerLine = 28,
                    showHiddenText = false,
                    embedFonts = false
                };

                // Here the user has already seen a warning, but the page still gets a full
                // settings object, so its form is refilled.
                return JToken.FromObject(builtInDefault);
            }
        }
        #endregion
        /// <summary>
        /// 插入横页
        /// </summary>
        public async static System.Threading.Tasks.Task InsertHorizontalPage()
        {
            // Unlike the panel handlers, this is a standalone entry point. An uninitialised Word
            // throws out of InvokeOnSTAAsync to the caller, while the protection and selection
            // checks below only warn and return.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var wordApp = WordStaHandler.Instance.GetApplication();

                Document doc = wordApp?.ActiveDocument;
                if (wordApp == null || doc == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                // Both early returns happen before the undo record is opened, so nothing needs to
                // be restored.
                if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法插入横向页。");
                    return;
                }

                Selection theSel = wordApp.Selection;
                // Only a collapsed cursor is accepted, because inserting a break over a selection
                // would replace the selected text.
                if (theSel == null || theSel.Start != theSel.End)
                {
                    InfoBox.ShowWarning("插入横页仅支持在单一光标位置执行，请先取消选区以避免替换原有内容。");
                    return;
                }

                // These flags are read by the finally block, which restores screen updating,
                // closes the undo record if it opened, and reports the outcome in the status bar.
                UndoRecord undo = wordApp.UndoRecord;
                bool undoStarted = false;
                bool originalScreenUpdating = true;
                bool completed = false;

                try
                {
                    try { originalScreenUpdating = wordApp.ScreenUpdating; } catch { }

                    try
                    {
                        undo.StartCustomRecord("插入横页");
                        undoStarted = true;
                    }
                    catch { }

                    try { wordApp.ScreenUpdating = false; } catch { }
                    // Switching to the main document view makes sure the breaks go into the body
                    // rather than a header or footer the cursor might be in.
                    try { wordApp.ActiveWindow.ActivePane.View.SeekView = WdSeekView.wdSeekMainDocument; } catch { }

                    object breakType = WdBreakType.wdSectionBreakNextPage;
                    // After the break the cursor sits at the start of the new section, and only
                    // that section's orientation is set to landscape.
                    theSel.InsertBreak(ref breakType);
                    theSel.PageSetup.Orientation = WdOrientation.wdOrientLandscape;

                    // A second next-page break closes the landscape section. The new section after
                    // it is set back to portrait, so the rest of the document keeps its
                    // orientation.
                    Selection currentSel = wordApp.Selection;
                    if (currentSel == null)
                    {
                        throw new InvalidOperationException("插入横向页后无法取得新的插入位置，请撤销本次操作后重试。");
                    }

                    // The position is recorded before the second break is inserted. Moving back to
                    // it afterwards leaves the cursor inside the landscape section, ready for
                    // typing.
                    int dummy = currentSel.Start;
                    object breakType2 = WdBreakType.wdSectionBreakNextPage;
                    currentSel.InsertBreak(ref breakType2);
                    currentSel.PageSetup.Orientation = WdOrientation.wdOrientPortrait;
                    currentSel.SetRange(dummy, dummy);
                    completed = true;
                }
                catch (Exception ex)
                {
                    // Exceptions are shown to the user rather than rethrown, and completed stays
                    // false, so the finally block reports that nothing was inserted. Changes made
                    // before the failure stay in the undo record and can be undone together.
                    InfoBox.ShowError($"{ex.Message}\r\n\r\n{ex.Source}");
                }
                finally
                {
                    try { wordApp.ScreenUpdating = originalScreenUpdating; } catch { }

                    if (undoStarted)
                    {
                        try { undo.EndCustomRecord(); } catch { }
                    }

                    // The status bar is updated in every outcome, but the info box appears only on
                    // success, because a failure has already shown its error box.
                    string msg = completed ? "横向页面插入完成。" : "横向页面未插入。";
                    wordApp.StatusBar = msg;

                    if (completed)
                    {
                        InfoBox.ShowInfo(msg);
                    }
                }
            });
        }



        /// <summary>
        /// 插入装订线
        /// </summary>
        public async static System.Threading.Tasks.Task InsertBindingLine()
        {
            // Unlike InsertHorizontalPage there is no catch here. Once the finally blocks have
            // restored the screen and closed the undo record, a failure propagates to the caller
            // of this method.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var wordApp = WordStaHandler.Instance.GetApplication();

                Document doc = wordApp?.ActiveDocument;
                if (wordApp == null || doc == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (doc.ProtectionType != WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法插入装订线。");
                    return;
                }

                UndoRecord undo = wordApp.UndoRecord;
                bool undoStarted = false;
                bool originalScreenUpdating = true;

                // Both constants are in points. Their midpoint, (14 + 20) / 2 = 17 pt, becomes the
                // offset added to each side margin and sets the line's horizontal position.
                const float startPt = 14;
                const float endPt = 20;

                try
                {
                    try { originalScreenUpdating = wordApp.ScreenUpdating; } catch { }

                    try
                    {
                        undo.StartCustomRecord("插入装订线");
                        undoStarted = true;
                    }
                    catch { }

                    try { wordApp.ScreenUpdating = false; } catch { }
                    try { wordApp.ActiveWindow.ActivePane.View.SeekView = WdSeekView.wdSeekMainDocument; } catch { }

                    PageSetup ps = doc.PageSetup;
                    // The text area's width and height are taken before the margins change, and
                    // they give the end point of the line added below.
                    float width = ps.PageWidth - ps.LeftMargin - ps.RightMargin;
                    float height = ps.PageHeight - ps.TopMargin - ps.BottomMargin;

                    // Mirror margins are turned off and the gutter is placed on the left, so the
                    // extra margin applies to the same side on every page.
                    ps.MirrorMargins = 0;
                    ps.GutterPos = WdGutterStyle.wdGutterPosLeft;

                    // Each margin is widened by the 17 pt offset through a centimetre round trip,
                    // and each result is capped at a third of the page width; on a 595.3 pt A4
                    // page that cap is about 198.4 pt.
                    float offset = (startPt + endPt) / 2.0f;
                    float leftCm = ToCentimeters(ps.LeftMargin);
                    float rightCm = ToCentimeters(ps.RightMargin);
                    float offsetCm = ToCentimeters(offset);

                    float newLeftCm = leftCm + offsetCm;
                    float newRightCm = rightCm + offsetCm;

                    // Word 对页边距上限非常敏感
                    ps.LeftMargin = Math.Min(ToPoints(newLeftCm), (ps.PageWidth / 3.0f));
                    ps.RightMargin = Math.Min(ToPoints(newRightCm), (ps.PageWidth / 3.0f));

                    const float lineSize = 1.0f;
                    Shapes shapes = null;
                    Shape line = null;

                    try
                    {
                        shapes = doc.Shapes;
                        // The line runs from the origin to (height, width) and is then rotated 90
                        // degrees. Its position is set separately through Left and Top.
                        line = shapes.AddLine(0f, 0f, height, width);
                        float lineVisualOffset = ToPoints(0.8f);
                        // The line is pulled back by a fixed visual offset and its own 1 pt
                        // thickness, so it lands just before the 17 pt offset and just below the
                        // 14 pt starting point.
                        line.Left = offset - lineSize - lineVisualOffset;
                        line.Top = startPt + lineSize - lineVisualOffset;
                        line.Rotation = 90f;
                        line.Line.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Red);
                        line.Line.Weight = lineSize;
                    }
                    finally
                    {
                        // Both COM wrappers are released whether or not styling succeeded, and the
                        // line is released before the collection it came from.
                        if (line != null) Marshal.FinalReleaseComObject(line);
                        if (shapes != null) Marshal.FinalReleaseComObject(shapes);
                    }
                }
                finally
                {
                    // 恢复屏幕刷新状态
                    try { wordApp.ScreenUpdating = originalScreenUpdating; } catch { }

                    // 结束Undo记录
                    if (undoStarted)
                    {
                        try { undo.EndCustomRecord(); } catch { }
                    }
                }
            });
        }


        /// <summary>
        /// 获取当前程序集所在目录
        /// </summary>
        private static string GetDllPath()
        {
            try
            {
                // This returns the folder containing the executing assembly. If reading its
                // location throws, the catch falls back to the process's current directory.
                return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
            catch
            {
                return Directory.GetCurrentDirectory();
            }
        }
    }
}
