namespace Miravik.Mix
{
    public partial class ProgressForm
    {
        /// <summary>无说明文字的进度窗口，标题由调用方设置 Text。</summary>
        public ProgressForm() : this(string.Empty, string.Empty)
        {
        }

        /// <summary>只更新进度（0–100），说明文字不变。</summary>
        public void UpdateProgress(int percent)
        {
            UpdateProgress(percent, null);
        }
    }
}
