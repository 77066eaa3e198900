/*
 * Downloads a file from a URL into a per-day folder under the application's data/excel directory,
 * then opens it with the system's default program. Success returns an empty string. Any failure is
 * logged and returned as a message, so callers must check for a non-empty result instead of
 * catching exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using Miravik.Common;

namespace PrireFen.Common
{
    /// <summary>
    /// Excel文件下载器类
    /// 功能：下载Excel文件并打开
    /// </summary>
    public static class ExcelDownloader
    {
        
        /// <summary>
        /// 下载Excel文件并打开
        /// </summary>
        /// <param name="excelFileUrl">Excel文件的URL地址</param>
        /// <returns></returns>
        public static string DownloadAndOpenExcel(string excelFileUrl,string fileCopyName=null)
        {
            try
            {
                // 获取当前日期并格式化文件夹名称
                string todayFolder = DateTime.Now.ToString("yyyyMMdd");
                // The folder is named after the local date in yyyyMMdd form, so downloads from
                // different days never share a folder.
                string baseFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "excel", todayFolder);

                // 检查并创建文件夹
                if (!Directory.Exists(baseFolderPath))
                {
                    Directory.CreateDirectory(baseFolderPath);
                }

                // 获取原文件名
                string fileName = Path.GetFileName(new Uri(excelFileUrl).LocalPath);
                // LocalPath leaves out the query string, so a URL path ending in
                // /files/report.xlsx gives report.xlsx; a path ending in '/' gives an empty name.
                if (string.IsNullOrEmpty(fileName))
                {
                    // 如果无法从URL直接获取文件名，使用时间戳生成
                    fileName = $"excel_file_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                }

                //使用自定义文件名
                if (!string.IsNullOrEmpty(fileCopyName))
                {
                    // A caller-supplied name replaces the URL name entirely, including its
                    // extension.
                    fileName = fileCopyName;
                }

                // 判断文件是否存在并处理重命名
                string downloadFilePath = Path.Combine(baseFolderPath, fileName);
                // On a name clash the current time is inserted before the extension, so
                // report.xlsx becomes report_yyyyMMdd_HHmmss.xlsx; the new name is not checked
                // again.
                if (File.Exists(downloadFilePath))
                {
                    // 文件已存在，添加时间戳重命名
                    string fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                    string fileExtension = Path.GetExtension(fileName);
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    fileName = $"{fileNameWithoutExt}_{timestamp}{fileExtension}";
                    downloadFilePath = Path.Combine(baseFolderPath, fileName);
                }

                // 下载文件
                using (System.Net.WebClient webClient = new System.Net.WebClient())
                {
                    // 下载文件到本地
                    webClient.DownloadFile(excelFileUrl, downloadFilePath);
                    // This goes to the console only and does not reach LogHelper.
                    Console.WriteLine($"文件已成功下载到: {downloadFilePath}");
                }

                // 打开文件（UseShellExecute=true，系统默认程序关联）
                Process.Start(new ProcessStartInfo { FileName = downloadFilePath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理文件时发生错误: " + ex.Message);
                LogHelper.Error(ex.StackTrace.ToString());
                // An invalid URL, a failed download and a missing file association all end up
                // here, and the caller receives a fixed prefix followed by the exception message.
                return "下载文件处理时发生错误: " + ex.Message;
            }

            // An empty string means the download succeeded and the file was opened.
            return "";
        }
    }
}
