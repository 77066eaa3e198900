/*
 * Opens the OCR/PDF site page at the given size in a non-modal window with a fixed title.
 */
using System.Drawing;
using Miravik.Common;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// PDF 识别：在窗口中打开 OCR/PDF 网站页面（MiravikAddress.OCRPdf）。
    /// </summary>
    public static class OCRPdf
    {
        public static void Show(Size size)
        {
            var form = new WebViewForm(MiravikAddress.OCRPdf, size, true, true, true) { Text = "PDF识别" };
            form.Show();
        }
    }
}
