/*
 * Keeps a footprint log of feature usage in user.jsonl under the application base directory. Each
 * line is a LogEntry serialized to JSON and then passed through DESEncryptor.Encrypt. Entries come
 * from AddFormData or AddCurrentUserOperation. Every append and rewrite goes through
 * WithLogFileLock, which pairs an in-process lock with a named mutex derived from the file path so
 * several host processes can share the file. At most once an hour, AddCurrentUserOperation starts
 * SendAllLogsAsync, which flushes BusinessTelemetry and then uploads the current user's lines as a
 * zip. The uploaded lines are removed only after the server replies with the expected success
 * text.
 */
using Miravik.Common;
using Miravik.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Miravik.License
{
    public static class FileUploadLog
    {
        #region 字段
        /// <summary>
        /// Full path of user.jsonl, fixed in the static constructor. It also seeds the mutex name,
        /// so every process that resolves the same full path contends on the same mutex.
        /// </summary>
        private static readonly string _jsonFilePath;

        private static readonly object _lock;

        private static readonly string _strUrl;

        /// <summary>
        /// UTC tick count before which no automatic upload starts. It begins at zero, so the first
        /// qualifying operation triggers an upload, and it is only read and changed through
        /// Interlocked.
        /// </summary>
        private static long _nextLegacyUploadTicks;

        /// <summary>
        /// Allows one upload at a time within this process. The mutex in WithLogFileLock separately
        /// guards the file across processes.
        /// </summary>
        private static readonly SemaphoreSlim UploadLock = new SemaphoreSlim(1, 1);

        #endregion

        #region 构造函数
        static FileUploadLog()
        {
            _lock = new object();
            // The endpoint is built once at type initialization, so a later change to
            // MiravikInfo.Domain is not picked up.
            _strUrl = Miravik.Common.MiravikInfo.Domain + "/serve/AuthAPI.ashx?action=Footprint_log_offline";
            #region 获取文件路径
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources\\data\\User");
            string fileName = "user.jsonl"; //jsonl用json lines
            _jsonFilePath = Path.Combine(path, fileName);
            #endregion
            // Failures here are only logged, so the type still initializes. Later appends that
            // also fail are logged in WriteLogAsync rather than thrown.
            try
            {
                // 确保目录存在
                System.IO.Directory.CreateDirectory(path);
                // 初始化 JSONL 文件
                Initialize();
            }
            catch (Exception ex)
            {
                // Legacy telemetry is optional and must never block or fail a business function.
                LogHelper.Warn("离线使用记录目录暂不可写：" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// 初始化 JSONL 文件
        /// </summary>
        private static void Initialize()
        {
            if (!File.Exists(_jsonFilePath))
            {
                // Creates an empty file only when none exists, so existing records are never
                // truncated here.
                File.WriteAllText(_jsonFilePath, "");
            }
        }
        #endregion

        #region 写入
        /// <summary>
        /// 添加FormData格式的日志数据
        /// </summary>
        /// <param name="formData">FormData格式的字符串</param>
        public static void AddFormData(string formData)
        {
            if (string.IsNullOrWhiteSpace(formData))
                throw new ArgumentException("formData 不能为空或空白。", nameof(formData));

            // The parsed result is discarded, so this acts only as a format check. A repeated key,
            // compared case-insensitively, throws ArgumentException from ToDictionary.
            ParseFormData(formData); // 校验格式

            LogEntry entry = new LogEntry();
            entry = CreateLogEntry(formData);
            // Stores local time in the current culture's default format, whereas
            // AddCurrentUserOperation uses the round-trip "O" format, so the file can hold both
            // formats.
            entry.TimeStamp = DateTime.Now.ToString();//时间统一

            // WriteLogAsync does its work synchronously and returns a completed task, so the
            // append, or its logged failure, has already happened when this returns.
            _ = WriteLogAsync(entry);   // 不等待，直接触发
        }

        /// <summary>
        /// 保存旧版功能使用足迹；离线上传失败时必须保留本地记录。
        /// </summary>
        /// <param name="tagName">功能标识（格式：前端显示*功能名称）</param>
        public static void AddCurrentUserOperation(string tagName)
        {
            try
            {
                UserInfo user = UserSession.CurrentUser;
                // Anonymous sessions, non-positive ids and blank tags are ignored without writing
                // anything.
                if (user == null || user.Id <= 0 || string.IsNullOrWhiteSpace(tagName)) return;
                // Tags have the form display*name. "Excel*Merge" becomes 【Excel】Merge, a tag
                // without a star such as "Merge" becomes 【Merge】Merge, and text after a second
                // star is dropped.
                var parts = tagName.Split('*');
                LogEntry entry = new LogEntry
                {
                    UserId = user.Id,
                    UserName = user.Account,
                    Function = "【" + parts[0] + "】" + (parts.Length > 1 ? parts[1] : parts[0]),
                    TimeStamp = DateTimeOffset.Now.ToString("O")
                };
                _ = WriteLogAsync(entry);

                // Only the caller whose CompareExchange swaps in now plus one hour starts an
                // upload, so concurrent callers past the deadline start at most one. With the
                // initial deadline of zero, the first call uploads and the next trigger comes an
                // hour later. The deadline advances even if that upload fails.
                var now = DateTime.UtcNow.Ticks;
                var scheduledAt = Interlocked.Read(ref _nextLegacyUploadTicks);
                if (now >= scheduledAt
                    && Interlocked.CompareExchange(
                        ref _nextLegacyUploadTicks,
                        now + TimeSpan.FromHours(1).Ticks,
                        scheduledAt) == scheduledAt)
                    _ = Task.Run(() => SendAllLogsAsync());
            }
                catch (Exception ex)
                {
                    // Any failure here, including one thrown by WriteLogAsync, is logged by
                    // exception type only so the calling feature keeps running.
                    LogHelper.Warn("保存旧使用足迹失败，功能继续执行：" + ex.GetType().Name);
                }
        }

        /// <summary>
        /// 创建日志实体
        /// </summary>
        /// <param name="formData">FormData格式的字符串</param>
        /// <returns>日志实体</returns>
        public static LogEntry CreateLogEntry(string formData)
        {
            // Keys are compared after lowering. Both "fuction" and "function" set Function. A
            // non-numeric userid leaves UserId at its default, and unknown keys are only printed
            // to the console.
            var parsedData = ParseFormData(formData);
            var logEntry = new LogEntry();

            foreach (var item in parsedData)
            {
                switch (item.Key.ToLower())
                {
                    case "userid":
                        if (int.TryParse(item.Value, out int userIdValue))
                            logEntry.UserId = userIdValue;
                        else
                            Console.WriteLine($"Invalid UserId value: {item.Value}");
                        break;

                    case "username":
                        logEntry.UserName = item.Value;
                        break;

                    case "fuction":
                    case "function":
                        logEntry.Function = item.Value;
                        break;

                    default:
                        Console.WriteLine($"Unknown key: {item.Key}");
                        break;
                }
            }
            return logEntry;
        }

        /// <summary>
        /// 异步写入JSONL格式日志文件
        /// </summary>
        /// <param name="entry">日志实体</param>
        public static Task WriteLogAsync(LogEntry entry)
        {
            // Serialization and encryption run outside the try, so their exceptions reach the
            // caller. Only file errors, including the mutex timeout, are logged and swallowed.
            if (entry is null)
                throw new ArgumentNullException(nameof(entry));

            string json = JsonConvert.SerializeObject(entry);
            string encrypted = DESEncryptor.Encrypt(json);
            try
            {
                // Writes UTF-8 without a BOM, one encrypted entry per line. The upload path treats
                // each line as one complete record.
                WithLogFileLock(() => File.AppendAllText(_jsonFilePath, encrypted + Environment.NewLine, new UTF8Encoding(false)));
            }
            catch (Exception ex)
            {
                LogHelper.Info("写入离线使用记录失败：" + ex.Message);
            }
            // Returns an already completed task, because no asynchronous work is done.
            return Task.FromResult(0);
        }
        #endregion

        #region 上传

        public static async Task<bool> SendAllLogsAsync()
        {
            // 企业业务评价走独立文件和离线队列，先投递则丢失未计入。
            await BusinessTelemetry.SendPendingAsync().ConfigureAwait(false);
            // If SendPendingAsync throws, this footprint upload does not run and the exception
            // reaches the caller.
            return await UploadCurrentUserFootprintsAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// 上传一个快照并按指纹消费对应行数。
        /// 这既保留服务端仍兼容的逐行明文记录，也避免多宿主重复上传。
        /// </summary>
        private static async Task<bool> UploadCurrentUserFootprintsAsync()
        {
            // The wait happens before the try, so the Release in the finally always matches a
            // completed wait.
            await UploadLock.WaitAsync();
            string snapshotPath = null, zipPath = null;
            try
            {
                // Only lines whose decrypted UserId equals the signed-in user's id are uploaded
                // and later removed. Other users' lines stay in the file.
                var expectedUserId = UserSession.CurrentUser?.Id ?? 0;
                if (expectedUserId <= 0) return false;
                // The request is built before any file work, so a failure here leaves the log
                // untouched.
                using var request = BusinessApiRequest.Create(HttpMethod.Post, _strUrl, expectedUserId);
                string[] snapshot = null;
                // The snapshot is read under the file lock so it never sees a half-written append.
                // Lines that fail to decrypt or parse are excluded and therefore never removed.
                WithLogFileLock(() => snapshot = !File.Exists(_jsonFilePath)
                    ? new string[0]
                    : File.ReadAllLines(_jsonFilePath).Where(line => IsOwnedLogLine(line, expectedUserId)).ToArray());
                if (snapshot.Length == 0) return false;
                var folder = Path.GetDirectoryName(_jsonFilePath);
                // A fresh GUID name per upload keeps concurrent hosts from colliding on temp
                // files, and both temp files are deleted in the finally.
                snapshotPath = Path.Combine(folder, "footprint-" + Guid.NewGuid().ToString("N") + ".jsonl");
                zipPath = snapshotPath + ".zip";
                // Lines are written exactly as stored, still encrypted, before zipping.
                File.WriteAllLines(snapshotPath, snapshot, new UTF8Encoding(false));
                ZipHelper.Compress(snapshotPath, zipPath);

                using var client = new HttpClient();
                var form = new MultipartFormDataContent();
                form.Add(new ByteArrayContent(File.ReadAllBytes(zipPath)), "file", Path.GetFileName(zipPath));
                request.Content = form;
                using var response = await client.SendAsync(request);
                response.EnsureSuccessStatusCode();
                // Any trimmed response body other than the exact success text counts as failure,
                // and every line is kept.
                if ((await response.Content.ReadAsStringAsync()).Trim() != "数据上传成功!") return false;

                // The file is re-read under the lock because other processes may have appended or
                // removed lines since the snapshot. Each snapshot line removes one matching
                // occurrence: snapshot [A, A, B] against file [A, C, A, A, B] leaves [C, A].
                WithLogFileLock(() =>
                {
                    var snapshotCounts = snapshot.GroupBy(line => line)
                        .ToDictionary(group => group.Key, group => group.Count());
                    var retained = new List<string>();
                    foreach (var line in File.ReadAllLines(_jsonFilePath))
                    {
                        if (snapshotCounts.TryGetValue(line, out var count) && count > 0)
                            snapshotCounts[line] = count - 1;
                        else
                            retained.Add(line);
                    }

                    var pending = _jsonFilePath + "." + Guid.NewGuid().ToString("N") + ".pending";
                    var previous = pending + ".previous";
                    try
                    {
                        File.WriteAllLines(pending, retained, new UTF8Encoding(false));
                        // File.Replace puts the rewritten content in place of the log in one step.
                        // Both the pending file and the previous copy are deleted in the finally,
                        // whether or not the replace succeeded.
                        File.Replace(pending, _jsonFilePath, previous);
                    }
                    finally
                    {
                        if (File.Exists(pending)) File.Delete(pending);
                        if (File.Exists(previous)) File.Delete(previous);
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged and reported as false. Lines are removed only after the
                // success text, so a failure before the rewrite leaves every line in place.
                LogHelper.Info("上传离线使用记录失败，原记录已保留：" + ex.Message);
                return false;
            }
            finally
            {
                // Cleanup ignores IO and access errors so it cannot replace the result or skip the
                // semaphore release.
                foreach (var path in new[] { snapshotPath, zipPath })
                    if (path != null) try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                UploadLock.Release();
            }
        }

        private static bool IsOwnedLogLine(string encrypted, int userId)
        {
            try
            {
                // Returns false for any line that fails to decrypt, fails to parse or belongs to
                // another user.
                var entry = JsonConvert.DeserializeObject<LogEntry>(DESEncryptor.Decrypt(encrypted));
                return entry != null && entry.UserId == userId;
            }
            catch { return false; }
        }

        private static void WithLogFileLock(Action action)
        {
            // Upper-casing the full path makes differently cased spellings of one path map to one
            // mutex, and the SHA-256 hex gives a fixed-length name.
            var fileIdentity = Encoding.UTF8.GetBytes(Path.GetFullPath(_jsonFilePath).ToUpperInvariant());
            using var sha256 = SHA256.Create();
            var name = "Local\\Miravik.Footprint." + BitConverter.ToString(sha256.ComputeHash(fileIdentity)).Replace("-", "");
            // The monitor lock queues this process's threads before they reach the mutex. Mutex
            // ownership belongs to the acquiring thread, which must also release it.
            lock (_lock)
            using (var mutex = new Mutex(false, name))
            {
                var acquired = false;
                try
                {
                    // An AbandonedMutexException still leaves this thread owning the mutex, so the
                    // action proceeds and the mutex is released afterwards.
                    try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
                    catch (AbandonedMutexException) { acquired = true; }
                    // After 10 seconds the action is skipped with an IOException. WriteLogAsync
                    // logs it, and the upload path reports it as failure.
                    if (!acquired) throw new IOException("离线使用记录正在由另一宿主处理。");
                    action();
                }
                finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }
        #endregion

        #region 辅助方法

        public static Dictionary<string, string> ParseFormData(string formData)
        {
            if (string.IsNullOrEmpty(formData))
                return new Dictionary<string, string>();

            // Parts without '=' are dropped, and only the first '=' splits, so "a=b=c" gives a →
            // "b=c". Keys and values are URL-decoded, turning '+' into a space, and then trimmed.
            // Keys are case-insensitive, and a repeated key throws ArgumentException.
            return formData
                .Split('&')
                .Select(part => part.Split(new[] { '=' }, 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(
                    parts => WebUtility.UrlDecode(parts[0]).Trim(),
                    parts => WebUtility.UrlDecode(parts[1]).Trim(),
                    StringComparer.OrdinalIgnoreCase
                );
        }
        #endregion
    }

}
