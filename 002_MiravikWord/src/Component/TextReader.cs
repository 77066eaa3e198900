/*
 * Reads Word text aloud through System.Speech for an HTML page hosted in a WebView control, and
 * answers the page's requests for voice lists, playback status and help. ShowReadTexts registers
 * one handler that routes each page action. Engine and status queries reply directly, while play,
 * stop and setting updates run on the thread pool and push their outcome back as separate
 * messages. All playback state sits in static fields, so every control built here shares one
 * synthesizer and one set of flags. A play request pauses, resumes or starts afresh depending on
 * those flags; a fresh start reads the text on the Word STA thread. CleanupSpeech stops and
 * disposes the synthesizer and resets every flag.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Word.Component
{
    /// <summary>
    /// 文本朗读器 - C# 处理完整的朗读逻辑
    /// </summary>
    public class TextReader
    {
        // 语音引擎相关
        private static SpeechSynthesizer currentSpeech = null;
        /// <summary>
        /// True from just before SpeakAsync until stop, cleanup, failure or the SpeakCompleted
        /// handler; it stays true while paused, which is how the play and stop paths recognise a
        /// paused reading.
        /// </summary>
        private static bool isSpeaking = false;
        /// <summary>
        /// Text of the latest fresh playback, kept so a settings update can restart it from the
        /// beginning; only CleanupSpeech clears it, so it survives normal completion and stop.
        /// </summary>
        private static string currentContent = "";
        /// <summary>
        /// Engine name of the latest fresh playback; UpdateSpeechSettingsCore falls back to it when
        /// its payload has no engine.
        /// </summary>
        private static string currentEngine = "";
        /// <summary>
        /// Only meaningful while isSpeaking is true; it selects between the pause and resume
        /// branches of PlayTextCore.
        /// </summary>
        private static bool isPaused = false;
        /// <summary>
        /// Set under speechLock at the start of PlayTextCore and cleared in its finally blocks, so
        /// a second play request arriving meanwhile is answered without touching the synthesizer.
        /// </summary>
        private static bool isProcessing = false; // 标记是否正在处理请求
        private static readonly object speechLock = new object(); // 线程锁

        /// <summary>
        /// 默认的 Microsoft Huihui 引擎名称
        /// </summary>
        private const string DEFAULT_VOICE_ENGINE = "Microsoft Huihui Desktop";

        /// <summary>
        /// Starts the action on the thread pool and logs any exception with the action name, so the
        /// returned task finishes normally even when the action throws; callers can discard it
        /// without an unobserved fault.
        /// </summary>
        private static Task RunBackgroundAsync(string actionName, Func<Task> action)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await action().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("朗读文本后台任务失败(" + actionName + "): " + ex.Message, ex);
                }
            });
        }

        /// <summary>
        /// 显示朗读界面并初始化通信
        /// </summary>
        public static UserControl ShowReadTexts()
        {
            // 创建 WebViewUserControl 实例
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "WordHtml", "ReadTexts.html");
            // The page is loaded from WordHtml/ReadTexts.html under MiravikInfo.CurrentPath, which
            // must exist beside the add-in.
            var innerControl = new WebViewUserControl(htmlPath);

            // The handler gets an action name, an optional JSON payload and an id; a non-null
            // return is the reply to that request, while null means any result, if there is one,
            // reaches the page later as a message.
            innerControl.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "GetAvailableEngines":
                            // Request/reply action: the anonymous object from GetAvailableEngines
                            // is serialized directly into the reply token.
                            return JToken.FromObject(await GetAvailableEngines());

                        case "PlayText":
                            // Fire-and-forget: the task is not awaited, so the handler returns at
                            // once and the page learns the outcome only from the PlayTextResult
                            // message sent by PlayTextAsync.
                            RunBackgroundAsync("PlayText", async () => await PlayTextAsync(payload, innerControl));
                            return null;

                        case "StopText":
                            // Same pattern as PlayText; the outcome comes back as a StopTextResult
                            // message.
                            _ = RunBackgroundAsync("StopText", async () => await StopTextAsync(innerControl));
                            return null;

                        case "UpdateSpeechSettings":
                            // The reply arrives as an UpdateSpeechSettingsResult message, after
                            // any restart of playback.
                            RunBackgroundAsync("UpdateSpeechSettings", async () => await UpdateSpeechSettingsAsync(payload, innerControl));
                            return null;

                        case "GetSpeechStatus":
                            // Returns a snapshot of the static flags at the moment of the call; it
                            // does not wait for any running playback step.
                            return JToken.FromObject(await GetSpeechStatus());

                        case "ShowHelp":
                            try
                            {
                                // Each field falls back to an empty string when the payload or the
                                // field is missing, so the help call always receives three
                                // non-null strings.
                                string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                string helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                                try
                                {
                                    // Failures inside the help display are logged separately, and
                                    // the page still gets a null reply.
                                    HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error("执行帮助失败: " + ex.Message, ex);
                                }
                                return null;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error("处理帮助请求失败: " + ex.Message, ex);
                                return null;
                            }

                        default:
                            // Any action name not listed above gets a failure reply rather than an
                            // exception.
                            return JToken.FromObject(new { success = false, message = "未知操作" });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("朗读文本处理失败: " + ex.Message, ex);
                    // Exceptions from the request/reply actions end here and are returned to the
                    // page as a failure object carrying the exception message.
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = ex.Message
                    });
                }
            });

            // 对外返回 UserControl
            return new ReadTextsControlWrapper(innerControl);
        }

        /// <summary>
        /// 获取可用的语音引擎
        /// </summary>
        private static async Task<object> GetAvailableEngines()
        {
            try
            {
                // Each installed voice becomes an anonymous object; the list is typed dynamic so
                // the later lookup can read its value property.
                var engines = new List<dynamic>();
                // This synthesizer is only used to enumerate voices and is disposed at the end of
                // the block; it is separate from the shared currentSpeech.
                using (var speechSynthesizer = new SpeechSynthesizer())
                {
                    foreach (var voice in speechSynthesizer.GetInstalledVoices())
                    {
                        var voiceInfo = voice.VoiceInfo;
                        var countryName = voiceInfo.Culture.DisplayName;
                        var countryCode = voiceInfo.Culture.Name;
                        var gender = voiceInfo.Gender.ToString();
                        var age = voiceInfo.Age.ToString();

                        // The display text is the culture's display name, then the culture code in
                        // parentheses, then the gender text when one is known, e.g. a female zh-CN
                        // voice gets its culture name, " (zh-CN)" and " - 女声".
                        var displayName = countryName + " (" + countryCode + ")";
                        // NotSet gets no suffix; GetGenderText would also map it to an empty
                        // string, which is what the gender field below carries for such voices.
                        if (!string.IsNullOrEmpty(gender) && gender != "NotSet")
                        {
                            displayName += " - " + GetGenderText(gender);
                        }

                        // name and value both hold the voice name, which is the string PlayText
                        // later passes to SelectVoice.
                        engines.Add(new
                        {
                            name = voiceInfo.Name,
                            value = voiceInfo.Name,
                            text = displayName,
                            country = countryName,
                            countryCode = countryCode,
                            gender = GetGenderText(gender),
                            age = age
                        });
                    }
                }

                // 获取默认引擎（优先使用保存的设置，如果没有则使用 Microsoft Huihui Desktop）
                string defaultEngine = GetDefaultVoiceEngine();
                
                // 如果默认引擎不在列表中，使用第一个可用的引擎
                if (!engines.Any(e => e.value == defaultEngine) && engines.Count > 0)
                {
                    // Reached when the saved or built-in default is not installed: the first
                    // enumerated voice is offered instead. With no voices at all the list stays
                    // empty and the unchecked default name is returned unchanged.
                    defaultEngine = engines[0].value;
                    LogHelper.Info("默认引擎不可用，使用第一个可用引擎: " + defaultEngine);
                }

                // The reply carries the list and the chosen default; this fallback is not written
                // back to the settings.
                return new
                {
                    success = true,
                    engines,
                    defaultEngine
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取语音引擎失败: " + ex.Message, ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 获取默认语音引擎（从用户设置或硬编码默认值）
        /// </summary>
        private static string GetDefaultVoiceEngine()
        {
            try
            {
                // 尝试从用户设置中读取保存的默认引擎
                string savedEngine = Miravik.Word.Properties.Settings.Default.DefaultVoiceEngine;
                // A saved, non-empty setting wins over the built-in name; it is returned as
                // stored, without checking that the voice is installed.
                if (!string.IsNullOrEmpty(savedEngine))
                {
                    LogHelper.Info("使用保存的默认引擎: " + savedEngine);
                    return savedEngine;
                }
                
                // 如果没有保存的设置，使用硬编码的默认值
                LogHelper.Info("使用硬编码的默认引擎: " + DEFAULT_VOICE_ENGINE);
                // Used both when nothing is saved and, below, when reading the settings throws.
                return DEFAULT_VOICE_ENGINE;
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取默认引擎失败: " + ex.Message, ex);
                return DEFAULT_VOICE_ENGINE;
            }
        }

        /// <summary>
        /// 保存默认语音引擎
        /// </summary>
        private static void SaveDefaultVoiceEngine(string engine)
        {
            try
            {
                // Null or empty names are ignored, so an earlier saved default is kept.
                if (!string.IsNullOrEmpty(engine))
                {
                    Miravik.Word.Properties.Settings.Default.DefaultVoiceEngine = engine;
                    // Save persists the user-scoped setting, so the choice outlives the session.
                    Miravik.Word.Properties.Settings.Default.Save();
                    LogHelper.Info("已保存默认引擎: " + engine);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存默认引擎失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取性别文本
        /// </summary>
        private static string GetGenderText(string gender)
        {
            // Maps VoiceGender names to display text; NotSet and any other value give an empty
            // string.
            switch (gender)
            {
                case "Male": return "男声";
                case "Female": return "女声";
                case "Neutral": return "中性";
                default: return "";
            }
        }

        /// <summary>
        /// 朗读文本
        /// </summary>
        private static async Task PlayTextAsync(JObject data, WebViewUserControl form)
        {
            try
            {
                // Wrapper that turns any exception escaping PlayTextCore into a failure message
                // for the page.
                await PlayTextCore(data, form);
            }
            catch (Exception ex)
            {
                LogHelper.Error("PlayTextAsync执行失败: " + ex.Message, ex);
                form.SendSafeMessage("PlayTextResult", new { success = false, message = ex.Message });
            }
        }

        private static async Task PlayTextCore(JObject data, WebViewUserControl form)
        {
            // Only the check-and-set of isProcessing is locked; the rest of the method runs
            // outside the lock and relies on the flag to keep a second request out.
            lock (speechLock)
            {
                // 防止并发操作
                if (isProcessing)
                {
                    LogHelper.Info("检测到并发请求，忽略");
                    // A concurrent request is answered with success and the current flags, so the
                    // page can resync without anything being started, paused or resumed.
                    form.SendSafeMessage("PlayTextResult", new
                    {
                        success = true,
                        message = "正在处理中",
                        isSpeaking = isSpeaking,
                        isPaused = isPaused
                    });
                    return;
                }
                isProcessing = true;
            }

            try
            {
                // Speed is a multiplier with 1.0 as normal and volume is a 0–100 value defaulting
                // to 50; both are only used when a fresh playback starts.
                string engine = data["engine"]?.ToString();
                float speed = data["speed"]?.Value<float>() ?? 1.0F;
                int volume = data["volume"]?.Value<int>() ?? 50;

                // 暂停/继续功能
                if (isSpeaking && !isPaused && currentSpeech != null)
                {
                    // First branch of the toggle: while playing and not paused, a play request
                    // pauses instead of restarting; the return still runs this finally and the
                    // outer one.
                    try
                    {
                        currentSpeech.Pause();
                        isPaused = true;
                        InfoBox.ShowInfo("朗读已暂停");
                        form.SendSafeMessage("PlayTextResult", new
                        {
                            success = true,
                            message = "朗读已暂停",
                            isSpeaking = true,
                            isPaused = true
                        });
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("暂停朗读失败: " + ex.Message, ex);
                        InfoBox.ShowError("暂停朗读失败");
                        form.SendSafeMessage("PlayTextResult", new { success = false, message = "暂停朗读失败" });
                        return;
                    }
                    finally
                    {
                        isProcessing = false;
                    }
                }
                else if (isPaused && currentSpeech != null)
                {
                    try
                    {
                        // Second branch: while paused, a play request resumes from where it
                        // stopped, with the speed, volume and engine the reading started with.
                        currentSpeech.Resume();
                        isPaused = false;
                        InfoBox.ShowInfo("继续朗读");
                        form.SendSafeMessage("PlayTextResult", new
                        {
                            success = true,
                            message = "继续朗读",
                            isSpeaking = true,
                            isPaused = false
                        });
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("继续朗读失败: " + ex.Message, ex);
                        InfoBox.ShowError("继续朗读失败");
                        form.SendSafeMessage("PlayTextResult", new { success = false, message = "继续朗读失败" });
                        return;
                    }
                    finally
                    {
                        isProcessing = false;
                    }
                }

                // 在 STA 线程获取选中文本
                string textContent = await WordStaHandler.Instance.InvokeOnSTAAsync(() => GetSelectedText());
                
                // Reached only when nothing is playing. GetSelectedText returns an empty string
                // for no document, no selection, whitespace-only text or any failure, and all of
                // these end here.
                if (string.IsNullOrEmpty(textContent))
                {
                    isProcessing = false;
                    InfoBox.ShowWarning("没有选中文字或当前段落为空，请先选中需要朗读的文本");
                    form.SendSafeMessage("PlayTextResult", new { success = false, message = "没有选中文字或当前段落为空，请先选中需要朗读的文本" });
                    return;
                }

                // 停止之前的播放
                if (currentSpeech != null)
                {
                    try
                    {
                        // Any older synthesizer is cancelled and disposed before a new one is
                        // made; a failure here is only logged, and the field is cleared either
                        // way.
                        currentSpeech.SpeakAsyncCancelAll();
                        currentSpeech.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("停止之前的朗读失败: " + ex.Message, ex);
                    }
                    currentSpeech = null;
                }

                // 保存状态
                currentContent = textContent;
                // These values feed UpdateSpeechSettingsCore, which restarts currentContent with
                // its own settings while playback runs.
                currentEngine = engine;
                isPaused = false;

                // 保存用户选择的语音引擎作为默认值
                SaveDefaultVoiceEngine(engine);

                // Runs after SaveDefaultVoiceEngine, so the stored default does not depend on
                // whether SelectVoice below succeeds.
                currentSpeech = new SpeechSynthesizer();

                try
                {
                    currentSpeech.SetOutputToDefaultAudioDevice();
                    // SelectVoice throws for a name that is not installed or cannot be enabled;
                    // that exception lands in the catch below and disposes the new synthesizer.
                    currentSpeech.SelectVoice(engine);

                    // Rate runs from -10 to 10 with 0 as normal, so a speed of 1.5 gives 5, 0.5
                    // gives -5 and 2.0 gives 10; a speed above 2.0 or below 0.0 leaves that range
                    // and the setter throws into the catch below.
                    currentSpeech.Rate = (int)((speed - 1) * 10);
                    // Volume is passed through unchanged; SpeechSynthesizer accepts 0 to 100.
                    currentSpeech.Volume = volume;

                    // When the reading ends, this clears both flags, disposes the synthesizer held
                    // by the shared field and clears it, so the next play request takes the
                    // fresh-start path.
                    currentSpeech.SpeakCompleted += (sender, e) =>
                    {
                        try
                        {
                            // 播放真正完成
                            isSpeaking = false;
                            isPaused = false;

                            if (currentSpeech != null)
                            {
                                currentSpeech.Dispose();
                                currentSpeech = null;
                            }

                            InfoBox.ShowInfo("朗读完成");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("朗读完成事件处理失败: " + ex.Message, ex);
                            isSpeaking = false;
                            isPaused = false;
                            currentSpeech = null;
                        }
                    };

                    // 先设置状态，再开始播放
                    isSpeaking = true;
                    // isSpeaking is set before SpeakAsync returns so that a status request or a
                    // second play request sees the reading as active; SpeakAsync queues the text
                    // and returns without waiting.
                    currentSpeech.SpeakAsync(textContent);

                    // 确保 SpeakAsync 完全启动
                    await Task.Delay(50);

                    // Sent after a 50 ms wait, once SpeakAsync has had time to begin.
                    InfoBox.ShowInfo("开始朗读");
                    form.SendSafeMessage("PlayTextResult", new
                    {
                        success = true,
                        message = "开始朗读",
                        isSpeaking = true,
                        isPaused = false
                    });
                }
                catch (Exception ex)
                {
                    // Voice, rate, volume or start failures end here: the new synthesizer is
                    // disposed and the error text goes to the page, with no InfoBox shown.
                    LogHelper.Error("语音合成器配置失败: " + ex.Message, ex);
                    isSpeaking = false;
                    currentSpeech?.Dispose();
                    currentSpeech = null;
                    form.SendSafeMessage("PlayTextResult", new
                    {
                        success = false,
                        message = "语音合成器配置失败: " + ex.Message
                    });
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the synthesizer setup, e.g. a null payload or a speed
                // or volume value that cannot be converted, and reports them as an unusable voice
                // pack.
                LogHelper.Error("播放文本失败: " + ex.Message, ex);
                isSpeaking = false;
                currentSpeech?.Dispose();
                currentSpeech = null;
                InfoBox.ShowError("发生错误，所选的声音包无法使用，请切换其他语音引擎");
                form.SendSafeMessage("PlayTextResult", new
                {
                    success = false,
                    message = "发生错误，所选的声音包无法使用，请切换其他语音引擎"
                });
            }
            finally
            {
                // Clears the processing flag on every path, including the early returns above.
                isProcessing = false;
            }
        }

        /// <summary>
        /// 获取朗读状态
        /// </summary>
        private static async Task<object> GetSpeechStatus()
        {
            try
            {
                // hasContent stays true after a reading finishes or is stopped, since only
                // CleanupSpeech clears currentContent.
                return new
                {
                    success = true,
                    isSpeaking,
                    isPaused,
                    hasContent = !string.IsNullOrEmpty(currentContent)
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取朗读状态失败: " + ex.Message, ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 停止朗读
        /// </summary>
        private static async Task StopTextAsync(WebViewUserControl form)
        {
            try
            {
                // A paused reading still has isSpeaking true, so it is stopped here too; with
                // nothing playing the page gets a success reply saying nothing is being read.
                if (currentSpeech != null && isSpeaking)
                {
                    try
                    {
                        // The synthesizer is cancelled and disposed, not kept, so the next play
                        // request builds a new one and reads the text again from the start.
                        currentSpeech.SpeakAsyncCancelAll();
                        currentSpeech.Dispose();
                        currentSpeech = null;

                        isSpeaking = false;
                        isPaused = false;

                        InfoBox.ShowInfo("朗读已停止");
                        form.SendSafeMessage("StopTextResult", new
                        {
                            success = true,
                            message = "朗读已停止",
                            isSpeaking = false,
                            isPaused = false
                        });
                    }
                    catch (Exception ex)
                    {
                        // On failure the field and flags are still cleared, so later requests
                        // start from an idle state.
                        LogHelper.Error("停止朗读失败: " + ex.Message, ex);
                        currentSpeech = null;
                        isSpeaking = false;
                        isPaused = false;
                        InfoBox.ShowError("停止朗读失败");
                        form.SendSafeMessage("StopTextResult", new { success = false, message = "停止朗读失败" });
                    }
                }
                else
                {
                    form.SendSafeMessage("StopTextResult", new
                    {
                        success = true,
                        message = "当前没有在朗读",
                        isSpeaking = false,
                        isPaused = false
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("停止朗读失败: " + ex.Message, ex);
                form.SendSafeMessage("StopTextResult", new { success = false, message = "停止朗读失败" });
            }
        }

        /// <summary>
        /// 更新朗读设置
        /// </summary>
        private static async Task UpdateSpeechSettingsAsync(JObject data, WebViewUserControl form)
        {
            try
            {
                await UpdateSpeechSettingsCore(data, form);
            }
            catch (Exception ex)
            {
                LogHelper.Error("UpdateSpeechSettingsAsync执行失败: " + ex.Message, ex);
                form.SendSafeMessage("UpdateSpeechSettingsResult", new { success = false, message = ex.Message });
            }
        }

        private static async Task UpdateSpeechSettingsCore(JObject data, WebViewUserControl form)
        {
            try
            {
                // Missing fields fall back to normal speed, volume 50 and the engine of the
                // running reading.
                float speed = data["speed"]?.Value<float>() ?? 1.0F;
                int volume = data["volume"]?.Value<int>() ?? 50;
                string engine = data["engine"]?.ToString() ?? currentEngine;

                // A restart happens only while a reading is active and its text is known;
                // otherwise the settings only take effect with the next PlayText, which reads them
                // from its own payload.
                if (isSpeaking && currentSpeech != null && !string.IsNullOrEmpty(currentContent))
                {
                    // 停止当前播放
                    currentSpeech.SpeakAsyncCancelAll();
                    // The running reading is cancelled and replaced, so it starts again from the
                    // beginning of currentContent rather than continuing where it was.
                    currentSpeech.Dispose();
                    currentSpeech = null;

                    // 创建新的设置
                    currentSpeech = new SpeechSynthesizer();

                    try
                    {
                        currentSpeech.SetOutputToDefaultAudioDevice();
                        currentSpeech.SelectVoice(engine);

                        // Same mapping as in PlayTextCore: speed 1.5 gives rate 5, and values
                        // outside 0.0 to 2.0 make the setter throw into the catch below.
                        currentSpeech.Rate = (int)((speed - 1) * 10);
                        currentSpeech.Volume = volume;

                        // The text is wrapped in a PromptBuilder whose culture is set to that of
                        // the selected voice.
                        var prompt = new PromptBuilder();
                        prompt.AppendText(currentContent);
                        prompt.Culture = currentSpeech.Voice.Culture;

                        // Same completion handling as in PlayTextCore: flags cleared, shared
                        // synthesizer disposed and the field set to null.
                        currentSpeech.SpeakCompleted += (sender, e) =>
                        {
                            try
                            {
                                isSpeaking = false;
                                isPaused = false;

                                if (currentSpeech != null)
                                {
                                    currentSpeech.Dispose();
                                    currentSpeech = null;
                                }

                                InfoBox.ShowInfo("朗读完成");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error("朗读完成事件处理失败: " + ex.Message, ex);
                                isSpeaking = false;
                                isPaused = false;
                                currentSpeech = null;
                            }
                        };

                        // isSpeaking is already true from the reading being replaced, so it is not
                        // set again here.
                        currentSpeech.SpeakAsync(prompt);

                        InfoBox.ShowInfo("语音设置已更新，朗读重新开始");
                        form.SendSafeMessage("UpdateSpeechSettingsResult", new
                        {
                            success = true,
                            message = "语音设置已更新，朗读重新开始"
                        });
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("更新语音设置失败: " + ex.Message, ex);
                        isSpeaking = false;
                        isPaused = false;
                        currentSpeech?.Dispose();
                        currentSpeech = null;
                        InfoBox.ShowError("更新语音设置失败: " + ex.Message);
                        form.SendSafeMessage("UpdateSpeechSettingsResult", new
                        {
                            success = false,
                            message = "更新语音设置失败: " + ex.Message
                        });
                    }
                }
                else
                {
                    // Only a reply is sent here; the values are not stored, and the engine is not
                    // saved as the default as PlayTextCore does.
                    form.SendSafeMessage("UpdateSpeechSettingsResult", new
                    {
                        success = true,
                        message = "语音设置已保存"
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("更新语音设置失败: " + ex.Message, ex);
                form.SendSafeMessage("UpdateSpeechSettingsResult", new { success = false, message = "更新语音设置失败: " + ex.Message });
            }
        }



        /// <summary>
        /// 获取文本 - 复用现有的选中文本逻辑
        /// </summary>
        private static String GetSelectedText(bool onlySelection = false)
        {
            try
            {
                // Runs through the STA helper's Word application; with no application or no open
                // document the result is an empty string.
                var application = WordStaHandler.Instance.GetApplication();
                if (application == null || application.Documents.Count == 0)
                {
                    return "";
                }

                var selection = application.Selection;
                if (selection == null)
                {
                    return "";
                }

                // Decides between the selected text and a fallback; with the default onlySelection
                // of false, as PlayTextCore calls it, an empty selection means the whole document
                // body is read.
                bool hasRealSelection = Miravik.Word.Common.WordOperators.HasRealSelection(selection);

                Microsoft.Office.Interop.Word.Range textRange = null;
                Microsoft.Office.Interop.Word.Paragraphs paragraphs = null;

                if (hasRealSelection)
                {
                    // Duplicate gives an independent Range, so the later ReleaseComObject on
                    // textRange leaves the live selection untouched.
                    textRange = selection.Range.Duplicate;
                }
                else if (!onlySelection)
                {
                    textRange = application.ActiveDocument.Content.Duplicate;
                }
                else
                {
                    // Reached only when onlySelection is true and nothing is selected; the first
                    // target paragraph is used.
                    paragraphs = Miravik.Word.Common.WordOperators.GetTargetParagraphs(selection);
                    if (paragraphs != null && paragraphs.Count > 0)
                    {
                        Microsoft.Office.Interop.Word.Paragraph paragraph = null;
                        Microsoft.Office.Interop.Word.Range paragraphRange = null;
                        try
                        {
                            // Word collections are 1-based, so index 1 is the first paragraph; its
                            // Range and the paragraph are released in the finally once the
                            // duplicate exists.
                            paragraph = paragraphs[1];
                            paragraphRange = paragraph.Range;
                            textRange = paragraphRange.Duplicate;
                        }
                        finally
                        {
                            try { if (paragraphRange != null) Marshal.ReleaseComObject(paragraphRange); } catch { }
                            try { if (paragraph != null) Marshal.ReleaseComObject(paragraph); } catch { }
                        }
                    }
                }

                if (textRange != null)
                {
                    List<Microsoft.Office.Interop.Word.Cell> cells = null;
                    try
                    {
                        // Table cells are only considered for a real selection; when the selection
                        // fully covers cells, their text replaces the raw range text.
                        cells = hasRealSelection ? Miravik.Word.Common.WordHelper.GetCompleteSelectedTableCells(selection) : null;

                        // 如果 Selection 完整覆盖了表格单元格，优先使用单元格文本，避免重复
                        string textContent;
                        if (cells != null && cells.Count > 0)
                        {
                            System.Text.StringBuilder sb = new System.Text.StringBuilder();
                            foreach (Microsoft.Office.Interop.Word.Cell cell in cells)
                            {
                                Microsoft.Office.Interop.Word.Range cellRange = null;
                                try
                                {
                                    cellRange = cell.Range;
                                    // Each cell text ends in Word's end-of-cell marks, which are
                                    // trimmed together with trailing line breaks, tabs and spaces;
                                    // empty cells are skipped.
                                    string cellText = (cellRange.Text ?? string.Empty).TrimEnd('\r', '\n', '\u0007', '\t', ' ');
                                    if (string.IsNullOrWhiteSpace(cellText)) continue;

                                    // Cells are joined by line breaks, and the combined text is
                                    // capped at 20000 characters, e.g. with 19990 characters
                                    // already built, a line break brings it to 19992, leaving 8,
                                    // so a 30-character cell adds only its first 8 and the loop
                                    // ends.
                                    if (sb.Length > 0) sb.AppendLine();
                                    int remaining = 20000 - sb.Length;
                                    if (remaining <= 0) break;

                                    if (cellText.Length > remaining)
                                    {
                                        sb.Append(cellText.Substring(0, remaining));
                                        break;
                                    }

                                    sb.Append(cellText);
                                }
                                catch
                                {
                                    // A cell whose range cannot be read is skipped; the finally
                                    // still releases whatever range was obtained.
                                    continue;
                                }
                                finally
                                {
                                    if (cellRange != null)
                                    {
                                        try { Marshal.ReleaseComObject(cellRange); } catch { }
                                    }
                                }
                            }

                            textContent = sb.ToString();
                        }
                        else
                        {
                            // Without complete cells, the range text is used as is, with no length
                            // cap.
                            textContent = textRange.Text;
                        }

                        if (!string.IsNullOrWhiteSpace(textContent))
                        {
                            // Trailing marks are trimmed once more; text that becomes blank falls
                            // through to the empty result.
                            textContent = textContent.TrimEnd('\r', '\n', '\u0007', '\t', ' ');

                            if (!string.IsNullOrWhiteSpace(textContent))
                            {
                                return textContent;
                            }
                        }
                    }
                    finally
                    {
                        // Cells, the range and the paragraphs collection are released on every
                        // exit from the block; paragraphs is then set to null so the release below
                        // does not repeat.
                        Miravik.Word.Common.WordHelper.ReleaseOwnedTableCells(cells);
                        try { Marshal.ReleaseComObject(textRange); } catch { }
                        try
                        {
                            if (paragraphs != null) Marshal.ReleaseComObject(paragraphs);
                        }
                        catch { }
                        paragraphs = null;
                    }
                }

                // Covers the case where paragraphs were fetched but produced no range, e.g. an
                // empty collection, so that collection is released too.
                try
                {
                    if (paragraphs != null) Marshal.ReleaseComObject(paragraphs);
                }
                catch { }

                return "";
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取文本失败: " + ex.Message, ex);
                return "";
            }
        }

        /// <summary>
        /// 完全清理语音资源（用于窗体关闭时）- 线程安全版本 + 明确释放SpeechSynthesizer
        /// </summary>
        private static void CleanupSpeech()
        {
            // Holds speechLock for the whole cleanup, so it cannot interleave with the
            // isProcessing check-and-set in PlayTextCore.
            lock (speechLock)
            {
                try
                {
                    // 记录清理前的状态
                    LogHelper.Info($"清理语音资源 - isSpeaking={isSpeaking}, currentSpeech={(currentSpeech != null ? "存在" : "null")}");

                    // 1. 先停止所有朗读（彻底静音）
                    if (currentSpeech != null)
                    {
                        try
                        {
                            // 取消播放
                            try
                            {
                                // Cancel, mute and dispose each have their own try, so a failure
                                // in one step does not skip the next; muting makes the synthesizer
                                // silent even if cancelling failed.
                                if (currentSpeech != null)
                                {
                                    currentSpeech.SpeakAsyncCancelAll();
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warning("取消播放失败: " + ex.Message);
                            }
                            
                            // 2. 将音量设为0（即使取消失败也能静音）
                            try
                            {
                                if (currentSpeech != null)
                                {
                                    currentSpeech.Volume = 0;
                                    LogHelper.Info("已将音量设为0（静音）");
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warning("设置音量失败: " + ex.Message);
                            }
                            
                            // 释放资源
                            try
                            {
                                if (currentSpeech != null)
                                {
                                    currentSpeech.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warning("释放资源失败: " + ex.Message);
                            }
                            finally
                            {
                                // The field is cleared even if Dispose throws, so no later call
                                // reuses a half-disposed synthesizer.
                                currentSpeech = null;
                            }
                            LogHelper.Info("语音资源已释放");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("停止语音播放失败: " + ex.Message, ex);
                            try
                            {
                                if (currentSpeech != null)
                                {
                                    currentSpeech.Dispose();
                                }
                            }
                            catch { }
                            finally
                            {
                                currentSpeech = null;
                            }
                        }
                    }

                    // 3. 重置所有状态标记
                    isSpeaking = false;
                    // Every flag is reset, including isProcessing, and the text and engine are
                    // cleared, so after cleanup GetSpeechStatus reports no content and the next
                    // play request starts afresh.
                    isPaused = false;
                    isProcessing = false;
                    currentContent = "";
                    currentEngine = "";

                    LogHelper.Info("朗读状态已重置");
                }
                catch (Exception ex)
                {
                    LogHelper.Error("清理语音资源时发生错误: " + ex.Message, ex);
                    // 强制重置资源
                    currentSpeech = null;
                    isSpeaking = false;
                    isPaused = false;
                    isProcessing = false;
                    currentContent = "";
                    currentEngine = "";
                }
            }
        }

        /// <summary>
        /// 窗体关闭时调用，清理语音资源
        /// </summary>
        internal static void CleanupSpeechResources()
        {
            // Internal entry point for closing the window; it goes straight to CleanupSpeech,
            // which logs its own errors.
            CleanupSpeech();
        }

        /// <summary>
        /// 公开方法：程序退出时强制清理所有语音资源
        /// </summary>
        public static void ForceCleanup()
        {
            try
            {
                // Public entry point for program exit; adds an outer catch around CleanupSpeech,
                // which already handles its own errors.
                LogHelper.Info("执行强制清理语音资源");
                CleanupSpeech();
            }
            catch (Exception ex)
            {
                LogHelper.Error("强制清理失败: " + ex.Message, ex);
            }
        }
    }
}
