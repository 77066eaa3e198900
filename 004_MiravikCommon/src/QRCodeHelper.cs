/*
 * Encodes text as a QR code through QRCoder at error-correction level Q. It saves the image as a
 * PNG in a QRCodes folder under the application's base directory and returns the image with the
 * file's absolute path in a QRCodeResult. File names come from the local time to the millisecond.
 * pixelsPerModule sets each module's side, so the default 10 draws every module as 10×10 pixels.
 * The returned Bitmap is a clone made inside the using scope, separate from the image that was
 * saved.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using QRCoder;

namespace Miravik.Common
{
    /// <summary>
    /// 二维码生成结果类（支持图片和文件）
    /// </summary>
    public class QRCodeResult
    {
        /// <summary>
        /// 生成的二维码图片
        /// </summary>
        public Bitmap Bitmap { get; set; }

        /// <summary>
        /// 二维码保存的文件路径（绝对路径）
        /// </summary>
        public string FilePath { get; set; }
    }

    /// <summary>
    /// 二维码工具类
    /// </summary>
    public static class QRCodeHelper
    {
        /// <summary>
        /// 生成并保存二维码到程序目录下的 QRCodes 文件夹
        /// </summary>
        /// <param name="data">要生成二维码的文本数据</param>
        /// <param name="pixelsPerModule">每个模块的像素大小（影响二维码图片尺寸）</param>
        /// <returns>包含二维码图片和绝对路径的结果对象</returns>
        public static QRCodeResult GenerateAndSaveQRCode(string data, int pixelsPerModule = 10)
        {
            // 严格获取 exe 运行所在目录（确保路径正确性）
            string saveDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QRCodes");

            // 创建保存目录（如果不存在）
            if (!Directory.Exists(saveDirectory))
            {
                // This runs only when the folder is missing, so the save has a target directory on
                // the first call.
                Directory.CreateDirectory(saveDirectory);
            }

            // 生成二维码
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCode qrCode = new QRCode(qrGenerator.CreateQrCode(data, QRCodeGenerator.ECCLevel.Q)))
            {
                // 获取二维码图片
                Bitmap qrCodeImage = qrCode.GetGraphic(pixelsPerModule);

                // 生成唯一文件名（时间戳+毫秒）
                string fileName = $"QRCode_{DateTime.Now:yyyyMMddHHmmssfff}.png";
                // 组合绝对路径
                string absoluteFilePath = Path.Combine(saveDirectory, fileName);

                // 保存图片到绝对路径
                qrCodeImage.Save(absoluteFilePath, ImageFormat.Png);

                // 返回包含图片和绝对路径的结果
                return new QRCodeResult
                {
                    Bitmap = (Bitmap)qrCodeImage.Clone(),
                    FilePath = absoluteFilePath // 存储绝对路径
                };
            }
        }
    }
}
