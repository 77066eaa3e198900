/*
 * Shows a single web-view window for a local HTML page and answers three requests from that page:
 * extract style parameters from the active Word document, list the names of custom style groups,
 * and save a new custom style group. The static form field keeps one window alive. Calling again
 * reuses that window and asks the page to reload its data. Document access runs through
 * WordStaHandler on its STA thread. Each handler returns a JSON object with a success flag and
 * either data or an error text, and most handlers also show a message box.
 */
using Miravik.Common;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.Model;
using Miravik.Word;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Miravik.Word.Components.AutoFormatHandler;

namespace Miravik.Word.Components
{
    public class ExportStyleGroupTaskPaneHelper
    {
        /// <summary>
        /// Holds the one shared window. A null or disposed value means the next call builds a new
        /// form, and the FormClosing handler resets it to null.
        /// </summary>
        private static WebViewForm _exportStyleForm;

        public static WebViewForm ShowExportStyleGroupTaskPane()
        {
            try
            {
                // On the reuse path the window is restored and raised, then the page is asked to
                // re-extract so it reflects whichever document is active now. The script checks
                // that window.app.loadExtractData exists, so it does nothing if the page has not
                // defined it yet.
                if (_exportStyleForm != null && !_exportStyleForm.IsDisposed)
                {
                    _exportStyleForm.Show();
                    _exportStyleForm.WindowState = FormWindowState.Normal;
                    _exportStyleForm.BringToFront();
                    _exportStyleForm.ExecuteScriptAsync("if(window.app && window.app.loadExtractData) { window.app.loadExtractData(); }");
                    return _exportStyleForm;
                }

                // Turns the path under the application base directory into a file URI that the web
                // view can load.
                string exportFilePath = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "ExportStyleGroup.html")).AbsoluteUri;
                Size formSize = WindowSizeHelper.GetBaseWindowSize(WindowSizeType.Medium);
                _exportStyleForm = new WebViewForm(exportFilePath, WindowSizeType.Medium, true, true, true);
                _exportStyleForm.Size = formSize;
                _exportStyleForm.Text = "样式参数提取详情";

                _exportStyleForm.RegisterHandler(async (action, payload, id) =>
                {
                    // Routes requests by action name, and any name other than these three throws.
                    switch (action)
                    {
                        case "GetExtractData":
                            return await HandleGetExtractData(payload);
                        case "GetCustomStyleGroups":
                            return await HandleGetCustomStyleGroups(payload);
                        case "SaveStyleGroup":
                            return await HandleSaveStyleGroup(payload);
                        default:
                            throw new Exception("未知操作: " + action);
                    }
                });

                _exportStyleForm.AddOnReadyActionAsync(async web => { await System.Threading.Tasks.Task.CompletedTask; });
                _exportStyleForm.SetOnClosingCallback(webview => { });
                // Clearing the field on close makes the next call build a fresh form instead of
                // showing one that is being torn down.
                _exportStyleForm.FormClosing += (s, e) => { _exportStyleForm = null; };

                return _exportStyleForm;
            }
            catch (Exception ex)
            {
                // Any failure while building the form is logged, and the method returns null, so
                // callers must handle a null form.
                LogHelper.Error(ex.Message);
                LogHelper.Error(ex.StackTrace);
            }
            return null;
        }

        private static async Task<JToken> HandleGetExtractData(JToken payload)
        {
            try
            {
                // All Word COM access happens inside this delegate, which runs on the Word STA
                // thread, and the JSON built here becomes the handler's result.
                return await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    var wordApp = WordStaHandler.Instance.GetApplication();
                    var doc = wordApp?.ActiveDocument;

                    if (doc == null)
                    {
                        InfoBox.ShowError("未检测到活动文档。");
                        return JToken.FromObject(new { success = false, error = "未检测到活动文档。" });
                    }

                    var templateParams = ExportStyleGroup.ExtractStyleGroupFromDocument(doc);

                    if (templateParams == null)
                    {
                        InfoBox.ShowError("提取样式组失败，请检查文档内容。");
                        return JToken.FromObject(new { success = false, error = "提取样式组失败，请检查文档内容。" });
                    }

                    var result = new List<object>();
                    // Fixes both which styles are sent and their order. Extracted styles whose
                    // names are not listed here are dropped, and listed names that are absent are
                    // skipped. For example, if extraction yields only 正文 and 标题 1, the data holds
                    // two entries: 标题 1 first, then 正文.
                    var styleOrder = new[] { "标题", "副标题", "标题 1", "标题 2", "标题 3", "标题 4", "标题 5", "标题 6", "标题 7", "正文" };

                    foreach (var styleName in styleOrder)
                    {
                        if (templateParams.styles.ContainsKey(styleName))
                        {
                            result.Add(new
                            {
                                name = styleName,
                                values = templateParams.styles[styleName]
                            });
                        }
                    }

                    return JToken.FromObject(new
                    {
                        success = true,
                        data = result,
                        globalSettings = templateParams.globalSettings
                    });
                });
            }
            catch (Exception ex)
            {
                // Exceptions from the STA call or the extraction land here and are reported as
                // success false with the exception message.
                InfoBox.ShowError("提取样式组失败：" + ex.Message);
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }

        private static async Task<JToken> HandleGetCustomStyleGroups(JToken payload)
        {
            try
            {
                // Only the dictionary keys, meaning the group names, are sent to the page and not
                // the group contents. The method has no await, so it completes synchronously.
                var customStyleGroups = GetCustomTemplates();
                var styleNames = customStyleGroups.Keys.ToList();
                return JToken.FromObject(new
                {
                    success = true,
                    data = styleNames
                });
            }
            catch (Exception ex)
            {
                return JToken.FromObject(new
                {
                    success = false,
                    error = ex.Message
                });
            }
        }

        private static async Task<JToken> HandleSaveStyleGroup(JToken payload)
        {
            try
            {
                string styleName = payload.Value<string>("styleName");
                bool isCustom = payload.Value<bool>("isCustom");
                var templateData = payload["templateData"];

                // The name is checked before anything else, so a blank or whitespace-only name is
                // rejected without reading the existing groups.
                if (string.IsNullOrWhiteSpace(styleName))
                {
                    InfoBox.ShowWarning("样式组名称不能为空");
                    return JToken.FromObject(new
                    {
                        success = false,
                        error = "样式组名称不能为空"
                    });
                }

                if (isCustom)
                {
                    var customStyleGroups = GetCustomTemplates();
                    // Existing names are rejected rather than overwritten, so saving only ever
                    // adds a new group.
                    if (customStyleGroups.ContainsKey(styleName))
                    {
                        InfoBox.ShowWarning("已存在样式组：" + styleName);
                        return JToken.FromObject(new
                        {
                            success = false,
                            error = "已存在样式组"
                        });
                    }

                    // The page's data is converted to template parameters first, and only then
                    // written to JSON under the given name. A conversion failure therefore writes
                    // nothing and is reported by the catch below.
                    var templateParams = StyleTuningHelper.ConvertFrontendDataToTemplateParams(templateData);
                    StyleTuningHelper.SaveCustomStyleGroupToJson(styleName, templateParams);
                    InfoBox.ShowInfo("已保存自定义样式组：" + styleName);
                    return JToken.FromObject(new
                    {
                        success = true,
                        message = "已保存自定义样式组：" + styleName
                    });
                }
                else
                {
                    // Saves not marked as custom are always refused.
                    InfoBox.ShowWarning("预设样式组不允许修改");
                    return JToken.FromObject(new
                    {
                        success = false,
                        error = "预设样式组不允许修改"
                    });
                }
            }
            catch (Exception ex)
            {
                InfoBox.ShowError("保存失败: " + ex.Message);
                return JToken.FromObject(new
                {
                    success = false,
                    error = "保存失败: " + ex.Message
                });
            }
        }
    }
}
