/*
 * Opens a window that hosts a local HTML page in WebView2 and serves that page two kinds of
 * requests: the full materials tree and the details of one node. Both are read from
 * EngineeringMaterialsTitlesManager. ShowEngineeringMaterialsForm creates the form, registers the
 * request handler, adds ready and closing callbacks, and schedules a delayed notice, all before
 * Show is called. Every answer goes back twice: as the handler's return value and as a separately
 * named push message. The string argument is never a page address; it is only mined for an initial
 * search key that is sent once the page is ready.
 */
using System;
using Miravik.Common;
using MelraTec.Common;
using Miravik.Mix;
using Miravik.Model;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace MelraTec.Controls
{
    /// <summary>
    /// 工程资料库公共方法类
    /// 封装所有对话框创建、事件处理和公共逻辑
    /// </summary>
    public class EngineeringMaterials
    {
        /// <summary>
        /// 显示工程资料窗体
        /// </summary>
        public static void ShowEngineeringMaterialsForm(string url)
        {
            // Despite the parameter name, the argument only supplies the initial key; the page
            // loaded is always the bundled EngineeringMaterials.html.
            var form = CreateEngineeringMaterialsForm(url);
            RegisterMessageHandlers(form);
            RegisterPageEvents(form);
            StartAsyncTasks(form);

            form.Show();
        }

       private static WebViewForm CreateEngineeringMaterialsForm(string key)
       {
           // The page path is built from the application base directory, so the CostHtml folder
           // must sit beside the executable.
           var url = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CostHtml", "EngineeringMaterials.html");
           // For example, "  MoreData- steel " yields "steel", while a key with no known prefix is
           // kept as-is after trimming.
           var initialKey = ExtractInitialKey(key);

           var form = new WebViewForm(url, WindowSizeType.Size80_80, false, true, true)
           {
               Text = "易造价工程资料库"
           };

           // 使用标准JS工具包启用Iframe监听
           form.AddOnReadyActionAsync(async webView =>
           {
               // The key message is sent only when the extracted key is non-blank, so opening
               // without a key sends nothing extra here.
               if (!string.IsNullOrWhiteSpace(initialKey))
               {
                   form.SendSafeMessage("InitializeWithKey", new { key = initialKey });
               }

               // The header and footer names are handed to the toolkit's default iframe listener
               // once the WebView is ready.
               await WebViewJsToolkit.SetupDefaultIframeListenerAsync(webView, new List<string>
               {
                   "header", "footer"
               });
           });

           return form;
       }

        private static string ExtractInitialKey(string key)
        {
            // A null, empty or whitespace-only key yields an empty string, which suppresses the
            // InitializeWithKey message.
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            var trimmedKey = key.Trim();
            // Prefixes are matched case-insensitively and the first match wins, so
            // "engineeringmaterials-Concrete" yields "Concrete".
            foreach (var prefix in new[] { "EngineeringMaterials-", "MoreData-" })
            {
                if (trimmedKey.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // A key that is exactly a prefix, such as "MoreData-", yields an empty string
                    // instead of calling Substring past the end.
                    return trimmedKey.Length > prefix.Length
                        ? trimmedKey.Substring(prefix.Length).Trim()
                        : string.Empty;
                }
            }

            return trimmedKey;
        }

        /// <summary>
        /// 注册消息处理器
        /// 直接在这里处理前端请求，无需外部类
        /// </summary>
        private static void RegisterMessageHandlers(WebViewForm form)
        {
            // 统一消息处理入口
            form.RegisterHandler(async (action, payload, id) =>
            {
                // An unknown action makes HandleWebMessage throw, so the exception leaves this
                // handler before any push message is sent.
                var result = await HandleWebMessage(action, payload, id);

                // 根据操作类型发送专门的响应消息（避免循环）
                if (action == "GetEngineeringMaterialsTree")
                {
                    // The same result object is pushed under a response-specific name and also
                    // returned to the requester, so the page can consume either one.
                    form.SendSafeMessage("EngineeringMaterialsTreeResponse", result);
                }
                else if (action == "GetNodeContent")
                {
                    form.SendSafeMessage("NodeContentResponse", result);
                }

                return result;
            });
        }

        /// <summary>
        /// 统一消息处理入口
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> HandleWebMessage(string action, JToken payload, string id)
        {
            // Only two actions are recognised; any other action throws instead of returning an
            // error object.
            switch (action)
            {
                case "GetEngineeringMaterialsTree":
                    return await HandleGetEngineeringMaterialsTree(payload);

                case "GetNodeContent":
                    return await HandleGetNodeContent(payload);

                default:
                    throw new Exception($"未知操作: {action}");
            }
        }

        /// <summary>
        /// 处理获取工程资料树形结构
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> HandleGetEngineeringMaterialsTree(JToken payload)
        {
            try
            {
                // The tree is fetched again on every request, so the page always sees whatever the
                // manager currently returns.
                var treeData = await EngineeringMaterialsTitlesManager.GetEngineeringMaterialsTreeAsync();

                // 转换为前端需要的格式
                var frontendTree = ConvertTreeToFrontendFormat(treeData);

                // The logged count covers top-level nodes only, not descendants.
                LogHelper.Info($"成功加载工程资料树形结构，共 {treeData.Count} 个顶级节点");

                return JToken.FromObject(new
                {
                    success = true,
                    tree = frontendTree
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载工程资料树形结构失败: {ex.Message}", ex);
                // Failures are turned into a success=false object carrying the exception message,
                // so the page gets a reply instead of an exception.
                return JToken.FromObject(new
                {
                    success = false,
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// 处理获取节点内容
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> HandleGetNodeContent(JToken payload)
        {
            try
            {
                // A null payload makes this indexer throw; the catch below turns that into a
                // success=false reply.
                var nodeId = payload["nodeId"]?.ToString();
                var nodeUrl = payload["nodeUrl"]?.ToString();

                // A missing or empty nodeId is rejected before the tree is loaded.
                if (string.IsNullOrEmpty(nodeId))
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        error = "节点ID不能为空"
                    });
                }

                // 查找节点
                var treeData = await EngineeringMaterialsTitlesManager.GetEngineeringMaterialsTreeAsync();
                // The whole tree is reloaded and then searched by id, so each node lookup costs
                // one full tree fetch.
                var node = EngineeringMaterialsTitlesManager.FindNodeById(treeData, nodeId);

                if (node == null)
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        error = "找不到指定节点"
                    });
                }

                // 如果是叶子节点且有URL，返回URL
                if (!string.IsNullOrEmpty(node.url))
                {
                    return JToken.FromObject(new
                    {
                        success = true,
                        isLeaf = true,
                        url = node.url,
                        name = node.name,
                        remark = node.remark
                    });
                }
                // 如果是中间节点，返回节点信息
                else
                {
                    // Non-leaf nodes report hasChildren, so the page can decide whether to expand
                    // them.
                    return JToken.FromObject(new
                    {
                        success = true,
                        isLeaf = false,
                        name = node.name,
                        remark = node.remark,
                        hasChildren = node.hasChildren
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取节点内容失败: {ex.Message}", ex);
                return JToken.FromObject(new
                {
                    success = false,
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// 转换后端树形结构为前端需要的格式
        /// </summary>
        private static List<object> ConvertTreeToFrontendFormat(List<EngineeringMaterialsTitlesManager.MaterialsNode> treeData)
        {
            // The method recurses into each node's children and keeps sibling order, giving a
            // plain anonymous-object copy of the whole tree for JSON serialisation.
            var frontendTree = new List<object>();

            foreach (var node in treeData)
            {
                var frontendNode = new
                {
                    id = node.id,
                    parentId = node.parentId,
                    name = node.name,
                    url = node.url,
                    remark = node.remark,
                    hasChildren = node.hasChildren,
                    children = ConvertTreeToFrontendFormat(node.children)
                };

                frontendTree.Add(frontendNode);
            }

            return frontendTree;
        }

        /// <summary>
        /// 注册页面事件处理
        /// </summary>
        private static void RegisterPageEvents(WebViewForm form)
        {
            // The ready callback sends the initial notice; the closing callback stops media in the
            // page.
            RegisterOnReadyAction(form);
            RegisterOnClosingAction(form);
        }

        /// <summary>
        /// 注册页面就绪处理
        /// </summary>
        private static void RegisterOnReadyAction(WebViewForm form)
        {
            form.AddOnReadyActionAsync(async web =>
            {
                await SendInitialMessage(form);
            });
        }

        /// <summary>
        /// 注册页面关闭处理
        /// </summary>
        private static void RegisterOnClosingAction(WebViewForm form)
        {
            // The media stop task is discarded rather than awaited, so closing is not held up
            // waiting for it.
            form.SetOnClosingCallback(webview =>
            {
                // 异步停止媒体播放，不阻塞UI
                _ = WebViewJsToolkit.StopAllMediaAsync(webview);
            });
        }

        /// <summary>
        /// 发送初始消息
        /// </summary>
        private static async System.Threading.Tasks.Task SendInitialMessage(WebViewForm form)
        {
            // There is no await in this method, so the message is sent synchronously on whatever
            // thread runs the ready callback.
            form.SendSafeMessage("NotifyMessage", new { msg = "异步初始化发送的消息" });
        }

        /// <summary>
        /// 启动异步任务
        /// </summary>
        private static void StartAsyncTasks(WebViewForm form)
        {
            // The delay runs on a thread-pool thread and its task is discarded, so the notice
            // arrives about five seconds after the form is shown and any exception it raises goes
            // unobserved.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(5000);
                await SendDelayedMessage(form);
            });
        }

        /// <summary>
        /// 发送延迟消息
        /// </summary>
        private static async System.Threading.Tasks.Task SendDelayedMessage(WebViewForm form)
        {
            // Invoke marshals the send onto the form's UI thread, because this method is reached
            // from the thread-pool task.
            form.Invoke(new Action(() =>
            {
                form.SendSafeMessage("NotifyMessage", new { msg = "来自宿主的新消息！" });
            }));
        }
    }
} 
