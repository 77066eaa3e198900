namespace Miravik.Mix
{
    /// <summary>
    /// 界面与排版单位换算（Word 页面设置以磅为单位，界面以厘米显示）。
    /// </summary>
    public static partial class WinformHelper
    {
        /// <summary>每厘米的磅数：1 英寸 = 72 磅 = 2.54 厘米。</summary>
        private const float PointsPerCentimeter = 72f / 2.54f;

        /// <summary>磅 → 厘米</summary>
        public static float ToCentimeters(float points)
        {
            return points / PointsPerCentimeter;
        }

        /// <summary>厘米 → 磅</summary>
        public static float ToPoints(float centimeters)
        {
            return centimeters * PointsPerCentimeter;
        }
    }
}
