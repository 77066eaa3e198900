/*
 * Reads and writes page-layout settings stored as JSON, using a default file, a user file and a
 * legacy user file at fixed paths under the add-in's current path. Loading tries the user file
 * first (the new path, else the legacy one), then the default file, and finally a fresh in-memory
 * instance. Saving stamps the modification time and always writes the new user path. Clearing
 * deletes both user files, which makes the next load fall back to the defaults.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Miravik.Word.Data {
  /// <summary>
  /// 公文格式页面设置管理器
  /// </summary>
  public class OfficialDocumentLayoutSettingsManager {
        /// <summary>
        /// 默认配置文件路径
        /// </summary>
        private static readonly string DEFAULT_SETTINGS_PATH = Path.Combine(Miravik.Common.MiravikInfo.CurrentPath, "Data/DefaultOfficialDocumentLayoutSettings.json");

        /// <summary>
        /// 用户配置文件路径
        /// </summary>
        private static readonly string USER_SETTINGS_PATH = Path.Combine(Miravik.Common.MiravikInfo.CurrentPath, "Resources/json/UserOfficialDocumentLayoutSettings.json");

        /// <summary>
        /// 旧版用户配置文件路径（兼容）
        /// </summary>
        private static readonly string LEGACY_USER_SETTINGS_PATH = Path.Combine(Miravik.Common.MiravikInfo.CurrentPath, "WordHtml/json/UserOfficialDocumentLayoutSettings.json");

        /// <summary>
        /// 加载配置（优先加载用户配置，如果不存在则加载默认配置）
        /// </summary>
        public static OfficialDocumentLayoutSettings LoadSettings() {
            // Any exception while reading or parsing, such as malformed JSON in the user file,
            // goes straight to the catch and returns a fresh instance; the default file is not
            // tried in that case.
            try {
                // 优先加载用户配置
                string userConfigPath = ResolveUserSettingsPathForRead();
                // The resolver returns the legacy path whenever the new file is missing, so this
                // check is what decides whether either user file is used.
                if (File.Exists(userConfigPath)) {
                    string userJson = File.ReadAllText(userConfigPath);
                    var userSettings = JsonConvert.DeserializeObject<OfficialDocumentLayoutSettings>(userJson);
                    // A null result, as from a file holding only the JSON literal null, falls
                    // through to the default file instead of being returned.
                    if (userSettings != null) {
                        return userSettings;
                    }
                }

                // 如果没有用户配置，加载默认配置
                if (File.Exists(DEFAULT_SETTINGS_PATH)) {
                    string defaultJson = File.ReadAllText(DEFAULT_SETTINGS_PATH);
                    var defaultSettings = JsonConvert.DeserializeObject<OfficialDocumentLayoutSettings>(defaultJson);
                    if (defaultSettings != null) {
                        return defaultSettings;
                    }
                }

                // 如果都没有，返回内存中的默认配置
                return new OfficialDocumentLayoutSettings();
            } catch (Exception) {
                // 加载失败，返回默认配置
                return new OfficialDocumentLayoutSettings();
            }
        }

        /// <summary>
        /// 保存用户配置
        /// </summary>
        public static bool SaveUserSettings(OfficialDocumentLayoutSettings settings) {
            // Writes go only to the new path, so once it exists the resolver ignores any legacy
            // file, though that file is left on disk.
            try {
                // 确保目录存在
                string directory = Path.GetDirectoryName(USER_SETTINGS_PATH);
                // The folder beside the add-in may be absent on first save.
                if (!Directory.Exists(directory)) {
                    Directory.CreateDirectory(directory);
                }

                // 更新修改时间
                settings.LastModifiedTime = DateTime.Now;

                // 序列化为JSON
                string json = JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);

                // 保存到文件
                File.WriteAllText(USER_SETTINGS_PATH, json);

                return true;
            } catch (Exception) {
                // Failures are reported only through the return value; the exception is discarded.
                return false;
            }
        }

        /// <summary>
        /// 重置为默认配置
        /// </summary>
        public static OfficialDocumentLayoutSettings ResetToDefault() {
            // Unlike LoadSettings, this never looks at either user file.
            try {
                if (File.Exists(DEFAULT_SETTINGS_PATH)) {
                    string defaultJson = File.ReadAllText(DEFAULT_SETTINGS_PATH);
                    return JsonConvert.DeserializeObject<OfficialDocumentLayoutSettings>(defaultJson);
                }
            } catch (Exception) {
            }

            return new OfficialDocumentLayoutSettings();
        }

        /// <summary>
        /// 清除用户配置
        /// </summary>
        public static bool ClearUserSettings() {
            // If the first delete throws, the legacy file is left in place and false is returned.
            try {
                if (File.Exists(USER_SETTINGS_PATH)) {
                    File.Delete(USER_SETTINGS_PATH);
                }

                if (File.Exists(LEGACY_USER_SETTINGS_PATH)) {
                    File.Delete(LEGACY_USER_SETTINGS_PATH);
                }

                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// 获取配置文件路径
        /// </summary>
        public static string GetUserSettingsPath() {
            return Path.GetFullPath(USER_SETTINGS_PATH);
        }

        /// <summary>
        /// 获取默认配置文件路径
        /// </summary>
        public static string GetDefaultSettingsPath() {
            return Path.GetFullPath(DEFAULT_SETTINGS_PATH);
        }

        /// <summary>
        /// 检查是否存在用户配置
        /// </summary>
        public static bool UserSettingsExists() {
            // This checks both user paths, matching the resolver's fallback, so it is true when
            // only the legacy file exists.
            return File.Exists(USER_SETTINGS_PATH) || File.Exists(LEGACY_USER_SETTINGS_PATH);
        }

        private static string ResolveUserSettingsPathForRead() {
            if (File.Exists(USER_SETTINGS_PATH)) {
                return USER_SETTINGS_PATH;
            }

            // The legacy path is returned even if it does not exist, so callers must check for the
            // file themselves.
            return LEGACY_USER_SETTINGS_PATH;
        }
    }
}
