namespace Miravik.Mix.Common
{
    /// <summary>
    /// 一个功能项（功能区按钮）：“我的功能”列表按 KeyID 保存，执行时调用 FunctionName(FunctionParam)。
    /// </summary>
    public class Feature
    {
        public string KeyID { get; set; }
        public string name { get; set; }
        public string FunctionName { get; set; }
        public string FunctionParam { get; set; }
        public string HtmlName { get; set; }
        public string help_url { get; set; }
        public string parent { get; set; }
        public int sortNo { get; set; }
        public string xml_id { get; set; }
        public string xml_label { get; set; }
        public string xml_onAction { get; set; }
        public string xml_tags { get; set; }
        public string xml_supertip { get; set; }
    }
}
