/*
 * Reads an image from the clipboard, sends it to the business OCR endpoint and returns the
 * recognized text. GetImageFromClipboard supplies the image, taking a clipboard bitmap or else the
 * first dropped file. RecognitionClipboard encodes that image as base64 PNG, posts it, and blocks
 * until the reply arrives. Every failure is reported in a message box and yields an empty string,
 * so an empty result does not by itself say why nothing was recognized.
 */
using Microsoft.Office.Interop.Word;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System;
using Miravik.Common;
using Miravik.Model;
using System.Windows.Forms;
using System.Net.Http;
using global::Miravik.License;

namespace Miravik.Word.Components
{
    public class OCR
    {
        /// <summary>
        /// A clipboard bitmap takes precedence. Otherwise only the first file of a file-drop list
        /// is tried, and a file that cannot be loaded as an image shows an error and yields null.
        /// </summary>
        public static Image GetImageFromClipboard()
        {
            Image image = Clipboard.GetImage();

            if (image != null)
            {
                return image;
            }
            else if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                if (files.Count > 0)
                {
                    string filePath = files[0];
                    try
                    {
                        // GDI+ keeps the file open while this Image lives, so the caller must
                        // dispose it, as RecognitionClipboard does in its finally block.
                        image = Image.FromFile(filePath);
                        return image;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"读取文件 {filePath} 时发生错误: {ex.Message}");
                    }
                }
            }

            return null;
        }

        public static string RecognitionClipboard()
        {
            // With no signed-in user, the request is sent with user id 0.
            int currentUserId = UserSession.CurrentUser?.Id ?? 0;
            Image img = GetImageFromClipboard();
            if (img == null)
            {
                MessageBox.Show("未检测到图片，请先复制再识别。");
                return "";
            }

            string statusMsg = string.Empty;
            try
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    // Re-encodes whatever was loaded as PNG, and the base64 text of those bytes
                    // becomes the plain-text request body.
                    img.Save(ms, ImageFormat.Png);
                    byte[] imageBytes = ms.ToArray();
                    string base64Image = Convert.ToBase64String(imageBytes);

                    using (var request = new StringContent(base64Image, System.Text.Encoding.UTF8, "text/plain"))
                    {
                        using (var client = new HttpClient())
                        {
                            // Allows up to 60 seconds for the OCR call.
                            client.Timeout = TimeSpan.FromSeconds(60);
                            using (var httpRequest = BusinessApiRequest.Create(
                                HttpMethod.Post,
                                "/serve/OCRApi.ashx?action=Image2Sheet",
                                currentUserId))
                            {
                                httpRequest.Content = request;
                                // Blocks the calling thread until the response arrives.
                                // GetAwaiter().GetResult() rethrows the original exception rather
                                // than an AggregateException, so the catches below see it
                                // directly.
                                var responseMessage = client.SendAsync(httpRequest).GetAwaiter().GetResult();
                                try
                                {
                                    if (responseMessage.IsSuccessStatusCode)
                                    {
                                        var responseString = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                        try
                                        {
                                            // Expects a JSON object with Success, Message and
                                            // Data. A missing Success key makes the bool cast
                                            // throw, which lands in the parse-error catch below.
                                            var responseData = JObject.Parse(responseString);
                                            bool success = (bool)responseData["Success"];
                                            statusMsg = (string)responseData["Message"];
                                            if (success)
                                            {
                                                // Data is HTML-decoded before return, so a value
                                                // such as "a &lt; b" comes back as "a < b".
                                                return System.Web.HttpUtility.HtmlDecode((string)responseData["Data"]);
                                            }
                                            // A reply with Success false shows the server's
                                            // message and then falls through to the empty-string
                                            // return.
                                            MessageBox.Show($"操作失败，原因: {statusMsg}");
                                        }
                                        catch (Exception ex)
                                        {
                                            statusMsg = $"解析服务器返回数据出错: {ex.Message}";
                                            MessageBox.Show(statusMsg);
                                        }
                                    }
                                    else
                                    {
                                        statusMsg = $"图片上传失败，状态码: {responseMessage.StatusCode}";
                                        MessageBox.Show(statusMsg);
                                    }
                                }
                                finally
                                {
                                    // Runs on every path, including the successful return above,
                                    // so the response is always released.
                                    if (responseMessage != null)
                                    {
                                        ((IDisposable)responseMessage).Dispose();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (TimeoutException ex)
            {
                MessageBox.Show($"超时异常: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"发生异常: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Disposes the image after every attempt, successful or not, which also releases
                // the file opened by Image.FromFile.
                img.Dispose();
            }
            return "";
        }
    }
    
}
