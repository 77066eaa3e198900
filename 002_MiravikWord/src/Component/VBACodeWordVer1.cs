/*
 * Runs a caller-supplied VBA code string inside the active Word document by adding a temporary
 * standard module to its VBA project, loading the code into it and calling the entry procedure
 * through Application.Run with the module name as qualifier. The Word application comes from the
 * shared WordHandler instance, so a document must be active. The module is removed in the finally
 * block whether the run succeeds or fails, and errors are logged before being rethrown.
 */
using System;
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using Microsoft.Vbe.Interop;
using System.Runtime.InteropServices;

//https://learn.microsoft.com/en-us/dotnet/api/microsoft.office.interop.word.application.run?view=word-pia

namespace Miravik.Word.Component
{
    public class VBACodeWordVer1
    {
        /// <summary>
        /// 将VBA代码字符串动态注入Word文档并执行指定入口过程
        /// </summary>
        /// <param name="vbaCode">要执行的VBA代码内容（纯代码文本，无需模块头）</param>
        /// <param name="entryProcName">要执行的VBA过程名（如"Main()"）</param>
        public void ExecuteVbaFromString(string vbaCode, string entryProcName)
        {
            Microsoft.Office.Interop.Word.Application wordApp = WordHandler.Instance.wordApp;
            // The editor window is minimized before the argument checks, so this happens even when
            // validation throws.
            wordApp.VBE.MainWindow.WindowState = Microsoft.Vbe.Interop.vbext_WindowState.vbext_ws_Minimize;
            if (string.IsNullOrWhiteSpace(vbaCode))
            {
                throw new ArgumentException("VBA 代码不能为空", nameof(vbaCode));
            }

            if (string.IsNullOrWhiteSpace(entryProcName))
            {
                throw new ArgumentException("入口过程名不能为空", nameof(entryProcName));
            }

            VBProject project = wordApp.ActiveDocument.VBProject;
            VBComponent tempModule = null;
            string tempModuleName = null;

            try
            {
                // 1. 创建临时模块
                tempModule = project.VBComponents.Add(vbext_ComponentType.vbext_ct_StdModule);
                try
                {
                    // The GUID "N" format yields 32 hex digits without hyphens, giving a valid
                    // identifier that is unique per call.
                    tempModuleName = $"TempModule_{Guid.NewGuid():N}";
                    tempModule.Name = tempModuleName;
                }
                catch (Exception)
                {
                    // If renaming fails, the name Word assigned is read back so the Run target
                    // still matches the module.
                    tempModuleName = tempModule.Name;
                }

                // 2. 注入 VBA 代码
                tempModule.CodeModule.AddFromString(vbaCode);

                // 3. 执行入口过程（使用 Application.Run 直接引用模块名）
                // 注意：将临时模块名拼到 Run 的目标上，避免引用名字模糊/重复问题
                wordApp.Run($"{tempModuleName}.{entryProcName}");
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"VBA 执行出错：{ex}");
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                // 4. 清理临时模块
                if (tempModule != null)
                {
                    try
                    {
                        // A failed removal is only logged, so it cannot replace an exception
                        // already thrown by the run.
                        project.VBComponents.Remove(tempModule);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteLog($"移除临时模块失败：{ex}");
                    }
                }

                // 隐藏VBA窗口，避免干扰用户操作
                wordApp.VBE.MainWindow.Visible = false;
            }
        }
    }
}
