namespace Miravik.Model
{
    /// <summary>
    /// 窗体类型：Local.GetMiravikSize 按类型给出窗体大小。
    /// </summary>
    public enum FormEnum
    {
        /// <summary>设置窗体</summary>
        SettingForm,
        /// <summary>错误信息窗体</summary>
        ErrorForm
    }
}
