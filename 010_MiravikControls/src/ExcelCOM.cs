/*
 * Reads and applies Excel display, print and calculation options on the shared application from
 * ExcelHandler.Instance.xlApp. ExcelSettingApply reads five true/false options from the ChkSetUp
 * section of the INI file. It pushes each onto the active window, worksheet or workbook, or onto
 * the application; a key that is missing or unreadable counts as false. Every access goes through
 * helpers that log a failure and carry on, so COM errors do not leave this class. A getter that
 * cannot reach its target reports false. Setters compare before writing, so an option already at
 * the wanted value is only read.
 */
using Microsoft.Office.Interop.Excel;
using System;

namespace Miravik.Controls
{
    /// <summary>
    /// 易造价Excel通用控制
    /// </summary>
    public class ExcelCOM
    {
        private static Application GetApplication()
        {
            // The null-conditional gives null when ExcelHandler.Instance is itself null, and every
            // caller treats null as no Excel being available.
            return Miravik.Common.ExcelHandler.Instance?.xlApp;
        }

        /// <summary>
        /// The context text only goes into the log line, naming the operation that asked; false
        /// means the out value is null, whether nothing was active or the COM call threw.
        /// </summary>
        private static bool TryGetActiveWindow(out Microsoft.Office.Interop.Excel.Window window, string context)
        {
            window = null;
            try
            {
                window = GetApplication()?.ActiveWindow;
                return window != null;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM {context} 获取活动窗口失败: {ex.Message}");
                return false;
            }
        }

        private static bool TryGetActiveWorksheet(out Microsoft.Office.Interop.Excel.Worksheet worksheet, string context)
        {
            worksheet = null;
            try
            {
                // The as cast yields null when the active sheet is not a worksheet, such as a
                // chart sheet, so that case counts as unavailable.
                worksheet = GetApplication()?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                return worksheet != null;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM {context} 获取活动工作表失败: {ex.Message}");
                return false;
            }
        }

        private static bool TryGetActiveWorkbook(out Microsoft.Office.Interop.Excel.Workbook workbook, string context)
        {
            workbook = null;
            try
            {
                workbook = GetApplication()?.ActiveWorkbook;
                return workbook != null;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM {context} 获取活动工作簿失败: {ex.Message}");
                return false;
            }
        }

        private static bool ReadBoolSetting(string key, bool defaultValue)
        {
            // The default is passed as its ToString text, "True" or "False", so a missing key
            // comes back in a form bool.TryParse accepts.
            string value = Miravik.Common.IniFunction.getString(
                "ChkSetUp",
                key,
                defaultValue.ToString(),
                Miravik.Common.IniFunction.FileName);

            // bool.TryParse ignores case, so "true" and "TRUE" both count; other text such as "1"
            // falls back to defaultValue.
            return bool.TryParse(value, out bool setting) ? setting : defaultValue;
        }

        /// <summary>
        /// A false return means the value could not be read; value is then left false.
        /// </summary>
        private static bool TryReadDisplayZeros(out bool value)
        {
            value = false;
            if (!TryGetActiveWindow(out Microsoft.Office.Interop.Excel.Window window, "读取零值显示"))
            {
                return false;
            }

            try
            {
                value = window.DisplayZeros;
                return true;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM 读取零值显示失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Does nothing when no window is active; a failing write is logged and not rethrown.
        /// </summary>
        private static void TrySetDisplayZeros(bool value)
        {
            if (!TryGetActiveWindow(out Microsoft.Office.Interop.Excel.Window window, "设置零值显示"))
            {
                return;
            }

            try
            {
                // Writing only on a difference keeps an unchanged option to a single read.
                if (window.DisplayZeros != value)
                {
                    window.DisplayZeros = value;
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM 设置零值显示失败: {ex.Message}");
            }
        }

        private static bool TryReadSingleColorPrint(out bool value)
        {
            value = false;
            if (!TryGetActiveWorksheet(out Microsoft.Office.Interop.Excel.Worksheet worksheet, "读取单色打印"))
            {
                return false;
            }

            try
            {
                value = worksheet.PageSetup.BlackAndWhite;
                return true;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM 读取单色打印失败: {ex.Message}");
                return false;
            }
        }

        private static void TrySetSingleColorPrint(bool value)
        {
            if (!TryGetActiveWorksheet(out Microsoft.Office.Interop.Excel.Worksheet worksheet, "设置单色打印"))
            {
                return;
            }

            try
            {
                if (worksheet.PageSetup.BlackAndWhite != value)
                {
                    worksheet.PageSetup.BlackAndWhite = value;
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM 设置单色打印失败: {ex.Message}");
            }

            // Kept in its own try so page breaks are still hidden when the colour setting fails;
            // this runs whichever value was requested.
            try
            {
                if (worksheet.DisplayPageBreaks)
                {
                    worksheet.DisplayPageBreaks = false;
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM 关闭分页符显示失败: {ex.Message}");
            }
        }

        private static bool TryReadPrecisionAsDisplayed(out bool value)
        {
            value = false;
            if (!TryGetActiveWorkbook(out Microsoft.Office.Interop.Excel.Workbook workbook, "读取当前精度"))
            {
                return false;
            }

            try
            {
                value = workbook.PrecisionAsDisplayed;
                return true;
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM 读取当前精度失败: {ex.Message}");
                return false;
            }
        }

        private static void TrySetPrecisionAsDisplayed(bool value)
        {
            if (!TryGetActiveWorkbook(out Microsoft.Office.Interop.Excel.Workbook workbook, "设置当前精度"))
            {
                return;
            }

            try
            {
                // PrecisionAsDisplayed belongs to one workbook, so only the active workbook is
                // changed, not other open ones.
                if (workbook.PrecisionAsDisplayed != value)
                {
                    workbook.PrecisionAsDisplayed = value;
                }
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Info($"ExcelCOM 设置当前精度失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 恢复易造价界面设置信息(方法一)
        /// </summary>
        public static void ExcelSettingApply()
        {
            //显示零值
            TrySetDisplayZeros(ReadBoolSetting("chkShowZero", false));

            //单色打印
            TrySetSingleColorPrint(ReadBoolSetting("chkSingleColorPrint", false));

            //自动重算
            CalculationAutomatic = ReadBoolSetting("chkAutoReCalculation", false);

            //当前精度
            TrySetPrecisionAsDisplayed(ReadBoolSetting("chkCurrentPrecision", false));

            //回车右移
            EnterRightMove = ReadBoolSetting("chkEnterRightMove", false);
        }

        /// <summary>
        /// 显示零值
        /// </summary>
        public bool DisplayZeros
        {
            get
            {
                // A failed read and a real false look the same to the caller, because the helper
                // returns false in both cases.
                return TryReadDisplayZeros(out bool value) && value;
            }
            set
            {
                TrySetDisplayZeros(value);
            }
        }

        /// <summary>
        /// 单色打印
        /// </summary>
        public bool SingleColorPrint
        {
            get
            {
                return TryReadSingleColorPrint(out bool value) && value;
            }
            set
            {
                TrySetSingleColorPrint(value);
            }
        }

        /// <summary>
        /// 自动重算
        /// </summary>
        public static bool CalculationAutomatic
        {
            get
            {
                try
                {
                    Application xlApp = GetApplication();
                    // Only xlCalculationAutomatic counts as true; semi-automatic and manual both
                    // read as false.
                    return xlApp != null && xlApp.Calculation == XlCalculation.xlCalculationAutomatic;
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info($"ExcelCOM 读取自动重算失败: {ex.Message}");
                    return false;
                }
            }
            set
            {
                try
                {
                    Application xlApp = GetApplication();
                    // Without an application the setter returns silently, matching the getter's
                    // false.
                    if (xlApp == null)
                    {
                        return;
                    }

                    // Turning the option on forces automatic; turning it off switches to manual
                    // only from automatic, so semi-automatic is left as it is.
                    if (value)
                    {
                        if (xlApp.Calculation != XlCalculation.xlCalculationAutomatic)
                        {
                            xlApp.Calculation = XlCalculation.xlCalculationAutomatic;
                        }
                    }
                    else if (xlApp.Calculation == XlCalculation.xlCalculationAutomatic)
                    {
                        xlApp.Calculation = XlCalculation.xlCalculationManual;
                    }
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info($"ExcelCOM 设置自动重算失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 当前显示精度
        /// </summary>
        public bool PrecisionAsDisplayed
        {
            get
            {
                return TryReadPrecisionAsDisplayed(out bool value) && value;
            }
            set
            {
                TrySetPrecisionAsDisplayed(value);
            }
        }

        /// <summary>
        /// 回车右移
        /// </summary>
        public static bool EnterRightMove
        {
            get
            {
                try
                {
                    Application xlApp = GetApplication();
                    // Only xlToRight counts as true; down, up and left all read as false.
                    return xlApp != null && xlApp.MoveAfterReturnDirection == XlDirection.xlToRight;
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info($"ExcelCOM 读取回车右移失败: {ex.Message}");
                    return false;
                }
            }
            set
            {
                try
                {
                    Application xlApp = GetApplication();
                    if (xlApp == null)
                    {
                        return;
                    }

                    // Turning the option off moves the direction back to xlDown only when it is
                    // currently xlToRight, so a left or up setting is kept.
                    if (value)
                    {
                        if (xlApp.MoveAfterReturnDirection != XlDirection.xlToRight)
                        {
                            xlApp.MoveAfterReturnDirection = XlDirection.xlToRight;
                        }
                    }
                    else if (xlApp.MoveAfterReturnDirection == XlDirection.xlToRight)
                    {
                        xlApp.MoveAfterReturnDirection = XlDirection.xlDown;
                    }
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Info($"ExcelCOM 设置回车右移失败: {ex.Message}");
                }
            }
        }
    }
}
