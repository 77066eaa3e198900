/*
 * Runs caller-supplied VBA source in the active Word, Excel or PowerPoint file. It adds a
 * temporary standard module to that file's VBA project, writes the code into it, calls an entry
 * procedure through the application's Run, and then removes the module. The Office application is
 * held late-bound, and the app-type string picks which Active* property GetActiveDocument reads;
 * all three public methods go through that lookup. IsVbaSupported and GetVbaProjectInfo only probe
 * the project and report failure as false or a message, while ExecuteVbaFromString throws on bad
 * input, a missing document or a failed run.
 */
using System;
using Microsoft.Vbe.Interop;

namespace Miravik.Common { /// 
 /// VBA 辅助类，用于执行 VBA 宏 /// 
 public class VBAHelper
    {
        /// <summary>
        /// Held as dynamic so Word, Excel and PowerPoint application objects can share one code
        /// path, with member calls resolved at run time.
        /// </summary>
        private readonly dynamic _officeApp;
        private readonly string _appType; // "Word"、"Excel" 或 "PowerPoint"

        /// /// 构造函数 /// /// Office 应用程序实例 /// 应用程序类型 ("Word"、"Excel" 或 "PowerPoint") /// 
        public VBAHelper(object officeApp, string appType = "Word")
        {
            _officeApp = officeApp ?? throw new ArgumentNullException(nameof(officeApp));
            // The app type is not checked here; an unknown value or null falls to the Word branch
            // in GetActiveDocument.
            _appType = appType;
        }
        /// /// 执行 VBA 代码字符串（不依赖 AddFromFile） /// /// 要执行的 VBA 代码 /// 入口过程名 /// 
        public void ExecuteVbaFromString(string vbaCode, string entryProcName)
        {
            if (string.IsNullOrWhiteSpace(vbaCode))
            {
                throw new ArgumentException("VBA 代码不能为空", nameof(vbaCode));
            }

            if (string.IsNullOrWhiteSpace(entryProcName))
            {
                throw new ArgumentException("入口过程名不能为空", nameof(entryProcName));
            }

            // 检查活动文档
            dynamic activeDocument = GetActiveDocument();
            // GetActiveDocument also returns null when reading the property throws, so a lookup
            // failure ends here too.
            if (activeDocument == null)
            {
                throw new InvalidOperationException($"没有活动的 {_appType} 文档");
            }

            // 检查 VBA 支持
            dynamic vbProject = activeDocument.VBProject;
            if (vbProject == null)
            {
                throw new InvalidOperationException("当前文档的 VBA 工程不可用");
            }

            VBComponent tempModule = null;
            string moduleName = null;
            // These defaults matter only if the read below fails; the flag then stops the finally
            // block from forcing ScreenUpdating to true.
            bool originalScreenUpdating = true;
            bool originalScreenUpdatingCaptured = false;

            try
            {
                // 保存原始界面状态，以防出错时恢复
                try
                {
                    originalScreenUpdating = _officeApp.ScreenUpdating;
                    originalScreenUpdatingCaptured = true;
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"[VBAHelper] Read ScreenUpdating failed, continue: {ex.Message}");
                }
                // The editor window is hidden and minimized before the module is added, and the
                // finally block hides it again but does not restore its window state.
                _officeApp.VBE.MainWindow.Visible = false;
                _officeApp.ScreenUpdating = false;
                _officeApp.VBE.MainWindow.WindowState = vbext_WindowState.vbext_ws_Minimize;

                // 创建临时模块
                dynamic vbProj = (VBProject)vbProject;
                tempModule = vbProj.VBComponents.Add(vbext_ComponentType.vbext_ct_StdModule);

                // 使用带 GUID 的唯一模块名
                try
                {
                    // The "N" format gives 32 hex digits without hyphens, so the name is unique
                    // per call and Run's qualified name reaches this module even if other modules
                    // define the same procedure.
                    moduleName = "TempModule_" + Guid.NewGuid().ToString("N");
                    tempModule.Name = moduleName;
                    LogHelper.Info($"[VBAHelper] 成功创建临时 VBA 模块：{moduleName}");
                }
                catch (Exception)
                {
                    // 如果重命名失败，继续使用默认名称
                    moduleName = tempModule.Name;
                    LogHelper.Info($"[VBAHelper] 模块重命名失败，使用默认名称：{moduleName}");
                }

                // 将整段代码写入模块（不依赖 AddFromFile）
                tempModule.CodeModule.AddFromString(vbaCode);
                LogHelper.Info($"[VBAHelper] 成功注入 VBA 代码到模块：{moduleName}");

                // 执行入口过程
                _officeApp.Run($"{moduleName}.{entryProcName}");
                LogHelper.Info($"[VBAHelper] 成功执行 VBA 过程：{moduleName}.{entryProcName}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"[VBAHelper] VBA 执行出错：{ex.Message}", ex);
                // A bare rethrow keeps the original stack trace, and the finally block still
                // removes the module and restores ScreenUpdating.
                throw;
            }
            finally
            {
                // 清理临时模块
                if (tempModule != null && vbProject != null)
                {
                    try
                    {
                        var vbProj = (VBProject)vbProject;
                        vbProj.VBComponents.Remove(tempModule);
                        LogHelper.Info($"[VBAHelper] 成功移除临时模块：{moduleName}");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"[VBAHelper] 移除临时模块失败：{ex.Message}", ex);
                    }
                }

                // 恢复原始界面状态
                try
                {
                    _officeApp.VBE.MainWindow.Visible = false;
                    // 仅当原始状态可读时才恢复，避免因读取失败而强行覆盖
                    if (originalScreenUpdatingCaptured)
                    {
                        _officeApp.ScreenUpdating = originalScreenUpdating;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"[VBAHelper] 恢复界面状态失败：{ex.Message}", ex);
                }
            }
        }
        /// /// 检查当前文档是否支持 VBA /// /// 如果支持返回 true，否则返回 false
        public bool IsVbaSupported()
        {
            try
            {
                dynamic activeDocument = GetActiveDocument();
                if (activeDocument == null)
                {
                    return false;
                }

                dynamic vbProject = activeDocument.VBProject;
                if (vbProject == null)
                {
                    return false;
                }

                // 尝试访问 VBProject 属性以检查是否支持
                var vbProj = (VBProject)vbProject;
                // Reading Count is the probe; if accessing the components throws, the catch
                // returns false.
                _ = vbProj.VBComponents.Count;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"[VBAHelper] 检查 VBA 支持状态时出错：{ex.Message}", ex);
                return false;
            }
        }

        /// /// 获取 VBA 工程信息 /// /// VBA 工程信息字符串
        public string GetVbaProjectInfo()
        {
            try
            {
                dynamic activeDocument = GetActiveDocument();
                if (activeDocument == null)
                {
                    return "没有活动文档";
                }

                dynamic vbProject = activeDocument.VBProject;
                if (vbProject == null)
                {
                    return "VBA 工程不可用";
                }

                var vbProj = (VBProject)vbProject;
                var info = $"工程名称：{vbProj.Name}\n";

                // The count is read in its own try so a failure there still returns the project
                // name, followed by the protected-or-inaccessible status.
                try
                {
                    var moduleCount = vbProj.VBComponents.Count;
                    info += $"模块数量：{moduleCount}\n";
                    // The unprotected status is inferred only from Count succeeding, not from a
                    // protection property.
                    info += "工程状态：未保护";
                }
                catch
                {
                    info += "工程状态：被保护或不可访问";
                }

                return info;
            }
            catch (Exception ex)
            {
                return $"获取 VBA 工程信息时出错：{ex.Message}";
            }
        }

        /// /// 根据应用程序类型获取活动文档 /// 
        private dynamic GetActiveDocument()
        {
            try
            {
                // Each case reads that application's own active-file property; any other app type
                // reads ActiveDocument.
                switch (_appType)
                {
                    case "Word":
                        return _officeApp.ActiveDocument;
                    case "Excel":
                        return _officeApp.ActiveWorkbook;
                    case "PowerPoint":
                        return _officeApp.ActivePresentation;
                    default:
                        return _officeApp.ActiveDocument;
                }
            }
            catch (Exception ex)
            {
                // The exception is turned into null so each caller decides how to report a missing
                // document.
                LogHelper.Error($"[VBAHelper] 获取活动文档失败：{ex.Message}", ex);
                return null;
            }
        }
    }
}
