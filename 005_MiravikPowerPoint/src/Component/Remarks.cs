/*
 * Reads and rewrites the speaker-notes text of PowerPoint slides, which the code takes from the
 * second placeholder of each slide's notes page. It can clear those notes, merge several slides'
 * notes into one, split a text block across consecutive slides, or add a fixed text to each slide.
 * Each operation has two entry points: a NoUi method that returns a plain message string, and a
 * web-view path where ShowRemarksHand routes page requests through ExecuteRemarks to wrappers that
 * show an InfoBox and return an anonymous success/message object. Both paths share the same Core
 * methods for merge, import and add. The panel's options are saved as a JSON file under the
 * install path, and every COM call from the web handler is sent through PptStaHandler so it runs
 * on the STA thread.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;


namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// Holds no state; every member is static and reads the live PowerPoint application from
    /// PptHandler.Instance on each call.
    /// </summary>
    public class Remarks
    {
        /// <summary>
        /// Clears the notes of the selected slides and returns a status string instead of throwing.
        /// Only slides whose notes held text are counted, so the count can be lower than the
        /// selection size.
        /// </summary>
        public static string DeleteRemarksNoUi()
        {
            try
            {
                // The null-conditional chain turns a missing application or window into a null
                // selection, which then gets the prompt message.
                var window = PptHandler.Instance.pptApp?.ActiveWindow;
                var selection = window?.Selection;
                // Only a slide selection, such as thumbnails picked in the slide pane, is
                // accepted; a shape or text selection returns the prompt.
                if (selection == null || selection.Type != PpSelectionType.ppSelectionSlides)
                {
                    return "请先选中要删除备注的幻灯片页面。";
                }

                int deletedCount = 0;

                foreach (Slide slide in selection.SlideRange)
                {
                    try
                    {
                        var notesPage = slide.NotesPage;
                        // Placeholders is 1-based and the code treats index 2 as the notes text,
                        // so a notes page with fewer than two placeholders has nothing to clear.
                        if (notesPage.Shapes.Placeholders.Count < 2)
                            continue;

                        var textFrame = notesPage.Shapes.Placeholders[2].TextFrame;
                        if (textFrame == null)
                            continue;

                        // Empty notes are left alone and not counted, so for example two selected
                        // slides with notes and one without report 2.
                        if (!string.IsNullOrEmpty(textFrame.TextRange.Text))
                        {
                            textFrame.TextRange.Text = "";
                            deletedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The per-slide catch logs and moves on, so one failing slide does not
                        // stop the others from being cleared.
                        LogHelper.WriteLog($"删除第{slide.SlideNumber}页备注时发生错误: {ex.Message}");
                    }
                }

                return $"成功删除 {deletedCount} 页备注。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除备注失败", ex);
                return "删除备注失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Builds a web-view control on PPTHtml\RemarksHand.html under the install path and
        /// registers one handler for all page requests. The request id is not used here, and the
        /// control is returned to the caller without being shown.
        /// </summary>
        public static UserControl ShowRemarksHand()
        {
            string path = Path.Combine(MiravikInfo.CurrentPath, @"PPTHtml\RemarksHand.html");
            var ctrl = new global::Miravik.Mix.WebViewUserControl(path);
            // Each action returns a JToken that goes back to the page. ShowHelp is the only case
            // that returns null.
            ctrl.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "GetCurrentPage":
                            // Both page queries read PowerPoint COM objects, so they run
                            // synchronously through InvokeOnSTA; the settings and
                            // SaveImportContent cases do not touch PowerPoint and run directly.
                            return JToken.FromObject(PptStaHandler.Instance.InvokeOnSTA(() => GetCurrentPage()));
                        case "GetAllSlides":
                            return JToken.FromObject(PptStaHandler.Instance.InvokeOnSTA(() => GetAllSlides()));
                        case "SaveImportContent":
                            return JToken.FromObject(SaveImportContent(payload));
                        case "LoadRemarksHandSettings":
                            try
                            {
                                // LoadRemarksHandSettings already falls back to defaults on its
                                // own errors, so the page receives stored or default settings
                                // under data.
                                var settings = LoadRemarksHandSettings();
                                return JToken.FromObject(new { success = true, data = settings });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"加载备注处理设置失败: {ex.Message}", ex);
                                return JToken.FromObject(new { success = false, message = ex.Message });
                            }
                        case "SaveRemarksHandSettings":
                            try
                            {
                                // SaveRemarksHandSettings rethrows after logging, and this catch
                                // turns that failure into success=false with the exception
                                // message.
                                SaveRemarksHandSettings(payload);
                                return JToken.FromObject(new { success = true, message = "设置已保存" });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"保存备注处理设置失败: {ex.Message}", ex);
                                return JToken.FromObject(new { success = false, message = ex.Message });
                            }
                        case "ShowHelp":
                            try
                            {
                                LogHelper.Info($"收到ShowHelp请求");
                                // Missing payload keys become empty strings, and a null payload is
                                // allowed because of the null-conditional access.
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
                                catch (Exception ex2)
                                {
                                    LogHelper.Error($"执行帮助失败: {ex2.Message}", ex2);
                                }
                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                // Returns null whether or not the help display succeeded, so the
                                // page gets no result object for this action.
                                return null;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                return null;
                            }
                        case "ExecuteRemarks":
                            // The four operation helpers are async methods with no await, so they
                            // finish synchronously and GetResult does not wait on anything. The
                            // whole operation, including its InfoBox, therefore runs inside the
                            // STA delegate, while the handler itself awaits InvokeOnSTAAsync.
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteRemarks(payload).GetAwaiter().GetResult()));
                        default:
                            // An unrecognised action is logged with its payload and reported to
                            // the page as a failure.
                            LogHelper.WriteLog($"未知操作请求: {action}," + payload.ToString());
                            return JToken.FromObject(new { success = false, message = "未知操作请求" });
                    }
                }
                catch (Exception ex)
                {
                    // Any exception that escapes a case is turned into a success=false response,
                    // so the page always gets a reply.
                    LogHelper.WriteLog($"处理备注操作时发生错误: {ex.Message}");
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });


            return ctrl;
        }

        /// <summary>
        /// Reads Settings\RemarksHandSettings.json under the install path. A missing file and a
        /// read or parse error both return the same six-key default object, with empty strings for
        /// the text fields and false for the two flags.
        /// </summary>
        private static JObject LoadRemarksHandSettings()
        {
            try
            {
                string settingsFile = Path.Combine(MiravikInfo.CurrentPath, "Settings", "RemarksHandSettings.json");
                if (File.Exists(settingsFile))
                {
                    string json = File.ReadAllText(settingsFile, Encoding.UTF8);
                    // JObject.Parse throws on malformed JSON or on a root that is not an object,
                    // and the catch below then returns the defaults.
                    var settings = JObject.Parse(json);
                    return settings;
                }
                else
                {
                    // 返回默认设置
                    return new JObject
                    {
                        ["remarksType"] = "",
                        ["startPage"] = "",
                        ["importContent"] = "",
                        ["addContent"] = "",
                        ["keepOriginalRemarks"] = false,
                        ["addToParagraphStart"] = false
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载备注处理设置失败: " + ex.Message, ex);
                return new JObject
                {
                    ["remarksType"] = "",
                    ["startPage"] = "",
                    ["importContent"] = "",
                    ["addContent"] = "",
                    ["keepOriginalRemarks"] = false,
                    ["addToParagraphStart"] = false
                };
            }
        }

        /// <summary>
        /// Creates the Settings folder if needed and overwrites the file with indented UTF-8 JSON.
        /// Errors are logged and rethrown so the caller can report the failure.
        /// </summary>
        private static void SaveRemarksHandSettings(JObject settings)
        {
            try
            {
                string settingsDir = Path.Combine(MiravikInfo.CurrentPath, "Settings");
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                string settingsFile = Path.Combine(settingsDir, "RemarksHandSettings.json");
                string json = settings.ToString(Formatting.Indented);
                File.WriteAllText(settingsFile, json, Encoding.UTF8);

                LogHelper.Info("备注处理设置已保存");
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存备注处理设置失败: " + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// 执行备注操作
        /// </summary>
        /// <param name="payload">包含备注类型和参数的载荷</param>
        /// <returns>操作结果</returns>
        private static async Task<object> ExecuteRemarks(JObject payload)
        {
            try
            {
                // The remarksType value selects one of four operations, and a missing key gives
                // null, which reaches the default failure. The payload keys read by the helpers
                // (importContent, startPage, addContent, keepOriginalRemarks, addToParagraphStart)
                // match the keys of the stored settings.
                var remarksType = payload["remarksType"]?.ToString();

                switch (remarksType)
                {
                    case "delete":
                        return await DeleteRemarks();

                    case "merge":
                        return await MergeRemarks();

                    case "import":
                        return await ImportRemarks(payload);

                    case "add":
                        return await AddRemarks(payload);

                    default:
                        return new { success = false, message = "未知的备注处理类型" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog($"执行备注处理时发生错误: {ex.Message}");
                return new { success = false, message = "执行备注处理时发生错误: " + ex.Message };
            }
        }

        /// <summary>
        /// Applies the same slide-selection check as the other NoUi methods and returns only the
        /// message from MergeRemarksCore, without its counts.
        /// </summary>
        public static string MergeRemarksNoUi()
        {
            try
            {
                var window = PptHandler.Instance.pptApp?.ActiveWindow;
                var selection = window?.Selection;
                if (selection == null || selection.Type != PpSelectionType.ppSelectionSlides)
                {
                    return "请选中需要合并备注的幻灯片页面。";
                }

                var result = MergeRemarksCore(selection.SlideRange);
                return result.message;
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 合并备注失败", ex);
                return "合并备注失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Blank or whitespace-only text is rejected before any slide is changed, and the text is
        /// trimmed before it is added. A count of zero gives its own message rather than a success
        /// line.
        /// </summary>
        public static string AddRemarksNoUi(string addText, bool keepOriginal = false, bool addToStart = false)
        {
            try
            {
                var window = PptHandler.Instance.pptApp?.ActiveWindow;
                var selection = window?.Selection;
                if (selection == null || selection.Type != PpSelectionType.ppSelectionSlides)
                {
                    return "请先选中要粘贴备注的幻灯片页面。";
                }

                if (string.IsNullOrWhiteSpace(addText))
                {
                    return "请输入要补加的备注内容。";
                }

                int count = AddRemarksCore(selection.SlideRange, addText.Trim(), keepOriginal, addToStart);
                return count <= 0 ? "未处理到任何幻灯片备注。" : $"成功为 {count} 页补加备注。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 补加备注失败", ex);
                return "补加备注失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Works on the whole active presentation and on text supplied by the caller, not on a
        /// selected text box. A startPage of zero or less becomes 1, and a startPage past the last
        /// slide is rejected here with both numbers in the message.
        /// </summary>
        public static string ImportRemarksNoUi(string text, string separator, int startPage = 1)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return "待导入文本不能为空。";
                }

                if (string.IsNullOrWhiteSpace(separator))
                {
                    return "请输入分隔符。";
                }

                var slides = PptHandler.Instance.pptApp?.ActivePresentation?.Slides;
                if (slides == null || slides.Count <= 0)
                {
                    return "没有活动的演示文稿。";
                }

                int actualStartPage = startPage > 0 ? startPage : 1;
                if (actualStartPage > slides.Count)
                {
                    return $"起始页超出范围：startPage={actualStartPage}，总页数={slides.Count}。";
                }

                // The separator is trimmed, so leading or trailing spaces in it do not take part
                // in the split.
                var result = ImportRemarksCore(slides, text, separator.Trim(), actualStartPage);
                return result.message;
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 导入备注失败", ex);
                return "导入备注失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 删除备注
        /// </summary>
        /// <returns>操作结果</returns>
        private static async Task<object> DeleteRemarks()
        {
            // Behaves like DeleteRemarksNoUi but also shows each result in an InfoBox. With no
            // null-conditional access, a missing window throws here and is reported by the catch
            // below.
            try
            {
                var pptApp = PptHandler.Instance.pptApp;
                var selection = pptApp.ActiveWindow.Selection;

                if (selection.Type != PpSelectionType.ppSelectionSlides)
                {
                    InfoBox.ShowInfo("请先选中要删除备注的幻灯片页面");
                    return new { success = false, message = "请先选中要删除备注的幻灯片页面" };
                }

                int deletedCount = 0;

                // 遍历所有选中的幻灯片
                foreach (Slide slide in selection.SlideRange)
                {
                    try
                    {
                        // 获取备注页文本框
                        var notesPage = slide.NotesPage;
                        if (notesPage.Shapes.Placeholders.Count < 2)
                            continue;

                        var textFrame = notesPage.Shapes.Placeholders[2].TextFrame;
                        if (textFrame == null)
                            continue;

                        // 清空备注文本
                        if (!string.IsNullOrEmpty(textFrame.TextRange.Text))
                        {
                            textFrame.TextRange.Text = "";
                            deletedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteLog($"删除第{slide.SlideNumber}页备注时发生错误: {ex.Message}");
                    }
                }

                // 显示提示信息
                InfoBox.ShowInfo($"成功删除 {deletedCount} 页备注");
                // The same count is shown to the user and returned to the page.
                return new { success = true, message = $"成功删除 {deletedCount} 页备注" };
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("删除备注时发生错误: " + ex.Message);
                InfoBox.ShowInfo("删除备注时发生错误: " + ex.Message);
                return new { success = false, message = "删除备注时发生错误: " + ex.Message };
            }
        }



        /// <summary>
        /// 合并备注
        /// </summary>
        /// <returns>操作结果</returns>
        private static async Task<object> MergeRemarks()
        {
            // Shows the MergeRemarksCore message in an InfoBox and passes its success flag
            // through, so a merge that found no text reports success=false.
            try
            {
                var pptApp = PptHandler.Instance.pptApp;
                var selection = pptApp.ActiveWindow.Selection;
                if (selection.Type != PpSelectionType.ppSelectionSlides)
                {
                    InfoBox.ShowInfo("请选中需要合并备注的幻灯片页面");
                    return new { success = false, message = "请选中需要合并备注的幻灯片页面" };
                }
                var result = MergeRemarksCore(selection.SlideRange);
                InfoBox.ShowInfo(result.message);
                return new { success = result.success, message = result.message };
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("合并备注时发生错误: " + ex.Message);
                InfoBox.ShowInfo("合并备注时发生错误: " + ex.Message);
                return new { success = false, message = "合并备注时发生错误: " + ex.Message };
            }
        }

        /// <summary>
        /// Merges into the selected slide with the lowest SlideNumber, whatever the selection
        /// order. Only that target slide's notes are changed; the source slides keep their notes.
        /// The tuple returns how many source slides contributed text and the target page number.
        /// </summary>
        private static (bool success, string message, int mergedCount, int targetPage) MergeRemarksCore(SlideRange slideRange)
        {
            if (slideRange == null || slideRange.Count <= 0)
            {
                return (false, "请选中需要合并备注的幻灯片页面。", 0, 0);
            }

            var firstSlide = slideRange[1];
            // Linear scan for the minimum SlideNumber over the 1-based range, starting from the
            // first item.
            for (int j = 2; j <= slideRange.Count; j++)
            {
                if (slideRange[j].SlideNumber < firstSlide.SlideNumber)
                {
                    firstSlide = slideRange[j];
                }
            }

            var sourceTexts = new List<(int sortOrder, int pageNumber, string text)>();
            int mergedCount = 0;
            for (int i = 1; i <= slideRange.Count; i++)
            {
                try
                {
                    var slide = slideRange[i];
                    // Skipping by SlideNumber leaves the target out of the sources.
                    if (slide.SlideNumber == firstSlide.SlideNumber)
                    {
                        continue;
                    }

                    var notesPage = slide.NotesPage;
                    if (notesPage.Shapes.Placeholders.Count < 2)
                        continue;

                    var textFrame = notesPage.Shapes.Placeholders[2].TextFrame;
                    if (textFrame == null)
                        continue;

                    // Notes are trimmed, so whitespace-only notes are skipped and not counted.
                    var text = textFrame.TextRange.Text.Trim();
                    if (string.IsNullOrEmpty(text))
                        continue;

                    // The range index is kept as the sort key, so pieces are ordered by position
                    // in the range, not by slide number.
                    sourceTexts.Add((i, slide.SlideNumber, text));
                    mergedCount++;
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog($"合并第{slideRange[i].SlideNumber}页备注时发生错误: {ex.Message}");
                }
            }

            string mergedText = "";
            // Pieces are joined in descending range index, each with a newline in front. For
            // example, if the target is at index 1 with notes "A", index 2 holds "B" and index 3
            // holds "C", the result is A, C, B on separate lines.
            foreach (var item in sourceTexts.OrderByDescending(x => x.sortOrder))
            {
                string mergedLine = item.text;
                mergedText += Environment.NewLine + mergedLine;
            }

            // mergedText is empty only when no source slide had text, because every added piece
            // brings at least a newline.
            if (string.IsNullOrEmpty(mergedText))
            {
                return (false, $"除第{firstSlide.SlideNumber}页外，其他选中页面中无备注文字。", 0, firstSlide.SlideNumber);
            }

            try
            {
                var notesPage = firstSlide.NotesPage;
                if (notesPage.Shapes.Placeholders.Count >= 2)
                {
                    var textFrame = notesPage.Shapes.Placeholders[2].TextFrame;
                    if (textFrame != null)
                    {
                        string existingText = textFrame.TextRange.Text;
                        // When the target already has notes, the leading newline of mergedText
                        // separates them. Otherwise Trim removes that leading newline, so the
                        // notes start with the first merged piece.
                        if (!string.IsNullOrEmpty(existingText))
                        {
                            textFrame.TextRange.Text = existingText + mergedText;
                        }
                        else
                        {
                            textFrame.TextRange.Text = mergedText.Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while writing the target is reported with a merged count of zero, even
                // though source text was collected.
                return (false, $"将合并备注添加到第一个幻灯片时发生错误: {ex.Message}", 0, firstSlide.SlideNumber);
            }

            return (true, $"成功合并 {mergedCount} 页备注到第{firstSlide.SlideNumber}页。", mergedCount, firstSlide.SlideNumber);
        }

        /// <summary>
        /// 导入备注
        /// </summary>
        /// <param name="payload">payload</param>
        /// <returns>操作结果</returns>
        private static async Task<object> ImportRemarks(JObject payload)
        {
            // Takes the text from the first shape of the selected shape range and spreads it over
            // the presentation's slides from the chosen start page. Any other selected shapes are
            // ignored.
            try
            {
                // 获取导入备注的设置
                var pptApp = PptHandler.Instance.pptApp;
                var presentation = pptApp.ActivePresentation;

                // 获取选中的文本框作为待导入文本
                ShapeRange import_text;
                // The guard's return value decides whether a usable shape selection exists;
                // without one, the user is prompted and nothing is changed.
                if (!Miravik.PowerPoint.Common.PowerPointSelectionGuard.TryGetShapeRange(pptApp.ActiveWindow.Selection, out import_text))
                {
                    InfoBox.ShowInfo("请选中要导入到备注里的文本框，不同页的文字请先用分隔符分开");
                    return new { success = false, message = "请选中要导入到备注里的文本框，不同页的文字请先用分隔符分开" };
                }

                // 获取所有幻灯片
                var slides = presentation.Slides;

                // 检查文本框是否有文字
                if (import_text[1].HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue ||
                    string.IsNullOrEmpty(import_text[1].TextFrame.TextRange.Text))
                {
                    InfoBox.ShowInfo("所选文本框中无文字");
                    return new { success = false, message = "所选文本框中无文字" };
                }

                // 获取分隔符
                string separator = payload["importContent"]?.ToString()?.Trim();
                if (string.IsNullOrEmpty(separator))
                {
                    InfoBox.ShowInfo("请输入分隔符");
                    return new { success = false, message = "请输入分隔符" };
                }

                // 获取起始页
                int startPage = 1; // 默认值
                // A missing or non-numeric startPage keeps the default of 1. Zero or a negative
                // value is passed on and reset to 1 in ImportRemarksCore, and a value past the
                // last slide is rejected there.
                if (int.TryParse(payload["startPage"]?.ToString(), out var inputStartPage))
                {
                    startPage = inputStartPage;
                }

                LogHelper.WriteLog($"导入备注起始页：第{startPage}页");

                // 获取文本内容
                string text = import_text[1].TextFrame.TextRange.Text;
                // Validation is repeated in the core method, which also handles the NoUi path.
                var result = ImportRemarksCore(slides, text, separator, startPage);
                InfoBox.ShowInfo(result.message);

                return new { success = result.success, message = result.message };
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("导入备注时发生错误: " + ex.Message);
                InfoBox.ShowInfo("导入备注时发生错误: " + ex.Message);
                return new { success = false, message = "导入备注时发生错误: " + ex.Message };
            }
        }

        /// <summary>
        /// Splits the text on the separator and writes part i, trimmed, to slide startPage + i,
        /// replacing any existing notes. Checks run in order: presentation, text, separator,
        /// separator present, start page range, and part count.
        /// </summary>
        private static (bool success, string message, int importedCount) ImportRemarksCore(Slides slides, string text, string separator, int startPage)
        {
            if (slides == null)
            {
                return (false, "没有活动的演示文稿。", 0);
            }

            if (string.IsNullOrEmpty(text))
            {
                return (false, "待导入文本不能为空。", 0);
            }

            if (string.IsNullOrEmpty(separator))
            {
                return (false, "请输入分隔符。", 0);
            }

            // At least one separator is required, so a single block of text is rejected rather
            // than written to one slide.
            if (!text.Contains(separator))
            {
                return (false, "找不到指定的分隔符。", 0);
            }

            if (startPage <= 0)
            {
                startPage = 1;
            }

            // StringSplitOptions.None keeps empty parts, so two separators in a row or a trailing
            // separator produce an empty part that clears that slide's notes.
            string[] noteParts = text.Split(new[] { separator }, StringSplitOptions.None);
            int separatorCount = noteParts.Length - 1;
            int totalSlides = slides.Count;
            if (startPage > totalSlides)
            {
                return (false, "起始页超出范围。", 0);
            }

            // The parts must fit from startPage to the last slide. For example, "a|b|c" split on
            // "|" with startPage 4 in a 10-slide deck gives 2 separators, 2 ≤ 6, and writes slides
            // 4 to 6; with startPage 9, 2 > 1 and it is rejected.
            if (separatorCount > (totalSlides - startPage))
            {
                return (false, "分隔符数 > 幻灯片页数。", 0);
            }

            int importedCount = 0;
            // The second condition also stops the loop at the last slide, so slides[startPage + i]
            // stays in range.
            for (int i = 0; i < noteParts.Length && (startPage + i) <= totalSlides; i++)
            {
                try
                {
                    var slide = slides[startPage + i];
                    var notesPage = slide.NotesPage;
                    if (notesPage.Shapes.Placeholders.Count >= 2)
                    {
                        var textFrame = notesPage.Shapes.Placeholders[2].TextFrame;
                        if (textFrame != null)
                        {
                            textFrame.TextRange.Text = noteParts[i].Trim();
                            importedCount++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed slide is logged and skipped, while the remaining parts still go to
                    // their own slides.
                    LogHelper.WriteLog($"导入第{startPage + i}页备注时发生错误: {ex.Message}");
                }
            }

            // Success is reported even when some slides failed; importedCount counts only the
            // notes that were written.
            return (true, $"备注导入成功，共导入 {importedCount} 页。", importedCount);
        }




        /// <summary>
        /// 补加备注
        /// </summary>
        /// <param name="payload">payload</param>
        /// <returns>操作结果</returns>
        private static async Task<object> AddRemarks(JObject payload)
        {
            // Reads the text and both flags from the payload, and treats missing flags as false. A
            // result of zero processed slides is still returned with success=true, with its own
            // message.
            try
            {
                var pptApp = PptHandler.Instance.pptApp;
                var selection = pptApp.ActiveWindow.Selection;

                if (selection.Type != PpSelectionType.ppSelectionSlides)
                {
                    InfoBox.ShowInfo("请先选中要粘贴备注的幻灯片页面");
                    return new { success = false, message = "请先选中要粘贴备注的幻灯片页面" };
                }

                // 获取补加内容
                string addText = payload["addContent"]?.ToString()?.Trim();
                if (string.IsNullOrEmpty(addText))
                {
                    InfoBox.ShowInfo("请输入要补加的备注内容");
                    return new { success = false, message = "请输入要补加的备注内容" };
                }

                bool keepOriginal = payload["keepOriginalRemarks"]?.ToObject<bool>() ?? false;
                bool addToStart = payload["addToParagraphStart"]?.ToObject<bool>() ?? false;
                int count = AddRemarksCore(selection.SlideRange, addText, keepOriginal, addToStart);
                InfoBox.ShowInfo(count <= 0 ? "未处理到任何幻灯片备注" : $"成功为 {count} 页补加备注");
                return new { success = true, message = count <= 0 ? "未处理到任何幻灯片备注" : $"成功为 {count} 页补加备注" };
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("补加备注时发生错误: " + ex.Message);
                InfoBox.ShowInfo("补加备注时发生错误: " + ex.Message);
                return new { success = false, message = "补加备注时发生错误: " + ex.Message };
            }
        }

        /// <summary>
        /// Writes addText into each slide's notes and returns how many slides were written. Slides
        /// with empty notes also count, because they receive addText alone.
        /// </summary>
        private static int AddRemarksCore(SlideRange slideRange, string addText, bool keepOriginal, bool addToStart)
        {
            if (slideRange == null || slideRange.Count <= 0)
            {
                return 0;
            }

            int processedCount = 0;
            for (int i = 1; i <= slideRange.Count; i++)
            {
                var slide = slideRange[i];
                try
                {
                    var notesPage = slide.NotesPage;
                    if (notesPage.Shapes.Placeholders.Count < 2)
                        continue;

                    var textFrame = notesPage.Shapes.Placeholders[2].TextFrame;
                    if (textFrame == null)
                        continue;

                    string existingText = textFrame.TextRange.Text;
                    string newText;
                    // Joining happens only when keepOriginal is set and notes exist; otherwise the
                    // notes are replaced and addToStart has no effect. For existing "X" and added
                    // "Y": keep plus start gives Y above X, keep alone gives X above Y, and no
                    // keep gives just Y.
                    if (keepOriginal && !string.IsNullOrEmpty(existingText))
                    {
                        if (addToStart)
                        {
                            newText = addText + Environment.NewLine + existingText;
                        }
                        else
                        {
                            newText = existingText + Environment.NewLine + addText;
                        }
                    }
                    else
                    {
                        newText = addText;
                    }

                    textFrame.TextRange.Text = newText;
                    processedCount++;
                }
                catch (Exception ex)
                {
                    // The per-slide catch logs the slide number and skips that slide, so it is not
                    // counted.
                    LogHelper.WriteLog($"补加第{slide.SlideNumber}页备注时发生错误: {ex.Message}");
                }
            }

            return processedCount;
        }

        /// <summary>
        /// 获取当前页数
        /// </summary>
        /// <returns>当前页数或错误信息</returns>
        private static object GetCurrentPage()
        {
            // Reads the slide shown in the active window's view. Any failure, such as a view with
            // no slide, comes back as success=false with the message instead of an exception.
            try
            {
                var pptApp = PptHandler.Instance.pptApp;
                var selectedSlide = (Slide)pptApp.ActiveWindow.View.Slide;

                return new { success = true, currentPage = selectedSlide.SlideNumber };
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("获取当前页数时发生错误: " + ex.Message);
                return new { success = false, message = "获取当前页数时发生错误: " + ex.Message };
            }
        }

        /// <summary>
        /// 获取所有幻灯片页数
        /// </summary>
        /// <returns>所有幻灯片页数或错误信息</returns>
        private static object GetAllSlides()
        {
            // Builds one dropdown option per slide, numbered from 1. value is a string, the same
            // form in which startPage is later parsed. An empty presentation gives an empty list
            // with success=true.
            try
            {
                var pptApp = PptHandler.Instance.pptApp;
                var presentation = pptApp.ActivePresentation;
                var slides = presentation.Slides;

                // 创建下拉选项列表
                var slideOptions = new List<object>();
                // Slide numbering in the labels follows the 1-based Slides index.
                for (int i = 1; i <= slides.Count; i++)
                {
                    slideOptions.Add(new
                    {
                        text = $"第{i}页",
                        value = i.ToString()
                    });
                }

                return new { success = true, slides = slideOptions };
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("获取所有幻灯片页数时发生错误: " + ex.Message);
                return new { success = false, message = "获取所有幻灯片页数时发生错误: " + ex.Message };
            }
        }

        /// <summary>
        /// 保存导入备注内容
        /// </summary>
        /// <param name="payload">payload</param>
        /// <returns>操作结果</returns>
        private static object SaveImportContent(JObject payload)
        {
            // Only logs the received content; nothing is stored, and success is returned whenever
            // reading the payload does not throw.
            try
            {
                string content = payload["content"]?.ToString();
                LogHelper.WriteLog($"保存导入内容: {content}");
                return new { success = true, message = "导入内容保存成功" };
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("保存导入内容时发生错误: " + ex.Message);
                return new { success = false, message = "保存导入内容时发生错误: " + ex.Message };
            }
        }
    }
}
