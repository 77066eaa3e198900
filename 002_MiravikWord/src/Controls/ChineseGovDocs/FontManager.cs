/*
 * Backs a font-conversion task pane and a set of quick formatting commands for the active Word
 * document. ShowFontConversion opens a WebView pane whose handler maps each action string from the
 * page to a method here. Those methods run their Word work through WordStaHandler and pick a
 * working range: the selection, the current paragraph or the whole document. They check
 * protection, save ScreenUpdating and open a custom undo record, change fonts, then restore both
 * in finally. Font renaming goes through FontSwitch (formatted Find/Replace on the East Asian
 * slot, then the Western slot, then a per-character scan), digit and letter changes through the
 * wildcard Find in FontSwitchByPattern, and results return as JSON objects with success and
 * message fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Model;
using Miravik.Word.Common;
using Miravik.Mix;
using System.Drawing;
using Miravik.Mix.Controls;
using Application = Microsoft.Office.Interop.Word.Application;
using Task = System.Threading.Tasks.Task;
using System.IO;
using Microsoft.Vbe.Interop;
using System.Runtime.InteropServices;
using Miravik.Mix.Common;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    public partial class FontManager
    {
        // COM异常错误码常量
        private const int HR_TYPE_E_CANTLOADLIBRARY = unchecked((int)0x80029C4A); // 类型库加载失败

        /// <summary>
        /// 显示字体转换任务窗格。
        /// </summary>
        public static void ShowFontConversion()
        {
            // 显示Web界面的任务窗格
            WindowTask.Show(
                "字体转换",
                () =>
                {
                    // The pane content comes from this factory lambda, so a new WebViewUserControl
                    // with its own handlers is built each time WindowTask invokes it.
                    return FontConversionUserControl();
                },
                TaskPaneSizeType.NarrowPane,
                Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight,
                Microsoft.Office.Core.MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                0,
                false
            );
        }

        /// <summary>
        /// Wraps WordOperators.GetAvailableFonts in a JSON result; the work itself is synchronous
        /// and Task.FromResult only adapts it to the awaitable handler. On any exception the error
        /// is logged and an object with success=false, the exception message and an empty fonts
        /// array is returned, so the caller always receives a fonts field.
        /// </summary>
        private static async Task<JToken> HandleGetAvailableFonts()
        {
            try
            {
                // 获取字体列表
                var fonts = WordOperators.GetAvailableFonts();
                // Serialises to {success:true, fonts:[...]}; the GetAvailableFonts branch of the
                // dispatcher reads success to decide whether to show an error box.
                return await Task.FromResult(JToken.FromObject(new { success = true, fonts = fonts }));
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取可用字体列表失败", ex);
                // 返回空列表，让前端使用默认字体
                return await Task.FromResult(JToken.FromObject(new { success = false, message = ex.Message, fonts = new string[0] }));
            }
        }
        /// <summary>
        /// Builds the WebView control for ReplaceFont.html under MiravikInfo.CurrentPath/WordHtml
        /// and registers one dispatcher for requests from the page. When the page is ready it
        /// pushes the saved common conversions, then shows the control and attaches a close
        /// callback. Each dispatcher branch returns a JToken that goes back through RegisterHandler
        /// for the request's id.
        /// </summary>
        private static UserControl FontConversionUserControl()
        {
            // 获取HTML文件路径
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "WordHtml", "ReplaceFont.html");

            // htmlPath is only combined here; whether the file exists is not checked before the
            // control is created.
            WebViewUserControl form = new WebViewUserControl(htmlPath);

            // 注册处理函数
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    // Dispatches on the exact action name sent by the page; the switch compares
                    // strings case-sensitively, so any other spelling falls to the default branch.
                    switch (action)
                    {
                        case "GetCommonConversionFonts":
                            LogHelper.Info("获取常用字体列表");
                            try
                            {
                                // A failure to load the saved list is shown to the user and
                                // answered with an empty commonFonts array, instead of reaching
                                // the outer catch.
                                var commonFonts = WordOperators.LoadCommonConversionFontsFromSettings();
                                return JToken.FromObject(new { success = true, commonFonts = commonFonts });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error("获取常用字体列表失败", ex);
                                InfoBox.ShowError($"加载常用字体配置失败: {ex.Message}");
                                return JToken.FromObject(new { success = false, message = ex.Message, commonFonts = new object[0] });
                            }

                        case "GetAvailableFonts":
                            {
                                LogHelper.Info("获取可用字体列表");
                                var fontResult = await HandleGetAvailableFonts();
                                // Only an explicit success=false opens the error box; the failure
                                // object itself is still returned to the page unchanged.
                                if (fontResult?["success"] is JToken fontOk && !fontOk.Value<bool>())
                                {
                                    InfoBox.ShowError(fontResult?["message"]?.ToString() ?? "加载字体列表失败");
                                }
                                return fontResult;
                            }

                        case "GetSelectedFont":
                            LogHelper.Info("获取当前选中内容的字体");
                            // 无选区时由后端自动使用当前段落范围
                            return GetSelectedFont();

                        case "ConvertFont":
                            LogHelper.Info("执行常用字体转换");
                            // 检查payload中是否有ID
                            if (string.IsNullOrEmpty(payload["conversionId"]?.ToString()))
                            {
                                // Requests without a conversionId are rejected before ConvertFont
                                // runs. A null payload makes the indexer throw, which the outer
                                // catch turns into a failure reply.
                                InfoBox.ShowError("字体配置错误：缺少ID标识");
                                return JToken.FromObject(new { success = false, message = "字体配置错误：缺少ID标识" });
                            }
                            return ConvertFont(payload);

                        case "ExecuteCustomFontConversion":
                            LogHelper.Info("执行指定字体转换");
                            return ExecuteCustomFontConversion(payload);

                        case "ExecuteTypeFontConversion":
                            LogHelper.Info("执行按类型更改字体");
                            return ExecuteTypeFontConversion(payload);

                        case "ResetCommonFonts":
                            LogHelper.Info("重置常用字体");
                            return ResetCommonFonts();

                        default:
                            LogHelper.Warning($"未知操作: {action}");
                            // Unknown actions are thrown rather than returned, so the shared catch
                            // below writes the log entry and builds the failure reply.
                            throw new Exception($"未知操作: {action}");
                    }
                }
                catch (Exception ex)
                {
                    // Every exception that escapes a branch ends here as {success:false, message};
                    // no dialog is shown at this level, only the branches that catch for
                    // themselves show one.
                    LogHelper.Error($"处理操作 {action} 时发生错误: {ex.Message}");
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            // Runs when the WebView reports ready; the common conversions are read from settings
            // again at that point, so the page starts with what is currently saved.
            form.AddOnReadyActionAsync(async web =>
            {
                // 初始化字体转换界面
                var commonFonts = WordOperators.LoadCommonConversionFontsFromSettings();
                form.SendSafeMessage("InitializeWithDocument", new
                {
                    message = "字体转换界面初始化完成",
                    commonFonts = commonFonts
                });

                LogHelper.Info("字体转换界面初始化完成");
            });

            // The control is shown before the closing callback is attached; on close the callback
            // asks the WebView to stop media and logs the event.
            form.Show();
            form.SetOnClosingCallback(webview =>
            {
                webview.StopAllMediaAsync();
                LogHelper.Info("字体转换界面已关闭");
            });
            return form;
        }


        /// <summary>
        /// 是否存在可处理的选区（当前等价于存在真实选区）。
        /// </summary>
        private static bool HasProcessableSelection(Microsoft.Office.Interop.Word.Selection selection)
        {
            // Gives the same answer as ProbeHasRealSelection for every input, so a caller that has
            // passed that probe always passes this check too.
            if (!ProbeHasRealSelection(selection)) return false;
            return true;
        }

        /// <summary>
        /// 判断当前 Selection 是否为"真实选区"（Range.Start != Range.End）。
        /// </summary>
        private static bool ProbeHasRealSelection(Microsoft.Office.Interop.Word.Selection selection)
        {
            // A collapsed insertion point has Start == End, e.g. Start=42, End=42, and counts as
            // no selection; a null selection or a null range also give false.
            if (selection == null) return false;
            var sr = selection.Range;
            if (sr == null) return false;
            return sr.Start != sr.End;
        }

        /// <summary>
        /// 获取选区的内容范围。
        /// 将范围尾部的段落标记裁剪掉，使替换操作不会误动段落结尾的回车符；裁剪后为空则返回 null。
        /// </summary>
        private static Microsoft.Office.Interop.Word.Range GetSelectionContentRange(Microsoft.Office.Interop.Word.Selection selection)
        {
            // A collapsed or inverted selection yields null at once, before any range is created.
            if (selection == null || selection.End <= selection.Start) return null;
            // Works on a Duplicate so trimming the end never moves the user's visible selection.
            // Example: a selection "abc\r" spanning 10..14 becomes 10..13; a selection of only the
            // paragraph mark, 20..21, shrinks to 20..20 and yields null.
            var range = selection.Range.Duplicate;
            try
            {
                string text = range.Text;
                if (!string.IsNullOrEmpty(text) && text.EndsWith("\r") && range.End > range.Start)
                {
                    // Only the final character is dropped, so a selection ending in two paragraph
                    // marks still contains the first of them.
                    range.End = range.End - 1;
                }
            }
            catch { /* Text 不可读取时保持原范围 */ }
            // Also reached when Text could not be read; then the untrimmed duplicate is checked
            // and returned.
            if (range.End <= range.Start) return null;
            return range;
        }

        /// <summary>
        /// 执行指定字体转换（不保存）。
        /// </summary>
        public static Task<JToken> ExecuteCustomFontConversionNoSaveAsync(string sourceFont, string targetFont, bool onlySelection = true)
        {
            // Public entry point that runs the whole conversion through
            // WordStaHandler.InvokeOnSTAAsync; unlike the pane handler it shows no dialog and
            // leaves all reporting to the caller through the returned JToken.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ExecuteCustomFontConversionCore(sourceFont, targetFont, onlySelection);
            });
        }

        /// <summary>
        /// Validates in a fixed order (application, active document, selection, font names, target
        /// installed, protection) and returns a failure object at the first problem without
        /// touching the document. Only after the working range is settled does it save
        /// ScreenUpdating and open the undo record, so none of the early returns can leave a record
        /// open; the finally block then restores both whatever FontSwitch does.
        /// </summary>
        private static JToken ExecuteCustomFontConversionCore(string sourceFont, string targetFont, bool onlySelection)
        {
            dynamic app = WordStaHandler.Instance.GetApplication();
            if (app == null)
                return JToken.FromObject(new { success = false, message = "Word 应用程序或文档未初始化" });

            // ActiveDocument throws when no document is open, so the exception becomes null and is
            // reported the same way as a missing application.
            dynamic doc; try { doc = app.ActiveDocument; } catch { doc = null; }
            if (doc == null) return JToken.FromObject(new { success = false, message = "Word 应用程序或文档未初始化" });

            Microsoft.Office.Interop.Word.Selection selWin = (Microsoft.Office.Interop.Word.Selection)app.Selection;
            if (selWin == null) return JToken.FromObject(new { success = false, message = "未检测到活动 Word 选区。" });

            if (string.IsNullOrWhiteSpace(sourceFont) || string.IsNullOrWhiteSpace(targetFont))
                return JToken.FromObject(new { success = false, message = "源字体和目标字体不能为空" });

            // 验证目标字体是否已安装（避免无效字体名替换后不可用）
            try
            {
                var availableFonts = WordOperators.GetAvailableFonts() ?? new System.Collections.Generic.List<string>();
                // The target must match an entry of the installed-font list through Contains; if
                // GetAvailableFonts returns null the list is empty and every target is refused.
                if (!availableFonts.Contains(targetFont))
                    return JToken.FromObject(new { success = false, message = $"未找到目标字体：{targetFont}，请先安装该字体后再执行转换。" });
            }
            catch (Exception fontEx)
            {
                return JToken.FromObject(new { success = false, message = $"获取字体列表失败：{fontEx.Message}" });
            }

            // 受保护文档无法修改字体，提前返回友好提示（ProtectionType: -1 表示 wdNoProtection）
            WdProtectionType? protectionType = null;
            // The dynamic value is cast through int; if reading it throws, protectionType stays
            // null, the check is skipped and the conversion goes ahead as if the document were
            // unprotected.
            try { protectionType = (WdProtectionType)(int)doc.ProtectionType; } catch { }
            if (protectionType.HasValue && (int)protectionType.Value != -1)
                return JToken.FromObject(new { success = false, message = "文档受保护，无法更改字体。" });

            bool recordingStarted = false;
            bool screenUpdatingOriginal = true;
            Microsoft.Office.Interop.Word.Range workingRange = null;

            // 确定替换范围：
            // 1. onlySelection=true 时仅使用当前选区内容范围；无有效选区不执行。
            // 2. onlySelection=false 时使用整篇文档正文。
            if (onlySelection)
            {
                // With onlySelection=true there is no fallback to the current paragraph here,
                // unlike the pane's ConvertFont path.
                var hasSel = ProbeHasRealSelection(selWin);
                if (!hasSel)
                {
                    // 选区为空：不执行替换，明确提示
                    return JToken.FromObject(new { success = false, message = "请先选中要处理的文本范围（选区为空，不执行转换）。" });
                }

                if (!HasProcessableSelection(selWin))
                {
                    return JToken.FromObject(new { success = false, message = "选区无有效文本内容（去空后为空），不执行转换。" });
                }

                // 使用选区内容范围（已排除尾部段落标记）
                workingRange = GetSelectionContentRange(selWin);
                // Null here means the selection held only its trailing paragraph mark.
                if (workingRange == null)
                    return JToken.FromObject(new { success = false, message = "选区无可处理的文本内容。" });
            }
            else
            {
                // 取全文范围，失败时回退到 WholeStory
                try
                {
                    // doc.Content covers the main text story; if reading it throws, WholeStory is
                    // used instead, which also moves the user's visible selection to the whole
                    // story.
                    workingRange = doc.Content;
                }
                catch
                {
                    selWin.WholeStory();
                    workingRange = selWin.Range;
                }
            }

            try
            {
                // 禁用屏幕更新以提高替换速度
                try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }

                // 范围确定后再启用自定义撤销记录
                recordingStarted = TryStartCustomRecord(app, "指定字体转换: " + sourceFont + " → " + targetFont);

                // Switched off only after the original value was captured above, so finally can
                // put back whatever setting the user had.
                try { app.ScreenUpdating = false; } catch { }

                // 执行字体转换
                if (FontSwitch(sourceFont, targetFont, workingRange))
                {
                    var message = $"字体转换完成: {sourceFont} → {targetFont}";
                    return JToken.FromObject(new { success = true, message });
                }
                else
                {
                    // False from FontSwitch means none of its three passes found text in
                    // sourceFont; this is reported as a failure even though nothing threw.
                    var message = $"指定范围内未找到字体 {sourceFont}（未执行替换）。";
                    return JToken.FromObject(new { success = false, message });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"指定字体转换失败: {ex.Message}");
                // FontSwitch rethrows COM errors, which land here and are turned into a readable
                // message by ComInteropErrorHelper.
                return JToken.FromObject(new { success = false, message = $"字体转换失败: {Miravik.Mix.Common.ComInteropErrorHelper.ToFriendlyMessage(ex)}" });
            }
            finally
            {
                try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                // The record is closed only if StartCustomRecord succeeded, so while recording
                // works every change from this call forms a single undo step.
                if (recordingStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 执行按类型更改字体转换（不保存）。先更改数字字体，再更改字母字体，任一失败即返回其结果。
        /// numberFont: 数字字体（可为空）；letterFont: 字母字体（可为空）。
        /// </summary>
        public static Task<JToken> ExecuteTypeFontConversionNoSaveAsync(
            string numberFont = null, string letterFont = null, bool onlySelection = true)
        {
            // Runs both type changes inside one STA call. Each Core method opens and closes its
            // own undo record, so digit and letter changes become two undo steps; if the letter
            // step fails, the digit changes already made stay in place and only the letter failure
            // is returned. Example: numberFont="Arial", letterFont="" changes digits only and then
            // reports overall success.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                if (string.IsNullOrWhiteSpace(numberFont) && string.IsNullOrWhiteSpace(letterFont))
                    return JToken.FromObject(new { success = false, message = "请至少指定数字字体或字母字体。" });

                if (!string.IsNullOrWhiteSpace(numberFont))
                {
                    var result = ExecuteNumberFontConversionCore(numberFont, onlySelection);
                    // Only an explicit success=false stops the sequence here; a result without a
                    // success field lets it continue to the letter step.
                    if (result?["success"] is JToken ok && !ok.Value<bool>())
                        return result;
                }
                if (!string.IsNullOrWhiteSpace(letterFont))
                {
                    var result = ExecuteLetterFontConversionCore(letterFont, onlySelection);
                    if (result?["success"] is JToken ok2 && !ok2.Value<bool>())
                        return result;
                }
                return JToken.FromObject(new { success = true, message = "按类型更改字体已成功应用。" });
            });
        }

        /// <summary>数字字体更改（不保存），使用通配符 [0-9] 统一替换。</summary>
        public static Task<JToken> ExecuteNumberFontConversionNoSaveAsync(string numberFont, bool onlySelection = true)
        {
            // Thin STA wrapper; validation, protection, range choice and undo handling all live in
            // ExecuteNumberFontConversionCore.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ExecuteNumberFontConversionCore(numberFont, onlySelection);
            });
        }

        /// <summary>字母字体更改（不保存），使用通配符 [A-Za-z] 统一替换。</summary>
        public static Task<JToken> ExecuteLetterFontConversionNoSaveAsync(string letterFont, bool onlySelection = true)
        {
            // Thin STA wrapper around ExecuteLetterFontConversionCore, with the same split of work
            // as the digit variant.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ExecuteLetterFontConversionCore(letterFont, onlySelection);
            });
        }

        /// <summary>
        /// 数字字体更改核心实现：确定范围后开启自定义撤销记录并执行替换。
        /// </summary>
        private static JToken ExecuteNumberFontConversionCore(string numberFont, bool onlySelection)
        {
            // Same validation order and range rules as ExecuteCustomFontConversionCore, with the
            // installed-font check applied to numberFont; with onlySelection=true a missing or
            // mark-only selection is refused rather than widened to a paragraph.
            if (string.IsNullOrWhiteSpace(numberFont))
                return JToken.FromObject(new { success = false, message = "请指定数字字体。" });

            dynamic app = WordStaHandler.Instance.GetApplication();
            if (app == null)
                return JToken.FromObject(new { success = false, message = "Word 应用程序或文档未初始化" });

            dynamic doc; try { doc = app.ActiveDocument; } catch { doc = null; }
            if (doc == null) return JToken.FromObject(new { success = false, message = "Word 应用程序或文档未初始化" });

            Microsoft.Office.Interop.Word.Selection selWin = (Microsoft.Office.Interop.Word.Selection)app.Selection;
            if (selWin == null) return JToken.FromObject(new { success = false, message = "未检测到活动 Word 选区。" });

            // 验证目标字体是否已安装（避免无效字体名替换后不可用）
            try
            {
                var availableFonts = WordOperators.GetAvailableFonts() ?? new System.Collections.Generic.List<string>();
                if (!availableFonts.Contains(numberFont))
                    return JToken.FromObject(new { success = false, message = $"未找到数字字体：{numberFont}，请先安装该字体后再执行。" });
            }
            catch (Exception fontEx)
            {
                return JToken.FromObject(new { success = false, message = $"获取字体列表失败：{fontEx.Message}" });
            }

            WdProtectionType? protectionType = null;
            try { protectionType = (WdProtectionType)(int)doc.ProtectionType; } catch { }
            if (protectionType.HasValue && (int)protectionType.Value != -1)
                return JToken.FromObject(new { success = false, message = "文档受保护，无法更改字体。" });

            bool recordingStarted = false;
            bool screenUpdatingOriginal = true;
            Microsoft.Office.Interop.Word.Range workingRange = null;

            // 确定替换范围：onlySelection=true 仅使用当前选区(无有效选区不执行)；false 整篇文档。
            if (onlySelection)
            {
                if (!ProbeHasRealSelection(selWin))
                    return JToken.FromObject(new { success = false, message = "请先选中要处理的文本范围（选区为空，不执行）。" });

                if (!HasProcessableSelection(selWin))
                    return JToken.FromObject(new { success = false, message = "选区无有效文本内容（去空后为空），不执行。" });

                workingRange = GetSelectionContentRange(selWin);
                if (workingRange == null)
                    return JToken.FromObject(new { success = false, message = "选区无可处理的文本内容。" });
            }
            else
            {
                try { workingRange = doc.Content; }
                catch { selWin.WholeStory(); workingRange = selWin.Range; }
            }

            try
            {
                try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }
                // Recording starts after the range is settled, so none of the early returns above
                // need to close it.
                recordingStarted = TryStartCustomRecord(app, "数字字体更改");
                try { app.ScreenUpdating = false; } catch { }

                // In wildcard mode [0-9] matches one ASCII digit at a time. The boolean result is
                // not inspected, so a range that contains no digits still reports success below.
                FontSwitchByPattern(@"[0-9]", numberFont, "数字字体更改", workingRange);
                return JToken.FromObject(new { success = true, message = "数字字体更改已成功应用。" });
            }
            catch (Exception ex)
            {
                LogHelper.Error("数字字体更改失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "数字字体更改失败: " + Miravik.Mix.Common.ComInteropErrorHelper.ToFriendlyMessage(ex) });
            }
            finally
            {
                try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                if (recordingStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
            }
        }

        /// <summary>字母字体更改核心实现：与数字字体更改对称,见 ExecuteNumberFontConversionCore。</summary>
        private static JToken ExecuteLetterFontConversionCore(string letterFont, bool onlySelection)
        {
            // Mirrors the digit Core step for step; only the messages, the undo record name and
            // the [A-Za-z] pattern differ.
            if (string.IsNullOrWhiteSpace(letterFont))
                return JToken.FromObject(new { success = false, message = "请指定字母字体。" });

            dynamic app = WordStaHandler.Instance.GetApplication();
            if (app == null)
                return JToken.FromObject(new { success = false, message = "Word 应用程序或文档未初始化" });

            dynamic doc; try { doc = app.ActiveDocument; } catch { doc = null; }
            if (doc == null) return JToken.FromObject(new { success = false, message = "Word 应用程序或文档未初始化" });

            Microsoft.Office.Interop.Word.Selection selWin = (Microsoft.Office.Interop.Word.Selection)app.Selection;
            if (selWin == null) return JToken.FromObject(new { success = false, message = "未检测到活动 Word 选区。" });

            // 验证目标字体是否已安装（避免无效字体名替换后不可用）
            try
            {
                var availableFonts = WordOperators.GetAvailableFonts() ?? new System.Collections.Generic.List<string>();
                if (!availableFonts.Contains(letterFont))
                    return JToken.FromObject(new { success = false, message = $"未找到字母字体：{letterFont}，请先安装该字体后再执行。" });
            }
            catch (Exception fontEx)
            {
                return JToken.FromObject(new { success = false, message = $"获取字体列表失败：{fontEx.Message}" });
            }

            WdProtectionType? protectionType = null;
            try { protectionType = (WdProtectionType)(int)doc.ProtectionType; } catch { }
            if (protectionType.HasValue && (int)protectionType.Value != -1)
                return JToken.FromObject(new { success = false, message = "文档受保护，无法更改字体。" });

            bool recordingStarted = false;
            bool screenUpdatingOriginal = true;
            Microsoft.Office.Interop.Word.Range workingRange = null;

            if (onlySelection)
            {
                if (!ProbeHasRealSelection(selWin))
                    return JToken.FromObject(new { success = false, message = "请先选中要处理的文本范围（选区为空，不执行）。" });

                if (!HasProcessableSelection(selWin))
                    return JToken.FromObject(new { success = false, message = "选区无有效文本内容（去空后为空），不执行。" });

                workingRange = GetSelectionContentRange(selWin);
                if (workingRange == null)
                    return JToken.FromObject(new { success = false, message = "选区无可处理的文本内容。" });
            }
            else
            {
                try { workingRange = doc.Content; }
                catch { selWin.WholeStory(); workingRange = selWin.Range; }
            }

            try
            {
                try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }
                recordingStarted = TryStartCustomRecord(app, "字母字体更改");
                try { app.ScreenUpdating = false; } catch { }

                // Only Replacement.Font.Name is set, and the class covers only A–Z and a–z, so
                // accented letters and every other character keep their current font.
                FontSwitchByPattern(@"[A-Za-z]", letterFont, "字母字体更改", workingRange);
                return JToken.FromObject(new { success = true, message = "字母字体更改已成功应用。" });
            }
            catch (Exception ex)
            {
                LogHelper.Error("字母字体更改失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "字母字体更改失败: " + Miravik.Mix.Common.ComInteropErrorHelper.ToFriendlyMessage(ex) });
            }
            finally
            {
                try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                if (recordingStarted)
                {
                    try { app.UndoRecord.EndCustomRecord(); } catch { }
                }
            }
        }

        /// <summary>
        /// 转换字体。返回 JToken，含 success、message，供调用方判断是否替换成功。
        /// </summary>
        private static JToken ConvertFont(JToken payload)
        {
            // Pane handler for the common conversions. A real selection is used regardless of
            // onlySelection; without one, onlySelection=true narrows to the current paragraph and
            // false widens to the whole document. The STA work is handed to
            // RetryOnComColdStartFailure together with 3 and 250, and the resulting JToken is
            // shown as an info or error box and returned unchanged.
            try
            {
                // 从前端获取要转换的字体
                string sourceFont = payload["sourceFont"]?.ToString();
                string targetFont = payload["targetFont"]?.ToString();
                // A missing onlySelection means false; a value that cannot be converted to bool
                // throws and is reported by the outer catch.
                bool onlySelection = payload["onlySelection"] != null && (bool)payload["onlySelection"];

                if (string.IsNullOrEmpty(sourceFont) || string.IsNullOrEmpty(targetFont))
                {
                    return JToken.FromObject(new { success = false, message = "源字体和目标字体不能为空" });
                }

                // COM 冷启动失败时重试执行字体转换
                JToken responseObj = RetryOnComColdStartFailure(() =>
                {
                    JToken output = WordStaHandler.Instance.InvokeOnSTA(() =>
                    {
                        dynamic app = WordStaHandler.Instance.GetApplication();
                        if (app == null)
                        {
                            // A missing application or document is thrown rather than returned, so
                            // it leaves the STA delegate as an exception instead of a failure
                            // object.
                            throw new InvalidOperationException("Word应用程序或文档未初始化");
                        }

                        dynamic doc; try { doc = app.ActiveDocument; } catch { doc = null; }
                        if (doc == null) { throw new InvalidOperationException("Word应用程序或文档未初始化"); }

                        // 获取选区失败时包装原始异常并向上抛出，便于定位 COM 抛出点
                        Microsoft.Office.Interop.Word.Selection selWin;
                        try { selWin = (Microsoft.Office.Interop.Word.Selection)app.Selection; }
                        catch (Exception diagEx) { throw new InvalidOperationException("[诊断:Selection强转] " + diagEx.Message, diagEx); }
                        // 检测文档是否受保护(受保护文档无法进行字体修改操作)
                        WdProtectionType? protectionType = null;
                        try { protectionType = (WdProtectionType)(int)doc.ProtectionType; } catch { }
                        if (protectionType.HasValue && (int)protectionType.Value != -1)
                        {
                            // Protected documents return before ScreenUpdating or the undo record
                            // are touched, so the try/finally below is never entered for them.
                            return JToken.FromObject(new { success = false, message = "文档受保护，无法更改字体。", didDetectionUsage = false });
                        }

                        bool screenUpdatingOriginal = true;
                        bool customRecordingStarted = false;
                        try
                        {
                            try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }

                            try
                            {
                                // The record is opened before the range is chosen; the finally
                                // below still closes it when a range lookup returns early.
                                app.UndoRecord.StartCustomRecord("字体转换: " + sourceFont + " → " + targetFont);
                                customRecordingStarted = true;
                            }
                            catch { }

                            try { app.ScreenUpdating = false; } catch { }

                            Microsoft.Office.Interop.Word.Range range = null;
                            var selRange = selWin.Range;
                            // Same test as ProbeHasRealSelection; selRange is also read for the
                            // diagnostic string.
                            var hasRealSelection = selRange != null && selRange.Start != selRange.End;
                            // diagInfo is appended to both result messages; a caret at 120 with
                            // the paragraph option on gives
                            // "[诊断:selStart=120,selEnd=120,hasReal=False,onlySel=True]".
                            string diagInfo = string.Format("[诊断:selStart={0},selEnd={1},hasReal={2},onlySel={3}]",
                                selRange?.Start, selRange?.End, hasRealSelection, onlySelection);

                            // 有真实选区时使用选区内容范围；否则根据开关选择当前段落/全文范围
                            if (hasRealSelection)
                            {
                                range = GetSelectionContentRange(selWin);
                                if (range == null)
                                    return JToken.FromObject(new { success = false, message = "选区无可处理的文本内容。" });
                                LogHelper.Info("使用选区范围进行字体转换");
                            }
                            else if (onlySelection)
                            {
                                // With no selection and onlySelection on, the paragraph list from
                                // WordOperators.GetTargetParagraphs decides the range; a null or
                                // empty list returns a failure before any font change.
                                var targetParagraphs = WordOperators.GetTargetParagraphs(selWin);
                                if (targetParagraphs == null || targetParagraphs.Count == 0)
                                    return JToken.FromObject(new { success = false, message = "无法确定处理范围" });
                                range = targetParagraphs[1].Range.Duplicate;
                                // Shortens the duplicate by one character to leave the paragraph
                                // mark out, e.g. 300..351 becomes 300..350; a range that is
                                // already empty is left unchanged.
                                if (range.End > range.Start) range.End -= 1;
                                LogHelper.Info("使用当前段落范围进行字体转换");
                            }
                            else
                            {
                                try { range = doc.Content; }
                                catch { selWin.WholeStory(); range = selWin.Range; }
                                LogHelper.Info("使用全文范围进行字体转换");
                            }

                            // FontSwitch rethrows its errors, so they leave this delegate as
                            // exceptions rather than as failure objects.
                            if (FontSwitch(sourceFont, targetFont, range))
                            {
                                return JToken.FromObject(new { success = true, message = $"字体转换完成: {sourceFont} → {targetFont} {diagInfo}" });
                            }
                            return JToken.FromObject(new { success = false, message = $"指定范围内未找到字体 {sourceFont} {diagInfo}" });
                        }
                        finally
                        {
                            try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                            if (customRecordingStarted)
                            {
                                try { app.UndoRecord.EndCustomRecord(); } catch { }
                            }
                        }
                    });
                    return output;
                }, 3, 250);

                // 从响应对象中提取成功状态和消息，用于显示
                var success = (responseObj?["success"]?.Value<bool>()) == true;
                var message = responseObj?["message"]?.ToString();

                // 显示转换结果提示信息
                if (success)
                {
                    InfoBox.ShowInfo(message ?? "字体转换完成");
                }
                else
                {
                    InfoBox.ShowError(message ?? "字体转换失败");
                }

                // 返回转换结果对象（含 success、message）
                return responseObj;
            }
            catch (Exception ex)
            {
                // Exceptions that get past the STA work and the retry wrapper are logged, shown
                // with a friendly message and returned as success=false.
                LogHelper.Error($"字体转换失败: {ex.Message}");
                var friendlyMessage = Miravik.Mix.Common.ComInteropErrorHelper.ToFriendlyMessage(ex);

                // 显示错误提示
                InfoBox.ShowError($"字体转换失败：{friendlyMessage}");
                return JToken.FromObject(new { success = false, message = friendlyMessage });
            }
        }

        private static JToken ExecuteCustomFontConversion(JToken payload)
        {
            // Pane handler for a user-chosen pair. The range rules match ConvertFont, but the STA
            // call runs once, with no retry wrapper. Apart from the special source name below,
            // each attempt adds the pair to the saved common conversions whether or not anything
            // was replaced, and didDetectionUsage in the reply is true only when that list grew.
            try
            {
                string sourceFont = payload["sourceFont"]?.ToString();
                string targetFont = payload["targetFont"]?.ToString();
                bool onlySelection = payload["onlySelection"] != null && (bool)payload["onlySelection"];

                if (string.IsNullOrEmpty(sourceFont) || string.IsNullOrEmpty(targetFont))
                {
                    return JToken.FromObject(new { success = false, message = "源字体和目标字体不能为空" });
                }

                // 在STA线程中整体执行替换流程(开启/关闭自定义撤销记录均保留在线程上下文)
                var result = JToken.FromObject(WordStaHandler.Instance.InvokeOnSTA(() =>
                {
                    dynamic app = WordStaHandler.Instance.GetApplication();
                    if (app == null)
                    {
                        throw new InvalidOperationException("Word应用程序或文档未初始化");
                    }
                    dynamic doc; try { doc = app.ActiveDocument; } catch { doc = null; }
                    if (doc == null) { throw new InvalidOperationException("Word应用程序或文档未初始化"); }

                    Microsoft.Office.Interop.Word.Selection selWin = (Microsoft.Office.Interop.Word.Selection)app.Selection;
                    // 检测文档是否受保护(受保护文档无法进行字体修改操作)
                    WdProtectionType? protectionType = null;
                    try { protectionType = (WdProtectionType)(int)doc.ProtectionType; } catch { }
                    if (protectionType.HasValue && (int)protectionType.Value != -1)
                    {
                        return JToken.FromObject(new { success = false, message = "文档受保护，无法更改字体。", didDetectionUsage = false });
                    }
                    bool screenUpdatingOriginal = true;
                    bool customRecordingStarted = false;
                    try
                    {
                        try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }
                        try
                        {
                            // Opened before the range is chosen; early returns inside the range
                            // logic still pass through the finally that closes it.
                            app.UndoRecord.StartCustomRecord("指定字体转换: " + sourceFont + " → " + targetFont);
                            customRecordingStarted = true;
                        }
                        catch { }

                        try { app.ScreenUpdating = false; } catch { }

                        Microsoft.Office.Interop.Word.Range range = null;

                        // 有真实选区时使用选区内容范围；否则根据开关选择当前段落/全文范围
                        if (ProbeHasRealSelection(selWin))
                        {
                            range = GetSelectionContentRange(selWin);
                            if (range == null)
                            {
                                return JToken.FromObject(new { success = false, message = "选区无可处理的文本内容。" });
                            }
                            LogHelper.Info("使用选区范围进行字体转换");
                        }
                        else if (onlySelection)
                        {
                            var targetParagraphs = WordOperators.GetTargetParagraphs(selWin);
                            if (targetParagraphs == null || targetParagraphs.Count == 0)
                            {
                                return JToken.FromObject(new { success = false, message = "无法确定处理范围" });
                            }

                            // 取第一个段落的范围，但需要排除段落标记
                            range = targetParagraphs[1].Range.Duplicate;
                            if (range.End > range.Start)
                            {
                                range.End -= 1; // 排除段落标记
                            }
                            LogHelper.Info("使用当前段落范围进行字体转换");
                        }
                        else
                        {
                            // 用 doc.Content 获取文档全范围，失败时回退使用 WholeStory
                            try { range = doc.Content; }
                            catch { selWin.WholeStory(); range = selWin.Range; }
                            LogHelper.Info("使用全文范围进行字体转换");
                        }

                        // 执行字体转换
                        bool addedConversion = false;
                        bool isSuccess;
                        // For this one source name the requested targetFont is ignored: FontSwitch
                        // runs twice, first toward the _GBK name and then toward the 简体 name, and
                        // success means either call replaced something. This branch adds nothing
                        // to the common list.
                        if (sourceFont == "方正小标宋")
                        {
                            bool okGBK = FontSwitch(sourceFont, "方正小标宋_GBK", range);
                            bool okSimp = FontSwitch(sourceFont, "方正小标宋简体", range);
                            isSuccess = okGBK || okSimp;
                            if (isSuccess)
                            {
                                LogHelper.Info("方正小标宋已转换为: 方正小标宋_GBK 和 方正小标宋简体");
                            }
                        }
                        else
                        {
                            isSuccess = FontSwitch(sourceFont, targetFont, range);

                            // 新增常用字体(持久化到设置文件供前端读取)
                            var (commonFonts, added) = WordOperators.AddCommonConversionFont(sourceFont, targetFont);
                            // AddCommonConversionFont returns the updated list and whether the
                            // pair was new; only the flag is used, to set didDetectionUsage, and
                            // it is evaluated even when isSuccess is false.
                            if (added)
                            {
                                LogHelper.Info($"已将新字体转换添加到常用字体: {sourceFont} → {targetFont}");
                                addedConversion = true;
                            }
                            else
                            {
                                LogHelper.Info($"字体转换已存在: {sourceFont} → {targetFont}");
                            }
                        }

                        var message = isSuccess ? $"字体转换完成: {sourceFont} → {targetFont}" : $"指定范围内未找到字体 {sourceFont}";
                        // didDetectionUsage stays false for the special font branch and for pairs
                        // already in the list.
                        return JToken.FromObject(new { success = isSuccess, message, didDetectionUsage = addedConversion });
                    }
                    finally
                    {
                        try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                        if (customRecordingStarted)
                        {
                            try { app.UndoRecord.EndCustomRecord(); } catch { }
                        }
                    }
                }));

                // 提示替换结果
                if (result?["success"] is JToken okToken && okToken.Value<bool>())
                {
                    // The message from the STA result, including the not-found text, is shown as
                    // is; a null message falls back to the fixed strings.
                    InfoBox.ShowInfo(result["message"]?.ToString() ?? "指定字体转换完成");
                }
                else
                {
                    InfoBox.ShowError(result?["message"]?.ToString() ?? "指定字体转换失败");
                }
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行指定字体转换失败: {ex.Message}");
                var friendlyMessage = Miravik.Mix.Common.ComInteropErrorHelper.ToFriendlyMessage(ex);
                InfoBox.ShowError($"指定字体转换失败：{friendlyMessage}");
                return JToken.FromObject(new { success = false, message = friendlyMessage, didDetectionUsage = false });
            }
        }

        // 执行按类型更改字体转换
        private static JToken ExecuteTypeFontConversion(JToken payload)
        {
            // Pane handler for digit and letter fonts. It calls the same Core methods as the
            // NoSave API inside one STA call, stops at the first result whose success is missing
            // or false, and shows one dialog for the outcome. Unlike
            // ExecuteTypeFontConversionNoSaveAsync, a result without a success field also stops
            // the sequence here.
            try
            {
                string numberFont = payload["numberFont"]?.ToString();
                string letterFont = payload["letterFont"]?.ToString();
                bool onlySelection = payload["onlySelection"] != null && (bool)payload["onlySelection"];

                // IsNullOrEmpty is used here while the Core methods use IsNullOrWhiteSpace, so a
                // name of only spaces passes this check and is then refused by the Core with its
                // own message.
                bool hasNumberFont = !string.IsNullOrEmpty(numberFont);
                bool hasLetterFont = !string.IsNullOrEmpty(letterFont);

                if (!hasNumberFont && !hasLetterFont)
                {
                    return JToken.FromObject(new { success = false, message = "请至少选择一种字体类型（数字或字母）" });
                }

                // 在STA线程中整体执行(记录开启/关闭保留在线程上下文)
                var result = JToken.FromObject(WordStaHandler.Instance.InvokeOnSTA(() =>
                {
                    try
                    {
                        // 先更改数字字体
                        if (hasNumberFont)
                        {
                            var numberResult = ExecuteNumberFontConversionCore(numberFont, onlySelection);
                            if (!(numberResult?["success"] is JToken ok) || !ok.Value<bool>())
                            {
                                return numberResult;
                            }
                        }

                        // 再更改字母字体
                        if (hasLetterFont)
                        {
                            var letterResult = ExecuteLetterFontConversionCore(letterFont, onlySelection);
                            if (!(letterResult?["success"] is JToken ok) || !ok.Value<bool>())
                            {
                                return letterResult;
                            }
                        }

                        return JToken.FromObject(new { success = true, message = "按类型更改字体已成功应用" });
                    }
                    catch (Exception ex)
                    {
                        // Exceptions inside the STA work become a failure object with the raw
                        // message; the friendly conversion is applied only by the outer catch.
                        return JToken.FromObject(new { success = false, message = ex.Message });
                    }
                }));

                // 提示替换结果
                if (result?["success"] is JToken okToken && okToken.Value<bool>())
                {
                    InfoBox.ShowInfo(result["message"]?.ToString() ?? "按类型更改字体完成");
                }
                else
                {
                    InfoBox.ShowError(result?["message"]?.ToString() ?? "按类型更改字体失败");
                }
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行按类型更改字体失败: {ex.Message}");
                var friendlyMessage = Miravik.Mix.Common.ComInteropErrorHelper.ToFriendlyMessage(ex);
                InfoBox.ShowError($"按类型更改字体失败：{friendlyMessage}");
                return JToken.FromObject(new { success = false, message = friendlyMessage });
            }
        }

        // 重置常用字体为默认配置
        private static JToken ResetCommonFonts()
        {
            // Replaces the saved common conversions with the defaults from WordOperators and
            // returns the resulting list in commonFonts; on failure the error is shown and an
            // empty array is returned.
            try
            {
                var commonFonts = WordOperators.ResetCommonConversionFontsToDefault();
                LogHelper.Info("常用字体已重置为默认配置");
                InfoBox.ShowInfo("常用字体已重置为默认配置");
                return JToken.FromObject(new { success = true, message = "常用字体已重置为默认配置", commonFonts = commonFonts });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"重置常用字体失败: {ex.Message}");
                InfoBox.ShowError($"重置常用字体失败：{ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message, commonFonts = new object[] { } });
            }
        }

        /// <summary>
        /// 在范围内执行一次"按字体槽位"的查找替换。
        /// matchFarEast=true 匹配东亚字体槽位，false 匹配西文字体槽位。
        /// </summary>
        private static bool FindReplaceByFontSlot(
            Microsoft.Office.Interop.Word.Range targetRange,
            string sourceFont,
            string targetFont,
            bool matchFarEast)
        {
            // Uses a Duplicate because a successful Find.Execute redefines the range it belongs
            // to; the caller's targetRange keeps its bounds for the next pass and for the
            // character scan in FontSwitch.
            dynamic find = ((dynamic)targetRange.Duplicate).Find;
            ((dynamic)find).ClearFormatting();
            // Font.NameFarEast is the font used for East Asian characters and Font.Name the one
            // for Latin text, so each call matches only runs whose chosen slot equals sourceFont.
            if (matchFarEast)
            {
                ((dynamic)find).Font.NameFarEast = sourceFont;
            }
            else
            {
                ((dynamic)find).Font.Name = sourceFont;
            }
            ((dynamic)find).Format = true;
            ((dynamic)find).Text = "";
            ((dynamic)find).Replacement.ClearFormatting();
            // Only the same slot is set in the replacement, so the other slot of a matched run
            // keeps whatever font it had.
            if (matchFarEast)
            {
                ((dynamic)find).Replacement.Font.NameFarEast = targetFont;
            }
            else
            {
                ((dynamic)find).Replacement.Font.Name = targetFont;
            }
            ((dynamic)find).Replacement.Text = "^&";
            // Empty find text with Format=true searches by formatting alone, and "^&" writes back
            // the found text, so only the font changes. Positional arguments: Forward=true,
            // Wrap=wdFindStop keeps the search inside the range, Replace=wdReplaceAll converts
            // every match. The return is true when at least one match was found.
            return ((dynamic)find).Execute(
                Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, true, WdFindWrap.wdFindStop,
                Type.Missing, Type.Missing, WdReplace.wdReplaceAll,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        /// <summary>
        /// 执行字体转换：先按东亚字体槽位(NameFarEast)替换，未命中再按西文字体槽位(Name)替换，
        /// 仍未命中时逐字符回退替换。
        /// </summary>
        private static bool FontSwitch(string sourceFont, string targetFont, Microsoft.Office.Interop.Word.Range targetRange)
        {
            // A blank name or identical source and target returns false without touching the
            // document, which callers report as font not found.
            if (string.IsNullOrEmpty(sourceFont) || string.IsNullOrEmpty(targetFont) || sourceFont == targetFont)
            {
                return false;
            }

            if (targetRange == null)
            {
                return false;
            }

            try
            {
                // 1) 首先按东亚字体槽位(NameFarEast)查找替换
                bool anyReplaced = FindReplaceByFontSlot(targetRange, sourceFont, targetFont, true);

                // 2) 未命中时再按西文字体槽位(Name)查找替换
                if (!anyReplaced)
                {
                    // The Western-slot pass runs only when the East Asian pass found nothing, so
                    // text whose Name is sourceFont is left alone whenever some other run matched
                    // on NameFarEast.
                    anyReplaced = FindReplaceByFontSlot(targetRange, sourceFont, targetFont, false);
                }

                // 3) 若都未命中：字符数不超过阈值时执行逐字符回退替换
                if (!anyReplaced)
                {
                    try
                    {
                        // The scan reads and may write the font of each character through COM, so
                        // it runs only for 1 to 20000 characters; e.g. a 25000-character range
                        // that neither Find pass matched returns false without scanning.
                        int threshold = 20000;
                        int charCount = targetRange.Characters?.Count ?? 0;
                        if (charCount > 0 && charCount <= threshold)
                        {
                            int replacedChars = 0;
                            for (int i = 1; i <= charCount; i++)
                            {
                                Microsoft.Office.Interop.Word.Range charRange = null;
                                // Characters is one-based, so i runs from 1 to charCount; a
                                // character that cannot be fetched is skipped.
                                try { charRange = targetRange.Characters[i]; } catch { charRange = null; }
                                if (charRange == null) continue;
                                string nf = null;
                                string n = null;
                                try { nf = charRange.Font?.NameFarEast; } catch { nf = null; }
                                try { n = charRange.Font?.Name; } catch { n = null; }
                                // Unlike the Find passes, this comparison ignores case, and either
                                // slot matching is enough, so a run whose font name differs from
                                // sourceFont only in case is converted here.
                                bool match = (!string.IsNullOrEmpty(nf) && string.Equals(nf, sourceFont, StringComparison.OrdinalIgnoreCase))
                                          || (!string.IsNullOrEmpty(n) && string.Equals(n, sourceFont, StringComparison.OrdinalIgnoreCase));
                                if (match)
                                {
                                    // A match sets both slots to targetFont; a failure on one
                                    // character is ignored and does not count in replacedChars.
                                    try { charRange.Font.NameFarEast = targetFont; charRange.Font.Name = targetFont; replacedChars++; } catch { }
                                }
                                // Each character range is released right after use, so the loop
                                // does not build up thousands of live COM references.
                                try { Marshal.ReleaseComObject(charRange); } catch { }
                            }
                            // A single converted character is enough to report success for the
                            // whole range.
                            if (replacedChars > 0) { anyReplaced = true; }
                        }
                    }
                    catch (Exception charFallbackEx)
                    {
                        // Failures in the scan are logged and swallowed, leaving anyReplaced
                        // false, while failures in the two Find passes reach the outer catch and
                        // are rethrown.
                        LogHelper.Error($"[FontSwitch] 逐字符回退替换失败: {charFallbackEx.Message}");
                    }
                }

                return anyReplaced;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"字体转换失败 {sourceFont} → {targetFont}: {ex.Message}");
                throw;
            }

        }

        /// <summary>
        /// 基于通配符模式统一执行字体替换（数字字体更改 [0-9]、字母字体更改 [A-Za-z]）。
        /// targetRange 与当前记录由调用方统一管理。
        /// </summary>
        private static bool FontSwitchByPattern(string pattern, string fontName, string description, Microsoft.Office.Interop.Word.Range targetRange)
        {
            // An empty pattern, empty font name or null range returns false without touching the
            // document.
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(fontName))
                return false;

            if (targetRange == null)
                return false;

            try
            {
                // Works on targetRange's own Find rather than a Duplicate; the Core callers do not
                // read the range again after this call.
                dynamic find = ((dynamic)targetRange).Find;
                ((dynamic)find).ClearFormatting();
                ((dynamic)find).Text = pattern;
                ((dynamic)find).Replacement.ClearFormatting();
                ((dynamic)find).Replacement.Font.Name = fontName;
                // ^& 保留匹配到的原始文本，仅更改其字体（与 FontSwitch 同理）
                ((dynamic)find).Replacement.Text = "^&";

                LogHelper.Info($"[FontSwitchByPattern] 开始{description}: 模式={pattern}, 字体={fontName}, 范围 Start={targetRange.Start}, End={targetRange.End}");
                // The fourth argument true turns on MatchWildcards, so the pattern acts as a
                // character class; Forward=true with wdFindStop keeps the search inside the range
                // and wdReplaceAll applies the font to every match. The boolean only tells whether
                // any match existed.
                var result = ((dynamic)find).Execute(
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    true,
                    Type.Missing,
                    Type.Missing,
                    true,
                    WdFindWrap.wdFindStop,
                    Type.Missing,
                    Type.Missing,
                    WdReplace.wdReplaceAll,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing);
                LogHelper.Info($"[FontSwitchByPattern] {description}完成，是否有替换 = {result}");
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"{description}失败: {ex.Message}");
                // Rethrown so the caller's catch builds the failure result and the finally there
                // still restores ScreenUpdating and closes the record.
                throw;
            }
        }

        // 以下为快速字体格式设置功能

        public static async Task QuickSetHeiTiSize3()
        {
            // Applies 黑体, 16 pt and bold to the real selection, or without one to the whole first
            // paragraph of the selection range including its paragraph mark. Protected documents
            // get a warning and no change; the success message is shown from finally, after the
            // record closes, only when all three assignments worked.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                // Thrown inside the STA delegate; a missing document is not shown with InfoBox
                // here, unlike a protected one.
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }
                if (!EnsureDocumentEditable(app, "设置三号黑体"))
                {
                    return;
                }

                Microsoft.Office.Interop.Word.Selection selWin2 = app.Selection;
                Microsoft.Office.Interop.Word.Range range = null;

                // WordOperators.HasRealSelection decides here, not the local ProbeHasRealSelection
                // used by the conversion paths.
                if (WordOperators.HasRealSelection(selWin2))
                {
                    range = selWin2.Range;
                }
                else
                {
                    if (selWin2.Range.Paragraphs.Count > 0)
                        range = selWin2.Range.Paragraphs.First.Range; // 当前段落

                    // If no paragraph is found the method returns with no change and no message.
                    if (range == null) return;
                }

                bool recordingStarted = false;
                bool operationSucceeded = false;
                bool screenUpdatingOriginal = true;
                try
                {
                    try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }

                    bool hasCustomRecording = TryStartCustomRecord(app, "设置三号黑体");
                    recordingStarted = hasCustomRecording;

                    try { app.ScreenUpdating = false; } catch { }

                    range.Font.Name = "黑体";     // 汉字
                    range.Font.Size = 16f;        // 三号
                    range.Font.Bold = 1; //加粗

                    // Set only after all three font properties were written; an exception on any
                    // of them leaves it false, and the catch shows the error instead.
                    operationSucceeded = true;
                    return;
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("设置三号黑体时出错: " + ex.Message);
                    return;
                }
                finally
                {
                    try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                    if (recordingStarted)
                    {
                        // Closed only when TryStartCustomRecord succeeded, so the three property
                        // changes undo as one step.
                        EndCustomRecord(app);
                    }

                    if (operationSucceeded)
                    {
                        string successMessage = "已设置选定文字为三号黑体";
                        // Runs in finally after ScreenUpdating is restored and the record closed,
                        // so the status bar text and dialog appear once the document shows the
                        // change.
                        app.StatusBar = successMessage;
                        InfoBox.ShowInfo(successMessage);
                    }
                }
            });
        }

        /// <summary>
        /// Same flow as QuickSetHeiTiSize3 with 楷体 at 16 pt and bold; the paragraph fallback
        /// likewise includes the paragraph mark.
        /// </summary>
        public static async Task QuickSetKaiTiSize3()
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }
                if (!EnsureDocumentEditable(app, "设置三号楷体"))
                {
                    return;
                }

                Microsoft.Office.Interop.Word.Selection selWin2 = app.Selection;
                Microsoft.Office.Interop.Word.Range range = null;

                if (WordOperators.HasRealSelection(selWin2))
                {
                    range = selWin2.Range;
                }
                else
                {
                    if (selWin2.Range.Paragraphs.Count > 0)
                        range = selWin2.Range.Paragraphs.First.Range; // 当前段落

                    if (range == null) return;
                }

                bool recordingStarted = false;
                bool operationSucceeded = false;
                bool screenUpdatingOriginal = true;
                try
                {
                    try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }

                    bool hasCustomRecording = TryStartCustomRecord(app, "设置三号楷体");
                    recordingStarted = hasCustomRecording;

                    try { app.ScreenUpdating = false; } catch { }

                    range.Font.Name = "楷体";     // 汉字
                    range.Font.Size = 16f;        // 三号
                    range.Font.Bold = 1; //加粗

                    operationSucceeded = true;
                    return;
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("设置三号楷体时出错: " + ex.Message);
                    return;
                }
                finally
                {
                    try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                    if (recordingStarted)
                    {
                        EndCustomRecord(app);
                    }

                    if (operationSucceeded)
                    {
                        string successMessage = "已设置选定文字为三号楷体";
                        app.StatusBar = successMessage;
                        InfoBox.ShowInfo(successMessage);
                    }
                }
            });
        }

        /// <summary>
        /// Same flow as QuickSetHeiTiSize3 with 仿宋 at 14 pt and bold.
        /// </summary>
        public static async Task QuickSetFangSongSize4()
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }
                if (!EnsureDocumentEditable(app, "设置四号仿宋"))
                {
                    return;
                }

                Microsoft.Office.Interop.Word.Selection selWin2 = app.Selection;
                Microsoft.Office.Interop.Word.Range range = null;

                if (WordOperators.HasRealSelection(selWin2))
                {
                    range = selWin2.Range;
                }
                else
                {
                    if (selWin2.Range.Paragraphs.Count > 0)
                        range = selWin2.Range.Paragraphs.First.Range; // 当前段落

                    if (range == null) return;
                }
                bool recordingStarted = false;
                bool operationSucceeded = false;
                bool screenUpdatingOriginal = true;
                try
                {
                    try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }

                    bool hasCustomRecording = TryStartCustomRecord(app, "设置四号仿宋");
                    recordingStarted = hasCustomRecording;

                    try { app.ScreenUpdating = false; } catch { }

                    range.Font.Name = "仿宋";
                    range.Font.Size = 14f;     // 四号
                    range.Font.Bold = 1;       // 加粗

                    operationSucceeded = true;
                    return;
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("设置四号仿宋时出错: " + ex.Message);
                    return;
                }
                finally
                {
                    try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                    if (recordingStarted)
                    {
                        EndCustomRecord(app);
                    }

                    if (operationSucceeded)
                    {
                        string successMessage = "已设置选定文字为四号仿宋";
                        app.StatusBar = successMessage;
                        InfoBox.ShowInfo(successMessage);
                    }
                }
            });
        }

        /// <summary>
        /// Formats text as official body text: 仿宋 16 pt, not bold or italic, list numbering removed
        /// and outline level set to body text. A real selection wins; otherwise onlySelection=false
        /// (the default) targets the whole active document and onlySelection=true the first target
        /// paragraph including its mark.
        /// </summary>
        public static async Task SetBodyTextStyle(bool onlySelection = false)
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }
                if (!EnsureDocumentEditable(app, "设置公文正文格式"))
                {
                    return;
                }

                Microsoft.Office.Interop.Word.Selection selWin2 = app.Selection;
                Microsoft.Office.Interop.Word.Range range = null;

                if (WordOperators.HasRealSelection(selWin2))
                {
                    range = selWin2.Range;
                }
                else if (!onlySelection)
                {
                    // 未选中且未开启"只设定选定范围"时，针对当前激活文档的全文进行设置
                    range = app.ActiveDocument.Content;
                }
                else
                {
                    // 只处理当前段落
                    var targetParagraphs = WordOperators.GetTargetParagraphs(selWin2);
                    if (targetParagraphs != null && targetParagraphs.Count > 0)
                        range = targetParagraphs[1].Range;
                    // When GetTargetParagraphs gives no paragraph, range stays null and the method
                    // returns without any message.
                    if (range == null) return;
                }

                bool recordingStarted = false;
                bool operationSucceeded = false;
                bool screenUpdatingOriginal = true;
                try
                {
                    try { screenUpdatingOriginal = app.ScreenUpdating; } catch { }

                    bool hasCustomRecording = TryStartCustomRecord(app, "公文正文");
                    recordingStarted = hasCustomRecording;

                    try { app.ScreenUpdating = false; } catch { }

                    // 字体字号设置
                    range.Font.Name = "仿宋";       // 汉字
                    range.Font.Size = 16f;          // 三号
                    range.Font.Bold = 0;            // 去加粗
                    range.Font.Italic = 0;          // 去斜体

                    // 去除列表
                    var listFormat = range.ListFormat;
                    // wdNumberAllNumbers removes every kind of list numbering in the range, so
                    // numbered headings inside it lose their numbers as well.
                    listFormat.RemoveNumbers(WdNumberType.wdNumberAllNumbers);

                    // 设置大纲级别为正文
                    var paraFmt = range.ParagraphFormat;
                    // Body-text outline level means the paragraphs no longer act as outline
                    // headings, even if they were headings before.
                    paraFmt.OutlineLevel = WdOutlineLevel.wdOutlineLevelBodyText;

                    operationSucceeded = true;
                    return;
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("设置公文正文时出错: " + ex.Message);
                    return;
                }
                finally
                {
                    try { app.ScreenUpdating = screenUpdatingOriginal; } catch { }
                    if (recordingStarted)
                    {
                        EndCustomRecord(app);
                    }

                    if (operationSucceeded)
                    {
                        string successMessage = "已设置选定文字为公文正文格式";
                        app.StatusBar = successMessage;
                        InfoBox.ShowInfo(successMessage);
                    }
                }
            });
        }

        // 重建公文样式：按当前设置强制更新公文样式
        public static async Task RebuildOfficialStyles()
        {
            // forceRebuild only changes the final message; both entry points run the same creation
            // steps.
            await CreateOfficialStyles(forceRebuild: true);
        }

        /// <summary>
        /// Creates the official styles on the active document and then opens the formatting pane;
        /// any failure is logged and shown, and in that case the pane is not opened.
        /// </summary>
        public static async Task CreateOfficialStyles(bool forceRebuild = false)
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                try
                {
                    // The internal method rethrows, so a failure in any creation step skips
                    // ShowStylePanel and the info message.
                    CreateOfficialStylesInternal(app.ActiveDocument);
                    ShowStylePanel(app);
                    InfoBox.ShowInfo(forceRebuild ? "公文样式已按当前设置更新" : "公文样式已创建或更新");
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"创建公文样式失败: {ex.Message}");
                    InfoBox.ShowError($"创建公文样式失败: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 清理自定义样式
        /// </summary>
        private static void ClearCustomStyles(Microsoft.Office.Interop.Word.Document document)
        {
            // Removes user-defined styles whose local name contains "公文:", such as "03 公文:一级标题".
            // Styles are collected first and deleted afterwards, since deleting while iterating
            // document.Styles would change the collection being enumerated. A style that cannot be
            // deleted is logged and skipped; an error during enumeration is logged and rethrown.
            try
            {
                var stylesToDelete = new List<Microsoft.Office.Interop.Word.Style>();

                // 清理公文相关自定义样式
                foreach (Microsoft.Office.Interop.Word.Style style in document.Styles)
                {
                    if (!style.BuiltIn && style.NameLocal.Contains("公文:"))
                    {
                        stylesToDelete.Add(style);
                    }
                }

                // 删除样式
                foreach (Microsoft.Office.Interop.Word.Style style in stylesToDelete)
                {
                    try
                    {
                        style.Delete();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning($"删除样式 {style.NameLocal} 时出错: {ex.Message}");
                    }
                }

                // The logged count is the number collected, which includes any style whose
                // deletion failed.
                LogHelper.Info($"已清理 {stylesToDelete.Count} 个自定义公文样式");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"清理自定义样式时出错: {ex.Message}");
                throw;
            }

        }

        /// <summary>
        /// 创建公文样式的内部实现
        /// </summary>
        private static void CreateOfficialStylesInternal(Microsoft.Office.Interop.Word.Document document)
        {
            // Body text styles are created first, then the four heading levels, then the title
            // style; an exception from any step stops the rest and is rethrown after logging.
            try
            {
                // 创建正文样式
                CreateBodyTextStyles(document);

                // 创建各级标题样式
                CreateHeadingStyles(document);

                // 创建标题样式
                CreateTitleStyle(document);

                LogHelper.Info("公文样式创建完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"创建公文样式内部实现失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 创建标题样式
        /// </summary>
        private static void CreateHeadingStyles(Microsoft.Office.Interop.Word.Document document)
        {
            // 一级标题
            CreateHeadingStyle(document, "03 公文:一级标题",
                OfficialSettings.Title1Font, WdOutlineLevel.wdOutlineLevel1, "",
                WdListNumberStyle.wdListNumberStyleSimpChinNum3, 0f);

            // 二级标题
            CreateHeadingStyle(document, "04 公文:二级标题",
                OfficialSettings.Title2Font, WdOutlineLevel.wdOutlineLevel2, "",
                WdListNumberStyle.wdListNumberStyleSimpChinNum3, 0f);

            // 三级标题
            CreateHeadingStyle(document, "05 公文:三级标题",
                OfficialSettings.Title3Font, WdOutlineLevel.wdOutlineLevel3, "",
                WdListNumberStyle.wdListNumberStyleArabic, 0f);

            // 四级标题
            CreateHeadingStyle(document, "06 公文:四级标题",
                OfficialSettings.Title4Font, WdOutlineLevel.wdOutlineLevel4, "",
                WdListNumberStyle.wdListNumberStyleArabic, 0f);
        }

        /// <summary>
        /// 为样式设置快捷键
        /// </summary>
        private static void SetStyleShortcut(Microsoft.Office.Interop.Word.Document document, string styleName,
            Microsoft.Office.Interop.Word.WdKey key1, Microsoft.Office.Interop.Word.WdKey key2, Microsoft.Office.Interop.Word.WdKey key3)
        {
            // Binds a three-key combination built by BuildKeyCode to the named style in the style
            // key category; any failure is only logged as a warning, so the caller continues.
            try
            {
                var app = document.Application;
                var keyCode = app.BuildKeyCode(key1, key2, key3);
                app.KeyBindings.Add(
                    Microsoft.Office.Interop.Word.WdKeyCategory.wdKeyCategoryStyle,
                        styleName,
                        keyCode);

                LogHelper.Info($"样式 {styleName} 快捷键已设置: {key1}+{key2}+{key3}");
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"设置样式 {styleName} 快捷键失败: {ex.Message}");
            }
        }

        private static JToken GetSelectedFont()
        {
            // Reports one font name to the page: from the real selection's range as is, or from
            // the first paragraph of the selection trimmed of its mark. When Range.Font.Name is
            // empty or throws, the first character's font is used, so a mixed range reports its
            // first character's font. Exceptions come back as success=false with a friendly
            // message and an empty font.
            try
            {
                return WordStaHandler.Instance.InvokeOnSTA(() =>
                {
                    dynamic app = WordStaHandler.Instance.GetApplication();
                    if (app == null)
                    {
                        throw new InvalidOperationException("Word应用程序或文档未初始化");
                    }

                    dynamic _docCheck; try { _docCheck = app.ActiveDocument; } catch { _docCheck = null; }
                    if (_docCheck == null) { throw new InvalidOperationException("Word应用程序或文档未初始化"); }

                    Microsoft.Office.Interop.Word.Selection selWin = (Microsoft.Office.Interop.Word.Selection)app.Selection;
                    Microsoft.Office.Interop.Word.Range range = null;

                    // 确定处理范围
                    if (ProbeHasRealSelection(selWin))
                    {
                        // 有选中文本，使用选中范围
                        range = selWin.Range;
                        LogHelper.Info("使用选区范围获取字体");
                    }
                    else
                    {
                        // 无明确选区，使用当前段落
                        if (selWin.Range.Paragraphs.Count > 0)
                        {
                            range = selWin.Range.Paragraphs.First.Range;
                            // 排除段落标记，减去结尾1字符
                            if (range.End > range.Start)
                                range.End -= 1;
                        }

                        // Example: a paragraph 500..531 is read as 500..530; an empty paragraph
                        // holding only its mark becomes 500..500 and is refused here.
                        if (range == null || range.Start >= range.End)
                        {
                            return JToken.FromObject(new { success = false, font = "", message = "无法确定处理范围，请先选中文本或定位到段落" });
                        }
                        LogHelper.Info("使用当前段落范围获取字体");
                    }

                    // 首先尝试读取 Range.Font.Name，若失败或为空则回退为读取首字符字体。
                    string fontName = null;
                    try
                    {
                        // Only the Name slot is read, not NameFarEast, so the result reflects the
                        // Latin-text font of the range.
                        fontName = range.Font?.Name;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("[GetSelectedFont] 读取 Range.Font.Name 失败，尝试逐字符回退: " + ex.Message);
                    }

                    // 若无法从 Range.Font.Name 获取字体名（范围含多种字体时为空），读取首字符字体
                    if (string.IsNullOrEmpty(fontName))
                    {
                        try
                        {
                            if (range.Characters != null && range.Characters.Count > 0)
                            {
                                // Characters is one-based, so index 1 is the first character; the
                                // character range is released whether or not reading its font
                                // throws.
                                var c = range.Characters[1];
                                try { fontName = c.Font?.Name; }
                                finally
                                {
                                    try { Marshal.ReleaseComObject(c); } catch { }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning("[GetSelectedFont] 逐字符回退读取字体也失败: " + ex.Message);
                        }
                    }

                    // Empty means both the range read and the first-character read failed or
                    // returned nothing.
                    if (string.IsNullOrEmpty(fontName))
                    {
                        return JToken.FromObject(new { success = false, font = "", message = "无法获取字体信息" });
                    }

                    LogHelper.Info("获取到字体: " + fontName);
                    return JToken.FromObject(new { success = true, font = fontName, message = "已获取字体: " + fontName });
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取当前选中内容的字体失败: " + ex.Message);
                return JToken.FromObject(new { success = false, font = "", message = Miravik.Mix.Common.ComInteropErrorHelper.ToFriendlyMessage(ex) });
            }
        }

        /// <summary>
        /// 显示样式面板
        /// </summary>
        private static void ShowStylePanel(Microsoft.Office.Interop.Word.Application app)
        {
            // Shows the formatting task pane and turns on style previews; a failure here is only
            // logged as a warning, so style creation still counts as done.
            try
            {
                // 显示格式任务窗格
                app.TaskPanes[Microsoft.Office.Interop.Word.WdTaskPanes.wdTaskPaneFormatting].Visible = true;

                // 启用样式预览
                app.ShowStylePreviews = true;

                LogHelper.Info("样式面板已打开，预览已启用");
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"显示样式面板时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 检查文档是否受保护；受保护则友好提示并返回 false
        /// </summary>
        private static bool EnsureDocumentEditable(Microsoft.Office.Interop.Word.Application app, string operationName)
        {
            // Treats a null application or missing document as editable and returns true, leaving
            // those cases to the caller's own checks; only a protection type other than
            // wdNoProtection shows the warning and returns false.
            if (app == null || app.ActiveDocument == null || app.ActiveDocument.ProtectionType == Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
            {
                return true;
            }
            InfoBox.ShowWarning($"文档受保护，无法{operationName}。");
            return false;
        }

        /// <summary>
        /// Takes object and calls through dynamic, so both the typed Application and the dynamic
        /// app of the Core methods can be passed. False means no record is open, and callers then
        /// skip ending one.
        /// </summary>
        private static bool TryStartCustomRecord(object app, string recordName)
        {
            try
            {
                ((dynamic)app).UndoRecord.StartCustomRecord(recordName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the record opened by TryStartCustomRecord; exceptions are swallowed so it can run
        /// inside finally without replacing the original error.
        /// </summary>
        private static void EndCustomRecord(Microsoft.Office.Interop.Word.Application app)
        {
            try
            {
                app.UndoRecord.EndCustomRecord();
            }
            catch { /* 忽略 */ }
        }
    }
}
