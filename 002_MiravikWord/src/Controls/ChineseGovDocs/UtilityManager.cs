/*
 * Provides two commands that work on the active document's VBA project: one runs a macro from an
 * external script file without keeping it, and the other strips the VBA code from the document.
 * RunScript picks a file and has DetectEncodingWithBom choose a decoding or reject the file. It
 * then loads the text into a temporary standard module named by GenerateSafeModuleName, runs the
 * first procedure FindFirstProcedureName reports, and removes the module again in a finally block.
 * CleanCode snapshots the readable components into VBComponentInfo records and asks for
 * confirmation. It removes the kinds CanRemoveComponent allows, empties the code of the rest, and
 * reports per-component results labelled by GetComponentTypeName.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using Microsoft.Vbe.Interop;
using Miravik.Mix;
using System.Collections.Generic;
using Marshal = System.Runtime.InteropServices.Marshal;
using Task = System.Threading.Tasks.Task;
using Miravik.Mix.Controls;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>
    /// 实用功能管理类 - 运行VBA脚本和清理代码
    /// </summary>
    public class UtilityManager
    {
        #region 运行VBA脚本功能

        /// <summary>
        /// 编码检测结果
        /// </summary>
        private class DetectResult
        {
            /// <summary>
            /// The decoding chosen for the script file. It stays null whenever Rejected is set, so
            /// callers must check Rejected before using it.
            /// </summary>
            public Encoding Encoding { get; set; }
            /// <summary>
            /// Set when the file starts with a UTF-8 or UTF-32 byte-order mark. RunScript then
            /// stops without reading the file.
            /// </summary>
            public bool Rejected { get; set; }
        }

        /// <summary>
        /// 运行VBA脚本功能 - 从外部VBA文件直接插入并执行(不保存)
        /// </summary>
        public static async Task RunScript()
        {
            // All of the command's work runs inside the delegate passed to InvokeOnSTAAsync, and
            // the returned task is awaited. Every early exit below is a plain return from this
            // delegate.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                // A missing application or document ends the command with a warning before any
                // dialog is shown or any file is touched.
                if (app == null || app.ActiveDocument == null)
                {
                    InfoBox.ShowWarning("Word 应用程序或文档未初始化");
                    LogHelper.WriteLog("运行VBA脚本失败：Word应用程序或文档未初始化");
                    return;
                }

                var doc = app.ActiveDocument;

                try
                {
                    // The using block disposes the dialog on every path out of it, including the
                    // early returns for cancel, rejected encoding, read failure and missing macro.
                    using (var openFileDialog = new OpenFileDialog())
                    {
                        openFileDialog.Filter = "VBA文件(*.vba,*.bas)|*.vba;*.bas|全部文件(*.*)|*.*";
                        openFileDialog.Title = "选择要运行的VBA脚本文件";

                        if (openFileDialog.ShowDialog() != DialogResult.OK)
                        {
                            LogHelper.WriteLog("运行VBA脚本取消：用户未选择文件");
                            return;
                        }

                        string vbaFilePath = openFileDialog.FileName;
                        LogHelper.WriteLog($"准备运行VBA脚本：{vbaFilePath}");

                        // 智能编码检测（支持拒绝 UTF-8 BOM / 推荐 UTF-16）
                        DetectResult detect = DetectEncodingWithBom(vbaFilePath);
                        // A rejected file is never read. The user may only open it in Notepad to
                        // inspect and resave it, and the command ends either way.
                        if (detect.Rejected)
                        {
                            var dlg = MessageBox.Show(
                                "您所选文件包含不被允许的 BOM（如 UTF-8 BOM 或 UTF-32）。\n\n" +
                                "Word VBA 推荐使用 ANSI（或 UTF-16 LE），请将文件另存为 ANSI 再试。\n\n是否现在用记事本打开查看？",
                                "读取VBA文件 - 编码不支持",
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                            if (dlg == DialogResult.OK)
                            {
                                try
                                {
                                    // A Notepad launch failure is reported but does not change the
                                    // outcome, because the command still cancels below.
                                    Process.Start("notepad", vbaFilePath);
                                    LogHelper.WriteLog($"已使用记事本打开文件：{vbaFilePath}");
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.WriteLog("打开记事本失败：" + ex.Message);
                                    InfoBox.ShowError("无法打开记事本：" + ex.Message);
                                }
                            }
                            LogHelper.WriteLog("运行VBA脚本取消：文件包含不被允许的 BOM/编码");
                            return;
                        }

                        string vbaCode;
                        try
                        {
                            // FileShare.Read lets the file stay open in an editor while it is
                            // read. The StreamReader(Stream, Encoding) constructor also detects
                            // byte-order marks by default, so a UTF-16 mark is consumed rather
                            // than ending up in the module text.
                            using (var fileStream = new System.IO.FileStream(vbaFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                            using (var sr = new System.IO.StreamReader(fileStream, detect.Encoding))
                            {
                                vbaCode = sr.ReadToEnd();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog("读取VBA文件失败：" + ex.Message);
                            InfoBox.ShowError("读取文件失败：" + ex.Message);
                            return;
                        }

                        // 工程级临时模块
                        VBComponents components = null;
                        // Both references start null so the finally block can tell how far setup
                        // got. If VBProject access throws, nothing was added and nothing is
                        // removed or released.
                        VBComponent tempComponent = null;
                        try
                        {
                            // Reaching VBProject is where a project-access problem surfaces as a
                            // COMException. It escapes this try, which has no catch, and is
                            // handled by the error-code switch at the end of the method.
                            components = doc.VBProject.VBComponents;

                            // 添加标准模块并使用唯一名称，避免与文档对象同名
                            tempComponent = components.Add(vbext_ComponentType.vbext_ct_StdModule);
                            // The module is renamed right after Add. GenerateSafeModuleName
                            // appends _1, _2 and so on until no existing component has that name.
                            tempComponent.Name = GenerateSafeModuleName(components, MiravikInfo.ProductName + "VBA脚本");

                            var module = tempComponent.CodeModule;
                            // The whole file text goes into the module in one call. A file with no
                            // procedures still loads, and the check below catches that case.
                            module.AddFromString(vbaCode);

                            // 选择要执行的宏（第一个过程）
                            string preferred = FindFirstProcedureName(module);
                            // This return still passes through the finally block, so the temporary
                            // module is removed even when no procedure was found.
                            if (string.IsNullOrEmpty(preferred))
                            {
                                InfoBox.ShowWarning("VBA文件中未找到可执行的宏过程。");
                                LogHelper.WriteLog("运行VBA脚本失败：未找到宏过程");
                                return;
                            }

                            LogHelper.WriteLog($"准备执行宏：{preferred}");

                            var stopwatch = new Stopwatch();
                            stopwatch.Start();

                            // 包裹撤销记录（让一次执行可作为一个撤销组）
                            UndoRecord undoRecord = null;
                            // The custom undo record groups the macro's edits so the whole run can
                            // be undone at once. If UndoRecord is unavailable or StartCustomRecord
                            // fails, undoRecord stays null and the macro runs without grouping.
                            try
                            {
                                undoRecord = app.UndoRecord;
                                undoRecord.StartCustomRecord("运行VBA脚本：" + preferred);
                            }
                            catch
                            {
                                undoRecord = null; // 不可用则忽略
                            }

                            try
                            {
                                object missing = Type.Missing;
                                // 同时尝试带/不带模块名的调用
                                string runName = preferred;
                                // A name without a dot is qualified with the temporary module's
                                // name, so this module is targeted even if another module has a
                                // procedure with the same name. For example, procedure Main in a
                                // module named M_1 is run as "M_1.Main".
                                if (!preferred.Contains("."))
                                {
                                    runName = tempComponent.Name + "." + preferred;
                                }
                                try
                                {
                                    // Application.Run takes its macro arguments as optional
                                    // by-reference slots. Passing Type.Missing in every slot calls
                                    // the macro with no arguments.
                                    app.Run(runName, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                                }
                                catch (System.Runtime.InteropServices.COMException)
                                {
                                    // Only a COMException from the qualified call triggers this
                                    // retry with the bare name. An error from the retry, or any
                                    // other exception type, goes to the runEx handler below.
                                    app.Run(preferred, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing);
                                }

                                // The undo record is closed on both the success and failure paths,
                                // so the custom record is not left open. Errors from closing it
                                // are ignored.
                                try { if (undoRecord != null) undoRecord.EndCustomRecord(); } catch { }
                                stopwatch.Stop();

                                // The elapsed time is formatted to two decimals, so a run of
                                // 1.2345 seconds shows as 1.23.
                                string successMessage = $"VBA脚本执行成功！\n\n脚本名称：{preferred}\n" +
                                                      $"执行耗时：{stopwatch.Elapsed.TotalSeconds:F2} 秒";

                                app.StatusBar = $"VBA文件执行完成，共用时：{stopwatch.Elapsed.TotalSeconds:F2} 秒";
                                LogHelper.WriteLog($"VBA脚本执行成功 - {preferred}，耗时：{stopwatch.Elapsed.TotalSeconds:F2}秒");

                                InfoBox.ShowInfo(successMessage);
                            }
                            catch (Exception runEx)
                            {
                                // Macro failures are reported here and never reach the outer
                                // COMException switch, because they are caught inside the
                                // temporary-module try.
                                try { if (undoRecord != null) undoRecord.EndCustomRecord(); } catch { }
                                stopwatch.Stop();

                                InfoBox.ShowError($"执行VBA脚本时出错：\n{runEx.Message}");
                                LogHelper.WriteLog($"VBA脚本执行失败：{runEx.Message}\n{runEx.StackTrace}");

                                app.StatusBar = $"VBA脚本执行失败：{runEx.Message}";
                            }
                        }
                        finally
                        {
                            // This runs after success, after a macro failure and after the
                            // missing-procedure return. The script therefore does not stay in the
                            // project unless Remove itself fails, and that failure is only logged.
                            if (tempComponent != null && components != null)
                            {
                                try
                                {
                                    components.Remove(tempComponent);
                                    LogHelper.WriteLog("已清理临时VBA模块");
                                }
                                catch (Exception cleanupEx)
                                {
                                    LogHelper.WriteLog($"清理VBA模块时出错：{cleanupEx.Message}");
                                }
                            }
                            // 释放 COM 对象引用
                            try { if (tempComponent != null) Marshal.ReleaseComObject(tempComponent); } catch { }
                            // The component is released before the collection it came from, and
                            // only after Remove. Release errors are swallowed so cleanup cannot
                            // replace the outcome already reported.
                            try { if (components != null) Marshal.ReleaseComObject(components); } catch { }
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException comEx)
                {
                    string message;
                    string helpUrl;

                    // COM errors that land here come from steps outside the macro-run try, such as
                    // VBProject access, adding or naming the module, or loading its text. Three
                    // specific codes get a fixed guidance message and a help link. Any other code
                    // is shown raw, copied to the clipboard and paired with a feedback mail link.
                    switch (comEx.ErrorCode)
                    {
                        case -2147352573:
                            message = $"{comEx.Message}\n\n点击【确定】获取更多信息！";
                            helpUrl = "https://help.example/#/vba";
                            break;
                        case -2147467259:
                            message = "WPS用户请先切换至【VB环境】，并在【宏安全性】选项中开启【信任对VBA工程对象模型的访问】。" +
                                    "\n\n点击【确定】获取更多信息！";
                            helpUrl = "https://help.example/#/vba";
                            break;
                        case -2146822220:
                            message = "Word 未开启【信任对VBA工程对象模型的访问】。\n\n" +
                                    "请按以下步骤操作：\n" +
                                    "1. 打开Word选项\n" +
                                    "2. 选择【信任中心】→【信任中心设置】\n" +
                                    "3. 选择【宏设置】\n" +
                                    "4. 勾选【信任对VBA工程对象模型的访问】\n\n" +
                                    "点击【确定】获取更多信息！";
                            helpUrl = "https://help.example/#/vba";
                            break;
                        default:
                            message = $"COM错误：\n" +
                                     $"错误代码：{comEx.ErrorCode}\n" +
                                     $"错误信息：{comEx.Message}\n\n" +
                                     $"[错误信息已复制到剪贴板]\n点击【确定】向作者反馈问题！";
                            helpUrl = $"mailto:feedback@mail.example?subject={MiravikInfo.ProductName}问题反馈";
                            try
                            {
                                // A clipboard failure is ignored so the error dialog still
                                // appears.
                                Clipboard.SetText($"错误代码：{comEx.ErrorCode}\n错误信息：{comEx.Message}");
                            }
                            catch { }
                            break;
                    }

                    LogHelper.WriteLog($"运行VBA脚本COM异常：错误代码{comEx.ErrorCode}，{comEx.Message}");

                    // OK passes the chosen link to Process.Start to open it, and Cancel just ends
                    // the command. A failure to open the link is only logged.
                    var result = MessageBox.Show(message, "执行VBA代码出错", 
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (result == DialogResult.OK)
                    {
                        try
                        {
                            Process.Start(helpUrl);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog($"打开帮助链接失败：{ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception from the setup steps ends here and gets the same
                    // message, log and status-bar treatment as a macro failure.
                    InfoBox.ShowError($"运行VBA脚本时出错：\n{ex.Message}");
                    LogHelper.WriteLog($"运行VBA脚本异常：{ex.Message}\n{ex.StackTrace}");
                    app.StatusBar = $"VBA脚本执行失败：{ex.Message}";
                }
            });
        }

        /// <summary>
        /// 智能编码检测：识别 UTF-16 BOM，并拦截 UTF-8 BOM 等不被期望的编码
        /// </summary>
        private static DetectResult DetectEncodingWithBom(string filePath)
        {
            // Only the first four bytes are examined, and the method returns at the first matching
            // mark. The caller reopens the file for the full read.
            var res = new DetectResult();

            using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                var head = new byte[4];
                // read can be below 4 for short files, so every test checks it first. An empty
                // file gives read = 0, matches nothing and falls through to Encoding.Default.
                int read = fs.Read(head, 0, 4);

                // UTF-8 BOM (EF BB BF) -> 拒绝
                if (read >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
                {
                    // Rejected results leave Encoding null.
                    res.Rejected = true;
                    return res;
                }

                // UTF-16 LE BOM (FF FE)
                if (read >= 2 && head[0] == 0xFF && head[1] == 0xFE && !(read >= 4 && head[2] == 0x00 && head[3] == 0x00))
                {
                    // Order matters here because the UTF-16 LE test excludes FF FE 00 00. For
                    // example, a two-byte file FF FE gives read = 2 and decodes as UTF-16 LE,
                    // while FF FE 00 00 fails the exclusion and is rejected by the UTF-32 check
                    // below.
                    res.Encoding = Encoding.Unicode;
                    return res;
                }

                // UTF-16 BE BOM (FE FF)
                if (read >= 2 && head[0] == 0xFE && head[1] == 0xFF)
                {
                    res.Encoding = Encoding.BigEndianUnicode;
                    return res;
                }

                // UTF-32 BOM 检测（简化版）
                if (read >= 4 && head[0] == 0xFF && head[1] == 0xFE && head[2] == 0x00 && head[3] == 0x00)
                {
                    res.Rejected = true;
                    return res;
                }
                // The big-endian UTF-32 mark is 00 00 FE FF. No earlier test can match it, because
                // none of them accepts a leading 00.
                if (read >= 4 && head[0] == 0x00 && head[1] == 0x00 && head[2] == 0xFE && head[3] == 0xFF)
                {
                    res.Rejected = true;
                    return res;
                }

                // 无 BOM 或其它 BOM 按系统默认解码（常用 ANSI）
                res.Encoding = Encoding.Default;
                return res;
            }
        }

        /// <summary>
        /// 在模块内查找第一个宏过程
        /// </summary>
        private static string FindFirstProcedureName(CodeModule codeModule)
        {
            // A null module yields null, which RunScript treats the same as a module without
            // procedures.
            if (codeModule == null) return null;
            int count = codeModule.CountOfLines;
            // CodeModule lines are 1-based, so the scan runs from 1 to CountOfLines inclusive.
            // Lines where the lookup throws or returns a blank name are skipped. The first line
            // inside any procedure returns that procedure's name, whatever its kind.
            for (int line = 1; line <= count; line++)
            {
                try
                {
                    vbext_ProcKind kind;
                    string proc = codeModule.get_ProcOfLine(line, out kind);
                    if (!string.IsNullOrWhiteSpace(proc))
                    {
                        // 返回第一个过程名，让宿主尝试执行
                        return proc;
                    }
                }
                catch { }
            }
            // This is reached for an empty module or one holding only declarations.
            return null;
        }

        /// <summary>
        /// 生成文档中唯一的模块名
        /// </summary>
        private static string GenerateSafeModuleName(VBComponents components, string baseName)
        {
            string candidate = baseName;
            int counter = 1;
            try
            {
                // Item throws when no component has the name, so the caught exception, not a null
                // return, normally ends the loop. For example, with "base" and "base_1" taken, the
                // lookup of "base_2" throws and "base_2" is returned.
                while (components.Item(candidate) != null)
                {
                    candidate = $"{baseName}_{counter++}";
                }
            }
            catch 
            {
                // 查询不到该名称时即可使用当前 candidate
            }
            return candidate;
        }

        #endregion

        #region 清理代码功能

        /// <summary>
        /// VBA组件信息 - 用于预先检查
        /// </summary>
        private class VBComponentInfo
        {
            public string Name { get; set; }
            public vbext_ComponentType Type { get; set; }
            public int CodeLineCount { get; set; }
            /// <summary>
            /// A live COM reference used for removal or clearing. CleanCode releases it at the end
            /// whether or not the component was removed.
            /// </summary>
            public VBComponent Component { get; set; }
        }

        /// <summary>
        /// 清理文档中的VBA代码
        /// </summary>
        public static async Task CleanCode()
        {
            // As in RunScript, all of the work runs inside the delegate handed to
            // InvokeOnSTAAsync.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    InfoBox.ShowWarning("Word 应用程序或文档未初始化");
                    LogHelper.WriteLog("清理VBA代码失败：Word应用程序或文档未初始化");
                    return;
                }

                var doc = app.ActiveDocument;

                // 检查文档是否只读
                if (doc.ReadOnly)
                {
                    // A read-only document ends the command before the VBA project is touched.
                    InfoBox.ShowWarning("当前文档为只读状态，无法清理 VBA 代码。");
                    return;
                }

                try
                {
                    // 获取VBA项目
                    VBProject vbProject = null;
                    VBComponents vbComponents = null;

                    // Only the error code that this dialog attributes to the trust setting gets
                    // its own dialog and help page. Any other COMException from this access is
                    // rethrown to the outer handler at the end of the method.
                    try
                    {
                        vbProject = doc.VBProject;
                        vbComponents = vbProject.VBComponents;
                    }
                    catch (System.Runtime.InteropServices.COMException comEx)
                    {
                        if (comEx.ErrorCode == -2146822220)
                        {
                            var dlg1 = MessageBox.Show(
                                "Word 未开启【信任对VBA工程对象模型的访问】。\n\n" +
                                "请按以下步骤操作：\n" +
                                "1. 打开Word选项\n" +
                                "2. 选择【信任中心】→【信任中心设置】\n" +
                                "3. 选择【宏设置】\n" +
                                "4. 勾选【信任对VBA工程对象模型的访问】\n\n" +
                                "点击【确定】获取更多信息！",
                                "清理VBA代码",
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                            if (dlg1 == DialogResult.OK)
                            {
                                try
                                {
                                    string url = "https://wiki.example/docs/code-cleanup?singleDoc";
                                    WebPageHelper.ShowHelpPage("代码清理", url);
                                }
                                catch { }
                            }
                            LogHelper.WriteLog("清理VBA代码失败：未开启VBA工程访问权限");
                            return;
                        }
                        throw;
                    }

                    // 获取所有VBA组件
                    int componentCount = vbComponents.Count;
                    // A project with zero components ends the command with an info message and no
                    // confirmation.
                    if (componentCount == 0)
                    {
                        InfoBox.ShowInfo("当前文档中没有VBA代码。");
                        LogHelper.WriteLog("清理VBA代码：文档中无VBA组件");
                        return;
                    }

                    // 创建组件信息列表
                    var componentInfos = new List<VBComponentInfo>();
                    // Item is 1-based. A component whose name, type or line count cannot be read
                    // is logged and left out of the list, so it is neither shown for confirmation
                    // nor removed or cleared.
                    for (int i = 1; i <= componentCount; i++)
                    {
                        VBComponent comp = null;
                        try
                        {
                            comp = vbComponents.Item(i);
                                        componentInfos.Add(new VBComponentInfo
                                        {
                                            Name = comp.Name,
                                            Type = comp.Type,
                                            CodeLineCount = comp.CodeModule.CountOfLines,
                                            Component = comp
                                        });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog($"读取VBA组件信息失败：{ex.Message}");
                        }
                    }

                    // 生成确认消息
                    string confirmMessage = $"即将清理当前文档中的所有VBA代码！\n\n" +
                                          $"共找到 {componentInfos.Count} 个VBA组件：\n";
                    // Each collected component gets one line in the prompt, for example "  •
                    // Module1 (标准模块)".
                    foreach (var info in componentInfos)
                    {
                        confirmMessage += $"  • {info.Name} ({GetComponentTypeName(info.Type)})\n";
                    }
                    confirmMessage += $"\n⚠️ 警告：此操作不可撤销！\n\n确定要清理吗？";

                    // Button2 makes No the default, so pressing Enter cancels. Nothing in the
                    // project has been changed before this point.
                    var result = MessageBox.Show(confirmMessage, "清理VBA代码 - 确认操作", 
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                    if (result != DialogResult.Yes)
                    {
                        LogHelper.WriteLog("清理VBA代码取消：用户选择取消操作");
                        return;
                    }

                    LogHelper.WriteLog($"开始清理VBA代码，共 {componentInfos.Count} 个组件");

                    // 统计清理结果
                    int removedCount = 0;
                    int clearedCount = 0;
                    var removedComponents = new List<string>();
                    var clearedComponents = new List<string>();
                    var failedComponents = new List<string>();

                    // 先移除可移除的组件（标准模块、类模块等）
                    var removableComponents = componentInfos
                        .Where(info => CanRemoveComponent(info.Type))
                        .OrderByDescending(info => componentInfos.IndexOf(info)) // 倒序移除，避免索引问题
                        .ToList();

                    // Removable components are removed in reverse of the order they were read.
                    // Each removal has its own try, so a failure is recorded and the loop
                    // continues.
                    foreach (var info in removableComponents)
                    {
                        try
                        {
                            vbComponents.Remove(info.Component);
                            removedComponents.Add($"{info.Name} ({GetComponentTypeName(info.Type)})");
                            removedCount++;
                            LogHelper.WriteLog($"已移除VBA组件：{info.Name}");
                        }
                        catch (Exception ex)
                        {
                            failedComponents.Add($"{info.Name} - {ex.Message}");
                            LogHelper.WriteLog($"移除VBA组件失败 - {info.Name}：{ex.Message}");
                        }
                    }

                    // 清空其余无法移除组件（如文档模块）的代码
                    var nonRemovableComponents = componentInfos
                        .Where(info => !CanRemoveComponent(info.Type))
                        .ToList();

                    // Every component CanRemoveComponent rejects (document modules, ActiveX
                    // designers, unknown types) keeps its component but loses its code. The line
                    // count is read fresh here. For example, a document module with 12 lines gets
                    // DeleteLines(1, 12) and is listed as "Name (文档对象, 12行)". A component with 0
                    // lines is skipped and appears in no list.
                    foreach (var info in nonRemovableComponents)
                    {
                        try
                        {
                            int lineCount = info.Component.CodeModule.CountOfLines;
                            if (lineCount > 0)
                            {
                                info.Component.CodeModule.DeleteLines(1, lineCount);
                                clearedComponents.Add($"{info.Name} ({GetComponentTypeName(info.Type)}, {lineCount}行)");
                                clearedCount++;
                                LogHelper.WriteLog($"已清空VBA代码：{info.Name}，共{lineCount}行");
                            }
                        }
                        catch (Exception ex)
                        {
                            failedComponents.Add($"{info.Name} - {ex.Message}");
                            LogHelper.WriteLog($"清空VBA代码失败 - {info.Name}：{ex.Message}");
                        }
                    }

                    // 释放所有 COM 对象引用，确保 WPS/Word 内部状态刷新
                    foreach (var info in componentInfos)
                    {
                        // Removed components are released too. This has to come after both loops,
                        // since they still use the references.
                        try { if (info.Component != null) Marshal.ReleaseComObject(info.Component); } catch { }
                    }
                    try
                    {
                        // The collection is released before the project it was obtained from, and
                        // any release error is ignored.
                        if (vbComponents != null) Marshal.ReleaseComObject(vbComponents);
                        if (vbProject != null) Marshal.ReleaseComObject(vbProject);
                    }
                    catch { }

                    // 生成结果消息
                    string resultMessage = $"VBA代码清理完成！\n\n";
                    // Each section appears only when its count is non-zero. A run that removed
                    // nothing, found no code to clear and had no failures shows only the heading.
                    if (removedCount > 0)
                    {
                        resultMessage += $"【已移除 {removedCount} 个组件】\n";
                        foreach (var comp in removedComponents)
                            resultMessage += $"  ✓ {comp}\n";
                        resultMessage += "\n";
                    }
                    if (clearedCount > 0)
                    {
                        resultMessage += $"【已清空 {clearedCount} 个组件的代码】\n";
                        foreach (var comp in clearedComponents)
                            resultMessage += $"  ✓ {comp}\n";
                        resultMessage += "\n";
                    }
                    if (failedComponents.Count > 0)
                    {
                        resultMessage += $"【失败 {failedComponents.Count} 个】\n";
                        foreach (var comp in failedComponents)
                            resultMessage += $"  ✗ {comp}\n";
                    }

                    // The status bar shows only the removed and cleared counts, while the log line
                    // also records the failure count.
                    app.StatusBar = $"VBA代码清理完成 - 移除{removedCount}个，清空{clearedCount}个";
                    LogHelper.WriteLog($"VBA代码清理完成 - 移除{removedCount}个，清空{clearedCount}个，失败{failedComponents.Count}个");

                    // Any failure switches the summary to a warning box; otherwise it is an info
                    // box.
                    if (failedComponents.Count > 0)
                    {
                        InfoBox.ShowWarning(resultMessage);
                    }
                    else
                    {
                        InfoBox.ShowInfo(resultMessage);
                    }
                }
                catch (System.Runtime.InteropServices.COMException comEx)
                {
                    // COM errors reaching here come from steps outside the per-component try
                    // blocks, such as reading the component count or a rethrown VBProject access
                    // error.
                    var errorMessage = $"清理VBA代码时出现COM错误：\n" +
                                     $"错误代码：{comEx.ErrorCode}\n" +
                                     $"错误信息：{comEx.Message}";
                    
                    InfoBox.ShowError(errorMessage);
                    LogHelper.WriteLog($"清理VBA代码COM异常：{comEx.ErrorCode} - {comEx.Message}\n{comEx.StackTrace}");

                    app.StatusBar = $"清理VBA代码失败：{comEx.Message}";
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError($"清理VBA代码时出错：\n{ex.Message}");
                    LogHelper.WriteLog($"清理VBA代码异常：{ex.Message}\n{ex.StackTrace}");

                    app.StatusBar = $"清理VBA代码失败：{ex.Message}";
                }
            });
        }

        /// <summary>
        /// 判断组件是否可以被移除
        /// </summary>
        private static bool CanRemoveComponent(vbext_ComponentType type)
        {
            // 标准模块(1)、类模块(2)、用户窗体(3)可以移除
            return type == vbext_ComponentType.vbext_ct_StdModule ||
                   type == vbext_ComponentType.vbext_ct_ClassModule ||
                   type == vbext_ComponentType.vbext_ct_MSForm;
        }

        /// <summary>
        /// 获取组件类型的中文名称
        /// </summary>
        private static string GetComponentTypeName(vbext_ComponentType type)
        {
            // Known component types map to fixed Chinese labels used in both the confirmation
            // prompt and the result summary.
            switch (type)
            {
                case vbext_ComponentType.vbext_ct_StdModule:
                    return "标准模块";
                case vbext_ComponentType.vbext_ct_ClassModule:
                    return "类模块";
                case vbext_ComponentType.vbext_ct_MSForm:
                    return "用户窗体";
                case vbext_ComponentType.vbext_ct_ActiveXDesigner:
                    return "ActiveX设计器";
                case vbext_ComponentType.vbext_ct_Document:
                    return "文档对象";
                default:
                    // Any other value shows its number, so a type value of 7 would read "未知类型(7)".
                    return $"未知类型({(int)type})";
            }
        }

        #endregion
    }
}
