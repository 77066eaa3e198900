/*
 * Merges PowerPoint files into the presentation that is currently active in the shared PowerPoint
 * instance. It can be started from a web-view panel or through an entry point with no UI. Both
 * paths resolve a mode (keepFormat, noFormat or firstPage) and filter the requested paths with
 * ValidateFilePaths. They then run one of three merge routines through PptStaHandler.InvokeOnSTA,
 * and each routine appends slides to the active presentation's Slides collection. The panel path
 * answers the page at once, does the work on a dedicated STA thread with a progress window, and
 * pushes the outcome back through the static MergeSlidesResultEvent to every open panel. The
 * panel's chosen mode is stored as a small JSON string in application settings.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using BraneRen.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MsoFillType = Microsoft.Office.Core.MsoFillType;
using MsoGradientStyle = Microsoft.Office.Core.MsoGradientStyle;
using MsoTextureType = Microsoft.Office.Core.MsoTextureType;
using MsoTriState = Microsoft.Office.Core.MsoTriState;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// Static holder for the merge logic; the only state it keeps is the subscriber list of
    /// MergeSlidesResultEvent, which every panel built by ShowMergeSlides shares.
    /// </summary>
    public class MergeSlide
    {
        /// <summary>
        /// Raised with the name "mergeSlidesResult" and an anonymous object carrying success and
        /// message, plus counts and mode on success, once a panel-launched merge ends. Each
        /// ShowMergeSlides call adds one subscriber and removes it when its control is disposed.
        /// Because the event is static, every live panel receives every result. It is raised from
        /// the background merge thread, not from the UI thread.
        /// </summary>
        public static event Action<string, object> MergeSlidesResultEvent;

        /// <summary>
        /// Runs a merge synchronously with no window and reports the outcome as a tuple instead of
        /// dialogs or events. A blank mode means noFormat, and any other unknown mode is rejected
        /// before PowerPoint is touched. Exceptions are logged and turned into a failure tuple, so
        /// callers never see one thrown.
        /// </summary>
        public static (bool success, string message, int mergedFiles, int totalSlides) MergeSlidesNoUi(List<string> filePaths, string mode)
        {
            try
            {
                // Null or empty input fails at once with zero counts and never reaches the STA
                // thread.
                if (filePaths == null || filePaths.Count == 0)
                {
                    return (false, "没有提供可合并的文件路径。", 0, 0);
                }

                // Whitespace around the mode is trimmed, so " keepFormat " is accepted; the
                // comparison below is case-sensitive, so "KeepFormat" is rejected.
                string finalMode = string.IsNullOrWhiteSpace(mode) ? "noFormat" : mode.Trim();
                if (finalMode != "keepFormat" && finalMode != "noFormat" && finalMode != "firstPage")
                {
                    return (false, "未知合并模式: " + finalMode, 0, 0);
                }

                // Validation and merge share one InvokeOnSTA call, because ValidateFilePaths reads
                // the active presentation and the merge routines drive PowerPoint through COM. The
                // inner tuple is (any valid file, merged files, slides). Its first item is false
                // only when validation left no files.
                var result = PptStaHandler.Instance.InvokeOnSTA(() =>
                {
                    var validated = ValidateFilePaths(filePaths);
                    if (validated.Count == 0)
                    {
                        return (false, 0, 0);
                    }

                    if (finalMode == "keepFormat")
                    {
                        // No progress callback is passed; the routines call it with ?.Invoke, so
                        // null simply means no progress reporting.
                        var r = MergeSlidesKeepFormat(validated, null);
                        return (true, r.mergedFiles, r.totalSlides);
                    }
                    else if (finalMode == "noFormat")
                    {
                        var r = MergeSlidesNoFormat(validated, null);
                        return (true, r.mergedFiles, r.totalSlides);
                    }
                    else
                    {
                        var r = MergeSlidesFirstPage(validated, null);
                        return (true, r.mergedFiles, r.totalSlides);
                    }
                });

                if (!result.Item1)
                {
                    return (false, "没有有效的文件可以合并。", 0, 0);
                }

                // The wording depends on the counts. Zero merged files gives the nothing-merged
                // text, even though success stays true. firstPage names only the file count,
                // because MergeSlidesFirstPage always reports 0 slides. Other modes name both
                // counts, for example 3 files and 12 slides.
                string msg = result.Item2 == 0
                    ? "没有成功合并任何PPT文档。"
                    : (finalMode == "firstPage"
                        ? $"已成功合并 {result.Item2} 个PPT文档的首页。"
                        : $"已成功合并 {result.Item2} 个PPT文档，共 {result.Item3} 张幻灯片。");

                return (true, msg, result.Item2, result.Item3);
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while only its Message goes back in the
                // tuple.
                LogHelper.Error("无 UI 合并幻灯片失败", ex);
                return (false, "合并失败：" + ex.Message, 0, 0);
            }
        }
        /// <summary>
        /// Builds the merge panel: a web view loading PPTHtml\MergeSlides.html under
        /// MiravikInfo.CurrentPath, wired to the static result event and to a handler for the
        /// page's requests. Disposing the returned control is what removes its event subscription.
        /// </summary>
        public static UserControl ShowMergeSlides()
        {
            var form = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath , "PPTHtml\\MergeSlides.html"));

            // 订阅合并结果事件
            Action<string, object> eventHandler = (eventName, message) =>
            {
                try
                {
                    // The event is raised from the merge thread and can arrive after the panel has
                    // closed. A disposed control is therefore logged and skipped rather than sent
                    // to. Send errors are logged here, so they never propagate into the merge
                    // thread that raised the event.
                    if (form != null && !form.IsDisposed)
                    {
                        form.SendSafeMessage(eventName, message);
                    }
                    else
                    {
                        LogHelper.Warning("Form对象已释放，无法发送合并结果消息");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("发送合并操作结果消息给前端失败", ex);
                }
            };
            
            // The handler is held in a local so the same delegate instance can be removed on
            // disposal. Without that removal, the static event would keep the control reachable
            // and keep trying to message it.
            MergeSlidesResultEvent += eventHandler;
            
            // 在窗体释放时取消事件订阅
            form.Disposed += (sender, e) =>
            {
                try
                {
                    MergeSlidesResultEvent -= eventHandler;
                    LogHelper.Info("已取消合并结果事件订阅");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("取消事件订阅时出错", ex);
                }
            };
            
            // Requests arrive as an action name, a JSON payload and an id. Each case returns a
            // JToken, or null for help and unknown actions.
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "LoadConfig":
                        {
                            LogHelper.Info("合并页面 - 加载配置");
                            // The reply carries the stored config, or the default naming
                            // keepFormat, and reports success true even when loading failed.
                            var result = await HandleLoadMergeSlidesConfig(payload, form);
                            return result;
                        }

                    case "SaveConfig":
                        {
                            LogHelper.Info("合并页面 - 保存配置");
                            // HandleSaveMergeSlidesConfig catches and logs its own errors, so this
                            // reply reports success whether or not the settings were written.
                            HandleSaveMergeSlidesConfig(payload, form);
                            return JToken.FromObject(new { success = true, message = "配置保存成功" });
                        }

                    case "MergeSlides":
                        {
                            // mergeFormatType is only a fallback; the two flags read below take
                            // precedence over it.
                            string mergeFormatType = Convert.ToString(payload["mergeFormatType"]);

                            // 安全地获取布尔值参数
                            bool keepSourceFormat = false;
                            bool onlyFirstPage = false;

                            // Each flag is read in its own try, so a missing key or a value that
                            // cannot convert to bool leaves only that flag false and does not
                            // affect the other.
                            try
                            {
                                keepSourceFormat = payload["keepSourceFormat"]?.ToObject<bool>() ?? false;
                            }
                            catch
                            {
                                // 保持默认值 false
                            }

                            try
                            {
                                onlyFirstPage = payload["mergeOnlyFirstSlide"]?.ToObject<bool>() ?? false;
                            }
                            catch
                            {
                                // 保持默认值 false
                            }

                            var filePaths = payload["filePaths"].ToObject<List<string>>();
                            // Precedence is onlyFirstPage, then keepSourceFormat, then a non-empty
                            // mergeFormatType, then noFormat. For example, flags false and true
                            // with type noFormat give keepFormat, and both flags false with an
                            // empty type give noFormat. A type outside the three known modes
                            // passes through unchanged; it is rejected only when the merge thread
                            // throws on it, and that surfaces as a failure result.
                            string finalMode = mergeFormatType;

                            // 根据参数确定最终的合并模式
                            if (onlyFirstPage)
                            {
                                finalMode = "firstPage";
                            }
                            else if (keepSourceFormat)
                            {
                                finalMode = "keepFormat";
                            }
                            else if (!string.IsNullOrEmpty(mergeFormatType))
                            {
                                finalMode = mergeFormatType;
                            }
                            else
                            {
                                finalMode = "noFormat";
                            }

                            // 验证文件
                            var validatedFilesPre = ValidateFilePaths(filePaths);
                            // Validation runs on the handler's own thread, so an empty selection
                            // is reported to the user and to the page before any thread starts.
                            // The surviving list is what the background work merges.
                            if (validatedFilesPre.Count == 0)
                            {
                                InfoBox.ShowInfo("请选择需要合并的文件");
                                return JToken.FromObject(new { success = false, message = "没有有效的文件可以合并" });
                            }

                            LogHelper.Info($"[异步] 启动合并操作，模式: {finalMode}，文件数量: {validatedFilesPre.Count}");

                            // 立即返回给前端并在后台执行合并
                            var immediateResponse = JToken.FromObject(new { success = true, message = "合并任务已启动！" });

                            // 显示启动提示
                            InfoBox.ShowInfo("合并任务已启动，正在处理中...");

                            // 后台异步运行合并
                            _ = Task.Run(async () =>
                            {
                                // By the time this runs, the page has already had its reply; from
                                // here on, results reach it only through MergeSlidesResultEvent.
                                // This outer catch covers failures outside the STA thread body,
                                // such as creating or joining the thread, and still raises a
                                // failure result.
                                try
                                {
                                    // The worker gets its own copy of the validated list and of
                                    // the resolved mode.
                                    var filesForThread = validatedFilesPre.ToList();
                                    string modeForThread = finalMode;

                                    await Task.Run(() =>
                                    {
                                        // A dedicated thread hosts the progress window, which is a
                                        // WinForms form and is created on an STA thread.
                                        // SetApartmentState must be called before Start, as done
                                        // below. Join blocks this pool thread until the whole
                                        // merge, its messages and its cleanup have finished.
                                        var threadHost = new System.Threading.Thread(() =>
                                        {
                                            ProgressForm progressForm = null;
                                            try
                                            {
                                                // This thread never calls Application.Run, so Show
                                                // followed by DoEvents is what lets the window paint
                                                // initially.
                                                progressForm = new ProgressForm();
                                                progressForm.Text = "合并幻灯片";
                                                progressForm.Show();
                                                System.Windows.Forms.Application.DoEvents();

                                                (int totalFiles, int totalSlides) res = (0, 0);

                                                // Converts a 1-based file position into a
                                                // percentage: file 2 of 4 gives (int)(2.0 / 4 * 100)
                                                // = 50, and the last file gives 100, because the
                                                // routines report before handling each file.
                                                // BeginInvoke queues the update onto the thread that
                                                // created the form rather than touching it from the
                                                // caller's thread. The InvalidOperationException
                                                // thrown when the form's handle no longer exists is
                                                // ignored.
                                                Action<int, int> updateProgress = (current, totalCount) =>
                                                {
                                                    if (progressForm != null && !progressForm.IsDisposed)
                                                    {
                                                        var progress = (int)((double)current / totalCount * 100);
                                                        try
                                                        {
                                                            progressForm.BeginInvoke((Action)(() =>
                                                            {
                                                                if (!progressForm.IsDisposed)
                                                                    progressForm.UpdateProgress(progress);
                                                            }));
                                                        }
                                                        catch (InvalidOperationException) { }
                                                    }
                                                };

                                                // The merge routine is marshalled through
                                                // InvokeOnSTA while this thread waits for its tuple,
                                                // and the progress callback travels with it. An
                                                // unknown mode throws here and is handled by the
                                                // catch below.
                                                res = PptStaHandler.Instance.InvokeOnSTA(() =>
                                                {
                                                    if (modeForThread == "keepFormat")
                                                        return MergeSlidesKeepFormat(filesForThread, updateProgress);
                                                    if (modeForThread == "noFormat")
                                                        return MergeSlidesNoFormat(filesForThread, updateProgress);
                                                    if (modeForThread == "firstPage")
                                                        return MergeSlidesFirstPage(filesForThread, updateProgress);
                                                    throw new Exception("未知合并格式类型: " + modeForThread);
                                                });


                                                // 直接关闭进度窗体并同步提示成功
                                                if (progressForm != null && !progressForm.IsDisposed)
                                                {
                                                    // The window is closed and nulled before the info
                                                    // message is shown, so the finally block finds
                                                    // nothing left to close.
                                                    progressForm.Close();
                                                    progressForm.Dispose();
                                                    progressForm = null;
                                                }

                                                // Same wording rules as MergeSlidesNoUi: zero files
                                                // gives the nothing-merged text, and firstPage gives
                                                // only the file count.
                                                var message = res.totalFiles == 0
                                                    ? "没有成功合并任何PPT文档"
                                                    : (modeForThread == "firstPage"
                                                        ? $"已成功合并 {res.totalFiles} 个PPT文档的首页"
                                                        : $"已成功合并 {res.totalFiles} 个PPT文档，共 {res.totalSlides} 张幻灯片");

                                                // 弹出统一的成功提示
                                                InfoBox.ShowInfo(message);

                                                // The payload repeats both counts and the resolved
                                                // mode, and success is true even when totalFiles is
                                                // 0.
                                                var resultObj = new { success = true, message = message, mergedFiles = res.totalFiles, totalSlides = res.totalSlides, mode = modeForThread };
                                                try
                                                {
                                                    MergeSlidesResultEvent?.Invoke("mergeSlidesResult", resultObj);
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogHelper.Error("发送合并成功事件时出错", ex);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Any failure inside the thread, including an
                                                // unknown mode, closes the window, shows the error
                                                // text and raises a result with success false. The
                                                // exception message appears in both message and
                                                // error.
                                                LogHelper.Error("[异步] 合并过程异常：" + ex.Message, ex);

                                                if (progressForm != null && !progressForm.IsDisposed)
                                                {
                                                    progressForm.Close();
                                                    progressForm.Dispose();
                                                    progressForm = null;
                                                }

                                                // 弹出统一的失败/异常提示
                                                InfoBox.ShowInfo("合并失败：" + ex.Message);

                                                var errorObj = new { success = false, message = "合并失败：" + ex.Message, error = ex.Message };
                                                try
                                                {
                                                    MergeSlidesResultEvent?.Invoke("mergeSlidesResult", errorObj);
                                                }
                                                catch (Exception evex)
                                                {
                                                    LogHelper.Error("发送合并失败事件时出错", evex);
                                                }
                                            }
                                            finally
                                            {
                                                // 确保在STA线程中关闭进度窗体
                                                if (progressForm != null && !progressForm.IsDisposed)
                                                {
                                                    // Closes any window that neither the success branch
                                                    // nor the failure branch managed to close.
                                                    progressForm.Close();
                                                    progressForm.Dispose();
                                                }

                                                // 在线程结束前进行垃圾回收
                                                try
                                                {
                                                    // The collect, wait-for-finalizers, collect sequence
                                                    // lets wrappers that became unreachable on this
                                                    // thread be finalized, so their COM references are
                                                    // released before the thread exits.
                                                    System.Threading.Thread.Sleep(200);
                                                    GC.Collect();
                                                    GC.WaitForPendingFinalizers();
                                                    GC.Collect();
                                                    System.Threading.Thread.Sleep(200);
                                                }
                                                catch (Exception gcEx)
                                                {
                                                    LogHelper.Error("垃圾回收时出错", gcEx);
                                                }
                                            }
                                        })
                                        {
                                            // A background thread does not keep the process alive
                                            // if the application shuts down while a merge is
                                            // running.
                                            IsBackground = true
                                        };

                                        threadHost.SetApartmentState(System.Threading.ApartmentState.STA);
                                        threadHost.Start();
                                        threadHost.Join();

                                        // 线程完成后进行额外的垃圾回收
                                        try
                                        {
                                            // A further collection after Join picks up wrappers
                                            // that became unreachable once the worker thread
                                            // ended.
                                            System.Threading.Thread.Sleep(100);
                                            GC.Collect();
                                            GC.WaitForPendingFinalizers();
                                            GC.Collect();
                                        }
                                        catch (Exception gcEx)
                                        {
                                            LogHelper.Error("线程完成后垃圾回收时出错", gcEx);
                                        }
                                    });
                                }
                                catch (Exception ex)
                                {
                                    // Uses its own message prefix, so the page still gets a
                                    // failure result even when the STA thread could not run at
                                    // all.
                                    LogHelper.Error("[异步] 合并任务异常：" + ex.Message, ex);

                                    var errorObj = new { success = false, message = "合并任务执行失败：" + ex.Message, error = ex.Message };
                                    try { MergeSlidesResultEvent?.Invoke("mergeSlidesResult", errorObj); } catch (Exception evex) { LogHelper.Error("发送合并任务异常事件时出错", evex); }
                                }
                            });

                            return immediateResponse;
                        }

                    case "ShowFileSelectionDialog":
                        {
                            // 显示文件选择对话框
                            string title = Convert.ToString(payload["title"]) ?? "选择文件";
                            string filter = Convert.ToString(payload["filter"]) ?? "所有文件 (*.*)|*.*";
                            // The dialog runs modally on the handler's thread, and the using block
                            // disposes it on every return path.
                            using (var openFileDialog = new OpenFileDialog())
                            {
                                openFileDialog.Title = title;
                                openFileDialog.Filter = filter;
                                openFileDialog.Multiselect = true;

                                // Cancelling is not treated as an error: it replies success with
                                // an empty list, the same shape as a real selection.
                                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                {
                                    // The chosen paths are returned unvalidated, in the order the
                                    // dialog gives them; validation happens only when a merge is
                                    // requested.
                                    List<string> selectedFiles = openFileDialog.FileNames?.ToList() ?? new List<string>();
                                    if (selectedFiles.Count > 0)
                                    {
                                        // 使用InfoBox显示文件添加成功提示
                                        InfoBox.ShowInfo($"已选择 {selectedFiles.Count} 个文件");
                                    }
                                    return JToken.FromObject(new { success = true, files = selectedFiles });
                                }
                                else
                                {
                                    return JToken.FromObject(new { success = true, files = new List<string>() });
                                }
                            }
                        }

                    case "ShowHelp":
                        {
                            // 使用统一的HelpManager方法来显示帮助
                            try
                            {
                                // 添加详细的日志输出
                                LogHelper.Info("收到ShowHelp请求");
                                
                                // Each value falls back to an empty string when the payload, the
                                // key or the value is null, so HelpManager always receives three
                                // non-null strings.
                                string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                string helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                                // 添加参数日志
                                LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                                // 使用统一的HelpManager方法来显示帮助
                                try
                                {
                                    LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                    // Errors inside the help display are logged and do not change
                                    // the null reply.
                                    Miravik.Mix.HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                    LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                                }
                                
                                // 添加返回日志
                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                
                                // 统一的帮助响应没有特定格式，直接返回null即可
                                return null as JToken;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                return null as JToken;
                            }
                        }

                    default:
                        // Unknown actions are only logged, and they get the same null reply as the
                        // help case.
                        LogHelper.WriteLog($"未知操作请求: {action},{payload.ToString()}");
                        return null as JToken;
                }
            });

            return form;
        }

        /// <summary>
        /// Copies every slide of each file through the clipboard and pastes it at the end of the
        /// active presentation. It then reapplies the source design, colour scheme and theme file,
        /// plus the slide's own background when it has one. A file whose open fails is logged and
        /// skipped, and a slide that cannot be pasted is skipped without stopping its file. Returns
        /// the files whose slide loop finished, and a slide total counted as each file opens, so
        /// skipped slides are still included.
        /// </summary>
        private static (int mergedFiles, int totalSlides) MergeSlidesKeepFormat(List<string> files, Action<int, int> updateProgress = null)
        {
            // The Slides collection of whatever presentation is active at this moment is captured
            // once and stays the merge target for the whole run.
            var ppt = PptHandler.Instance.pptApp;
            var cslide = ppt.ActivePresentation.Slides;
            var totalFiles = 0;
            var totalSlides = 0;

            LogHelper.Info($"开始合并操作（保留格式），文件数量: {files.Count}");

            try
            {
                // Progress is reported with a 1-based position before each file is opened.
                for (var i = 0; i < files.Count; i++)
                {
                    var filePath = files[i];
                    Presentation temp = null;

                    try
                    {
                        // 更新进度
                        updateProgress?.Invoke(i + 1, files.Count);
                        LogHelper.Info($"正在处理文件 {i + 1}/{files.Count}: {filePath}");

                        // Opened not read-only, not untitled and without a window, so nothing
                        // appears on screen. The finally below closes and releases it on every
                        // path.
                        temp = ppt.Presentations.Open(filePath, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
                        var slideCount = temp.Slides.Count;
                        LogHelper.Info($"文件包含 {slideCount} 张幻灯片");

                        // Added as soon as the file opens, before any slide is copied.
                        totalSlides += slideCount;

                        // Slide indexes in the PowerPoint object model start at 1.
                        for (var s = 1; s <= slideCount; s++)
                        {
                            Slide oslide = null;
                            Slide nslide = null;
                            FillFormat oFill = null;
                            FillFormat nFill = null;

                            try
                            {
                                oslide = temp.Slides[s];
                                LogHelper.Info($"正在复制幻灯片: {oslide.SlideIndex}");

                                // Copy places the slide on the shared system clipboard and Paste
                                // reads it back, so these two steps must stay paired with nothing
                                // copied in between.
                                oslide.Copy();
                                // 增加重试机制，处理粘贴失败的情况
                                int retryCount = 0;
                                int maxRetries = 10;
                                // Up to 10 attempts, each preceded by a wait of 100 + 50 ×
                                // retryCount ms: 100, 150 … 550 ms, about 3.25 s in all if every
                                // attempt fails. Only a COMException leads to a retry; any other
                                // exception leaves the loop and is caught for this slide below.
                                // Paste without an index appends after the last slide, and [1]
                                // takes the first slide of the returned range.
                                while (nslide == null && retryCount < maxRetries)
                                {
                                    try
                                    {
                                        System.Threading.Thread.Sleep(100 + retryCount * 50);
                                        nslide = cslide.Paste()[1];
                                    }
                                    catch (System.Runtime.InteropServices.COMException ex)
                                    {
                                        retryCount++;
                                        LogHelper.Warning($"粘贴幻灯片重试 {retryCount}/{maxRetries}: {ex.Message}");
                                        if (retryCount >= maxRetries)
                                        {
                                            LogHelper.Error($"粘贴幻灯片失败，跳过该幻灯片: {ex.Message}");
                                            break;
                                        }
                                    }
                                }

                                // After the last failed attempt nslide is still null. continue
                                // moves to the next slide, and the finally block still releases
                                // oslide.
                                if (nslide == null)
                                {
                                    LogHelper.Warning($"跳过无法粘贴的幻灯片");
                                    continue;
                                }

                                // Formatting has its own try, so an error here loses only the
                                // formatting: the pasted slide stays and is still logged as
                                // copied.
                                try
                                {
                                    // 保留原幻灯片模板
                                    nslide.Design = oslide.Design;
                                    // Design and colour scheme are assigned first, and then
                                    // ApplyTheme loads the theme from the source file itself.
                                    nslide.ColorScheme = oslide.ColorScheme;
                                    nslide.ApplyTheme(filePath);

                                    // 取得原幻灯片背景格式
                                    oFill = oslide.Background.Fill;
                                    // Both fills are held in the outer locals so the finally block
                                    // can release them.
                                    nFill = nslide.Background.Fill;

                                    // 主从幻灯片部分版式复制
                                    // 检查是否显示原有图形
                                    if (oslide.DisplayMasterShapes == MsoTriState.msoTrue)
                                    {
                                        // Master shapes are only ever switched on, never off: if
                                        // the source hides them, the pasted slide keeps whatever
                                        // setting it received on paste.
                                        nslide.DisplayMasterShapes = MsoTriState.msoTrue;
                                    }

                                    // A slide that follows its master gets its background from the
                                    // applied design. Only a slide with its own background is
                                    // detached from the master and has its fill copied.
                                    if (oslide.FollowMasterBackground == MsoTriState.msoFalse)
                                    {
                                        nslide.FollowMasterBackground = MsoTriState.msoFalse;
                                        CopySlideBackground(oFill, nFill, oslide, nslide, temp);
                                    }
                                }
                                catch (Exception cex)
                                {
                                    LogHelper.Error($"复制幻灯片格式时出错: {cex.Message}");
                                }

                                LogHelper.Info($"成功复制幻灯片: {oslide.SlideIndex}");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理幻灯片时出错: {ex.Message}");
                            }
                            finally
                            {
                                // 确保释放COM对象
                                if (nFill != null)
                                    if (System.Runtime.InteropServices.Marshal.IsComObject(nFill)) System.Runtime.InteropServices.Marshal.ReleaseComObject(nFill);
                                // Each wrapper obtained in this iteration is released, whether the
                                // slide was pasted, skipped or failed, and IsComObject keeps
                                // Release to actual COM wrappers.
                                if (oFill != null)
                                    if (System.Runtime.InteropServices.Marshal.IsComObject(oFill)) System.Runtime.InteropServices.Marshal.ReleaseComObject(oFill);
                                if (nslide != null)
                                    if (System.Runtime.InteropServices.Marshal.IsComObject(nslide)) System.Runtime.InteropServices.Marshal.ReleaseComObject(nslide);
                                if (oslide != null)
                                    if (System.Runtime.InteropServices.Marshal.IsComObject(oslide)) System.Runtime.InteropServices.Marshal.ReleaseComObject(oslide);
                            }
                        }

                        // The file is counted once its slide loop ends, even if some slides were
                        // skipped or lost their formatting.
                        totalFiles++;
                        LogHelper.Info($"成功处理文件: {filePath}");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理文件 {filePath} 时出错: {ex.Message}", ex);
                    }
                    finally
                    {
                        // 安全关闭演示文稿
                        try
                        {
                            if (temp != null)
                            {
                                // The source is closed and its wrapper released whenever it was
                                // opened, and a close error is logged so the next file still runs.
                                temp.Close();
                                if (System.Runtime.InteropServices.Marshal.IsComObject(temp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(temp);
                            }
                        }
                        catch (Exception closeEx)
                        {
                            LogHelper.Error($"关闭演示文稿时出错: {closeEx.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"合并操作过程中发生严重错误: {ex.Message}", ex);
                // Per-file and per-slide errors are absorbed above, so only an exception that
                // escapes that handling gets here. It is rethrown after the cleanup in finally.
                throw;
            }
            finally
            {
                // 确保释放主演示文稿的COM对象
                try
                {
                    if (cslide != null)
                    {
                        // Releases the Slides wrapper captured at the start, ignoring errors so
                        // they cannot replace the return value or the rethrow.
                        if (System.Runtime.InteropServices.Marshal.IsComObject(cslide)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cslide);
                    }
                }
                catch
                {
                    // 忽略释放时的错误
                }

                // 强制垃圾回收以释放COM对象
                try
                {
                    // Collect, wait for finalizers, collect again, so wrappers left unreachable by
                    // the run are finalized and their COM references dropped before returning.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch
                {
                    // 忽略垃圾回收时的错误
                }
            }

            LogHelper.Info($"合并操作完成，成功处理文件: {totalFiles}/{files.Count}，总幻灯片数: {totalSlides}");
            return (totalFiles, totalSlides);
        }

        /// <summary>
        /// Appends every slide of each file with InsertFromFile and does no design, theme or
        /// background copying afterwards, unlike keepFormat. Each file is first opened briefly,
        /// only to count its slides for the total. A file counts as merged only when InsertFromFile
        /// returns without throwing.
        /// </summary>
        private static (int mergedFiles, int totalSlides) MergeSlidesNoFormat(List<string> files, Action<int, int> updateProgress = null)
        {
            var ppt = PptHandler.Instance.pptApp;
            var cslide = ppt.ActivePresentation.Slides;
            var totalFiles = 0;
            var totalSlides = 0;

            LogHelper.Info($"开始合并操作（不保留格式），文件数量: {files.Count}");

            try
            {
                for (var i = 0; i < files.Count; i++)
                {
                    var filePath = files[i];

                    try
                    {
                        // 更新进度
                        updateProgress?.Invoke(i + 1, files.Count);
                        LogHelper.Info($"正在处理文件 {i + 1}/{files.Count}: {filePath}");

                        // 先获取文件的幻灯片数量用于统计
                        var slideCount = 0;
                        Presentation temp = null;
                        // This open exists only to read the slide count; the slides themselves are
                        // inserted from the file path further down.
                        try
                        {
                            temp = ppt.Presentations.Open(filePath, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
                            slideCount = temp.Slides.Count;
                            // temp is closed, released and set to null right away, so the finally
                            // block acts only when an exception came between Open and this point.
                            temp.Close();
                            if (System.Runtime.InteropServices.Marshal.IsComObject(temp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(temp);
                            temp = null;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"无法获取文件幻灯片数量: {ex.Message}");
                            // If counting fails, the file is taken to have one slide. The total
                            // then grows by 1, provided the insert below succeeds.
                            slideCount = 1; // 假设至少有一张幻灯片
                        }
                        finally
                        {
                            if (temp != null)
                            {
                                try
                                {
                                    temp.Close();
                                    if (System.Runtime.InteropServices.Marshal.IsComObject(temp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(temp);
                                }
                                catch
                                {
                                    // 忽略释放时的错误
                                }
                            }
                        }

                        // Index cslide.Count inserts after the current last slide, and SlideStart
                        // 1 with SlideEnd -1 takes the file from its first slide through its last.
                        // With 5 slides present and a 3-slide file, the new slides become 6 to 8.
                        cslide.InsertFromFile(filePath, cslide.Count, 1, -1);
                        totalFiles++;
                        totalSlides += slideCount;

                        LogHelper.Info($"成功插入文件: {filePath}，幻灯片数: {slideCount}");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理文件 {filePath} 时出错: {ex.Message}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"合并操作过程中发生严重错误: {ex.Message}", ex);
                // Same handling as keepFormat: only an exception escaping the per-file catch gets
                // here, and it is rethrown after the cleanup.
                throw;
            }
            finally
            {
                // 确保释放主演示文稿的COM对象
                try
                {
                    if (cslide != null)
                    {
                        if (System.Runtime.InteropServices.Marshal.IsComObject(cslide)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cslide);
                    }
                }
                catch
                {
                    // 忽略释放时的错误
                }

                // 强制垃圾回收以释放COM对象
                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch
                {
                    // 忽略垃圾回收时的错误
                }
            }

            LogHelper.Info($"合并操作完成，成功处理文件: {totalFiles}/{files.Count}，总幻灯片数: {totalSlides}");
            return (totalFiles, totalSlides);
        }

        /// <summary>
        /// Copies only slide 1 of each file, using the same clipboard paste with retries and the
        /// same design, theme and background transfer as keepFormat. Files with no slides, or whose
        /// paste never succeeds, are skipped and not counted. A file whose formatting fails is
        /// still counted. The slide total is always returned as 0.
        /// </summary>
        private static (int mergedFiles, int totalSlides) MergeSlidesFirstPage(List<string> files, Action<int, int> updateProgress = null)
        {
            var ppt = PptHandler.Instance.pptApp;
            var cslide = ppt.ActivePresentation.Slides;
            var successCount = 0;

            LogHelper.Info($"开始合并操作（仅首页），文件数量: {files.Count}");

            try
            {
                for (var i = 0; i < files.Count; i++)
                {
                    var filePath = files[i];
                    Presentation temp = null;

                    try
                    {
                        LogHelper.Info($"正在处理文件 {i + 1}/{files.Count}: {filePath}");

                        // 打开PPT文件
                        temp = ppt.Presentations.Open(filePath, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);

                        // 只处理第一张幻灯片
                        if (temp.Slides.Count == 0)
                        {
                            LogHelper.Warning($"文件没有幻灯片: {filePath}");
                            // continue inside this try still runs the finally below, so the opened
                            // file is closed.
                            continue;
                        }

                        // Indexing starts at 1, so [1] is the first slide.
                        Slide oslide = temp.Slides[1]; // 获取第一张幻灯片
                        LogHelper.Info($"正在复制第一张幻灯片: {oslide.SlideIndex}");

                        oslide.Copy();

                        // 增加重试机制，处理粘贴失败的情况
                        Slide nslide = null;
                        int retryCount = 0;
                        int maxRetries = 10;
                        // Same schedule as keepFormat: at most 10 pastes, the first after 100 ms
                        // and each retry 50 ms later than the one before.
                        while (nslide == null && retryCount < maxRetries)
                        {
                            try
                            {
                                System.Threading.Thread.Sleep(100 + retryCount * 50);
                                nslide = cslide.Paste()[1];
                            }
                            catch (System.Runtime.InteropServices.COMException ex)
                            {
                                retryCount++;
                                LogHelper.Warning($"粘贴幻灯片重试 {retryCount}/{maxRetries}: {ex.Message}");
                                if (retryCount >= maxRetries)
                                {
                                    LogHelper.Error($"粘贴幻灯片失败: {ex.Message}");
                                    break;
                                }
                            }
                        }

                        if (nslide == null)
                        {
                            LogHelper.Warning($"跳过无法粘贴的幻灯片");
                            // The source file is still closed by the outer finally.
                            continue;
                        }

                        try
                        {
                            // 保留原幻灯片模板
                            nslide.Design = oslide.Design;
                            nslide.ColorScheme = oslide.ColorScheme;
                            nslide.ApplyTheme(filePath);

                            // 取得原幻灯片背景格式
                            FillFormat oFill = oslide.Background.Fill;
                            FillFormat nFill = nslide.Background.Fill;

                            // 主从幻灯片部分版式复制
                            // 检查是否显示原有图形
                            if (oslide.DisplayMasterShapes == MsoTriState.msoTrue)
                            {
                                nslide.DisplayMasterShapes = MsoTriState.msoTrue;
                            }

                            if (oslide.FollowMasterBackground == MsoTriState.msoFalse)
                            {
                                nslide.FollowMasterBackground = MsoTriState.msoFalse;
                                CopySlideBackground(oFill, nFill, oslide, nslide, temp);
                            }

                            // 释放COM对象
                            if (oFill != null) if (System.Runtime.InteropServices.Marshal.IsComObject(oFill)) System.Runtime.InteropServices.Marshal.ReleaseComObject(oFill);
                            if (nFill != null) if (System.Runtime.InteropServices.Marshal.IsComObject(nFill)) System.Runtime.InteropServices.Marshal.ReleaseComObject(nFill);
                            if (nslide != null) if (System.Runtime.InteropServices.Marshal.IsComObject(nslide)) System.Runtime.InteropServices.Marshal.ReleaseComObject(nslide);
                        }
                        catch (Exception cex)
                        {
                            LogHelper.Error($"复制幻灯片格式时出错: {cex.Message}");
                        }
                        finally
                        {
                            // 释放原幻灯片
                            if (oslide != null) if (System.Runtime.InteropServices.Marshal.IsComObject(oslide)) System.Runtime.InteropServices.Marshal.ReleaseComObject(oslide);
                        }

                        // Reached whether formatting succeeded or was logged as a failure.
                        successCount++;
                        LogHelper.Info($"成功复制第一张幻灯片: {filePath}");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理文件 {filePath} 时出错: {ex.Message}", ex);
                    }
                    finally
                    {
                        // 确保关闭文件并释放资源
                        try
                        {
                            if (temp != null)
                            {
                                temp.Close();
                                if (System.Runtime.InteropServices.Marshal.IsComObject(temp)) System.Runtime.InteropServices.Marshal.ReleaseComObject(temp);
                            }
                        }
                        catch (Exception cleanupEx)
                        {
                            LogHelper.Error($"关闭演示文稿时出错: {cleanupEx.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"合并操作过程中发生严重错误: {ex.Message}", ex);
                throw;
            }
            finally
            {
                // 确保释放主演示文稿的COM对象
                try
                {
                    if (cslide != null)
                    {
                        if (System.Runtime.InteropServices.Marshal.IsComObject(cslide)) System.Runtime.InteropServices.Marshal.ReleaseComObject(cslide);
                    }
                }
                catch
                {
                    // 忽略释放时的错误
                }

                // 强制垃圾回收以释放COM对象
                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch
                {
                    // 忽略垃圾回收时的错误
                }
            }

            LogHelper.Info($"合并操作完成，成功处理文件: {successCount}/{files.Count}");
            // The second item is a fixed 0, and callers word their message with the file count
            // alone for this mode.
            return (successCount, 0); // 首页模式不统计幻灯片数量
        }

        /// <summary>
        /// Trims the requested paths and filters them, keeping their order. A path is dropped when
        /// it is blank, or equals the active presentation's FullName ignoring case. It is also
        /// dropped when it contains "~$", does not exist, has an extension other than .ppt or
        /// .pptx, or cannot be opened for reading. The extension is lower-cased first, so .PPTX
        /// passes. Duplicates are not removed, and each occurrence that passes is kept.
        /// </summary>
        private static List<string> ValidateFilePaths(List<string> filePaths)
        {
            var validatedFiles = new List<string>();
            var activePresentation = PptHandler.Instance.pptApp.ActivePresentation;
            var activeFile = activePresentation.FullName;

            foreach (var filePath in filePaths)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(filePath))
                    {
                        LogHelper.Warning($"跳过空文件路径");
                        continue;
                    }

                    var trimmedPath = filePath.Trim();

                    // The comparison uses the trimmed path, so surrounding spaces do not stop the
                    // target presentation from being skipped. A path written differently for the
                    // same file, such as a relative one, does not match.
                    if (string.Equals(trimmedPath, activeFile, StringComparison.OrdinalIgnoreCase))
                    {
                        LogHelper.Info($"跳过当前演示文稿: {trimmedPath}");
                        continue;
                    }

                    // The ~$ check applies anywhere in the path, folder names included.
                    if (trimmedPath.Contains("~$"))
                    {
                        LogHelper.Info($"跳过临时文件: {trimmedPath}");
                        continue;
                    }

                    if (!File.Exists(trimmedPath))
                    {
                        LogHelper.Warning($"文件不存在: {trimmedPath}");
                        continue;
                    }

                    var extension = Path.GetExtension(trimmedPath).ToLower();
                    if (extension != ".ppt" && extension != ".pptx")
                    {
                        LogHelper.Warning($"跳过非PowerPoint文件: {trimmedPath} (扩展名: {extension})");
                        continue;
                    }

                    // 检查文件是否被占用
                    try
                    {
                        // Opening for read and disposing at once serves as the lock test. An
                        // IOException such as a sharing violation skips the file. Other
                        // exceptions, such as UnauthorizedAccessException, fall to the outer catch
                        // and skip it too.
                        using (var fileStream = File.OpenRead(trimmedPath))
                        {
                            validatedFiles.Add(trimmedPath);
                            LogHelper.Info($"文件验证通过: {trimmedPath}");
                        }
                    }
                    catch (IOException ioEx)
                    {
                        LogHelper.Warning($"文件被占用或无法访问: {trimmedPath}, 错误: {ioEx.Message}");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // An unexpected error skips only this path and does not stop the others.
                    LogHelper.Error($"验证文件路径时出错: {filePath}, 错误: {ex.Message}");
                }
            }

            // The log shows accepted against requested paths, for example 3/5 when two were
            // dropped.
            LogHelper.Info($"文件验证完成，有效文件数量: {validatedFiles.Count}/{filePaths.Count}");
            return validatedFiles;
        }

        /// <summary>
        /// Reproduces a source slide's own background on the pasted slide, chosen by fill type:
        /// solid, one-colour gradient with its stops, picture, pattern or texture. Picture and
        /// user-defined texture backgrounds are rebuilt by exporting the source slide with its
        /// shapes hidden to a temporary JPEG and loading that file into the new fill. Fill types
        /// not listed here are left as pasted.
        /// </summary>
        private static void CopySlideBackground(FillFormat oFill, FillFormat nFill, Slide oslide, Slide nslide, Presentation sourcePresentation)
        {
            var stopCount = 0;
            string tmpFile = string.Empty;

            // Solid fills copy the fore colour's RGB, the transparency and the back colour.
            if (oFill.Type == MsoFillType.msoFillSolid)
            {
                nFill.ForeColor.RGB = oFill.ForeColor.RGB;
                nFill.Transparency = oFill.Transparency;
                nFill.BackColor = oFill.BackColor;
            }
            else if (oFill.Type == MsoFillType.msoFillGradient)
            {
                // The gradient is rebuilt with OneColorGradient in the source's style, variant 1
                // and degree 1.0. The angle is copied only for the diagonal, horizontal and
                // vertical styles, not for centre, corner, title or mixed ones. A mixed style
                // falls back to diagonal down.
                if (oFill.GradientStyle == MsoGradientStyle.msoGradientDiagonalDown)
                {
                    nFill.OneColorGradient(MsoGradientStyle.msoGradientDiagonalDown, 1, 1.0f);
                    nFill.GradientAngle = oFill.GradientAngle;
                }
                else if (oFill.GradientStyle == MsoGradientStyle.msoGradientDiagonalUp)
                {
                    nFill.OneColorGradient(MsoGradientStyle.msoGradientDiagonalUp, 1, 1.0f);
                    nFill.GradientAngle = oFill.GradientAngle;
                }
                else if (oFill.GradientStyle == MsoGradientStyle.msoGradientFromCenter)
                {
                    nFill.OneColorGradient(MsoGradientStyle.msoGradientFromCenter, 1, 1.0f);
                }
                else if (oFill.GradientStyle == MsoGradientStyle.msoGradientFromCorner)
                {
                    nFill.OneColorGradient(MsoGradientStyle.msoGradientFromCorner, 1, 1.0f);
                }
                else if (oFill.GradientStyle == MsoGradientStyle.msoGradientHorizontal)
                {
                    nFill.OneColorGradient(MsoGradientStyle.msoGradientHorizontal, 1, 1.0f);
                    nFill.GradientAngle = oFill.GradientAngle;
                }
                else if (oFill.GradientStyle == MsoGradientStyle.msoGradientVertical)
                {
                    nFill.OneColorGradient(MsoGradientStyle.msoGradientVertical, 1, 1.0f);
                    nFill.GradientAngle = oFill.GradientAngle;
                }
                else if (oFill.GradientStyle == MsoGradientStyle.msoGradientFromTitle)
                {
                    nFill.OneColorGradient(MsoGradientStyle.msoGradientFromTitle, 1, 1.0f);
                }
                else if (oFill.GradientStyle == MsoGradientStyle.msoGradientMixed)
                {
                    nFill.OneColorGradient(MsoGradientStyle.msoGradientDiagonalDown, 1, 1.0f);
                }

                stopCount = nFill.GradientStops.Count;
                if (stopCount != 2)
                {
                    for (var o = 1; o <= stopCount; o++)
                    {
                        nFill.GradientStops.Insert(o - o, 0, 0, -1);
                    }
                }

                // Copies colour, position, transparency and brightness stop by stop, for indexes 1
                // to stopCount as read from the new fill.
                for (var i = 1; i <= stopCount; i++)
                {
                    nFill.GradientStops[i].Color.RGB = oFill.GradientStops[i].Color.RGB;
                    nFill.GradientStops[i].Position = oFill.GradientStops[i].Position;
                    nFill.GradientStops[i].Transparency = oFill.GradientStops[i].Transparency;
                    nFill.GradientStops[i].Color.Brightness = oFill.GradientStops[i].Color.Brightness;
                }
            }
            else if (oFill.Type == MsoFillType.msoFillPicture)
            {
                // The temp file name joins the slide name with a new GUID, so repeated exports do
                // not collide in the temp folder.
                tmpFile = Path.Combine(Path.GetTempPath(),
                    $"{oslide.Name}_{Guid.NewGuid().ToString()}.jpg");

                // Hiding every shape leaves only the background in the exported image, and
                // visibility is set back to true once the export is done.
                if (oslide.Shapes.Count > 0)
                {
                    foreach (Shape shape in oslide.Shapes)
                    {
                        shape.Visible = MsoTriState.msoFalse;
                    }

                    // 导出只含背景的图片
                    oslide.Export(tmpFile, "jpg", (int)sourcePresentation.PageSetup.SlideWidth, (int)sourcePresentation.PageSetup.SlideHeight);

                    // 恢复原有图形的可见性
                    foreach (Shape shape in oslide.Shapes)
                    {
                        shape.Visible = MsoTriState.msoTrue;
                    }
                }
                else
                {
                    // Export size is the slide size in points, truncated to integers and used as
                    // pixels: a 960 × 540 point slide gives a 960 × 540 image.
                    oslide.Export(tmpFile, "jpg", (int)sourcePresentation.PageSetup.SlideWidth, (int)sourcePresentation.PageSetup.SlideHeight);
                }

                // The new fill takes the exported image, and the temporary file is deleted after
                // it has been loaded.
                nFill.UserPicture(tmpFile);

                if (File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }
            else if (oFill.Type == MsoFillType.msoFillPatterned)
            {
                // Only the pattern type is copied.
                nFill.Patterned(oFill.Pattern);
            }
            else if (oFill.Type == MsoFillType.msoFillTextured)
            {
                // Preset textures are reapplied by preset. User-defined and mixed ones go through
                // the same hide-shapes export as pictures and are applied with UserTextured.
                if (oFill.TextureType == MsoTextureType.msoTexturePreset)
                {
                    nFill.PresetTextured(oFill.PresetTexture);
                }
                else if (oFill.TextureType == MsoTextureType.msoTextureUserDefined ||
                         oFill.TextureType == MsoTextureType.msoTextureTypeMixed)
                {
                    tmpFile = Path.Combine(Path.GetTempPath(),
                        $"{oslide.Name}_{Guid.NewGuid().ToString()}.jpg");

                    if (oslide.Shapes.Count > 0)
                    {
                        foreach (Shape shape in oslide.Shapes)
                        {
                            shape.Visible = MsoTriState.msoFalse;
                        }

                        oslide.Export(tmpFile, "jpg", (int)sourcePresentation.PageSetup.SlideWidth, (int)sourcePresentation.PageSetup.SlideHeight);

                        foreach (Shape shape in oslide.Shapes)
                        {
                            shape.Visible = MsoTriState.msoTrue;
                        }
                    }
                    else
                    {
                        oslide.Export(tmpFile, "jpg", (int)sourcePresentation.PageSetup.SlideWidth, (int)sourcePresentation.PageSetup.SlideHeight);
                    }

                    nFill.UserTextured(tmpFile);

                    if (File.Exists(tmpFile))
                    {
                        File.Delete(tmpFile);
                    }
                }

                // For every texture kind, tiling, alignment, scale and offset are copied
                // afterwards.
                if (oFill.TextureTile == MsoTriState.msoTrue)
                {
                    nFill.TextureTile = MsoTriState.msoTrue;
                }
                else
                {
                    nFill.TextureTile = MsoTriState.msoFalse;
                }

                nFill.TextureAlignment = oFill.TextureAlignment;
                nFill.TextureHorizontalScale = oFill.TextureHorizontalScale;
                nFill.TextureVerticalScale = oFill.TextureVerticalScale;
                nFill.TextureOffsetX = oFill.TextureOffsetX;
                nFill.TextureOffsetY = oFill.TextureOffsetY;
            }
        }

        /// <summary>
        /// Answers LoadConfig with the saved settings string parsed as JSON, or with the default
        /// when nothing is saved or parsing fails. Success is true in every branch, so the page
        /// always receives a config. The method contains no await and completes synchronously.
        /// </summary>
        private static async Task<JToken> HandleLoadMergeSlidesConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                
                // 获取保存的配置
                var savedConfig = Miravik.PowerPoint.Properties.Settings.Default.MergeSlidesConfig ?? "";
                object configObj = null;
                
                // 解析JSON配置
                if (!string.IsNullOrEmpty(savedConfig))
                {
                    try
                    {
                        // With no target type, a saved JSON object comes back as a JObject, so the
                        // page receives the structure that was stored.
                        configObj = Newtonsoft.Json.JsonConvert.DeserializeObject(savedConfig);
                        LogHelper.Info($"成功加载已保存的配置");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        configObj = GetDefaultMergeSlidesSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，使用默认配置");
                    configObj = GetDefaultMergeSlidesSettings();
                }
                
                LogHelper.Info($"=== LoadConfig 处理完成 ===");
                
                // 构建响应
                var response = JToken.FromObject(new
                {
                    success = true,
                    config = configObj,
                    message = "配置加载成功"
                });
                
                return response;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                
                // 构建错误响应
                var defaultConfig = GetDefaultMergeSlidesSettings();
                var response = JToken.FromObject(new
                {
                    success = true, // 即使出错也返回默认配置，保证程序正常运行
                    config = defaultConfig,
                    message = "配置加载失败，使用默认配置"
                });
                
                return response;
            }
        }

        /// <summary>
        /// Stores the page's choice as {"mergeFormatType": …} in application settings, defaulting
        /// to keepFormat when the key is absent; other payload fields are not kept. Save writes the
        /// settings immediately, and any failure is only logged.
        /// </summary>
        private static void HandleSaveMergeSlidesConfig(JObject payload, WebViewUserControl form)
        {
            try
            {
                var configObj = new
                {
                    mergeFormatType = payload["mergeFormatType"]?.ToString() ?? "keepFormat"
                };

                // 将配置转换为JSON字符串并保存
                string configJson = Newtonsoft.Json.JsonConvert.SerializeObject(configObj);
                Miravik.PowerPoint.Properties.Settings.Default.MergeSlidesConfig = configJson;
                Miravik.PowerPoint.Properties.Settings.Default.Save();

                LogHelper.Info("保存合并页面配置成功: " + configJson);
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存合并页面配置失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Used on first load and whenever loading or parsing fails. It names keepFormat, whereas
        /// MergeSlidesNoUi treats a blank mode as noFormat.
        /// </summary>
        private static object GetDefaultMergeSlidesSettings()
        {
            return new
            {
                mergeFormatType = "keepFormat"
            };
        }
    }
}
