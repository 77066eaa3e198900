using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.License;
using Miravik.Word.Common;
using Miravik.Word.Data;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using System.Net.Http;

namespace Miravik.Word.Component
{
    public partial class WordWebPageHelper
    {
        #region 日期大写转换器

        /// <summary>
        /// 显示日期大写转换器
        /// </summary>
        public static UserControl DateToUppercaseConverter()
        {
            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "DateToUppercaseConverter.html");
            var form = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri)
            {
                Text = "日期大写转换器"
            };

            InitializeWebPageTheme(form);

            // 注册消息处理器
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "ConvertDate":
                        var convertZeroFormat = (payload["zeroFormat"]?.ToString() ?? "零");
                        var showPreview = payload["showPreview"]?.ToObject<bool>() ?? false;
                        LogHelper.Info($"收到ConvertDate请求，参数：zeroFormat={convertZeroFormat}, showPreview={showPreview}");
                        try
                        {
                            // 如果需要预览，先获取预览数据
                            JToken previewResult = null;
                            if (showPreview)
                            {
                                previewResult = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                                {
                                    return WordEdit.PreviewDateConversion(convertZeroFormat);
                                });
                            }

                            // 执行实际转换 - 使用XML和正则表达式方案（修复显示问题）
                            var result = await WordEdit.ConvertDateToUppercaseNoUiAsync(convertZeroFormat, false, true);
                            if (!(result?["success"]?.Value<bool>() == true))
                            {
                                var failMessage = result?["message"]?.ToString() ?? "转换未完成";
                                InfoBox.ShowError(failMessage);
                                return result;
                            }

                            LogHelper.Info($"执行了日期大写转换操作: 零格式={convertZeroFormat}");
                            InfoBox.ShowInfo(result["message"]?.ToString() ?? "转换完成");

                            // 如果需要预览，将转换后的数据附加到结果中
                            if (showPreview)
                            {
                                var resultWithPreview = new
                                {
                                    success = true,
                                    message = result["message"]?.ToString() ?? "转换完成",
                                    previewData = previewResult?["data"] ?? new JArray()
                                };
                                return JToken.FromObject(resultWithPreview);
                            }

                            return result;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"日期转换失败: {ex.Message}", ex);
                            InfoBox.ShowError("日期转换失败：" + ex.Message);
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = ex.Message
                            });
                        }

                    case "PreviewDateConversion":
                        var previewZeroFormat = (payload["zeroFormat"]?.ToString() ?? "零");
                        LogHelper.Info($"收到PreviewDateConversion请求，参数：zeroFormat={previewZeroFormat}");

                        try
                        {
                            return JToken.FromObject(await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                            {
                                return WordEdit.PreviewDateConversion(previewZeroFormat);
                            }));
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"预览日期转换失败: {ex.Message}", ex);
                            InfoBox.ShowError("预览日期转换失败：" + ex.Message);

                            return JToken.FromObject(new
                            {
                                success = false,
                                message = ex.Message
                            });
                        }

                    default:
                        throw new Exception($"未知操作: {action}");
                }
            });

            return form;
        }

        #endregion

        #region 特殊符号插入器

        /// <summary>
        /// 创建特殊符号插入器
        /// </summary>
        /// <returns>UserControl实例</returns>
        public static UserControl SpecialSymbolsInserter()
        {
            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "SpecialSymbolsInserter.html");
            var form = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri)
            {
                Text = "特殊符号插入器"
            };

            // 注册消息处理器
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "insertSymbol":
                        try
                        {
                            string symbol = payload["symbol"]?.ToString();
                            string category = payload["category"]?.ToString();
                            string insertMode = payload["insertMode"]?.ToString() ?? "replace"; // 默认为替换模式，向后兼容

                            if (string.IsNullOrEmpty(symbol))
                            {
                                return JToken.FromObject(new { success = false, message = "符号不能为空" });
                            }

                            LogHelper.Info($"收到插入符号请求：symbol={symbol}, category={category}, insertMode={insertMode}");

                            bool success = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                            {
                                return WordEdit.InsertSpecialSymbol(symbol, insertMode);
                            });

                            if (success)
                            {
                                LogHelper.Info($"成功插入特殊符号: {symbol}");

                                // 添加到最近使用符号列表
                                try
                                {
                                    UserDataManager.AddRecentSymbol(symbol);
                                    LogHelper.Info($"符号 '{symbol}' 已添加到最近使用列表");
                                }
                                catch (Exception recentEx)
                                {
                                    LogHelper.Error($"添加符号到最近使用失败: {recentEx.Message}", recentEx);
                                }

                                return JToken.FromObject(new
                                {
                                    success = true,
                                    message = $"符号 '{symbol}' 已成功插入",
                                    symbol = symbol,
                                    category = category
                                });
                            }
                            else
                            {
                                return JToken.FromObject(new { success = false, message = "插入符号失败" });
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"插入特殊符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "insertMultipleSymbols":
                        try
                        {
                            var symbols = payload["symbols"]?.ToObject<string[]>();
                            string separator = payload["separator"]?.ToString() ?? "";
                            string insertMode = payload["insertMode"]?.ToString() ?? "replace"; // 默认为替换模式，向后兼容

                            if (symbols == null || symbols.Length == 0)
                            {
                                return JToken.FromObject(new { success = false, message = "符号列表不能为空" });
                            }

                            LogHelper.Info($"收到批量插入符号请求：symbols={string.Join(",", symbols)}, separator='{separator}', insertMode={insertMode}");

                            bool success = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                            {
                                return WordEdit.InsertMultipleSpecialSymbols(symbols, separator, insertMode);
                            });

                            if (success)
                            {
                                LogHelper.Info($"成功批量插入特殊符号: {string.Join(separator, symbols)}");
                                return JToken.FromObject(new
                                {
                                    success = true,
                                    message = $"成功插入 {symbols.Length} 个符号",
                                    symbols = symbols.Length
                                });
                            }
                            else
                            {
                                return JToken.FromObject(new { success = false, message = "批量插入符号失败" });
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"批量插入特殊符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "getSymbolCategories":
                        try
                        {
                            var categories = WordEdit.GetSpecialSymbolCategories();
                            LogHelper.Info("返回特殊符号分类数据");
                            return JToken.FromObject(new { success = true, data = categories });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"获取符号分类失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "searchSymbols":
                        try
                        {
                            string keyword = payload["keyword"]?.ToString();

                            if (string.IsNullOrWhiteSpace(keyword))
                            {
                                return JToken.FromObject(new { success = false, message = "搜索关键词不能为空" });
                            }

                            LogHelper.Info($"收到符号搜索请求：keyword={keyword}");
                            var results = WordEdit.SearchSpecialSymbols(keyword);
                            return JToken.FromObject(new
                            {
                                success = true,
                                results = results,
                                keyword = keyword,
                                count = results.Count
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"搜索特殊符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "addToRecentSymbols":
                        try
                        {
                            string symbol = payload["symbol"]?.ToString();
                            string category = payload["category"]?.ToString();

                            if (string.IsNullOrEmpty(symbol))
                            {
                                return JToken.FromObject(new { success = false, message = "符号不能为空" });
                            }

                            WordEdit.AddToRecentSymbols(symbol, category);
                            var recentSymbols = WordEdit.GetRecentSymbols();

                            LogHelper.Info($"符号 '{symbol}' 已添加到最近使用");
                            return JToken.FromObject(new
                            {
                                success = true,
                                recentSymbols = recentSymbols
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"添加到最近使用符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "getRecentSymbols":
                        try
                        {
                            // 使用UserDataManager获取最近使用符号
                            var recentSymbols = UserDataManager.GetRecentSymbols();
                            LogHelper.Info($"返回最近使用符号数据，共 {recentSymbols.Count} 个符号");

                            return JToken.FromObject(new
                            {
                                success = true,
                                data = recentSymbols,
                                count = recentSymbols.Count
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"获取最近使用符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = ex.Message,
                                data = new string[] { }
                            });
                        }

                    case "clearRecentSymbols":
                        try
                        {
                            UserDataManager.ClearRecentSymbols();
                            LogHelper.Info("最近使用符号列表已清空");
                            return JToken.FromObject(new
                            {
                                success = true,
                                message = "最近使用符号列表已清空"
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"清空最近使用符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = ex.Message
                            });
                        }

                    case "getFavoriteSymbols":
                        try
                        {
                            var favoriteSymbols = UserDataManager.GetFavoriteSymbols();
                            LogHelper.Info($"返回收藏符号数据，共 {favoriteSymbols.Count} 个符号");

                            return JToken.FromObject(new
                            {
                                success = true,
                                data = favoriteSymbols,
                                count = favoriteSymbols.Count
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"获取收藏符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = ex.Message,
                                data = new string[] { }
                            });
                        }

                    case "addFavoriteSymbol":
                        try
                        {
                            string symbol = payload["symbol"]?.ToString();

                            if (string.IsNullOrEmpty(symbol))
                            {
                                return JToken.FromObject(new { success = false, message = "符号不能为空" });
                            }

                            UserDataManager.AddFavoriteSymbol(symbol);
                            LogHelper.Info($"符号 '{symbol}' 已添加到收藏");

                            return JToken.FromObject(new
                            {
                                success = true,
                                message = $"符号 '{symbol}' 已添加到收藏"
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"添加收藏符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "removeFavoriteSymbol":
                        try
                        {
                            string symbol = payload["symbol"]?.ToString();

                            if (string.IsNullOrEmpty(symbol))
                            {
                                return JToken.FromObject(new { success = false, message = "符号不能为空" });
                            }

                            UserDataManager.RemoveFavoriteSymbol(symbol);
                            LogHelper.Info($"符号 '{symbol}' 已从收藏移除");

                            return JToken.FromObject(new
                            {
                                success = true,
                                message = $"符号 '{symbol}' 已从收藏移除"
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"移除收藏符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "clearFavoriteSymbols":
                        try
                        {
                            UserDataManager.ClearFavoriteSymbols();
                            LogHelper.Info("收藏符号列表已清空");
                            return JToken.FromObject(new
                            {
                                success = true,
                                message = "收藏符号列表已清空"
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"清空收藏符号失败: {ex.Message}", ex);
                            return JToken.FromObject(new
                            {
                                success = false,
                                message = ex.Message
                            });
                        }

                    case "isFavoriteSymbol":
                        try
                        {
                            string symbol = payload["symbol"]?.ToString();

                            if (string.IsNullOrEmpty(symbol))
                            {
                                return JToken.FromObject(new { success = false, message = "符号不能为空" });
                            }

                            bool isFavorite = UserDataManager.IsFavoriteSymbol(symbol);
                            LogHelper.Info($"检查符号 '{symbol}' 收藏状态: {isFavorite}");

                            return JToken.FromObject(new
                            {
                                success = true,
                                isFavorite = isFavorite
                            });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"检查收藏状态失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "getDocumentInfo":
                        try
                        {
                            var result = await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                            {
                                var app = WordStaHandler.Instance.GetApplication();
                                var doc = app?.ActiveDocument;
                                if (doc == null)
                                {
                                    return JToken.FromObject(new { success = false, message = "未找到活动文档。" });
                                }

                                var sel = app.Selection;
                                bool hasSelectionNow = WordOperators.HasRealSelection(sel);
                                string selectedText = string.Empty;

                                if (hasSelectionNow)
                                {
                                    var selectedCells = WordHelper.GetCompleteSelectedTableCells(sel);
                                    try
                                    {
                                        if (selectedCells.Count > 0)
                                        {
                                            Microsoft.Office.Interop.Word.Range cellRange = null;
                                            try
                                            {
                                                cellRange = selectedCells[0].Range;
                                                selectedText = (cellRange.Text ?? string.Empty).TrimEnd('\r', '\a', '\n').Trim();
                                            }
                                            finally
                                            {
                                                try
                                                {
                                                    if (cellRange != null)
                                                    {
                                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(cellRange);
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Microsoft.Office.Interop.Word.Range range = null;
                                            try
                                            {
                                                range = sel.Range.Duplicate;
                                                selectedText = (range.Text ?? string.Empty).Trim();
                                            }
                                            finally
                                            {
                                                try
                                                {
                                                    if (range != null)
                                                    {
                                                        System.Runtime.InteropServices.Marshal.ReleaseComObject(range);
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        WordHelper.ReleaseOwnedTableCells(selectedCells);
                                    }
                                }

                                // 限制显示长度
                                if (selectedText.Length > 50)
                                {
                                    selectedText = selectedText.Substring(0, 50) + "...";
                                }

                                return JToken.FromObject(new
                                {
                                    success = true,
                                    hasSelection = hasSelectionNow,
                                    documentName = doc.Name,
                                    selectedText = selectedText
                                });
                            });

                            return result;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"获取文档信息失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    default:
                        throw new Exception($"未知操作: {action}");
                }
            });

            form.AddOnReadyActionAsync(async web =>
            {
                try
                {
                    // 等待一小段时间确保WebView完全初始化
                    await System.Threading.Tasks.Task.Delay(500);

                    // 发送初始化数据到前端
                    form.SendSafeMessage("initializeData", new
                    {
                        toolName = "特殊符号插入器",
                        toolDescription = "提供各种特殊符号的快速插入功能",
                        specialSymbolCategories = WordEdit.GetSpecialSymbolCategories(),
                        recentSymbols = WordEdit.GetRecentSymbols()
                    });

                    LogHelper.Info("特殊符号插入器已加载，初始数据已推送");
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"推送特殊符号插入器初始数据失败: {ex.Message}", ex);
                }
            });

            return form;
        }

        #endregion

        #region 主题设置器

        /// <summary>
        /// 直接生成并覆盖theme.css文件
        /// </summary>
        public static void GenerateAndUpdateThemeCss(string themeName)
        {
            try
            {
                LogHelper.WriteLog("=== 直接生成主题CSS: " + themeName + " ===");

                // 直接生成CSS内容
                string cssContent = GenerateThemeCssContent(themeName);
                LogHelper.WriteLog($"生成的CSS内容长度: {cssContent.Length} 字符");

                // 写回theme.css文件
                string cssDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "css");
                string themeCssPath = Path.Combine(cssDir, "theme.css");
                LogHelper.WriteLog($"目标CSS文件路径: {themeCssPath}");

                // 确保目录存在
                if (!Directory.Exists(cssDir))
                {
                    Directory.CreateDirectory(cssDir);
                }

                File.WriteAllText(themeCssPath, cssContent, System.Text.Encoding.UTF8);
                LogHelper.WriteLog("主题CSS文件已更新为: " + themeName);
            }
            catch (Exception ex)
            {
                LogHelper.LogError("生成主题CSS文件时发生错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 直接生成主题CSS内容
        /// </summary>
        private static string GenerateThemeCssContent(string themeName)
        {
            // 获取主题颜色
            var colors = GetThemeColorsDirect(themeName);

            // 生成CSS内容
            var css = new System.Text.StringBuilder();
            css.AppendLine("/* This file is auto-generated by PrireVex. Do not edit. */");
            css.AppendLine(":root {");
            css.AppendLine($"    --primary-color: {colors["primary"]};");
            css.AppendLine($"    --secondary-color: {colors["secondary"]};");
            css.AppendLine($"    --accent-color: {colors["accent"]};");
            css.AppendLine($"    --background-color: {colors["background"]};");
            css.AppendLine($"    --text-color: {colors["text"]};");
            css.AppendLine("}");

            return css.ToString();
        }

        /// <summary>
        /// 直接获取预定义主题的CSS变量值
        /// </summary>
        private static Dictionary<string, string> GetThemeColorsDirect(string themeName)
        {
            var colors = new Dictionary<string, string>();

            switch (themeName?.ToLower() ?? "")
            {
                case "word":
                    colors["primary"] = "#0078d4";      // 蓝色
                    colors["secondary"] = "#106ebe";    // 深蓝
                    colors["accent"] = "#005a9e";       // 更深蓝
                    colors["background"] = "#f3f2f1";
                    colors["text"] = "#323130";
                    break;

                case "excel":
                    colors["primary"] = "#217346";      // 绿色
                    colors["secondary"] = "#0e5c2f";    // 深绿
                    colors["accent"] = "#164b2a";       // 更深绿
                    colors["background"] = "#f3f2f1";
                    colors["text"] = "#323130";
                    break;

                case "powerpoint":
                    colors["primary"] = "#d24726";      // 橙红色
                    colors["secondary"] = "#a93216";    // 深橙红
                    colors["accent"] = "#8b2914";       // 更深橙红
                    colors["background"] = "#f3f2f1";
                    colors["text"] = "#323130";
                    break;

                default:
                    colors["primary"] = "#0078d4";      // 默认蓝色
                    colors["secondary"] = "#106ebe";
                    colors["accent"] = "#005a9e";
                    colors["background"] = "#f3f2f1";
                    colors["text"] = "#323130";
                    break;
            }

            return colors;
        }
        #endregion

        #region VBA宏生成器


        /// <summary>
        /// VBA宏生成器
        /// </summary>
        /// <returns></returns>
        public static UserControl VBAUserControl()
        {
            var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WordHtml", "VBATest20250709WordV1.html");
            var form = new WebViewUserControl(new Uri(htmlPath).AbsoluteUri);

            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    // magic.js配置API
                    case "setFontParams":
                        return WordEdit.SetFontParams();

                    case "setParagraphParams":
                        return WordEdit.SetParagraphParams();

                    case "setPageMarginParams":
                        return WordEdit.SetPageMarginParams();

                    case "addNumberingList":
                        LogHelper.Info($"[主程序] 收到 addNumberingList 请求。Payload: {payload?.ToString() ?? "null"}");
                        var result = WordEdit.AddNumberingList(payload);
                        if (result is Newtonsoft.Json.Linq.JToken jToken)
                        {
                            LogHelper.Info($"[主程序] addNumberingList 执行完毕。成功: {jToken["success"]}, 消息: {jToken["message"]}");
                        }
                        return result;

                    // 核心二：代码库API
                    case "loadMyCodeLibrary":
                        var myCodes = WordWebPageHelper.LoadMyCodeLibrary();
                        return Newtonsoft.Json.Linq.JToken.FromObject(new { success = true, codes = myCodes });

                    case "savePersonalCode":
                        var savePersonalResult = WordWebPageHelper.SaveCodeToMyLibrary(payload);
                        return savePersonalResult;

                    case "loadPublicCodeLibrary":
                        var publicCodes = WordWebPageHelper.LoadPublicCodeLibrary();
                        return Newtonsoft.Json.Linq.JToken.FromObject(new { success = true, codes = publicCodes });

                    case "savePublicCode":
                        var savePublicResult = WordWebPageHelper.SavePublicCodeToMyLibrary(payload);
                        return savePublicResult;

                    // 权限检查API
                    case "checkEditPermission":
                        var permission = CheckCodeEditPermission();
                        return Newtonsoft.Json.Linq.JToken.FromObject(permission);

                    // 新增的API路由
                    case "saveCode":
                        // 保存代码到代码库
                        var saveResult = WordWebPageHelper.SaveCodeToMyLibrary(payload);
                        return saveResult;

                    default:
                        throw new Exception($"未知操作: {action}");
                }
            });

            return form;
        }

        #region 代码库数据管理

        /// <summary>
        /// 获取代码库文件路径
        /// </summary>
        private static string GetCodeLibraryFilePath(string fileName)
        {
            var dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            if (!Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }
            return Path.Combine(dataPath, fileName);
        }

        /// <summary>
        /// 读取JSON文件
        /// </summary>
        private static List<T> ReadJsonFile<T>(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return new List<T>();
            }

            try
            {
                var json = File.ReadAllText(filePath);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<T>>(json) ?? new List<T>();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"读取JSON文件失败: {filePath} - {ex.Message}");
                return new List<T>();
            }
        }

        /// <summary>
        /// 写入JSON文件
        /// </summary>
        private static void WriteJsonFile<T>(string filePath, List<T> data)
        {
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"写入JSON文件失败: {filePath} - {ex.Message}");
            }
        }

        /// <summary>
        /// 加载我的代码库
        /// </summary>
        public static List<object> LoadMyCodeLibrary()
        {
            try
            {
                var filePath = GetCodeLibraryFilePath("MyCodeLibrary.json");
                if (!File.Exists(filePath))
                {
                    return new List<object>();
                }

                var myCodes = ReadJsonFile<MyCodeItem>(filePath);
                var result = new List<object>();

                foreach (var code in myCodes)
                {
                    result.Add(new
                    {
                        id = code.Id,
                        title = code.Title,
                        code = code.Code,
                        description = code.Description,
                        category = code.Category,
                        version = code.Version ?? "1.0.0",
                        lastModified = code.LastModified
                    });
                }

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"加载我的代码库失败: {ex.Message}");
                return new List<object>();
            }
        }

        /// <summary>
        /// 加载公开代码库
        /// </summary>
        public static List<object> LoadPublicCodeLibrary()
        {
            try
            {
                var filePath = GetCodeLibraryFilePath("PublicCodeLibrary.json");
                if (!File.Exists(filePath))
                {
                    return new List<object>();
                }

                var publicCodes = ReadJsonFile<PublicCodeItem>(filePath);
                var result = new List<object>();

                foreach (var code in publicCodes)
                {
                    result.Add(new
                    {
                        id = code.Id,
                        title = code.Title,
                        code = code.Code,
                        description = code.Description,
                        category = code.Category,
                        version = code.Version ?? "1.0.0",
                        lastModified = code.LastModified,
                        author = code.Author,
                        likes = code.Likes,
                        usageCount = code.UsageCount
                    });
                }

                return result;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"加载公开代码库失败: {ex.Message}");
                return new List<object>();
            }
        }

        /// <summary>
        /// 保存个人代码
        /// </summary>
        public static JToken SaveCodeToMyLibrary(JObject payload)
        {
            try
            {
                var codeItem = new MyCodeItem
                {
                    Id = payload["id"]?.ToString() ?? $"my-{DateTime.Now.Ticks}",
                    Title = payload["title"]?.ToString() ?? "未命名代码",
                    Code = payload["code"]?.ToString() ?? "",
                    Description = payload["description"]?.ToString() ?? "",
                    Category = payload["category"]?.ToString() ?? "未分类",
                    Version = payload["version"]?.ToString() ?? "1.0.0",
                    LastModified = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };

                var filePath = GetCodeLibraryFilePath("MyCodeLibrary.json");
                var myCodes = ReadJsonFile<MyCodeItem>(filePath);

                // 检查是否已存在相同ID的代码
                var existingCode = myCodes.FirstOrDefault(item => item.Id == codeItem.Id);
                if (existingCode != null)
                {
                    // 更新现有代码
                    existingCode.Title = codeItem.Title;
                    existingCode.Code = codeItem.Code;
                    existingCode.Description = codeItem.Description;
                    existingCode.Category = codeItem.Category;
                    existingCode.Version = codeItem.Version;
                    existingCode.LastModified = codeItem.LastModified;
                }
                else
                {
                    // 添加新代码
                    myCodes.Add(codeItem);
                }

                WriteJsonFile(filePath, myCodes);
                LogHelper.WriteLog($"保存我的代码库代码成功: {codeItem.Title} (ID: {codeItem.Id})");
                return JToken.FromObject(new { success = true, message = "保存成功" });
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"保存我的代码库代码失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"保存失败: {ex.Message}" });
            }
        }

        #endregion
        #endregion
    }
}
