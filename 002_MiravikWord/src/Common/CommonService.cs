/*
 * Holds panel configuration as named sections inside one shared JSON object guarded by a lock.
 * Panels load their saved JSON into a section, and readers receive a deep copy that they can
 * change freely.
 */
using System;
using Miravik.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Word.Common
{
    /// <summary>
    /// 面板共用的配置数据：各面板先把自己已保存的配置（JSON 字符串）读入这里，再按节名取用。
    /// </summary>
    public static class CommonService
    {
        private static readonly object Gate = new object();
        private static readonly JObject ConfigData = new JObject();

        /// <summary>
        /// 当前的配置数据；没有读入的节不存在（调用方按节取值时得到 null，使用各自的缺省值）。
        /// </summary>
        public static JObject GetConfigData()
        {
            lock (Gate)
            {
                // The copy is taken under the lock, so a caller never sees a section half-written
                // by another thread and its edits never reach the shared store.
                return (JObject)ConfigData.DeepClone();
            }
        }

        /// <summary>
        /// 把 json 解析后存为节 section；json 为空或不是 JSON 对象时移除该节。
        /// </summary>
        internal static void LoadConfigSection(string section, string json)
        {
            JObject value = null;
            if (!string.IsNullOrWhiteSpace(json))
            {
                try
                {
                    value = JObject.Parse(json);
                }
                catch (Exception ex)
                {
                    LogHelper.Warn($"配置 {section} 不是有效的 JSON，使用默认值: {ex.Message}");
                }
            }

            lock (Gate)
            {
                // Blank JSON and unparsable JSON both leave value null, so either one drops the
                // section and readers fall back to their defaults.
                if (value == null)
                {
                    ConfigData.Remove(section);
                }
                else
                {
                    ConfigData[section] = value;
                }
            }
        }
    }
}
