/*
 * Builds the custom style manager pane and its edit form as web views, and serves the actions
 * their pages send back. ShowCustomStyleManagerTaskPane creates the edit form first, then a web
 * user control whose handler routes each action name to one of the Handle methods; the edit form's
 * handler routes only SaveStyleGroup. Auto-format runs through WordStaHandler inside one custom
 * undo record, with screen updating paused. Delete, rename and save all read and rewrite the same
 * AutoFormatCustomParams.json under the application base directory, and saving under a changed
 * name first renames the entry, then overwrites it with the converted frontend data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using Microsoft.Office.Interop.Word;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Components
{
    public class CustomStyleManagerTaskPaneHelper
    {
        /// <summary>
        /// Returns the pane control, or null if the edit form could not be built or setup throws;
        /// errors are only logged. The edit form built here is the instance shown later by the
        /// OpenCustomStyleEditDialog action.
        /// </summary>
        public static UserControl ShowCustomStyleManagerTaskPane(object styleGroupsData)
        {
            //先初始化用于显示排版参数的Form
            WebViewForm customStyleFrom = InitialCustomStyleEdit();
            // Without the edit form the OpenCustomStyleEditDialog action would have nothing to
            // show, so the pane is not built at all.
            if (customStyleFrom == null)
            {
                return null;
            }
            try
            {
                //自定义样式管理面板
                string directoryPath = AppDomain.CurrentDomain.BaseDirectory;
                string localFilePath = Path.Combine(directoryPath, "WordHtml", "CustomStyleManager.html");
                // The page is addressed as a file URI built from the install folder, so the
                // WordHtml folder must sit beside the executable.
                string url = new Uri(localFilePath).AbsoluteUri;
                Size windowSize = WindowSizeHelper.GetBaseWindowSize(WindowSizeType.Big);
                WebViewForm wordScriptFrom = new WebViewForm(url, WindowSizeType.Big, false, true, true);
                wordScriptFrom.Size = windowSize;
                wordScriptFrom.Text = "自定义排版样式";
                var webFrom = new WebViewUserControl(url);
                // The page sends an action name and a JSON payload; each case awaits a Handle
                // method and returns its JToken, which carries success and message fields. The id
                // argument is not used for routing.
                webFrom.RegisterHandler(async (action, payload, id) =>
                {
                    switch (action)
                    {
                        case "ExecuteAutoFormat":
                            return await HandleExecuteAutoFormat(payload);
                        case "DeleteStyleGroup":
                            return await HandleDeleteStyleGroup(payload);
                        case "RenameStyleGroup":
                            return await HandleRenameStyleGroup(payload);
                        case "ShowStyleDetails":
                            return await HandleShowStyleDetails(payload);
                        case "SaveStyleGroup":
                            return await HandleSaveStyleGroup(payload);
                        case "OpenCustomStyleEditDialog":
                            // Shows the edit form captured at the start modally; it returns null
                            // and no success flag. Because that form hides instead of closing, it
                            // can be opened again on later calls.
                            customStyleFrom.ShowDialog();
                            return null;
                        default:
                            // Any action name not listed above raises an exception inside the
                            // handler rather than returning a failure object.
                            throw new Exception("未知操作: " + action);
                    }
                });
                // Once the page is ready, the style group data is pushed into it as a global
                // variable; a null argument leaves window.styleGroupsData undefined.
                webFrom.AddOnReadyActionAsync(async (web) =>
                {
                    // 发送数据到前端保存
                    if (styleGroupsData != null)
                    {
                        // The serialized JSON is written straight into the script text as a
                        // JavaScript object literal, so the page reads it without any further
                        // parsing.
                        string jsonData = JsonConvert.SerializeObject(styleGroupsData);
                        await web.ExecuteScriptAsync($"window.styleGroupsData = {jsonData};");
                    }
                });
                webFrom.SetOnClosingCallback((webview) =>
                {
                });
                return webFrom;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                LogHelper.Error(ex.StackTrace);
            }
            return null;
        }

        //显示参数详情Form
        private static WebViewForm InitialCustomStyleEdit()
        {
            //自定义样式管理面板
            WebViewForm CustomStyleEdit = null;
            try
            {
                string directoryPath = AppDomain.CurrentDomain.BaseDirectory;
                string localFilePath = Path.Combine(directoryPath, "WordHtml", "CustomStyleEdit.html");
                string url = new Uri(localFilePath).AbsoluteUri;
                Size windowSize = WindowSizeHelper.GetBaseWindowSize(WindowSizeType.Big);
                // Unlike the pane, this is a standalone form window whose second flag is true; its
                // only page action is SaveStyleGroup.
                CustomStyleEdit = new WebViewForm(url, WindowSizeType.Big, true, true, true);
                CustomStyleEdit.Size = windowSize;
                CustomStyleEdit.Text = "样式参数详情页面";
                CustomStyleEdit.RegisterHandler(async (action, payload, id) =>
                {
                    switch (action)
                    {
                        case "SaveStyleGroup":
                            return await HandleSaveStyleGroup(payload);
                        default:
                            throw new Exception("未知操作: " + action);
                    }
                });
                CustomStyleEdit.AddOnReadyActionAsync(async (web) =>
                {
                });
                CustomStyleEdit.SetOnClosingCallback((webview) =>
                {
                });
                // 重写关闭事件，阻止真正关闭，只是隐藏
                CustomStyleEdit.FormClosing += (s, e) =>
                {
                    // Only a close the user starts is cancelled and turned into Hide, so the same
                    // instance can be shown again; closes for other reasons, such as the
                    // application exiting, go ahead.
                    if (e.CloseReason == CloseReason.UserClosing)
                    {
                        e.Cancel = true;  // 阻止真正关闭
                        CustomStyleEdit.Hide(); // 仅隐藏窗口
                    }
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                LogHelper.Error(ex.StackTrace);
            }
            return CustomStyleEdit;
        }

        // 执行自动排版的处理方法
        private static async Task<JToken> HandleExecuteAutoFormat(JToken payload)
        {
            try
            {
                // 使用 WordStaHandler 在STA线程池中执行Word操作
                return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    string templateName = payload.Value<string>("templateName");
                    bool isCustom = payload.Value<bool>("isCustom");
                    // A missing or null maxLevels falls back to 7; the same value is passed to
                    // both parsing and styling.
                    int max = payload.Value<int?>("maxLevels") ?? 7;

                    var wordApp = WordStaHandler.Instance.GetApplication();
                    // The null-conditional covers a missing application; a null ActiveDocument
                    // takes the same branch.
                    var doc = wordApp?.ActiveDocument;
                    if (doc == null)
                    {
                        InfoBox.ShowError("未检测到活动文档。");
                        return JToken.FromObject(new { success = false, message = "未检测到活动文档。" });
                    }
                    // Any protection type other than wdNoProtection stops the run before anything
                    // in the document is touched.
                    if (doc.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                    {
                        InfoBox.ShowWarning("文档受保护，无法执行自动排版。");
                        return JToken.FromObject(new { success = false, message = "文档受保护，无法执行自动排版。" });
                    }

                    // 提取文档段落结构

                    var (paragraphs, imageParaCount, paraList) = AutoFormatHandler.ParseParagraphsFromWord(doc, max);
                    if (paragraphs == null || paragraphs.Count == 0)
                    {
                        InfoBox.ShowWarning("文档内容为空，无法进行排版。");
                        return JToken.FromObject(new { success = false, message = "文档内容为空，无法进行排版。" });
                    }

                    // 获取 Application 和 Undo 记录
                    var app = wordApp;
                    // StartCustomRecord groups all the edits that follow into one undo step named
                    // 自动排版, so a single Undo reverses the whole format.
                    Microsoft.Office.Interop.Word.UndoRecord undoRecord = app.UndoRecord;
                    bool undoRecordStarted = false;
                    // Defaults to true so that, if reading ScreenUpdating fails, screen updating
                    // is switched back on in the finally block.
                    bool originalScreenUpdating = true;

                    // Each setup step has its own empty catch, so failing to read the screen
                    // state, start the undo record or pause updates does not stop the formatting.
                    try
                    {
                        // 保存原始屏幕更新状态
                        try
                        {
                            originalScreenUpdating = app.ScreenUpdating;
                        }
                        catch { }
                        // 开始自定义撤销记录
                        try
                        {
                            undoRecord.StartCustomRecord("自动排版");
                            // The flag is set only after StartCustomRecord returns, so
                            // EndCustomRecord is never called for a record that was not opened.
                            undoRecordStarted = true;
                        }
                        catch { }
                        // 暂停屏幕更新（性能优化）
                        try
                        {
                            app.ScreenUpdating = false;
                        }
                        catch { }
                        AutoFormatHandler.ApplyGlobalAndParagraphStyles(doc, paragraphs, templateName, isCustom, max, imageParaCount, paraList);
                    }
                    finally
                    {
                        // 恢复屏幕更新
                        try
                        {
                            app.ScreenUpdating = originalScreenUpdating;
                        }
                        catch { }
                        // 结束撤销记录
                        if (undoRecordStarted)
                        {
                            try
                            {
                                undoRecord.EndCustomRecord();
                            }
                            catch { }
                        }
                    }

                    // The success message is shown here, on the STA thread, before the result
                    // returns to the page.
                    InfoBox.ShowInfo("排版完成");
                    return JToken.FromObject(new { success = true, message = "排版完成" });
                });
            }
            catch (Exception ex)
            {
                InfoBox.ShowError("排版失败：" + ex.Message);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        // deleteStyleGroup方法 - 从JSON文件中删除自定义样式组
        private static async Task<JToken> HandleDeleteStyleGroup(JToken payload)
        {
            try
            {
                string styleName = payload.Value<string>("styleName");

                // 读取原始JSON文件
                string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "json", "AutoFormatCustomParams.json");
                if (!File.Exists(jsonPath))
                {
                    InfoBox.ShowError("未找到自定义样式组配置文件");
                    return JToken.FromObject(new { success = false, message = "未找到自定义样式组配置文件" });
                }

                string originalContent = File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
                // The file must hold a JSON object whose top-level keys are the style group names;
                // other content fails to parse and lands in the catch below.
                JObject customParams = JObject.Parse(originalContent);

                // 检查样式组是否存在
                if (customParams[styleName] == null)
                {
                    InfoBox.ShowError("样式组不存在");
                    return JToken.FromObject(new { success = false, message = "样式组不存在" });
                }

                // 删除指定样式组
                customParams.Remove(styleName);

                // 保存回JSON文件
                string updatedContent = customParams.ToString(Formatting.Indented);
                // The file is rewritten as a whole in indented UTF-8, so the remaining groups keep
                // their order and only the deleted key is gone.
                File.WriteAllText(jsonPath, updatedContent, System.Text.Encoding.UTF8);
                InfoBox.ShowInfo("删除成功");
                return JToken.FromObject(new { success = true, message = "删除成功" });
            }
            catch (Exception ex)
            {
                InfoBox.ShowError("删除失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "删除失败: " + ex.Message });
            }
        }

        //ShowStyleDetails方法 - 显示样式参数详情
        private static async Task<JToken> HandleShowStyleDetails(JToken payload)
        {
            try
            {
                string styleName = payload.Value<string>("styleName");

                // LoadParams runs before the preset dictionary is read below.
                AutoFormatHandler.LoadParams();

                AutoFormatHandler.TemplateParams templateParams = null;
                bool isCustom = false;

                if (AutoFormatHandler._presetTemplates.ContainsKey(styleName))
                {
                    templateParams = AutoFormatHandler._presetTemplates[styleName];
                    isCustom = false;
                }
                else
                {
                    var customTemplates = AutoFormatHandler.GetCustomTemplates();
                    if (customTemplates.ContainsKey(styleName))
                    {
                        templateParams = customTemplates[styleName];
                        isCustom = true;
                    }
                }

                // Null here means the name matched neither set, so no form is created.
                if (templateParams == null)
                {
                    InfoBox.ShowError("样式组不存在");
                    return JToken.FromObject(new { success = false, message = "样式组不存在" });
                }

                //显示编辑界面
                var CustomStyleEdit = InitialCustomStyleEdit();
                if (CustomStyleEdit != null)
                {
                    // The script runs once the new form's page is ready, and calls
                    // loadStyleGroupData only if the page defines it. styleName goes in as a JSON
                    // string literal, and isCustom is lowered, so True becomes the JavaScript
                    // literal true.
                    CustomStyleEdit.AddOnReadyActionAsync(async (web) =>
                    {
                        await web.ExecuteScriptAsync($@"
                            if (window.loadStyleGroupData) {{
                                window.loadStyleGroupData({{
                                    styleName: {JsonConvert.SerializeObject(styleName)},
                                    isCustom: {isCustom.ToString().ToLower()},
                                    templateData: {JsonConvert.SerializeObject(templateParams)}
                                }});
                            }}
                        ");
                    });
                    // Show opens this form modeless, unlike the modal ShowDialog used for the
                    // pane's own edit form.
                    CustomStyleEdit.Show();
                    return JToken.FromObject(new { success = true, message = "已打开参数详情" });
                }
                else
                {
                    InfoBox.ShowError("无法打开详情页面");
                    return JToken.FromObject(new { success = false, message = "无法打开详情页面" });
                }
            }
            catch (Exception ex)
            {
                InfoBox.ShowError("打开参数详情失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "打开参数详情失败: " + ex.Message });
            }
        }

        // SaveStyleGroup方法 - 保存样式组
        private static async Task<JToken> HandleSaveStyleGroup(JToken payload)
        {
            try
            {
                string styleName = payload.Value<string>("styleName");
                string originalStyleName = payload.Value<string>("originalStyleName");

                bool isCustom = payload.Value<bool>("isCustom");
                JToken templateData = payload["templateData"];

                // 验证参数
                if (string.IsNullOrWhiteSpace(styleName))
                {
                    InfoBox.ShowWarning("样式组名称不能为空");
                    return JToken.FromObject(new { success = false, message = "样式组名称不能为空" });
                }

                if (isCustom)
                {
                    // 转换数据格式并保存
                    AutoFormatHandler.TemplateParams templateParams = ConvertFrontendDataToTemplateParams(templateData);

                    // 处理重命名逻辑
                    if (!string.IsNullOrEmpty(originalStyleName) && originalStyleName != styleName)
                    {
                        // 先重命名（使用 announceOnSuccess: false 避免显示提示信息）
                        var renameResult = await HandleRenameStyleGroup(JToken.FromObject(new { oldName = originalStyleName, newName = styleName }), false);
                        if (!renameResult.Value<bool>("success"))
                        {
                            return renameResult; // 重命名失败，直接返回
                        }
                    }

                    // 保存自定义样式组
                    SaveCustomStyleGroupToJson(styleName, templateParams);

                    // Uses the same test as the rename branch, so the rename wording appears only
                    // when a rename actually happened.
                    string message = !string.IsNullOrEmpty(originalStyleName) && originalStyleName != styleName
                        ? $"已重命名并保存自定义样式组：{originalStyleName} → {styleName}"
                        : $"已保存自定义样式组：{styleName}";

                    InfoBox.ShowInfo(message);

                    return JToken.FromObject(new { success = true, message = message });
                }
                else
                {
                    InfoBox.ShowWarning("预设样式组不允许修改");
                    return JToken.FromObject(new { success = false, message = "预设样式组不允许修改" });
                }
            }
            catch (Exception ex)
            {
                InfoBox.ShowError("保存失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "保存失败: " + ex.Message });
            }
        }

        // renameStyleGroup方法 - 重命名样式组
        private static async Task<JToken> HandleRenameStyleGroup(JToken payload, bool announceOnSuccess = true)
        {
            try
            {
                string oldName = payload.Value<string>("oldName");
                string newName = payload.Value<string>("newName");

                if (string.IsNullOrWhiteSpace(newName))
                {
                    InfoBox.ShowWarning("新名称不能为空");
                    return JToken.FromObject(new { success = false, message = "新名称不能为空" });
                }

                // The check is an ordinal string comparison, so names that differ only in letter
                // case go on to the existence checks.
                if (oldName == newName)
                {
                    InfoBox.ShowWarning("新名称与原名称相同");
                    return JToken.FromObject(new { success = false, message = "新名称与原名称相同" });
                }

                // 读取原始JSON文件
                string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "json", "AutoFormatCustomParams.json");
                if (!File.Exists(jsonPath))
                {
                    InfoBox.ShowError("未找到自定义样式组配置文件");
                    return JToken.FromObject(new { success = false, message = "未找到自定义样式组配置文件" });
                }

                string originalContent = File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
                JObject customParams = JObject.Parse(originalContent);

                // 检查原样式组是否存在
                if (customParams[oldName] == null)
                {
                    InfoBox.ShowError("原样式组不存在");
                    return JToken.FromObject(new { success = false, message = "原样式组不存在" });
                }

                // 检查新名称是否已存在
                if (customParams[newName] != null)
                {
                    InfoBox.ShowWarning("新名称已存在");
                    return JToken.FromObject(new { success = false, message = "新名称已存在" });
                }

                // 保持原有的顺序：遍历所有属性，替换匹配的键名
                var orderedProperties = customParams.Properties().ToList();
                var newCustomParams = new JObject();

                foreach (var property in orderedProperties)
                {
                    if (property.Name == oldName)
                    {
                        // 替换为新名称，但在相同位置
                        newCustomParams.Add(newName, property.Value);
                    }
                    else
                    {
                        // 保持其他属性不变
                        newCustomParams.Add(property.Name, property.Value);
                    }
                }

                // 保存回JSON文件（保持JSON的格式化）
                string updatedContent = newCustomParams.ToString(Formatting.Indented);
                File.WriteAllText(jsonPath, updatedContent, System.Text.Encoding.UTF8);

                // The success result is returned either way; only the message box depends on the
                // flag.
                if (announceOnSuccess)
                {
                    InfoBox.ShowInfo("重命名成功");
                }
                return JToken.FromObject(new { success = true, message = "重命名成功" });
            }
            catch (Exception ex)
            {
                InfoBox.ShowError("重命名失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "重命名失败: " + ex.Message });
            }
        }

        // 转换前端数据格式到TemplateParams
        private static AutoFormatHandler.TemplateParams ConvertFrontendDataToTemplateParams(JToken templateData)
        {
            try
            {
                var templateParams = new AutoFormatHandler.TemplateParams();

                // 转换全局设置
                if (templateData["globalSettings"] != null)
                {
                    var globalData = templateData["globalSettings"];
                    // Margins, header and footer distances are copied as doubles in centimetres,
                    // as their names end in CM; they are not range-checked here.
                    templateParams.globalSettings = new AutoFormatHandler.GlobalSettings
                    {
                        topMarginCM = globalData.Value<double>("topMarginCM"),
                        bottomMarginCM = globalData.Value<double>("bottomMarginCM"),
                        leftMarginCM = globalData.Value<double>("leftMarginCM"),
                        rightMarginCM = globalData.Value<double>("rightMarginCM"),
                        headerCM = globalData.Value<double>("headerCM"),
                        footerCM = globalData.Value<double>("footerCM"),
                        showHeader = globalData.Value<bool>("showHeader"),
                        showFooter = globalData.Value<bool>("showFooter"),
                        showPageNumber = globalData.Value<bool>("showPageNumber"),
                        pageNumber = new AutoFormatHandler.PageNumberSetting
                        {
                            position = globalData["pageNumber"].Value<string>("position"),
                            format = globalData["pageNumber"].Value<string>("format")
                        }
                    };
                }

                // 转换段落样式
                templateParams.styles = new Dictionary<string, AutoFormatHandler.ParagraphStyleParam>();
                if (templateData["styles"] != null)
                {
                    // styles must be a JSON object keyed by style name; each child is cast to
                    // JProperty, and children of any other shape make the cast fail.
                    foreach (var styleProperty in templateData["styles"])
                    {
                        var styleProp = (JProperty)styleProperty;
                        string styleName = styleProp.Name;
                        var styleData = styleProp.Value;

                        // Assigning by key means a repeated style name keeps the last entry. Font
                        // name and size pass through the clamps below; the other values are copied
                        // as they come.
                        templateParams.styles[styleName] = new AutoFormatHandler.ParagraphStyleParam
                        {
                            FontName = GetValidFontName(styleData.Value<string>("FontName")),
                            FontSize = GetValidFontSize(styleData.Value<float>("FontSize")),
                            FontColor = styleData.Value<string>("FontColor"),
                            Bold = IsBold(styleData.Value<bool>("Bold") ? -1 : 0),
                            Italic = IsItalic(styleData.Value<bool>("Italic") ? -1 : 0),
                            Alignment = styleData.Value<string>("Alignment"),
                            FirstLineIndentChars = styleData.Value<float>("FirstLineIndentChars"),
                            SpaceBefore = styleData.Value<float>("SpaceBefore"),
                            SpaceAfter = styleData.Value<float>("SpaceAfter"),
                            LineSpacing = styleData.Value<float>("LineSpacing"),
                            LineSpacingRule = styleData.Value<string>("LineSpacingRule")
                        };
                    }
                }

                return templateParams;
            }
            catch (Exception ex)
            {
                throw new Exception($"数据转换失败: {ex.Message}");
            }
        }

        // 保存自定义样式组到JSON文件
        private static void SaveCustomStyleGroupToJson(string customName, AutoFormatHandler.TemplateParams templateParams)
        {
            try
            {
                string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "json", "AutoFormatCustomParams.json");

                JObject customParams;
                if (File.Exists(jsonPath))
                {
                    string existingContent = File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
                    customParams = JObject.Parse(existingContent);
                }
                else
                {
                    customParams = new JObject();
                }

                // 添加或更新样式组
                customParams[customName] = JToken.FromObject(templateParams);

                string updatedContent = customParams.ToString(Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(jsonPath, updatedContent, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception($"保存自定义样式组失败: {ex.Message}");
            }
        }

        // 获取合法字体名称
        private static string GetValidFontName(string fontName)
        {
            if (string.IsNullOrWhiteSpace(fontName)) return "宋体";
            return fontName.Trim();
        }

        // 获取合法字号
        private static float GetValidFontSize(float fontSize)
        {
            if (fontSize <= 0) return 12;
            if (fontSize > 100) return 100;
            return fontSize;
        }
        // 判断是否加粗
        private static bool IsBold(int boldValue) => boldValue == -1;
        
        // 判断是否倾斜
        private static bool IsItalic(int italicValue) => italicValue == -1;
    }
}
