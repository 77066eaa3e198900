/*
 * Fetches an image over HTTP into a Bitmap, logging a warning and returning null on any failure,
 * and redraws a Bitmap at a given size with high-quality settings. Both methods hand back a new
 * bitmap that the caller must dispose; the input to ResizeImage is left untouched.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;

namespace Miravik.Common
{
    /// <summary>
    /// 图片下载与缩放。
    /// </summary>
    public static class ImageHelper
    {
        /// <summary>下载图片（如微信头像）；地址为空或下载失败返回 null。</summary>
        public static Bitmap LoadImageFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    // Blocks the calling thread until the bytes arrive or the 15-second client
                    // timeout throws into the catch below.
                    byte[] bytes = client.GetByteArrayAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
                    using (var stream = new MemoryStream(bytes))
                    using (var image = Image.FromStream(stream))
                    {
                        // Copying into a new Bitmap detaches the result from the MemoryStream,
                        // which Image.FromStream needs kept open but which is disposed on return.
                        return new Bitmap(image);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("下载图片失败: " + url + " " + ex.Message);
                return null;
            }
        }

        /// <summary>把图片缩放为 width × height 的新位图（高质量插值）。</summary>
        public static Bitmap ResizeImage(Bitmap image, int width, int height)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            // Sizes below 1 are raised to 1 because Bitmap rejects zero or negative dimensions;
            // the aspect ratio is not kept.
            var result = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            // 缩放后保留原图的分辨率；libgdiplus 新建或复制的位图不带分辨率 (0)，SetResolution 不接受 0。
            if (image.HorizontalResolution > 0 && image.VerticalResolution > 0)
                result.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(image, 0, 0, result.Width, result.Height);
            }
            return result;
        }
    }
}
