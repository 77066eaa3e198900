/*
 * A singleton that gives shared code the UI-thread control and the Excel application. MainForm
 * returns WindowTask.UiInvoker and throws while the host has not set it, so code that switches to
 * the UI thread fails early instead of getting null. XlApp reads ExcelHelper.Application on every
 * access.
 */
using System;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Miravik.Mix.Controls;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 共享的宿主对象：UI 线程控件与 Excel 应用程序。
    /// </summary>
    public class GlobalPage
    {
        public static GlobalPage Instance { get; } = new GlobalPage();

        private GlobalPage()
        {
        }

        /// <summary>用于切回 UI 线程的控件（宿主设置的 WindowTask.UiInvoker）。</summary>
        public Control MainForm
        {
            get
            {
                if (WindowTask.UiInvoker == null)
                    throw new InvalidOperationException("宿主未设置 WindowTask.UiInvoker");
                return WindowTask.UiInvoker;
            }
        }

        public Excel.Application XlApp => ExcelHelper.Application;

        /// <summary>
        /// 重新显示 Excel 窗口后调用：窗口处于最小化时还原为普通窗口（参数为调用方传入的行/列边距，未使用）。
        /// </summary>
        public void LaunchNarrowBorderIfNoNeed(int rowMargin, int columnMargin)
        {
            var app = XlApp;
            // Returns quietly when no Excel application is available; only a minimized active
            // window is changed.
            if (app == null) return;
            var window = app.ActiveWindow;
            if (window != null && window.WindowState == Excel.XlWindowState.xlMinimized)
                window.WindowState = Excel.XlWindowState.xlNormal;
        }
    }
}
