/*
 * Builds the Word add-in's WebView2 panes and windows and connects each page's messages to Word
 * operations and to per-feature JSON settings. Most factory methods resolve a local HTML file
 * under the application base directory into a file URI, wrap it in a WebViewUserControl or
 * WebViewForm, and register a handler that switches on the action string the page sends. Feature
 * settings share one pattern: a HandleLoad method returns the stored JSON string from
 * Settings.Default, or a default object when it is empty or cannot be parsed, and a Save method
 * serializes the values back and calls Save after a successful operation. The static dialog field
 * is the only state kept between calls, and ShowBatchTextReplace uses it to keep a single
 * batch-replace dialog.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using Miravik.Word.Common;
using Miravik.Word.Properties;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Word.Component
{
    /// <summary>
    /// WebView交互示例代码集合
    /// </summary>
    public partial class WordWebPageHelper
    {
        /// <summary>
        /// Holds the batch-replace dialog while it is open; ShowBatchTextReplace reads it to decide
        /// between reactivating and creating, and the FormClosed handler resets it to null.
        /// </summary>
        private static WebViewForm _batchTextReplaceDialog;

        /// <summary>
        /// Returns a copy-text pane from the shared factory, tagged "Word", whose extraction
        /// callback runs WordCopyTextExtractor through WordStaHandler.InvokeOnSTA, so the
        /// extraction executes in the handler's STA context rather than on the caller's thread.
        /// </summary>
        public static UserControl CopyText()
        {
            return CopyTextTaskPaneFactory.Create(
                "Word",
                options => WordStaHandler.Instance.InvokeOnSTA(() => WordCopyTextExtractor.Extract(options)));
        }

        public static void ShowBatchTextReplace()
        {
            // The IsDisposed check covers a form that was disposed without FormClosed resetting
            // the field; in that case a new dialog is created instead of activating a dead one.
            if (_batchTextReplaceDialog != null && !_batchTextReplaceDialog.IsDisposed)
            {
                _batchTextReplaceDialog.Activate();
                return;
            }

            // The loader delegate turns a null stored setting into an empty string, so the factory
            // never receives null, and the saver writes the JSON and persists it straight away
            // with Settings.Default.Save.
            _batchTextReplaceDialog = BatchTextReplaceTaskPaneFactory.CreateDialog(
                "Word",
                new BatchTextReplaceHost(),
                () => Settings.Default.BatchTextReplaceConfig ?? string.Empty,
                json =>
                {
                    Settings.Default.BatchTextReplaceConfig = json;
                    Settings.Default.Save();
                });

            // Clearing the field on close lets the next ShowBatchTextReplace call build a fresh
            // dialog; the handler is attached before Show, so it is in place for the form's whole
            // lifetime.
            _batchTextReplaceDialog.FormClosed += (sender, args) => _batchTextReplaceDialog = null;
            _batchTextReplaceDialog.Show();
        }
        /// <summary>
        /// 初始化WebView页面的主题（从本地配置读取主题）
        /// </summary>
        public static void InitializeWebPageTheme(WebViewUserControl webViewControl)
        {
            // A null control is ignored silently, so callers can pass the result of any factory
            // without checking it first.
            if (webViewControl == null)
                return;

            // 注册处理器以响应主题设置请求
            webViewControl.RegisterHandler(async (action, payload, id) =>
            {
                // The page pulls its theme by sending GetThemeSettings; the reply goes back as a
                // separate ApplyTheme message carrying the theme name and its colour set, and the
                // handler's own return value is null for this and every other action.
                if (action == "GetThemeSettings")
                {
                    // WebPage请求主题设置
                    var currentTheme = UserDataManager.GetWebPageColorTheme();
                    var themeColors = UserDataManager.GetThemeColors(currentTheme);
                    
                    webViewControl.SendSafeMessage("ApplyTheme", new
                    {
                        theme = currentTheme,
                        colors = themeColors
                    });
                    return null;
                }
                return null;
            });

            // 在文档准备就绪时应用主题
            webViewControl.AddOnReadyActionAsync(async web =>
            {
                try
                {
                    // The theme name read here is only written to the log; the page itself asks
                    // ThemeLoader to refresh, which then requests the colours through the
                    // GetThemeSettings path above.
                    var currentTheme = UserDataManager.GetWebPageColorTheme();
                    
                    // 使用JavaScript直接刷新主题，而不是通过WebMessage
                    var script = @"
                        // 等待ThemeLoader加载完成
                        setTimeout(() => {
                            if (window.ThemeLoader) {
                                console.log('触发ThemeLoader刷新主题');
                                window.ThemeLoader.refreshTheme();
                            } else {
                                console.warn('ThemeLoader未加载完成');
                            }
                        }, 100);
                    ";
                    
                    // The script waits 100 ms before calling window.ThemeLoader.refreshTheme and
                    // only writes a console warning if ThemeLoader is still missing then, so a
                    // slow page load leaves the theme unrefreshed rather than raising an error
                    // here.
                    await web.ExecuteScriptAsync(script);
                    LogHelper.WriteLog($"WebView主题初始化完成: {currentTheme}");
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so a theme problem never stops the rest
                    // of the ready actions or the pane from opening.
                    LogHelper.LogError($"初始化WebView主题失败: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 显示示例表单
        /// </summary>
        public static void ShowDemoForm()
        {
            // 使用 file:// 协议加载本地HTML页面
            var demoPagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "webview-demo.html");
            var demoPageUri = new Uri(demoPagePath).AbsoluteUri;
            // The demo window uses the large size preset; the same three trailing boolean flags
            // are passed in ShowHelpPage.
            var form = new WebViewForm(demoPageUri, WindowSizeType.Large, false, true, true);
            form.Text = "WebView2交互参考";
            
            // 注册消息处理器
            form.RegisterHandler((action, payload, id) => WordWebViewDemo.HandleAction(action, payload, id));
            
            // 页面加载完成后，隐藏不需要的元素
            form.AddOnReadyActionAsync(async (webview) =>
            {
                // Runs once the page reports ready, so the elements it hides already exist in the
                // DOM.
                HideElementsForReferencePurpose(webview);
            });
            
            form.Show();
            
            // 设置窗体关闭时清理资源
            form.SetOnClosingCallback(webview =>
            {
                // Stops any media still playing in the page when the window closes.
                WebViewJsToolkit.StopAllMediaAsync(webview);
            });

            // 异步加载字体
            System.Threading.Tasks.Task.Run(async () =>
            {
                // The font is downloaded on a thread-pool task so the window appears without
                // waiting for the network; the response text is forwarded to the page as the font
                // field of a LoadGithubFont message.
                try
                {
                    var fontUrl = "https://fonts.example/ttf-font-base64/Arial%20Rounded%20MT%20Bold-base64.txt";
                    using (System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient())
                    {
                        var fontBase64 = await httpClient.GetStringAsync(fontUrl);
                        
                        form.SendMessage("LoadGithubFont", new { font = fontBase64 });
                    }
                }
                catch (Exception ex)
                {
                    // A failed download only writes to the debug output, and the page keeps
                    // whatever font it already uses.
                    System.Diagnostics.Debug.WriteLine($"加载字体失败: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Opens an arbitrary URL in a standard-size window titled with the given text; unlike the
        /// local pages, the address is used as passed, with no file-path conversion.
        /// </summary>
        public static void ShowHelpPage(string title, string url)
        {
            // 使用显式大小参数创建窗口
            var form = new WebViewForm(url, WindowSizeType.Standard, false, true, true)
            {
                Text = title
            };
            
            form.Show();

            form.AddOnReadyActionAsync(async (webview) =>
            {
                // After load, the page is asked to hide its outer sidebar and markdown bottom bar,
                // leaving the article content.
                WebViewJsToolkit.HideYuequePageAsync(webview, hideOuterSidebar: true, hideMarkdownBottomBar: true);
            });
            
            form.SetOnClosingCallback(webview =>
            {
                WebViewJsToolkit.StopAllMediaAsync(webview);
            });
        }

        /// <summary>
        /// 三线表格控件
        /// </summary>
        public static UserControl ThreeLineTableControl()
        {
            // The page is loaded from the WordHtml folder next to the add-in binaries.
            var threeLineTablePage = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "ThreeLineTable.html");
            var pageUrl = new Uri(threeLineTablePage).AbsoluteUri;
            var form = new WebViewUserControl(pageUrl);
            form.Text = "用户控件交互";
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    // Only LoadConfig and ApplyThreeLineTable are handled; any other action
                    // throws, and the catch below shows and rethrows it.
                    switch (action)
                    {
                        case "LoadConfig":
                            return await HandleLoadThreeLineTableConfig(payload, form);
                        case "ApplyThreeLineTable":
                            // The explicit float conversions throw when outerWidth or innerWidth
                            // is missing or not numeric; that exception reaches the outer catch,
                            // which logs it, shows an error box and rethrows.
                            float outerWidth = (float)payload["outerWidth"];
                            float innerWidth = (float)payload["innerWidth"];
                            var result = await TableTools.ApplyThreeLineTableNoUiAsync(outerWidth, innerWidth);
                            var success = result.Value<bool>("success");
                            // A failed result is shown and returned to the page without saving, so
                            // the stored widths change only after the table has been applied
                            // successfully.
                            if (!success)
                            {
                                InfoBox.ShowError(result["message"]?.ToString() ?? "三线表应用失败");
                                return result;
                            }
                            // Persisting after success makes the next LoadConfig return these
                            // widths, for example 1.5 and 0.75 are stored as
                            // {"outerWidth":1.5,"innerWidth":0.75}.
                            SaveThreeLineTableConfig(outerWidth, innerWidth);
                            LogHelper.Info(
                                $"执行了三线表格操作: 粗细宽{payload["outerWidth"]} " +
                                $"细线宽{payload["innerWidth"]}"
                            );
                            InfoBox.ShowInfo(result["message"]?.ToString() ?? "三线表已应用");
                            return result;

                        default:
                            throw new Exception($"未知操作: {action}");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"三线表格处理错误: {ex.Message}", ex);
                    InfoBox.ShowError($"三线表格处理错误: {ex.Message}");
                    // Rethrowing after showing the error passes the failure on to the WebView
                    // control's handler machinery as well as to the user.
                    throw;
                }
            });

            return form;
        }

        /// <summary>
        /// 加载三线表格配置
        /// </summary>
        private static async Task<JToken> HandleLoadThreeLineTableConfig(JToken payload, WebViewUserControl form)
        {
            // The stored JSON is returned as parsed, so any extra or missing keys reach the page
            // unchanged; only an empty setting or a parse error falls back to the defaults.
            try
            {
                var configJson = Settings.Default.ThreeLineTableConfig;
                
                if (string.IsNullOrEmpty(configJson))
                {
                    return JToken.FromObject(GetDefaultThreeLineTableSettings());
                }

                // With Newtonsoft, deserializing a JSON object to dynamic produces a JObject,
                // which is why it can be returned as a JToken.
                var config = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(configJson);
                LogHelper.Info($"加载三线表格配置成功: {configJson}");
                return config;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载三线表格配置失败: {ex.Message}", ex);
                // A corrupt stored value is logged and replaced by defaults in the reply, but the
                // setting itself is left as it is until the next successful save.
                return JToken.FromObject(GetDefaultThreeLineTableSettings());
            }
        }

        /// <summary>
        /// 获取默认三线表格设置
        /// </summary>
        private static object GetDefaultThreeLineTableSettings()
        {
            // Defaults sent when nothing is stored: a 1.5 outer width and a 0.75 inner width, in
            // the same field names the page sends back with ApplyThreeLineTable.
            return new
            {
                outerWidth = 1.5f,
                innerWidth = 0.75f
            };
        }

        /// <summary>
        /// 保存三线表格配置
        /// </summary>
        private static void SaveThreeLineTableConfig(float outerWidth, float innerWidth)
        {
            // Save errors are logged only, so a settings failure never turns a successful table
            // operation into an error for the page.
            try
            {
                var config = new
                {
                    outerWidth = outerWidth,
                    innerWidth = innerWidth
                };

                var configJson = Newtonsoft.Json.JsonConvert.SerializeObject(config);
                
                // 保存到Word的Settings
                Miravik.Word.Properties.Settings.Default.ThreeLineTableConfig = configJson;
                Miravik.Word.Properties.Settings.Default.Save();
                
                LogHelper.Info($"保存三线表格配置成功: {configJson}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存三线表格配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 显示段落缩进高阶设置窗口
        /// </summary>
        public static void ShowParagraphIndent()
        {
            // Opens the paragraph-indent control in a standard-size window; the control is built
            // by the lambda, so WindowTask decides when it is created.
            WindowTask.Show("段落缩进高阶", () => ParagraphIndentControl(), TaskPaneSizeType.Standard);
        }

        /// <summary>
        /// 段落缩进高阶控件
        /// </summary>
        public static UserControl ParagraphIndentControl()
        {
            var paragraphIndentPage = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "ParagraphIndent.html");
            var pageUrl = new Uri(paragraphIndentPage).AbsoluteUri;
            var form = new WebViewUserControl(pageUrl);
            form.Text = "段落缩进高阶";
            
            // 初始化主题
            InitializeWebPageTheme(form);
            
            form.RegisterHandler(async (action, payload, id) =>
            {
                // LoadConfig is the only action handled here; every other action throws an
                // exception whose message includes the action name.
                switch (action)
                {
                    case "LoadConfig":
                        return await HandleLoadParagraphIndentConfig(payload, form);

                    default:
                        throw new Exception($"段落缩进操作失败: {action}");
                }
            });

            return form;
        }

        /// <summary>
        /// 加载段落缩进配置
        /// </summary>
        private static async Task<JToken> HandleLoadParagraphIndentConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                var configJson = Settings.Default.ParagraphIndentConfig;
                // The raw setting and its emptiness are logged before the check, so the log shows
                // exactly which branch a load took.
                LogHelper.WriteLog($"开始加载配置，configJson: {configJson}, IsNullOrEmpty: {string.IsNullOrEmpty(configJson)}");
                
                // An empty setting returns the defaults, serialized once for the log and once for
                // the reply.
                if (string.IsNullOrEmpty(configJson))
                {
                    var defaultConfig = GetDefaultParagraphIndentSettings();
                    LogHelper.WriteLog($"配置为空，使用默认设置: {JsonConvert.SerializeObject(defaultConfig)}");
                    return JToken.FromObject(defaultConfig);
                }

                var config = JsonConvert.DeserializeObject<dynamic>(configJson);
                LogHelper.Info($"加载段落缩进配置成功: {configJson}");
                return config;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载段落缩进配置失败: {ex.Message}", ex);
                // A parse failure falls back to the same defaults as an empty setting.
                return JToken.FromObject(GetDefaultParagraphIndentSettings());
            }
        }

        public static void ShowTableExport()
        {
            // Opens the table-export pane in a standard-size window through WindowTask.
            WindowTask.Show("导出表格", () => TableExport(), TaskPaneSizeType.Standard);
        }

        public static UserControl TableExport()
        {
            var tableExportPage = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "TableExport.html");
            var pageUrl = new Uri(tableExportPage).AbsoluteUri;

            var form = new WebViewUserControl(pageUrl);
            form.Text = "表格导出任务窗格";
            
            // 初始化主题
            InitializeWebPageTheme(form);
            
            // The fullest handler set: LoadConfig, ChooseFolder, ExportTables, OpenFolder.
            form.RegisterHandler((action, payload, id) => HandleExportTables(action, payload, id, form));

            return form;
        }

        /// <summary>
        /// 加载表格导出配置
        /// </summary>
        private static async Task<JToken> HandleLoadTableExportConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                // Same load rule as the other features: stored JSON as parsed, otherwise defaults.
                var configJson = Settings.Default.TableExportConfig;
                
                if (string.IsNullOrEmpty(configJson))
                {
                    return JToken.FromObject(GetDefaultTableExportSettings());
                }

                var config = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(configJson);
                LogHelper.Info($"加载表格导出配置成功: {configJson}");
                return config;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载表格导出配置失败: {ex.Message}", ex);
                // In the catch branch the defaults are rebuilt, which queries Word again for the
                // default folder.
                return JToken.FromObject(GetDefaultTableExportSettings());
            }
        }

        /// <summary>
        /// 获取默认表格导出设置
        /// </summary>
        private static object GetDefaultTableExportSettings()
        {
            // The folder lookup runs through InvokeOnSTA because it reads the active document from
            // the Word application object.
            var defaultFolder = WordStaHandler.Instance.InvokeOnSTA(() =>
            {
                var doc = WordStaHandler.Instance.GetApplication()?.ActiveDocument;
                // A missing application or document gives a null Path, and a document that has
                // never been saved has an empty one; both cases use the desktop folder.
                if (string.IsNullOrWhiteSpace(doc?.Path))
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }

                return doc.Path;
            });

            // The folder is worked out again on each call, so the default follows whichever
            // document is active when the page loads.
            return new
            {
                wordMode = "multiple",
                excelMode = "singleSheet",
                folderPath = defaultFolder
            };
        }

        /// <summary>
        /// 保存表格导出配置
        /// </summary>
        private static void SaveTableExportConfig(string exportType, string exportMode, string folderPath)
        {
            // Merges the new mode into the stored config rather than replacing it, so exporting to
            // one format does not reset the mode chosen for the other.
            try
            {
                // 先读取当前配置
                var currentConfig = Settings.Default.TableExportConfig ?? "";
                
                dynamic config;
                // These starting values match the defaults in GetDefaultTableExportSettings and
                // are kept when no config is stored or a key is absent.
                string wordMode = "multiple";
                string excelMode = "singleSheet";
                
                // 如果有现有配置，先读取
                if (!string.IsNullOrEmpty(currentConfig))
                {
                    try
                    {
                        // Any parse problem is swallowed by the empty catch and the default modes
                        // are used instead.
                        var existingConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(currentConfig);
                        if (existingConfig["wordMode"] != null)
                            wordMode = existingConfig["wordMode"].ToString();
                        if (existingConfig["excelMode"] != null)
                            excelMode = existingConfig["excelMode"].ToString();
                    }
                    catch { }
                }
                
                // 根据导出类型更新对应的模式
                if (exportType == "word")
                {
                    wordMode = exportMode;
                }
                else if (exportType == "excel")
                {
                    excelMode = exportMode;
                }
                
                // folderPath always takes the passed value, even when it is null, because it is
                // not merged from the stored config.
                config = new
                {
                    wordMode = wordMode,
                    excelMode = excelMode,
                    folderPath = folderPath
                };

                var configJson = Newtonsoft.Json.JsonConvert.SerializeObject(config);
                
                // 保存到Word的Settings
                Miravik.Word.Properties.Settings.Default.TableExportConfig = configJson;
                Miravik.Word.Properties.Settings.Default.Save();
                
                LogHelper.Info($"保存表格导出配置成功: {configJson}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存表格导出配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 表格序号设置窗口
        /// </summary>
        public static void ShowTableNumbering()
        {
            // Opens the table-numbering pane in a standard-size window through WindowTask.
            WindowTask.Show("表格填充序号", () => TableNumbering(), TaskPaneSizeType.Standard);
        }

        public static UserControl TableNumbering()
        {
            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "TableNumber.html");
            var pageUrl = new Uri(htmlPath).AbsoluteUri;
            var form = new WebViewUserControl(pageUrl);
            form.Text = "表格序号";
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    // NumberTables failures are handled inside their own try and returned as
                    // failure JSON, so the outer catch only sees LoadConfig errors and unknown
                    // actions, which it logs and rethrows without an error box.
                    switch (action)
                    {
                        case "LoadConfig":
                            return await HandleLoadTableNumberConfig(payload, form);

                        case "NumberTables":
                            try
                            {
                                var numberingTypeStr = payload["numberingType"]?.ToString();
                                // A missing startNumber becomes 1, while a value that cannot
                                // convert to int throws and is turned into a failure reply by the
                                // inner catch.
                                var startNumber = payload["startNumber"]?.ToObject<int>() ?? 1;

                                // Enum.TryParse is case-sensitive and fails on null, which leads
                                // to the invalid-type reply; it also accepts a plain numeric
                                // string, even one with no named member.
                                if (Enum.TryParse(numberingTypeStr, out TableTools.TableNumberingType numberingType))
                                {
                                    // A missing clearOriginalData flag means the existing cell
                                    // contents are not cleared.
                                    var clearOriginalData = payload["clearOriginalData"]?.Value<bool>() ?? false;
                                    var result = await TableTools.NumberTablesNoUiAsync(numberingType, startNumber, clearOriginalData);
                                    // A null result or one whose success is false or missing
                                    // counts as failure; when the result is null, a failure object
                                    // is built so the page still gets a reply.
                                    if (result == null || !(result["success"]?.Value<bool>() ?? false))
                                    {
                                        var message = result?["message"]?.ToString() ?? "操作失败";
                                        InfoBox.ShowError(message);
                                        return result ?? JToken.FromObject(new { success = false, message = "表格序号未返回处理结果。" });
                                    }
                                    // 保存配置到Settings
                                    SaveTableNumberConfig(numberingTypeStr, startNumber);
                                    InfoBox.ShowInfo(result["message"]?.ToString() ?? "添加完成");
                                    return result;
                                }
                                else
                                {
                                    InfoBox.ShowError("无效的序号类型");
                                    return JToken.FromObject(new { success = false, message = "无效的序号类型" });
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"添加表格序号失败: {ex.Message}", ex);
                                InfoBox.ShowError($"操作失败: {ex.Message}");
                                return JToken.FromObject(new { success = false, message = $"操作失败: {ex.Message}" });
                            }

                        default:
                            throw new Exception($"未知操作: {action}");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"表格序号处理错误: {ex.Message}", ex);
                    throw;
                }
            });

            return form;
        }

        /// <summary>
        /// 加载表格序号配置
        /// </summary>
        private static async Task<JToken> HandleLoadTableNumberConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                var configJson = Settings.Default.TableNumberConfig;
                
                if (string.IsNullOrEmpty(configJson))
                {
                    return JToken.FromObject(GetDefaultTableNumberSettings());
                }

                var config = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(configJson);
                LogHelper.Info($"加载表格序号配置成功: {configJson}");
                return config;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载表格序号配置失败: {ex.Message}", ex);
                return JToken.FromObject(GetDefaultTableNumberSettings());
            }
        }

        /// <summary>
        /// 获取默认表格序号设置
        /// </summary>
        private static object GetDefaultTableNumberSettings()
        {
            // The default numbering type is stored by enum name, so it matches what the
            // NumberTables branch expects to parse back.
            return new
            {
                numberingType = TableTools.TableNumberingType.Arabic.ToString(),
                startNumber = 1
            };
        }

        /// <summary>
        /// 保存表格序号配置
        /// </summary>
        private static void SaveTableNumberConfig(string numberingType, int startNumber)
        {
            // The config is rewritten in full with the two values; errors are logged and do not
            // affect the reply already decided by the caller.
            try
            {
                var config = new
                {
                    numberingType = numberingType,
                    startNumber = startNumber
                };

                var configJson = Newtonsoft.Json.JsonConvert.SerializeObject(config);
                
                // 保存到Word的Settings
                Miravik.Word.Properties.Settings.Default.TableNumberConfig = configJson;
                Miravik.Word.Properties.Settings.Default.Save();
                
                LogHelper.Info($"保存表格序号配置成功: {configJson}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存表格序号配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 金额转换器设置窗口
        /// </summary>
        public static void ShowRMBConverter()
        {
            // Opens the converter in a medium pane docked on the right with no docking
            // restriction, passing 540 as the last argument.
            WindowTask.Show("金额转换器", () => RMBConverter(), TaskPaneSizeType.Medium, MsoCTPDockPosition.msoCTPDockPositionRight, MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone, 540);
        }

        public static UserControl RMBConverter()
        {
            var rmbConverterPage = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "RMB-Converter.html");
            var pageUrl = new Uri(rmbConverterPage).AbsoluteUri;
            var form = new WebViewUserControl(pageUrl);
            // Shown as the pane's text, as with the other factories.
            form.Text = "金额转换器";

            // 初始化主题
            InitializeWebPageTheme(form);

            // 注册消息处理器：LoadConfig、ConvertAmount、PreviewConversionSamples、GetDocumentInfo（WordWebPageHelper.6）
            form.RegisterHandler((action, payload, id) => HandleConvertAmount(action, payload, form));

            // 设置页面加载完成后的回调
            form.AddOnReadyActionAsync(async (web) =>
            {
                // 页面加载完成，不需要重复加载数据，已经通过LoadConfig消息加载
            });

            return form;
        }

        /// <summary>
        /// 加载金额转换器配置
        /// </summary>
        private static async Task<JToken> HandleLoadRMBConverterConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                // Same load rule as the other features: stored JSON as parsed, otherwise the
                // converter defaults.
                var configJson = Settings.Default.RMBConverterConfig;
                
                if (string.IsNullOrEmpty(configJson))
                {
                    return JToken.FromObject(GetDefaultRMBConverterSettings());
                }

                var config = JsonConvert.DeserializeObject<dynamic>(configJson);
                LogHelper.Info($"加载金额转换器配置成功: {configJson}");
                return config;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载金额转换器配置失败: {ex.Message}", ex);
                return JToken.FromObject(GetDefaultRMBConverterSettings());
            }
        }

        /// <summary>
        /// 获取默认金额转换器设置
        /// </summary>
        private static object GetDefaultRMBConverterSettings()
        {
            // Every key the converter page uses gets a value here; SaveRMBConverterConfig falls
            // back to the same values for null arguments, so saved and default configs have the
            // same shape.
            return new { 
                conversionDirection = "numberToUpper", 
                conversionType = "amount", 
                mode = "insert",
                position = "after",
                prefix = "(大写金额：",
                suffix = ")",
                language = "zh",
                unitOnly = false,
                activePreset = ""
            };
        }

        /// <summary>
        /// 保存金额转换器配置
        /// </summary>
        private static void SaveRMBConverterConfig(string conversionDirection, string conversionType, string language, string mode, string position, bool unitOnly, string prefix, string suffix, string activePreset)
        {
            // Each null string argument is replaced by its default before serializing, so a
            // partial update from the page still stores a complete config; unitOnly is a bool and
            // is written as passed.
            try
            {
                var config = JsonConvert.SerializeObject(new { 
                    conversionDirection = conversionDirection ?? "numberToUpper", 
                    conversionType = conversionType ?? "amount", 
                    mode = mode ?? "insert",
                    position = position ?? "after",
                    prefix = prefix ?? "(大写金额：",
                    suffix = suffix ?? ")",
                    language = language ?? "zh",
                    unitOnly = unitOnly,
                    activePreset = activePreset ?? ""
                });
                
                // 保存到Word的Settings
                Miravik.Word.Properties.Settings.Default.RMBConverterConfig = config;
                // Unlike the other save methods, success is not logged here; failures are logged
                // and swallowed.
                Miravik.Word.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存金额转换器配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 百分比转换控件
        /// </summary>
        public static void ShowPercentageConverter()
        {
            // Opens the percentage-conversion control in a standard-size window, built by the
            // lambda through WindowTask.
            WindowTask.Show("百分比转换", () => PercentageConverter(), TaskPaneSizeType.Standard);
        }
    }
}
