using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Miravik.Mix.Common
{
    public static partial class ExportImageRules
    {
        /// <summary>
        /// 把各页图片按顺序自上而下拼成一张长图：宽度取最宽的一页，窄页居中，底色白色。
        /// 返回新位图，调用方负责释放。
        /// </summary>
        public static Bitmap ComposeLongImage(IEnumerable<string> pageFiles)
        {
            if (pageFiles == null) throw new ArgumentNullException(nameof(pageFiles));

            var pages = new List<Image>();
            try
            {
                foreach (string file in pageFiles)
                {
                    pages.Add(Image.FromFile(file));
                }
                if (pages.Count == 0)
                {
                    throw new ArgumentException("没有可拼接的页面图片。", nameof(pageFiles));
                }

                int width = pages.Max(p => p.Width);
                int height = pages.Sum(p => p.Height);
                var result = new Bitmap(width, height);
                // JPEG pages read back under libgdiplus may carry no resolution (0), which SetResolution refuses.
                if (pages[0].HorizontalResolution > 0 && pages[0].VerticalResolution > 0)
                    result.SetResolution(pages[0].HorizontalResolution, pages[0].VerticalResolution);
                using (Graphics g = Graphics.FromImage(result))
                {
                    g.Clear(Color.White);
                    int top = 0;
                    foreach (Image page in pages)
                    {
                        g.DrawImage(page, new Rectangle((width - page.Width) / 2, top, page.Width, page.Height));
                        top += page.Height;
                    }
                }
                return result;
            }
            finally
            {
                foreach (Image page in pages)
                {
                    page.Dispose();
                }
            }
        }
    }
}
