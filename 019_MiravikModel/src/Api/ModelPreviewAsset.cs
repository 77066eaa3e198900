namespace Miravik.Model.Api
{
    /// <summary>
    /// 模型预览文件：type 为 image、glb 或 obj。
    /// </summary>
    public class ModelPreviewAsset
    {
        /// <summary>类型</summary>
        public string type { get; set; }

        /// <summary>路径</summary>
        public string path { get; set; }

        /// <summary>标题（文件名）</summary>
        public string title { get; set; }
    }
}
