/*
 * Connects a web-view panel to batch audio conversion between WAV and MP3, and also shows help
 * requested by the page. ShowAudioConvert registers a handler that sends "ExecuteAudioConvert" to
 * ExecuteAudioConvert, which picks a direction from the payload's convertType. Each direction
 * shows an open dialog and a save dialog, derives one output path per chosen file and awaits a
 * background conversion for each file in turn. Both directions end in ConvertAudioFile, which
 * checks the paths, decodes the input with NAudio's MediaFoundationReader and encodes to a
 * temporary file that is then moved or swapped into place. Conversion outcomes come back as
 * anonymous objects with success and message fields, which the handler turns into JSON with
 * JToken.FromObject.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Vbe.Interop;
using Newtonsoft.Json.Linq;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Point = System.Drawing.Point;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// Holds only static members and no fields, so nothing carries over between requests; each
    /// conversion reads its own dialogs and paths.
    /// </summary>
    public class AudioConvert
    {
        /// <summary>
        /// 执行音频转换操作（主方法）
        /// </summary>
        /// <param name="payload">包含转换格式的参数</param>
        /// <returns></returns>
        private static async Task<object> ExecuteAudioConvert(JObject payload)
        {
            // The comparison is exact and case-sensitive: "original" runs WAV to MP3, "matrix"
            // runs MP3 to WAV, and any other spelling falls to the unsupported branch.
            try
            {
                // The null-conditional turns a missing key into null instead of throwing, so a
                // missing key and an empty value both reach the first branch.
                string convertType = payload["convertType"]?.ToString();

                // 根据选择的格式调用对应的方法
                if (string.IsNullOrEmpty(convertType))
                {
                    InfoBox.ShowError("请选择转换格式");
                    return new { success = false, message = "请选择转换格式" };
                }
                else if (convertType == "original")
                {
                    // WAV转MP3
                    return await ConvertWavToMp3();
                }
                else if (convertType == "matrix")
                {
                    // MP3转WAV
                    return await ConvertMp3ToWav();
                }
                else
                {
                    InfoBox.ShowError("不支持的转换格式");
                    return new { success = false, message = "不支持的转换格式" };
                }
            }
            catch (Exception ex)
            {
                // Anything escaping the converters is logged and shown, and the method still
                // returns a failure object rather than rethrowing.
                LogHelper.Error("执行音频转换时发生异常", ex);
                InfoBox.ShowError($"音频转换失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Picks one or more WAV files, then one save target, derives the output names, converts
        /// the files one by one, reports the count and opens the output folder. Cancelling either
        /// dialog returns a failure object early.
        /// </summary>
        private static async Task<object> ConvertWavToMp3()
        {
            try
            {
                // 选择WAV音频，允许多选
                OpenFileDialog pick = new OpenFileDialog() { Multiselect = true, AddExtension = true, Filter = "WAV音频(*.wav)|*.wav", Title = "选择WAV" };
                if (pick.ShowDialog() != DialogResult.OK)
                {
                    return new { success = false, message = "未选择文件" };
                }

                if (pick.FileNames == null || pick.FileNames.Length == 0)
                {
                    return new { success = false, message = "未选择文件" };
                }

                // 选择保存文件
                SaveFileDialog save = new SaveFileDialog() { Filter = "MP3音频(*.mp3)|*.mp3", AddExtension = true, FileName = Path.GetFileNameWithoutExtension(pick.FileNames[0]), Title = "音频另存为" };
                // The save dialog is pre-filled with the first input's base name; keeping that
                // name unchanged is what selects the keep-original-names branch below.
                if (save.ShowDialog() != DialogResult.OK)
                {
                    return new { success = false, message = "未选择保存位置" };
                }

                int successCount = 0;
                // 获取文件后缀（.mp3）
                string saveExtension = Path.GetExtension(save.FileName);
                // 获取文件名部分（不包括后缀）
                string saveFileName = Path.GetFileNameWithoutExtension(save.FileName);
                // 获取文件路径部分
                string savePath = Path.GetDirectoryName(save.FileName);

                // 构建保存文件名
                List<string> saveFileNames = new List<string>();
                // Naming example: picking a.wav and b.wav and saving as a.mp3 in folder out gives
                // out\a.mp3 and out\b.mp3; renaming the target to mix.mp3 gives mix_1.mp3 and
                // mix_2.mp3, numbered from 1 in pick order.
                string selectedFileName = Path.GetFileNameWithoutExtension(pick.FileNames[0]);

                // 如果保存文件名和选择的第一个音频文件名相同则使用原文件名
                if (saveFileName == selectedFileName)
                {
                    foreach (string fileName in pick.FileNames)
                    {
                        // Only the base name of each input is kept, so two inputs with the same
                        // name from different folders map to one output path, and the later
                        // conversion replaces the earlier.
                        string safeFileName = Path.GetFileNameWithoutExtension(fileName) + saveExtension;
                        saveFileNames.Add(Path.Combine(savePath, safeFileName));
                    }
                }
                else
                {
                    // 否则使用保存文件名+索引
                    for (int i = 0; i < pick.FileNames.Length; i++)
                    {
                        saveFileNames.Add(Path.Combine(savePath, $"{saveFileName}_{i + 1}{saveExtension}"));
                    }
                }

                // With one file, the output goes to exactly the path from the save dialog and
                // saveFileNames is not used, and a failure ends the method with its own message.
                // With several files, each failure is swallowed and only lowers the count.
                if (pick.FileNames.Length == 1)
                {
                    //只选中其中一个时
                    try
                    {
                        // 使用 await 确保异步转换完成
                        await WavToMp3(pick.FileNames[0], save.FileName);
                        successCount = 1;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"单个WAV转MP3失败: {ex.Message}", ex);
                        InfoBox.ShowError($"发生错误，无法转换：{ex.Message}");
                        return new { success = false, message = "转换失败" };
                    }
                }
                else
                {
                    //多选时
                    for (int i = 0; i < pick.FileNames.Length; i++)
                    {
                        // The index pairs each input with its precomputed output name, so both
                        // lists must stay in the same order.
                        try
                        {
                            // 使用 await 确保异步转换完成
                            await WavToMp3(pick.FileNames[i], saveFileNames[i]);
                            successCount++;
                        }
                        catch
                        {
                            // 失败时跳过，下面统一返回
                        }
                    }
                }

                // Zero means every attempt threw. Otherwise a partial result still counts as
                // success: picking 3 files with 1 failure reports a count of 2.
                if (successCount == 0)
                {
                    InfoBox.ShowError("所选音频均转换失败，请检查文件和系统音频编解码器");
                    return new { success = false, message = "所选音频均转换失败" };
                }
                else
                {
                    InfoBox.ShowInfo($"转换成功 {successCount} 个音频");
                    // The folder path is quoted so names with spaces reach Explorer as a single
                    // argument.
                    Process.Start("Explorer.exe", $"\"{savePath}\"");
                    return new { success = true, message = $"转换成功 {successCount} 个音频" };
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-file blocks, such as errors from the dialogs or
                // from building the paths.
                LogHelper.Error($"WAV转MP3时发生异常", ex);
                InfoBox.ShowError($"WAV转MP3失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Follows the same steps as ConvertWavToMp3 with the formats swapped. The single-file
        /// branch also opens Explorer with the new file selected, before the common success path
        /// runs.
        /// </summary>
        private static async Task<object> ConvertMp3ToWav()
        {
            try
            {
                // 选择MP3音频，允许多选
                OpenFileDialog pick = new OpenFileDialog() { Multiselect = true, AddExtension = true, Filter = "MP3音频(*.mp3)|*.mp3", Title = "选择MP3" };
                if (pick.ShowDialog() != DialogResult.OK)
                {
                    return new { success = false, message = "未选择文件" };
                }

                if (pick.FileNames == null || pick.FileNames.Length == 0)
                {
                    return new { success = false, message = "未选择文件" };
                }

                // 选择保存文件
                SaveFileDialog save = new SaveFileDialog() { Filter = "WAV音频(*.wav)|*.wav", AddExtension = true, FileName = Path.GetFileNameWithoutExtension(pick.FileNames[0]), Title = "音频另存为" };
                if (save.ShowDialog() != DialogResult.OK)
                {
                    return new { success = false, message = "未选择保存位置" };
                }

                int successCount = 0;
                // 获取文件后缀（.wav）
                string saveExtension = Path.GetExtension(save.FileName);
                // 获取文件名部分（不包括后缀）
                string saveFileName = Path.GetFileNameWithoutExtension(save.FileName);
                // 获取文件路径部分
                string savePath = Path.GetDirectoryName(save.FileName);

                // 构建保存文件名
                List<string> saveFileNames = new List<string>();
                // The same naming rule applies: an unchanged save name keeps each input's base
                // name, and a changed one gives name_1.wav, name_2.wav and so on.
                string selectedFileName = Path.GetFileNameWithoutExtension(pick.FileNames[0]);

                // 如果保存文件名和选择的第一个音频文件名相同则使用原文件名
                if (saveFileName == selectedFileName)
                {
                    foreach (string fileName in pick.FileNames)
                    {
                        string safeFileName = Path.GetFileNameWithoutExtension(fileName) + saveExtension;
                        saveFileNames.Add(Path.Combine(savePath, safeFileName));
                    }
                }
                else
                {
                    // 否则使用保存文件名+索引
                    for (int i = 0; i < pick.FileNames.Length; i++)
                    {
                        saveFileNames.Add(Path.Combine(savePath, $"{saveFileName}_{i + 1}{saveExtension}"));
                    }
                }


                // A failure with one file returns at once, while failures with several files are
                // only counted.
                if (pick.FileNames.Length == 1)
                {
                    try
                    {
                        // 使用 await 确保异步转换完成
                        await Mp3ToWav(pick.FileNames[0], save.FileName);
                        successCount = 1;
                        // The /select switch opens the containing folder with the new WAV file
                        // highlighted.
                        Process.Start("Explorer.exe", $"/select,\"{save.FileName}\"");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"单个MP3转WAV失败: {ex.Message}", ex);
                        InfoBox.ShowError($"发生错误，无法转换：{ex.Message}");
                        return new { success = false, message = "转换失败" };
                    }
                }
                else
                {
                    for (int i = 0; i < pick.FileNames.Length; i++)
                    {
                        try
                        {
                            // 使用 await 确保异步转换完成
                            await Mp3ToWav(pick.FileNames[i], saveFileNames[i]);
                            successCount++;
                        }
                        catch
                        {
                            // 失败时跳过，下面统一返回
                        }
                    }
                }

                // The count decides the outcome here, as in the WAV to MP3 path.
                if (successCount == 0)
                {
                    InfoBox.ShowError("所选音频均转换失败，请检查文件和系统音频编解码器");
                    return new { success = false, message = "所选音频均转换失败" };
                }
                else
                {
                    InfoBox.ShowInfo($"转换成功 {successCount} 个音频");
                    Process.Start("Explorer.exe", $"\"{savePath}\"");
                    return new { success = true, message = $"转换成功 {successCount} 个音频" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"MP3转WAV时发生异常", ex);
                InfoBox.ShowError($"MP3转WAV失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Runs the blocking Media Foundation encode on a thread-pool thread so the awaiting
        /// caller's thread stays free; 128000 is the requested MP3 bit rate in bits per second, 128
        /// kbps.
        /// </summary>
        private static Task WavToMp3(string inputFile, string outputFile)
        {
            return Task.Run(() =>
            {
                ConvertAudioFile(inputFile, outputFile, ".mp3", (reader, destination) =>
                    MediaFoundationEncoder.EncodeToMp3(reader, destination, 128000));
            });
        }

        /// <summary>
        /// WaveFileWriter.CreateWaveFile writes whatever sample format the reader delivers into a
        /// WAV file, on a thread-pool thread like WavToMp3.
        /// </summary>
        private static Task Mp3ToWav(string inputFile, string outputFile)
        {
            return Task.Run(() =>
            {
                ConvertAudioFile(inputFile, outputFile, ".wav", (reader, destination) =>
                    WaveFileWriter.CreateWaveFile(destination, reader));
            });
        }

        /// <summary>
        /// Shared worker for both directions: it validates the paths, opens the input with
        /// MediaFoundationReader, lets encode write a temporary file, then moves that file into
        /// place. Exceptions are not caught here; they reach the caller, which counts them as
        /// failures.
        /// </summary>
        private static void ConvertAudioFile(string inputFile, string outputFile, string extension, Action<IWaveProvider, string> encode)
        {
            // Comparing full paths catches relative and absolute forms of the same file, and the
            // comparison ignores case, as Windows file names do.
            inputFile = Path.GetFullPath(inputFile);
            outputFile = Path.GetFullPath(outputFile);

            if (string.Equals(inputFile, outputFile, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("输入文件和输出文件不能相同");
            }

            // Rejects a save path with the wrong extension: song.MP3 passes the .mp3 check, but
            // song.wav does not.
            if (!string.Equals(Path.GetExtension(outputFile), extension, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"输出文件扩展名必须为 {extension}");
            }

            // The input is checked before any folder or temporary file is created.
            if (!File.Exists(inputFile))
            {
                throw new FileNotFoundException("输入文件不存在", inputFile);
            }

            var directory = Path.GetDirectoryName(outputFile);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(directory);
            // The temporary file sits in the output folder so the later move or replace stays on
            // one volume. Its GUID name, 32 hex digits in the N format, keeps the target
            // extension.
            var tempFile = Path.Combine(directory, Guid.NewGuid().ToString("N") + extension);

            try
            {
                // Disposing the reader before the move closes the input file. The encoder must
                // finish writing tempFile inside this block.
                using (var reader = new MediaFoundationReader(inputFile))
                {
                    encode(reader, tempFile);
                }

                // File.Replace needs an existing destination, so an existing output is replaced
                // and a new one is moved. Passing null as the backup argument means no backup copy
                // is kept.
                if (File.Exists(outputFile))
                {
                    File.Replace(tempFile, outputFile, null);
                }
                else
                {
                    File.Move(tempFile, outputFile);
                }
            }
            finally
            {
                // The temporary file is removed when encoding or the move failed; after a
                // successful move or replace it no longer exists, so nothing is deleted.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        /// <summary>
        /// Builds the panel from AudioConvert.html under MiravikInfo.CurrentPath and registers one
        /// handler that dispatches on the action string sent by the page. The caller hosts the
        /// returned control.
        /// </summary>
        public static UserControl ShowAudioConvert()
        {
            var ctrl = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "AudioConvert.html"));
            ctrl.RegisterHandler(async (action, payload, id) =>
            {
                try
                {


                    // Every branch either returns a value or throws into the outer catch, so the
                    // page gets a reply for each request.
                    switch (action)
                    {
                        case "ShowHelp":
                            {
                                try
                                {
                                    LogHelper.Info("收到ShowHelp请求");
                                    // A missing payload or missing keys fall back to empty
                                    // strings, so HelpManager never receives null.
                                    var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                    var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                    var helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                                    LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                                    // 调用HelpManager显示帮助（不阻塞WebView通信）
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
                                    return null; // 不返回结果，避免卡住通信
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                    return null;
                                }
                            }
                        // Wraps the anonymous result in a JToken so the page receives JSON with
                        // success and message fields.
                        case "ExecuteAudioConvert": return JToken.FromObject(await ExecuteAudioConvert(payload));

                        default:
                            // Unknown actions throw here only to reach the outer catch, which logs
                            // the error and returns a failure object to the page.
                            throw new Exception("未知操作: " + action);
                    }
                }
                catch (Exception ex) { LogHelper.Error("执行 " + action + " 时发生异常: " + ex.Message, ex); return JToken.FromObject(new { success = false, message = ex.Message }); }
            });
            return ctrl;
        }
    }
}
