using Miravik.Mix.Controls;

namespace Miravik.Mix.Util
{
    /// <summary>
    /// 取得当前 Excel 应用程序及其活动工作簿（按窗口句柄取不到时的后备）。
    /// </summary>
    public static class ExcelDataImporter
    {
        public static ExcelHelper.ExcelAppInfo GetActiveExcelApp()
        {
            var app = ExcelHelper.Application;
            return new ExcelHelper.ExcelAppInfo { App = app, ActiveWorkbook = app?.ActiveWorkbook };
        }
    }
}
