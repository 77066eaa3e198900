/*
 * Reads an image from the clipboard, either a bitmap or the first file in a copied file list, and
 * uploads it as Base64 PNG text to the Image2Sheet action of the business API. On a successful
 * JSON reply, it passes the HTML-decoded Data string to ExcelInsertHelper.InsertTableIntoExcel.
 * GetImageFromClipboard supplies the image to RecognitionClipboard. Each failure, from a missing
 * image to a bad status code, an unparseable reply or an exception, ends in a message box, and
 * other unexpected exceptions are also logged through ExceptionHandler.
 */
using Miravik.License;
using Miravik.Common;
using System;
using System.Net.Http;
using System.Text;
using System.Drawing.Imaging;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Windows.Forms;

namespace Miravik.Controls
{
    /// <summary>
    /// Holds only static methods and keeps no state between calls.
    /// </summary>
    public class OCRHelper
    {
        /// <summary>
        /// 获得系统剪贴板图片
        /// </summary>
        /// <returns></returns>
        public static System.Drawing.Image GetImageFromClipboard()
        {
            // A bitmap on the clipboard, such as a screenshot, is used directly and takes
            // precedence over a copied file list.
            var image = System.Windows.Forms.Clipboard.GetImage();

            // 如果直接拿到图片（可能是截图）
            if (image != null)
                return image;

            // 如果剪贴板里是“文件”（复制的图片文件）
            if (System.Windows.Forms.Clipboard.ContainsFileDropList())
            {
                var files = System.Windows.Forms.Clipboard.GetFileDropList();
                if (files.Count > 0)
                {
                    // Only the first file is tried; a file that is not an image makes
                    // Image.FromFile throw, and the error is reported below.
                    string path = files[0];  // 取第一张图片路径

                    try
                    {
                        image = System.Drawing.Image.FromFile(path);
                        return image;
                    }
                    catch (Exception ex)
                    {
                        // Because null is returned after this message, the caller then also
                        // reports that no image was found.
                        System.Windows.Forms.MessageBox.Show("读取文件 " + path + " 时发生错误: " + ex.Message);
                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// 从剪贴板图片识别转excel表
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static void RecognitionClipboard(int userId)
        {
            var img = GetImageFromClipboard();
            if (img == null)
            {
                System.Windows.Forms.MessageBox.Show("未检测到图片，请先复制再识别。");
                return;
            }

            //调用新的图片上传方法
            /*
             * 本方法在eXCEL客户端与云端的OCRApi.ashx?action=Image2Sheet通讯
            */
            var message = string.Empty;
            try
            {
                using var ms = new System.IO.MemoryStream();
                // The image is encoded as PNG, whatever its source format, and sent as Base64 text
                // with a text/plain content type.
                img.Save(ms, ImageFormat.Png);

                var sc = new StringContent(Convert.ToBase64String(ms.ToArray()), Encoding.UTF8, "text/plain");
                using var client = new HttpClient();
                // The 60-second timeout covers the whole request, including reading the reply
                // headers.
                client.Timeout = TimeSpan.FromSeconds(60);

                // BusinessApiRequest.Create builds the POST request for the Image2Sheet action
                // with the user id, and the request is disposed when the method ends.
                using var request = BusinessApiRequest.Create(HttpMethod.Post, "/serve/OCRApi.ashx?action=Image2Sheet", userId);
                request.Content = sc;

                // The call blocks the calling thread until the reply arrives or the timeout
                // passes.
                using var response = client.SendAsync(request).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    var resultContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    try
                    {
                        JObject jRes = JObject.Parse(resultContent);
                        // The reply must be a JSON object with a boolean Success field; a missing
                        // or non-boolean field throws and is reported as a parse error below.
                        bool success = (bool)jRes["Success"];

                        message = (string)jRes["Message"];
                        if (success)
                        {
                            // An exception thrown by the insert call is caught by the catch below
                            // and shown under the same parse-error message.
                            Controls.Excel.ExcelInsertHelper.InsertTableIntoExcel(HttpUtility.HtmlDecode((string)jRes["Data"]), true);
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show("操作失败，原因: " + message);
                        }
                    }
                    catch (Exception ex)
                    {
                        message = "解析服务器返回数据出错: " + ex.Message;
                        System.Windows.Forms.MessageBox.Show(message);
                    }
                }
                else
                {
                    message = string.Format("图片上传失败，状态码: {0}", response.StatusCode);
                    System.Windows.Forms.MessageBox.Show(message);
                }
            }
            catch (TimeoutException ex)
            {
                System.Windows.Forms.MessageBox.Show("超时异常: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                //记录异常信息并提示
                ExceptionHandler.LogException(new ErrorInfo()
                {
                    ErrorCode = "RecognitionClipboard",
                    Message = ex.Message,
                    StackTrace = ex.StackTrace.ToString(),
                    Module = "图片转表格"
                });

                System.Windows.Forms.MessageBox.Show("发生异常: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
