namespace Miravik.Mix.Common
{
    public static partial class ExportImageRules
    {
        /// <summary>
        /// 按清晰度算出导出宽度（像素）：baseWidth 为 standard 的宽度，high 2 倍，ultra 3 倍（同 ResizeImage）；不小于 1。
        /// </summary>
        public static int GetExportWidth(string quality, int baseWidth)
        {
            return System.Math.Max(1, (int)System.Math.Round(baseWidth * GetScale(quality)));
        }
    }
}
