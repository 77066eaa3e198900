/*
 * Collects error reports for the add-in, writes each one to the local log and queues it for upload
 * to the server's exception endpoint. LogException stamps a report with the current user id, the
 * shared EnvironmentInfo and the local time, logs it as JSON, then starts UploadErrorAsync.
 * Uploads share one static queue, one HttpClient and a one-slot semaphore, so only one drain pass
 * runs at a time while other callers keep adding reports. Reports that cannot be sent stay queued
 * for a later pass.
 */
using Miravik.Common;
using Miravik.License;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Miravik.Word.Common
{
    public partial class ErrorInfo
    {
        /// <summary>
        /// Kept as text; UploadErrorAsync drops or holds back any report whose value does not parse
        /// to a positive integer.
        /// </summary>
        public string UserId { get; set; }        // 用户ID
        public string RequestUrl { get; set; }    // 请求URL
        public string Params { get; set; }        // 请求参数
        public string StackTrace { get; set; }    // 调用堆栈
        public string Message { get; set; }       // 报错信息
        public string ExceptionType { get; set; } // 异常类型
        public string AppVersion { get; set; }    // app版本
        public EnvironmentInfo Environment { get; set; } // 运行环境
        public string PluginVersion { get; set; } // 插件版本
        public DateTime Timestamp { get; set; }   // 报告时间
    }

    /// <summary>
    /// 环境信息类
    /// </summary>
    [Serializable]
    public class EnvironmentInfo
    {
        /// <summary>
        /// Filled from MiravikInfo.Version rather than read from the running process.
        /// </summary>
        public string ExcelVersion { get; private set; }
        public string PluginVersion { get; set; }
        public string OSVersion { get; private set; }
        public bool IsExcelEnvironment { get; set; }

        public EnvironmentInfo()
        {
            Initialize();
        }

        private void Initialize()
        {
            // If any of these reads throws, the error goes to the console and the properties after
            // it keep their defaults, e.g. OSVersion stays null when the line before it fails.
            try
            {
                ExcelVersion = MiravikInfo.Version;
                IsExcelEnvironment = IsExcelApplication();
                OSVersion = System.Environment.OSVersion.ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"获取环境信息时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// True only when the upper-cased process name is WPS and the main window title contains
        /// neither Writer marker; a COMException counts as false, any other exception as true.
        /// </summary>
        private bool IsExcelApplication()
        {
            try
            {
                string procName = Process.GetCurrentProcess().ProcessName.ToUpperInvariant();
                if (procName != "WPS")
                {
                    return false;
                }

                // A matching process name is not enough: a title naming WPS Writer makes the
                // result false.
                string title = Process.GetCurrentProcess().MainWindowTitle;
                if (title.Contains("WPS文字") || title.Contains("WPS Writer"))
                {
                    return false;
                }

                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    public class ExceptionHandler
    {
        private static readonly string apiUrl = $"{MiravikInfo.Domain}/serve/LogApi.ashx?action=addexception";
        private static readonly ConcurrentQueue<ErrorInfo> _errorQueue = new ConcurrentQueue<ErrorInfo>();
        /// <summary>
        /// One slot: a second caller's report is queued first, then it waits until the current
        /// drain pass ends.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared by every upload; a request that runs past 20 seconds fails and is re-queued like
        /// any other send error.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public static string UserId { get; set; }
        public static EnvironmentInfo environment { get; set; }

        /// <summary>
        /// 记录异常信息
        /// </summary>
        public static async Task LogException(ErrorInfo error)
        {
            // With no session the id becomes "0", which makes UploadErrorAsync skip the report so
            // it is only logged locally.
            error.UserId = (UserSession.CurrentUser?.Id ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            error.Environment = environment;
            error.Timestamp = DateTime.Now;

            // 发送到服务器
            LogHelper.Error(JsonConvert.SerializeObject(error));
            // Not awaited, so this method finishes once the local log is written while the upload
            // goes on.
            UploadErrorAsync(error);
        }


        public static async Task UploadErrorAsync(ErrorInfo error)
        {
            if (error == null || !int.TryParse(error.UserId, out int userId) || userId <= 0)
            {
                return;
            }

            _errorQueue.Enqueue(error);

            await _semaphore.WaitAsync();
            try
            {
                // The count is taken once so the loop ends even though items are put back; with 3
                // queued, at most 3 dequeues happen this pass.
                int pendingCount = _errorQueue.Count;
                for (int i = 0; i < pendingCount && _errorQueue.TryDequeue(out var item); i++)
                {
                    // Reports from another or logged-out user go back to the tail and wait until
                    // that user's session is current.
                    if (!int.TryParse(item.UserId, out int itemUserId) || itemUserId <= 0 ||
                        UserSession.CurrentUser?.Id != itemUserId)
                    {
                        _errorQueue.Enqueue(item);
                        continue;
                    }

                    try
                    {
                        using (var request = BusinessApiRequest.Create(HttpMethod.Post, apiUrl, itemUserId))
                        {
                            request.Content = new StringContent(
                                JsonConvert.SerializeObject(item),
                                Encoding.UTF8,
                                "application/json");

                            using (var response = await _httpClient.SendAsync(request))
                            {
                                // A non-success status throws here and lands in the catch, so the
                                // report is re-queued.
                                response.EnsureSuccessStatusCode();
                                Console.WriteLine("Error uploaded successfully");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to upload error: " + ex.Message);
                        // The failed report goes to the tail and the pass stops, leaving the rest
                        // for the next call; queue order can change this way.
                        if (item != null) _errorQueue.Enqueue(item);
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
