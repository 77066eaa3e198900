/*
 * Form whose client size comes from WindowSizeHelper for the given size type, and which is also
 * maximized for 最大化.
 */
using System.Windows.Forms;
using Miravik.Mix.Common;
using Miravik.Model;

namespace Miravik.Mix
{
    /// <summary>按尺寸类型定大小的窗体外壳。</summary>
    public class BaseForm : Form
    {
        public BaseForm(WindowSizeType size)
        {
            ClientSize = WindowSizeHelper.GetBaseWindowSize(size);
            if (size == WindowSizeType.最大化) WindowState = FormWindowState.Maximized;
        }
    }
}
