/*
 * Reads an image from the clipboard, either a bitmap or the first file in a copied file list. It
 * sends the image as PNG base64 text to the business API's Image2Sheet OCR action and returns the
 * HTML-decoded Data string from the JSON reply. The request is made synchronously by blocking on
 * its tasks. Every failure is shown in a message box and yields an empty string.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.License;
using Newtonsoft.Json.Linq;

namespace Miravik.PowerPoint.Component
{
    public class OCR
    {
        /// <summary>
        /// 从剪贴板获取图片
        /// </summary>
        /// <returns></returns>
        public static Image GetImageFromClipboard()
        {
            // 获取剪贴板里的图像数据
            Image clipboardImage = Clipboard.GetImage();
            // A bitmap on the clipboard takes priority over any copied files.
            if (clipboardImage != null)
            {
                return clipboardImage;
            }

            // 如果没有获取到图像数据，尝试从文件列表里获取图像文件
            if (Clipboard.ContainsFileDropList())
            {
                StringCollection filePaths = Clipboard.GetFileDropList();
                if (filePaths.Count > 0)
                {
                    // Only the first copied path is tried; if it is not a loadable image,
                    // Image.FromFile throws, the error is shown, and null is returned.
                    string firstFilePath = filePaths[0];
                    try
                    {
                        // 加载图像文件
                        clipboardImage = Image.FromFile(firstFilePath);
                        return clipboardImage;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"读取文件 {firstFilePath} 时发生错误: {ex.Message}");
                    }
                }
            }
            // Null means neither a bitmap nor a loadable first file was found.
            return null;
        }
        /// <summary>
        /// 识别图片，将识别的数据返回
        /// </summary>
        /// <returns></returns>
        public static string RecognitionClipboard()
        {
            // Falls back to user id 0 when no user is signed in; the id is passed to
            // BusinessApiRequest.Create.
            int UserId = UserSession.CurrentUser?.Id ?? 0;
            Image image = GetImageFromClipboard();
            if (image == null)
            {
                MessageBox.Show("未检测到图片，请先复制再识别。");
                // Returns the same empty string as every failure path, so callers cannot tell a
                // missing image from a failed recognition.
                return "";
            }

            string Message = string.Empty;
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // The image is re-encoded as PNG whatever its source format was.
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    string imageBase64 = Convert.ToBase64String(ms.ToArray());
                    // The body is the bare base64 text, not a multipart upload.
                    var content = new StringContent(imageBase64, Encoding.UTF8, "text/plain");

                    using (HttpClient client = new HttpClient())
                    {
                        using (HttpRequestMessage request = BusinessApiRequest.Create(
                                   HttpMethod.Post,
                                   "/serve/OCRApi.ashx?action=Image2Sheet",
                                   UserId))
                        {
                            request.Content = content;

                            Task<HttpResponseMessage> response = client.SendAsync(request);
                            // Blocks the calling thread until the response arrives; a failed send
                            // surfaces here as an AggregateException and is handled by the general
                            // catch.
                            response.Wait();
                            HttpResponseMessage httpResponse = response.Result;
                            if (!httpResponse.IsSuccessStatusCode)
                            {
                                Message = $"图片上传失败，状态码: {httpResponse.StatusCode}";
                                MessageBox.Show(Message);
                            }
                            else
                            {
                                Task<string> releaseData = httpResponse.Content.ReadAsStringAsync();

                                if (response.Wait(TimeSpan.FromSeconds(60)) == false)
                                {
                                    throw new TimeoutException("请求超时，60 秒内未收到响应。");
                                }

                                string jsonData = releaseData.Result;
                                try
                                {
                                    JObject jObject = JObject.Parse(jsonData);
                                    // A missing or non-boolean Success makes this cast throw,
                                    // which is reported below as a parse error.
                                    bool Success = (bool)jObject["Success"];
                                    Message = (string)jObject["Message"];
                                    if (Success)
                                    {
                                        // Data is HTML-decoded before it is returned, so an entity
                                        // such as "&lt;" comes back as "<".
                                        return HttpUtility.HtmlDecode((string)jObject["Data"]);
                                    }
                                    else
                                    {
                                        MessageBox.Show($"操作失败，原因: {Message}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Message = $"解析服务器返回数据出错: {ex.Message}";
                                    MessageBox.Show(Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (TimeoutException tEx)
            {
                // Timeouts get their own error box; any other exception from the upload falls to
                // the next catch.
                MessageBox.Show($"超时异常: {tEx.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"发生异常: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reached on every path that did not return recognised data.
            return "";
        }
    }
}
