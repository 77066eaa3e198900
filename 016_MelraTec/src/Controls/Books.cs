/*
 * Opens a WebView2 window on a local book library page and answers its JavaScript requests from
 * per-book SQLite files kept under Resources/data/books. ShowBooksForm builds the form, attaches
 * one message handler that routes each action through HandleWebMessage to its own handler, and
 * stops media when the window closes. A download request reuses a local file that passes a test
 * query, or fetches the file, keys it with the current user's Salt, and records its path in
 * BookTitles.json. Reads use UserSession.CurrentUser's Salt as the password. If that fails they
 * retry with no password and then set the Salt on the file. A separate public routine removes
 * duplicate nodes from Data/111.json and renumbers them.
 */
using Miravik.License;
using MelraTec.Controls;
using Miravik.Mix;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Model;
using Miravik.Model.Books;
using Miravik.SQLite;
using Microsoft.Web.WebView2.Core;

namespace MelraTec.Controls
{
    /// <summary>
    /// Static-only and without fields, so the only state shared between requests is the files on
    /// disk and UserSession.CurrentUser.
    /// </summary>
    public class Books
    {
        // 显示图书窗口
        public static void ShowBooksForm(string url, UserInfo user)
        {
            // The url argument is treated as a key, and an initial book key is extracted from it
            // inside CreateBooksForm.
            var form = CreateBooksForm(url);
            RegisterMessageHandlers(form);
            RegisterPageEvents(form);
            form.Show();
        }

        private static WebViewForm CreateBooksForm(string key)
        {
            // The page is a local HTML file under the CostHtml folder of the application
            // directory, not the url that was passed in.
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CostHtml", "BookDatabase.html");
            // For example, "BookDatabase-K12" yields "K12" and a bare "K12" is kept as is, while
            // an empty or whitespace argument yields an empty string.
            var initialKey = ExtractInitialKey(key);
            var form = new WebViewForm(filePath, Miravik.Model.WindowSizeType.FiftyPercent, false, true, true);
            form.Text = "易造价书库";
            // An on-ready action is queued only when a key remains, so without one the page opens
            // with no book preselected.
            if (!string.IsNullOrWhiteSpace(initialKey))
            {
                form.AddOnReadyActionAsync(async webView =>
                {
                    // After the ready callback it waits 100 ms, then posts InitializeWithKey with
                    // a payload of the form { key } holding the extracted key.
                    await Task.Delay(100);
                    form.SendSafeMessage("InitializeWithKey", new { key = initialKey });
                });
            }
            return form;
        }

        /// <summary>
        /// Trims first and then tests the prefix case-insensitively: " bookdatabase- K1 " gives
        /// "K1", "BookDatabase-" alone gives an empty string, and text without the prefix is
        /// returned trimmed but otherwise unchanged.
        /// </summary>
        private static string ExtractInitialKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return string.Empty;
            var value = key.Trim();
            if (!value.StartsWith("BookDatabase-", StringComparison.OrdinalIgnoreCase)) return value;
            return value.Length > "BookDatabase-".Length ? value.Substring("BookDatabase-".Length).Trim() : string.Empty;
        }

        private static void RegisterMessageHandlers(WebViewForm form)
        {
            // Every action's result is returned to the caller of the handler. An unknown action
            // throws inside HandleWebMessage before the switch below runs, and the exception
            // leaves this lambda.
            form.RegisterHandler(async (action, payload, id) =>
            {
                var result = await HandleWebMessage(action, payload, id);
                // Some results are also pushed back as named messages: GetBooksData as
                // BooksDataResponse and GoDownload as DownloadResponse, while BookMenuNodeClick
                // and GetBookDetail keep their own names. GetBooksMenuTree is answered only
                // through the return value.
                switch (action)
                {
                    case "GetBooksData":
                        form.SendSafeMessage("BooksDataResponse", result);
                        break;
                    case "GoDownload":
                        form.SendSafeMessage("DownloadResponse", result);
                        break;
                    case "BookMenuNodeClick":
                        form.SendSafeMessage("BookMenuNodeClick", result);
                        break;
                    case "GetBookDetail":
                        form.SendSafeMessage("GetBookDetail", result);
                        break;
                }
                return result;
            });
        }

        private static void RegisterPageEvents(WebViewForm form)
        {
            form.SetOnClosingCallback(webview =>
            {
                // StopAllMediaAsync is called without being awaited, so the close continues
                // without waiting for the media to stop.
                WebViewJsToolkit.StopAllMediaAsync(webview);
            });
        }

        // 处理来自JavaScript的请求
        private static async Task<JToken> HandleWebMessage(string action, JToken payload, string id)
        {
            // Each handler catches its own exceptions and returns an object with success false, so
            // only an unrecognised action ends in an exception here.
            switch (action)
            {
                case "GoDownload":
                    return await HandleGoDownload(payload);
                case "GetBooksData":
                    return await HandleGetBooksData(payload);
                case "GetBooksMenuTree":
                    return await HandleGetBooksMenuTree(payload);
                case "BookMenuNodeClick":
                    return await HandleBookMenuNodeClick(payload);
                case "GetBookDetail":
                    return await HandleGetBookDetail(payload);
                default:
                    throw new Exception("未知操作: " + action);
            }
        }

        // 处理下载请求
        private static async Task<JToken> HandleGoDownload(JToken payload)
        {
            try
            {
                // A field that is missing from the payload becomes null and is passed on as null.
                var bookKey = payload["bookKey"]?.ToString();
                var bookTitle = payload["bookTitle"]?.ToString();
                var httpUrl = payload["httpUrl"]?.ToString();
                var baseFlieUrl = payload["baseFlieUrl"]?.ToString();

                // 检查数据库并下载（如果需要）
                var (success, localPath, message) = await CheckValidateAndDownloadDatabase(bookKey, bookTitle, httpUrl, baseFlieUrl);

                // A success response always sets needDownload to true, even when an existing local
                // file was reused. jsonUpdateSuccess is reported separately, so a success response
                // can still carry false if BookTitles.json was missing or lacked the key.
                if (success)
                {
                    // 更新JSON文件，下载完整URL
                    bool updateSuccess = await UpdateBooksJsonFile(bookKey, localPath);

                    // The message is the book title in title brackets followed by the message from
                    // the check, and baseFlieUrl carries the local path that the page should send
                    // back on later requests.
                    return JToken.FromObject(new
                    {
                        success = true,
                        message = "《" + bookTitle + "》" + message,
                        baseFlieUrl = localPath,
                        jsonUpdateSuccess = updateSuccess,
                        bookKey = bookKey,
                        needDownload = true
                    });
                }
                else
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "《" + bookTitle + "》" + message,
                        bookKey = bookKey
                    });
                }
            }
            catch (Exception ex)
            {
                // The exception path returns the same three fields as an ordinary failure, so the
                // page handles both alike.
                LogHelper.Error("下载书籍失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = false,
                    message = "下载失败: " + ex.Message,
                    bookKey = payload["bookKey"]?.ToString()
                });
            }
        }

        // 处理获取书籍数据
        private static async Task<JToken> HandleGetBooksData(JToken payload)
        {
            try
            {
                // Each book entry is mapped to five fields, and isDownload is normalised to a real
                // boolean through ReadBookBool with a default of false.
                var bookTitles = BookTitlesManager.GetBooks();
                var result = bookTitles.Select(book => new
                {
                    key = book["key"]?.ToString(),
                    title = book["title"]?.ToString(),
                    httpUrl = book["httpUrl"]?.ToString(),
                    baseFlieUrl = book["baseFlieUrl"]?.ToString(),
                    isDownload = ReadBookBool(book["isDownload"], false)
                });
                // The Select is deferred and only runs while FromObject serialises it, which is
                // still inside this try, so a failing entry is caught below.
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载书籍数据失败: " + ex.Message, ex);
                // On failure an empty array is returned instead of an error object, so the page
                // sees the same result as a library with no books.
                return JToken.FromObject(new object[] { });
            }
        }

        private static bool ReadBookBool(JToken token, bool defaultValue)
        {
            // A missing token or a JSON null gives the default, and so does any value that neither
            // parse below accepts.
            if (token == null || token.Type == JTokenType.Null) return defaultValue;
            try
            {
                // Boolean tokens become "True" or "False", which bool.TryParse reads
                // case-insensitively. Numbers and numeric strings go to the integer check: "1"
                // gives true, "0" gives false, and "yes" or "1.5" give the default.
                var raw = Convert.ToString(token, CultureInfo.InvariantCulture);
                bool parsedBool;
                if (bool.TryParse(raw, out parsedBool)) return parsedBool;
                int parsedInt;
                if (int.TryParse(raw, out parsedInt)) return parsedInt != 0;
            }
            catch (Exception ex)
            {
                LogHelper.Info("读取书籍布尔字段失败，使用默认值 " + defaultValue + ": " + ex.Message);
            }
            return defaultValue;
        }

        // 处理获取书籍菜单树
        private static async Task<JToken> HandleGetBooksMenuTree(JToken payload)
        {
            try
            {
                LogHelper.Info("=== 开始获取书籍目录 ===");
                // Same three payload fields as a download request, and httpUrl is only logged
                // here.
                var baseFlieUrl = payload["baseFlieUrl"]?.ToString();
                var bookKey = payload["bookKey"]?.ToString();
                var httpUrl = payload["httpUrl"]?.ToString();

                LogHelper.Info("请求参数: bookKey=" + bookKey + ", baseFlieUrl=" + baseFlieUrl + ", httpUrl=" + httpUrl);

                // The path is baseFlieUrl when given, otherwise the books folder plus bookKey.db.
                // A null result means both were empty, and the file's existence is checked below.
                var dbPath = GetDatabasePath(baseFlieUrl, bookKey);
                LogHelper.Info("数据库路径: " + dbPath);

                if (string.IsNullOrEmpty(dbPath))
                {
                    LogHelper.Error("数据库路径为空");
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "数据库文件路径为空"
                    });
                }

                if (!File.Exists(dbPath))
                {
                    LogHelper.Error("数据库文件不存在: " + dbPath);
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "数据库文件不存在"
                    });
                }

                // 记录数据库文件信息
                var fileInfo = new FileInfo(dbPath);
                LogHelper.Info("数据库文件信息: 大小=" + fileInfo.Length + "字节, 最后修改时间=" + fileInfo.LastWriteTime);

                var password = UserSession.CurrentUser?.Salt ?? "";
                // Only whether the password is set and how long it is are logged, never its value.
                LogHelper.Info("用户密码状态: " + (!string.IsNullOrEmpty(password) ? "已设置(长度=" + password.Length + ")" : "未设置(空)"));
                LogHelper.Info("当前用户: " + (UserSession.CurrentUser != null ? UserSession.CurrentUser.UserName : "null"));

                // 查询数据库
                LogHelper.Info("开始查询数据库...");
                // Goes through the same fallback as every other read, so opening an unkeyed file
                // here can also key it with the Salt as a side effect.
                var (success, classBooks, error) = await QueryDatabaseWithFallback<ClassBooks>(dbPath, password);
                if (!success)
                {
                    LogHelper.Error("查询数据库失败: " + error);
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = error
                    });
                }

                // If the query reports success but returns null, allItems is null and
                // GetTreeChildItems throws at its Where. The catch below turns that into a failure
                // response.
                var allItems = classBooks?.Select(x => new ClassBooksVo
                {
                    KeyID = x.KeyID,
                    ParentID = x.ParentID,
                    Name = x.Name,
                    Remark = x.Remark
                }).ToList();

                LogHelper.Info("查询成功，获取到 " + (allItems?.Count ?? 0) + " 条记录");

                // 生成树形结构
                var treeData = GetTreeChildItems(allItems, "0");
                LogHelper.Info("生成树形结构完成，根节点数量: " + (treeData != null ? treeData.Count() : 0));

                return JToken.FromObject(new
                {
                    success = true,
                    data = treeData
                });
            }
            catch (Exception ex)
            {
                // The message, stack trace and inner exception message are logged separately, but
                // only ex.Message reaches the page.
                LogHelper.Error("加载书籍数据失败: " + ex.Message, ex);
                LogHelper.Error("异常堆栈: " + ex.StackTrace);
                if (ex.InnerException != null)
                {
                    LogHelper.Error("内部异常: " + ex.InnerException.Message);
                }
                return JToken.FromObject(new
                {
                    success = false,
                    message = "加载失败: " + ex.Message
                });
            }
        }

        // 处理书籍菜单节点点击
        private static async Task<JToken> HandleBookMenuNodeClick(JToken payload)
        {
            // Returns one level of the tree at a time: the direct children of the clicked KeyID,
            // each with a flag that says whether it has children of its own.
            var keyID = payload["KeyID"]?.ToString();
            var baseFlieUrl = payload["baseFlieUrl"]?.ToString();
            var bookKey = payload["bookKey"]?.ToString();

            try
            {
                var dbPath = GetDatabasePath(baseFlieUrl, bookKey);
                // A null path and a missing file give the same message, unlike the menu tree
                // handler, which reports them separately.
                if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath))
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "数据库文件不存在"
                    });
                }

                var password = UserSession.CurrentUser?.Salt ?? "";
                // The whole ClassBooks table is read again on every click, and the results are not
                // cached between requests.
                var (success, classBooks, error) = await QueryDatabaseWithFallback<ClassBooks>(dbPath, password);

                if (!success)
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = error
                    });
                }

                var allBooks = classBooks;
                // Uses ordinal string equality. With KeyID "5" the result is the rows whose
                // ParentID is "5", and a child "7" gets HasSubData true if any row has ParentID
                // "7". A null KeyID matches rows whose ParentID is null.
                var filtered = allBooks
                    .Where(x => x.ParentID == keyID)
                    .Select(x => new
                    {
                        KeyID = x.KeyID,
                        ParentID = x.ParentID,
                        Name = x.Name,
                        Remark = x.Remark,
                        HasSubData = allBooks.Any(y => y.ParentID == x.KeyID)
                    })
                    .ToList();

                return JToken.FromObject(new
                {
                    success = true,
                    data = filtered
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("查询书籍节点失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        // 处理获取书籍详情
        private static async Task<JToken> HandleGetBookDetail(JToken payload)
        {
            var keyID = payload["KeyID"]?.ToString();
            var baseFlieUrl = payload["baseFlieUrl"]?.ToString();
            var bookKey = payload["bookKey"]?.ToString();

            try
            {
                var dbPath = GetDatabasePath(baseFlieUrl, bookKey);
                if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath))
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "数据库文件不存在"
                    });
                }

                var password = UserSession.CurrentUser?.Salt ?? "";

                // 加载类别表ID="-100000"记录
                var remarkRecord = SqliteHelper.SelectByProperty<RemarkBooks>(dbPath, "KeyID", "-100000", password);
                var nounRecord = SqliteHelper.SelectByProperty<NounBooks>(dbPath, "KeyID", "-100000", password);
                var purposeRecord = SqliteHelper.SelectByProperty<PurposeBooks>(dbPath, "KeyID", "-100000", password);
                var typeRecord = SqliteHelper.SelectByProperty<TypeBooks>(dbPath, "KeyID", "-100000", password);

                var remarkTitle = remarkRecord.FirstOrDefault()?.Remark ?? "详细说明";
                var nounTitle = nounRecord.FirstOrDefault()?.NounName ?? "名词解释";
                var purposeTitle = purposeRecord.FirstOrDefault()?.PurposeName ?? "主要用途";
                var typeTitle = typeRecord.FirstOrDefault()?.Types ?? "常见类型";

                // 加载详情数据
                var images = SqliteHelper.SelectByProperty<ImageBooks>(dbPath, "KeyID", keyID, password);
                var nouns = SqliteHelper.SelectByProperty<NounBooks>(dbPath, "KeyID", keyID, password);
                var remarks = SqliteHelper.SelectByProperty<RemarkBooks>(dbPath, "KeyID", keyID, password);
                var types = SqliteHelper.SelectByProperty<TypeBooks>(dbPath, "KeyID", keyID, password);
                var purposes = SqliteHelper.SelectByProperty<PurposeBooks>(dbPath, "KeyID", keyID, password);

                // Sections follow a fixed order: remarks, nouns, purposes, types. A section with
                // no rows is left out completely, heading included.
                var sb = new StringBuilder();

                if (remarks != null && remarks.Count > 0)
                {
                    sb.AppendLine("<div class='detail-section-title'>" + remarkTitle + "</div>");
                    // Each section is a heading div, then its values joined with newlines, then a
                    // blank line. Remarks "a" and "b" therefore give the div line, "a\nb" and an
                    // empty line.
                    sb.AppendLine(string.Join("\n", remarks.Select(r => r.Remark)));
                    sb.AppendLine();
                }

                if (nouns != null && nouns.Count > 0)
                {
                    sb.AppendLine("<div class='detail-section-title'>" + nounTitle + "</div>");
                    sb.AppendLine(string.Join("\n", nouns.Select(n => n.NounName)));
                    sb.AppendLine();
                }

                if (purposes != null && purposes.Count > 0)
                {
                    sb.AppendLine("<div class='detail-section-title'>" + purposeTitle + "</div>");
                    sb.AppendLine(string.Join("\n", purposes.Select(p => p.PurposeName)));
                    sb.AppendLine();
                }

                if (types != null && types.Count > 0)
                {
                    sb.AppendLine("<div class='detail-section-title'>" + typeTitle + "</div>");
                    sb.AppendLine(string.Join("\n", types.Select(t => t.Types)));
                    sb.AppendLine();
                }

                // Trim drops the newline after the last section, and content is an empty string
                // when all four tables had no rows for this KeyID.
                var content = sb.ToString().Trim();

                // Each list that comes back null becomes an empty list, so the page always
                // receives arrays. The four titles are sent as well, so the page can build its own
                // layout instead of using content.
                var detail = new
                {
                    content = content,
                    images = images?.Select(i => i.Image).ToList() ?? new List<string>(),
                    nouns = nouns?.Select(n => n.NounName).ToList() ?? new List<string>(),
                    remarks = remarks?.Select(r => r.Remark).ToList() ?? new List<string>(),
                    types = types?.Select(t => t.Types).ToList() ?? new List<string>(),
                    purposes = purposes?.Select(p => p.PurposeName).ToList() ?? new List<string>(),
                    remarkTitle = remarkTitle,
                    nounTitle = nounTitle,
                    purposeTitle = purposeTitle,
                    typeTitle = typeTitle
                };

                return JToken.FromObject(new
                {
                    success = true,
                    data = detail
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("查询书籍详情失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        #region 辅助方法

        // 检查和下载数据库
        private static async Task<(bool success, string localPath, string message)> CheckValidateAndDownloadDatabase(
            string bookKey, string bookTitle, string httpUrl, string baseFlieUrl)
        {
            try
            {
                // The steps are: resolve the local path, test it, and return it if it is usable.
                // Otherwise download a fresh copy, test that copy, and return its path whether or
                // not the test passes.
                LogHelper.Info("=== 检查和下载数据库流程开始 ===");
                LogHelper.Info("参数: bookKey=" + bookKey + ", bookTitle=" + bookTitle + ", httpUrl=" + httpUrl + ", baseFlieUrl=" + baseFlieUrl);

                // 先检查本地数据库是否存在且可用
                var localDbPath = GetLocalDatabasePath(bookKey, baseFlieUrl);

                LogHelper.Info("本地数据库路径: " + localDbPath);

                if (!string.IsNullOrEmpty(localDbPath) && File.Exists(localDbPath))
                {
                    LogHelper.Info("本地数据库文件存在，开始验证");
                    // The test fails whenever no user is logged in or the Salt is empty. In that
                    // case even an existing file is treated as unusable and downloaded again,
                    // which first deletes the old copy.
                    var testResult = await TestDatabaseData(localDbPath);
                    LogHelper.Info($"数据库验证结果: {testResult.success}, 记录数: {testResult.recordCount}");

                    if (testResult.success)
                    {
                        LogHelper.Info("本地数据库验证成功");
                        return (true, localDbPath, "本地数据库验证成功");
                    }
                    else
                    {
                        LogHelper.Warning("本地数据库验证失败: " + testResult.message);
                    }
                }
                else
                {
                    LogHelper.Info("本地数据库文件不存在");
                }

                // 需要下载新数据库
                LogHelper.Info("开始下载数据库文件");
                // A null or empty result covers every failure inside DownloadDatabaseFile: a key
                // that resolves outside the folder, a download error, or failed encryption.
                var downloadResult = await DownloadDatabaseFile(bookKey, bookTitle, httpUrl);
                if (string.IsNullOrEmpty(downloadResult))
                {
                    LogHelper.Error("数据库下载失败");
                    return (false, null, "数据库下载失败");
                }

                LogHelper.Info("数据库下载成功，路径: " + downloadResult);

                // 验证下载的数据库
                LogHelper.Info("验证新下载的数据库");
                // The second test only decides which message is returned. Only a failed download
                // or an exception makes this method report false.
                var finalTestResult = await TestDatabaseData(downloadResult);
                LogHelper.Info($"新数据库验证结果: {finalTestResult.success}, 记录数: {finalTestResult.recordCount}");

                if (finalTestResult.success)
                {
                    LogHelper.Info($"数据库下载并加密完成，包含 {finalTestResult.recordCount} 条记录");
                    return (true, downloadResult, $"数据库下载成功，包含 {finalTestResult.recordCount} 条记录");
                }
                else
                {
                    LogHelper.Warning("新下载的数据库验证失败: " + finalTestResult.message);
                    // 即使验证失败，也返回下载成功，让前端继续尝试打开
                    return (true, downloadResult, "数据库下载成功");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("数据库检查和下载流程失败: " + ex.Message, ex);
                LogHelper.Error("异常堆栈: " + ex.StackTrace);
                return (false, null, "数据库处理失败: " + ex.Message);
            }
        }

        // 查询数据库（支持异常处理）
        private static async Task<(bool success, List<T> data, string error)> QueryDatabaseWithFallback<T>(
            string dbPath, string password)
        {
            // The method contains no await, so it runs synchronously on the caller's thread and
            // hands back an already completed task.
            try
            {
                List<T> result = null;

                // 尝试直接使用密码查询
                try
                {
                    Miravik.Common.LogHelper.Info("尝试使用密码查询数据库");
                    // Any exception here triggers the no-password retry, not only a wrong
                    // password. A missing table, for example, is also retried without a password
                    // before the method reports failure.
                    result = SqliteHelper.SelectAll<T>(dbPath, password);
                    Miravik.Common.LogHelper.Info($"使用密码查询成功，记录数: {result?.Count ?? 0}");
                    return (true, result, "查询成功");
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info("使用密码查询失败: " + ex.Message + "，尝试无密码访问");

                    // 尝试无密码访问
                    try
                    {
                        Miravik.Common.LogHelper.Info("尝试无密码查询数据库");
                        // When the password is already empty, this retry repeats the first attempt
                        // exactly.
                        result = SqliteHelper.SelectAll<T>(dbPath, "");
                        Miravik.Common.LogHelper.Info($"无密码查询成功，记录数: {result?.Count ?? 0}");

                        // 如果成功，尝试给数据库加密
                        if (!string.IsNullOrEmpty(password) && UserSession.CurrentUser != null)
                        {
                            Miravik.Common.LogHelper.Info("开始给旧数据库加密，用户: " + UserSession.CurrentUser.UserName);
                            try
                            {
                                SqliteHelper.SetPassword(dbPath, password);
                                Miravik.Common.LogHelper.Info("旧数据库加密成功");

                                // 重新查询验证
                                var encryptedData = SqliteHelper.SelectAll<T>(dbPath, password);
                                Miravik.Common.LogHelper.Info($"加密验证成功，记录数: {encryptedData?.Count ?? 0}");
                            }
                            catch (Exception encryptEx)
                            {
                                Miravik.Common.LogHelper.Error("给旧数据库加密失败: " + encryptEx.Message, encryptEx);
                            }
                        }

                        return (true, result, "查询成功");
                    }
                    catch (Exception ex2)
                    {
                        Miravik.Common.LogHelper.Error("无密码查询也失败: " + ex2.Message, ex2);
                        // Failure is reported only when both attempts throw, and the message
                        // carries the second exception's text.
                        return (false, null, "数据库无法访问: " + ex2.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("数据库查询失败: " + ex.Message, ex);
                return (false, null, "查询失败: " + ex.Message);
            }
        }

        // 测试数据库数据
        private static async Task<(bool success, int recordCount, string message)> TestDatabaseData(string dbPath)
        {
            try
            {
                // The database is tested only when there is a logged-in user with a non-empty
                // Salt, because the Salt is the password.
                if (UserSession.CurrentUser == null || string.IsNullOrEmpty(UserSession.CurrentUser.Salt))
                {
                    return (false, 0, "用户未登录或Salt为空");
                }

                var password = UserSession.CurrentUser.Salt;
                // Counts as valid when ClassBooks can be read by either route of the fallback. A
                // table with zero rows still counts as success, with a recordCount of 0.
                var (success, classBooks, error) = await QueryDatabaseWithFallback<ClassBooks>(dbPath, password);

                if (success)
                {
                    var recordCount = classBooks?.Count ?? 0;
                    return (true, recordCount, "查询成功，包含 " + recordCount + " 条记录");
                }
                else
                {
                    return (false, 0, error);
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error("数据库数据测试失败: " + ex.Message, ex);
                return (false, 0, "数据库数据测试失败: " + ex.Message);
            }
        }

        // 下载数据库文件
        private static async Task<string> DownloadDatabaseFile(string bookKey, string bookTitle, string httpUrl)
        {
            string localPath = null;
            try
            {
                LogHelper.Info("=== 开始下载数据库: bookKey=" + bookKey + ", bookTitle=" + bookTitle + " ===");

                // 确保目录存在
                var dataBasesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", "books");
                // The folder is created on demand, so the first download works on a fresh install.
                if (!Directory.Exists(dataBasesDir))
                {
                    Directory.CreateDirectory(dataBasesDir);
                    LogHelper.Info("创建数据目录: " + dataBasesDir);
                }

                // 本地文件路径
                var fileName = bookKey + ".db";
                // The file is named after bookKey. A key containing path parts such as "..\x"
                // resolves outside the folder and is rejected before any download or delete
                // happens.
                var candidatePath = Path.Combine(dataBasesDir, fileName);
                if (!IsPathInsideFolder(candidatePath, dataBasesDir))
                {
                    LogHelper.Error("书籍Key无效，目标路径不在数据目录内: " + bookKey);
                    return null;
                }
                // From here on localPath is set, so the catch below knows which file to clean up.
                localPath = Path.GetFullPath(candidatePath);

                // 从 httpUrl 拼接下载 URL
                var downloadUrl = httpUrl + "SqliteDB/" + bookKey + ".db";
                LogHelper.Info("下载URL: " + downloadUrl);
                LogHelper.Info("本地路径: " + localPath);

                // 如果目标文件已存在，先删除
                if (File.Exists(localPath))
                {
                    LogHelper.Info("删除旧数据库文件: " + localPath);
                    File.Delete(localPath);
                }

                // 下载二进制数据库文件
                await HttpHelper.DownloadBinaryFileAsync(downloadUrl, localPath, null);
                LogHelper.Info("数据库文件下载完成，大小: " + new FileInfo(localPath).Length + " 字节");

                // 使用当前用户的 Salt（密码）来加密数据库
                if (UserSession.CurrentUser != null && !string.IsNullOrEmpty(UserSession.CurrentUser.Salt))
                {
                    var userPassword = UserSession.CurrentUser.Salt;
                    LogHelper.Info($"开始加密数据库，用户: {UserSession.CurrentUser.UserName}, 密码长度: {userPassword.Length}");
                    try
                    {
                        SqliteHelper.SetPassword(localPath, userPassword);
                        LogHelper.Info("数据库加密成功");

                        // 验证加密是否成功 - 尝试读取数据
                        var testData = SqliteHelper.SelectAll<ClassBooks>(localPath, userPassword);
                        LogHelper.Info($"加密验证成功，测试查询到 {testData?.Count ?? 0} 条记录");
                    }
                    catch (Exception encryptEx)
                    {
                        LogHelper.Error("数据库加密失败: " + encryptEx.Message, encryptEx);
                        LogHelper.Error("加密异常堆栈: " + encryptEx.StackTrace);
                        // 加密失败，删除数据库文件并返回失败
                        if (File.Exists(localPath))
                        {
                            File.Delete(localPath);
                            LogHelper.Info("已删除加密失败的数据库文件");
                        }
                        return null; // 返回null表示下载失败
                    }
                }
                else
                {
                    LogHelper.Warning("用户未登录或Salt为空，跳过数据库加密");
                }

                return localPath;
            }
            catch (Exception ex)
            {
                LogHelper.Error("下载数据库文件失败: " + ex.Message, ex);
                // The partial file is deleted, and a failure during cleanup is only logged, so the
                // method still returns null.
                if (!string.IsNullOrEmpty(localPath) && File.Exists(localPath))
                {
                    try
                    {
                        File.Delete(localPath);
                        LogHelper.Info("已清理下载失败的文件");
                    }
                    catch (Exception cleanupEx)
                    {
                        LogHelper.Info("清理下载失败的数据库文件失败，继续返回下载失败: " + cleanupEx.Message);
                    }
                }
                return null;
            }
        }

        // 判断路径是否位于指定目录内
        private static bool IsPathInsideFolder(string path, string folder)
        {
            // Both paths are normalised and a single separator is appended to the folder. With
            // folder C:\app\books, C:\app\books\..\x.db resolves to C:\app\x.db and is rejected,
            // and C:\app\books2\a.db is rejected because it does not start with "C:\app\books\".
            // The comparison ignores case.
            var fullPath = Path.GetFullPath(path);
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        // 更新Books.json文件
        private static Task<bool> UpdateBooksJsonFile(string bookKey, string localPath)
        {
            // Runs synchronously and returns a completed task, and every failure is reported as
            // false rather than thrown.
            try
            {
                var exeDir = AppDomain.CurrentDomain.BaseDirectory;
                var jsonPath = Path.Combine(exeDir, "Resources", "data", "books", "BookTitles.json");

                if (!File.Exists(jsonPath))
                {
                    LogHelper.Warning("JSON文件不存在: " + jsonPath);
                    return Task.FromResult(false);
                }

                var jsonContent = File.ReadAllText(jsonPath);
                // The root must be an array. Any other shape fails when indexed by number, and the
                // catch below reports it as false.
                var booksArray = JToken.Parse(jsonContent);

                bool found = false;
                for (int i = 0; i < booksArray.Count(); i++)
                {
                    // Only the first entry whose key matches exactly is changed. Its baseFlieUrl
                    // is set to the local path and isDownload to true, which HandleGetBooksData
                    // later reads through ReadBookBool.
                    if (booksArray[i]["key"]?.ToString() == bookKey)
                    {
                        booksArray[i]["baseFlieUrl"] = localPath;
                        booksArray[i]["isDownload"] = true;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    LogHelper.Warning("在JSON文件中未找到书籍Key: " + bookKey);
                    return Task.FromResult(false);
                }

                var updatedJson = booksArray.ToString(Formatting.Indented);
                // The whole file is rewritten indented, so any other change made to it since it
                // was read is overwritten.
                File.WriteAllText(jsonPath, updatedJson);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                LogHelper.Error("更新JSON文件失败: " + ex.Message, ex);
                return Task.FromResult(false);
            }
        }

        // 获取数据库路径
        private static string GetDatabasePath(string baseFlieUrl, string bookKey)
        {
            // 优先使用已下载的路径
            if (!string.IsNullOrEmpty(baseFlieUrl))
            {
                // Returned without checking that the file exists, so every caller checks
                // File.Exists itself.
                return baseFlieUrl;
            }

            // 否则使用默认路径
            if (!string.IsNullOrEmpty(bookKey))
            {
                // Builds the same default location that DownloadDatabaseFile writes to, namely
                // bookKey.db in the books folder.
                return Path.Combine(Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Resources", "data", "books"),
                    bookKey + ".db"
                );
            }

            // Null only when both inputs are empty, and callers turn that into a failure response.
            return null;
        }

        // 获取本地数据库路径
        private static string GetLocalDatabasePath(string bookKey, string baseFlieUrl)
        {
            // 优先使用已下载的路径
            if (!string.IsNullOrEmpty(baseFlieUrl) && File.Exists(baseFlieUrl))
            {
                return baseFlieUrl;
            }

            // 否则使用默认路径
            var dataBasesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", "books");
            if (!Directory.Exists(dataBasesDir))
            {
                Directory.CreateDirectory(dataBasesDir);
            }

            var fileName = bookKey + ".db";
            return Path.Combine(dataBasesDir, fileName);
        }

        // 递归获取子节点
        private static List<ClassBooksVo> GetTreeChildItems(List<ClassBooksVo> allItems, string parentId)
        {
            // Each call scans the full list for one parent's children, so building the tree from n
            // rows costs about n squared comparisons.
            var children = allItems.Where(item => item.ParentID == parentId).ToList();

            foreach (var child in children)
            {
                var subItems = GetTreeChildItems(allItems, child.KeyID);
                // Every node gets a SubData list, which is empty for a leaf rather than null, and
                // IsSubData is true only for nodes that have children.
                child.SubData = subItems;
                child.IsSubData = subItems.Count > 0;
            }

            // Children keep the order in which the rows came from the table.
            return children;
        }

        #endregion


        /// <summary>
        /// 清理 111.json 中的重复节点
        /// 根据 title+url 去重，合并重复节点数据，自动重建树形结构
        /// </summary>
        public static void CleanDuplicateNodesIn111Json()
        {
            try
            {
                // 获取程序运行目录
                var exeDir = AppDomain.CurrentDomain.BaseDirectory;
                // The input file is only read, and the result goes to a separate 111_cleaned.json
                // in the same Data folder.
                var inputPath = Path.Combine(exeDir, "Data", "111.json");
                var outputPath = Path.Combine(exeDir, "Data", "111_cleaned.json");

                LogHelper.Info("开始清理重复节点...");
                LogHelper.Info("输入文件: " + inputPath);

                // 读取原始数据
                var json = File.ReadAllText(inputPath);
                var rawData = JArray.Parse(json);

                LogHelper.Info($"原始数据总数: {rawData.Count} 条");

                // 使用 title + url 作为key来去重
                var titleUrlMap = new Dictionary<string, List<JToken>>();

                foreach (var item in rawData)
                {
                    // Both parts are trimmed and a missing field counts as empty, so title " A "
                    // with url "u" gives the key "A|u".
                    var title = (item["title"]?.ToString() ?? "").Trim();
                    var url = (item["url"]?.ToString() ?? "").Trim();
                    var key = title + "|" + url;

                    if (!titleUrlMap.ContainsKey(key))
                    {
                        titleUrlMap[key] = new List<JToken>();
                    }
                    titleUrlMap[key].Add(item);
                }

                // 找出重复的 title+url 组合
                var duplicateGroups = titleUrlMap.Values.Count(items => items.Count > 1);
                LogHelper.Info($"发现重复组: {duplicateGroups} 组");

                // 合并最终保留的节点
                var finalItems = new List<JToken>();
                var idMapping = new Dictionary<string, string>(); // oldId -> newId

                // Only the first item of each group is kept with its own fields. The other items
                // contribute only their ids, which all map to the kept id.
                foreach (var group in titleUrlMap.Values)
                {
                    if (group.Count > 1)
                    {
                        // 有重复，合并
                        var keepItem = group[0];
                        finalItems.Add(keepItem);

                        foreach (var item in group)
                        {
                            var oldId = item["id"]?.ToString();
                            var newId = keepItem["id"]?.ToString();
                            idMapping[oldId] = newId;
                        }

                        LogHelper.Info($"合并重复: '{group[0]["title"]}' (保留ID:{keepItem["id"]}, 删除:{string.Join(",", group.Skip(1).Select(i => i["id"]))})");
                    }
                    else
                    {
                        // 唯一，直接保留
                        var item = group[0];
                        finalItems.Add(item);
                        var itemId = item["id"]?.ToString();
                        idMapping[itemId] = itemId;
                    }
                }

                LogHelper.Info($"合并后节点数: {finalItems.Count} 条");

                // 更新所有节点的 parentid 引用
                foreach (var item in finalItems)
                {
                    var parentId = item["parentid"]?.ToString();
                    if (!string.IsNullOrEmpty(parentId) && idMapping.ContainsKey(parentId))
                    {
                        item["parentid"] = idMapping[parentId];
                    }
                }

                // 重新编号：父节点在前，子节点在后
                var reIdMap = new Dictionary<string, string>();
                // Numbering is sequential: roots (parentid "0") first, in list order, then all
                // other nodes. Roots 3 and 5 become 1 and 2, and the next non-root node becomes 3.
                var newIdCounter = 1;

                // 先处理父节点
                var parents = finalItems.Where(node => node["parentid"]?.ToString() == "0").ToList();
                var children = finalItems.Where(node => node["parentid"]?.ToString() != "0").ToList();

                foreach (var parent in parents)
                {
                    var oldId = parent["id"]?.ToString();
                    reIdMap[oldId] = newIdCounter.ToString();
                    newIdCounter++;
                }

                foreach (var child in children)
                {
                    var oldId = child["id"]?.ToString();
                    reIdMap[oldId] = newIdCounter.ToString();
                    newIdCounter++;
                }

                // 应用新旧id映射
                var finalData = new JArray();
                foreach (var item in parents.Concat(children))
                {
                    var oldId = item["id"]?.ToString();
                    var oldParentId = item["parentid"]?.ToString();

                    // Each output node keeps only these seven fields, all as strings. A parentid
                    // that is not in the renumbering map, such as the roots' "0", is kept
                    // unchanged.
                    var newItem = new JObject
                    {
                        ["id"] = reIdMap.ContainsKey(oldId) ? reIdMap[oldId] : oldId,
                        ["parentid"] = reIdMap.ContainsKey(oldParentId) ? reIdMap[oldParentId] : oldParentId,
                        ["title"] = item["title"]?.ToString() ?? "",
                        ["url"] = item["url"]?.ToString() ?? "",
                        ["remark"] = item["remark"]?.ToString() ?? "",
                        ["SourceData1"] = item["SourceData1"]?.ToString() ?? "",
                        ["sourcedata2"] = item["sourcedata2"]?.ToString() ?? ""
                    };

                    finalData.Add(newItem);
                }

                var finalJson = finalData.ToString(Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(outputPath, finalJson);

                // The deleted count is the input count minus the output count, which equals the
                // number of dropped duplicates.
                var result = $"清理完成！\r\n" +
                             $"  - 原始数据: {rawData.Count} 条\r\n" +
                             $"  - 删除重复: {rawData.Count - finalData.Count} 条\r\n" +
                             $"  - 最终保留: {finalData.Count} 条\r\n" +
                             $"  - 已保存到: {outputPath}";

                LogHelper.Info(result);
                // Both success and failure are shown in a message box and logged, and no exception
                // leaves this method.
                MessageBox.Show(result, "清理完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                var result = "清理失败: " + ex.Message;
                Miravik.Common.LogHelper.Error(result, ex);
                MessageBox.Show(result, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
