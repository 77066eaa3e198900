/*
 * Records errors locally, shows them briefly in Excel's status bar and uploads them to the server.
 * LogException stamps each error with the current session user, the shared environment info and
 * the local time. It writes the error to the log as JSON, shows the message and hands it to
 * UploadErrorAsync. Uploads go through a static queue that one caller at a time drains under a
 * semaphore. Items that cannot be sent now stay queued for a later pass.
 */
using Miravik.Common;
using Miravik.License;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.Office.Interop.Excel;
using System.IO;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;
using System.Globalization;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Miravik.Controls
{
    /// <summary>
    /// Serialized with Json.NET both for the local log line and for the upload body.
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
        private static readonly string apiUrl = $"{MiravikInfo.Domain}/serve/LogApi.ashx?action=addexception";
        /// <summary>
        /// Holds errors waiting for upload, including ones put back after a failed send or a user
        /// mismatch.
        /// </summary>
        private static readonly ConcurrentQueue<ErrorInfo> _errorQueue = new ConcurrentQueue<ErrorInfo>();
        /// <summary>
        /// Limits draining to one pass at a time, so two callers never send the same queued item
        /// concurrently.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private static readonly HttpClient _httpClient = new HttpClient();

        public static string UserId { get; set; }
        public static EnvironmentInfo environment { get; set; }

        public static async Task LogException(ErrorInfo error)
        {
            // 0. 强制绑定用户ID（无论原值是否为null）
            error.UserId = (UserSession.CurrentUser?.Id ?? 0).ToString(CultureInfo.InvariantCulture);

            // 1. 执行概览
            error.Environment = ExceptionHandler.environment;
            error.Timestamp = DateTime.Now;

            LogHelper.Error(JsonConvert.SerializeObject(error));
            // Excel状态栏
            ShowStatus(error.Message);
            // 上传服务器
            UploadErrorAsync(error);
        }

        public static async Task UploadErrorAsync(ErrorInfo error)
        {
            int callerUser;
            // Errors without a positive numeric user id are neither queued nor sent.
            if (error == null || !int.TryParse(error.UserId, out callerUser) || callerUser <= 0)
            {
                return;
            }

            _errorQueue.Enqueue(error);

            await _semaphore.WaitAsync();
            try
            {
                // The count is taken once, so items re-enqueued during this pass are not dequeued
                // again in the same pass. For example, with 3 queued items at most 3 are tried.
                int pendingCount = _errorQueue.Count;

                for (int pending = 0; pending < pendingCount && _errorQueue.TryDequeue(out ErrorInfo item); pending++)
                {
                    int itemUser;
                    // Items belonging to a user other than the one now signed in go back to the
                    // queue, to wait until that user is current again.
                    if (!int.TryParse(item.UserId, out itemUser) || itemUser <= 0 || UserSession.CurrentUser?.Id != itemUser)
                    {
                        _errorQueue.Enqueue(item);
                        continue;
                    }
                    try
                    {
                        using (HttpRequestMessage request = BusinessApiRequest.Create(HttpMethod.Post, apiUrl, itemUser))
                        {
                            var content = new StringContent(
                                JsonConvert.SerializeObject(item),
                                Encoding.UTF8,
                                "application/json");
                            request.Content = content;

                            using (var response = await _httpClient.SendAsync(request))
                            {
                                response.EnsureSuccessStatusCode();
                                LogHelper.Info("异常信息上传成功");
                                // 成功时自动移除（TryDequeue已完成）
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("异常信息上传失败: " + ex.Message);
                        if (item != null)
                            _errorQueue.Enqueue(item);
                        // After one failure the rest of the pass is skipped; the failed item and
                        // any untried items stay queued for the next call.
                        break;
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public static async Task ShowStatus(string message, int durationMilliseconds = 2000)
        {
            Application app = ExcelHandler.Instance.xlApp;
            if (app == null) return;

            try
            {
                app.StatusBar = message;
                // Lets the UI pump messages so the new status text is drawn before the delay
                // starts.
                System.Windows.Forms.Application.DoEvents();
                await Task.Delay(durationMilliseconds);

                if (app != null)
                    app.StatusBar = false;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                LogHelper.Info($"状态栏更新失败：{ex.Message}");
            }
        }
    }
}
