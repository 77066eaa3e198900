/*
 * Finds a running spreadsheet application to automate. It asks ExcelStaHandler first, then
 * ExcelHandler, and only when both yield nothing does it query the running object table by ProgID.
 * Errors from the first two sources are logged and skipped so that the next source is tried.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;

namespace MelraTec.Common
{
    public static class ExcelApplicationResolver
    {
        public static Application GetApplication(out bool releaseApp)
        {
            releaseApp = false;

            try
            {
                Application app = ExcelStaHandler.Instance?.GetApplication();
                if (app != null)
                {
                    return app;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("通过 ExcelStaHandler 获取易造价表格宿主失败: " + ex.Message);
            }

            try
            {
                Application app = ExcelHandler.Instance?.xlApp;
                if (app != null)
                {
                    return app;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("通过 ExcelHandler 获取易造价表格宿主失败: " + ex.Message);
            }

            return GetApplicationFromRunningObjectTable(out releaseApp);
        }

        /// <summary>
        /// Tries each ProgID in order and returns the first active instance; if none can be
        /// attached, the last COM error is rethrown.
        /// </summary>
        private static Application GetApplicationFromRunningObjectTable(out bool releaseApp)
        {
            string[] progIds = { "KET.Application", "ET.Application", "Excel.Application" };
            Exception lastError = null;

            foreach (string progId in progIds)
            {
                try
                {
                    // Marshal.GetActiveObject only attaches to an instance already registered as
                    // running; it does not start one.
                    Application app = (Application)Marshal.GetActiveObject(progId);
                    releaseApp = false;
                    return app;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    LogHelper.Info("Resolve spreadsheet host from ROT failed: " + progId + ", " + ex.Message);
                }
            }

            releaseApp = false;
            throw lastError ?? new InvalidOperationException("No running Excel/WPS spreadsheet host was found.");
        }

        public static void ReleaseApplication(Application app, bool releaseApp)
        {
        }
    }
}
