using Microsoft.Office.Interop.Excel;
using Miravik.Mix.Controls;

namespace Miravik.Mix
{
    /// <summary>
    /// 当前 Excel 的选区与活动工作表。
    /// </summary>
    public static class ExcelActiveSelection
    {
        /// <summary>
        /// address 为空或 "0" 时返回当前选区（不是单元格区域时为 null），否则返回活动工作表上该地址的区域。
        /// </summary>
        public static Range Get(string address)
        {
            Application app = ExcelHelper.Application;
            if (app == null) return null;
            if (string.IsNullOrEmpty(address) || address == "0")
                return app.Selection as Range;
            Worksheet sheet = app.ActiveSheet as Worksheet;
            return sheet?.Range[address];
        }

        public static Worksheet GetActiveWorksheet()
        {
            return ExcelHelper.Application?.ActiveSheet as Worksheet;
        }
    }
}
