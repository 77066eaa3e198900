/*
 * Runs VBA source supplied as a string. It adds a temporary standard module to the active
 * workbook's project, names it with a GUID, writes the code into it and runs the given procedure
 * via Application.Run. The module is always removed afterwards and the VBE window hidden. Failures
 * are logged and rethrown to the caller.
 */
using System;
using Miravik.Common;
using Microsoft.Office.Interop.Excel;
using Microsoft.Vbe.Interop;

namespace Miravik.Controls
{
    public class VBAHelperV2
    {
        /// <summary>
        /// Bound to the shared ExcelHandler instance when the object is constructed.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application ExcelApp = ExcelHandler.Instance.xlApp;

        /// <summary>
        /// 字符串源码（以 Sub 包裹的 VBA）
        /// </summary>
        /// <param name="vbaCode"></param>
        /// <param name="entryProcName"></param>
        public void ExecuteVbaFromString(string vbaCode, string entryProcName)
        {
            // Runs before argument validation, so even a call with empty arguments minimises the
            // VBE window.
            ExcelApp.VBE.MainWindow.WindowState = vbext_WindowState.vbext_ws_Minimize;
            if (string.IsNullOrWhiteSpace(vbaCode))
                throw new ArgumentException("VBA 代码不能为空", nameof(vbaCode));
            if (string.IsNullOrWhiteSpace(entryProcName))
                throw new ArgumentException("入口过程名不能为空", nameof(entryProcName));

            var project = ExcelApp.ActiveWorkbook.VBProject;
            VBComponent tempComp = null;
            string modName = null;

            try
            {
                // 插入一个标准模块
                tempComp = project.VBComponents.Add(vbext_ComponentType.vbext_ct_StdModule);

                // 为模块起名（前缀 + N。可能失败，失败则沿用默认名 Module1 等）
                try
                {
                    // The GUID "N" format is 32 hex digits without dashes, so the name is a valid,
                    // effectively unique module name.
                    modName = "TempModule_" + Guid.NewGuid().ToString("N");
                    tempComp.Name = modName; // 可能抛出异常（重名等）
                }
                catch (Exception)
                {
                    // The Run call below uses whatever name the module actually ended up with.
                    modName = tempComp.Name; // 用系统分配的默认名（如 Module1）

                }


                // 把源码写进模块
                tempComp.CodeModule.AddFromString(vbaCode);

                // 调用入口过程
                ExcelApp.Run($"{modName}.{entryProcName}");
            }
            catch (Exception e)
            {
                LogHelper.WriteLog(string.Format("VBA 执行出错：{0}", e));
                // A bare throw keeps the original stack trace after the error is logged.
                throw;
            }
            finally
            {
                if (tempComp != null)
                {
                    // Removal runs on success and on failure, so the project does not keep
                    // temporary modules. A removal failure is logged only, so the exception from
                    // the try block is the one that reaches the caller.
                    try { project.VBComponents.Remove(tempComp); }
                    catch (Exception e) { LogHelper.WriteLog(string.Format("移除临时模块失败：{0}", e)); }
                }
                ExcelApp.VBE.MainWindow.Visible = false;//隐藏 VBE 窗口
            }
        }
    }
}
