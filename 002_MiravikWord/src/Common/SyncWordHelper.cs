/*
 * Refreshes the local Word help-link JSON by requesting a zipped copy from the server, sending the
 * local file's last-write time, and unpacking it over the existing file.
 */
using Miravik.Common;
using System;
using System.IO;
using System.Net;

namespace Miravik.Word.Common
{
    public class SyncWordHelper
    {
        public static void SyncHelp()
        {
            string JsonfileName = "WordHelpLinks.json";
            string ZipfileName = "WordHelpLinks.zip";
            string defaultFilePath = Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", JsonfileName);
            string downloadFilePath = Path.Combine(MiravikInfo.CurrentPath, "Resources", "data", ZipfileName);
            // Removing a leftover zip first means the existence and length check below only sees
            // what this run downloaded.
            if (File.Exists(downloadFilePath)) File.Delete(downloadFilePath);

            // With no local JSON the request carries DateTime.MinValue, formatted as 0001-01-01
            // 00:00:00.
            DateTime lastWriteTime = DateTime.MinValue;

            if (File.Exists(defaultFilePath))
            {
                FileInfo fileInfo = new FileInfo(defaultFilePath);
                lastWriteTime = fileInfo.LastWriteTime;
            }

            //调用接口下载
            string downloadUrl = MiravikInfo.Domain + "/serve/FunctionAPI.ashx?action=DownloadHelp&lastWriteTime=" + lastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") + "&fileName=" + ZipfileName + "&type=word";

            using (WebClient webClient = new WebClient())
            {
                try
                {
                    webClient.DownloadFile(new Uri(downloadUrl), downloadFilePath);

                    // An empty download is treated as nothing to apply and leaves the current JSON
                    // untouched.
                    if (File.Exists(downloadFilePath) && new FileInfo(downloadFilePath).Length != 0)
                    {
                        try
                        {
                            ZipHelper.Decompress(downloadFilePath, defaultFilePath);
                            LogHelper.Error("同步帮助数据成功");
                        }

                        catch (Exception ex)
                        {
                            LogHelper.Error("下载帮助数据 解压 失败！<br/>" + ex.Message);
                            // Unpack errors are logged and the method returns without rethrowing.
                            return;

                        }
                    }

                }
                catch (Exception ex)
                {
                    // Download errors are logged here instead of being thrown to the caller.
                    LogHelper.Error("下载帮助数据异常！<br/>" + ex.Message);

                }

            }

        }

    }
}
