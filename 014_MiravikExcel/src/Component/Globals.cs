/*
 * Provides the comment tool's runtime context: the current Excel application, the focused
 * container control and info/error message boxes, all reached through a single static instance. It
 * also defines a form type whose Author property can be set.
 */
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Controls;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// 批注工具用到的运行环境：当前 Excel、当前控件、消息框
    /// </summary>
    internal static partial class Globals
    {
        public static MixContextInfo MixContext { get; } = new MixContextInfo();

        internal sealed class MixContextInfo
        {
            /// <summary>当前 Excel 应用程序</summary>
            public Microsoft.Office.Interop.Excel.Application CurrentExcelApp => ExcelHandler.Instance.xlApp;

            /// <summary>当前活动窗体中获得焦点的控件</summary>
            public ContainerControl CurrentExcelControl => Form.ActiveForm?.ActiveControl as ContainerControl;

            /// <summary>消息框</summary>
            public MessageBoxes MsgBox { get; } = new MessageBoxes();
        }

        internal sealed class MessageBoxes
        {
            /// <summary>
            /// Both methods pass the message straight to InfoBox.
            /// </summary>
            public void Error(string message) => InfoBox.ShowError(message);

            public void Info(string message) => InfoBox.ShowInfo(message);
        }
    }

    /// <summary>
    /// 带批注作者的根窗体：批注签名优先取其 Author
    /// </summary>
    public class FormRoot : Form
    {
        public string Author { get; set; }
    }
}
