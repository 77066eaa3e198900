using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.Common;

namespace Miravik.Word.Common
{
    public static class UserDataManager
    {
        private static readonly string DataFilePath = Path.Combine(MiravikInfo.CurrentPath, "Data", "UserOperationData.json");
        private static JObject _dataCache = null;
        private static readonly object _fileLock = new object();
        
        public static int MaxRecentSymbolCount
        {
            get
            {
                var maxCount = GetData()["features"]?["specialSymbols"]?["maxRecentCount"]?.Value<int>() ?? 20;
                return maxCount;
            }
            set
            {
                var data = GetData();
                data["features"]["specialSymbols"]["maxRecentCount"] = value;
                SaveData(data);
            }
        }
        private static JObject GetData()
        {
            lock (_fileLock)
            {
                try
                {
                    // 如果缓存存在且文件存在，直接返回缓存
                    if (_dataCache != null && File.Exists(DataFilePath))
                    {
                        return _dataCache;
                    }

                    // 确保目录存在
                    string directory = Path.GetDirectoryName(DataFilePath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // 读取文件
                    if (File.Exists(DataFilePath))
                    {
                        string json = File.ReadAllText(DataFilePath);
                        if (!string.IsNullOrWhiteSpace(json))
                        {
                            _dataCache = JObject.Parse(json);
                            return _dataCache;
                        }
                    }

                    // 创建默认数据结构
                    _dataCache = CreateDefaultData();
                    SaveData(_dataCache);
                    return _dataCache;
                }
                catch (Exception ex)
                {
                    LogHelper.LogError($"读取用户数据文件失败: {ex.Message}");
                    _dataCache = CreateDefaultData();
                    return _dataCache;
                }
            }
        }

        private static void SaveData(JObject data)
        {
            lock (_fileLock)
            {
                try
                {
                    LogHelper.WriteLog("=== SaveData 开始 ===");
                    LogHelper.WriteLog($"要保存的数据文件路径: {DataFilePath}");
                    
                    // 更新修改时间
                    data["lastModified"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    _dataCache = data;
                    LogHelper.WriteLog("已更新内存缓存");

                    // 确保目录存在
                    string directory = Path.GetDirectoryName(DataFilePath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                        LogHelper.WriteLog($"创建目录: {directory}");
                    }

                    // 写入文件
                    string json = data.ToString(Formatting.Indented);
                    LogHelper.WriteLog($"准备写入的JSON长度: {json.Length} 字符");
                    
                    File.WriteAllText(DataFilePath, json);
                    LogHelper.WriteLog("文件写入完成");
                    
                    // 验证文件是否写入成功
                    if (File.Exists(DataFilePath))
                    {
                        FileInfo fileInfo = new FileInfo(DataFilePath);
                        LogHelper.WriteLog($"文件验证成功 - 大小: {fileInfo.Length} 字节, 修改时间: {fileInfo.LastWriteTime}");
                    }
                    else
                    {
                        LogHelper.LogError("文件验证失败 - 文件不存在");
                    }
                    
                    LogHelper.WriteLog("用户数据已保存到: " + DataFilePath);
                    LogHelper.WriteLog("=== SaveData 完成 ===");
                }
                catch (Exception ex)
                {
                    LogHelper.LogError($"保存用户数据文件失败: {ex.Message}");
                    LogHelper.LogError($"异常堆栈: {ex.StackTrace}");
                }
            }
        }

        private static JObject CreateDefaultData()
        {
            return JObject.Parse(@"{
                ""description"": """ + MiravikInfo.ProductName + @"用户操作数据文件"",
                ""version"": ""1.0.0"",
                ""lastModified"": """ + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ") + @""",
                ""features"": {
                    ""specialSymbols"": {
                        ""recentUsed"": [
                            ""→"",
                            ""←"",
                            ""↑"",
                            ""↓"",
                            ""…"",
                            ""—"",
                            ""·"",
                            ""×"",
                            ""÷"",
                            ""±""
                        ],
                        ""maxRecentCount"": 20,
                        ""settings"": {
                            ""autoSaveRecent"": true,
                            ""showRecentFirst"": true
                        }
                    },
                    ""documentProcessing"": {
                        ""recentActions"": [],
                        ""settings"": {}
                    },
                    ""tableOperations"": {
                        ""recentFormats"": [],
                        ""settings"": {}
                    },
                    ""textFormatting"": {
                        ""recentStyles"": [],
                        ""settings"": {}
                    }
                },
                ""globalSettings"": {
                    ""enableLogging"": true,
                    ""maxHistoryCount"": 100,
                    ""autoCleanup"": true,
                    ""cleanupDays"": 30
                }
            }");
        }

        public static List<string> GetRecentSymbols()
        {
            try
            {
                var data = GetData();
                var recentArray = data["features"]?["specialSymbols"]?["recentUsed"] as JArray;
                
                if (recentArray != null)
                {
                    return recentArray.Select(token => token.Value<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                }
                
                return new List<string>();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"获取最近使用符号失败: {ex.Message}");
                return new List<string>();
            }
        }

        public static void AddRecentSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return;
            
            try
            {
                var data = GetData();
                var recentArray = data["features"]["specialSymbols"]["recentUsed"] as JArray;
                
                if (recentArray == null)
                {
                    recentArray = new JArray();
                    data["features"]["specialSymbols"]["recentUsed"] = recentArray;
                }

                // 移除已存在的相同符号
                var existingToken = recentArray.Where(token => token.Value<string>() == symbol).ToList();
                foreach (var token in existingToken)
                {
                    recentArray.Remove(token);
                }

                // 添加到开头
                recentArray.Insert(0, symbol);

                // 限制数量
                int maxCount = MaxRecentSymbolCount;
                while (recentArray.Count > maxCount)
                {
                    recentArray.RemoveAt(recentArray.Count - 1);
                }

                SaveData(data);
                LogHelper.WriteLog($"添加最近使用符号: {symbol}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"添加最近使用符号失败: {ex.Message}");
            }
        }

        public static void ClearRecentSymbols()
        {
            try
            {
                var data = GetData();
                data["features"]["specialSymbols"]["recentUsed"] = new JArray();
                SaveData(data);
                LogHelper.WriteLog("已清空最近使用符号列表");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"清空最近使用符号失败: {ex.Message}");
            }
        }

        public static T GetSymbolSetting<T>(string settingName, T defaultValue)
        {
            try
            {
                var data = GetData();
                var settingToken = data["features"]?["specialSymbols"]?["settings"]?[settingName];
                
                if (settingToken != null)
                {
                    return settingToken.Value<T>();
                }
                
                return defaultValue;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"获取符号设置失败: {ex.Message}");
                return defaultValue;
            }
        }

        public static void SetSymbolSetting<T>(string settingName, T value)
        {
            try
            {
                var data = GetData();
                var settings = data["features"]["specialSymbols"]["settings"] as JObject;
                
                if (settings == null)
                {
                    settings = new JObject();
                    data["features"]["specialSymbols"]["settings"] = settings;
                }
                
                settings[settingName] = JToken.FromObject(value);
                SaveData(data);
                LogHelper.WriteLog($"设置符号配置 {settingName}: {value}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"设置符号配置失败: {ex.Message}");
            }
        }

        // 收藏符号管理方法
        public static List<string> GetFavoriteSymbols()
        {
            try
            {
                var data = GetData();
                var favoritesArray = data["features"]?["specialSymbols"]?["favorites"] as JArray;
                
                if (favoritesArray != null)
                {
                    return favoritesArray.Select(token => token.Value<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                }
                
                return new List<string>();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"获取收藏符号失败: {ex.Message}");
                return new List<string>();
            }
        }

        public static void AddFavoriteSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return;
            
            try
            {
                var data = GetData();
                var favoritesArray = data["features"]["specialSymbols"]["favorites"] as JArray;
                
                if (favoritesArray == null)
                {
                    favoritesArray = new JArray();
                    data["features"]["specialSymbols"]["favorites"] = favoritesArray;
                }

                // 检查是否已存在
                var existingToken = favoritesArray.FirstOrDefault(token => token.Value<string>() == symbol);
                if (existingToken == null)
                {
                    favoritesArray.Add(symbol);
                    SaveData(data);
                    LogHelper.WriteLog($"添加收藏符号: {symbol}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"添加收藏符号失败: {ex.Message}");
            }
        }

        public static void RemoveFavoriteSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return;
            
            try
            {
                var data = GetData();
                var favoritesArray = data["features"]["specialSymbols"]["favorites"] as JArray;
                
                if (favoritesArray != null)
                {
                    var existingToken = favoritesArray.Where(token => token.Value<string>() == symbol).ToList();
                    foreach (var token in existingToken)
                    {
                        favoritesArray.Remove(token);
                    }
                    SaveData(data);
                    LogHelper.WriteLog($"移除收藏符号: {symbol}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"移除收藏符号失败: {ex.Message}");
            }
        }

        public static bool IsFavoriteSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return false;
            
            try
            {
                var favoritesArray = GetData()["features"]?["specialSymbols"]?["favorites"] as JArray;
                return favoritesArray?.Any(token => token.Value<string>() == symbol) == true;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"检查收藏状态失败: {ex.Message}");
                return false;
            }
        }

        public static void ClearFavoriteSymbols()
        {
            try
            {
                var data = GetData();
                data["features"]["specialSymbols"]["favorites"] = new JArray();
                SaveData(data);
                LogHelper.WriteLog("已清空收藏符号列表");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"清空收藏符号失败: {ex.Message}");
            }
        }

        // 全局设置管理
        public static T GetGlobalSetting<T>(string settingName, T defaultValue)
        {
            try
            {
                var data = GetData();
                var settingToken = data["globalSettings"]?[settingName];
                
                if (settingToken != null)
                {
                    return settingToken.Value<T>();
                }
                
                return defaultValue;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"获取全局设置失败: {ex.Message}");
                return defaultValue;
            }
        }

        public static void SetGlobalSetting<T>(string settingName, T value)
        {
            try
            {
                var data = GetData();
                var settings = data["globalSettings"] as JObject;
                
                if (settings == null)
                {
                    settings = new JObject();
                    data["globalSettings"] = settings;
                }
                
                settings[settingName] = JToken.FromObject(value);
                SaveData(data);
                LogHelper.WriteLog($"设置全局配置 {settingName}: {value}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"设置全局配置失败: {ex.Message}");
            }
        }

        public static void RefreshCache()
        {
            lock (_fileLock)
            {
                _dataCache = null;
                LogHelper.WriteLog("用户数据缓存已刷新");
            }
        }

        public static string BackupData()
        {
            try
            {
                if (!File.Exists(DataFilePath)) return null;
                string backupPath = Path.ChangeExtension(DataFilePath, $".backup_{DateTime.Now:yyyyMMdd_HHmmss}.json");
                File.Copy(DataFilePath, backupPath, true);
                LogHelper.WriteLog($"用户数据已备份到: {backupPath}");
                return backupPath;
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"备份用户数据失败: {ex.Message}");
                return null;
            }
        }

        public static string GetDataFileInfo()
        {
            try
            {
                if (File.Exists(DataFilePath))
                {
                    var fileInfo = new FileInfo(DataFilePath);
                    return $"文件路径: {DataFilePath}\n文件大小: {fileInfo.Length} 字节\n最后修改: {fileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}";
                }
                return $"数据文件不存在: {DataFilePath}";
            }
            catch (Exception ex)
            {
                return $"获取文件信息失败: {ex.Message}";
            }
        }

        // =============================================
        // 序号分段最近使用设置管理方法
        // =============================================
        
        public static List<SegmentSettings> GetRecentSegmentSettings()
        {
            try
            {
                var data = GetData();
                var recentArray = data["features"]?["segmentBySequence"]?["recentSettings"] as JArray;
                
                if (recentArray != null)
                {
                    return recentArray.Select(token => token.ToObject<SegmentSettings>()).Where(s => s != null).ToList();
                }
                
                return new List<SegmentSettings>();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"获取序号分段最近使用设置失败: {ex.Message}");
                return new List<SegmentSettings>();
            }
        }
        
        public static void AddRecentSegmentSettings(SegmentSettings settings)
        {
            if (settings == null || settings.EnabledFormats == null || settings.EnabledFormats.Count == 0) return;
            
            try
            {
                var data = GetData();
                if (data["features"]["segmentBySequence"] == null)
                {
                    data["features"]["segmentBySequence"] = new JObject();
                }
                var recentArray = data["features"]["segmentBySequence"]["recentSettings"] as JArray;
                
                if (recentArray == null)
                {
                    recentArray = new JArray();
                    data["features"]["segmentBySequence"]["recentSettings"] = recentArray;
                }
                
                // 更新时间戳
                settings.Timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                
                // 移除已存在的相同设置
                var existingTokens = recentArray.Where(token => {
                    var existingSettings = token.ToObject<SegmentSettings>();
                    return existingSettings != null && 
                           existingSettings.EnabledFormats.SequenceEqual(settings.EnabledFormats) &&
                           existingSettings.RemovePunctuation == settings.RemovePunctuation;
                }).ToList();
                
                foreach (var token in existingTokens)
                {
                    recentArray.Remove(token);
                }
                
                // 添加到开头
                recentArray.Insert(0, JToken.FromObject(settings));
                
                // 限制数量
                int maxCount = data["features"]?["segmentBySequence"]?["maxRecentCount"]?.Value<int>() ?? 10;
                while (recentArray.Count > maxCount)
                {
                    recentArray.RemoveAt(recentArray.Count - 1);
                }
                
                SaveData(data);
                LogHelper.WriteLog($"添加序号分段最近使用设置: {settings.Name}");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"添加序号分段最近使用设置失败: {ex.Message}");
            }
        }
        
        public static void ClearRecentSegmentSettings()
        {
            try
            {
                var data = GetData();
                data["features"]["segmentBySequence"]["recentSettings"] = new JArray();
                SaveData(data);
                LogHelper.WriteLog("已清空序号分段最近使用设置");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"清空序号分段最近使用设置失败: {ex.Message}");
            }
        }
        
        // 序号分段收藏设置管理
        public static List<SegmentSettings> GetFavoriteSegmentSettings()
        {
            try
            {
                var data = GetData();
                var favoritesArray = data["features"]?["segmentBySequence"]?["favorites"] as JArray;
                
                if (favoritesArray != null)
                {
                    return favoritesArray.Select(token => token.ToObject<SegmentSettings>()).Where(s => s != null).ToList();
                }
                
                return new List<SegmentSettings>();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"获取序号分段收藏设置失败: {ex.Message}");
                return new List<SegmentSettings>();
            }
        }
        
        public static void AddFavoriteSegmentSettings(SegmentSettings settings)
        {
            if (settings == null || settings.EnabledFormats == null || settings.EnabledFormats.Count == 0) return;
            
            try
            {
                var data = GetData();
                if (data["features"]["segmentBySequence"] == null)
                {
                    data["features"]["segmentBySequence"] = new JObject();
                }
                var favoritesArray = data["features"]["segmentBySequence"]["favorites"] as JArray;
                
                if (favoritesArray == null)
                {
                    favoritesArray = new JArray();
                    data["features"]["segmentBySequence"]["favorites"] = favoritesArray;
                }
                
                // 更新时间戳
                settings.Timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                
                // 检查是否已存在相同设置
                var existingToken = favoritesArray.FirstOrDefault(token => {
                    var existingSettings = token.ToObject<SegmentSettings>();
                    return existingSettings != null && 
                           existingSettings.EnabledFormats.SequenceEqual(settings.EnabledFormats) &&
                           existingSettings.RemovePunctuation == settings.RemovePunctuation;
                });
                
                if (existingToken == null)
                {
                    favoritesArray.Add(JToken.FromObject(settings));
                    SaveData(data);
                    LogHelper.WriteLog($"添加序号分段收藏设置: {settings.Name}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"添加序号分段收藏设置失败: {ex.Message}");
            }
        }
        
        public static void RemoveFavoriteSegmentSettings(SegmentSettings settings)
        {
            if (settings == null || settings.EnabledFormats == null) return;
            
            try
            {
                var data = GetData();
                var favoritesArray = data["features"]["segmentBySequence"]["favorites"] as JArray;
                
                if (favoritesArray != null)
                {
                    var existingTokens = favoritesArray.Where(token => {
                        var existingSettings = token.ToObject<SegmentSettings>();
                        return existingSettings != null && 
                               existingSettings.EnabledFormats.SequenceEqual(settings.EnabledFormats) &&
                               existingSettings.RemovePunctuation == settings.RemovePunctuation;
                    }).ToList();
                    
                    foreach (var token in existingTokens)
                    {
                        favoritesArray.Remove(token);
                    }
                    
                    SaveData(data);
                    LogHelper.WriteLog($"移除序号分段收藏设置: {settings.Name}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"移除序号分段收藏设置失败: {ex.Message}");
            }
        }
        
        public static void ClearFavoriteSegmentSettings()
        {
            try
            {
                var data = GetData();
                data["features"]["segmentBySequence"]["favorites"] = new JArray();
                SaveData(data);
                LogHelper.WriteLog("已清空序号分段收藏设置");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"清空序号分段收藏设置失败: {ex.Message}");
            }
        }
        
        // =============================================
        // 易文档设置管理方法
        // =============================================
        
        /// <summary>
        /// 获取易文档设置
        /// </summary>
        /// <returns>易文档设置对象</returns>
        public static PrireVexSettings GetPrireVexSettings()
        {
            try
            {
                var data = GetData();
                var settings = data["prireVexSettings"];
                
                if (settings != null)
                {
                    return settings.ToObject<PrireVexSettings>();
                }
                
                return new PrireVexSettings();
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"获取易文档设置失败: {ex.Message}");
                return new PrireVexSettings();
            }
        }
        
        /// <summary>
        /// 保存易文档设置
        /// </summary>
        /// <param name="settings">易文档设置对象</param>
        public static void SavePrireVexSettings(PrireVexSettings settings)
        {
            try
            {
                LogHelper.WriteLog("=== SavePrireVexSettings 开始 ===");
                LogHelper.WriteLog($"要保存的设置 - 主题: '{settings.WebPageColorTheme}'");
                
                var data = GetData();
                LogHelper.WriteLog($"获取到的数据文件结构: {data.ToString()}");
                
                settings.LastModified = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ");
                LogHelper.WriteLog($"设置最后修改时间: {settings.LastModified}");
                
                data["prireVexSettings"] = JToken.FromObject(settings);
                LogHelper.WriteLog($"已将设置对象序列化到数据结构中");
                
                SaveData(data);
                LogHelper.WriteLog($"易文档设置已保存");
                LogHelper.WriteLog("=== SavePrireVexSettings 完成 ===");
            }
            catch (Exception ex)
            {
                LogHelper.LogError($"保存易文档设置失败: {ex.Message}");
                LogHelper.LogError($"异常堆栈: {ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 获取网页颜色主题
        /// </summary>
        /// <returns>主题名称</returns>
        public static string GetWebPageColorTheme()
        {
            var settings = GetPrireVexSettings();
            return settings.WebPageColorTheme;
        }
        
        /// <summary>
        /// 设置网页颜色主题
        /// </summary>
        /// <param name="theme">主题名称</param>
        public static void SetWebPageColorTheme(string theme)
        {
            LogHelper.WriteLog("=== SetWebPageColorTheme 开始 ===");
            LogHelper.WriteLog($"接收到的主题参数: '{theme}'");
            
            if (string.IsNullOrEmpty(theme)) 
            {
                LogHelper.LogError("主题参数为空，直接返回");
                return;
            }
            
            var settings = GetPrireVexSettings();
            LogHelper.WriteLog($"读取到的当前设置 - 主题: '{settings.WebPageColorTheme}'");
            
            settings.WebPageColorTheme = theme;
            LogHelper.WriteLog($"已更新设置对象 - 新主题: '{settings.WebPageColorTheme}'");
            
            SavePrireVexSettings(settings);
            LogHelper.WriteLog("=== SetWebPageColorTheme 完成 ===");
        }
        

        
        /// <summary>
        /// 获取图标样式
        /// </summary>
        /// <returns>图标样式</returns>
        public static string GetIconStyle()
        {
            var settings = GetPrireVexSettings();
            return settings.IconStyle;
        }
        
        /// <summary>
        /// 设置图标样式
        /// </summary>
        /// <param name="style">图标样式</param>
        public static void SetIconStyle(string style)
        {
            var settings = GetPrireVexSettings();
            settings.IconStyle = style;
            SavePrireVexSettings(settings);
        }
        

        
        /// <summary>
        /// 获取文档后缀
        /// </summary>
        /// <returns>文档后缀</returns>
        public static string GetDocumentSuffix()
        {
            var settings = GetPrireVexSettings();
            return settings.DocumentSuffix;
        }
        
        /// <summary>
        /// 设置文档后缀
        /// </summary>
        /// <param name="suffix">文档后缀</param>
        public static void SetDocumentSuffix(string suffix)
        {
            var settings = GetPrireVexSettings();
            settings.DocumentSuffix = suffix;
            SavePrireVexSettings(settings);
        }
        
        /// <summary>
        /// 获取常用文本列表
        /// </summary>
        /// <returns>常用文本列表</returns>
        public static List<string> GetCommonTexts()
        {
            var settings = GetPrireVexSettings();
            return settings.CommonTexts;
        }
        
        /// <summary>
        /// 添加常用文本
        /// </summary>
        /// <param name="text">常用文本</param>
        public static void AddCommonText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            
            var settings = GetPrireVexSettings();
            if (!settings.CommonTexts.Contains(text))
            {
                settings.CommonTexts.Add(text);
                SavePrireVexSettings(settings);
            }
        }
        
        /// <summary>
        /// 移除常用文本
        /// </summary>
        /// <param name="text">常用文本</param>
        public static void RemoveCommonText(string text)
        {
            var settings = GetPrireVexSettings();
            if (settings.CommonTexts.Contains(text))
            {
                settings.CommonTexts.Remove(text);
                var data = GetData();
                data["prireVexSettings"] = JToken.FromObject(settings);
                SaveData(data);
            }
        }
        
        /// <summary>
        /// 获取当前主题颜色
        /// </summary>
        /// <param name="theme">主题名称</param>
        /// <returns>主题颜色字典</returns>
        public static Dictionary<string, string> GetThemeColors(string theme)
        {
            var themeColors = new Dictionary<string, string>();
            
            switch (theme?.ToLower())
            {
                case "word":
                    themeColors["primary"] = "#0078d4";
                    themeColors["secondary"] = "#106ebe";
                    themeColors["accent"] = "#005a9e";
                    themeColors["background"] = "#f3f2f1";
                    themeColors["text"] = "#323130";
                    break;
                case "excel":
                    themeColors["primary"] = "#217346";
                    themeColors["secondary"] = "#0e5c2f";
                    themeColors["accent"] = "#164b2a";
                    themeColors["background"] = "#f3f2f1";
                    themeColors["text"] = "#323130";
                    break;
                case "powerpoint":
                    themeColors["primary"] = "#d24726";
                    themeColors["secondary"] = "#a93216";
                    themeColors["accent"] = "#8b2914";
                    themeColors["background"] = "#f3f2f1";
                    themeColors["text"] = "#323130";
                    break;
                default:
                    themeColors["primary"] = "#0078d4";
                    themeColors["secondary"] = "#106ebe";
                    themeColors["accent"] = "#005a9e";
                    themeColors["background"] = "#f3f2f1";
                    themeColors["text"] = "#323130";
                    break;
            }
            
            return themeColors;
        }
        
        /// <summary>
        /// 生成主题CSS样式
        /// </summary>
        /// <returns>包含CSS变量定义的字符串</returns>
        public static string GenerateThemeCss()
        {
            var themeName = GetWebPageColorTheme();
            var themeColors = GetThemeColors(themeName);
            
            var sb = new StringBuilder();
            sb.AppendLine("/* This file is auto-generated by PrireVex. Do not edit. */");
            sb.AppendLine(":root {");
            sb.AppendLine($"    --primary-color: {themeColors["primary"]};");
            sb.AppendLine($"    --secondary-color: {themeColors["secondary"]};");
            sb.AppendLine($"    --accent-color: {themeColors["accent"]};");
            sb.AppendLine($"    --background-color: {themeColors["background"]};");
            sb.AppendLine($"    --text-color: {themeColors["text"]};");
            sb.AppendLine("}");
            return sb.ToString();
        }
    }
}
