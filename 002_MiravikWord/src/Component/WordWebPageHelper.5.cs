/*
 * Static handlers for a code-library page, each taking a JObject payload and returning a JToken
 * result object with a success flag and either a message or, for likes, the new like count. Each
 * handler finds a JSON file through GetCodeLibraryFilePath, loads its whole list with
 * ReadJsonFile, changes the list in memory, and writes the whole list back with WriteJsonFile.
 * Deleting and saving work on the personal library file, while liking works on the public library
 * file. Any exception, including one from a null payload, is logged and returned as a failure
 * result instead of being thrown.
 */
using Microsoft.Office.Interop.Word;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Miravik.Common;
using Miravik.Mix.Common;
using Miravik.Word.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.OleDb;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using Word = Microsoft.Office.Interop.Word;
using Miravik.Mix;
using Miravik.Word.Controls.ChineseGovDocs;
using Excel = Microsoft.Office.Interop.Excel;
using Style = Microsoft.Office.Interop.Word.Style;
using Task = System.Threading.Tasks.Task;
using System.Web;
using Newtonsoft.Json;
using System.Speech.Synthesis;
using System.Windows.Forms.VisualStyles;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Vbe.Interop;
using Application = Microsoft.Office.Interop.Word.Application;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Miravik.Word.Component;
using System.Web;
using System.Windows.Forms;
using Newtonsoft.Json;
using Miravik.License;

namespace Miravik.Word.Component
{
    public partial class WordWebPageHelper
    {

        /// <summary>
        /// 从我的代码库中删除代码
        /// </summary>
        /// <param name="payload">包含ID的参数</param>
        /// <returns>操作结果</returns>
        public static JToken DeleteCodeFromMyLibrary(JObject payload)
        {
            try
            {
                // 获取代码ID
                string id = payload["id"]?.ToString();
                // payload["id"]?.ToString() yields null when the key is absent, so this single
                // check rejects both a missing id and an empty one before any file is read.
                if (string.IsNullOrEmpty(id))
                {
                    return JToken.FromObject(new { success = false, message = "ID不能为空" });
                }

                // 读取现有代码库
                string filePath = GetCodeLibraryFilePath("MyCodeLibrary.json");
                var codeItems = ReadJsonFile<MyCodeItem>(filePath);
                
                // 查找并删除对应代码
                var itemToRemove = codeItems.FirstOrDefault(item => item.Id == id);
                // FirstOrDefault picks only the first item with a matching Id, so if the file
                // holds duplicates, one call removes one of them.
                if (itemToRemove != null)
                {
                    codeItems.Remove(itemToRemove);
                    // The file is rewritten only when an item was found; an unknown id leaves it
                    // untouched and returns a failure.
                    WriteJsonFile(filePath, codeItems);
                    
                    LogHelper.WriteLog($"删除我的代码库代码成功: ID {id}");
                    return JToken.FromObject(new { success = true, message = "删除成功" });
                }
                else
                {
                    LogHelper.Warn($"尝试删除不存在的代码: ID {id}");
                    return JToken.FromObject(new { success = false, message = "代码不存在" });
                }
            }
            catch (Exception ex)
            {
                // File read or write errors land here, and the exception text is passed back to
                // the caller inside the message.
                LogHelper.LogError($"删除我的代码库代码失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = "删除失败: " + ex.Message });
            }
        }

        /// <summary>
        /// 为公开代码点赞
        /// </summary>
        /// <param name="payload">包含ID的参数</param>
        /// <returns>操作结果</returns>
        public static JToken LikePublicCode(JObject payload)
        {
            try
            {
                // 获取代码ID
                string id = payload["id"]?.ToString();
                if (string.IsNullOrEmpty(id))
                {
                    return JToken.FromObject(new { success = false, message = "ID不能为空" });
                }

                // 读取现有代码库
                string filePath = GetCodeLibraryFilePath("PublicCodeLibrary.json");
                // Likes are kept in the public library file, not the personal one, so this handler
                // never touches MyCodeLibrary.json.
                var codeItems = ReadJsonFile<PublicCodeItem>(filePath);
                
                // 查找并更新点赞数
                var itemToLike = codeItems.FirstOrDefault(item => item.Id == id);
                if (itemToLike != null)
                {
                    // The count is changed on the object inside the loaded list, so writing that
                    // list saves it; for example, an item at 4 likes becomes 5, and 5 is returned.
                    itemToLike.Likes++;
                    WriteJsonFile(filePath, codeItems);
                    
                    LogHelper.WriteLog($"公开代码点赞成功: ID {id}, 点赞数 {itemToLike.Likes}");
                    // On success the result carries likes instead of message, so callers must read
                    // that field to show the updated count.
                    return JToken.FromObject(new { success = true, likes = itemToLike.Likes });
                }
                else
                {
                    LogHelper.Warn($"尝试点赞不存在的公开代码: ID {id}");
                    return JToken.FromObject(new { success = false, message = "代码不存在" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"点赞公开代码失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = "点赞失败: " + ex.Message });
            }
        }

        /// <summary>
        /// 将公开代码保存到我的代码库
        /// </summary>
        /// <param name="payload">代码信息</param>
        /// <returns>操作结果</returns>
        public static JToken SavePublicCodeToMyLibrary(JObject payload)
        {
            // The new item gets its own Id, "my-" plus the current DateTime ticks, and any id in
            // the payload is ignored. Missing fields get defaults: no title gives 未命名代码, no
            // category gives 未分类, and no version gives 1.0.0.
            try
            {
                // 获取代码信息
                MyCodeItem codeItem = new MyCodeItem
                {
                    Id = "my-" + DateTime.Now.Ticks.ToString(),
                    Title = payload["title"]?.ToString() ?? "未命名代码",
                    Code = payload["code"]?.ToString() ?? "",
                    Description = payload["description"]?.ToString() ?? "",
                    Category = payload["category"]?.ToString() ?? "未分类",
                    Version = payload["version"]?.ToString() ?? "1.0.0",
                    LastModified = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };

                // 读取现有代码库
                string filePath = GetCodeLibraryFilePath("MyCodeLibrary.json");
                var codeItems = ReadJsonFile<MyCodeItem>(filePath);
                
                // 检查是否已存在相同代码
                bool exists = codeItems.Any(item => 
                    item.Title == codeItem.Title && item.Code == codeItem.Code);
                
                // exists is true only when an existing item matches both Title and Code by exact
                // ordinal string comparison. The same title with code that differs by one space is
                // saved as a new entry, and differences in description or category are ignored.
                if (exists)
                {
                    return JToken.FromObject(new { success = false, message = "该代码已存在于您的个人库中。" });
                }
                
                // 添加到个人代码库
                codeItems.Add(codeItem);
                // The new item is appended after all existing entries and the full list replaces
                // the file's contents.
                WriteJsonFile(filePath, codeItems);
                
                LogHelper.WriteLog($"将公开代码保存到我的代码库成功: {codeItem.Title} (ID: {codeItem.Id})");
                return JToken.FromObject(new { success = true, message = "已保存到我的代码库" });
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"保存公开代码到我的代码库失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = "保存失败: " + ex.Message });
            }
        }
    }
}
