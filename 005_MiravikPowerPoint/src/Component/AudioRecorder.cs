/*
 * Hosts an HTML audio recorder page in a web-view control and answers the page's named requests
 * through one registered handler. Each request is dispatched by its action name. The file actions
 * (save, list, delete, open folder) first resolve a recording folder beside the active
 * presentation by reading PowerPoint objects through PptStaHandler's STA invocation, then work on
 * the file system and return a JSON object with a success flag. The notification actions only show
 * a message box and acknowledge. Two further helpers, one that checks an audio shape and one that
 * copies an audio file into a folder beside the presentation, are not called from the handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;

namespace Miravik.PowerPoint.Component
{
    public class AudioRecorder
    {
        /// <summary>
        /// Builds the control from AudioRecorder.html under the application path and attaches the
        /// request handler. The caller is responsible for hosting the returned control.
        /// </summary>
        public static UserControl ShowAudioRecorder()
        {
            string path = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "AudioRecorder.html");
            var recorder = new WebViewUserControl(path);

            // The handler gets an action name, a JSON payload and a request id. The id is not read
            // here. Every branch returns a JToken, except ShowHelp, which returns null.
            recorder.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "GetRecordingFolder":
                            // 使用STA线程池中的单一线程确保COM对象始终在同一个线程
                            var result = await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            {
                                // GetRecordingFolder contains no await, so it runs to completion
                                // inside this delegate. Blocking on it with GetResult therefore
                                // keeps all of its PowerPoint COM calls on the one STA thread.
                                var task = GetRecordingFolder();
                                return task.GetAwaiter().GetResult();
                            });
                            // result is already a JToken held as object. FromObject hands it back
                            // to the page as a JToken.
                            return JToken.FromObject(result);

                        case "SaveRecordingFile":
                            // SaveRecordingFile returns its JToken typed as object. It is
                            // converted again here so that its fields can be read by key below.
                            var saveRes = await SaveRecordingFile(payload);
                            var saveJson = JToken.FromObject(saveRes);
                            // 如果保存成功，自动打开文件夹定位到文件
                            if (saveJson["success"]?.ToObject<bool>() == true)
                            {
                                // Explorer is opened only when success is true and both the name
                                // and the path came back non-empty. On failure the save result is
                                // still returned unchanged.
                                var fileName = saveJson["fileName"]?.ToString();
                                var filePath = saveJson["filePath"]?.ToString();
                                if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(filePath))
                                {
                                    try
                                    {
                                        LogHelper.Info($"准备打开文件夹定位文件: {filePath}");
                                        // The "/select," switch opens the containing folder with
                                        // the file highlighted. The path is quoted so that names
                                        // containing spaces stay one argument. A failure here is
                                        // only logged and does not change the save result.
                                        Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                                        LogHelper.Info("已执行打开文件夹命令");
                                    }
                                    catch (Exception ex)
                                    {
                                        LogHelper.Error($"打开文件夹失败: {ex.Message}", ex);
                                    }
                                }
                            }
                            return saveJson;

                        case "GetRecordingFiles":
                            return JToken.FromObject(await GetRecordingFiles());

                        case "DeleteRecordingFile":
                            return JToken.FromObject(await DeleteRecordingFile(payload));

                        case "OpenRecordingFolder":
                            return JToken.FromObject(await OpenRecordingFolder());

                        case "StartRecording":
                            InfoBox.ShowInfo("开始录音");
                            return JToken.FromObject(new { success = true });

                        case "StopRecording":
                            InfoBox.ShowInfo("录音已停止");
                            return JToken.FromObject(new { success = true });

                        case "RecordingError":
                            InfoBox.ShowError("录音失败，请检查麦克风权限");
                            return JToken.FromObject(new { success = true });

                        case "PlayError":
                            InfoBox.ShowError("播放失败");
                            return JToken.FromObject(new { success = true });

                        case "SubmitWarning":
                            InfoBox.ShowWarning("请先录制音频文件");
                            return JToken.FromObject(new { success = true });

                        case "SubmitSuccess":
                            // If the payload is null, this indexer throws, and the outer catch
                            // turns the exception into a failure object.
                            InfoBox.ShowInfo($"已提交 {payload["count"]} 个录音文件");
                            return JToken.FromObject(new { success = true });

                        case "ShowHelp":
                            try
                            {
                                LogHelper.Info("收到ShowHelp请求");
                                // A missing key, or a missing payload, gives an empty string
                                // rather than null for each help field.
                                var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                var helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                                
                                LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                                
                                try
                                {
                                    LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                    HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                    LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                                }
                                
                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                // A help request always answers null, even after an error. Errors
                                // are only logged.
                                return null;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                return null;
                            }

                        default:
                            // Unrecognised actions get a failure object that names the action,
                            // instead of an exception.
                            return JToken.FromObject(new { success = false, message = $"未知操作: {action}" });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception escaping a branch is logged and reported to the page as
                    // success false with the exception message.
                    LogHelper.Error($"录音工具操作失败: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            return recorder;
        }

        /// <summary>
        /// 获取录音文件夹路径（使用字符串替换）
        /// </summary>
        private static async Task<object> GetRecordingFolder()
        {
            try
            {
                var app = PptHandler.Instance.pptApp;
                // Every ".pptx" in the name is removed first, then every ".ppt". For example,
                // "Lesson.pptx" becomes "Lesson". The removal applies anywhere in the name, not
                // just at its end.
                string presName = app.ActivePresentation.Name;
                if (presName.Contains(".pptx"))
                {
                    presName = presName.Replace(".pptx", "");
                }
                if (presName.Contains(".ppt"))
                {
                    presName = presName.Replace(".ppt", "");
                }

                string presPath = app.ActivePresentation.Path;
                // An unsaved presentation has an empty Path, so the Desktop is used as the parent
                // instead.
                if (string.IsNullOrEmpty(presPath))
                {
                    presPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }

                // The result keeps a trailing backslash, for example "D:\Talks\Lesson 的录音\".
                // Unlike GetCurrentRecordingFolder, the name is not passed through CleanFileName.
                string folder = presPath + "\\" + presName + " 的录音\\";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // The folder is created if needed before its path is reported. Errors come back as
                // success false instead of being thrown.
                return JToken.FromObject(new { success = true, folderPath = folder });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取录音文件夹失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 保存录音文件
        /// </summary>
        private static async Task<object> SaveRecordingFile(JObject payload)
        {
            try
            {
                // The folder is resolved on the STA thread, because it reads the active
                // presentation.
                string folder = await GetCurrentRecordingFolderAsync();
                LogHelper.Info($"录音文件夹路径: {folder}");
                
                if (!Directory.Exists(folder)) 
                {
                    Directory.CreateDirectory(folder);
                }

            // audioData is expected to be a Base64 string of the recorded file. A missing or empty
            // value returns a failure before anything is written.
            string audioData = payload["audioData"]?.ToString();
            // Without a fileName in the payload, a timestamped name is used, such as
            // 录音文件_20240101_093000.wav.
            string fileName = payload["fileName"]?.ToString() ?? $"录音文件_{DateTime.Now:yyyyMMdd_HHmmss}.wav";

            if (string.IsNullOrEmpty(audioData))
            {
                return JToken.FromObject(new { success = false, message = "录音数据为空" });
            }

            fileName = FileHelper.CleanFileName(fileName);
            // The check is case-sensitive, so "take.WAV" becomes "take.WAV.wav".
            if (!fileName.EndsWith(".wav"))
            {
                fileName += ".wav";
            }

            // Invalid Base64 throws a FormatException here, which the catch returns as a failure.
            byte[] bytes = Convert.FromBase64String(audioData);
            string filePath = Path.Combine(folder, fileName);
            
            // Existing names get a numbered suffix: if rec.wav exists, rec_1.wav is tried, then
            // rec_2.wav. The base name comes from fileName each time, so suffixes never stack up
            // as rec_1_2.wav.
            int counter = 1;
            while (System.IO.File.Exists(filePath))
            {
                string baseName = Path.GetFileNameWithoutExtension(fileName);
                string extension = Path.GetExtension(fileName);
                filePath = Path.Combine(folder, $"{baseName}_{counter}{extension}");
                counter++;
            }

            LogHelper.Info($"准备保存录音文件到: {filePath}");
            System.IO.File.WriteAllBytes(filePath, bytes);
            LogHelper.Info($"录音文件已保存: {filePath}");
            InfoBox.ShowInfo("录音已保存");

            // The final path and name are returned because they may differ from the requested
            // name. The handler uses them to highlight the file in Explorer.
            return JToken.FromObject(new { success = true, filePath = filePath, fileName = Path.GetFileName(filePath) });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存录音文件失败: {ex.Message}", ex);
                InfoBox.ShowError($"保存录音文件失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 获取录音文件列表
        /// </summary>
        private static async Task<object> GetRecordingFiles()
        {
            try
            {
                string folder = await GetCurrentRecordingFolderAsync();
                LogHelper.Info($"获取录音文件列表，路径: {folder}");
                
                // A folder that does not exist yet means no recordings, so an empty list is
                // returned with success true.
                if (!Directory.Exists(folder))
                {
                    return JToken.FromObject(new { success = true, files = new List<object>() });
                }

            // Only .wav files directly in the folder are listed, newest creation time first, each
            // with its size in bytes.
            var files = Directory.GetFiles(folder, "*.wav")
                .Select(filePath => new
                {
                    name = Path.GetFileName(filePath),
                    filePath = filePath,
                    size = new FileInfo(filePath).Length,
                    createdTime = File.GetCreationTime(filePath)
                })
                .OrderByDescending(f => f.createdTime)
                .ToList();

            return JToken.FromObject(new { success = true, files = files });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取录音文件列表失败: {ex.Message}", ex);
                InfoBox.ShowError($"获取录音文件列表失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 删除录音文件
        /// </summary>
        private static async Task<object> DeleteRecordingFile(JObject payload)
        {
            try
            {
                string filePath = payload["filePath"]?.ToString();
                
                // An empty path and a path that is not allowed both give the same "file not found"
                // message.
                if (string.IsNullOrEmpty(filePath))
                {
                    return JToken.FromObject(new { success = false, message = "文件不存在" });
                }

                string folder = await GetCurrentRecordingFolderAsync();
                // Deletion is limited to existing files whose full path lies inside the current
                // presentation's recording folder.
                if (!IsInsideFolder(folder, filePath) || !File.Exists(filePath))
                {
                    return JToken.FromObject(new { success = false, message = "文件不存在" });
                }

                File.Delete(Path.GetFullPath(filePath));
                LogHelper.Info($"录音文件已删除: {filePath}");
                InfoBox.ShowInfo("录音已删除");

                return JToken.FromObject(new { success = true, message = "文件已删除" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"删除录音文件失败: {ex.Message}", ex);
                InfoBox.ShowError($"删除录音文件失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 判断路径是否位于指定文件夹内
        /// </summary>
        private static bool IsInsideFolder(string folder, string filePath)
        {
            // A separator is appended before the prefix test, so a folder "C:\A\Rec" does not
            // match "C:\A\Recordings\x.wav". The comparison ignores case.
            string baseDir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments first. For example, "C:\A\Rec\..\x.wav" becomes
            // "C:\A\x.wav", which fails the test.
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 打开录音文件夹
        /// </summary>
        private static async Task<object> OpenRecordingFolder()
        {
            try
            {
                string folder = await GetCurrentRecordingFolderAsync();
                
                // The folder is created first so that Explorer always has something to open, even
                // before any recording exists.
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                Process.Start("Explorer.exe", folder);
                InfoBox.ShowInfo("已打开录音文件夹");

                return JToken.FromObject(new { success = true, message = "已打开录音文件夹" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"打开录音文件夹失败: {ex.Message}", ex);
                InfoBox.ShowError($"打开录音文件夹失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 获取当前活动PPT的录音文件夹（使用字符串替换）
        /// </summary>
        private static string GetCurrentRecordingFolder()
        {
            var app = PptHandler.Instance.pptApp;
            string presName = app.ActivePresentation.Name;
            // Chained removal: "Deck.pptx" loses ".pptx" first, and the ".ppt" pass then finds
            // nothing more to remove.
            presName = presName.Replace(".pptx", "").Replace(".ppt", "");

            string presPath = app.ActivePresentation.Path;
            if (string.IsNullOrEmpty(presPath))
            {
                presPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            // 清理文件名后加上 " 的录音"
            string cleanName = FileHelper.CleanFileName(presName);
            // This path has no trailing separator, for example "D:\Talks\Deck 的录音". Save, list,
            // delete and open all share this path.
            string recordingFolder = Path.Combine(presPath, cleanName + " 的录音");
            
            // A relative result is made absolute against the process's current directory, so that
            // the IsInsideFolder comparison and Explorer get full paths.
            if (!Path.IsPathRooted(recordingFolder))
            {
                recordingFolder = Path.GetFullPath(recordingFolder);
            }
            
            return recordingFolder;
        }

        /// <summary>
        /// 异步获取当前录音文件夹（确保在STA线程中执行）
        /// </summary>
        private static Task<string> GetCurrentRecordingFolderAsync()
        {
            // This is the single entry point that the file actions use to reach PowerPoint objects
            // on the STA thread.
            return PptStaHandler.Instance.InvokeOnSTAAsync(() => GetCurrentRecordingFolder());
        }

        /// <summary>
        /// 确保音频文件嵌入到PPT中
        /// </summary>
        private static async Task<bool> EnsureAudioEmbedded(Microsoft.Office.Interop.PowerPoint.Shape audioShape, string audioFilePath)
        {
            try
            {
                // A null shape returns false immediately. Every other path through this method
                // returns true unless the outer block throws.
                if (audioShape == null)
                {
                    return false;
                }

                LogHelper.Info($"开始确保音频文件嵌入: {audioFilePath}");

                // 方法1: 保存PPT后，音频文件会自动嵌入
                try
                {
                    var ppt = PptHandler.Instance.pptApp;
                    // Saving the active presentation is attempted first. A failure is logged as a
                    // warning and the remaining steps still run.
                    ppt.ActivePresentation.Save();
                    LogHelper.Info("PPT已保存，音频文件应该已嵌入");
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"保存PPT时嵌入音频失败: {ex.Message}");
                }

                // 方法2: 验证音频对象是否正确创建
                try
                {
                    // 尝试访问音频对象的属性来验证它是否正确创建
                    string shapeName = audioShape.Name;
                    // Reading these properties shows whether the COM shape is still usable. A
                    // failure here is logged and does not stop the method.
                    var shapeType = audioShape.Type;
                    var hasTextFrame = audioShape.HasTextFrame;
                    LogHelper.Info($"音频对象验证成功 - 名称: {shapeName}, 类型: {shapeType}, 有文本框: {hasTextFrame}");
                    
                    // 检查是否有媒体格式
                    try
                    {
                        var mediaFormat = audioShape.MediaFormat;
                        if (mediaFormat != null)
                        {
                            LogHelper.Info("音频媒体格式对象可访问");
                        }
                    }
                    catch (Exception mediaEx)
                    {
                        LogHelper.Info($"音频媒体格式不可访问: {mediaEx.Message}");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warning($"验证音频对象失败: {ex.Message}");
                }

                // 方法3: 确保音频链接被断开（如果是外部链接）
                try
                {
                    // When LinkFormat is available, BreakLink is called. An exception here is
                    // logged only as information.
                    if (audioShape.LinkFormat != null)
                    {
                        audioShape.LinkFormat.BreakLink();
                        LogHelper.Info("音频链接已断开，音频应该已嵌入");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Info($"断开音频链接失败（可能已经嵌入）: {ex.Message}");
                }

                LogHelper.Info("音频嵌入处理完成");
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"确保音频嵌入失败: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// 为PPT音频创建PPT专用的副本
        /// </summary>
        private static async Task<string> CreatePPTAudioCopy(string originalAudioPath, Microsoft.Office.Interop.PowerPoint.Application app, string audioType, string customName = null)
        {
            try
            {
            // 获取当前PPT文件路径
            string pptPath = app.ActivePresentation.FullName;
            // The copy folder is derived from the presentation's full name. For example,
            // "D:\Talks\Demo.pptx" gives "D:\Talks\Demo_音频文件".
            string pptDir = System.IO.Path.GetDirectoryName(pptPath);
            string pptName = System.IO.Path.GetFileNameWithoutExtension(pptPath);
            
            // 创建音频文件夹
            string audioDir = System.IO.Path.Combine(pptDir, $"{pptName}_音频文件");
            
            if (!Directory.Exists(audioDir))
            {
                Directory.CreateDirectory(audioDir);
            }

            // 生成副本文件名：支持自定义名称或自动生成
            string originalExt = System.IO.Path.GetExtension(originalAudioPath);
            string tempName;
            
            // A custom name is cleaned and keeps the source file's extension. Otherwise the name
            // is audioType plus a timestamp, for example "Narration_20240101_093000.wav".
            if (!string.IsNullOrEmpty(customName))
            {
                // 使用自定义名称
                string cleanCustomName = FileHelper.CleanFileName(customName);
                tempName = $"{cleanCustomName}{originalExt}";
            }
            else
            {
                // 自动生成名称
                string timeStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                tempName = $"{audioType}_{timeStamp}{originalExt}";
            }
            
            string tempAudioPath = System.IO.Path.Combine(audioDir, tempName);
            
            // 如果文件已存在，添加数字后缀
            int counter = 1;
            // The base name is captured once before the loop, so collisions produce Demo_1.wav,
            // then Demo_2.wav, and so on.
            string originalBaseName = System.IO.Path.GetFileNameWithoutExtension(tempName);
            while (System.IO.File.Exists(tempAudioPath))
            {
                tempName = $"{originalBaseName}_{counter}{originalExt}";
                tempAudioPath = System.IO.Path.Combine(audioDir, tempName);
                counter++;
            }

            // 复制原始音频文件到PPT专用目录
            System.IO.File.Copy(originalAudioPath, tempAudioPath, true);
            LogHelper.Info($"音频文件已复制到PPT专用目录: {tempAudioPath}");
            
            // The returned path is the new copy. Because the loop picked an unused name, the
            // overwrite flag on Copy normally has nothing to replace.
            return tempAudioPath;
            }
            catch (Exception ex)
            {
                // On any failure the source path is returned, so the caller always receives a path
                // to an existing audio file rather than an exception.
                LogHelper.Error($"创建PPT音频副本失败: {ex.Message}", ex);
                // 如果复制失败，使用原始路径
                return originalAudioPath;
            }
        }
    }
}
