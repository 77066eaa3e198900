using Miravik.Common;

namespace Miravik.Controls.Table
{
    /// <summary>
    /// 一键美化：按当前表格美化主题（AppConfig.ini [TableBeautiful]）美化选区中的表格。
    /// </summary>
    public class TableBeautiful
    {
        /// <summary>
        /// 美化当前选区；宿主设置了 ConfiguredBeautifyOverride 时由宿主按保存的样式执行。
        /// </summary>
        /// <param name="showResultBox">是否提示美化结果</param>
        public void OneStepBeautiful(bool showResultBox)
        {
            IniOneStepExcelTableBeautify.Run(ExcelHandler.Instance.xlApp, showResultBox);
        }
    }
}
