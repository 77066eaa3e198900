using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Mix.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Mix
{
    /// <summary>
    /// 我的功能（Word、PPT）：PublishHtml/FastCollection.html 列出收藏的功能，按 KeyID 执行（由宿主决定在哪个线程上执行），或移出收藏。
    /// </summary>
    public static class FastCollectionPage
    {
        public static WebViewUserControl Create(Func<Func<bool>, Task<bool>> runFeature)
        {
            string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PublishHtml", "FastCollection.html");
            var form = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri);
            form.RegisterHandler(async (action, payload, id) =>
            {
                string keyID = payload?["keyID"]?.ToString();
                object response;
                try
                {
                    switch (action)
                    {
                        case "LoadFeatures":
                            List<Feature> features = ReflectionFunction.ReflectionJson_GetAll() ?? new List<Feature>();
                            response = new
                            {
                                success = true,
                                data = features.Select(f => new { keyID = f.KeyID, name = f.name, functionName = f.FunctionName, xml_supertip = f.xml_supertip ?? "", iconBase64 = "" }).ToList(),
                                message = "功能列表加载成功"
                            };
                            break;
                        case "ExecuteFeature":
                            if (string.IsNullOrWhiteSpace(keyID)) throw new ArgumentException("KeyID 不能为空");
                            bool executed = await runFeature(() => ReflectionFunction.InvokeByKeyID(keyID));
                            response = new { success = executed, message = executed ? "功能执行成功" : "功能执行失败" };
                            break;
                        case "DeleteFeature":
                        case "UnfavoriteFeature":
                            if (string.IsNullOrWhiteSpace(keyID)) throw new ArgumentException("KeyID 不能为空");
                            bool removed = ReflectionFunction.ReflectionJson_Delete(keyID);
                            response = new { success = removed, message = removed ? "已移出我的功能" : "未找到该功能" };
                            break;
                        default:
                            throw new ArgumentException("未知操作: " + action);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("我的功能操作失败: " + ex.Message, ex);
                    response = new { success = false, message = ex.Message };
                }
                _ = form.SendSafeMessage(action + "Response", response);
                return JToken.FromObject(response);
            });
            return form;
        }
    }
}
