/*
 * Decides whether AI diagnostics run in test mode by reading a small JSON file at
 * Resources/AI/AiDiagnostics.json under the application's base directory, where the "mode" string
 * selects the behaviour. GetConfig is the only reader of that file. Under one lock it caches the
 * parsed object, checks the file at most every two seconds, and parses it again only when its
 * last-write time changes. A missing file is created with a Production default, and any read or
 * parse error also falls back to Production. As a result, IsTestMode and GetMode return a value
 * instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace Miravik.Common
{
    /// <summary>
    /// AI 诊断模式配置（文件热加载）。
    /// 目的：用“测试配置文件”替代环境变量方案，避免误拷贝到正式版时误开启诊断。
    /// 约定：文件位于 cost/Resources/AI/AiDiagnostics.json，发布时会随 Resources 一起更新。
    /// </summary>
    public static class AiDiagnostics
    {
        /// <summary>
        /// Guards every cached field below; GetConfig reads and writes them only while holding this
        /// lock.
        /// </summary>
        private static readonly object _lock = new object();
        private static DateTime _lastCheckedUtc = DateTime.MinValue;
        private static DateTime _lastWriteUtc = DateTime.MinValue;
        /// <summary>
        /// Minimum gap between file checks: a call within two seconds of the last check returns the
        /// cache without touching the disk.
        /// </summary>
        private static readonly TimeSpan _ttl = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Last result of GetConfig; after the first call it is never null, because every branch of
        /// GetConfig assigns it before returning.
        /// </summary>
        private static AiDiagnosticsConfig _cached;

        /// <summary>
        /// AI 诊断日志配置文件路径。
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(baseDir, "Resources", "AI", "AiDiagnostics.json");
            }
        }

        /// <summary>
        /// 判断是否处于测试诊断模式。
        /// </summary>
        public static bool IsTestMode()
        {
            /// 模式标识来自 AiDiagnostics.json。
            var cfg = GetConfig();
            // Only the three listed words count as test mode, after trimming and ignoring case;
            // for example " debug " counts, while "Dev" or a missing mode does not.
            var mode = (cfg?.mode ?? string.Empty).Trim();
            return string.Equals(mode, "Test", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "Testing", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "Debug", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 获取当前诊断模式原始字符串。
        /// </summary>
        public static string GetMode()
        {
            /// 返回原始模式字符串。
            return (GetConfig()?.mode ?? "Production").Trim();
        }

        /// <summary>
        /// 获取当前 AI 诊断配置。
        /// </summary>
        private static AiDiagnosticsConfig GetConfig()
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // Within the two-second window the cached config is returned even if the file was
                // edited, so an edit takes effect on the next check after the window.
                if (_cached != null && (now - _lastCheckedUtc) < _ttl)
                    return _cached;
                // The check time is stamped before any disk access, so a failed read is also not
                // retried until the window has passed.
                _lastCheckedUtc = now;

                try
                {
                    var path = ConfigPath;
                    if (!File.Exists(path))
                    {
                        // 不存在就创建默认文件（方便后续直接改为 Test）
                        TryWriteDefault(path);
                        // The default is cached without recording a write time, so once the file
                        // exists, the next check after the window reads and parses it.
                        _cached = AiDiagnosticsConfig.ProductionDefault();
                        return _cached;
                    }

                    var lastWrite = File.GetLastWriteTimeUtc(path);
                    // An unchanged write time means the file has not been edited since the last
                    // successful parse, so it is not read again.
                    if (_cached != null && lastWrite == _lastWriteUtc)
                        return _cached;

                    var json = File.ReadAllText(path);
                    // JSON text "null" deserializes to null and falls back to the default; a file
                    // without a "mode" key yields a config whose mode is null.
                    _cached = JsonConvert.DeserializeObject<AiDiagnosticsConfig>(json) ?? AiDiagnosticsConfig.ProductionDefault();
                    // The write time is recorded only after a successful parse; a failed parse
                    // keeps the old time, so the same file is tried again on a later check.
                    _lastWriteUtc = lastWrite;
                    return _cached;
                }
                catch (Exception ex)
                {
                    // The inner try keeps a logging failure from escaping, and the caller still
                    // receives the Production default.
                    try { LogHelper.Error("[AI][Diag] 读取 AiDiagnostics.json 失败: " + ex.Message); } catch { }
                    _cached = AiDiagnosticsConfig.ProductionDefault();
                    return _cached;
                }
            }
        }

        /// <summary>
        /// 写入默认 AI 诊断配置。
        /// </summary>
        private static void TryWriteDefault(string path)
        {
            try
            {
                // The Resources/AI folder is created first, since WriteAllText does not create
                // missing directories.
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var obj = new JObject
                {
                    ["mode"] = "Production"
                };
                // Writes {"mode": "Production"} as indented JSON; any error is swallowed, so
                // GetConfig still continues with its in-memory default.
                File.WriteAllText(path, obj.ToString(Formatting.Indented));
            }
            catch { }
        }

        /// <summary>
        /// AI 诊断配置对象。
        /// </summary>
        private sealed class AiDiagnosticsConfig
        {
            /// <summary>
            /// 当前 AI 诊断模式。
            /// </summary>
            public string mode { get; set; }
            /// <summary>
            /// 返回正式模式的默认诊断配置。
            /// </summary>
            public static AiDiagnosticsConfig ProductionDefault()
                => new AiDiagnosticsConfig { mode = "Production" };
        }

    }
}
