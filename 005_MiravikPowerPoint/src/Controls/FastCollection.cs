using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// PPT快速收藏工具（我的功能）
    /// 提供收藏功能的增删执行，功能通过 ReflectionFunction 按 KeyID 调用 RFunction
    /// 使用统一的 HTML 管理页面（PublishHtml/FastCollection.html）
    /// </summary>
    internal class FastCollection
    {
        /// <summary>
        /// Holds the last created control; each call to GetFastCollection replaces it.
        /// </summary>
        private static WebViewUserControl _currentForm;

        /// <summary>
        /// 获取我的功能工具窗口（使用统一的 HTML 管理页面）
        /// </summary>
        internal static UserControl GetFastCollection()
        {
            try
            {
                string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "FastCollection.html");
                // The page is addressed as a file URI, built from the base directory, so it loads
                // regardless of the current directory.
                string filePath = new Uri(htmlPath).AbsoluteUri;

                WebViewUserControl form = new WebViewUserControl(filePath);
                _currentForm = form;

                // 注册消息处理器
                form.RegisterHandler(async (action, payload, id) =>
                {
                    try
                    {
                        return await HandleWebMessage(action, payload, id, form);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"我的功能操作失败: {ex.Message}", ex);
                        form.SendSafeMessage(
                            "FastCollectionResponse",
                            new
                            {
                                success = false,
                                message = ex.Message
                            });
                        // Returning the failure instead of rethrowing keeps the handler's reply
                        // well-formed.
                        return Newtonsoft.Json.Linq.JToken.FromObject(new { success = false, message = ex.Message });
                    }
                });

                return form;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建我的功能工具失败: {ex.Message}", ex);
                InfoBox.ShowError($"创建我的功能工具失败：{ex.Message}");
                // Returns null on failure after telling the user, so callers must handle a null
                // control.
                return null;
            }
        }

        /// <summary>
        /// 处理 Web 消息
        /// </summary>
        private static async Task<Newtonsoft.Json.Linq.JToken> HandleWebMessage(string action, Newtonsoft.Json.Linq.JToken payload, string id, WebViewUserControl form)
        {
            // Unknown actions throw here and are answered by the catch in the registered handler.
            switch (action)
            {
                case "LoadFeatures":
                    return await HandleLoadFeatures(payload, form);
                case "ExecuteFeature":
                    return await HandleExecuteFeature(payload, form);
                case "DeleteFeature":
                    return await HandleDeleteFeature(payload, form);
                case "UnfavoriteFeature":
                    return await HandleUnfavoriteFeature(payload, form);
                default:
                    throw new Exception($"未知操作: {action}");
            }
        }

        /// <summary>
        /// 加载功能列表
        /// </summary>
        private static async Task<Newtonsoft.Json.Linq.JToken> HandleLoadFeatures(Newtonsoft.Json.Linq.JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== LoadFeatures 开始处理 ===");

                // 从 ReflectionJson 获取所有功能
                List<Feature> features = ReflectionFunction.ReflectionJson_GetAll();

                // 转换为前端需要的格式，并转换图标为 base64
                var featureList = new List<dynamic>();
                // A null feature list yields an empty list with success = true rather than an
                // error.
                if (features != null)
                {
                    foreach (var f in features)
                    {
                        // A missing or failed icon gives an empty string, so one bad icon does not
                        // stop the list from loading.
                        string iconBase64 = GetIconBase64(f.KeyID);

                        featureList.Add(new
                        {
                            keyID = f.KeyID,
                            name = f.name,
                            functionName = f.FunctionName,
                            xml_supertip = f.xml_supertip ?? "",
                            iconBase64 = iconBase64
                        });
                    }
                }

                var response = new
                {
                    success = true,
                    data = featureList,
                    message = "功能列表加载成功"
                };

                form.SendSafeMessage("LoadFeaturesResponse", response);

                return Newtonsoft.Json.Linq.JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载功能列表失败: {ex.Message}", ex);
                var response = new
                {
                    success = false,
                    data = new List<object>(),
                    message = $"加载功能列表失败: {ex.Message}"
                };

                form.SendSafeMessage("LoadFeaturesResponse", response);
                return Newtonsoft.Json.Linq.JToken.FromObject(response);
            }
        }

        /// <summary>
        /// 转换图标为 base64 格式
        /// </summary>
        private static string GetIconBase64(string keyID)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(keyID))
                {
                    return "";
                }

                // 从 ResourceImages 获取图标
                Bitmap bitmap = ResourceImages.Instance.GetImage(keyID, ".png");
                if (bitmap == null)
                {
                    LogHelper.Warning($"未找到KeyID为 {keyID} 的图标");
                    return "";
                }

                // The bitmap is disposed after encoding, so each call relies on GetImage handing
                // back an image that can be disposed here.
                using (bitmap)
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                    byte[] bytes = memoryStream.ToArray();
                    string base64 = Convert.ToBase64String(bytes);

                    // 返回带 data URI 格式的 base64 字符串
                    return $"data:image/png;base64,{base64}";
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取图标Base64失败 (KeyID: {keyID}): {ex.Message}", ex);
                return "";
            }
        }

        /// <summary>
        /// 执行功能
        /// </summary>
        private static async Task<Newtonsoft.Json.Linq.JToken> HandleExecuteFeature(Newtonsoft.Json.Linq.JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info($"=== ExecuteFeature 开始处理 ===");

                string keyID = payload?["keyID"]?.ToString();

                if (string.IsNullOrWhiteSpace(keyID))
                {
                    throw new Exception("KeyID 不能为空");
                }

                // The feature runs on the PowerPoint STA thread because it drives PowerPoint; a
                // false return is reported as a failed run, not as an exception.
                bool success = await RunOnPptStaAsync(() => ReflectionFunction.InvokeByKeyID(keyID));

                var response = new
                {
                    success = success,
                    message = success ? "功能执行成功" : "功能执行失败"
                };

                form.SendSafeMessage("ExecuteFeatureResponse", response);

                return Newtonsoft.Json.Linq.JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行功能失败: {ex.Message}", ex);
                var response = new
                {
                    success = false,
                    message = $"执行功能失败: {ex.Message}"
                };

                form.SendSafeMessage("ExecuteFeatureResponse", response);
                return Newtonsoft.Json.Linq.JToken.FromObject(response);
            }
        }

        /// <summary>
        /// 删除功能
        /// </summary>
        private static async Task<Newtonsoft.Json.Linq.JToken> HandleDeleteFeature(Newtonsoft.Json.Linq.JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info($"=== DeleteFeature 开始处理 ===");

                string keyID = payload?["keyID"]?.ToString();

                if (string.IsNullOrWhiteSpace(keyID))
                {
                    throw new Exception("KeyID 不能为空");
                }

                // Deleting and unfavoriting both remove the entry through the same call; they
                // differ only in the response name and the message text.
                bool success = ReflectionFunction.ReflectionJson_Delete(keyID);

                var response = new
                {
                    success = success,
                    message = success ? "删除成功" : "删除失败，未找到该功能"
                };

                form.SendSafeMessage("DeleteFeatureResponse", response);

                return Newtonsoft.Json.Linq.JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"删除功能失败: {ex.Message}", ex);
                var response = new
                {
                    success = false,
                    message = $"删除功能失败: {ex.Message}"
                };

                form.SendSafeMessage("DeleteFeatureResponse", response);
                return Newtonsoft.Json.Linq.JToken.FromObject(response);
            }
        }

        /// <summary>
        /// 取消收藏功能
        /// </summary>
        private static async Task<Newtonsoft.Json.Linq.JToken> HandleUnfavoriteFeature(Newtonsoft.Json.Linq.JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info($"=== UnfavoriteFeature 开始处理 ===");

                string keyID = payload?["keyID"]?.ToString();

                if (string.IsNullOrWhiteSpace(keyID))
                {
                    throw new Exception("KeyID 不能为空");
                }

                bool success = ReflectionFunction.ReflectionJson_Delete(keyID);

                var response = new
                {
                    success = success,
                    message = success ? "已取消收藏" : "取消收藏失败，未找到该功能"
                };

                form.SendSafeMessage("UnfavoriteFeatureResponse", response);

                return Newtonsoft.Json.Linq.JToken.FromObject(response);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"取消收藏失败: {ex.Message}", ex);
                var response = new
                {
                    success = false,
                    message = $"取消收藏失败: {ex.Message}"
                };

                form.SendSafeMessage("UnfavoriteFeatureResponse", response);
                return Newtonsoft.Json.Linq.JToken.FromObject(response);
            }
        }

        /// <summary>
        /// Runs the function through the PowerPoint STA handler, which runs it inline when already
        /// on its thread and marshals it there otherwise.
        /// </summary>
        private static Task<T> RunOnPptStaAsync<T>(Func<T> action)
        {
            if (action == null) throw new ArgumentNullException("action");

            return PptStaHandler.Instance.InvokeOnSTAAsync(action);
        }
    }
}
