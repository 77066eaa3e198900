/*
 * Runs a VBA procedure given as source text inside the active PowerPoint presentation. It adds a
 * temporary standard module, loads the text into it, calls the procedure through Application.Run
 * as "Module.Procedure", and then removes the module. The VBA editor's main window is minimized
 * first and hidden once the run ends.
 */
using Miravik.Common;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Vbe.Interop;
using System;

namespace Miravik.PowerPoint.Component
{
    public class VBAHelperV2
    {
        // 从 PptHandler 单例获取 PowerPoint 应用实例
        private Application PowerPointApp => PptHandler.Instance.pptApp;

        /// <summary>
        /// 从输入的 VBA 代码字符串中执行指定的宏或过程。
        /// </summary>
        /// <param name="vbaCode">包含 VBA 代码的字符串。</param>
        /// <param name="entryProcName">要执行的公共过程名称（不处理返回值）。</param>
        public void ExecuteVbaFromString(string vbaCode, string entryProcName)
        {
            try
            {
                // 最小化 VBA 编辑器窗口
                PowerPointApp.VBE.MainWindow.WindowState = vbext_WindowState.vbext_ws_Minimize;

                if (string.IsNullOrWhiteSpace(vbaCode))
                    throw new ArgumentException("VBA 代码不能为空", nameof(vbaCode));
                if (string.IsNullOrWhiteSpace(entryProcName))
                    throw new ArgumentException("入口过程名不能为空", nameof(entryProcName));

                var presentation = PowerPointApp.ActivePresentation;
                var vbaProject = presentation.VBProject;
                // Stays null until Add succeeds, so the finally block removes a module only when
                // one was actually created.
                VBComponent vbaModule = null;
                string moduleName = null;

                try
                {
                    // 添加临时标准模块
                    vbaModule = vbaProject.VBComponents.Add(vbext_ComponentType.vbext_ct_StdModule);
                    try
                    {
                        // The "N" format yields 32 hex digits without hyphens, giving a unique
                        // identifier-safe name that cannot clash with existing modules.
                        moduleName = "TempModule_" + Guid.NewGuid().ToString("N");
                        vbaModule.Name = moduleName;
                    }
                    catch (Exception)
                    {
                        // Keeping the default name still lets Run qualify the procedure with the
                        // module it lives in.
                        moduleName = vbaModule.Name; // 若重命名失败，退回默认名称
                    }

                    // 将 VBA 代码写入临时模块
                    vbaModule.CodeModule.AddFromString(vbaCode);

                    // 使用 Run 方法直接执行宏，并捕获异常
                    PowerPointApp.Run(moduleName + "." + entryProcName);
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog($"VBA 执行出错：{ex}");
                    // A bare throw keeps the original stack trace after logging.
                    throw; // 重新抛出，供外层 catch 捕获
                }
                finally
                {
                    // 移除临时模块
                    if (vbaModule != null)
                    {
                        try
                        {
                            vbaProject.VBComponents.Remove(vbaModule);
                        }
                        catch (Exception ex)
                        {
                            // Removal errors are only logged, so they do not replace an exception
                            // already propagating from the run.
                            LogHelper.WriteLog($"移除临时模块失败：{ex}");
                        }
                    }
                    // 隐藏 VBA 编辑器窗口
                    PowerPointApp.VBE.MainWindow.Visible = false;
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so argument errors and COM errors reach the caller as they
                // were raised.
                throw;
            }
        }
    }
}
