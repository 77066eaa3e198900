/*
 * Opens HTML pages in WebView2 hosts, either as floating WebViewForm windows or as
 * WebViewUserControl task-pane controls, and answers the action messages those pages send by
 * working on the active PowerPoint selection. Each Show method follows the same steps: it resolves
 * a page path, builds the host, registers one async handler, and then shows or returns the host.
 * The handler switches on the action string and replies with a JToken, or with null when there is
 * nothing to send back. The private workers it calls split or merge text boxes, restyle text, draw
 * and delete guide lines named "line01", change spacing or transparency, and swap pictures into
 * shapes. Page settings are stored either as JSON strings in application settings or in a JSON
 * file under a Settings folder.
 */
using Miravik.Common;
using Miravik.Model;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Vbe.Interop;
using Point = System.Drawing.Point;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using ShapeRange = Microsoft.Office.Interop.PowerPoint.ShapeRange;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// PPT 相关 WebView 页面调用帮助类
    /// </summary>
    public class PowerPointWebPageHelper
    {
        // ===================== 批量替换文字（全局一个实例）=====================
        private static WebViewForm _batchTextReplaceDialog;

        /// <summary>
        /// Keeps one batch-replace dialog per process in the static field. A call while the dialog
        /// is open brings it forward. Otherwise the factory builds a new dialog and is given a
        /// getter and a setter, so the page's JSON configuration is read from and written to the
        /// BatchTextReplaceConfig application setting.
        /// </summary>
        public static void ShowBatchTextReplace()
        {
            // The dialog is reused only when the stored reference exists and the form is not
            // disposed. A disposed form cannot be activated, so that case goes on to build a new
            // dialog.
            if (_batchTextReplaceDialog != null && !_batchTextReplaceDialog.IsDisposed)
            {
                // Activate brings the existing window to the front and keeps its current page
                // state, instead of opening a second copy.
                _batchTextReplaceDialog.Activate();
                return;
            }

            // The getter turns a null setting into an empty string, so the factory always receives
            // a string.
            _batchTextReplaceDialog = BatchTextReplaceTaskPaneFactory.CreateDialog(
                "PowerPoint",
                new BatchTextReplaceHost(),
                () => Miravik.PowerPoint.Properties.Settings.Default.BatchTextReplaceConfig ?? string.Empty,
                json =>
                {
                    // The setter assigns the JSON and saves at once, so the configuration persists
                    // even if the host process ends without another save.
                    Miravik.PowerPoint.Properties.Settings.Default.BatchTextReplaceConfig = json;
                    Miravik.PowerPoint.Properties.Settings.Default.Save();
                });
            // Clearing the static field when the form closes is what makes the next call create a
            // new dialog instead of touching a closed one.
            _batchTextReplaceDialog.FormClosed += (_, __) => _batchTextReplaceDialog = null;
            // Show is modeless, so the Ribbon call returns right away while the dialog stays open.
            _batchTextReplaceDialog.Show();
        }

        // ===================== 示例/帮助/模板类 =====================

        /// <summary>
        /// 打开一个示例（或任意）WebViewForm，演示 WebView 的调用
        /// </summary>
        public static void ShowDemoForm()
        {
            // The demo page is resolved against the AppDomain base directory, not
            // MiravikInfo.CurrentPath, and then turned into a file URI.
            string relativePath = @"PublishHtml\webview-demo.html";
            string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);
            Uri uri = new Uri(fullPath);
            string fileUrl = uri.AbsoluteUri;

            // 无最大化按钮，可调整大小，页面可拖动窗口
            var form = new WebViewForm(fileUrl, WindowSizeType.Big, false, true, true);
            // Sets the window caption after construction. The constructor arguments above set the
            // size type and the three window flags.
            form.Text = "WebView2交互参考";

            // The handler receives the action name, the payload object and a request id. A JToken
            // result is the reply to a two-way request, and the one-way LogEvent returns null.
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "GetUserInfo":
                        // payload["text"]?.ToString() produces null when the key is missing, and
                        // string concatenation treats null as empty, so the log line is still
                        // written.
                        LogHelper.Info("日志-双向请求（Web->Winform->Web）: " + payload["text"]?.ToString());
                        var result = new
                        {
                            Username = "Tom",
                            Role = "Admin"
                        };
                        // JToken.FromObject turns the anonymous object into a JSON object with
                        // Username and Role properties, which the page receives as the reply.
                        return JToken.FromObject(result);

                    case "LogEvent":
                        LogHelper.Info("日志-单向发送(Web->Winform): " + payload["text"]?.ToString());
                        // Returning null marks LogEvent as one-way; the page gets no data back.
                        return null;
                }

                // Any action not matched above throws, and how that exception reaches the page
                // depends on WebViewForm.
                throw new Exception("未知操作: " + action);
            });

            // Registered before Show, so the form runs this once its web view is ready. The page
            // then gets an initial NotifyMessage without polling.
            form.AddOnReadyActionAsync(async web =>
            {
                form.SendSafeMessage("NotifyMessage", new
                {
                    text = "异步初始化发送的消息"
                });
            });

            form.Show();

            // The closing callback stops any audio or video in the page through WebViewJsToolkit,
            // so playback does not continue while the form shuts down.
            form.SetOnClosingCallback(webview => WebViewJsToolkit.StopAllMediaAsync(webview));

            // A background task waits five seconds and then pushes a second NotifyMessage. The
            // delay runs on a thread-pool thread, so the UI thread stays free.
            Task.Run(async () =>
            {
                await Task.Delay(5000);
                // Invoke marshals the send back to the form's UI thread, because the WebView2
                // control has to be used from the thread that created it.
                form.Invoke(new Action(() =>
                {
                    form.SendSafeMessage("NotifyMessage", new
                    {
                        text = "来自宿主的新消息！"
                    });
                }));
                // Invoke is synchronous, so this log line is written only after the message has
                // been handed to the page.
                LogHelper.Info("日志-单向发送(Winfomr->Web): 来自宿主的新消息！");
            });
        }

        /// <summary>
        /// 打开帮助文档V0
        /// </summary>
        public static void ShowHelpDocumentV0()
        {
            // The Middle size preset is turned into a concrete size first, and the constructor
            // overload that takes a size is used, not the one that takes a preset.
            var size = WindowSizeHelper.GetBaseWindowSize(WindowSizeType.Middle);

            var helpDialog = new WebViewForm(
                MiravikAddress.HelpDocument,
                size,
                false, true, true);

            // The help page only handles the "关闭" action, which closes the dialog. Every other
            // action throws.
            helpDialog.RegisterHandler(async (action, payload, id) =>
            {
                if (action == "关闭")
                {
                    helpDialog.Close();
                    // Null is returned after Close because this action needs no reply.
                    return null;
                }

                throw new Exception("未知操作: " + action);
            });

            helpDialog.Show();
        }

        /// <summary>
        /// 打开一个WebView模板，展示信息
        /// </summary>
        public static void ShowTemplate(string title, string url, WindowSizeType type = WindowSizeType.Big)
        {
            // Errors from building or showing the form are caught and logged with the title as a
            // prefix, so a broken page does not throw into the Ribbon code that called this.
            try
            {
                WebViewForm myHtmlForm = new WebViewForm(url, type, false, true, true);
                myHtmlForm.Text = title;
                myHtmlForm.Show();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the full exception.
                LogHelper.Error(title + " ShowTemplate 异常：" + ex.Message);
            }
        }

        /// <summary>
        /// 打开一个模板，展示信息
        /// </summary>
        public static void ShowTemplate(string url, WindowSizeType type = WindowSizeType.Big)
        {
            // This overload has no title and no try/catch, so errors from the size helper or the
            // constructor reach the caller.
            var size = WindowSizeHelper.GetBaseWindowSize(type);

            var dialog = new WebViewForm(
                url,
                size,
                false, true, true);

            // The window keeps whatever caption WebViewForm gives it by default.
            dialog.Show();
        }

        /// <summary>
        /// 打开帮助文档\\相关文件夹\\PublishHtml\\index.html
        /// </summary>
        public static void ShowHelpText()
        {
            // Uses the same help address as ShowHelpDocumentV0, but with the Big preset, a window
            // title, and a different close action name.
            var form = new WebViewForm(MiravikAddress.HelpDocument, WindowSizeType.Big, false, true, true);
            form.Text = "易造价帮助文档"; // ← 设置窗口标题
            form.RegisterHandler(async (action, payload, id) =>
            {
                // The page must send exactly "closeform". Any other string, including "关闭", falls
                // through to the throw.
                if (action == "closeform")
                {
                    form.Close();
                    // The log runs after Close. The payload is a local object, so it can still be
                    // read.
                    LogHelper.Info("日志-单向发送(Web->Winform): " + payload["text"]?.ToString());
                    return null;
                }

                throw new Exception("未知操作: " + action);
            });
            form.Show();
        }

        /// <summary>
        /// 打开1个帮助文档页面
        /// </summary>
        public static void ShowHelpPage(string title, string url)
        {
            // The object initializer sets the title before Show, so the caption is correct from
            // the first paint.
            var form = new WebViewForm(url, WindowSizeType.Middle, false, true, true) { Text = title };
            form.Show();
            // The media-stopping callback is attached after Show. It only matters once the form
            // starts closing.
            form.SetOnClosingCallback(WebView => WebViewJsToolkit.StopAllMediaAsync(WebView));
        }
        // ===================== 示例/帮助/模板类结束 =====================

        /// <summary>
        /// 常驻任务窗格，供任务栏嵌入显示
        /// </summary>
        /// <returns></returns>
        public static System.Windows.Forms.UserControl TaskDemo()
        {
            // Unlike ShowDemoForm, the path is built from MiravikInfo.CurrentPath and passed as a
            // plain file path, not a file URI.
            string relativePath = @"PublishHtml\webview-demo.html";
            string fullPath = Path.Combine(MiravikInfo.CurrentPath, relativePath);

            // No handler is registered, so any action this page sends is not answered by code in
            // this class.
            var taskDemoControl = new WebViewUserControl(fullPath);
            // The caller owns the returned control and is expected to host it in a task pane.
            return taskDemoControl;
        }

        /// <summary>
        /// 加材料示例-嵌入任务栏
        /// </summary>
        public static System.Windows.Forms.UserControl ShowTaskDemo()
        {
            // 完整路径
            string relativePath = @"PublishHtml\webview-demo.html";
            // The page path is built from MiravikInfo.CurrentPath and passed as a plain path, like
            // TaskDemo.
            string fullPath = Path.Combine(MiravikInfo.CurrentPath, relativePath);

            var form = new WebViewUserControl(fullPath);
            // Same two actions as the ShowDemoForm handler: GetUserInfo returns a JSON object, and
            // LogEvent only logs and returns null.
            form.RegisterHandler(async (action, payload, id) =>
            {
                if (action == "GetUserInfo")
                {
                    LogHelper.Info("日志-双向请求（Web->Winform->Web）: " + payload["text"]?.ToString());
                    var result = new
                    {
                        Username = "Tom",
                        Role = "Admin"
                    };
                    return JToken.FromObject(result);
                }
                else if (action == "LogEvent")
                {
                    LogHelper.Info("日志-单向发送(Web->Winform): " + payload["text"]?.ToString());
                    return null;
                }

                // Unknown actions throw, in the same way as the floating demo.
                throw new Exception("未知操作: " + action);
            });

            // The ready action sends the first NotifyMessage once the embedded web view is
            // initialised.
            form.AddOnReadyActionAsync(async web =>
            {
                form.SendSafeMessage("NotifyMessage", new
                {
                    text = "异步初始化发送的消息"
                });
            });
            // Show makes the control visible. Placing it inside a task pane is left to the caller
            // that receives the return value.
            form.Show();

            // The same delayed push as the floating demo. Invoke on the control returns to its UI
            // thread before calling SendSafeMessage.
            Task.Run(async () =>
            {
                await Task.Delay(5000);
                form.Invoke(new Action(() =>
                {
                    form.SendSafeMessage("NotifyMessage", new
                    {
                        text = "来自宿主的新消息！"
                    });
                }));
                // Logged after the Invoke has finished.
                LogHelper.Info("日志-单向发送(Winfomr->Web): 来自宿主的新消息！");
            });

            // The control is returned already wired and visible, and the delayed task keeps its
            // own reference to it.
            return form;
        }

        /// <summary>
        /// 拆合文本
        /// </summary>
        public static System.Windows.Forms.UserControl ShowSplitOrMergeText()
        {
            // 完整路径
            string relativePath = @"PPTHtml\SplitOrMergeText.html";
            // Resolves the split/merge page under CurrentPath\PPTHtml. The handler below is the
            // only link between that page and the text workers in this class.
            string fullPath = Path.Combine(MiravikInfo.CurrentPath, relativePath);

            var form = new WebViewUserControl(fullPath);
            // The whole dispatch is wrapped in one try/catch, so an exception from any branch,
            // such as the ArgumentNullException from ApplyTextUnify, is turned into
            // {success:false,message} for the page.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "ApplySplitOrMergeText":
                            {
                                // featureType selects the text, paragraph or character branch. A
                                // missing key gives Convert.ToString an empty result, which ends
                                // at the "only text unify implemented" message.
                                var ft = Convert.ToString(payload["featureType"]);

                                // The "text" branch applies one set of font and paragraph settings
                                // to every text range found from the selection.
                                if (ft == "text")
                                {
                                    // 兼容：textOptions 可能在前端被置为 null
                                    ApplyTextUnify(payload["textOptions"] as JObject);
                                    // This message is reached only when ApplyTextUnify returned
                                    // normally, which needs at least one target text range.
                                    InfoBox.ShowInfo("文本样式已应用");
                                    return JToken.FromObject(new { success = true }); // ★ 不能返回纯字符串
                                }
                                else if (ft == "paragraph")
                                {
                                    // paragraphOptions carries the sub-action, and for
                                    // enhancedSplit it also carries the delimiter.
                                    var p = payload["paragraphOptions"] as JObject;
                                    // A missing paragraphOptions object or action key becomes an
                                    // empty string, which matches no branch and ends at "not
                                    // implemented".
                                    var act = p?["action"]?.ToString() ?? "";

                                    if (act == "splitByParagraph")
                                    {
                                        // The tuple counts are: applied shapes that had breaks,
                                        // skipped shapes, and new boxes created. Success depends
                                        // only on effective, so a run that skipped every shape
                                        // reports failure.
                                        var r = PowerPointWebPageHelper.SplitSelectedTextBoxesByParagraph();
                                        if (r.effective > 0)
                                        {
                                            // The message shows all three counts. For example, two
                                            // boxes with three paragraphs each and one plain box
                                            // give "新建6个…处理2个，跳过1个".
                                            InfoBox.ShowInfo($"已按段拆分：新建{r.effective}个文本框（处理{r.applied}个，跳过{r.noBreaks}个）");
                                            return JToken.FromObject(new { success = true });
                                        }
                                        else
                                        {
                                            InfoBox.ShowInfo("存在没有分段的文本框或未选中文本框");
                                            return JToken.FromObject(new { success = false });
                                        }
                                    }
                                    else if (act == "mergeParagraphs")
                                    {
                                        // The merge result carries its own message. The same text
                                        // is shown on both paths, and only the success flag sent
                                        // back to the page differs.
                                        var r = PowerPointWebPageHelper.MergeSelectedTextToSingleTextbox();
                                        if (r.ok)
                                        {
                                            InfoBox.ShowInfo(r.message);
                                            return JToken.FromObject(new { success = true });
                                        }
                                        else
                                        {
                                            InfoBox.ShowInfo(r.message);
                                            return JToken.FromObject(new { success = false });
                                        }
                                    }
                                    else if (act == "enhancedSplit")
                                    {
                                        // 读取分隔符
                                        string delimiter = p?["splitChar"]?.ToString() ?? string.Empty;
                                        // A delimiter that is empty or only whitespace is rejected
                                        // here, before any shape is read.
                                        // SplitSelectedTextBoxesByDelimiterNoUi applies the same
                                        // check.
                                        if (string.IsNullOrWhiteSpace(delimiter))
                                        {
                                            InfoBox.ShowInfo("请输入分隔符");
                                            return JToken.FromObject(new { success = false });
                                        }

                                        // The delimiter is used as typed, so a multi-character
                                        // value such as "--" splits only on that exact sequence.
                                        var r = PowerPointWebPageHelper.SplitSelectedTextBoxesByDelimiter(delimiter);
                                        if (r.effective > 0)
                                        {
                                            InfoBox.ShowInfo($"已按分隔符拆分：新建{r.effective}个文本框（处理{r.applied}个，跳过{r.noBreaks}个）");
                                            return JToken.FromObject(new { success = true });
                                        }
                                        else
                                        {
                                            InfoBox.ShowInfo("未找到可拆分的文本或未选中文本框");
                                            return JToken.FromObject(new { success = false });
                                        }
                                    }

                                    // Reached for any paragraph action other than the three
                                    // handled above.
                                    InfoBox.ShowInfo("暂未实现的段落操作");
                                    return JToken.FromObject(new { success = false });
                                }
                                else if (ft == "character")
                                {
                                    // characterOptions mirrors paragraphOptions and holds only the
                                    // action name.
                                    var ch = payload["characterOptions"] as JObject;
                                    var act = ch?["action"]?.ToString() ?? "";

                                    if (act == "splitToChars")
                                    {
                                        // Splitting to characters uses the same three-count tuple
                                        // and the same rule: success needs at least one new box.
                                        var r = PowerPointWebPageHelper.SplitSelectedTextBoxesToCharacters();
                                        if (r.effective > 0)
                                        {
                                            InfoBox.ShowInfo($"已拆为单字：新建{r.effective}个文本框（处理{r.applied}个，跳过{r.noBreaks}个）");
                                            return JToken.FromObject(new { success = true });
                                        }
                                        else
                                        {
                                            InfoBox.ShowInfo("未找到可拆分的文本或未选中文本框");
                                            return JToken.FromObject(new { success = false });
                                        }
                                    }
                                    // This is a plain if, not else-if. The splitToChars branch
                                    // always returns, so a second match cannot happen.
                                    if (act == "mergeChars")
                                    {
                                        var r = PowerPointWebPageHelper.MergeSelectedCharactersToText();
                                        // Merging characters returns ok and message. The message
                                        // is shown in both cases, and ok only sets the reply flag.
                                        if (r.ok) { InfoBox.ShowInfo(r.message); return JToken.FromObject(new { success = true }); }
                                        else { InfoBox.ShowInfo(r.message); return JToken.FromObject(new { success = false }); }
                                    }

                                    // Reached for any character action other than splitToChars or
                                    // mergeChars.
                                    InfoBox.ShowInfo("暂未实现的字符操作");
                                    return JToken.FromObject(new { success = false });
                                }

                                // Reached when featureType is none of text, paragraph or
                                // character.
                                InfoBox.ShowInfo("当前仅实现文本统一功能");
                                return JToken.FromObject(new { success = false });
                            }

                        case "LoadSplitOrMergeTextSettings":
                            {
                                try
                                {
                                    // LoadSplitOrMergeTextSettings already catches its own errors
                                    // and returns defaults, so this catch only sees failures from
                                    // building the reply.
                                    var settings = LoadSplitOrMergeTextSettings();
                                    // The reply wraps the settings object under "settings", next
                                    // to the success flag.
                                    return JToken.FromObject(new { success = true, settings = settings });
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"加载拆合文本设置失败: {ex.Message}", ex);
                                    return JToken.FromObject(new { success = false, message = ex.Message });
                                }
                            }

                        case "SaveSplitOrMergeTextSettings":
                            {
                                try
                                {
                                    // The whole payload is saved as the settings document, so
                                    // every key the page sends, including any action field, goes
                                    // into the file as it is.
                                    SaveSplitOrMergeTextSettings(payload);
                                    // Reached only when the save did not throw.
                                    // SaveSplitOrMergeTextSettings rethrows after logging, so
                                    // write failures go to the catch below.
                                    return JToken.FromObject(new { success = true, message = "设置已保存" });
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"保存拆合文本设置失败: {ex.Message}", ex);
                                    return JToken.FromObject(new { success = false, message = ex.Message });
                                }
                            }

                        case "PickScreenColor":
                            {
                                try
                                {
                                    // The picker returns a nullable Color. Null means no colour
                                    // was picked, and that is reported as success false, not as an
                                    // error.
                                    var color = ScreenColorPicker.ShowColorPickerSafe();
                                    if (color.HasValue)
                                    {
                                        // ColorToHex turns the picked colour into the string form
                                        // the page expects in the "color" field.
                                        string colorHex = ScreenColorPicker.ColorToHex(color.Value);
                                        return JToken.FromObject(new { success = true, color = colorHex });
                                    }
                                    else
                                    {
                                        return JToken.FromObject(new { success = false, message = "未选择颜色" });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"屏幕取色失败: {ex.Message}", ex);
                                    return JToken.FromObject(new { success = false, message = $"取色失败: {ex.Message}" });
                                }
                            }

                        case "ShowHelp":
                            {
                                try
                                {
                                    LogHelper.Info("收到ShowHelp请求");

                                    // The null-conditional chain tolerates a null payload and
                                    // missing keys. All three help fields default to empty
                                    // strings.
                                    string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                    string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                    string helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                                    LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                                    // The inner try keeps a failure in the help window from
                                    // reaching the outer handler, so the page always gets null for
                                    // ShowHelp.
                                    try
                                    {
                                        LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                        HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                        LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                                    }

                                    LogHelper.Info("ShowHelp请求处理完成，返回null");
                                    // ShowHelp is one-way and returns null whether or not the help
                                    // window opened.
                                    return null;
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                    return null;
                                }
                            }

                        default:
                            // Unknown actions are logged together with the serialized payload and
                            // get a null reply.
                            LogHelper.WriteLog($"未知操作请求: {action}," + payload.ToString());
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"处理 {action} 时发生异常: {ex.Message}", ex);
                    // Catch-all for the dispatch. The exception message goes back to the page
                    // under "message".
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            // The control is returned without being shown. The caller decides when to make the
            // task pane visible.
            return form;
        }

        /// <summary>
        /// 应用文本样式
        /// </summary>
        /// <param name="options"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="Exception"></exception>
        private static void ApplyTextUnify(JObject options)
        {
            // Collects the text ranges to restyle from the current selection, then applies the
            // font and paragraph settings to each range. A null options object is rejected at
            // once, before the application is touched.
            if (options == null) throw new ArgumentNullException(nameof(options));

            // PptHandler.Instance gives the running PowerPoint application that every worker in
            // this class uses.
            var app = Miravik.Common.PptHandler.Instance.pptApp;

            // The selection is read once. Later changes to the selection during the loop do not
            // change which ranges are collected.
            var sel = app.ActiveWindow.Selection;

            // 读取目标样式
            string fontFamily = (options["fontFamily"]?.ToString() ?? string.Empty); // 空=不改
            // SafeToDouble falls back when the key is missing or not numeric. For example, "abc"
            // or a missing fontSize gives 18, and a missing lineSpacing gives 1.5.
            double fontSize = SafeToDouble(options["fontSize"], 18);
            // The "#333333" default applies only when the key is missing. An empty string is kept,
            // and ApplyFont then leaves the colour alone.
            string fontColor = (options["fontColor"]?.ToString() ?? "#333333");
            // The alignment string is matched without regard to case in ApplyParagraph, and any
            // unknown value means left.
            string align = (options["align"]?.ToString() ?? "left");             // left|center|right|justify
            double lineSpacing = SafeToDouble(options["lineSpacing"], 1.5);
            // paragraphSpacing is in points and is used for both space before and space after.
            double paragraphSpacing = SafeToDouble(options["paragraphSpacing"], 0.0);

            // Holds live PowerPoint TextRange objects. Changing one of them changes the slide
            // directly.
            var targets = new List<Microsoft.Office.Interop.PowerPoint.TextRange>();

            // 根据选择类型收集需要处理的文本范围
            try
            {
                // The selection type decides the scope. Shapes gives each selected shape, text
                // gives only the highlighted range, slides gives every shape on each selected
                // slide, and anything else gives every shape on the active view's slide.
                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    // 形状选择：可能是多个形状
                    ShapeRange shapeRange;
                    // If the selection guard cannot produce a ShapeRange, this branch adds nothing
                    // and the empty-target check below throws.
                    if (PowerPointSelectionGuard.TryGetShapeRange(sel, out shapeRange))
                    {
                        // ShapeRange is 1-based, so the loop runs from 1 to Count inclusive.
                        for (int i = 1; i <= shapeRange.Count; i++)
                        {
                            var shape = shapeRange[i];
                            CollectTextRangesFromShape(shape, targets);
                        }
                    }
                }
                else if (sel.Type == PpSelectionType.ppSelectionText)
                {
                    // 文本选择：编辑模式下的文本选择
                    if (sel.TextRange != null)
                    {
                        // In text-edit mode only the highlighted characters are styled, not the
                        // whole text box.
                        targets.Add(sel.TextRange);
                    }
                }
                else if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    // 幻灯片选择：遍历所有选中的幻灯片
                    var slideRange = sel.SlideRange;
                    // Each selected slide is scanned in full, so every text box and table on those
                    // slides is restyled.
                    for (int i = 1; i <= slideRange.Count; i++)
                    {
                        var slide = slideRange[i];
                        foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                        {
                            CollectTextRangesFromShape(shape, targets);
                        }
                    }
                }
                else
                {
                    // 无选择或其它类型：处理当前幻灯片所有文本
                    var slide = app.ActiveWindow?.View?.Slide as Slide;
                    // `as Slide` yields null in views that have no single current slide, such as
                    // the slide sorter, and in that case nothing is collected.
                    if (slide != null)
                    {
                        foreach (Microsoft.Office.Interop.PowerPoint.Shape shape in slide.Shapes)
                        {
                            CollectTextRangesFromShape(shape, targets);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Collection errors are logged. Ranges gathered before the error are kept and
                // still styled.
                Miravik.Common.LogHelper.Error($"收集文本范围时出错: {ex.Message}", ex);
            }

            // No target ranges means an exception. The handler turns it into a failure reply
            // carrying this message.
            if (targets.Count == 0)
                throw new Exception("未找到可应用样式的文本");

            // Each range is styled on its own. A COM error on one range is logged as a warning and
            // the loop goes on.
            foreach (var tr in targets)
            {
                try
                {
                    // Font settings are applied before paragraph settings. Both helpers also wrap
                    // each property in its own try, so one rejected property does not block the
                    // rest.
                    ApplyFont(tr, fontFamily, fontSize, fontColor);
                    ApplyParagraph(tr, align, lineSpacing, paragraphSpacing);
                }
                catch (System.Exception ex)
                {
                    // 继续处理其它对象
                    Miravik.Common.LogHelper.Warning($"应用样式到某段文本时出错: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Splits each selected text shape into one new text box per paragraph. The new boxes are
        /// stacked just to the right of the original, which stays on the slide unchanged.
        /// Formatting is copied with PickUp/Apply.
        /// </summary>
        private static (int applied, int noBreaks, int effective) SplitSelectedTextBoxesByParagraph()
        {
            // applied counts shapes that contained a break. noBreaks counts skipped shapes.
            // effective counts new text boxes. One shape can raise both applied and noBreaks when
            // its breaks leave no non-empty parts.
            int applied = 0;
            int noBreaks = 0;
            int effective = 0;

            // 直接使用 Interop，避免反射造成的 null 判断误差
            Microsoft.Office.Interop.PowerPoint.Application app = Miravik.Common.PptHandler.Instance.pptApp;
            var win = app?.ActiveWindow;
            var view = win?.View;
            // A slide is needed as the place to add the new boxes. In views without a current
            // slide, the method returns all zeros.
            var slide = view?.Slide as Microsoft.Office.Interop.PowerPoint.Slide;
            var selection = win?.Selection;
            // An empty selection or a missing slide gives (0,0,0), which the callers report as
            // "nothing to split".
            if (selection == null || slide == null)
                return (0, 0, 0);

            // 只处理选中的文本框/形状
            if (selection.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionNone)
                return (0, 0, 0);

            // The guard's Boolean result is not used. The null check on the out value decides
            // whether to go on.
            Microsoft.Office.Interop.PowerPoint.ShapeRange shapeRange;
            PowerPointSelectionGuard.TryGetShapeRange(selection, out shapeRange);
            if (shapeRange == null)
                return (0, 0, 0);

            // The count is read once before any box is added, so the loop only visits the shapes
            // that were originally selected.
            int count = shapeRange.Count;
            for (int i = 1; i <= count; i++)
            {
                Microsoft.Office.Interop.PowerPoint.Shape sh = null;
                try
                {
                    sh = shapeRange[i];
                    // Shapes without a text frame, or with an empty one, are counted as skipped
                    // before their text is read.
                    if (sh == null || sh.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue || sh.TextFrame.HasText != Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        noBreaks++;
                        continue;
                    }

                    // 直接读取文本
                    string text = string.Empty;
                    // Text is read through TextFrame first. Any COM error is treated as empty
                    // text, and TextEffect is then tried, which covers WordArt-style shapes.
                    try { text = sh.TextFrame?.TextRange?.Text ?? string.Empty; } catch { text = string.Empty; }
                    if (string.IsNullOrEmpty(text))
                    {
                        try { text = sh.TextEffect.Text; } catch { }
                    }

                    // 如果有换行/段落
                    if (!string.IsNullOrEmpty(text))
                    {
                        // 将 \r 与垂直制表符统一当作段落分隔符（\r）
                        if (text.Contains("\r") || text.Contains("\v"))
                        {
                            // The shape counts as applied as soon as a break is found, before its
                            // parts are created.
                            applied++;

                            // 用于创建的格式：尽量复制原形状（不做深度样式设置，保证功能稳定）
                            try { sh.PickUp(); } catch { }

                            // CRLF and lone LF are turned into CR first, so every kind of line
                            // break splits the same way. For example, "A\r\nB\vC" becomes
                            // "A\rB\vC" and splits into A, B and C.
                            var normalized = text.Replace("\r\n", "\r").Replace("\n", "\r");
                            string[] parts = normalized
                                .Split(new[] { '\r', '\v' }, StringSplitOptions.RemoveEmptyEntries);

                            // RemoveEmptyEntries drops blank paragraphs, so "A\r\rB" gives two
                            // parts. Text made only of breaks gives zero parts and is counted as
                            // skipped.
                            int partCount = parts.Length;
                            if (partCount == 0)
                            {
                                noBreaks++;
                                continue;
                            }

                            // 按段依次在原形状右侧垂直排列
                            for (int k = 1; k <= partCount; k++)
                            {
                                // Each part is created in its own try, so one failed box does not
                                // stop the remaining parts of the same shape.
                                Microsoft.Office.Interop.PowerPoint.Shape newShp = null;
                                try
                                {
                                    // X is the original's right edge. Y moves down by
                                    // Height/partCount for each part, and every box keeps the
                                    // original's size. For example, Top 100, Height 90 and 3 parts
                                    // give tops 100, 130 and 160.
                                    newShp = slide.Shapes.AddTextbox(
                                        Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal,
                                        sh.Left + sh.Width,   // X：紧贴原形状右侧
                                        sh.Top + sh.Height * (k - 1) / partCount,      // Y计算
                                        sh.Width,   // 宽度：继承原形状宽度
                                        sh.Height); // 高度：继承原形状高度

                                    // parts is 0-based while k starts at 1, hence the k - 1 index.
                                    newShp.TextFrame.TextRange.Text = parts[k - 1];

                                    // Apply pastes the formatting captured by PickUp on the source
                                    // shape. If PickUp failed, the new box keeps default
                                    // formatting.
                                    try { newShp.Apply(); } catch { }
                                    try
                                    {
                                        // AutoSize is set after the text and formatting, so the
                                        // box shrinks or grows to fit its own paragraph.
                                        newShp.TextFrame.AutoSize =
                                            Microsoft.Office.Interop.PowerPoint.PpAutoSize.ppAutoSizeShapeToFitText;
                                    }
                                    catch { }

                                    // effective rises only after the box was added and its text
                                    // set. The Apply and AutoSize steps may fail silently without
                                    // stopping the count.
                                    effective++;
                                }
                                catch { /* 忽略单段失败，继续处理其它段 */ }
                            }
                        }
                        else
                        {
                            // 没有换行/段落
                            noBreaks++;
                        }
                    }
                    else
                    {
                        // 没有文本
                        noBreaks++;
                    }
                }
                catch
                {
                    // Any COM error while reading a shape counts that shape as skipped, and the
                    // loop moves on to the next one.
                    noBreaks++;
                }
            }

            // The NoUi variant and the task-pane handler both build their messages from these
            // three counts.
            return (applied, noBreaks, effective);
        }

        /// <summary>
        /// 按自定义分隔符拆分选中的文本框文本
        /// </summary>
        private static (int applied, int noBreaks, int effective) SplitSelectedTextBoxesByDelimiter(string delimiter)
        {
            // Same three counters as the paragraph split: shapes split, shapes skipped, boxes
            // created.
            int applied = 0, noBreaks = 0, effective = 0;

            Microsoft.Office.Interop.PowerPoint.Application app = Miravik.Common.PptHandler.Instance.pptApp;
            var win = app?.ActiveWindow;
            var view = win?.View;
            var slide = view?.Slide as Microsoft.Office.Interop.PowerPoint.Slide;
            var selection = win?.Selection;
            // Needs both a selection and a current slide, because new boxes are added to that
            // slide.
            if (selection == null || slide == null)
                return (0, 0, 0);

            if (selection.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionNone)
                return (0, 0, 0);

            Microsoft.Office.Interop.PowerPoint.ShapeRange shapeRange;
            // As in the paragraph split, the null out value decides, not the guard's return value.
            PowerPointSelectionGuard.TryGetShapeRange(selection, out shapeRange);
            if (shapeRange == null)
                return (0, 0, 0);

            int count = shapeRange.Count;
            for (int i = 1; i <= count; i++)
            {
                Microsoft.Office.Interop.PowerPoint.Shape sh = null;
                try
                {
                    // Shapes without text are skipped before the delimiter is looked for.
                    sh = shapeRange[i];
                    if (sh == null || sh.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue ||
                        sh.TextFrame.HasText != Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        noBreaks++;
                        continue;
                    }

                    string text = string.Empty;
                    // Same reading order as the paragraph split: TextFrame first, then TextEffect
                    // if the first read gave nothing.
                    try { text = sh.TextFrame?.TextRange?.Text ?? string.Empty; } catch { text = string.Empty; }
                    if (string.IsNullOrEmpty(text))
                    {
                        try { text = sh.TextEffect.Text; } catch { }
                    }

                    // String.Contains does an ordinal, case-sensitive match. A shape whose text
                    // lacks the delimiter is counted as skipped.
                    if (!string.IsNullOrEmpty(text) && text.Contains(delimiter))
                    {
                        applied++;
                        try { sh.PickUp(); } catch { }
                        // The delimiter is removed and empty pieces are dropped. For example,
                        // "a,,b," split on "," gives a and b. Line breaks are not normalised, so a
                        // part may still contain paragraph marks.
                        string[] parts = text.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
                        int partCount = parts.Length;
                        // Text made only of delimiters gives zero parts. The shape is then counted
                        // as both applied and skipped.
                        if (partCount == 0)
                        {
                            noBreaks++;
                            continue;
                        }

                        for (int k = 1; k <= partCount; k++)
                        {
                            Microsoft.Office.Interop.PowerPoint.Shape newShp = null;
                            try
                            {
                                // Same layout as the paragraph split: right of the original, equal
                                // vertical steps, and the original's width and height.
                                newShp = slide.Shapes.AddTextbox(
                                    Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal,
                                    sh.Left + sh.Width,
                                    sh.Top + sh.Height * (k - 1) / partCount,
                                    sh.Width,
                                    sh.Height);

                                // Each new box gets one part's text. The formatting copied below
                                // with Apply comes from the source shape.
                                newShp.TextFrame.TextRange.Text = parts[k - 1];
                                try { newShp.Apply(); } catch { }
                                try { newShp.TextFrame.AutoSize = Microsoft.Office.Interop.PowerPoint.PpAutoSize.ppAutoSizeShapeToFitText; } catch { }
                                // Counted once the box exists and holds its text. Formatting
                                // failures do not reduce the count.
                                effective++;
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // A shape with no text or no delimiter is counted as skipped.
                        noBreaks++;
                    }
                }
                catch
                {
                    noBreaks++;
                }
            }

            // The result tuple goes back unchanged to the handler or to
            // SplitSelectedTextBoxesByDelimiterNoUi.
            return (applied, noBreaks, effective);
        }

        /// <summary>
        /// Puts each character of every selected text shape into its own 24×20 text box, laid out
        /// in one row to the right of the original. The font of the matching source character is
        /// copied onto each box.
        /// </summary>
        private static (int applied, int noBreaks, int effective) SplitSelectedTextBoxesToCharacters()
        {
            int applied = 0;
            int noBreaks = 0;
            int effective = 0;

            Microsoft.Office.Interop.PowerPoint.Application app = Miravik.Common.PptHandler.Instance.pptApp;
            var win = app?.ActiveWindow;
            var view = win?.View;
            var slide = view?.Slide as Microsoft.Office.Interop.PowerPoint.Slide;
            var selection = win?.Selection;
            // Same precondition as the other splits: a selection and a current slide must both
            // exist.
            if (selection == null || slide == null)
                return (0, 0, 0);

            if (selection.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionNone)
                return (0, 0, 0);

            Microsoft.Office.Interop.PowerPoint.ShapeRange shapeRange;
            PowerPointSelectionGuard.TryGetShapeRange(selection, out shapeRange);
            if (shapeRange == null)
                return (0, 0, 0);

            int count = shapeRange.Count;
            for (int i = 1; i <= count; i++)
            {
                Microsoft.Office.Interop.PowerPoint.Shape sh = null;
                try
                {
                    // Shapes without text are counted as skipped.
                    sh = shapeRange[i];
                    if (sh == null || sh.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue ||
                        sh.TextFrame.HasText != Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        noBreaks++;
                        continue;
                    }

                    string text = string.Empty;
                    try { text = sh.TextFrame?.TextRange?.Text ?? string.Empty; } catch { text = string.Empty; }
                    if (string.IsNullOrEmpty(text))
                    {
                        try { text = sh.TextEffect.Text; } catch { }
                    }

                    if (!string.IsNullOrEmpty(text))
                    {
                        // Any non-empty text counts as applied, since every character can be split
                        // off.
                        applied++;
                        try { sh.PickUp(); } catch { }

                        // text.Length counts UTF-16 units, so spaces and paragraph marks each get
                        // their own box too. For example, "AB\rC" gives four boxes.
                        int partCount = text.Length;
                        // The gap matches the 24-point box width. With Left 50 and Width 200, the
                        // third character's box starts at 250 + 48 = 298.
                        const float horizontalGap = 24f;

                        for (int k = 1; k <= partCount; k++)
                        {
                            Microsoft.Office.Interop.PowerPoint.Shape newShp = null;
                            try
                            {
                                // Every box shares the original's Top. Only X moves along the row.
                                newShp = slide.Shapes.AddTextbox(
                                    Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal,
                                    sh.Left + sh.Width + horizontalGap * (k - 1),
                                    sh.Top,
                                    24f,
                                    20f);
                                // Substring(k - 1, 1) takes the k-th character, since k is
                                // 1-based.
                                newShp.TextFrame.TextRange.Text = text.Substring(k - 1, 1);
                                // The formatting picked up from the whole source shape is applied
                                // first. The per-character font copy below then overrides it.
                                try { newShp.Apply(); } catch { }

                                try
                                {
                                    // The source range begins at character k of TextFrame2. Its
                                    // size, Latin and East Asian font names, fill colour and
                                    // transparency are copied, so each box matches that
                                    // character's look.
                                    var characterRange = sh.TextFrame2.TextRange.get_Characters(k, -1);
                                    newShp.TextFrame2.TextRange.Font.Size = characterRange.Font.Size;
                                    newShp.TextFrame2.TextRange.Font.Name = characterRange.Font.Name;
                                    newShp.TextFrame2.TextRange.Font.NameFarEast = characterRange.Font.NameFarEast;
                                    newShp.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = characterRange.Font.Fill.ForeColor.RGB;
                                    newShp.TextFrame2.TextRange.Font.Fill.Transparency = characterRange.Font.Fill.Transparency;
                                }
                                catch { }

                                // AutoSize runs last, so the box fits the copied font size and not
                                // the initial 24×20 placeholder size.
                                try { newShp.TextFrame.AutoSize = Microsoft.Office.Interop.PowerPoint.PpAutoSize.ppAutoSizeShapeToFitText; } catch { }
                                // Counted once the box exists with its character, even if the font
                                // copy above failed.
                                effective++;
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        noBreaks++;
                    }
                }
                catch
                {
                    noBreaks++;
                }
            }

            // The counts are turned into user messages by the handler or by
            // SplitSelectedTextBoxesToCharactersNoUi.
            return (applied, noBreaks, effective);
        }

        /// <summary>
        /// 合并选中的文本框为单个文本框
        /// </summary>
        private static (bool ok, string message) MergeSelectedCharactersToText()
        {
            // Joins the text of every selected shape, in selection order and with no separator,
            // into one new text box. At least two selected shapes are required.
            var view = Miravik.Common.PptHandler.Instance.pptApp?.ActiveWindow?.View;
            var slide = view?.Slide as Microsoft.Office.Interop.PowerPoint.Slide;
            var win = Miravik.Common.PptHandler.Instance.pptApp?.ActiveWindow;
            var sel = win?.Selection;

            // The view's slide is needed as the place for the new box. Without a window or a
            // slide, the method reports failure and changes nothing.
            if (sel == null || slide == null)
                return (false, "未找到活动窗口或幻灯片");

            if (sel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionNone)
                return (false, "请选中至少2个文本框");

            Microsoft.Office.Interop.PowerPoint.ShapeRange shapeRange;
            // As in the splits, the guard's Boolean result is not used and only a null ShapeRange
            // stops the method.
            PowerPointSelectionGuard.TryGetShapeRange(sel, out shapeRange);
            if (shapeRange == null)
                return (false, "无法获取选中的形状");

            int shapeCount = shapeRange.Count;
            // A single selected shape is rejected, because there is nothing to merge it with.
            if (shapeCount < 2)
                return (false, "请选中至少2个文本框");

            try
            {
                // Despite its name, firstShape is the last shape in the range. The new box starts
                // at its right edge, sits level with the first shape, and is the first shape's
                // width × count / 2 wide. For example, width 40 and six shapes give 120.
                var firstShape = shapeRange[shapeCount];
                var anchorShape = shapeRange[1];
                var newShape = slide.Shapes.AddTextbox(
                    Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal,
                    firstShape.Left + firstShape.Width,
                    anchorShape.Top,
                    anchorShape.Width * shapeCount / 2,
                    anchorShape.Height);
                // TextFrame2 is used both to append text and to set auto-size on the merged box.
                var mergedFrame = newShape.TextFrame2;

                for (int i = 1; i <= shapeCount; i++)
                {
                    try
                    {
                        var shape = shapeRange[i];
                        // Shapes without a text frame are skipped quietly. They still count in the
                        // final message.
                        if (shape == null || shape.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue) continue;

                        string textContent = string.Empty;
                        try
                        {
                            // The reading order is TextFrame2, then TextFrame, then TextEffect.
                            // The first non-empty result wins.
                            textContent = shape.TextFrame2.TextRange?.Text ?? string.Empty;

                            if (string.IsNullOrEmpty(textContent))
                            {
                                try { textContent = shape.TextFrame.TextRange?.Text ?? string.Empty; } catch { }
                                if (string.IsNullOrEmpty(textContent))
                                {
                                    try { textContent = shape.TextEffect.Text; } catch { }
                                }
                            }
                        }
                        catch { }

                        if (!string.IsNullOrEmpty(textContent))
                        {
                            // Each append rewrites the whole Text, so pieces run together. For
                            // example, boxes "a", "b" and "c" give "abc".
                            mergedFrame.TextRange.Text = mergedFrame.TextRange.Text + textContent;
                            // AutoSize is reapplied after each append, so the box keeps fitting
                            // the growing text.
                            mergedFrame.AutoSize = Microsoft.Office.Core.MsoAutoSize.msoAutoSizeShapeToFitText;
                        }
                    }
                    catch { }
                }
            }
            catch (System.Exception ex)
            {
                // Only a failure while creating the box, or outside the per-shape try, reaches
                // here. Per-shape errors are swallowed inside the loop.
                return (false, "创建合并文本框失败: " + ex.Message);
            }

            // The message reports shapeCount, which includes shapes that were skipped for having
            // no text.
            return (true, $"已合并{shapeCount}个文本框为单个文本框");
        }

        /// <summary>
        /// Creates a target text box and adds each source text frame's text to it as its own line.
        /// The sources are either the selected shapes or every shape on the selected slides, and
        /// group contents are expanded one level.
        /// </summary>
        private static (bool ok, string message) MergeSelectedTextToSingleTextbox()
        {
            var view = Miravik.Common.PptHandler.Instance.pptApp?.ActiveWindow?.View;
            var slide = view?.Slide as Microsoft.Office.Interop.PowerPoint.Slide;
            var win = Miravik.Common.PptHandler.Instance.pptApp?.ActiveWindow;
            var sel = win?.Selection;

            if (sel == null || slide == null)
                return (false, "未找到活动窗口或幻灯片");

            // An empty selection is rejected before the target box is created.
            if (sel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionNone)
                return (false, "请选中要合并的文本框，或者幻灯片");

            Microsoft.Office.Interop.PowerPoint.Shape text = null;
            try
            {
                // The target is created at left -200, size 200×200, which places it just off the
                // slide's left edge until the user moves it.
                text = slide.Shapes.AddTextbox(
                    Microsoft.Office.Core.MsoTextOrientation.msoTextOrientationHorizontal,
                    -200, 0, 200, 200);
                try { text.TextFrame.AutoSize = Microsoft.Office.Interop.PowerPoint.PpAutoSize.ppAutoSizeShapeToFitText; } catch { }
                // The name "textcount" is checked below, so the target box is never read back as a
                // source while scanning the slide that holds it.
                try { text.Name = "textcount"; } catch { }
                // The target starts with empty text. AppendText relies on this to decide whether a
                // separator is needed.
                text.TextFrame.TextRange.Text = "";
            }
            catch (System.Exception ex)
            {
                return (false, "创建目标文本框失败: " + ex.Message);
            }

            int mergedCount = 0;
            // The local function captures the target box and mergedCount. Null or empty text is
            // ignored, and a CRLF is placed between entries. For example, "A" then "B" gives
            // "A\r\nB" and mergedCount 2.
            void AppendText(string t)
            {
                if (string.IsNullOrEmpty(t)) return;
                // 直接使用TextRange操作，不修改格式，确保插入文本不受影响
                var tr = text.TextFrame.TextRange;
                // 获取当前文本
                string currentText = tr.Text ?? string.Empty;

                // 添加换行符（如果当前已有文本）
                if (!string.IsNullOrEmpty(currentText))
                {
                    currentText += "\r\n";
                }

                // 设置新的完整文本
                tr.Text = currentText + t;
                // mergedCount counts non-empty appends, not shapes. Empty text frames add nothing
                // to it.
                mergedCount++;
            }

            try
            {
                // In slide selection mode, every shape on each selected slide is read, whether or
                // not it was clicked.
                if (sel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionSlides)
                {
                    // 幻灯片模式：收集当前所有选中幻灯片中的文本框文字
                    foreach (var dest in sel.SlideRange.Cast<Microsoft.Office.Interop.PowerPoint.Slide>())
                    {
                        for (int i = 1; i <= dest.Shapes.Count; i++)
                        {
                            var shape = dest.Shapes[i];
                            // Groups are expanded one level through GroupItems. Text inside nested
                            // groups is not read directly.
                            if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                            {
                                for (int x = 1; x <= shape.GroupItems.Count; x++)
                                {
                                    try
                                    {
                                        var groupShape = shape.GroupItems[x];
                                        // Each group item is read in its own try, so one bad item
                                        // does not stop its siblings.
                                        if (groupShape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && groupShape.Name != "textcount")
                                            AppendText(groupShape.TextFrame?.TextRange?.Text);
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                // Ungrouped shapes are added only when they have a text frame and
                                // are not the target box.
                                if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && shape.Name != "textcount")
                                    AppendText(shape.TextFrame?.TextRange?.Text);
                            }
                        }
                    }

                    // The target box is selected at the end so the user can see and move the
                    // merged result.
                    try { text.Select(Microsoft.Office.Core.MsoTriState.msoTrue); } catch { }
                }
                else if (sel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    // 形状或文本框模式：收集选中形状中的文本框文字
                    ShapeRange shapeRange;
                    // If the shape selection cannot be resolved, the method returns early with
                    // this message, after the target box has already been added.
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out shapeRange))
                        return (false, "请先选中有效的形状对象");

                    // Shapes are read in ShapeRange order, which sets the order of the merged
                    // lines.
                    for (int i = 1; i <= shapeRange.Count; i++)
                    {
                        var shape = shapeRange[i];
                        if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                        {
                            for (int x = 1; x <= shape.GroupItems.Count; x++)
                            {
                                try
                                {
                                    var groupShape = shape.GroupItems[x];
                                    if (groupShape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && groupShape.Name != "textcount")
                                        AppendText(groupShape.TextFrame?.TextRange?.Text);
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && shape.Name != "textcount")
                                AppendText(shape.TextFrame?.TextRange?.Text);
                        }
                    }

                    try { text.Select(Microsoft.Office.Core.MsoTriState.msoTrue); } catch { }
                }
                else
                {
                    // Other selection types, such as text-edit mode, are rejected with the same
                    // prompt used for an empty selection.
                    return (false, "请选中要合并的文本框，或者幻灯片");
                }
            }
            catch (System.Exception ex)
            {
                return (false, "合并过程异常: " + ex.Message);
            }

            // Success needs at least one non-empty piece of text, even though the target box was
            // created either way.
            if (mergedCount == 0)
                return (false, "未找到可合并的文本");

            return (true, $"已合并 {mergedCount} 段文本到新文本框");
        }

        /// <summary>
        /// 递归处理形状中的文本
        /// </summary>
        private static void CollectTextRangesFromShape(Microsoft.Office.Interop.PowerPoint.Shape shape, List<Microsoft.Office.Interop.PowerPoint.TextRange> collector)
        {
            // Adds the shape's own text range if it is non-empty, then, for a table, each cell's
            // non-empty range. Group items are not visited here.
            try
            {
                // 处理文本框
                if ((shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue) && (shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue))
                {
                    var tr = shape.TextFrame.TextRange;
                    // Zero-length ranges are skipped, so an empty placeholder adds nothing to the
                    // target list.
                    if (tr != null && tr.Length > 0)
                        collector.Add(tr);
                }

                // 表格处理
                if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue && shape.Table != null)
                {
                    var table = shape.Table;
                    // Rows and columns are 1-based. A 2×3 table visits six cells.
                    for (int r = 1; r <= table.Rows.Count; r++)
                        for (int c = 1; c <= table.Columns.Count; c++)
                        {
                            var cell = table.Cell(r, c);
                            // The null-conditional on cell.Shape guards the text-frame check. A
                            // cell must have a text frame and contain text to be added.
                            if (cell != null && cell.Shape?.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue && cell.Shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                var tr = cell.Shape.TextFrame.TextRange;
                                if (tr != null && tr.Length > 0)
                                    collector.Add(tr);
                            }
                        }
                }
            }
            catch (System.Exception ex)
            {
                // A COM error stops collection for this shape only. Ranges already added from it
                // stay in the list.
                Miravik.Common.LogHelper.Warning($"遍历形状文本时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Each setting is optional: an empty font name, a size of zero or less, or an empty colour
        /// leaves that property unchanged. Each property has its own try, so one failure does not
        /// block the others.
        /// </summary>
        private static void ApplyFont(Microsoft.Office.Interop.PowerPoint.TextRange tr, string fontFamily, double fontSize, string fontColor)
        {
            if (!string.IsNullOrWhiteSpace(fontFamily))
            {
                try
                {
                    // The Latin font name is set first. The East Asian name is set in a nested
                    // try, so a failure there does not undo the Latin change.
                    tr.Font.Name = fontFamily;
                    // 同步东亚字体，尽量一致
                    try { tr.Font.NameFarEast = fontFamily; } catch { }
                }
                catch { }
            }

            if (fontSize > 0)
            {
                // The size arrives as a double from JSON and is cast to float for the COM
                // property.
                try { tr.Font.Size = (float)fontSize; } catch { }
            }

            if (!string.IsNullOrWhiteSpace(fontColor))
            {
                try
                {
                    // The colour string is parsed into a System.Drawing.Color. A parse failure
                    // skips only the colour change.
                    Color c = ColorHelper.ParseColor(fontColor);
                    // Office's RGB property takes an OLE colour, so ColorTranslator.ToOle does the
                    // conversion. For example, #333333 becomes 3355443.
                    tr.Font.Color.RGB = ColorTranslator.ToOle(c);
                }
                catch { }
            }
        }

        /// <summary>
        /// Sets alignment, line spacing and paragraph spacing on the given range. Each of the three
        /// has its own try.
        /// </summary>
        private static void ApplyParagraph(Microsoft.Office.Interop.PowerPoint.TextRange tr, string align, double lineSpacing, double paragraphSpacing)
        {
            // 对齐
            try
            {
                PpParagraphAlignment pa = PpParagraphAlignment.ppAlignLeft;
                // Matching ignores case, and null is treated as "left". "Center" and "CENTER" both
                // give centred text, and any unknown value gives left alignment.
                switch ((align ?? "left").ToLower())
                {
                    case "center": pa = PpParagraphAlignment.ppAlignCenter; break;
                    case "right": pa = PpParagraphAlignment.ppAlignRight; break;
                    case "justify": pa = PpParagraphAlignment.ppAlignJustify; break;
                    default: pa = PpParagraphAlignment.ppAlignLeft; break;
                }
                tr.ParagraphFormat.Alignment = pa;
            }
            catch { }

            // 行距（按倍数）
            try
            {
                // LineRuleWithin 为 True 时行距按行数计算
                tr.ParagraphFormat.LineRuleWithin = MsoTriState.msoTrue;
                // Values below 0.5 are raised to 0.5, so 0 or a negative number from the page
                // still gives readable spacing. A value of 1.5 passes through unchanged.
                tr.ParagraphFormat.SpaceWithin = (float)Math.Max(0.5, lineSpacing);
            }
            catch { }

            // 段前/段后（按磅）
            try
            {
                // Negative spacing is clamped to 0. The same point value is used before and after
                // each paragraph.
                var ps = (float)Math.Max(0.0, paragraphSpacing);
                tr.ParagraphFormat.SpaceBefore = ps;
                tr.ParagraphFormat.SpaceAfter = ps;
            }
            catch { }
        }

        /// <summary>
        /// Returns the fallback for a missing token or any conversion failure. A numeric JSON value
        /// or a numeric string such as "20" converts, while "abc" or an object token gives the
        /// fallback.
        /// </summary>
        private static double SafeToDouble(JToken token, double fallback)
        {
            try
            {
                if (token == null) return fallback;
                // A JValue passed as object converts through IConvertible. A JObject does not, and
                // that throw is caught below.
                return Convert.ToDouble(token);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// 加载拆合文本设置
        /// </summary>
        private static JObject LoadSplitOrMergeTextSettings()
        {
            try
            {
                // The settings file sits under CurrentPath\Settings. The same path is built in
                // SaveSplitOrMergeTextSettings.
                string settingsPath = Path.Combine(Miravik.Common.MiravikInfo.CurrentPath, "Settings", "SplitOrMergeTextSettings.json");

                if (File.Exists(settingsPath))
                {
                    string settingsContent = File.ReadAllText(settingsPath, Encoding.UTF8);
                    // JObject.Parse needs a JSON object at the top level. An array or malformed
                    // text throws and leads to the default settings in the catch.
                    return JObject.Parse(settingsContent);
                }
                else
                {
                    // 返回默认设置
                    return new JObject
                    {
                        ["featureType"] = "text",
                        ["textOptions"] = new JObject
                        {
                            ["fontFamily"] = "",
                            ["fontSize"] = 18,
                            ["fontColor"] = "#333333",
                            ["align"] = "left",
                            ["lineSpacing"] = 1.5,
                            ["paragraphSpacing"] = 0
                        },
                        ["paragraphOptions"] = new JObject
                        {
                            ["action"] = "splitByParagraph",
                            ["splitChar"] = ""
                        },
                        ["characterOptions"] = new JObject
                        {
                            ["action"] = "splitToChars"
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载拆合文本设置失败: {ex.Message}", ex);
                // These defaults repeat the missing-file branch and match ApplyTextUnify's own
                // fallbacks: size 18, colour #333333, left alignment, line spacing 1.5 and
                // paragraph spacing 0.
                return new JObject
                {
                    ["featureType"] = "text",
                    ["textOptions"] = new JObject
                    {
                        ["fontFamily"] = "",
                        ["fontSize"] = 18,
                        ["fontColor"] = "#333333",
                        ["align"] = "left",
                        ["lineSpacing"] = 1.5,
                        ["paragraphSpacing"] = 0
                    },
                    ["paragraphOptions"] = new JObject
                    {
                        ["action"] = "splitByParagraph",
                        ["splitChar"] = ""
                    },
                    ["characterOptions"] = new JObject
                    {
                        ["action"] = "splitToChars"
                    }
                };
            }
        }

        /// <summary>
        /// 保存拆合文本设置
        /// </summary>
        private static void SaveSplitOrMergeTextSettings(JObject settings)
        {
            // Writes the settings object as indented UTF-8 JSON, creating the Settings folder if
            // needed. Errors are logged and rethrown so the handler can report failure.
            try
            {
                string settingsDir = Path.Combine(Miravik.Common.MiravikInfo.CurrentPath, "Settings");

                // 确保目录存在
                if (!Directory.Exists(settingsDir))
                {
                    // CreateDirectory makes any missing parent folders as well.
                    Directory.CreateDirectory(settingsDir);
                }

                string settingsPath = Path.Combine(settingsDir, "SplitOrMergeTextSettings.json");
                // Indented output keeps the file readable. Loading does not depend on the
                // formatting.
                string settingsJson = settings.ToString(Formatting.Indented);

                // WriteAllText replaces any existing file in full. No merging with earlier
                // settings takes place.
                File.WriteAllText(settingsPath, settingsJson, Encoding.UTF8);
                LogHelper.Info("拆合文本设置已保存");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存拆合文本设置失败: {ex.Message}", ex);
                // Rethrowing lets the handler's catch send the error text to the page.
                throw;
            }
        }
        /// <summary>
        /// 不打开任务栏界面，Ribbon按钮调用
        /// </summary>
        public static string SplitSelectedTextBoxesByParagraphNoUi()
        {
            // Runs the paragraph split without a task pane and returns the message for the Ribbon
            // caller to display.
            var r = SplitSelectedTextBoxesByParagraph();
            // Success and failure messages are decided the same way as in the task-pane handler:
            // at least one new box is needed.
            return r.effective > 0
                ? $"已按段拆分：新建{r.effective}个文本框（处理{r.applied}个，跳过{r.noBreaks}个）。"
                : "未找到可拆分的段落文本或未选中文本框。";
        }

        /// <summary>
        /// 不打开任务栏界面，Ribbon按钮调用
        /// </summary>
        public static string SplitSelectedTextBoxesByDelimiterNoUi(string delimiter)
        {
            // The delimiter check matches the task-pane path, so an empty delimiter never reaches
            // the split.
            if (string.IsNullOrWhiteSpace(delimiter)) return "请输入分隔符。";
            var r = SplitSelectedTextBoxesByDelimiter(delimiter);
            return r.effective > 0
                ? $"已按分隔符拆分：新建{r.effective}个文本框（处理{r.applied}个，跳过{r.noBreaks}个）。"
                : "未找到可拆分的文本或未选中文本框。";
        }

        /// <summary>
        /// 不打开任务栏界面，Ribbon按钮调用
        /// </summary>
        public static string SplitSelectedTextBoxesToCharactersNoUi()
        {
            // Runs the character split without a task pane, using the same counts and message
            // rules.
            var r = SplitSelectedTextBoxesToCharacters();
            return r.effective > 0
                ? $"已拆为单字：新建{r.effective}个文本框（处理{r.applied}个，跳过{r.noBreaks}个）。"
                : "未找到可拆分的文本或未选中文本框。";
        }

        /// <summary>
        /// 不打开任务栏界面，Ribbon按钮调用
        /// </summary>
        public static string MergeSelectedCharactersToTextNoUi()
        {
            var r = MergeSelectedCharactersToText();
            // Both branches return the worker's own message. That message already tells success
            // apart from failure.
            return r.ok ? r.message : r.message;
        }

        /// <summary>
        /// 不打开任务栏界面，Ribbon按钮调用
        /// </summary>
        public static string MergeSelectedTextToSingleTextboxNoUi()
        {
            // Runs the line-based merge without a task pane and passes its message through.
            var r = MergeSelectedTextToSingleTextbox();
            return r.ok ? r.message : r.message;
        }


        /// <summary>
        /// 分割线，打开任务栏用户控件
        /// </summary>
        public static System.Windows.Forms.UserControl ShowSplitLines()
        {
            // 完整路径
            string relativePath = @"PPTHtml\SplitLines.html";
            // Resolves the split-lines page under CurrentPath\PPTHtml.
            string fullPath = Path.Combine(MiravikInfo.CurrentPath, relativePath);

            var form = new WebViewUserControl(fullPath);

            // Two actions are handled. executeSplitLines awaits the drawing, and ShowHelp opens
            // help. Any other action gets an "unknown operation" failure reply.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    if (action == "executeSplitLines")
                    {
                        // ExecuteSplitLines catches its own errors and reports them in a message
                        // box, so the success reply below is sent even after a drawing error.
                        await ExecuteSplitLines(payload);
                        return JToken.FromObject(new { success = true, message = "分割线功能已执行" });
                    }

                    if (action == "ShowHelp")
                    {
                        try
                        {
                            LogHelper.Info("收到ShowHelp请求");

                            // Help parameters default to empty strings when the payload or the
                            // keys are missing.
                            string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                            string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                            string helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                            LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                            try
                            {
                                LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                // The help call has its own try, so a failure to open help still
                                // ends in a null reply.
                                HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                            }

                            LogHelper.Info("ShowHelp请求处理完成，返回null");
                            return null; // 确保返回null
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                            return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions that escape the branches above get this failure reply.
                    return JToken.FromObject(new { success = false, message = "处理消息时出错: " + ex.Message });
                }

                return JToken.FromObject(new { success = false, message = "未知操作" });
            });

            return form;
        }

        /// <summary>
        /// Turns the page's choice into one drawing routine: "original" draws halves, "matrix"
        /// draws the 0.382 or 0.618 lines chosen by goldenPosition, "circular" draws thirds chosen
        /// by thirdDirection, and "size" removes the lines. An unmatched sub-option does nothing
        /// and shows no message.
        /// </summary>
        private static async Task ExecuteSplitLines(JObject data)
        {
            try
            {
                string featureType = data["featureType"]?.ToString();
                string goldenPosition = data["goldenPosition"]?.ToString();
                string thirdDirection = data["thirdDirection"]?.ToString();

                // The completion message is shown after the routine's await returns. The routines
                // show their own error boxes, so this message can still follow an error box.
                if (featureType == "original")
                {
                    // 二等分
                    await ExecuteSecondDivision();
                    InfoBox.ShowInfo("二等分线已绘制完成");
                }
                else if (featureType == "matrix")
                {
                    // 黄金线
                    if (goldenPosition == "topLeft")
                    {
                        await ExecuteTopLeftGolden();
                        InfoBox.ShowInfo("左上黄金线已绘制完成");
                    }
                    else if (goldenPosition == "bottomRight")
                    {
                        await ExecuteBottomRightGolden();
                        InfoBox.ShowInfo("右下黄金线已绘制完成");
                    }
                }
                else if (featureType == "circular")
                {
                    // 三分线
                    if (thirdDirection == "vertical")
                    {
                        // 垂直三分线
                        await ExecuteVerticalThird();
                        InfoBox.ShowInfo("垂直三分线已绘制完成");
                    }
                    else if (thirdDirection == "horizontal")
                    {
                        // 水平三分线
                        await ExecuteHorizontalThird();
                        InfoBox.ShowInfo("水平三分线已绘制完成");
                    }
                }
                else if (featureType == "size")
                {
                    // 去分割线
                    await ExecuteRemoveSplitLines();
                    InfoBox.ShowInfo("分割线已删除完成");
                }
            }
            catch (Exception ex)
            {
                // Catches errors outside the routines, such as a failure to read the payload, and
                // reports them in an info box.
                InfoBox.ShowInfo($"执行分割线功能时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Draws a dashed vertical and horizontal line through the centre. With nothing selected it
        /// uses the active slide; with shapes selected it uses the first shape's bounds; with
        /// slides selected it draws on each one. A text selection draws nothing.
        /// </summary>
        private static async Task ExecuteSecondDivision()
        {
            // The work runs through the STA helper, because PowerPoint's COM objects expect calls
            // on a single-threaded apartment thread.
            await Miravik.Common.PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var app = Miravik.Common.PptHandler.Instance.pptApp;
                    var slide = app.ActiveWindow.View.Slide as Slide;
                    var sel = app.ActiveWindow.Selection;

                    if (sel.Type == PpSelectionType.ppSelectionNone)
                    {
                        // 全屏线条
                        float width = app.ActivePresentation.PageSetup.SlideWidth;
                        // Slide size comes from PageSetup. On a 960×540 slide, the vertical line
                        // sits at x=480 and the horizontal line at y=270.
                        float height = app.ActivePresentation.PageSetup.SlideHeight;

                        // 绘制垂直中线
                        Shape lineVertical = slide.Shapes.AddLine(width * 0.5f, 0, width * 0.5f, height);

                        // 绘制水平中线
                        Shape lineHorizontal = slide.Shapes.AddLine(0, height * 0.5f, width, height * 0.5f);

                        lineVertical.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        // Both lines get the fixed name "line01". ExecuteRemoveSplitLines deletes
                        // shapes by this name, so renaming these lines would keep them from being
                        // removed.
                        lineVertical.Name = "line01";
                        lineHorizontal.Name = "line01";
                        // Lines are 2 points thick. The colour is set by SetLineColor, and the
                        // dash style is set afterwards.
                        lineVertical.Line.Weight = 2f;
                        lineHorizontal.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColor(lineVertical, slide);
                        SetLineColor(lineHorizontal, slide);

                        lineVertical.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                        lineHorizontal.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionShapes)
                    {
                        // 选中图形
                        ShapeRange shapeRange;
                        if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out shapeRange))
                            return;

                        // Only the first selected shape is used, measured by its bounding box.
                        // With Left 100 and Width 200, the vertical line is at x=200.
                        Shape shape = shapeRange[1]; // 只处理第一个
                        float w = shape.Width, h = shape.Height, t = shape.Top, l = shape.Left;

                        // Lines drawn around a shape are added to the active view's slide and take
                        // their colour from SetLineColorForShape.
                        Shape lineVertical = slide.Shapes.AddLine(l + w * 0.5f, t, l + w * 0.5f, t + h);
                        Shape lineHorizontal = slide.Shapes.AddLine(l, t + h * 0.5f, l + w, t + h * 0.5f);

                        lineVertical.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineVertical.Name = "line01";
                        lineHorizontal.Name = "line01";
                        lineVertical.Line.Weight = 2f;
                        lineHorizontal.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColorForShape(lineVertical, slide, shape);
                        SetLineColorForShape(lineHorizontal, slide, shape);

                        lineVertical.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                        lineHorizontal.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionSlides)
                    {
                        // PageSetup is the same for the whole presentation, so every selected
                        // slide gets lines at the same positions.
                        foreach (Slide dest in sel.SlideRange)
                        {
                            float width = app.ActivePresentation.PageSetup.SlideWidth;
                            float height = app.ActivePresentation.PageSetup.SlideHeight;

                            // 绘制垂直中线
                            Shape lineVertical = dest.Shapes.AddLine(width * 0.5f, 0, width * 0.5f, height);

                            // 绘制水平中线
                            Shape lineHorizontal = dest.Shapes.AddLine(0, height * 0.5f, width, height * 0.5f);

                            lineVertical.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineHorizontal.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineVertical.Name = "line01";
                            lineHorizontal.Name = "line01";
                            lineVertical.Line.Weight = 2f;
                            lineHorizontal.Line.Weight = 2f;

                            // 设置线条颜色
                            SetLineColor(lineVertical, dest);
                            SetLineColor(lineHorizontal, dest);

                            lineVertical.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                            lineHorizontal.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Errors are shown on the STA thread and do not propagate, so the caller's
                    // await finishes normally.
                    System.Windows.Forms.MessageBox.Show($"执行二等分线时出错: {ex.Message}", "错误",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            });
        }

        /// <summary>
        /// Draws solid lines at 0.382 of the width and of the height. The selection rules are the
        /// same as for the centre lines: the active slide, the first selected shape, or each
        /// selected slide.
        /// </summary>
        private static async Task ExecuteTopLeftGolden()
        {
            await Miravik.Common.PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var app = Miravik.Common.PptHandler.Instance.pptApp;
                    var slide = app.ActiveWindow.View.Slide as Slide;
                    var sel = app.ActiveWindow.Selection;

                    if (sel.Type == PpSelectionType.ppSelectionNone)
                    {
                        // 全屏线条
                        float width = app.ActivePresentation.PageSetup.SlideWidth;
                        // On a 960×540 slide, the vertical line sits at 960 × 0.382 = 366.72 and
                        // the horizontal line at 540 × 0.382 = 206.28.
                        float height = app.ActivePresentation.PageSetup.SlideHeight;

                        // 绘制垂直线 (0.382)
                        Shape lineVertical = slide.Shapes.AddLine(width * 0.382f, 0, width * 0.382f, height);

                        // 绘制水平线 (0.382)
                        Shape lineHorizontal = slide.Shapes.AddLine(0, height * 0.382f, width, height * 0.382f);

                        lineVertical.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        // The shared name "line01" lets the remove routine find these lines too.
                        lineVertical.Name = "line01";
                        lineHorizontal.Name = "line01";
                        lineVertical.Line.Weight = 2f;
                        lineHorizontal.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColor(lineVertical, slide);
                        SetLineColor(lineHorizontal, slide);

                        // These lines use a solid style, while the centre lines and the thirds use
                        // a dashed style.
                        lineVertical.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                        lineHorizontal.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionShapes)
                    {
                        // 选中图形
                        ShapeRange shapeRange;
                        if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out shapeRange))
                            return;

                        // Only the first selected shape is used. With Left 100 and Width 200, the
                        // vertical line is at 100 + 76.4 = 176.4.
                        Shape shape = shapeRange[1]; // 只处理第一个
                        float w = shape.Width, h = shape.Height, t = shape.Top, l = shape.Left;

                        Shape lineVertical = slide.Shapes.AddLine(l + w * 0.382f, t, l + w * 0.382f, t + h);
                        Shape lineHorizontal = slide.Shapes.AddLine(l, t + h * 0.382f, l + w, t + h * 0.382f);

                        lineVertical.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineVertical.Name = "line01";
                        lineHorizontal.Name = "line01";
                        lineVertical.Line.Weight = 2f;
                        lineHorizontal.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColorForShape(lineVertical, slide, shape);
                        SetLineColorForShape(lineHorizontal, slide, shape);

                        lineVertical.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                        lineHorizontal.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionSlides)
                    {
                        // Each selected slide gets the same lines, based on the presentation's
                        // page size.
                        foreach (Slide dest in sel.SlideRange)
                        {
                            float width = app.ActivePresentation.PageSetup.SlideWidth;
                            float height = app.ActivePresentation.PageSetup.SlideHeight;

                            // 绘制垂直线 (0.382)
                            Shape lineVertical = dest.Shapes.AddLine(width * 0.382f, 0, width * 0.382f, height);

                            // 绘制水平线 (0.382)
                            Shape lineHorizontal = dest.Shapes.AddLine(0, height * 0.382f, width, height * 0.382f);

                            lineVertical.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineHorizontal.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineVertical.Name = "line01";
                            lineHorizontal.Name = "line01";
                            lineVertical.Line.Weight = 2f;
                            lineHorizontal.Line.Weight = 2f;

                            // 设置线条颜色
                            SetLineColor(lineVertical, dest);
                            SetLineColor(lineHorizontal, dest);

                            lineVertical.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                            lineHorizontal.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Errors are reported in a message box on the STA thread.
                    System.Windows.Forms.MessageBox.Show($"执行左上黄金线时出错: {ex.Message}", "错误",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            });
        }

        /// <summary>
        /// Same routine as the 0.382 lines, but at 0.618 of the width and height, solid and 2
        /// points thick.
        /// </summary>
        private static async Task ExecuteBottomRightGolden()
        {
            await Miravik.Common.PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var app = Miravik.Common.PptHandler.Instance.pptApp;
                    var slide = app.ActiveWindow.View.Slide as Slide;
                    var sel = app.ActiveWindow.Selection;

                    if (sel.Type == PpSelectionType.ppSelectionNone)
                    {
                        // 全屏线条
                        float width = app.ActivePresentation.PageSetup.SlideWidth;
                        // On a 960×540 slide, the lines fall at x = 593.28 and y = 333.72.
                        float height = app.ActivePresentation.PageSetup.SlideHeight;

                        // 绘制垂直线 (0.618)
                        Shape lineVertical = slide.Shapes.AddLine(width * 0.618f, 0, width * 0.618f, height);

                        // 绘制水平线 (0.618)
                        Shape lineHorizontal = slide.Shapes.AddLine(0, height * 0.618f, width, height * 0.618f);

                        lineVertical.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineVertical.Name = "line01";
                        lineHorizontal.Name = "line01";
                        lineVertical.Line.Weight = 2f;
                        lineHorizontal.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColor(lineVertical, slide);
                        SetLineColor(lineHorizontal, slide);

                        lineVertical.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                        lineHorizontal.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionShapes)
                    {
                        // 选中图形
                        ShapeRange shapeRange;
                        if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out shapeRange))
                            return;

                        // Inside a shape with Top 50 and Height 100, the horizontal line sits at y
                        // = 50 + 61.8 = 111.8.
                        Shape shape = shapeRange[1]; // 只处理第一个
                        float w = shape.Width, h = shape.Height, t = shape.Top, l = shape.Left;

                        Shape lineVertical = slide.Shapes.AddLine(l + w * 0.618f, t, l + w * 0.618f, t + h);
                        Shape lineHorizontal = slide.Shapes.AddLine(l, t + h * 0.618f, l + w, t + h * 0.618f);

                        lineVertical.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineVertical.Name = "line01";
                        lineHorizontal.Name = "line01";
                        lineVertical.Line.Weight = 2f;
                        lineHorizontal.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColorForShape(lineVertical, slide, shape);
                        SetLineColorForShape(lineHorizontal, slide, shape);

                        lineVertical.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                        lineHorizontal.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionSlides)
                    {
                        // Repeated for each selected slide with the same page-size positions.
                        foreach (Slide dest in sel.SlideRange)
                        {
                            float width = app.ActivePresentation.PageSetup.SlideWidth;
                            float height = app.ActivePresentation.PageSetup.SlideHeight;

                            // 绘制垂直线 (0.618)
                            Shape lineVertical = dest.Shapes.AddLine(width * 0.618f, 0, width * 0.618f, height);

                            // 绘制水平线 (0.618)
                            Shape lineHorizontal = dest.Shapes.AddLine(0, height * 0.618f, width, height * 0.618f);

                            lineVertical.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineHorizontal.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineVertical.Name = "line01";
                            lineHorizontal.Name = "line01";
                            lineVertical.Line.Weight = 2f;
                            lineHorizontal.Line.Weight = 2f;

                            // 设置线条颜色
                            SetLineColor(lineVertical, dest);
                            SetLineColor(lineHorizontal, dest);

                            lineVertical.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                            lineHorizontal.Line.DashStyle = MsoLineDashStyle.msoLineSolid;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show($"执行右下黄金线时出错: {ex.Message}", "错误",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            });
        }

        /// <summary>
        /// Draws two dashed vertical lines that cut the width into thirds. The target is the active
        /// slide, the first selected shape, or each selected slide.
        /// </summary>
        private static async Task ExecuteVerticalThird()
        {
            await Miravik.Common.PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var app = Miravik.Common.PptHandler.Instance.pptApp;
                    var slide = app.ActiveWindow.View.Slide as Slide;
                    var sel = app.ActiveWindow.Selection;

                    if (sel.Type == PpSelectionType.ppSelectionNone)
                    {
                        // 全屏线条
                        float width = app.ActivePresentation.PageSetup.SlideWidth;
                        // On a 960-point-wide slide, the lines sit at x=320 and x=640 and run the
                        // full height.
                        float height = app.ActivePresentation.PageSetup.SlideHeight;

                        // 绘制垂直线 (1/3)
                        Shape lineVertical1 = slide.Shapes.AddLine(width / 3, 0, width / 3, height);
                        // width is a float, so width * 2 / 3 keeps its fraction. A width of 1000
                        // gives 666.67, not a rounded whole number.
                        Shape lineVertical2 = slide.Shapes.AddLine(width * 2 / 3, 0, width * 2 / 3, height);

                        lineVertical1.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineVertical2.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineVertical1.Name = "line01";
                        lineVertical2.Name = "line01";
                        lineVertical1.Line.Weight = 2f;
                        lineVertical2.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColor(lineVertical1, slide);
                        SetLineColor(lineVertical2, slide);

                        lineVertical1.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                        lineVertical2.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionShapes)
                    {
                        // 选中图形
                        ShapeRange shapeRange;
                        if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out shapeRange))
                            return;

                        Shape shape = shapeRange[1]; // 只处理第一个
                        float w = shape.Width, h = shape.Height, t = shape.Top, l = shape.Left;

                        // Inside a shape with Left 90 and Width 300, the lines sit at x=190 and
                        // x=290.
                        Shape lineVertical1 = slide.Shapes.AddLine(l + w / 3, t, l + w / 3, t + h);
                        Shape lineVertical2 = slide.Shapes.AddLine(l + w * 2 / 3, t, l + w * 2 / 3, t + h);

                        lineVertical1.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineVertical2.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineVertical1.Name = "line01";
                        lineVertical2.Name = "line01";
                        lineVertical1.Line.Weight = 2f;
                        lineVertical2.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColorForShape(lineVertical1, slide, shape);
                        SetLineColorForShape(lineVertical2, slide, shape);

                        lineVertical1.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                        lineVertical2.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionSlides)
                    {
                        // Each selected slide gets both vertical thirds.
                        foreach (Slide dest in sel.SlideRange)
                        {
                            float width = app.ActivePresentation.PageSetup.SlideWidth;
                            float height = app.ActivePresentation.PageSetup.SlideHeight;

                            // 绘制垂直线 (1/3)
                            Shape lineVertical1 = dest.Shapes.AddLine(width / 3, 0, width / 3, height);
                            Shape lineVertical2 = dest.Shapes.AddLine(width * 2 / 3, 0, width * 2 / 3, height);

                            lineVertical1.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineVertical2.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineVertical1.Name = "line01";
                            lineVertical2.Name = "line01";
                            lineVertical1.Line.Weight = 2f;
                            lineVertical2.Line.Weight = 2f;

                            // 设置线条颜色
                            SetLineColor(lineVertical1, dest);
                            SetLineColor(lineVertical2, dest);

                            lineVertical1.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                            lineVertical2.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show($"执行垂直三分线时出错: {ex.Message}", "错误",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            });
        }

        /// <summary>
        /// Draws two dashed horizontal lines that cut the height into thirds, with the same three
        /// selection modes.
        /// </summary>
        private static async Task ExecuteHorizontalThird()
        {
            await Miravik.Common.PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var app = Miravik.Common.PptHandler.Instance.pptApp;
                    var slide = app.ActiveWindow.View.Slide as Slide;
                    var sel = app.ActiveWindow.Selection;

                    if (sel.Type == PpSelectionType.ppSelectionNone)
                    {
                        // 全屏线条
                        float width = app.ActivePresentation.PageSetup.SlideWidth;
                        // On a 540-point-high slide, the lines sit at y=180 and y=360 and run the
                        // full width.
                        float height = app.ActivePresentation.PageSetup.SlideHeight;

                        // 绘制水平线 (1/3)
                        Shape lineHorizontal1 = slide.Shapes.AddLine(0, height / 3, width, height / 3);
                        Shape lineHorizontal2 = slide.Shapes.AddLine(0, height * 2 / 3, width, height * 2 / 3);

                        lineHorizontal1.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal2.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal1.Name = "line01";
                        lineHorizontal2.Name = "line01";
                        lineHorizontal1.Line.Weight = 2f;
                        lineHorizontal2.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColor(lineHorizontal1, slide);
                        SetLineColor(lineHorizontal2, slide);

                        lineHorizontal1.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                        lineHorizontal2.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionShapes)
                    {
                        // 选中图形
                        ShapeRange shapeRange;
                        if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out shapeRange))
                            return;

                        Shape shape = shapeRange[1]; // 只处理第一个
                        float w = shape.Width, h = shape.Height, t = shape.Top, l = shape.Left;

                        // Inside a shape with Top 60 and Height 120, the lines sit at y=100 and
                        // y=140.
                        Shape lineHorizontal1 = slide.Shapes.AddLine(l, t + h / 3, l + w, t + h / 3);
                        Shape lineHorizontal2 = slide.Shapes.AddLine(l, t + h * 2 / 3, l + w, t + h * 2 / 3);

                        lineHorizontal1.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal2.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                        lineHorizontal1.Name = "line01";
                        lineHorizontal2.Name = "line01";
                        lineHorizontal1.Line.Weight = 2f;
                        lineHorizontal2.Line.Weight = 2f;

                        // 设置线条颜色
                        SetLineColorForShape(lineHorizontal1, slide, shape);
                        SetLineColorForShape(lineHorizontal2, slide, shape);

                        lineHorizontal1.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                        lineHorizontal2.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionSlides)
                    {
                        // Each selected slide gets both horizontal thirds.
                        foreach (Slide dest in sel.SlideRange)
                        {
                            float width = app.ActivePresentation.PageSetup.SlideWidth;
                            float height = app.ActivePresentation.PageSetup.SlideHeight;

                            // 绘制水平线 (1/3)
                            Shape lineHorizontal1 = dest.Shapes.AddLine(0, height / 3, width, height / 3);
                            Shape lineHorizontal2 = dest.Shapes.AddLine(0, height * 2 / 3, width, height * 2 / 3);

                            lineHorizontal1.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineHorizontal2.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            lineHorizontal1.Name = "line01";
                            lineHorizontal2.Name = "line01";
                            lineHorizontal1.Line.Weight = 2f;
                            lineHorizontal2.Line.Weight = 2f;

                            // 设置线条颜色
                            SetLineColor(lineHorizontal1, dest);
                            SetLineColor(lineHorizontal2, dest);

                            lineHorizontal1.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                            lineHorizontal2.Line.DashStyle = MsoLineDashStyle.msoLineDash;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show($"执行水平三分线时出错: {ex.Message}", "错误",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            });
        }

        /// <summary>
        /// Deletes every shape named "line01", either on the active slide when nothing is selected
        /// or on each selected slide. A shape selection removes nothing.
        /// </summary>
        private static async Task ExecuteRemoveSplitLines()
        {
            await Miravik.Common.PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var app = Miravik.Common.PptHandler.Instance.pptApp;
                    var slide = app.ActiveWindow.View.Slide as Slide;
                    var sel = app.ActiveWindow.Selection;

                    if (sel.Type == PpSelectionType.ppSelectionNone)
                    {
                        // 删除当前页的分割线
                        for (int i = slide.Shapes.Count; i > 0; i--)
                        {
                            // Indexing runs from Count down to 1, so deleting a shape does not
                            // shift the indexes still to be visited.
                            Shape shape = slide.Shapes[i];
                            // The name must match exactly. A line renamed by the user, or a shape
                            // the user named "line01", is treated by name alone.
                            if (shape.Name == "line01")
                            {
                                shape.Delete();
                            }
                        }
                    }
                    else if (sel.Type == PpSelectionType.ppSelectionSlides)
                    {
                        // 删除选中页的分割线
                        foreach (Slide dest in sel.SlideRange)
                        {
                            // The same backward scan is used on each selected slide.
                            for (int i = dest.Shapes.Count; i > 0; i--)
                            {
                                Shape shape = dest.Shapes[i];
                                if (shape.Name == "line01")
                                {
                                    shape.Delete();
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show($"执行去分割线时出错: {ex.Message}", "错误",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            });
        }

        /// <summary>
        /// Sets a fixed colour value whatever slide is passed. The slide parameter is not read.
        /// </summary>
        private static void SetLineColor(Shape line, Slide slide)
        {
            line.Line.ForeColor.RGB = 255;
        }

        /// <summary>
        /// Lines drawn around a selected shape get a different fixed colour value, so they stand
        /// out from full-slide lines. The slide and shape parameters are not read.
        /// </summary>
        private static void SetLineColorForShape(Shape line, Slide slide, Shape shape)
        {
            line.Line.ForeColor.RGB = 65280;
        }

        /// <summary>
        /// 文本调整功能，打开任务栏
        /// </summary>
        public static System.Windows.Forms.UserControl ShowTextAdjust()
        {
            // 完整路径
            string relativePath = @"PPTHtml\TextAdjust.html";
            // Resolves the text-adjust page under CurrentPath\PPTHtml.
            string fullPath = Path.Combine(MiravikInfo.CurrentPath, relativePath);

            var form = new WebViewUserControl(fullPath);


            // LoadConfig returns the saved choices, TextAdjust runs the transparency or spacing
            // work, and ShowHelp opens help. Every other action, and every exception, ends with a
            // null reply.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "LoadConfig":
                            // The config loader always replies with success true. It falls back to
                            // defaults when nothing usable is stored.
                            return await HandleLoadTextAdjustConfig(payload, form);

                        case "TextAdjust":
                            {
                                // The work runs on the STA thread. Results are shown with info
                                // boxes, not sent back, so the reply is null.
                                await ProcessTextAdjust(payload);
                                return null;
                            }

                        case "ShowHelp":
                            {
                                try
                                {
                                    LogHelper.Info("收到ShowHelp请求");

                                    string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                    string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                    string helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                                    LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                                    try
                                    {
                                        LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                        HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                        LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                                    }

                                    LogHelper.Info("ShowHelp请求处理完成，返回null");
                                    return null;
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                    return null;
                                }
                            }

                        default:
                            {
                                LogHelper.Warning($"未知操作: {action}");
                                return null;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are both logged and shown to the user, since the page gets only
                    // null.
                    LogHelper.Error($"处理文字调整操作失败: {ex.Message}", ex);
                    InfoBox.ShowInfo($"处理失败: {ex.Message}");
                    return null;
                }
            });

            return form;
        }


        /// <summary>
        /// Dispatches to transparency ("matrix") or character spacing ("original") and then saves
        /// the user's choice. Errors are shown in an info box and not thrown.
        /// </summary>
        private static async Task ProcessTextAdjust(JObject data)
        {
            await Miravik.Common.PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    string featureType = data?["featureType"]?.ToString() ?? "";

                    if (featureType == "matrix")
                    {
                        // A missing transparencyType means black.
                        string transparencyType = data?["transparencyType"]?.ToString() ?? "black";
                        ProcessTransparency(transparencyType);
                        // The unused field is passed as null, so SaveTextAdjustConfig fills in its
                        // default. Matrix with white saves
                        // {"featureType":"matrix","transparencyType":"white","spacingType":"increase"}.
                        SaveTextAdjustConfig(featureType, transparencyType, null);
                    }
                    else if (featureType == "original")
                    {
                        // A missing spacingType means increase.
                        string spacingType = data?["spacingType"]?.ToString() ?? "increase";
                        ProcessCharacterSpacing(spacingType);
                        // The config is saved after processing, so the last choice is remembered
                        // even if no text was changed.
                        SaveTextAdjustConfig(featureType, null, spacingType);
                    }
                    else
                    {
                        InfoBox.ShowInfo("未知的功能类型");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"处理文字调整失败: {ex.Message}", ex);
                    InfoBox.ShowInfo($"处理失败: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Makes every character whose fill colour equals pure white or pure black fully
        /// transparent, across all shapes of the selection. Anything other than "white" means
        /// black.
        /// </summary>
        private static void ProcessTransparency(string transparencyType)
        {
            try
            {
                ShapeRange shapes;
                // TryGetTextOrShapeRange also accepts a text-edit selection and turns it into its
                // shapes. If it fails, the user is prompted and nothing changes.
                if (!PowerPointSelectionGuard.TryGetTextOrShapeRange(
                    PptHandler.Instance.pptApp.ActiveWindow.Selection, out shapes))
                {
                    InfoBox.ShowInfo("请先选中文本框，本功能会将指定颜色的文字透明化");
                    return;
                }

                int shapeCount = shapes.Count;
                int processed = 0;

                // 白色 RGB(255,255,255) = 16777215, 黑色 RGB(0,0,0) = 0
                int targetColor = (transparencyType == "white") ? 16777215 : 0;
                // colorName is used only in the result messages.
                string colorName = (transparencyType == "white") ? "白色" : "黑色";

                for (int i = 1; i <= shapeCount; i++)
                {
                    // TextFrame2 gives access to fill transparency on each character.
                    var textframe2 = shapes[i].TextFrame2;
                    if (textframe2 != null && textframe2.TextRange != null)
                    {
                        // n sets how many single characters are checked one by one. The exact RGB
                        // value is compared, so a near-black colour such as 1 does not match.
                        int n = textframe2.TextRange.Characters[-1, -1].Length;
                        for (int j = 1; j <= n; j++)
                        {
                            var character = textframe2.TextRange.Characters[j, 1];
                            // 检查文字颜色
                            if (character.Font.Fill.ForeColor.RGB == targetColor)
                            {
                                character.Font.Fill.Transparency = 1.0f; // 设置为完全透明
                                // processed counts changed characters across all shapes, and that
                                // number appears in the success message.
                                processed++;
                            }
                        }
                    }
                }

                if (processed > 0)
                {
                    InfoBox.ShowInfo($"成功处理 {processed} 个{colorName}字符");
                }
                else
                {
                    InfoBox.ShowInfo($"没有{colorName}文字被处理");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理文字透明失败: {ex.Message}", ex);
                InfoBox.ShowInfo($"处理失败: {ex.Message}");
            }
        }

        /// <summary>
        /// "increase" inserts a space after each non-space character, and "decrease" deletes spaces
        /// that follow a non-space character. Each mode works on the selected shapes or on a
        /// text-edit selection. Any other spacingType does nothing.
        /// </summary>
        private static void ProcessCharacterSpacing(string spacingType)
        {
            try
            {
                var app = Miravik.Common.PptHandler.Instance.pptApp;
                var selection = app.ActiveWindow.Selection;

                if (spacingType == "increase")
                {
                    ShapeRange shapes;
                    // The shape branch is tried first. If the guard cannot produce a ShapeRange,
                    // the text-selection branch is checked next.
                    if (PowerPointSelectionGuard.TryGetShapeRange(selection, out shapes))
                    {
                        int shapeCount = shapes.Count;
                        int processed = 0;

                        for (int i = 1; i <= shapeCount; i++)
                        {
                            var shape = shapes[i];
                            if (shape != null && shape.HasTextFrame == MsoTriState.msoTrue &&
                                shape.TextFrame.HasText == MsoTriState.msoTrue)
                            {
                                var textRange = shape.TextFrame?.TextRange;

                                if (textRange != null)
                                {
                                    // Text.Count() is the LINQ count of characters in the string.
                                    int textLength = textRange.Text.Count();
                                    if (textLength != 0)
                                    {
                                        // textLength grows by one for each inserted space, so the
                                        // loop bound follows the lengthening text and the loop
                                        // also passes over the characters it inserted.
                                        for (int j = 1; j < textLength; j++)
                                        {
                                            if (textRange.Characters(j, -1).Text != " ")
                                            {
                                                textRange.Characters(j, -1).Text = textRange.Characters(j, -1).Text + " ";
                                                textLength = textLength + 1;
                                            }
                                        }
                                        // processed counts shapes that had text, not characters or
                                        // spaces added.
                                        processed++;
                                    }
                                }
                            }
                        }

                        if (processed > 0)
                            InfoBox.ShowInfo("成功增加字符间距");
                        else
                            InfoBox.ShowInfo("所选图形中没有可处理的文字");
                    }
                    else if (selection.Type == PpSelectionType.ppSelectionText)
                    {
                        // In text-edit mode only the highlighted range is changed. The success
                        // message appears even when that range is empty.
                        TextRange textRange = selection.TextRange;
                        int textLength = textRange.Text.Count();
                        if (textLength != 0)
                        {
                            for (int j = 1; j < textLength; j++)
                            {
                                if (textRange.Characters(j, -1).Text != " ")
                                {
                                    textRange.Characters(j, -1).Text = textRange.Characters(j, -1).Text + " ";
                                    textLength = textLength + 1;
                                }
                            }
                        }
                        InfoBox.ShowInfo("成功增加字符间距");
                    }
                    else
                    {
                        InfoBox.ShowInfo("请选中文本框或文本");
                    }
                }
                else if (spacingType == "decrease")
                {
                    ShapeRange shapes;
                    if (PowerPointSelectionGuard.TryGetShapeRange(selection, out shapes))
                    {
                        int shapeCount = shapes.Count;
                        int processed = 0;

                        for (int i = 1; i <= shapeCount; i++)
                        {
                            var shape = shapes[i];
                            if (shape != null && shape.HasTextFrame == MsoTriState.msoTrue &&
                                shape.TextFrame.HasText == MsoTriState.msoTrue)
                            {
                                var textRange = shape.TextFrame?.TextRange;

                                if (textRange != null)
                                {
                                    int j = 0;
                                    // textLength is read once. Deletions do not lower it, so the
                                    // loop runs up to the original length.
                                    int textLength = textRange.Text.Count();
                                    if (textLength != 0)
                                    {
                                        for (int k = 2 + j; k < textLength; k++)
                                        {
                                            // A space is deleted only when the character before it
                                            // is not a space. Runs of spaces are handled by this
                                            // pairwise test, not collapsed all at once.
                                            if (textRange.Characters(k, -1).Text == " " && textRange.Characters(k - 1, -1).Text != " ")
                                            {
                                                textRange.Characters(k, -1).Delete();
                                                j++;
                                            }
                                        }
                                        // As in the increase branch, processed counts shapes with
                                        // text.
                                        processed++;
                                    }
                                }
                            }
                        }

                        if (processed > 0)
                            InfoBox.ShowInfo("成功减少字符间距");
                        else
                            InfoBox.ShowInfo("所选图形中没有可处理的文字");
                    }
                    else if (selection.Type == PpSelectionType.ppSelectionText)
                    {
                        TextRange textRange = selection.TextRange;
                        int textLength = textRange.Text.Count();
                        if (textLength != 0)
                        {
                            int j = 0;
                            for (int k = 2 + j; k < textLength; k++)
                            {
                                if (textRange.Characters(k, -1).Text == " " && textRange.Characters(k - 1, -1).Text != " ")
                                {
                                    textRange.Characters(k, -1).Delete();
                                    j++;
                                }
                            }
                        }
                        // The message is shown whether or not any space was deleted.
                        InfoBox.ShowInfo("成功减少字符间距");
                    }
                    else
                    {
                        InfoBox.ShowInfo("请选中文本框或文本");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理字符间距失败: {ex.Message}", ex);
                InfoBox.ShowInfo($"处理失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the TextAdjustConfig setting and returns it, or defaults when it is empty or
        /// unreadable. The reply always has success true, with a message that tells loaded apart
        /// from defaulted.
        /// </summary>
        private static async Task<JToken> HandleLoadTextAdjustConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info("收到的payload: " + payload?.ToString());

                // 尝试从当前配置加载
                string configJson = Miravik.PowerPoint.Properties.Settings.Default.TextAdjustConfig ?? "";

                object loadedConfig;

                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        // Deserializing without a target type gives a JSON token, which
                        // JToken.FromObject embeds unchanged in the reply.
                        loadedConfig = JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info("成功加载已保存的配置");
                    }
                    catch (Exception jsonEx)
                    {
                        LogHelper.Error("JSON配置解析失败: " + jsonEx.Message, jsonEx);
                        // Malformed stored JSON is logged and replaced with defaults. It is not
                        // cleared, so the next load meets it again.
                        loadedConfig = GetDefaultTextAdjustSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，使用默认配置");
                    loadedConfig = GetDefaultTextAdjustSettings();
                }

                return JToken.FromObject(new { success = true, config = loadedConfig, message = "配置加载成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载配置失败: " + ex.Message, ex);
                // Even the outer failure path reports success true and sends defaults, so the page
                // can always render.
                return JToken.FromObject(new { success = true, config = GetDefaultTextAdjustSettings(), message = "配置加载失败，使用默认配置" });
            }
        }


        /// <summary>
        /// Stores the last chosen feature with defaults for any null field, as compact JSON in the
        /// TextAdjustConfig setting. Errors are only logged.
        /// </summary>
        private static void SaveTextAdjustConfig(string featureType, string transparencyType, string spacingType)
        {
            try
            {
                var configData = new
                {
                    featureType = featureType ?? "matrix",
                    transparencyType = transparencyType ?? "black",
                    spacingType = spacingType ?? "increase"
                };

                // The anonymous type's property names become the JSON keys the page reads back
                // through LoadConfig.
                string configJson = JsonConvert.SerializeObject(configData);
                //保存到Properties Settings中
                Miravik.PowerPoint.Properties.Settings.Default.TextAdjustConfig = configJson;
                // Save persists the settings at once, not on shutdown.
                Miravik.PowerPoint.Properties.Settings.Default.Save();

                LogHelper.Info($"保存配置成功: {configJson}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
            }
        }
        // 获取默认设置
        private static object GetDefaultTextAdjustSettings()
        {
            // These defaults match the fallbacks in SaveTextAdjustConfig, so a first load and a
            // save with all nulls give the same values.
            return new
            {
                featureType = "matrix",
                transparencyType = "black",
                spacingType = "increase"
            };
        }

        #region 文本对齐
        /// <summary>
        /// 提取文字页面
        /// </summary>
        public static System.Windows.Forms.UserControl ShowCopyText()
        {
            // The copy-text pane is built by a shared factory. It gets a host label and the
            // PowerPoint extractor as a method group that it calls when text is needed.
            return CopyTextTaskPaneFactory.Create(
                "PowerPoint",
                PowerPointCopyTextExtractor.Extract);
        }
        /// <summary>
        /// 颜色工具，打开任务栏
        /// </summary>
        public static System.Windows.Forms.UserControl ShowFontColor()
        {
            // 完整路径
            string relativePath = @"PPTHtml\FontColor.html";
            string fullPath = Path.Combine(MiravikInfo.CurrentPath, relativePath);

            // The colour-tool page gets one handler that loads, saves and executes its options.
            var form = new WebViewUserControl(fullPath);

            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "LoadFontColorConfig":
                            // The reply holds either the stored JSON as it is or the defaults
                            // object.
                            var savedConfig = LoadFontColorConfig();
                            return JToken.FromObject(new
                            {
                                success = true,
                                config = savedConfig,
                                message = "配置加载成功"
                            });

                        case "SaveFontColorConfig":
                            // Saving goes through BuildFontColorOptions, so out-of-range
                            // thresholds are clamped before they are stored.
                            SaveFontColorConfig(payload);
                            return JToken.FromObject(new { success = true });

                        case "ExecuteFontColor":
                            // Options are built from the payload and saved before being applied,
                            // so the choice is remembered even if applying fails.
                            var options = BuildFontColorOptions(payload);
                            SaveFontColorConfig(payload);
                            var fontColorResult = FontColorSwitcher.Apply(options);
                            // The result is shown to the user by FontColorSwitcher. The reply
                            // below repeats the counts for the page.
                            FontColorSwitcher.ShowResult(fontColorResult);
                            // success is true when nothing failed or something changed. For
                            // example, 2 failures with 5 changes gives true, and 1 failure with 0
                            // changes gives false. The character counts are sent under the keys
                            // scannedShapes and convertedShapes.
                            return JToken.FromObject(new
                            {
                                success = fontColorResult.Failures == 0 || fontColorResult.TotalChanges > 0,
                                scannedShapes = fontColorResult.ScannedCharacters,
                                convertedShapes = fontColorResult.ChangedCharacters,
                                convertedFills = fontColorResult.ChangedFills,
                                convertedOutlines = fontColorResult.ChangedOutlines,
                                failures = fontColorResult.Failures,
                                message = fontColorResult.Message
                            });

                        default:
                            // An unknown action is logged and gets null, not a failure object.
                            LogHelper.Warning($"未知颜色工具操作: {action}");
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"处理颜色工具操作失败: {ex.Message}", ex);
                    // The error is shown to the user and also returned, so the page can reset its
                    // state.
                    InfoBox.ShowError($"颜色工具处理失败：{ex.Message}");
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = ex.Message
                    });
                }
            });

            return form;
        }

        /// <summary>
        /// 加载颜色工具配置
        /// </summary>
        private static object LoadFontColorConfig()
        {
            // Returns the stored colour-tool JSON as it is when it parses to a value. Empty,
            // whitespace, null-valued or unreadable settings give the defaults.
            try
            {
                string configJson = Miravik.PowerPoint.Properties.Settings.Default.FontColorConfig ?? "";
                if (!string.IsNullOrWhiteSpace(configJson))
                {
                    // A stored object without ruleVersion is returned unchanged.
                    // BuildFontColorOptions treats it as version 1 when it comes back, so its
                    // thresholds are ignored.
                    var savedConfig = JsonConvert.DeserializeObject(configJson);
                    if (savedConfig != null)
                    {
                        return savedConfig;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载颜色工具配置失败: {ex.Message}", ex);
            }

            return GetDefaultFontColorSettings();
        }

        /// <summary>
        /// 保存颜色工具配置
        /// </summary>
        private static void SaveFontColorConfig(JObject data)
        {
            try
            {
                // Normalising through BuildFontColorOptions means the stored object always carries
                // ruleVersion 2 and clamped thresholds, whatever the page sent.
                FontColorOptions options = BuildFontColorOptions(data);
                var configData = new
                {
                    ruleVersion = 2,
                    scope = options.Scope,
                    mode = options.Mode,
                    lightTargetColor = options.LightTargetColor,
                    darkTargetColor = options.DarkTargetColor,
                    lightThreshold = options.LightThreshold,
                    darkThreshold = options.DarkThreshold,
                    changeText = options.ChangeText,
                    changeFill = options.ChangeFill,
                    changeOutline = options.ChangeOutline,
                    preserveAccentColors = options.PreserveAccentColors
                };
                // Compact JSON is written to the FontColorConfig setting and saved. Failures are
                // only logged, so a caller's success reply does not depend on the save.
                Miravik.PowerPoint.Properties.Settings.Default.FontColorConfig =
                    JsonConvert.SerializeObject(configData);
                Miravik.PowerPoint.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存颜色工具配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Merges page data over FontColorOptions defaults. Null data gives the defaults as they
        /// are.
        /// </summary>
        private static FontColorOptions BuildFontColorOptions(JObject data)
        {
            FontColorOptions defaults = FontColorOptions.Default();
            if (data == null)
            {
                return defaults;
            }

            // If none of the three change flags is present, fill and outline are forced off
            // whatever the defaults are. If any one is present, missing flags fall back to the
            // defaults.
            bool hasSegmentOptions = data["changeText"] != null ||
                                     data["changeFill"] != null ||
                                     data["changeOutline"] != null;
            // ruleVersion defaults to 1. The thresholds are read from data only at version 2 or
            // higher, and otherwise the defaults are kept.
            int version = data["ruleVersion"]?.Value<int?>() ?? 1;
            // Thresholds are clamped to the 0–255 channel range, so 300 becomes 255 and -5 becomes
            // 0.
            int lightThreshold = version >= 2
                ? Clamp(data["lightThreshold"]?.Value<int?>() ?? defaults.LightThreshold, 0, 255)
                : defaults.LightThreshold;
            int darkThreshold = version >= 2
                ? Clamp(data["darkThreshold"]?.Value<int?>() ?? defaults.DarkThreshold, 0, 255)
                : defaults.DarkThreshold;

            // Strings fall back to the defaults only when the key is missing or null. An empty
            // string is kept as it is.
            return new FontColorOptions
            {
                Scope = data["scope"]?.Value<string>() ?? defaults.Scope,
                Mode = data["mode"]?.Value<string>() ?? defaults.Mode,
                LightTargetColor = data["lightTargetColor"]?.Value<string>() ?? defaults.LightTargetColor,
                DarkTargetColor = data["darkTargetColor"]?.Value<string>() ?? defaults.DarkTargetColor,
                LightThreshold = lightThreshold,
                DarkThreshold = darkThreshold,
                ChangeText = data["changeText"]?.Value<bool?>() ?? defaults.ChangeText,
                ChangeFill = hasSegmentOptions ? (data["changeFill"]?.Value<bool?>() ?? defaults.ChangeFill) : false,
                ChangeOutline = hasSegmentOptions ? (data["changeOutline"]?.Value<bool?>() ?? defaults.ChangeOutline) : false,
                PreserveAccentColors = data["preserveAccentColors"]?.Value<bool?>() ?? defaults.PreserveAccentColors
            };
        }

        /// <summary>
        /// Shapes the defaults the same way SaveFontColorConfig shapes stored settings, including
        /// ruleVersion 2, so the page reads one format in both cases.
        /// </summary>
        private static object GetDefaultFontColorSettings()
        {
            FontColorOptions defaults = FontColorOptions.Default();
            return new
            {
                ruleVersion = 2,
                scope = defaults.Scope,
                mode = defaults.Mode,
                lightTargetColor = defaults.LightTargetColor,
                darkTargetColor = defaults.DarkTargetColor,
                lightThreshold = defaults.LightThreshold,
                darkThreshold = defaults.DarkThreshold,
                changeText = defaults.ChangeText,
                changeFill = defaults.ChangeFill,
                changeOutline = defaults.ChangeOutline,
                preserveAccentColors = defaults.PreserveAccentColors
            };
        }

        /// <summary>
        /// Inclusive bounds: Clamp(0, 0, 255) returns 0 and Clamp(256, 0, 255) returns 255.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }


        /// <summary>
        /// 打开保存退出界面
        /// </summary>
        /// <returns></returns>
        public static System.Windows.Forms.UserControl ShowSaveAndClose()
        {
            // The save-and-close pane comes from a shared factory, given the PowerPoint host
            // value.
            return SaveAndCloseTaskPaneFactory.Create(SaveAndCloseHost.PowerPoint);
        }
        #endregion

        /// <summary>
        /// 形状图片互换：形状外框不动，填充了原形状的图片或原形状外框内的图片
        /// </summary>
        public static void PictureFillShape()
        {
            // Runs the fill work synchronously on the STA thread through PptStaHandler.
            Miravik.Common.PptStaHandler.Instance.InvokeOnSTA(() => PictureFillShapeCore());
        }

        private static void PictureFillShapeCore()
        {
            // The application comes from the STA helper here, not from PptHandler as in the text
            // workers.
            var app = Miravik.Common.PptStaHandler.Instance.GetApplication();

            // 1) 获取选中元素
            ShapeRange shapes;
            // At least two shapes must be selected. A single shape or an unresolved selection
            // shows a prompt and returns.
            if (!PowerPointSelectionGuard.TryGetShapeRange(app.ActiveWindow.Selection, out shapes) || shapes.Count <= 1)
            {
                System.Windows.Forms.MessageBox.Show("请先选中至少两个元素，其中一个是形状，另一个是图片");
                return;
            }

            var slide = app.ActiveWindow.View.Slide as Slide;
            // The export file for each picture is built from the presentation's Path.
            string tempDir = app.ActivePresentation.Path; // 临时导出目录

            // 2) 分类：形状 & 图片
            List<int> shapeIdx = new List<int>();
            List<int> picIdx = new List<int>();
            // AutoShapes and freeforms count as target shapes, and pictures as sources. Groups,
            // text boxes and other types are ignored, which the messages below refer to.
            for (int i = 1; i <= shapes.Count; i++)
            {
                Shape sh = shapes[i];
                if (sh.Type == MsoShapeType.msoAutoShape || sh.Type == MsoShapeType.msoFreeform)
                {
                    shapeIdx.Add(i);
                }
                else if (sh.Type == MsoShapeType.msoPicture)
                {
                    picIdx.Add(i);
                }
            }

            // 3) 校验
            if (picIdx.Count == 0 && shapeIdx.Count != 0)
            {
                // The two checks run in this order, so a selection with neither kind of element
                // gets the "no shape" message.
                System.Windows.Forms.MessageBox.Show("所选元素中没有图片或不能有组合");
                return;
            }
            if (shapeIdx.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("所选元素中没有形状或不能有组合");
                return;
            }

            // 4) 按较小数量配对处理
            int count = (picIdx.Count <= shapeIdx.Count) ? picIdx.Count : shapeIdx.Count;

            // The k-th picture is paired with the k-th shape in selection order, and extra items
            // of either kind are ignored. Three pictures and two shapes give two pairs.
            for (int k = 0; k < count; k++)
            {
                Shape pic = shapes[picIdx[k]];

                // An unrotated picture is exported directly. A rotated one first goes through a
                // pasted PNG copy, as the comments in each branch describe.
                if (pic.Rotation == 0)
                {
                    // 无旋转：直接导出图片并填充到目标形状
                    pic.Export(tempDir + @"xshape.png", PpShapeFormat.ppShapeFormatPNG, 0, 0, PpExportMode.ppRelativeToSlide);
                    Shape target = shapes[shapeIdx[k]];
                    target.Fill.Visible = MsoTriState.msoTrue;
                    // UserPicture fills the shape with the exported image. The shape's outline and
                    // position are left as they are.
                    target.Fill.UserPicture(tempDir + @"xshape.png");
                    // The same file name is used for every pair, so it is deleted after each fill,
                    // ready for the next export.
                    File.Delete(tempDir + @"xshape.png");
                }
                else
                {
                    // 有旋转：先粘贴（PNG）到当前页，导出，再填充，最后删除临时粘贴对象
                    pic.Copy();
                    // PasteSpecial returns a ShapeRange, and [1] takes the first pasted shape as
                    // the temporary copy.
                    Shape newShape = slide.Shapes.PasteSpecial(
                        PpPasteDataType.ppPastePNG, MsoTriState.msoFalse, "",
                        0, "", MsoTriState.msoFalse)[1];

                    newShape.ScaleHeight(1f, MsoTriState.msoFalse);
                    newShape.Export(tempDir + @"xshape.png", PpShapeFormat.ppShapeFormatPNG, 0, 0, PpExportMode.ppRelativeToSlide);

                    Shape target = shapes[shapeIdx[k]];
                    target.Fill.Visible = MsoTriState.msoTrue;
                    target.Fill.UserPicture(tempDir + @"xshape.png");

                    File.Delete(tempDir + @"xshape.png");
                    // The temporary pasted copy is removed after its image has been used as the
                    // fill.
                    newShape.Delete();
                }
            }
        }

        /// <summary>
        /// 图片互填：目标图片区域安置一张原图片
        /// </summary>
        public static void PictureFillPicture()
        {
            // Runs the picture swap synchronously on the STA thread.
            Miravik.Common.PptStaHandler.Instance.InvokeOnSTA(() => PictureFillPictureCore());
        }

        private static void PictureFillPictureCore()
        {
            var app = Miravik.Common.PptStaHandler.Instance.GetApplication();

            ShapeRange shapes;
            // The last selected item is the replacement picture, and every item before it is a
            // target to replace.
            if (!PowerPointSelectionGuard.TryGetShapeRange(app.ActiveWindow.Selection, out shapes) || shapes.Count < 2)
            {
                System.Windows.Forms.MessageBox.Show("请先选中至少两个元素，先选中原形状，最后选中新形状");
                return;
            }

            var slide = app.ActiveWindow.View.Slide as Slide;
            // Shapes[Count] is the last item in the ShapeRange, so the order of selection matters.
            Shape newPic = shapes[shapes.Count];

            // 让“最后一个”可等比缩放（和 macro 一样）
            if (newPic.LockAspectRatio == MsoTriState.msoFalse)
                newPic.LockAspectRatio = MsoTriState.msoTrue;

            // 把前面所有原元素改名并保存其名字
            List<string> oldNames = new List<string>();
            // Targets get a unique suffix, for example "Picture 3" at index 2 becomes "Picture
            // 3_2", so lookups by name below find the right shape. All of them are deleted
            // together at the end, and the replacement picture itself stays.
            for (int i = 1; i < shapes.Count; i++)
            {
                shapes[i].Name = shapes[i].Name + "_" + i.ToString();
                oldNames.Add(shapes[i].Name);
            }

            // 遍历每个被替换的目标（按新图尺寸 + 位置）
            for (int i = 1; i < shapes.Count; i++)
            {
                // 复制一份“最后一个”并放到当前幻灯片
                Shape pic = newPic.Duplicate()[1];

                // 以原目标的尺寸与位置为基准
                Shape dest = slide.Shapes[oldNames[i - 1]];
                // The height is copied, and with the aspect ratio locked the width follows. The
                // copy is then centred horizontally on the target: with target Left 100 and Width
                // 200 and a copy 120 wide, Left becomes 140.
                pic.Height = dest.Height;
                pic.Left = dest.Left + (dest.Width / 2f) - (pic.Width / 2f);
                // The top edge is aligned with the target's top, and the target's rotation is
                // copied onto the copy.
                pic.Top = dest.Top;
                pic.Rotation = dest.Rotation;
            }

            // 删除所有原目标
            slide.Shapes.Range(oldNames.ToArray()).Delete();
        }
        
        /// <summary>
        /// 打开VBA用户控件
        /// </summary>
        /// <returns></returns>
        public static System.Windows.Forms.UserControl VBAUserControl()
        {
            string relativePath = @"PPTHtml\VBATest20250704SlideV1.html";
            // The VBA page is resolved against the AppDomain base directory and loaded as a file
            // URI.
            string fullPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);

            Uri uri = new Uri(fullPath);
            string fileUrl = uri.AbsoluteUri;
            var form = new WebViewUserControl(fileUrl);
            // "Apply" runs VBA source sent from the page, and "GetToken" returns an access token.
            // Any other action is logged and gets null.
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "Apply":
                        VBAHelperV2 helper = new VBAHelperV2();
                        // The code and the entry procedure name come from the payload as strings.
                        // A missing key gives an empty string.
                        string code = Convert.ToString(payload["code"]);
                        string entry = Convert.ToString(payload["entry"]);
                        // Execution runs on a thread-pool thread through Task.Run. The handler
                        // waits for it to finish and then replies with null.
                        await Task.Run(() => helper.ExecuteVbaFromString(code, entry));

                        return null;
                    case "GetToken":

                        var user = Miravik.License.UserSession.CurrentUser;
                        // With no signed-in user, 0 is passed as the id.
                        var optid = user != null ? user.Id : 0;
                        var accessToken = await Miravik.License.UserSession.GetRequestAccessTokenAsync(optid);
                        // The token result is wrapped with JToken.FromObject, so the page receives
                        // it as JSON.
                        return JToken.FromObject(accessToken);
                }

                // Actions outside the switch are logged together with their payload.
                LogHelper.WriteLog($"未知操作请求: {action}," + payload.ToString());

                return null;
            });

            return form;
        }
    }
}
