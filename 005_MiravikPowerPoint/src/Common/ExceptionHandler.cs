/*
 * Records errors in the local log and uploads them to a server log endpoint. LogException stamps
 * an ErrorInfo with the current user id, the shared environment snapshot and the local time,
 * writes it as JSON to the local log, then starts UploadErrorAsync without awaiting it. The upload
 * puts the error into a static queue shared by all callers. Under a one-slot semaphore it then
 * drains as many entries as the queue held at that moment, sending only those whose user id
 * matches the signed-in user. The static environment property should be set before errors are
 * logged, or they carry null.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.License;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using System.Collections.Concurrent;

namespace Miravik.PowerPoint.Common
{
    /// <summary>
    /// The same object is serialized to JSON for the local log line and for the upload body; UserId
    /// is stored as a string and parsed back to an int before upload.
    /// </summary>
    [Serializable]
    public class ErrorInfo
    {
        public DateTime Timestamp { get; set; }
        public string ErrorCode { get; set; }

        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string Module { get; set; }

        public string UserId { get; set; }
        public EnvironmentInfo Environment { get; set; }
    }
    public class ExceptionHandler
    {
        public static string UserId { get; set; } // 从登录系统获取
        /// <summary>
        /// LogException copies this reference into every error it stamps, so it is shared by all
        /// logged errors, not copied per error.
        /// </summary>
        public static EnvironmentInfo environment { get; set; }// 从登录系统获取
        // 配置服务器地址
        private static readonly string apiUrl = $"{MiravikInfo.Domain}/serve/LogApi.ashx?action=addexception";
        /// <summary>
        /// Entries stay here across calls until they are sent, so an error that failed to upload is
        /// tried again the next time any error is uploaded.
        /// </summary>
        private static readonly ConcurrentQueue<ErrorInfo> _errorQueue = new ConcurrentQueue<ErrorInfo>();
        /// <summary>
        /// With a single slot, only one drain loop runs at a time; other callers enqueue their
        /// error and wait their turn.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private static readonly System.Net.Http.HttpClient _httpClient = new System.Net.Http.HttpClient();
        /// <summary>
        /// The method has no await, so it finishes synchronously, and the discarded upload task is
        /// never awaited by the caller.
        /// </summary>
        public static async Task LogException(ErrorInfo error)
        {
            // 设置基本信息
            error.UserId = (UserSession.CurrentUser?.Id ?? 0).ToString(CultureInfo.InvariantCulture);
            error.Environment = environment;
            error.Timestamp = DateTime.Now;

            // 本地日志记录
            LogHelper.Error(JsonConvert.SerializeObject(error));

            // 网络上传（异步执行）
            _ = UploadErrorAsync(error);
        }




        public static async Task UploadErrorAsync(ErrorInfo error)
        {
            // Null errors and errors without a positive numeric user id are dropped before they
            // are queued.
            if (error == null || !int.TryParse(error.UserId, out int userId) || userId <= 0)
            {
                return;
            }

            _errorQueue.Enqueue(error);

            await _semaphore.WaitAsync();
            try
            {
                // Taking the count first bounds the pass, so items put back during it are not
                // dequeued again in the same pass; with 3 queued entries the loop stops after 3
                // dequeues even if one went back to the tail.
                int pendingCount = _errorQueue.Count;
                for (int i = 0; i < pendingCount && _errorQueue.TryDequeue(out ErrorInfo item); i++)
                {
                    // Entries from another user, such as ones queued before the user changed, go
                    // back to the tail unsent and wait until that user is signed in again.
                    if (!int.TryParse(item.UserId, out int errorUserId) || errorUserId <= 0 || UserSession.CurrentUser?.Id != errorUserId)
                    {
                        _errorQueue.Enqueue(item);
                        continue;
                    }

                    try
                    {
                        using (var request = BusinessApiRequest.Create(System.Net.Http.HttpMethod.Post, apiUrl, errorUserId))
                        {
                            request.Content = new System.Net.Http.StringContent(
                                JsonConvert.SerializeObject(item),
                                System.Text.Encoding.UTF8,
                                "application/json");
                            using (var response = await _httpClient.SendAsync(request))
                            {
                                // A non-success status throws into the catch below, so HTTP errors
                                // are handled like network failures.
                                response.EnsureSuccessStatusCode();
                                Console.WriteLine("Error uploaded successfully");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to upload error: " + ex.Message);
                        if (item != null)
                        {
                            _errorQueue.Enqueue(item);
                        }
                        // After the first failure the item is re-queued and the pass stops,
                        // leaving the remaining entries for a later call.
                        break;
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
    }
}
