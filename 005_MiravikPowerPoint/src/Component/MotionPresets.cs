/*
 * Builds a web-view panel that adjusts the timing of animations in the current slide's main
 * sequence and answers the page's requests. Page actions arrive through one registered handler.
 * Listing reads effects through PptStaHandler.InvokeOnSTAAsync. Applying first saves the options,
 * computes one value per selected effect on the calling thread, then writes delay or duration
 * through InvokeOnSTAAsync behind a progress form and reports the result back to the page as a
 * message. The options are kept as a JSON string in user settings, and a slide selection change
 * pushes a fresh list to the last panel created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Properties;
using BraneRen.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// Holds only static members; currentForm is the one piece of state shared between the panel,
    /// the selection-change callback and RefreshAnimationList.
    /// </summary>
    public class MotionPresets
    {
        /// <summary>
        /// 当前表单实例，用于刷新动画列表
        /// </summary>
        private static WebViewUserControl currentForm;

        /// <summary>
        /// Each call builds a new panel, replaces currentForm with it and subscribes a further
        /// WindowSelectionChange handler, so refreshes always go to the most recently created
        /// panel.
        /// </summary>
        public static System.Windows.Forms.UserControl ShowMotionPresets()
        {
            string htmlFile = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "MotionPresets.html");

            var form = new WebViewUserControl(htmlFile);
            currentForm = form;
            // The handler's return value is the reply to the page; any exception, including an
            // unknown action, is logged and turned into a reply of success false with the
            // exception message.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "GetAnimationList":
                            return await GetAnimationList();
                        case "ApplyMotionPresets":
                            // Not awaited: the method queues the work and returns, so the page
                            // gets null now and learns the outcome later from the
                            // ApplyMotionPresetsResponse message.
                            HandleApplyMotionPresetsAsync(payload, form);
                            return null;
                        case "LoadConfig":
                            return HandleLoadMotionPresetsConfig(payload, form);
                        default:
                            throw new Exception("未知操作: " + action);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("动画预设操作失败: " + action, ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            // 监听幻灯片变化事件，自动刷新动画列表
            try
            {
                // 使用STA线程处理器监听幻灯片选择变化
                PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    // The subscription is made inside the InvokeOnSTAAsync callback, where the
                    // Application object is fetched, so a null application leaves no handler
                    // attached.
                    var pptApp = PptStaHandler.Instance.GetApplication();
                    if (pptApp != null)
                    {
                        // 监听幻灯片选择变化
                        pptApp.WindowSelectionChange += (sel) =>
                        {
                            // 延迟刷新，确保动画列表已更新
                            Task.Delay(300).ContinueWith(_ =>
                            {
                                // Refreshes currentForm rather than the form of this call, and the
                                // 300 ms delay runs before the list is read again.
                                RefreshAnimationList();
                            });
                        };
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached only if InvokeOnSTAAsync throws while being called, since the task it
                // returns is not awaited here.
                LogHelper.Warning("注册幻灯片事件失败: " + ex.Message);
            }

            return form;
        }

        /// <summary>
        /// 获取动画列表
        /// </summary>
        private static async Task<JToken> GetAnimationList()
        {
            // 使用STA线程处理器访问PowerPoint COM对象
            return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    // Each missing piece (application, presentation, window, view, slide) gives
                    // its own failure reply instead of an exception.
                    Microsoft.Office.Interop.PowerPoint.Application app = PptStaHandler.Instance.GetApplication();
                    if (app == null || app.ActivePresentation == null)
                        return JToken.FromObject(new { success = false, message = "PowerPoint未初始化" });

                    var window = app.ActiveWindow;
                    if (window == null || window.View == null)
                        return JToken.FromObject(new { success = false, message = "没有活动窗口" });

                    var slide = (Slide)window.View.Slide;
                    if (slide == null)
                        return JToken.FromObject(new { success = false, message = "没有当前幻灯片" });

                    var animList = new List<object>();
                    var sequence = slide.TimeLine.MainSequence;
                    
                    // The effect collection is 1-based, so i runs from 1 to Count and that same
                    // position is sent as the index the page later returns as id.
                    for (int i = 1; i <= sequence.Count; i++)
                    {
                        try
                        {
                            var eff = sequence[i];
                            string objectName = "";
                            string effectName = "";
                            
                            // When the shape or effect type cannot be read, the name parts stay
                            // empty, so an entry may look like "动画3 -  ()"; for a readable effect
                            // EffectType.ToString() gives the enum member name.
                            if (eff.Shape != null)
                            {
                                try { objectName = eff.Shape.Name; } catch { }
                                try { effectName = eff.EffectType.ToString(); } catch { }
                            }
                            
                            // Every entry starts unselected; which ones to change is decided on
                            // the page and comes back in animationList.
                            animList.Add(new { index = i, desc = $"动画{i} - {objectName} ({effectName})", selected = false });
                        }
                        catch (Exception ex)
                        {
                            // A failing effect is logged and left out, so the list can have gaps
                            // in its index numbers.
                            LogHelper.Warning($"获取动画{i}信息失败: {ex.Message}");
                        }
                    }
                    
                    return JToken.FromObject(new { success = true, animationList = animList });
                }
                catch (Exception ex)
                {
                    LogHelper.Error("获取动画列表失败: " + ex.Message, ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
        }

        /// <summary>
        /// 应用动画预设
        /// </summary>
        private static void HandleApplyMotionPresetsAsync(JObject data, WebViewUserControl form)
        {
            // 保存配置
            SaveMotionPresetsConfig(data);
            
            // The fallbacks here match GetDefaultMotionPresetsSettings, so a payload missing a
            // field behaves like the default configuration.
            var animationList = data["animationList"] as JArray;
            string timeOption = data["timeOption"]?.Value<string>() ?? "delay";
            string sequenceOption = data["sequenceOption"]?.Value<string>() ?? "increment";
            double startValue = data["startValue"]?.Value<double>() ?? 0;
            double stepValue = data["stepValue"]?.Value<double>() ?? 0.15;
            double minValue = data["minValue"]?.Value<double>() ?? 0.01;
            double maxValue = data["maxValue"]?.Value<double>() ?? 0.15;
            
            // SaveMotionPresetsConfig has already run by this point, so the options are stored
            // even when nothing is selected.
            if (animationList == null || animationList.Count == 0)
            {
                InfoBox.ShowInfo("请至少选择一个动画");
                form.SendSafeMessage("ApplyMotionPresetsResponse", new { success = false, message = "请至少选择一个动画" });
                return;
            }

            // 在主线程先计算每个动画的目标值（计数）
            var computed = new List<(int idx, double val)>();
            Random rnd = new Random();
            // seqIndex advances for every list item, including skipped ones, so an invalid id
            // still uses up a step: ids 2, 0, 5 give positions 0 and 2 to effects 2 and 5.
            int seqIndex = 0;
            foreach (var item in animationList)
            {
                var idToken = item["id"];
                // A missing id becomes 0 and is skipped by the check below.
                int idx = idToken?.Value<int>() ?? 0;
                if (idx <= 0)
                {
                    seqIndex++;
                    continue;
                }

                double val = 0;
                if (sequenceOption == "increment")
                {
                    // Arithmetic series: start 0 and step 0.15 give 0, 0.15, 0.30 for positions 0,
                    // 1, 2.
                    val = startValue + seqIndex * stepValue;
                }
                else if (sequenceOption == "decrement")
                {
                    // Geometric series: start 1 and step 0.5 give 1, 0.5, 0.25; with the default
                    // start of 0 every value is 0.
                    val = startValue * Math.Pow(stepValue, seqIndex);
                }
                else
                {
                    // Any other option draws a value in [minValue, maxValue) per effect; with
                    // defaults 0.01 and 0.15 it falls in that range.
                    val = minValue + rnd.NextDouble() * (maxValue - minValue);
                }

                computed.Add((idx, val));
                seqIndex++;
            }

            // 创建进度条窗体
            ProgressForm progressForm = null;
            try
            {
                // If the progress form cannot be created or shown it is set to null and the work
                // continues without it.
                progressForm = new ProgressForm();
                progressForm.Text = "应用动画预设";
                progressForm.Show();
                progressForm.UpdateProgress(0);
            }
            catch
            {
                progressForm = null;
            }

            // 计算总任务数
            int processedCount = 0;
            // The total is the number of computed entries, so items with an invalid id do not
            // count toward progress.
            int totalCount = computed.Count;

            // 在STA线程中批量处理动画赋值
            PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                // Throwing here faults the task, which makes task.Result in the continuation throw
                // and sends a failure reply.
                Microsoft.Office.Interop.PowerPoint.Application app = PptStaHandler.Instance.GetApplication();
                if (app == null || app.ActivePresentation == null) throw new InvalidOperationException("PowerPoint未初始化");

                // PowerPoint is hidden during the writes and restored in the finally block;
                // msoTrue is the value restored if the current one cannot be read.
                Microsoft.Office.Core.MsoTriState prevVisible = MsoTriState.msoTrue;
                try
                {
                    prevVisible = app.Visible;
                    app.Visible = MsoTriState.msoFalse;
                }
                catch { }

                try
                {
                    var window = app.ActiveWindow;
                    if (window == null || window.View == null) throw new InvalidOperationException("没有活动窗口");

                    var slide = (Slide)window.View.Slide;
                    if (slide == null) throw new InvalidOperationException("没有当前幻灯片");
                    var sequence = slide.TimeLine.MainSequence;

                    // Each entry is handled in its own try, so one failing effect is logged and
                    // the loop goes on.
                    for (int ii = 0; ii < computed.Count; ii++)
                    {
                        try
                        {
                            var comp = computed[ii];
                            int idx = comp.idx;
                            double val = comp.val;
                            // Ids beyond the current sequence length are skipped and not counted,
                            // as the slide is read again here and not taken from the listing.
                            if (idx <= 0 || idx > sequence.Count) continue;
                            var eff = sequence[idx];
                            // A timeOption other than "delay" or "duration" writes nothing, yet
                            // the entry still counts as processed.
                            if (timeOption == "delay")
                            {
                                eff.Timing.TriggerDelayTime = (float)val;
                            }
                            else if (timeOption == "duration")
                            {
                                eff.Timing.Duration = (float)val;
                            }
                            processedCount++;
                            if (progressForm != null && !progressForm.IsDisposed)
                            {
                                // 全部完成时显示100%，达到80%数量时显示60%，首次处理时显示0%
                                int delta = 0;
                                // Progress moves in jumps; with 10 entries: entry 1 shows 0,
                                // entries 2 to 7 change nothing, entries 8 and 9 show 60 (floor of
                                // 8.0 is 8), entry 10 shows 100.
                                if (processedCount >= totalCount)
                                {
                                    delta = 100;
                                    try { progressForm.UpdateProgress(delta); } catch { }
                                }
                                else if (processedCount >= Math.Floor(totalCount * 0.8))
                                {
                                    delta = 60;
                                    try { progressForm.UpdateProgress(delta); } catch { }
                                }
                                else if (processedCount == 1)
                                {
                                    try { progressForm.UpdateProgress(delta); } catch { }
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning("设置动画失败(批量处理): " + ex.Message);
                        }
                    }
                }
                finally
                {
                    // Visibility is restored and the bar forced to 100 whether the loop finished
                    // or threw.
                    try { app.Visible = prevVisible; } catch { }
                    try
                    {
                        if (progressForm != null && !progressForm.IsDisposed)
                        {
                            // 确保无论进度如何，最终显示为100%
                            progressForm.UpdateProgress(100);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("更新进度条到100%失败: " + ex.Message);
                    }
                }
                // The count covers entries written or passed through the unknown-option case, not
                // those skipped by the range check or lost to an exception.
                return processedCount;
            }).ContinueWith(task =>
            {
                try
                {
                    int actualCount = task.Result;
                    LogHelper.Info($"成功应用动画预设，共处理{actualCount}个动画");
                    InfoBox.ShowInfo($"成功应用动画预设，共处理{actualCount}个动画");
                    form.SendSafeMessage("ApplyMotionPresetsResponse", new { success = true, message = $"成功应用动画预设，共处理{actualCount}个动画" });
                }
                catch (Exception ex)
                {
                    LogHelper.Error("处理完成通知失败: " + ex.Message, ex);
                    InfoBox.ShowInfo("应用失败: " + ex.Message);
                    form.SendSafeMessage("ApplyMotionPresetsResponse", new { success = false, message = ex.Message });
                }
                finally
                {
                    // 关闭进度条（由上层确保已打到100%）
                    if (progressForm != null)
                    {
                        // The progress form is closed here after either reply, through
                        // SafeCloseProgressForm.
                        SafeCloseProgressForm(progressForm);
                    }
                }
            });
        }

        /// <summary>
        /// 安全关闭进度条窗体
        /// </summary>
        private static void SafeCloseProgressForm(ProgressForm progressForm)
        {
            // Does nothing for a null or already disposed form; otherwise closes and disposes it
            // on the form's own thread via Invoke when called from another thread.
            if (progressForm == null) return;

            // 检查窗体是否已释放且不可用，如果是则直接退出
            if (progressForm.IsDisposed) return;

            try
            {
                if (progressForm.InvokeRequired)
                {
                    // 在UI线程上关闭窗体
                    progressForm.Invoke(new Action(() =>
                    {
                        try
                        {
                            if (!progressForm.IsDisposed)
                            {
                                // 等待短暂时间确保进度显示完成
                                System.Threading.Thread.Sleep(100);
                                
                                progressForm.Close();
                                progressForm.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning("在 UI 线程中关闭进度条失败: " + ex.Message);
                        }
                    }));
                }
                else
                {
                    try
                    {
                        if (!progressForm.IsDisposed)
                        {
                            // 等待短暂时间确保进度显示完成
                            System.Threading.Thread.Sleep(100);
                            
                            progressForm.Close();
                            progressForm.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("关闭进度条失败: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures of Invoke itself, for example when the form's handle is gone
                // between the checks.
                LogHelper.Warning("安全关闭进度条失败: " + ex.Message);
            }
        }


        /// <summary>
        /// 保存动画预设配置
        /// </summary>
        private static void SaveMotionPresetsConfig(JObject data)
        {
            try
            {
                // Uses the same fallbacks as HandleApplyMotionPresetsAsync, so what is saved is
                // exactly what was applied.
                string timeOption = data["timeOption"]?.Value<string>() ?? "delay";
                string sequenceOption = data["sequenceOption"]?.Value<string>() ?? "increment";
                double startValue = data["startValue"]?.Value<double>() ?? 0;
                double stepValue = data["stepValue"]?.Value<double>() ?? 0.15;
                double minValue = data["minValue"]?.Value<double>() ?? 0.01;
                double maxValue = data["maxValue"]?.Value<double>() ?? 0.15;
                
                // 只保存预设配置，不保存动画列表
                var config = new
                {
                    timeOption = timeOption,
                    sequenceOption = sequenceOption,
                    startValue = startValue,
                    stepValue = stepValue,
                    minValue = minValue,
                    maxValue = maxValue
                };
                
                // Only the six option fields are serialized; the selected animation list is left
                // out.
                string json = JsonConvert.SerializeObject(config);
                
                // Saved as a JSON string in user settings and read back by
                // HandleLoadMotionPresetsConfig; a failure is only logged and applying continues.
                Settings.Default.MotionPresetsConfig = json;
                Settings.Default.Save();
                
                LogHelper.Info("保存动画预设配置成功: " + json);
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存动画预设配置失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 加载动画预设配置
        /// </summary>
        private static JToken HandleLoadMotionPresetsConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info("收到的payload: " + payload?.ToString());
                
                // 从Settings中获取配置
                string jsonConfig = Settings.Default.MotionPresetsConfig ?? "";
                
                object settings;
                
                if (!string.IsNullOrEmpty(jsonConfig))
                {
                    try
                    {
                        // Without a target type Json.NET returns a JToken tree, so saved fields go
                        // to the page as stored and are not merged with defaults; a missing key
                        // stays missing.
                        settings = JsonConvert.DeserializeObject(jsonConfig);
                        LogHelper.Info("成功加载已保存的配置");
                    }
                    catch (Exception parseEx)
                    {
                        LogHelper.Error("JSON配置解析失败: " + parseEx.Message, parseEx);
                        // Unparsable stored JSON falls back to the defaults rather than failing
                        // the request.
                        settings = GetDefaultMotionPresetsSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，使用默认配置");
                    settings = GetDefaultMotionPresetsSettings();
                }
                
                // The reply reports success in every path, including the fallback below, so the
                // page always receives a settings object.
                return JToken.FromObject(new
                {
                    success = true,
                    settings = settings,
                    message = "配置加载成功"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载配置失败: " + ex.Message, ex);
                return JToken.FromObject(new
                {
                    success = true,
                    settings = GetDefaultMotionPresetsSettings(),
                    message = "配置加载失败，使用默认配置"
                });
            }
        }

        /// <summary>
        /// 获取默认的动画预设配置
        /// </summary>
        private static object GetDefaultMotionPresetsSettings()
        {
            // These values match the fallbacks used when applying and saving.
            return new
            {
                timeOption = "delay",
                sequenceOption = "increment",
                startValue = 0.0,
                stepValue = 0.15,
                minValue = 0.01,
                maxValue = 0.15
            };
        }

        /// <summary>
        /// 刷新动画列表并推送到前端
        /// </summary>
        private static void RefreshAnimationList()
        {
            try
            {
                // 必须在非主线程调用GetAnimationList，避免死锁
                if (currentForm != null)
                {
                    // 使用Task.Run在线程池线程中执行
                    Task.Run(async () =>
                    {
                        // Runs on a thread-pool thread through Task.Run; exceptions raised here
                        // are not seen by the outer catch, since the task is not awaited.
                        var result = await GetAnimationList();
                        // Only a successful listing is pushed as AnimationListUpdated; a failed
                        // one leaves the page's list unchanged without any message.
                        if (result != null && result["success"]?.Value<bool>() == true)
                        {
                            currentForm.SendSafeMessage("AnimationListUpdated", result);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("刷新动画列表失败: " + ex.Message);
            }
        }
    }
}
