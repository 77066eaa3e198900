namespace Miravik.PowerPoint.Component.MaterialLibrary
{
    /// <summary>
    /// 演示文稿素材类型常量定义
    /// </summary>
    public static class PptMaterialTypes
    {
        /// <summary>
        /// 完整幻灯片素材
        /// </summary>
        public const string Slide = "slide";

        /// <summary>
        /// 任意 PPT 对象素材（元素转素材）
        /// </summary>
        public const string Object = "object";

        /// <summary>
        /// 文本素材
        /// </summary>
        public const string Text = "text";

        /// <summary>
        /// 文本框素材
        /// </summary>
        public const string TextBox = "textbox";

        /// <summary>
        /// 图片素材
        /// </summary>
        public const string Image = "image";

        /// <summary>
        /// 图表素材
        /// </summary>
        public const string Chart = "chart";

        /// <summary>
        /// 形状素材
        /// </summary>
        public const string Shape = "shape";
    }
}
