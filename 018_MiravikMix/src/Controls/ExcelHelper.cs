/*
 * Finds an Excel Application object for the host. The Application property tries an explicitly set
 * instance first, then the add-in's shared ExcelHandler handle, then the running Excel registered
 * with COM. GetExcelAppFromWindow instead starts from a main-window handle, walks to its XLDESK
 * and EXCEL7 child windows, and asks the accessibility API for that window's object model, from
 * which it takes the Application and the active workbook.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Mix.Controls
{
    /// <summary>
    /// 取得当前 Excel 应用程序对象。
    /// </summary>
    public static class ExcelHelper
    {
        private static Application _application;

        /// <summary>宿主设置的 Excel 应用程序；未设置时取加载项初始化的共享句柄（ExcelHandler），再取正在运行的 Excel 实例，取不到为 null。</summary>
        public static Application Application
        {
            get
            {
                // A value set through the setter always wins; setting null restores the fallback
                // chain.
                if (_application != null) return _application;
                try
                {
                    // Whatever the shared handle returns is used, null included. The
                    // running-object lookup is reached only when this call throws
                    // InvalidOperationException; other exceptions propagate to the caller.
                    return Miravik.Common.ExcelHandler.Instance.xlApp;
                }
                catch (InvalidOperationException)
                {
                    // 加载项尚未初始化共享句柄。
                }
                try
                {
                    // Returns null when no Excel is registered or the registered object is not an
                    // Application.
                    return Marshal.GetActiveObject("Excel.Application") as Application;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set { _application = value; }
        }

        /// <summary>Excel 应用程序及其活动工作簿。</summary>
        public class ExcelAppInfo
        {
            public Application App { get; set; }
            public Workbook ActiveWorkbook { get; set; }
        }

        private const uint OBJID_NATIVEOM = 0xFFFFFFF0;
        private static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");

        [DllImport("oleacc.dll")]
        private static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint dwObjectID, ref Guid riid,
            [MarshalAs(UnmanagedType.IDispatch)] out object ppvObject);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowTitle);

        /// <summary>
        /// 由 Excel 主窗口句柄取得该窗口所属的 Excel 应用程序（XLDESK/EXCEL7 子窗口的本机对象模型）；取不到返回 null。
        /// </summary>
        public static ExcelAppInfo GetExcelAppFromWindow(IntPtr hwnd)
        {
            try
            {
                if (hwnd == IntPtr.Zero) return null;
                IntPtr desk = FindWindowEx(hwnd, IntPtr.Zero, "XLDESK", null);
                IntPtr excel7 = desk == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(desk, IntPtr.Zero, "EXCEL7", null);
                if (excel7 == IntPtr.Zero) return null;

                Guid iid = IID_IDispatch;
                object window;
                // A non-zero result code or a null object means this window exposes no object
                // model.
                if (AccessibleObjectFromWindow(excel7, OBJID_NATIVEOM, ref iid, out window) != 0 || window == null)
                    return null;

                // The returned object is treated as an Excel Window; any cast or COM failure falls
                // through to the catch and yields null.
                var app = ((Window)window).Application;
                return new ExcelAppInfo { App = app, ActiveWorkbook = app?.ActiveWorkbook };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
