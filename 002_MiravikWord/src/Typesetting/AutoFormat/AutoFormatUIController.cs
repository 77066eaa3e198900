/*
 * Drives the auto-format settings task pane and the template detail windows. Both are HTML pages
 * hosted in WebView controls that talk to this class through named actions with JSON payloads.
 * Each action is routed to a handler that does one of four things: reads or writes standard
 * templates (a JSON file under the app directory that this code only reads) or user templates (a
 * separate JSON file whose location is kept in settings and migrated from an older folder),
 * formats the active document, or shows preview and dialog UI. ShowSettingsPane must run first on
 * the Word UI thread, because it captures the pane control and the synchronization context that
 * later handlers use to post work back to that thread. Template loading runs on the thread pool,
 * while Word and WinForms work is posted or invoked back to a UI thread, and one extracted draft
 * template at a time lives only in memory until the detail window saves it as a user template.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Model;
using Miravik.Mix.Controls;
using Miravik.Word.Component;
using Miravik.Word.Properties;
using Miravik.Word.Typesetting.AutoFormat.Models;
using Microsoft.Office.Interop.Word;
using MixWebViewControl = Miravik.Mix.WebViewUserControl;

namespace Miravik.Word.Typesetting.AutoFormat
{
    /// <summary>
    /// 排版设置面板与模板详情窗口控制器
    /// </summary>
    internal static class AutoFormatUIController
    {
        /// <summary>
        /// Single floating preview window shared by all previews; EnsurePreviewForm creates it
        /// lazily and replaces it once it has been disposed.
        /// </summary>
        private static PreviewFloatingForm _previewForm;
        /// <summary>排版设置面板的 WebView 控件引用（ShowTemplateDetail 用来 Invoke 到 UI 线程）</summary>
        private static MixWebViewControl _settingsPaneControl;

        /// <summary>按当前选中的模板打开模板详情窗口。</summary>
        internal static void ShowTemplateDetailForCurrentSelection()
        {
            // Falls back to the cost_report key when nothing has been selected yet, the same
            // default used after deleting the selected user template.
            string templateKey = Settings.Default.AutoFormatSelectedTemplate;
            if (string.IsNullOrEmpty(templateKey))
                templateKey = "cost_report";

            // A key found in the standard template file opens read-only; any other key, including
            // an unknown one, opens editable and is looked up among user templates.
            bool isReadOnly = IsStandardTemplate(templateKey);
            ShowTemplateDetail(templateKey, isReadOnly);
        }

        /// <summary>主 UI 线程的同步上下文(用于在 WebView 消息回调中安全地操作 UI)</summary>
        private static SynchronizationContext _mainSyncContext;

        // ==================== 排版设置面板（Task Pane）====================

        internal static System.Windows.Forms.UserControl ShowSettingsPane()
        {
            // 构建 HTML 文件路径
            string asmDir = AppDomain.CurrentDomain.BaseDirectory;
            // The page is loaded from the WordHtml folder under the application base directory,
            // converted to a file URI for the WebView.
            string htmlPath = Path.Combine(asmDir, "WordHtml", "AutoFormatSettings.html");
            string source = new Uri(htmlPath).AbsoluteUri;

            MixWebViewControl webViewControl = new MixWebViewControl(source);
            // Both statics are overwritten each time a pane is built, so later handlers that reach
            // the pane or the UI thread use the most recently created pane.
            _settingsPaneControl = webViewControl;
            // If SynchronizationContext.Current is null here, ApplyTemplate, ExtractTemplate,
            // image upload and the document-name lookup later refuse to run or do nothing.
            _mainSyncContext = SynchronizationContext.Current;

            WordWebPageHelper.InitializeWebPageTheme(webViewControl);

            // 注册消息处理器
            webViewControl.RegisterHandler(async (string action, JObject payload, string id) =>
            {
                try
                {
                    // Each case either returns a JToken to RegisterHandler as the action's result,
                    // or pushes a separately named message with SendSafeMessage and returns null;
                    // unknown actions also return null.
                    switch (action)
                    {
                        case "LoadConfig":
                            // Config goes back as a ConfigLoaded message rather than as the return
                            // value, so the page must listen for that message name.
                            JToken configPayload = await HandleLoadConfig();
                            webViewControl.SendSafeMessage("ConfigLoaded", configPayload);
                            return null;

                        case "ApplyTemplate":
                            // The awaited result only arrives after the formatting run posted to
                            // the UI thread has finished or failed.
                            return await HandleApplyTemplateAsync(payload);

                        case "CopyToUserTemplates":
                            JToken copyResult = await HandleCopyToUserTemplates(payload);
                            // The copy result, including the new key, is pushed under
                            // UserTemplatesRefreshed, the same message name the detail window's
                            // save sends to this pane.
                            webViewControl.SendSafeMessage("UserTemplatesRefreshed", copyResult);
                            return null;

                        case "SaveSettings":
                            return HandleSaveSettings(payload);

                        case "ShowPreview":
                            HandleShowPreview(payload, webViewControl);
                            return null;

                        case "HidePreview":
                            HandleHidePreview();
                            return null;

                        case "OpenTemplateDetail":
                            HandleOpenTemplateDetail(payload);
                            return null;

                        case "DeleteUserTemplate":
                            return HandleDeleteUserTemplate(payload);

                        case "ExtractTemplate":
                        // Both spellings of the action name are accepted and take the same path.
                        case "extractTemplate":
                            return await HandleExtractTemplate(payload);

                        case "LoadCurrentDocumentTemplateName":
                            // Replies later through a CurrentDocumentTemplateNameLoaded message
                            // posted from the UI thread.
                            HandleLoadCurrentDocumentTemplateName(webViewControl);
                            return null;

                        default:
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    // Any handler exception becomes a success=false result carrying the message,
                    // so a failing action still answers the page.
                    LogHelper.Error("[AutoFormatUI] action=" + action + " 异常: " + ex.Message, ex);
                    return JObject.FromObject(new { success = false, error = ex.Message });
                }
            });

            return webViewControl;
        }

        // ==================== 模板详情窗口 ====================

        /// <summary>
        /// 显示模板详情窗口
        /// </summary>
        /// <param name="templateName">模板 key</param>
        /// <param name="isReadOnly">是否只读（标准模板）</param>
        /// <param name="isDraft">true 表示提取的草稿（<paramref name="templateName"/> 为草稿 key）</param>
        internal static void ShowTemplateDetail(string templateName, bool isReadOnly, bool isDraft = false)
        {
            string asmDir = AppDomain.CurrentDomain.BaseDirectory;
            string htmlPath = Path.Combine(asmDir, "WordHtml", "AutoFormatTemplateDetail.html");
            string source = new Uri(htmlPath).AbsoluteUri;
            // A new window is created on each call; its handler closes over templateName,
            // isReadOnly and isDraft, so each window keeps serving the template it was opened for.
            WebViewForm form = new WebViewForm(source, WindowSizeType.HalfScreen, false, true, true);
            // The title only marks read-only; the page also receives isReadOnly in the
            // TemplateDetailLoaded payload.
            form.Text = isReadOnly ? "模板详情（只读）" : "模板详情";

            form.RegisterHandler(async (string action, JObject payload, string id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "LoadTemplateDetail":
                            // Detail is pushed as TemplateDetailLoaded rather than returned,
                            // mirroring LoadConfig on the settings pane.
                            JToken detail = await HandleLoadTemplateDetail(templateName, isReadOnly, isDraft);
                            form.SendSafeMessage("TemplateDetailLoaded", detail);
                            return null;

                        case "SaveUserTemplate":
                            return HandleSaveUserTemplateFromDetail(payload);

                        case "UploadTemplateImage":
                            // The upload uses this window's key for the image file name and
                            // answers later through an ImageUploaded message.
                            HandleUploadTemplateImage(payload, form, templateName);
                            return null;

                        case "Close":
                            // Invoke runs Close on the thread that owns the form.
                            form.Invoke(new Action(() => form.Close()));
                            return null;

                        default:
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("[AutoFormatUI] detail action=" + action + " 异常: " + ex.Message, ex);
                    return JObject.FromObject(new { success = false, error = ex.Message });
                }
            });

            form.Show();
        }

        // ==================== 消息处理器 ====================

        /// <summary>
        /// 加载配置。使用 Task.Run 将文件 I/O 移到后台线程。
        /// </summary>
        private static async Task<JToken> HandleLoadConfig()
        {
            // Template files and settings are read on a thread-pool thread; the template lists
            // carry only name and image fields, while full bodies are fetched per template by
            // HandleLoadTemplateDetail.
            return await System.Threading.Tasks.Task.Run<JToken>(() =>
            {
                JObject standard = LoadStandardTemplates();
                JObject userTemplates = LoadUserTemplates();
                // The ?? only covers a null setting; an empty string is sent as is, whereas
                // ShowTemplateDetailForCurrentSelection also treats empty as missing.
                string selectedTemplate = Settings.Default.AutoFormatSelectedTemplate ?? "cost_report";
                JObject settings = ParseSettings();

                return JObject.FromObject(new
                {
                    success = true,
                    standard = standard,
                    user = userTemplates,
                    selectedTemplate = selectedTemplate,
                    settings = settings
                });
            });
        }

        /// <summary>
        /// 应用模板。通过主线程同步上下文投递排版执行，
        /// 并异步等待结果返回给 WebView。
        /// </summary>
        private static async Task<JToken> HandleApplyTemplateAsync(JToken payload)
        {
            string templateKey = payload?["templateKey"]?.ToString();
            if (string.IsNullOrEmpty(templateKey))
                return JObject.FromObject(new { success = false, error = "未指定模板" });

            // 先读取配置
            JObject settings = ParseSettings();
            // Options come from the persisted settings, not from the payload; only the template
            // key is taken from the page, so toggles not yet saved in the pane do not affect this
            // run.
            int maxHeading = FormatOptions.ParseMaxHeadingLevel(settings?["maxHeadingLevel"]?.ToString());
            // Missing keys fall back to the same defaults ParseSettings writes: table formatting
            // and numbering off, cover detection and page margins on. ProcessTablesAndFigures
            // follows the table-formatting flag below.
            bool applyWordTableFormatting = settings?["applyWordTableFormatting"]?.ToObject<bool>() ?? false;
            bool unifyHeadingNumbering = settings?["unifyHeadingNumbering"]?.ToObject<bool>() ?? false;
            bool detectCover = settings?["detectCover"]?.ToObject<bool>() ?? true;
            bool applyPageMargins = settings?["applyPageMargins"]?.ToObject<bool>() ?? true;

            // 构建选项
            FormatOptions options = new FormatOptions
            {
                TemplateName = templateKey,
                MaxHeadingLevel = maxHeading,
                ApplyWordTableFormatting = applyWordTableFormatting,
                ProcessTablesAndFigures = applyWordTableFormatting,
                UnifyHeadingNumbering = unifyHeadingNumbering,
                DetectCover = detectCover,
                ApplyPageMargins = applyPageMargins
            };

            // 捕获主线程 SynchronizationContext，通过 Post 投递到主线程执行排版
            SynchronizationContext parentContext = _mainSyncContext;
            // Without the context captured by ShowSettingsPane there is no route to the UI thread,
            // so the run is refused rather than executed on the current thread.
            if (parentContext == null)
            {
                LogHelper.Warn("[AutoFormatUI] _mainSyncContext 为空，无法投递排版任务");
                return JObject.FromObject(new { success = false, error = "内部错误：同步上下文未初始化" });
            }

            // 使用 TaskCompletionSource 将主线程结果传递回异步上下文
            TaskCompletionSource<JToken> tcs = new TaskCompletionSource<JToken>();

            // Post queues the work and returns at once; the TaskCompletionSource carries the
            // UI-thread outcome back to the awaiting handler, and both paths call TrySetResult so
            // the awaited task completes on success, failure and exception.
            parentContext.Post(_ =>
            {
                try
                {
                    // Formatting runs on the captured UI thread.
                    FormatSummary summary = AutoFormatPipeline.Apply(options);

                    if (summary.Success)
                    {
                        // The selection is remembered only after a successful run, so a failed
                        // apply leaves the previously selected template in place.
                        Settings.Default.AutoFormatSelectedTemplate = templateKey;
                        Settings.Default.Save();
                    }

                    if (summary.Success)
                        InfoBox.ShowInfo(summary.ToUserBriefText());
                    else
                        InfoBox.ShowError(summary.ToUserBriefText());

                    // The error field carries the summary text even when success is true, so the
                    // page gets the same brief text either way.
                    tcs.TrySetResult(JObject.FromObject(new { success = summary.Success, error = summary.ToUserBriefText() }));
                }
                catch (Exception ex)
                {
                    LogHelper.Error("[AutoFormatUI] ApplyTemplate 失败: " + ex.Message, ex);
                    InfoBox.ShowError("排版执行失败：" + ex.Message);
                    tcs.TrySetResult(JObject.FromObject(new { success = false, error = ex.Message }));
                }
            }, null);

            // 等待主线程执行完成后将结果返回给 WebView
            return await tcs.Task;
        }

        private static async Task<JToken> HandleCopyToUserTemplates(JToken payload)
        {
            string templateKey = payload?["templateKey"]?.ToString();
            if (string.IsNullOrEmpty(templateKey))
                return JObject.FromObject(new { success = false, error = "未指定模板" });

            return await System.Threading.Tasks.Task.Run<JToken>(() =>
            {
                try
                {
                    // Copies are taken only from standard templates; a user template key gets the
                    // not-found error.
                    JObject standard = LoadRawStandardTemplates();
                    if (standard == null || !standard.ContainsKey(templateKey))
                        return JObject.FromObject(new { success = false, error = "标准模板不存在" });

                    JObject source = standard[templateKey] as JObject;
                    string displayName = source?["displayName"]?.ToString() ?? templateKey;

                    // 生成新的 user key
                    JObject userTemplates = LoadRawUserTemplates();
                    // The key comes from the original display name, not the copy's: Cost Report
                    // gives user_cost_report, or user_cost_report_2 if that key already exists.
                    string newKey = GenerateUserTemplateKey(displayName, userTemplates);

                    // 深拷贝
                    JObject newTemplate = (JObject)((JToken)source).DeepClone();
                    newTemplate["displayName"] = displayName + "（副本）";

                    userTemplates[newKey] = newTemplate;
                    SaveRawUserTemplates(userTemplates);

                    return JObject.FromObject(new
                    {
                        success = true,
                        newKey = newKey,
                        displayName = newTemplate["displayName"].ToString()
                    });
                }
                catch (Exception ex)
                {
                    LogHelper.Error("[AutoFormatUI] CopyToUserTemplates 失败: " + ex.Message, ex);
                    return JObject.FromObject(new { success = false, error = ex.Message });
                }
            });
        }

        private static JToken HandleSaveSettings(JToken payload)
        {
            try
            {
                // Payload values are normalized into a fixed set of five keys, so any other fields
                // the page sends are dropped.
                int maxHeading = FormatOptions.ParseMaxHeadingLevel(payload?["maxHeadingLevel"]?.ToString());
                bool applyWordTableFormatting = payload?["applyWordTableFormatting"]?.ToObject<bool>() ?? false;
                bool unifyHeadingNumbering = payload?["unifyHeadingNumbering"]?.ToObject<bool>() ?? false;
                bool detectCover = payload?["detectCover"]?.ToObject<bool>() ?? true;
                bool applyPageMargins = payload?["applyPageMargins"]?.ToObject<bool>() ?? true;

                JObject settings = new JObject
                {
                    ["maxHeadingLevel"] = maxHeading,
                    ["applyWordTableFormatting"] = applyWordTableFormatting,
                    ["unifyHeadingNumbering"] = unifyHeadingNumbering,
                    ["detectCover"] = detectCover,
                    ["applyPageMargins"] = applyPageMargins
                };

                // Stored as compact JSON text in application settings; ParseSettings reads it back
                // for LoadConfig and ApplyTemplate.
                Settings.Default.AutoFormatSettings = settings.ToString(Formatting.None);
                Settings.Default.Save();

                InfoBox.ShowInfo("排版设置已保存");
                return JObject.FromObject(new { success = true });
            }
            catch (Exception ex)
            {
                LogHelper.Error("[AutoFormatUI] SaveSettings 失败: " + ex.Message, ex);
                InfoBox.ShowError("排版设置保存失败：" + ex.Message);
                return JObject.FromObject(new { success = false, error = ex.Message });
            }
        }

        private static void HandleShowPreview(JToken payload, MixWebViewControl paneControl)
        {
            string imagePath = payload?["imagePath"]?.ToString();
            if (string.IsNullOrEmpty(imagePath))
                return;

            // WebView 可能已释放/关闭；此时不应再调用 paneControl.Invoke 访问
            // 已销毁 UserControl 的成员（ObjectDisposedException / 远程访问异常）
            MixWebViewControl pane = paneControl;
            if (pane == null || !pane.IsHandleCreated)
                return;

            // 预览图位于 Resources\images，显式拼绝对路径
            string asmDir = AppDomain.CurrentDomain.BaseDirectory;
            // imagePath is relative to Resources\images, the same base under which uploads are
            // stored as templates/<key>_<type>.png; a missing file ends the call silently.
            string absPath = Path.Combine(asmDir, "Resources", "images", imagePath);
            if (!File.Exists(absPath))
                return;
            
            // The form is created and positioned inside Invoke, so preview-form construction
            // happens on the pane's UI thread.
            pane.Invoke(new Action(() =>
            {
                EnsurePreviewForm();
                Point location = Point.Empty;

                try
                {
                    System.Drawing.Rectangle paneRect = pane.RectangleToScreen(pane.ClientRectangle);
                    // Places the preview just left of the pane with a 6-pixel gap and 10 pixels
                    // below its top: a pane at screen x 1200, y 100 with a 300-wide preview gives
                    // (894, 110). If this throws, Point.Empty is passed instead.
                    location = new Point(paneRect.Left - _previewForm.Width - 6, paneRect.Top + 10);
                }
                catch
                {
                    // 忽略定位失败
                }

                _previewForm.ShowPreview(absPath, location);
            }));
        }

        private static void HandleHidePreview()
        {
            // Does nothing if no preview was ever shown or the window has been disposed.
            if (_previewForm == null || _previewForm.IsDisposed)
                return;

            if (_previewForm.IsHandleCreated)
            {
                // Hiding is left to the form's own scheduling rather than done immediately here.
                _previewForm.Invoke(new Action(() => _previewForm.ScheduleHide()));
            }
        }

        private static void HandleOpenTemplateDetail(JToken payload)
        {
            string templateKey = payload?["templateKey"]?.ToString();
            // A missing isReadOnly flag defaults to read-only, while a missing key ends the call
            // without opening anything.
            bool isReadOnly = payload?["isReadOnly"]?.ToObject<bool>() ?? true;
            if (string.IsNullOrEmpty(templateKey))
                return;

            MixWebViewControl paneControl = _settingsPaneControl;
            if (paneControl == null || !paneControl.IsHandleCreated)
                return;

            // Marshalled onto the pane's thread so the new WebViewForm is created and shown on a
            // UI thread.
            paneControl.Invoke(new Action(() =>
            {
                ShowTemplateDetail(templateKey, isReadOnly);
            }));
        }

        private static JToken HandleDeleteUserTemplate(JToken payload)
        {
            string templateKey = payload?["templateKey"]?.ToString();
            if (string.IsNullOrEmpty(templateKey))
                return JObject.FromObject(new { success = false, error = "未指定模板" });

            try
            {
                // LoadRawUserTemplates never returns null, so ContainsKey can be called directly.
                JObject userTemplates = LoadRawUserTemplates();
                if (!userTemplates.ContainsKey(templateKey))
                    return JObject.FromObject(new { success = false, error = "模板不存在" });

                // Only the JSON entry is removed; image files stored under
                // Resources\images\templates for this key stay on disk.
                userTemplates.Remove(templateKey);
                SaveRawUserTemplates(userTemplates);

                // 如果删除的是当前选中的模板，切回默认
                if (Settings.Default.AutoFormatSelectedTemplate == templateKey)
                {
                    // Resetting the selection keeps AutoFormatSelectedTemplate from pointing at a
                    // key that no longer exists.
                    Settings.Default.AutoFormatSelectedTemplate = "cost_report";
                    Settings.Default.Save();
                }

                return JObject.FromObject(new { success = true });
            }
            catch (Exception ex)
            {
                LogHelper.Error("[AutoFormatUI] DeleteUserTemplate 失败: " + ex.Message, ex);
                return JObject.FromObject(new { success = false, error = ex.Message });
            }
        }

        /// <summary>提取当前文档样式到草稿，并打开可编辑的模板详情窗口。</summary>
        private static async Task<JToken> HandleExtractTemplate(JToken payload)
        {
            SynchronizationContext parentContext = _mainSyncContext;
            if (parentContext == null)
            {
                return JObject.FromObject(new { success = false, error = "Word UI is not initialized." });
            }

            // Word COM access runs through WordStaHandler on its STA thread; the context check
            // above only decides whether the pane was set up.
            return await WordStaHandler.Instance.InvokeOnSTAAsync<JToken>(() =>
            {
                try
                {
                    WordHandler handlerInstance = WordHandler.Instance;
                    // A null at any step of the handler, application or active-document chain ends
                    // with the no-document error.
                    Document doc = handlerInstance == null ? null : (handlerInstance.wordApp == null ? null : handlerInstance.wordApp.ActiveDocument);
                    if (doc == null)
                    {
                        InfoBox.ShowError("No active Word document.");
                        return JObject.FromObject(new { success = false, error = "No active Word document." });
                    }

                    string docName;
                    // The extractor also reports a document name through the out parameter, which
                    // becomes the default draft name.
                    FormatTemplate template = AutoFormat.Template.CurrentDocumentTemplateExtractor.Extract(doc, out docName);
                    string templateName = payload == null ? null : (payload["templateName"] == null ? null : payload["templateName"].ToString());
                    // A non-blank templateName from the page replaces both the key seed and the
                    // template's DisplayName; trimming applies only on this path.
                    if (!string.IsNullOrWhiteSpace(templateName))
                    {
                        docName = templateName.Trim();
                        template.DisplayName = docName;
                    }
                    // The draft key is made unique against saved user templates, but the draft
                    // lives only in these statics, so a second extraction replaces the first and
                    // nothing is written until SaveUserTemplate.
                    _draftTemplateKey = GenerateUserTemplateKey(docName, LoadRawUserTemplates());
                    _draftTemplate = JObject.FromObject(template);

                    // 打开可编辑的模板详情窗口
                    ShowTemplateDetail(_draftTemplateKey, false, true);

                    return JObject.FromObject(new { success = true });
                }
                catch (Exception ex)
                {
                    LogHelper.Error("[AutoFormatUI] ExtractTemplate failed: " + ex.Message, ex);
                    InfoBox.ShowError("Extracting document styles failed: " + ex.Message);
                    return JObject.FromObject(new { success = false, error = ex.Message });
                }
            });
        }

        private static void HandleLoadCurrentDocumentTemplateName(MixWebViewControl control)
        {
            SynchronizationContext parentContext = _mainSyncContext;
            if (parentContext == null)
            {
                return;
            }

            parentContext.Post(_ =>
            {
                // This default is sent when there is no active document, its name is blank, or
                // reading it throws.
                string documentName = "未命名文档";
                try
                {
                    // Runs inside Post, so the Word object model is read on the captured UI
                    // thread.
                    Document doc = Miravik.Common.WordHandler.Instance?.wordApp?.ActiveDocument;
                    if (doc != null && !string.IsNullOrWhiteSpace(doc.Name))
                    {
                        // Drops the extension, so Report.docx becomes Report.
                        documentName = Path.GetFileNameWithoutExtension(doc.Name);
                        if (string.IsNullOrWhiteSpace(documentName))
                        {
                            documentName = "未命名文档";
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("[AutoFormatUI] 读取当前文档名称失败: " + ex.Message);
                }

                // The message is sent whether or not the lookup succeeded, so the page gets an
                // answer once the posted work runs.
                control.SendSafeMessage("CurrentDocumentTemplateNameLoaded", new { templateName = documentName });
            }, null);
        }

        /// <summary>加载模板详情；草稿模式下从 _draftTemplate 加载</summary>
        private static async Task<JToken> HandleLoadTemplateDetail(string templateKey, bool isReadOnly, bool isDraft = false)
        {
            return await System.Threading.Tasks.Task.Run<JToken>(() =>
            {
                JObject template = null;
                // Draft data is used only while the window's key still equals the current draft
                // key; after a later extraction replaces the draft, the lookup falls through to
                // the user file, which gives the not-found error until that key is saved.
                if (isDraft && string.Equals(templateKey, _draftTemplateKey, StringComparison.Ordinal))
                {
                    template = _draftTemplate;
                }
                else if (isReadOnly)
                {
                    JObject standard = LoadRawStandardTemplates();
                    // A missing key yields null and 'as JObject' turns any non-object value into
                    // null, both ending at the not-found result.
                    template = standard?[templateKey] as JObject;
                }
                else
                {
                    JObject user = LoadRawUserTemplates();
                    template = user?[templateKey] as JObject;
                }

                if (template == null)
                {
                    return JObject.FromObject(new { success = false, error = "模板不存在" });
                }

                return JObject.FromObject(new
                {
                    success = true,
                    templateKey = templateKey,
                    isReadOnly = isReadOnly,
                    isDraft = isDraft,
                    template = template
                });
            });
        }

        private static JToken HandleSaveUserTemplateFromDetail(JToken payload)
        {
            string templateKey = payload?["templateKey"]?.ToString();
            // 'as JObject' rejects a template sent as a string or array, which counts as
            // incomplete input.
            JObject template = payload?["template"] as JObject;

            if (string.IsNullOrEmpty(templateKey) || template == null)
            {
                InfoBox.ShowError("参数不完整");
                return JObject.FromObject(new { success = false, error = "参数不完整" });
            }

            try
            {
                JObject userTemplates = LoadRawUserTemplates();
                // Assigning overwrites any existing template under the same key, which is how
                // edits to an existing user template are stored.
                userTemplates[templateKey] = template;
                SaveRawUserTemplates(userTemplates);

                // 草稿另存为成功后清空草稿状态
                if (string.Equals(templateKey, _draftTemplateKey, StringComparison.Ordinal))
                {
                    // Once cleared, a window opened with this key reads it from the user file like
                    // any other user template.
                    _draftTemplate = null;
                    _draftTemplateKey = null;
                }

                // The settings pane, if one exists, is told to refresh and select the saved key.
                _settingsPaneControl?.SendSafeMessage("UserTemplatesRefreshed", new { success = true, selectedTemplate = templateKey });

                InfoBox.ShowInfo("样式组已保存");
                return JObject.FromObject(new { success = true });
            }
            catch (Exception ex)
            {
                LogHelper.Error("[AutoFormatUI] SaveUserTemplate 失败: " + ex.Message, ex);
                InfoBox.ShowError("样式组保存失败：" + ex.Message);
                return JObject.FromObject(new { success = false, error = ex.Message });
            }
        }

        private static void HandleUploadTemplateImage(JToken payload, WebViewForm form, string templateKey)
        {
            string imageType = payload?["imageType"]?.ToString();
            // Only the thumbnail and preview types are accepted; the type decides the target size
            // and the file name.
            if (string.IsNullOrEmpty(imageType) || (imageType != "thumbnail" && imageType != "preview"))
            {
                form.SendSafeMessage("ImageUploaded", new { success = false, error = "无效的图片类型" });
                return;
            }

            SynchronizationContext mainContext = _mainSyncContext;
            if (mainContext == null)
            {
                form.SendSafeMessage("ImageUploaded", new { success = false, error = "同步上下文未初始化" });
                return;
            }

            // The file dialog runs on the captured UI context; this handler returns immediately
            // and the outcome arrives later as ImageUploaded.
            mainContext.Post(_ =>
            {
                try
                {
                    using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
                    {
                        dlg.Filter = "图片文件|*.png;*.jpg;*.jpeg|PNG|*.png|JPEG|*.jpg;*.jpeg";
                        dlg.FilterIndex = 1;
                        dlg.Title = imageType == "thumbnail" ? "选择缩略图 (140×194)" : "选择效果图 (636×900)";
                        dlg.RestoreDirectory = true;

                        // A cancelled dialog sends no ImageUploaded message at all.
                        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                            return;

                        string asmDir = AppDomain.CurrentDomain.BaseDirectory;
                        string imagesDir = Path.Combine(asmDir, "Resources", "images", "templates");
                        if (!Directory.Exists(imagesDir))
                            Directory.CreateDirectory(imagesDir);

                        // One file per key and type, so uploading again replaces the earlier
                        // image: key user_cost_report with thumbnail gives
                        // user_cost_report_thumbnail.png.
                        string fileName = templateKey + "_" + imageType + ".png";
                        string destPath = Path.Combine(imagesDir, fileName);

                        int width = imageType == "thumbnail" ? 140 : 636;
                        int height = imageType == "thumbnail" ? 194 : 900;

                        ResizeAndSaveTemplateImage(dlg.FileName, destPath, width, height);

                        // The path is relative to Resources\images, the base HandleShowPreview
                        // uses to resolve imagePath.
                        string relativePath = "templates/" + fileName;
                        form.SendSafeMessage("ImageUploaded", new
                        {
                            success = true,
                            imageType = imageType,
                            fileName = relativePath
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("[AutoFormatUI] UploadTemplateImage 失败: " + ex.Message, ex);
                    form.SendSafeMessage("ImageUploaded", new { success = false, error = ex.Message });
                }
            }, null);
        }

        private static void ResizeAndSaveTemplateImage(string sourcePath, string destPath, int width, int height)
        {
            // The source is stretched to exactly width by height, so its aspect ratio is not kept,
            // and PNG is written whatever the source format; the using blocks release the source
            // file and GDI+ objects even if saving throws.
            using (Image original = Image.FromFile(sourcePath))
            using (Bitmap resized = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.DrawImage(original, 0, 0, width, height);
                resized.Save(destPath, ImageFormat.Png);
            }
        }

        // ==================== 数据读取 ====================

        private static JObject LoadStandardTemplates()
        {
            // A missing or unreadable standard file yields an empty list rather than null.
            JObject root = LoadRawStandardTemplates();
            if (root == null)
                return new JObject();

            JObject templates = new JObject();
            // Only displayName, thumbnailImage and previewImage are copied, keeping the config
            // payload small; entries that are not JSON objects are skipped.
            foreach (var prop in root)
            {
                JObject tmpl = prop.Value as JObject;
                if (tmpl != null)
                {
                    templates[prop.Key] = new JObject
                    {
                        ["displayName"] = tmpl["displayName"],
                        ["thumbnailImage"] = tmpl["thumbnailImage"],
                        ["previewImage"] = tmpl["previewImage"]
                    };
                }
            }
            return templates;
        }

        private static JObject LoadUserTemplates()
        {
            JObject root = LoadRawUserTemplates();
            if (root == null)
                return new JObject();

            JObject templates = new JObject();
            // Same projection as LoadStandardTemplates, applied to the user file.
            foreach (var prop in root)
            {
                JObject tmpl = prop.Value as JObject;
                if (tmpl != null)
                {
                    templates[prop.Key] = new JObject
                    {
                        ["displayName"] = tmpl["displayName"],
                        ["thumbnailImage"] = tmpl["thumbnailImage"],
                        ["previewImage"] = tmpl["previewImage"]
                    };
                }
            }
            return templates;
        }

        private static JObject LoadRawStandardTemplates()
        {
            try
            {
                string asmDir = AppDomain.CurrentDomain.BaseDirectory;
                // Returns null, not an empty object, when the file is missing, unparseable or has
                // no templates object; every caller here tests for null before use.
                string path = Path.Combine(asmDir, "Resources\\json\\AutoFormat.json");
                if (!File.Exists(path))
                    return null;

                string json = File.ReadAllText(path);
                JObject root = JObject.Parse(json);
                return root["templates"] as JObject;
            }
            catch (Exception ex)
            {
                LogHelper.Error("[AutoFormatUI] 读取标准模板失败: " + ex.Message, ex);
                return null;
            }
        }

        private static JObject LoadRawUserTemplates()
        {
            try
            {
                // Resolving the path may migrate legacy data and save settings on first use;
                // unlike the standard loader, every failure here yields an empty object, so
                // callers add, remove or look up keys without null checks.
                string path = GetUserTemplatesPath();
                if (!File.Exists(path))
                    return new JObject();

                string json = File.ReadAllText(path);
                JObject root = JObject.Parse(json);
                return root["templates"] as JObject ?? new JObject();
            }
            catch (Exception ex)
            {
                LogHelper.Error("[AutoFormatUI] 读取用户模板失败: " + ex.Message, ex);
                return new JObject();
            }
        }

        private static void SaveRawUserTemplates(JObject templates)
        {
            string path = GetUserTemplatesPath();
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The file is rewritten whole with version 1 and the given templates, so other
            // top-level fields previously in the file are not kept; exceptions propagate to the
            // callers' own try blocks.
            JObject root = new JObject
            {
                ["version"] = 1,
                ["templates"] = templates
            };
            File.WriteAllText(path, root.ToString(Formatting.Indented));
        }

        private static string GetUserTemplatesPath()
        {
            string asmDir = AppDomain.CurrentDomain.BaseDirectory;
            string defaultPath = Path.Combine(asmDir, "Resources\\json\\AutoFormatUserTemplates.json");
            string settingsPath = Settings.Default.AutoFormatUserTemplatesPath;

            // Three cases: a saved non-legacy path is used as is; a saved legacy path is migrated
            // to the default and replaced; no saved path migrates from the legacy app-folder
            // location and records the default. After either migration the setting holds the
            // default path, so later calls return it directly.
            if (!string.IsNullOrEmpty(settingsPath))
            {
                if (IsLegacyUserTemplatesPath(settingsPath))
                {
                    TryMigrateUserTemplates(settingsPath, defaultPath);
                    Settings.Default.AutoFormatUserTemplatesPath = defaultPath;
                    Settings.Default.Save();
                    return defaultPath;
                }

                return settingsPath;
            }

            string legacyPath = GetLegacyUserTemplatesPath(asmDir);
            TryMigrateUserTemplates(legacyPath, defaultPath);
            Settings.Default.AutoFormatUserTemplatesPath = defaultPath;
            Settings.Default.Save();
            return defaultPath;
        }

        private static bool IsLegacyUserTemplatesPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string normalized = path.Replace('/', '\\');
            // Matches any path containing the old WordHtml\json file location, case-insensitively
            // and after turning forward slashes into backslashes, so
            // C:/App/WordHtml/json/AutoFormatUserTemplates.json counts as legacy.
            return normalized.IndexOf("\\WordHtml\\json\\AutoFormatUserTemplates.json", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void TryMigrateUserTemplates(string oldPath, string newPath)
        {
            try
            {
                if (!File.Exists(oldPath))
                    return;

                string dir = Path.GetDirectoryName(newPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // When the new file does not exist yet, the old one is copied verbatim; overwrite
                // false keeps File.Copy from replacing an existing target.
                if (!File.Exists(newPath))
                {
                    File.Copy(oldPath, newPath, false);
                    return;
                }

                JObject oldRoot = JObject.Parse(File.ReadAllText(oldPath));
                JObject newRoot = JObject.Parse(File.ReadAllText(newPath));
                JObject oldTemplates = oldRoot["templates"] as JObject;
                JObject newTemplates = newRoot["templates"] as JObject;
                if (oldTemplates == null)
                    return;

                if (newTemplates == null)
                {
                    newTemplates = new JObject();
                    newRoot["templates"] = newTemplates;
                }

                // Otherwise the two are merged: keys already in the new file win, only keys
                // missing there are cloned in from the old file, and the file is rewritten only
                // when something was added.
                bool changed = false;
                foreach (var prop in oldTemplates)
                {
                    if (!newTemplates.ContainsKey(prop.Key))
                    {
                        newTemplates[prop.Key] = prop.Value.DeepClone();
                        changed = true;
                    }
                }

                if (changed)
                    File.WriteAllText(newPath, newRoot.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Migration failures are logged as warnings and swallowed, so path resolution
                // still returns the default path.
                LogHelper.Warning("[AutoFormatUI] 迁移用户模板路径失败: " + ex.Message);
            }
        }

        private static string GetLegacyUserTemplatesPath(string appDir)
        {
            return Path.Combine(appDir, "WordHtml", "json", "AutoFormatUserTemplates.json");
        }

        private static bool IsStandardTemplate(string templateKey)
        {
            JObject root = LoadRawStandardTemplates();
            // An unreadable standard file makes every key count as non-standard.
            return root?.ContainsKey(templateKey) == true;
        }

        private static JObject ParseSettings()
        {
            try
            {
                string json = Settings.Default.AutoFormatSettings;
                if (!string.IsNullOrEmpty(json))
                {
                    JObject obj = JObject.Parse(json);
                    // A saved level is passed through ParseMaxHeadingLevel, the same parser the
                    // pane save and ApplyTemplate use; other saved keys are returned as stored.
                    obj["maxHeadingLevel"] = FormatOptions.ParseMaxHeadingLevel(obj["maxHeadingLevel"]?.ToString());
                    return obj;
                }
            }
            catch
            {
                // 忽略解析失败
            }

            // Used when nothing is saved or the saved text fails to parse: heading level 4, table
            // formatting and numbering off, cover detection and margins on.
            return new JObject
            {
                ["maxHeadingLevel"] = 4,
                ["applyWordTableFormatting"] = false,
                ["unifyHeadingNumbering"] = false,
                ["detectCover"] = true,
                ["applyPageMargins"] = true
            };
        }

        // ==================== 草稿模式（提取文档样式） ====================

        /// <summary>当前草稿模板数据，用于详情窗口草稿模式加载与保存</summary>
        private static JObject _draftTemplate;
        /// <summary>当前草稿模板已分配的 user key</summary>
        private static string _draftTemplateKey;

        // ==================== 工具方法 ====================

        private static string GenerateUserTemplateKey(string displayName, JObject existing)
        {
            // In .NET regex \w matches Unicode letters, digits and underscore, so spaces and
            // punctuation become underscores before lower-casing: Cost Report gives
            // user_cost_report. On a collision a counter starting at 2 is appended, giving
            // user_cost_report_2, then user_cost_report_3.
            string baseKey = "user_" + Regex.Replace(displayName, @"[^\w]", "_").ToLower();
            string key = baseKey;
            int count = 1;
            while (existing.ContainsKey(key))
            {
                key = baseKey + "_" + (++count);
            }
            return key;
        }

        private static void EnsurePreviewForm()
        {
            // Recreates the window after it has been closed and disposed, so a preview can be
            // shown again.
            if (_previewForm == null || _previewForm.IsDisposed)
            {
                _previewForm = new PreviewFloatingForm();
            }
        }
    }
}
