using System;
using System.Windows.Forms;
using Office = Microsoft.Office.Core;
using Miravik.Common;

namespace EvvoTec
{
    public partial class RibbonUI
    {
        /// <summary>
        /// 执行按钮功能；deferScreenUpdating 时执行期间关闭屏幕刷新，结束后恢复原状态。
        /// </summary>
        private static void RunWithScreenUpdating(Action action, bool deferScreenUpdating)
        {
            var app = deferScreenUpdating ? Globals.ThisAddIn.Application : null;
            if (app == null)
            {
                action?.Invoke();
                return;
            }
            bool screenUpdating = app.ScreenUpdating;
            app.ScreenUpdating = false;
            try
            {
                action?.Invoke();
            }
            finally
            {
                app.ScreenUpdating = screenUpdating;
            }
        }

        /// <summary>
        /// 大范围操作前请用户确认；返回 false 时不做任何修改。
        /// </summary>
        private static bool ConfirmLargeWorksheetOperation(string operationName, long cellCount, long rowCount, long columnCount)
        {
            string message = $"{operationName}将处理 {cellCount:N0} 个单元格（{rowCount:N0} 行 × {columnCount:N0} 列），可能需要较长时间。{Environment.NewLine}是否继续？";
            return MessageBox.Show(message, MiravikInfo.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
