namespace Miravik.Common
{
    /// <summary>
    /// 区域格式与控件类别常量。
    /// </summary>
    public static class DataRangeFormats
    {
        /// <summary>
        /// 二元控件类别：1 = 复选框，2 = 单选框（选项按钮）。
        /// </summary>
        public static class BinaryCtr
        {
            public const int CheckBox = 1;
            public const int RadioButton = 2;
        }
    }
}
