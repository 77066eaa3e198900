/*
 * Returns the Excel window handle to use. Above version 14 it is the active window's handle when
 * one exists, otherwise the application's. It throws when no Excel application is available.
 */
using System;
using System.Globalization;
using Miravik.Mix.Controls;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// Office 窗口句柄。
    /// </summary>
    public static class OfficeWindowHelper
    {
        /// <summary>
        /// 当前 Excel 窗口句柄：Excel 2013 及以上取活动窗口的 Hwnd（每个工作簿一个窗口），更早版本取应用程序的 Hwnd。
        /// </summary>
        public static IntPtr GetActiveWindowHandle()
        {
            var app = ExcelHelper.Application;
            if (app == null)
                throw new InvalidOperationException("未找到Excel应用程序");

            // The version string is parsed with the invariant culture, so "16.0" gives 16.
            if (Convert.ToDouble(app.Version, CultureInfo.InvariantCulture) > 14 && app.ActiveWindow != null)
            {
                return (IntPtr)app.ActiveWindow.Hwnd;
            }
            return (IntPtr)app.Hwnd;
        }
    }
}
