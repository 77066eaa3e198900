/*
 * Hosts an HTML page in a web-view control and answers the page's named requests with JSON
 * results. These requests let the user pick one audio file, play, pause and seek it, take the
 * current position as a time label, and cut the file into pieces between chosen labels. Every
 * handler reads and replaces the same static reader, output device, file path, duration and play
 * flags, so all controls built here share one player. LoadAudioFile has to succeed first, because
 * it sets the path and builds the reader and device that playback, labels and seeking need.
 * SplitAudio disposes both and re-reads the file on its own, so playback needs a fresh load
 * afterwards, while seeking rebuilds both around a new position.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.PowerPoint.Component
{
    public class AudioSplit
    {
        /// <summary>
        /// Current decoder for the loaded file. It is null before a load, after a failed load and
        /// after a split, and seeking replaces it with a new reader opened at the target time.
        /// </summary>
        private static WaveStream afr = null;
        /// <summary>
        /// Output device fed from afr. It is created only after a reader exists and is stopped and
        /// discarded together with it.
        /// </summary>
        private static WaveOut waveout = null;
        /// <summary>
        /// Full path of the chosen file. It stays set after a split even though the reader is gone,
        /// so the status request still reports an audio file as present.
        /// </summary>
        private static string inputname = "";
        /// <summary>
        /// Length of the loaded file in whole seconds, truncated, so a 125.9-second file gives 125.
        /// Progress percentages and seek-by-progress are measured against this value.
        /// </summary>
        private static int allseconds = 0;
        /// <summary>
        /// Windows Forms timer created on the first accepted file selection and reused after that.
        /// It is started on play and stopped on pause and whenever the device reports a stop.
        /// </summary>
        private static Timer timer1 = null;
        /// <summary>
        /// Play and pause flags reported to the page. PlayAudio sets them, OnPlaybackStopped clears
        /// both, and SeekAudio reads isAudioPlaying to decide whether to resume.
        /// </summary>
        private static bool isAudioPlaying = false;
        private static bool isAudioPaused = false;

        /// <summary>
        /// Builds the web-view control over AudioSplit.html in the program folder and registers one
        /// handler. The handler maps each action name the page sends to a method and passes that
        /// method's JSON result back to the page.
        /// </summary>
        public static UserControl ShowAudioSplit()
        {
            var uc = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "AudioSplit.html"));
            uc.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    // Action names are matched exactly, including case. No handler uses the
                    // request id, and the parameterless handlers never look at the payload.
                    switch (action)
                    {
                        case "LoadAudioFile":
                            return await LoadAudioFile();
                        case "PlayAudio":
                            return await PlayAudio(payload);
                        case "AddTimeLabel":
                            return await AddTimeLabel(payload);
                        case "SplitAudio":
                            return await SplitAudio(payload);
                        case "GetAudioStatus":
                            return await GetAudioStatus();
                        case "SeekAudio":
                            return await SeekAudio(payload);
                        case "ShowHelp":
                            // 处理显示帮助
                            try
                            {
                                LogHelper.Info("收到ShowHelp请求");
                                // A missing payload or a missing key falls back to an empty string
                                // instead of failing.
                                string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                string helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                                LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                                // 调用HelpManager显示帮助
                                try
                                {
                                    LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                    HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                    LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                }
                                catch (Exception helpEx)
                                {
                                    LogHelper.Error($"执行帮助失败: {helpEx.Message}", helpEx);
                                }
                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                // Help requests answer with null rather than a result object,
                                // whether or not the help window opened.
                                return null;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                return null;
                            }
                        // An unrecognised action gets a failure object instead of an exception.
                        default:
                            return JToken.FromObject(new { success = false, message = "未知操作" });
                    }
                }
                catch (Exception ex)
                {
                    // The handlers catch their own errors. This outer catch turns anything that
                    // still escapes into the same success=false shape, carrying the exception
                    // message.
                    LogHelper.Error($"音频拆合操作失败: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            return uc;
        }

        /// <summary>
        /// 加载音频文件
        /// </summary>
        private static Task<JToken> LoadAudioFile()
        {
            // Runs a modal file dialog, then validates and opens the chosen file. Cancelling
            // returns a failure and leaves the current player untouched. Accepting a file stores
            // its path at once, before the existence and size checks run.
            try
            {
                using (var openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.Filter = "音频文件(*.mp3;*.wav;*.m4a;*.aac)|*.mp3;*.wav;*.m4a;*.aac|MP3音频(*.mp3)|*.mp3|WAV音频(*.wav)|*.wav|所有文件(*.*)|*.*";
                    openFileDialog.Multiselect = false;
                    openFileDialog.Title = "选择音频文件";

                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        inputname = openFileDialog.FileName;

                        // 验证文件存在
                        if (!File.Exists(inputname))
                        {
                            InfoBox.ShowError("选择的音频文件不存在");
                            return Task.FromResult(JToken.FromObject(new { success = false, message = "音频文件不存在" }));
                        }

                        // 验证文件大小
                        var fileInfo = new FileInfo(inputname);
                        // A zero-byte file is rejected before any decoder is tried.
                        if (fileInfo.Length == 0)
                        {
                            InfoBox.ShowError("选择的音频文件为空");
                            return Task.FromResult(JToken.FromObject(new { success = false, message = "音频文件为空" }));
                        }

                        LogHelper.Info($"开始加载音频文件: {inputname}, 文件大小: {fileInfo.Length} 字节");

                        // 初始化timer（如果还没有）
                        if (timer1 == null)
                        {
                            // Ticks every 100 ms while playback is running.
                            timer1 = new Timer();
                            timer1.Interval = 100;
                            timer1.Tick += (s, e) => UpdateAudioProgress();
                        }

                        // 停止之前的播放
                        if (waveout != null)
                        {
                            // The old device and reader are released before new ones are built, so
                            // the previous file is silenced and closed before the new one is
                            // opened.
                            waveout.Stop();
                            waveout.Dispose();
                            waveout = null;
                        }
                        if (afr != null)
                        {
                            afr.Dispose();
                            afr = null;
                        }

                        // 尝试创建音频读取器，使用多种方法
                        bool loadSuccess = false;
                        // Up to three readers are tried in turn, each only when the one before it
                        // failed. lastException keeps the most recent error for the message shown
                        // to the user.
                        Exception lastException = null;

                        // 方法1：尝试使用AudioFileReader（推荐方法）
                        try
                        {
                            // First attempt. If it succeeds, the other two attempts are skipped.
                            afr = new AudioFileReader(inputname);
                            LogHelper.Info($"AudioFileReader创建成功，格式: {afr.WaveFormat}");
                            loadSuccess = true;
                        }
                        catch (Exception ex1)
                        {
                            LogHelper.Warning($"AudioFileReader创建失败，尝试其他方法: {ex1.Message}");
                            lastException = ex1;
                        }

                        // 方法2：如果AudioFileReader失败，尝试使用MediaFoundationReader
                        if (!loadSuccess)
                        {
                            try
                            {
                                LogHelper.Info("尝试使用MediaFoundationReader");
                                // Media Foundation decodes through the Windows codecs, which gives
                                // a second chance to formats the first reader rejects.
                                afr = new MediaFoundationReader(inputname);
                                LogHelper.Info($"MediaFoundationReader创建成功，格式: {afr.WaveFormat}");
                                loadSuccess = true;
                            }
                            catch (Exception ex2)
                            {
                                LogHelper.Warning($"MediaFoundationReader创建失败: {ex2.Message}");
                                lastException = ex2;
                            }
                        }

                        // 方法3：如果是WAV文件，尝试使用WaveFileReader验证
                        if (!loadSuccess)
                        {
                            try
                            {
                                // The third attempt runs only for .wav files. WaveFileReader just
                                // checks that the RIFF data parses, and then AudioFileReader is
                                // built again; for any other extension loadSuccess stays false.
                                string ext = Path.GetExtension(inputname).ToLower();
                                if (ext == ".wav")
                                {
                                    LogHelper.Info("尝试使用WaveFileReader");
                                    using (var waveFileReader = new WaveFileReader(inputname))
                                    {
                                        // WaveFileReader可以读取，尝试重新创建AudioFileReader
                                        LogHelper.Info("WaveFileReader可以读取，重新尝试AudioFileReader");
                                        if (afr != null)
                                        {
                                            afr.Dispose();
                                            afr = null;
                                        }
                                        afr = new AudioFileReader(inputname);
                                        loadSuccess = true;
                                    }
                                }
                            }
                            catch (Exception ex3)
                            {
                                LogHelper.Warning($"WaveFileReader方法失败: {ex3.Message}");
                                lastException = ex3;
                            }
                        }

                        if (!loadSuccess)
                        {
                            string errorMsg = "无法读取音频文件。";
                            if (lastException != null)
                            {
                                errorMsg += $" 错误: {lastException.Message}";
                                // 检查是否是RIFF文件损坏的问题
                                if (lastException.Message.Contains("RIFF"))
                                {
                                    errorMsg += " 提示：该WAV文件可能格式不标准，请尝试使用其他音频格式（如MP3）或使用音频转换工具转换格式。";
                                }
                            }
                            LogHelper.Error(errorMsg);
                            InfoBox.ShowError(errorMsg);
                            return Task.FromResult(JToken.FromObject(new { success = false, message = errorMsg }));
                        }

                        // 初始化音频输出设备
                        try
                        {
                            waveout = new WaveOut();
                            // Whole seconds are taken by truncation, so a reader reporting 59.8 s
                            // gives 59.
                            allseconds = (int)afr.TotalTime.TotalSeconds;
                            waveout.Init(afr);
                            // The device raises PlaybackStopped both on an explicit Stop and when
                            // the stream runs out. The handler uses it to clear the flags and halt
                            // the timer.
                            waveout.PlaybackStopped += OnPlaybackStopped;
                            LogHelper.Info($"音频输出设备初始化成功，时长: {allseconds}秒");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"音频输出设备初始化失败: {ex.Message}");
                            InfoBox.ShowError("音频设备初始化失败: " + ex.Message);
                            // 清理资源
                            if (afr != null)
                            {
                                afr.Dispose();
                                afr = null;
                            }
                            return Task.FromResult(JToken.FromObject(new { success = false, message = "音频设备初始化失败: " + ex.Message }));
                        }

                        InfoBox.ShowInfo("音频文件加载成功");
                        LogHelper.Info($"音频文件加载成功: {inputname}");
                        // fileLength is formatted as hh:mm:ss, so 3725 seconds shows as 01:02:05,
                        // while fileSeconds carries the truncated whole-second count.
                        return Task.FromResult(JToken.FromObject(new
                        {
                            success = true,
                            fileName = Path.GetFileName(inputname),
                            fileLength = afr.TotalTime.ToString(@"hh\:mm\:ss"),
                            fileSeconds = allseconds,
                            filePath = inputname
                        }));
                    }
                    return Task.FromResult(JToken.FromObject(new { success = false, message = "未选择文件" }));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载音频文件失败: {ex.Message}", ex);
                InfoBox.ShowError("加载音频文件失败: " + ex.Message);
                return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        /// <summary>
        /// 播放/暂停音频
        /// </summary>
        private static Task<JToken> PlayAudio(JObject data)
        {
            // Works as a three-way toggle on the device state. If it is playing, it pauses; if
            // paused, it resumes; in any other state with a loaded reader, it starts from the
            // reader's current position. Without a loaded file it reports failure.
            try
            {
                if (waveout != null && waveout.PlaybackState == PlaybackState.Playing)
                {
                    // 当前正在播放，切换为暂停
                    waveout.Pause();
                    if (timer1 != null)
                    {
                        timer1.Stop();
                    }
                    isAudioPlaying = false;
                    isAudioPaused = true;
                    LogHelper.Info("音频已暂停");
                    return Task.FromResult(JToken.FromObject(new { success = true, isPlaying = false, isPaused = true }));
                }
                else if (waveout != null && waveout.PlaybackState == PlaybackState.Paused)
                {
                    // 当前已暂停，切换为播放
                    waveout.Play();
                    if (timer1 != null)
                    {
                        timer1.Start();
                    }
                    isAudioPlaying = true;
                    isAudioPaused = false;
                    LogHelper.Info("音频已恢复播放");
                    return Task.FromResult(JToken.FromObject(new { success = true, isPlaying = true, isPaused = false }));
                }
                else if (afr != null && waveout != null)
                {
                    // 开始播放
                    waveout.Play();
                    if (timer1 != null)
                    {
                        timer1.Start();
                    }
                    isAudioPlaying = true;
                    isAudioPaused = false;
                    LogHelper.Info("音频开始播放");
                    // Only the fresh-start branch also sends the total length back to the page.
                    return Task.FromResult(JToken.FromObject(new
                    {
                        success = true,
                        isPlaying = true,
                        isPaused = false,
                        totalTime = afr.TotalTime.ToString(@"hh\:mm\:ss")
                    }));
                }
                else
                {
                    return Task.FromResult(JToken.FromObject(new { success = false, message = "请先加载音频文件" }));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"播放音频失败: {ex.Message}", ex);
                return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        /// <summary>
        /// 添加时间标签
        /// </summary>
        private static Task<JToken> AddTimeLabel(JObject data)
        {
            try
            {
                // Both the reader and the device must exist, so labels cannot be taken before a
                // load or after a split.
                if (afr == null || waveout == null)
                {
                    return Task.FromResult(JToken.FromObject(new { success = false, message = "请先播放音频" }));
                }

                // The label is the reader position with fractions dropped, so 83.7 s gives
                // 00:01:23. Nothing is stored here; the label only goes back to the page.
                string time = GetCurrentTime();
                LogHelper.Info($"添加时间标签: {time}");
                return Task.FromResult(JToken.FromObject(new { success = true, time = time }));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"添加时间标签失败: {ex.Message}", ex);
                return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        /// <summary>
        /// 分割音频
        /// </summary>
        private static Task<JToken> SplitAudio(JObject data)
        {
            // Cuts the loaded file into consecutive pieces bounded by the page's labels. Each
            // piece goes into a folder named after the file, next to it, and the folder is then
            // opened in Explorer.
            try
            {
                var timeLabels = data["timeLabels"] as JArray;
                // Fewer than two labels are refused. After duplicates are removed, though, a
                // single distinct label can remain, and it then yields one piece running from that
                // label to the end.
                if (timeLabels == null || timeLabels.Count < 2)
                {
                    return Task.FromResult(JToken.FromObject(new { success = false, message = "请选中至少两个时间标签，作为分割的起始和终止时间" }));
                }

                if (string.IsNullOrEmpty(inputname))
                {
                    return Task.FromResult(JToken.FromObject(new { success = false, message = "请载入音频并添加时间标签" }));
                }

                // 停止播放以释放文件资源
                if (waveout != null)
                {
                    // The player is torn down first, so playback does not hold the file while it
                    // is read again. Afterwards PlayAudio reports no file until the user loads one
                    // again.
                    waveout.Stop();
                    waveout.Dispose();
                    waveout = null;
                }
                if (afr != null)
                {
                    afr.Dispose();
                    afr = null;
                }

                // 转换时间标签为秒数
                List<int> vTimeLabel = new List<int>();
                foreach (var timeLabel in timeLabels)
                {
                    // A label that does not parse becomes 0 seconds, because ChangeTimeFormat
                    // returns 0 on failure.
                    vTimeLabel.Add(ChangeTimeFormat(timeLabel.ToString()));
                }
                // Duplicates are removed and the list is sorted ascending so that each piece runs
                // forward. For example, labels 00:01:00, 00:00:10 and 00:01:00 become [10, 60].
                vTimeLabel = vTimeLabel.Distinct().ToList();
                vTimeLabel.Sort();

                string dir = Path.GetDirectoryName(inputname);
                string fileName = Path.GetFileNameWithoutExtension(inputname);
                // The output folder sits beside the source and takes its base name, so song.mp3
                // writes song_1.mp3, song_2.mp3 and so on into a folder named song.
                string outputDir = Path.Combine(dir, fileName);
                string extension = Path.GetExtension(inputname).ToLower();

                if (!Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                DirectoryInfo dirInstance = new DirectoryInfo(outputDir);

                // 获取音频总时长
                int len = 0;
                // The total length comes from a throwaway reader, trying AudioFileReader first and
                // Media Foundation second. If both fail, the split stops before any piece is
                // written, and the finally block closes whichever reader did open.
                WaveStream tempReader = null;
                try
                {
                    tempReader = new AudioFileReader(inputname);
                    len = (int)tempReader.TotalTime.TotalSeconds;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"AudioFileReader获取时长失败，尝试MediaFoundationReader: {ex.Message}");
                    if (tempReader != null)
                    {
                        tempReader.Dispose();
                        tempReader = null;
                    }
                    // 尝试使用MediaFoundationReader获取时长
                    try
                    {
                        tempReader = new MediaFoundationReader(inputname);
                        len = (int)tempReader.TotalTime.TotalSeconds;
                    }
                    catch (Exception ex2)
                    {
                        LogHelper.Error($"获取音频总时长失败: {ex2.Message}");
                        throw new Exception($"无法读取音频文件: {ex2.Message}");
                    }
                }
                finally
                {
                    if (tempReader != null)
                    {
                        tempReader.Dispose();
                    }
                }

                // 分割音频
                if (extension == ".mp3")
                {
                    // 分割MP3
                    for (int i = 0; i < vTimeLabel.Count; i++)
                    {
                        int startSeconds = vTimeLabel[i];
                        // Piece i runs from label i to label i+1, and the last piece runs to the
                        // end of the file, so audio before the first label is not written. For
                        // example, labels [10, 30] with len 60 give the pieces 10–30 and 30–60.
                        int endSeconds = (i < vTimeLabel.Count - 1) ? vTimeLabel[i + 1] : len;

                        string outputPath = Path.Combine(outputDir, $"{fileName}_{i + 1}.mp3");
                        TrimMp3(inputname, outputPath, startSeconds, endSeconds);
                    }
                }
                else if (extension == ".wav")
                {
                    // 分割WAV
                    for (int i = 0; i < vTimeLabel.Count; i++)
                    {
                        // Uses the same start and end pairing as the MP3 branch, written through
                        // TrimWav. A file with any other extension, such as .m4a, gets no pieces,
                        // though the folder is still created and opened.
                        int startSeconds = vTimeLabel[i];
                        int endSeconds = (i < vTimeLabel.Count - 1) ? vTimeLabel[i + 1] : len;

                        string outputPath = Path.Combine(outputDir, $"{fileName}_{i + 1}.wav");
                        TrimWav(inputname, outputPath, startSeconds, endSeconds);
                    }
                }

                // 打开输出目录
                Process.Start("Explorer.exe", "\"" + outputDir + "\"");

                LogHelper.Info($"音频分割完成，输出目录: {outputDir}");
                return Task.FromResult(JToken.FromObject(new { success = true, message = "音频分割完成", outputDir = outputDir }));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"分割音频失败: {ex.Message}", ex);
                return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        /// <summary>
        /// 获取音频状态
        /// </summary>
        private static Task<JToken> GetAudioStatus()
        {
            // Returns a snapshot the page can poll: position, play flags, and progress as a whole
            // percent of allseconds, so 30 s into a 120-second file gives 25. Progress stays 0
            // when no reader is loaded or the file is shorter than one second.
            try
            {
                string currentTime = GetCurrentTime();
                int progress = 0;
                if (afr != null && allseconds > 0)
                {
                    progress = (int)((double)afr.CurrentTime.TotalSeconds / allseconds * 100);
                }

                return Task.FromResult(JToken.FromObject(new
                {
                    success = true,
                    isPlaying = isAudioPlaying,
                    isPaused = isAudioPaused,
                    currentTime = currentTime,
                    progress = progress,
                    hasAudio = !string.IsNullOrEmpty(inputname)
                }));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取音频状态失败: {ex.Message}", ex);
                return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        /// <summary>
        /// 音频播放停止事件
        /// </summary>
        private static void OnPlaybackStopped(object sender, StoppedEventArgs e)
        {
            // Resets both flags so the status request reports neither playing nor paused, and
            // halts the timer.
            isAudioPlaying = false;
            isAudioPaused = false;
            if (timer1 != null)
            {
                timer1.Stop();
            }
            LogHelper.Info("音频播放停止");
        }

        /// <summary>
        /// 更新音频进度（供Timer使用）
        /// </summary>
        private static void UpdateAudioProgress()
        {
        }

        /// <summary>
        /// 音频跳转
        /// </summary>
        private static Task<JToken> SeekAudio(JObject data)
        {
            // Moves playback to a label time or a progress percent. It builds a new reader at that
            // position and a new device around it, and resumes only when the play flag is set.
            try
            {
                if (afr == null || waveout == null)
                {
                    return Task.FromResult(JToken.FromObject(new { success = false, message = "请先加载音频文件" }));
                }

                // A missing progress counts as 0, so a request with neither key seeks to the
                // start.
                int progress = data["progress"]?.Value<int>() ?? 0;
                string timeLabel = data["timeLabel"]?.Value<string>();

                TimeSpan seekTime;
                // A non-empty timeLabel takes priority over progress. Without a label, progress 50
                // in a 200-second file targets 100 s.
                if (!string.IsNullOrEmpty(timeLabel))
                {
                    // 使用时间标签跳转
                    seekTime = TimeSpan.FromSeconds(ChangeTimeFormat(timeLabel));
                }
                else
                {
                    // 使用进度跳转
                    double percent = progress / 100.0;
                    seekTime = TimeSpan.FromSeconds(allseconds * percent);
                }

                // 验证时间范围
                if (seekTime < TimeSpan.Zero)
                {
                    seekTime = TimeSpan.Zero;
                }
                if (seekTime > afr.TotalTime)
                {
                    seekTime = afr.TotalTime;
                }

                // 停止播放
                if (waveout != null)
                {
                    waveout.Stop();
                }
                if (afr != null)
                {
                    afr.Dispose();
                    afr = null;
                }

                // 重新创建AudioFileReader并跳转
                bool seekSuccess = false;
                try
                {
                    // The seek is done on a fresh reader rather than the old one, trying
                    // AudioFileReader first and Media Foundation second. If both fail, the
                    // exception reaches the outer catch and the page gets success=false.
                    afr = new AudioFileReader(inputname);
                    afr.CurrentTime = seekTime;
                    seekSuccess = true;
                    LogHelper.Info("使用AudioFileReader跳转成功");
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"AudioFileReader跳转失败，尝试MediaFoundationReader: {ex.Message}");
                    // 如果AudioFileReader失败，尝试使用MediaFoundationReader
                    try
                    {
                        afr = new MediaFoundationReader(inputname);
                        afr.CurrentTime = seekTime;
                        seekSuccess = true;
                        LogHelper.Info("使用MediaFoundationReader跳转成功");
                    }
                    catch (Exception ex2)
                    {
                        LogHelper.Error($"所有读取方法都失败: {ex2.Message}");
                        throw new Exception($"无法跳转到指定位置: {ex2.Message}");
                    }
                }

                if (!seekSuccess)
                {
                    throw new Exception("无法创建音频读取器进行跳转");
                }

                waveout = new WaveOut();
                waveout.Init(afr);
                waveout.PlaybackStopped += OnPlaybackStopped;

                // 如果之前在播放，继续播放
                if (isAudioPlaying)
                {
                    waveout.Play();
                    if (timer1 != null)
                    {
                        timer1.Start();
                    }
                }

                LogHelper.Info($"音频跳转到: {seekTime.ToString(@"hh\:mm\:ss")}");
                return Task.FromResult(JToken.FromObject(new
                {
                    success = true,
                    message = $"已跳转到 {seekTime.ToString(@"hh\:mm\:ss")}",
                    currentTime = afr.CurrentTime.ToString(@"hh\:mm\:ss")
                }));
            }
            catch (Exception ex)
            {
                LogHelper.Error($"音频跳转失败: {ex.Message}", ex);
                return Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message }));
            }
        }

        /// <summary>
        /// 获取当前播放时间
        /// </summary>
        private static string GetCurrentTime()
        {
            // Formats the reader position as hh:mm:ss with fractions dropped. With no reader
            // loaded it gives 00:00:00.
            if (afr != null)
            {
                return afr.CurrentTime.ToString(@"hh\:mm\:ss");
            }
            return "00:00:00";
        }

        /// <summary>
        /// 转换时间格式（时:分:秒 转 秒）
        /// </summary>
        private static int ChangeTimeFormat(string timeString)
        {
            // Accepts hh:mm:ss or mm:ss, so 01:02:03 gives 3723 and 02:03 gives 123. Any other
            // number of parts, or a part that is not an integer, gives 0, and the parse error is
            // logged. Parts are not range-checked, so 00:75:00 gives 4500.
            try
            {
                // 支持格式: HH:mm:ss 或 mm:ss
                string[] parts = timeString.Split(':');
                if (parts.Length == 3)
                {
                    int hours = int.Parse(parts[0]);
                    int minutes = int.Parse(parts[1]);
                    int seconds = int.Parse(parts[2]);
                    return hours * 3600 + minutes * 60 + seconds;
                }
                else if (parts.Length == 2)
                {
                    int minutes = int.Parse(parts[0]);
                    int seconds = int.Parse(parts[1]);
                    return minutes * 60 + seconds;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"转换时间格式失败: {ex.Message}", ex);
            }
            return 0;
        }

        /// <summary>
        /// 裁剪MP3文件
        /// </summary>
        private static void TrimMp3(string inputPath, string outputPath, int startSeconds, int endSeconds)
        {
            // Opens its own reader on the source and sets it to the start time. It then copies
            // decoded audio, in the reader's wave format, until the span's byte count is reached
            // or the source runs out. Errors are logged and rethrown, so one failing piece stops
            // the whole split.
            try
            {
                // 使用MediaFoundationReader或AudioFileReader支持多种格式
                WaveStream reader = null;
                try
                {
                    reader = new AudioFileReader(inputPath);
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"AudioFileReader创建失败，尝试MediaFoundationReader: {ex.Message}");
                    try
                    {
                        reader = new MediaFoundationReader(inputPath);
                    }
                    catch (Exception ex2)
                    {
                        throw new Exception($"无法读取音频文件: {ex.Message}; {ex2.Message}", ex2);
                    }
                }

                // The using block disposes whichever reader was opened, including when seeking or
                // writing throws.
                using (reader)
                {
                    TimeSpan startTime = TimeSpan.FromSeconds(startSeconds);
                    TimeSpan duration = TimeSpan.FromSeconds(endSeconds - startSeconds);

                    // 设置到起始位置
                    reader.CurrentTime = startTime;

                    // 写入WAV格式（MP3编码需要额外库，这里简化处理）
                    using (var writer = new WaveFileWriter(outputPath, reader.WaveFormat))
                    {
                        byte[] buffer = new byte[4096];
                        int bytesRead;
                        // The byte budget is seconds times the reader's average byte rate. For
                        // example, a 20-second span at 176,400 bytes per second (44.1 kHz, 16-bit
                        // stereo) is 3,528,000 bytes.
                        int totalBytes = (int)(duration.TotalSeconds * reader.WaveFormat.AverageBytesPerSecond);
                        int bytesWritten = 0;

                        while (bytesWritten < totalBytes && (bytesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The last chunk is cut short so the piece holds exactly totalBytes,
                            // unless the source ends first. A span of zero or fewer seconds gives
                            // a negative or zero budget, so only the file header is written.
                            int toWrite = Math.Min(bytesRead, totalBytes - bytesWritten);
                            writer.Write(buffer, 0, toWrite);
                            bytesWritten += toWrite;
                        }
                    }
                }
                LogHelper.Info($"MP3分割完成: {outputPath}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"分割MP3失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// 裁剪WAV文件
        /// </summary>
        private static void TrimWav(string inputPath, string outputPath, int startSeconds, int endSeconds)
        {
            // Does the same copy as TrimMp3 but with a longer fallback chain for opening the
            // source: AudioFileReader, then Media Foundation, then a WaveFileReader parse check
            // followed by one more Media Foundation attempt. The message thrown joins the messages
            // of the failed attempts.
            try
            {
                // 使用MediaFoundationReader或AudioFileReader支持多种格式
                WaveStream reader = null;
                try
                {
                    reader = new AudioFileReader(inputPath);
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"AudioFileReader创建失败，尝试MediaFoundationReader: {ex.Message}");
                    try
                    {
                        reader = new MediaFoundationReader(inputPath);
                    }
                    catch (Exception ex2)
                    {
                        // 如果两种方法都失败，先用WaveFileReader确认文件可读，再重试MediaFoundationReader
                        try
                        {
                            // This reader is disposed at once. It only decides whether the extra
                            // Media Foundation attempt is made; if it fails to parse, the catch
                            // below reports that failure.
                            new WaveFileReader(inputPath).Dispose();
                            try
                            {
                                reader = new MediaFoundationReader(inputPath);
                            }
                            catch (Exception ex3)
                            {
                                throw new Exception($"无法读取WAV文件: {ex.Message}; {ex2.Message}; {ex3.Message}", ex3);
                            }
                        }
                        catch (Exception ex4)
                        {
                            throw new Exception($"无法读取WAV文件: {ex.Message}; {ex2.Message}; {ex4.Message}", ex4);
                        }
                    }
                }

                using (reader)
                {
                    TimeSpan startTime = TimeSpan.FromSeconds(startSeconds);
                    TimeSpan duration = TimeSpan.FromSeconds(endSeconds - startSeconds);

                    // 设置到起始位置
                    reader.CurrentTime = startTime;

                    using (var writer = new WaveFileWriter(outputPath, reader.WaveFormat))
                    {
                        byte[] buffer = new byte[4096];
                        int bytesRead;
                        // Uses the same budget as TrimMp3: seconds times the reader's average byte
                        // rate, truncated to int.
                        int totalBytes = (int)(duration.TotalSeconds * reader.WaveFormat.AverageBytesPerSecond);
                        int bytesWritten = 0;

                        while (bytesWritten < totalBytes && (bytesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            int toWrite = Math.Min(bytesRead, totalBytes - bytesWritten);
                            writer.Write(buffer, 0, toWrite);
                            bytesWritten += toWrite;
                        }
                    }
                }
                LogHelper.Info($"WAV分割完成: {outputPath}");
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so SplitAudio stops and reports the failure. Pieces
                // written before this one stay on disk.
                LogHelper.Error($"分割WAV失败: {ex.Message}", ex);
                throw;
            }
        }
    }
}
