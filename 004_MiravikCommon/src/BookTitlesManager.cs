/*
 * Returns the list of title entries, each a JSON object with a "key" field, by merging a local
 * cache file under Resources/data/books with a remote copy on the configured domain. Remote
 * entries whose key is not already present are appended. The file is rewritten only when it did
 * not exist or something was added. When AuthorizationHeaderProvider is unset or returns a blank
 * value for the URL, the remote fetch is skipped and only the local list is returned.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Security;
using Newtonsoft.Json.Linq;

namespace Miravik.Common
{
    //种类对比：用户种类与系统种类的对应关系,主要作为造价智能统计与设置智能统计界面数据的基础
    public class BookTitlesManager
    {
        private static readonly string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string jsonPath = Path.Combine(appDirectory, "Resources", "data", "books", "BookTitles.json");
        /// <summary>
        /// Receives the request URL and returns the whole Authorization header value; only the
        /// setter is public.
        /// </summary>
        public static Func<string, string> AuthorizationHeaderProvider { private get; set; }
        /// <summary>
        /// 获取种类对比列表
        /// 主要用于造价智能统计
        /// </summary>
        /// <returns>返回种类对比</returns>
        public static JArray GetBooks()
        {
            JArray books = new JArray();
            bool isChanged = false;

            if (File.Exists(jsonPath))
            {
                // The local file is read before the try block, so a malformed or unreadable local
                // file throws to the caller instead of being logged.
                books = JArray.Parse(File.ReadAllText(jsonPath));
            }

            try
            {
                string url = MiravikInfo.Domain.TrimEnd('/') + "/SqliteDB/BaseBookTitles.json";
                string authorizationHeader = AuthorizationHeaderProvider?.Invoke(url);
                if (string.IsNullOrWhiteSpace(authorizationHeader))
                {
                    return books;
                }

                var remoteJson = HttpHelper.Get(
                    url,
                    null,
                    new Dictionary<string, string> { { "Authorization", authorizationHeader } }
                );

                JArray remoteBooks = JArray.Parse(remoteJson);
                // Local entries without a key add null to the set; remote entries without a key
                // are never added.
                var existingKeys = new HashSet<string>(books.Select(b => b["key"]?.ToString()));

                foreach (var remoteBook in remoteBooks)
                {
                    var key = remoteBook["key"]?.ToString();
                    // The set is not updated inside the loop, so two remote entries that share a
                    // new key are both appended.
                    if (!string.IsNullOrEmpty(key) && !existingKeys.Contains(key))
                    {
                        books.Add(remoteBook);
                        isChanged = true;
                    }
                }

                if (!File.Exists(jsonPath) || isChanged)
                {
                    File.WriteAllText(jsonPath, books.ToString());
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("同步远程BookTitles.json失败: " + ex.Message, ex);
                // When a local file exists, the error path still returns books, which may already
                // hold remote entries appended before a failed write.
                if (!File.Exists(jsonPath))
                {
                    return new JArray();
                }
            }

            return books;
        }

    }
}
