/*
 * Runs heading and text-formatting commands on the active Word document, either from a web-based
 * task pane or from direct calls. The pane's handler routes each named action to a Handle method.
 * That method checks its input, moves the Word work onto the STA thread through WordStaHandler,
 * and answers with a JSON object carrying success and message. Editing paths first check the
 * document and its protection, then pick the target range and open a custom undo record. The
 * emphasis, hidden-text and title-font commands also pause screen updating, change the text, and
 * restore updating and close the record in finally.
 */
using Miravik.Common;
using Miravik.Model;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>
    /// Has no state of its own. Every member is static and reads the current Word application from
    /// WordStaHandler on each call, so results depend on whichever document and selection are
    /// active at that moment.
    /// </summary>
    public class TitleStyleManager
    {
        /// <summary>
        /// Opens the heading-style pane docked on the right. Its content is passed to
        /// WindowTask.Show as a delegate that calls TitleStyleSelector, not as a control built
        /// here.
        /// </summary>
        public static void ShowTitleStyleSelector()
        {
            WindowTask.Show(
                "标题样式",
                () => TitleStyleSelector(),
                TaskPaneSizeType.XGRL,
                Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight,
                Microsoft.Office.Core.MsoCTPDockPositionRestrict.msoCTPDockPositionRestrictNone,
                0,
                false);
        }

        /// <summary>
        /// Builds the pane from HeadingStyleSelector.html in the WordHtml folder under
        /// MiravikInfo.CurrentPath and wires its messages to this class. Each message carries an
        /// action name and a JSON payload, and the registered handler returns a JToken for it.
        /// </summary>
        private static UserControl TitleStyleSelector()
        {
            var taskPaneContent = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "WordHtml", "HeadingStyleSelector.html"));

            // 注册消息处理器
            taskPaneContent.RegisterHandler(async (action, payload, id) =>
            {
                // An exception that escapes a Handle method is caught here and turned into a
                // success false object carrying the exception message, so the handler returns a
                // reply instead of faulting.
                try
                {
                    switch (action)
                    {
                        case "ApplyHeading":
                            return await HandleApplyHeading(payload);
                        case "GetTitleFonts":
                            return await HandleGetTitleFonts(payload);
                        case "SetTitleFont":
                            return await HandleSetTitleFont(payload);
                        // An unrecognised action name is logged and answered with success false
                        // plus the name, rather than throwing.
                        default:
                            LogHelper.Info($"未知操作: {action}");
                            return JToken.FromObject(new { success = false, message = "未知操作: " + action });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"处理操作 {action} 时出错: {ex.Message}");
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            return taskPaneContent;
        }

        /// <summary>
        /// Reads level and index from the payload and validates them, then applies the font and the
        /// numbering on the STA thread. A missing field reads as 0 and so fails validation:
        /// {"level":2} passes the level check but its index of 0 is rejected. A field that is not
        /// an integer makes Value&lt;int&gt;() throw, which the outer catch turns into a failure
        /// reply.
        /// </summary>
        private static async Task<JToken> HandleApplyHeading(JToken payload)
        {
            try
            {
                // 获取标题层级
                int level = payload["level"]?.Value<int>() ?? 0;
                int index = payload["index"]?.Value<int>() ?? 0;

                // Level is limited to 1–4 because SetTitle, GetTitleFont and GetTitleLevelName
                // only define cases for those four values.
                if (level < 1 || level > 4)
                {
                    InfoBox.ShowError("标题层级必须在1-4之间");
                    return JToken.FromObject(new { success = false, message = "标题层级必须在1-4之间" });
                }

                // Index becomes StartAt of the new list level, so the heading number begins at it.
                // Only values 1–20 are accepted.
                if (index < 1 || index > 20)
                {
                    InfoBox.ShowError("标题序号必须在1-20之间");
                    return JToken.FromObject(new { success = false, message = "标题序号必须在1-20之间" });
                }

                // Every Word COM call in this method happens inside this STA callback. The await
                // resumes once the callback finishes, or rethrows whatever the callback threw.
                await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    try
                    {
                        var app = WordStaHandler.Instance.GetApplication();
                        if (app == null || app.ActiveDocument == null)
                        {
                            throw new InvalidOperationException("Word 应用程序或文档未初始化");
                        }
                        // Any protection type other than none stops the request before anything in
                        // the document is touched.
                        if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                        {
                            throw new InvalidOperationException("文档受保护，无法设置标题样式。");
                        }
                        // Only the selection's range is tested for table membership. The test runs
                        // before the undo record is opened, so a rejected request never starts a
                        // record.
                        if (Word.Common.WordHelper.IsRangeInTable(app.Selection.Range))
                        {
                            throw new InvalidOperationException("标题样式不能应用到表格内，请将光标定位到表格外的标题段落。");
                        }
                        var undoRecord = app.UndoRecord;
                        bool recordStarted = false;
                        // Font and numbering are applied inside one custom undo record, so a
                        // single Undo reverts both. The record is ended only when
                        // TryStartCustomRecord reported success, so a failed start never leads to
                        // an unmatched EndCustomRecord. The record name includes the level label,
                        // for example the 三级 label for level 3.
                        try
                        {
                            recordStarted = TryStartCustomRecord(app, $"设置{GetTitleLevelName(level)}标题");
                            //根据层级设置字体
                            SetFont(app, GetTitleFont(level));
                            //设置标题格式
                            SetTitle(app, level, index);
                        }
                        finally
                        {
                            if (recordStarted)
                            {
                                EndCustomRecord(app);
                            }
                        }

                        // Reached only when SetFont and SetTitle both returned. Each of them
                        // rethrows its own errors, which skips this log line and message.
                        LogHelper.Info($"成功设置标题: 层级={level}, 序号={index}");
                        InfoBox.ShowInfo($"标题样式设置成功: {GetTitleLevelName(level)}标题");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"设置标题样式时出错: {ex.Message}");
                        InfoBox.ShowError($"设置标题样式时出错: {ex.Message}");
                        // Rethrowing faults the awaited task. Control then moves to the outer
                        // catch, which logs and shows the error under its own wording and returns
                        // success false.
                        throw;
                    }
                });

                // Success is reported only when the STA work finished without throwing.
                return JToken.FromObject(new
                {
                    success = true,
                    message = "标题样式设置成功"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理标题样式请求时出错: {ex.Message}");
                InfoBox.ShowError($"处理标题样式请求时出错: {ex.Message}");
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Performs the same heading change as HandleApplyHeading for callers without the pane.
        /// Validation results and all failures come back as JSON with success false, not as
        /// exceptions, and this method shows no InfoBox itself. Validation runs inside the STA
        /// callback, so even a rejected call is queued on that thread. The returned task is the one
        /// InvokeOnSTAAsync produces.
        /// </summary>
        public static Task<JToken> ApplyHeadingNoUiAsync(int level, int index)
        {
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                if (level < 1 || level > 4)
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "标题层级必须在1-4之间"
                    });
                }

                if (index < 1 || index > 20)
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "标题序号必须在1-20之间"
                    });
                }

                // Exceptions from Word calls, SetFont or SetTitle are caught here and reported in
                // the message text, so they do not fault the returned task.
                try
                {
                    var app = WordStaHandler.Instance.GetApplication();
                    if (app == null || app.ActiveDocument == null)
                    {
                        return JToken.FromObject(new
                        {
                            success = false,
                            message = "Word 应用程序或文档未初始化"
                        });
                    }

                    // The protection and table checks match HandleApplyHeading, but each answers
                    // with a failure object instead of throwing.
                    if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                    {
                        return JToken.FromObject(new
                        {
                            success = false,
                            message = "文档受保护，无法设置标题样式。"
                        });
                    }

                    if (Word.Common.WordHelper.IsRangeInTable(app.Selection.Range))
                    {
                        return JToken.FromObject(new
                        {
                            success = false,
                            message = "标题样式不能应用到表格内，请将光标定位到表格外的标题段落。"
                        });
                    }

                    var undoRecord = app.UndoRecord;
                    bool recordStarted = false;
                    // Font first, then list numbering, all inside one undo record. The record is
                    // closed in finally whenever it was opened, even if SetTitle throws.
                    try
                    {
                        recordStarted = TryStartCustomRecord(app, $"设置{GetTitleLevelName(level)}标题");
                        SetFont(app, GetTitleFont(level));
                        SetTitle(app, level, index);
                    }
                    finally
                    {
                        if (recordStarted)
                        {
                            EndCustomRecord(app);
                        }
                    }

                    LogHelper.Info($"标题样式设置成功（无交互）：层级={level}, 序号={index}");

                    return JToken.FromObject(new
                    {
                        success = true,
                        message = "标题样式设置成功"
                    });
                }
                catch (Exception ex)
                {
                    // This log call also passes the exception object along with the message.
                    LogHelper.Error("标题样式设置失败（无交互）：" + ex.Message, ex);
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "标题样式设置失败：" + ex.Message
                    });
                }
            });
        }

        /// <summary>
        /// 设置字体
        /// </summary>
        private static void SetFont(Microsoft.Office.Interop.Word.Application app, Font myFont)
        {
            // Only the first paragraph of the selection is formatted, even when the selection
            // spans several. Word collections are 1-based, so Paragraphs[1] is the first
            // paragraph. Name, size, bold and italic come from the given Font, and alignment is
            // always forced to left.
            Microsoft.Office.Interop.Word.Range paragraphRange = null;
            try
            {
                var selection = app.Selection;
                // A null selection, or one with no paragraphs, throws. The catch below logs that
                // error and rethrows it to the caller.
                if (selection == null || selection.Paragraphs.Count == 0)
                {
                    throw new InvalidOperationException("未检测到活动 Word 选区或段落。");
                }

                // 标题格式仅允许在完整段落范围内更新。
                paragraphRange = selection.Paragraphs[1].Range;

                // 设置字体
                paragraphRange.Font.Name = myFont.Name;

                // 设置字号
                paragraphRange.Font.Size = myFont.Size;

                // 设置粗体
                paragraphRange.Font.Bold = myFont.Bold ? 1 : 0;

                // 设置斜体
                paragraphRange.Font.Italic = myFont.Italic ? 1 : 0;

                // 设置对齐方式
                paragraphRange.ParagraphFormat.Alignment =
                    Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"设置字体时出错: {ex.Message}");
                throw;
            }
            finally
            {
                // The paragraph range is released on both success and failure. ReleaseComObject
                // errors are swallowed so that cleanup cannot replace an exception already
                // propagating from the try block.
                if (paragraphRange != null)
                {
                    try { Marshal.ReleaseComObject(paragraphRange); } catch { }
                }
            }
        }

        /// <summary>
        /// 设置标题格式
        /// </summary>
        private static void SetTitle(Microsoft.Office.Interop.Word.Application app, int level, int index)
        {
            // Each call adds a new list template to the active document and configures only its
            // first level. No template is looked up or reused, so every applied heading gets its
            // own list. Because StartAt is set to index, the displayed number is the requested one
            // whatever earlier headings show. For example, index 3 makes the first number 3 in
            // that level's style.
            Microsoft.Office.Interop.Word.ListTemplate newListTemplate = null;
            Microsoft.Office.Interop.Word.Range selectionRange = null;
            try
            {
                // 添加新模板
                var lt = app.ActiveDocument.ListTemplates;
                // Type.Missing fills the optional COM parameters, so Word uses its defaults for
                // both Add and ApplyListTemplate.
                object o = System.Type.Missing;
                newListTemplate = lt.Add(ref o, ref o);

                // 设置标题样式
                newListTemplate.ListLevels[1].TrailingCharacter = Microsoft.Office.Interop.Word.WdTrailingCharacter.wdTrailingNone;
                // Zero text and number positions, with no trailing character, place the number at
                // the left edge with the heading text directly after it.
                newListTemplate.ListLevels[1].TextPosition = 0;
                newListTemplate.ListLevels[1].NumberPosition = 0;
                newListTemplate.ListLevels[1].StartAt = index;

                // Levels 1 and 2 switch the number style to a simplified Chinese numeral. Levels 3
                // and 4 keep the style the new level already has and only set the surrounding
                // punctuation. Levels 2 and 4 therefore share the full-width parenthesis format
                // but differ in numeral style. A level outside 1–4 matches no case and leaves the
                // new level's format untouched.
                switch (level)
                {
                    case 1:
                        newListTemplate.ListLevels[1].NumberStyle = Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleSimpChinNum3;
                        newListTemplate.ListLevels[1].NumberFormat = "%1、";
                        break;
                    case 2:
                        newListTemplate.ListLevels[1].NumberStyle = Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleSimpChinNum3;
                        newListTemplate.ListLevels[1].NumberFormat = "（%1）";
                        break;
                    case 3:
                        newListTemplate.ListLevels[1].NumberFormat = "%1．";
                        break;
                    case 4:
                        newListTemplate.ListLevels[1].NumberFormat = "（%1）";
                        break;
                }

                // The template is applied to the first paragraph of the current selection, the
                // same paragraph SetFont formatted. Its outline level is then set by casting level
                // directly, so level 2 becomes outline level 2.
                selectionRange = app.Selection.Paragraphs[1].Range;
                selectionRange.ListFormat.ApplyListTemplate(newListTemplate, ref o, ref o, ref o);
                // 设置大纲级别
                selectionRange.ParagraphFormat.OutlineLevel = (Microsoft.Office.Interop.Word.WdOutlineLevel)level;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"设置标题格式时出错: {ex.Message}");
                throw;
            }
            finally
            {
                // Both COM references are released on success and on failure, and each release
                // error is ignored on its own.
                if (selectionRange != null)
                {
                    try { Marshal.ReleaseComObject(selectionRange); } catch { }
                }
                if (newListTemplate != null)
                {
                    try { Marshal.ReleaseComObject(newListTemplate); } catch { }
                }
            }
        }

        /// <summary>
        /// 获取标题字体
        /// </summary>
        private static Font GetTitleFont(int level)
        {
            // Maps level 1–4 to the matching font from OfficialSettings. Any other level falls
            // back to the level-1 font instead of failing.
            switch (level)
            {
                case 1:
                    return OfficialSettings.Title1Font;
                case 2:
                    return OfficialSettings.Title2Font;
                case 3:
                    return OfficialSettings.Title3Font;
                case 4:
                    return OfficialSettings.Title4Font;
                default:
                    return OfficialSettings.Title1Font;
            }
        }

        /// <summary>
        /// 获取标题层级名称
        /// </summary>
        private static string GetTitleLevelName(int level)
        {
            // Gives the Chinese level label used in undo record names and success messages. Any
            // level outside 1–4 yields the 未知 label.
            switch (level)
            {
                case 1:
                    return "一级";
                case 2:
                    return "二级";
                case 3:
                    return "三级";
                case 4:
                    return "四级";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// 切换着重号状态
        /// </summary>
        public static async Task ToggleEmphasisMark()
        {
            // All Word access happens inside the STA callback. A missing application or document
            // throws, which faults the task the caller awaits. A protected document or a missing
            // selection only shows a message and returns normally.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(app, "设置着重号"))
                {
                    return;
                }

                var selection = app.Selection;
                Microsoft.Office.Interop.Word.Range targetRange = null;

                if (selection == null)
                {
                    InfoBox.ShowWarning("未检测到活动 Word 选区，请先在文档中定位光标后重试。");
                    return;
                }

                // When HasRealSelection reports false, the command stops with a hint instead of
                // choosing a fallback range. The toggle therefore only reads and writes the
                // explicit selection.
                if (Word.Common.WordOperators.HasRealSelection(selection))
                {
                    targetRange = selection.Range;
                }
                else
                {
                    InfoBox.ShowInfo("请选中要加重的文本，再应用着重号功能。");
                    return;
                }
                
                bool recordStarted = false;
                bool statusUpdated = false;
                // Defaults to true so that, if reading ScreenUpdating fails, the finally block
                // switches updating back on rather than leaving it off.
                bool originalScreenUpdating = true;

                try
                {
                    try
                    {
                        // Each ScreenUpdating read or write sits in its own empty catch, so a
                        // failure there never stops the formatting itself.
                        originalScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    // The record is opened before the change so one Undo reverts the toggle. It
                    // stays unopened, and is never ended, when starting it fails.
                    recordStarted = TryStartCustomRecord(app, "设置着重号");
                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    // A range whose mark reads as the under-solid-circle mark loses it. Any other
                    // value gets the mark, including the value Word reports for a range with mixed
                    // marks. For example, selecting one marked and one unmarked word marks both.
                    if (targetRange.Font.EmphasisMark != Microsoft.Office.Interop.Word.WdEmphasisMark.wdEmphasisMarkUnderSolidCircle)
                    {
                        targetRange.Font.EmphasisMark = Microsoft.Office.Interop.Word.WdEmphasisMark.wdEmphasisMarkUnderSolidCircle;
                    }
                    else
                    {
                        targetRange.Font.EmphasisMark = Microsoft.Office.Interop.Word.WdEmphasisMark.wdEmphasisMarkNone;
                    }

                    statusUpdated = true;
                }
                catch (Exception ex)
                {
                    // Errors are shown but not rethrown, so the awaited task completes normally.
                    // statusUpdated stays false, so no status text is written.
                    InfoBox.ShowError("设置着重号时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = originalScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (recordStarted)
                    {
                        EndCustomRecord(app);
                    }

                    // The message is chosen from the mark read back after the change, so it
                    // reports the resulting state rather than which branch ran.
                    if (statusUpdated)
                    {
                        var statusText = targetRange.Font.EmphasisMark == Microsoft.Office.Interop.Word.WdEmphasisMark.wdEmphasisMarkUnderSolidCircle
                            ? "已添加着重号"
                            : "已取消着重号";
                        app.StatusBar = statusText;
                        InfoBox.ShowInfo(statusText);
                    }
                }
            });
        }

        /// <summary>
        /// 添加着重号
        /// </summary>
        public static async Task SetEmphasisMark()
        {
            // One-way version of the toggle. The under-solid-circle mark is set on the explicit
            // selection whatever its current state, and the status text is fixed.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(app, "添加着重号"))
                {
                    return;
                }

                var selection = app.Selection;
                Microsoft.Office.Interop.Word.Range targetRange = null;

                if (selection == null)
                {
                    InfoBox.ShowWarning("未检测到活动 Word 选区，请先在文档中定位光标后重试。");
                    return;
                }

                if (Word.Common.WordOperators.HasRealSelection(selection))
                {
                    targetRange = selection.Range;
                }
                else
                {
                    InfoBox.ShowInfo("请选中要加重的文本，再应用着重号功能。");
                    return;
                }

                var undoRecord = app.UndoRecord;
                bool recordStarted = false;
                bool originalScreenUpdating = true;
                bool statusUpdated = false;
                try
                {
                    try
                    {
                        originalScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    recordStarted = TryStartCustomRecord(app, "添加着重号");
                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    // A range that already carries the mark is set again and still produces the
                    // success status.
                    targetRange.Font.EmphasisMark = Microsoft.Office.Interop.Word.WdEmphasisMark.wdEmphasisMarkUnderSolidCircle;
                    statusUpdated = true;
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("添加着重号时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = originalScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (recordStarted)
                    {
                        EndCustomRecord(app);
                    }

                    if (statusUpdated)
                    {
                        const string statusText = "已添加着重号";
                        app.StatusBar = statusText;
                        InfoBox.ShowInfo(statusText);
                    }
                }
            });
        }

        /// <summary>
        /// 取消着重号
        /// </summary>
        public static async Task ClearEmphasisMark()
        {
            // Removes emphasis marks with the same guard, undo and screen-updating order as the
            // other emphasis commands.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(app, "取消着重号"))
                {
                    return;
                }

                var selection = app.Selection;
                Microsoft.Office.Interop.Word.Range targetRange = null;

                if (selection == null)
                {
                    InfoBox.ShowWarning("未检测到活动 Word 选区，请先在文档中定位光标后重试。");
                    return;
                }

                if (Word.Common.WordOperators.HasRealSelection(selection))
                {
                    targetRange = selection.Range;
                }
                else
                {
                    // Unlike the set and toggle commands, clearing accepts a bare cursor. It falls
                    // back to the first paragraph of the selection's range, so a cursor inside a
                    // paragraph clears marks from that whole paragraph. With no paragraph the
                    // method returns without any message.
                    if (selection.Range.Paragraphs.Count > 0)
                    {
                        targetRange = selection.Range.Paragraphs.First.Range;
                    }
                    if (targetRange == null)
                    {
                        return;
                    }
                }

                var undoRecord = app.UndoRecord;
                bool recordStarted = false;
                bool originalScreenUpdating = true;
                bool statusUpdated = false;
                try
                {
                    try
                    {
                        originalScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    recordStarted = TryStartCustomRecord(app, "取消着重号");
                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    // Sets the mark to none for every character in the range, whatever mix of
                    // marks was there before.
                    targetRange.Font.EmphasisMark = Microsoft.Office.Interop.Word.WdEmphasisMark.wdEmphasisMarkNone;
                    statusUpdated = true;
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("取消着重号时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = originalScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (recordStarted)
                    {
                        EndCustomRecord(app);
                    }

                    if (statusUpdated)
                    {
                        const string statusText = "已取消着重号";
                        app.StatusBar = statusText;
                        InfoBox.ShowInfo(statusText);
                    }
                }
            });
        }

        /// <summary>
        /// 切换隐藏文字状态
        /// </summary>
        public static async Task ToggleHiddenText()
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(app, "隐藏或显示文字"))
                {
                    return;
                }

                var selection = app.Selection;
                Microsoft.Office.Interop.Word.Range targetRange = null;

                // Only an explicit selection is accepted. Without one, a warning is shown and
                // nothing changes.
                if (Word.Common.WordOperators.HasRealSelection(selection))
                {
                    targetRange = selection.Range;
                }
                else
                {
                    InfoBox.ShowWarning("请先选中要隐藏或显示的文字。");
                    return;
                }

                bool recordStarted = false;
                bool statusUpdated = false;
                bool originalScreenUpdating = true;
                try
                {
                    try
                    {
                        originalScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    // The undo record uses the same name as HideSelectedText, so both actions
                    // appear under that name in Word's undo list.
                    recordStarted = TryStartCustomRecord(app, "隐藏选定文字");
                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    // Word reports -1 (true) only when the whole range is hidden, and that case is
                    // made visible again. Any other value, including a partly hidden range, hides
                    // the whole selection.
                    if (targetRange.Font.Hidden == -1)
                    {
                        targetRange.Font.Hidden = 0;
                    }
                    else
                    {
                        targetRange.Font.Hidden = -1; // -1表示隐藏
                    }

                    statusUpdated = true;
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("隐藏选定文字时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = originalScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (recordStarted)
                    {
                        EndCustomRecord(app);
                    }

                    if (statusUpdated)
                    {
                        // Hidden is read again after the change so the message matches the actual
                        // result. A value of -1 gives the hidden message, anything else the shown
                        // message.
                        var statusText = targetRange.Font.Hidden == -1 ? "已隐藏选定文字" : "已显示选定文字";
                        app.StatusBar = statusText;
                        InfoBox.ShowInfo(statusText);
                    }
                }
            });
        }

        /// <summary>
        /// 隐藏文字
        /// </summary>
        public static async Task HideSelectedText()
        {
            // One-way version of ToggleHiddenText. It hides the explicit selection with the same
            // guard, undo and screen-updating order and a fixed status text.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(app, "隐藏选定文字"))
                {
                    return;
                }

                var selection = app.Selection;
                Microsoft.Office.Interop.Word.Range targetRange = null;

                if (Word.Common.WordOperators.HasRealSelection(selection))
                {
                    targetRange = selection.Range;
                }
                else
                {
                    InfoBox.ShowWarning("请先选中要隐藏的文字。");
                    return;
                }

                var undoRecord = app.UndoRecord;
                bool recordStarted = false;
                bool originalScreenUpdating = true;
                bool statusUpdated = false;
                try
                {
                    try
                    {
                        originalScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    recordStarted = TryStartCustomRecord(app, "隐藏选定文字");
                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    // -1 is Word's true value for this property and 0 is false. Writing -1 hides
                    // every character in the range at once.
                    targetRange.Font.Hidden = -1; // -1表示隐藏
                    statusUpdated = true;
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("隐藏选定文字时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = originalScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (recordStarted)
                    {
                        EndCustomRecord(app);
                    }

                    if (statusUpdated)
                    {
                        const string statusText = "已隐藏选定文字";
                        app.StatusBar = statusText;
                        InfoBox.ShowInfo(statusText);
                    }
                }
            });
        }

        /// <summary>
        /// 显示文字
        /// </summary>
        public static async Task ShowSelectedText()
        {
            // Mirror of HideSelectedText that sets Hidden to 0, making the selected text visible
            // again under its own undo record name.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(app, "显示选定文字"))
                {
                    return;
                }

                var selection = app.Selection;
                Microsoft.Office.Interop.Word.Range targetRange = null;

                if (Word.Common.WordOperators.HasRealSelection(selection))
                {
                    targetRange = selection.Range;
                }
                else
                {
                    InfoBox.ShowWarning("请先选中要显示的文字。");
                    return;
                }

                var undoRecord = app.UndoRecord;
                bool recordStarted = false;
                bool originalScreenUpdating = true;
                bool statusUpdated = false;
                try
                {
                    try
                    {
                        originalScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    recordStarted = TryStartCustomRecord(app, "显示选定文字");
                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    targetRange.Font.Hidden = 0; // 0表示显示
                    statusUpdated = true;
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("显示选定文字时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = originalScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (recordStarted)
                    {
                        EndCustomRecord(app);
                    }

                    if (statusUpdated)
                    {
                        const string statusText = "已显示选定文字";
                        app.StatusBar = statusText;
                        InfoBox.ShowInfo(statusText);
                    }
                }
            });
        }

        /// <summary>
        /// 检查文档是否可编辑
        /// </summary>
        private static bool EnsureDocumentEditable(Microsoft.Office.Interop.Word.Application app, string operationName)
        {
            // Returns true when there is no application or document, so it only guards against
            // protection. Every caller checks for a missing document itself before calling it. A
            // protected document gets a warning with operationName inserted into the message, and
            // false is returned.
            if (app?.ActiveDocument == null ||
                app.ActiveDocument.ProtectionType == Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
            {
                return true;
            }

            InfoBox.ShowWarning($"文档受保护，无法{operationName}。");
            return false;
        }

        private static bool IsCompleteParagraphSelection(Microsoft.Office.Interop.Word.Selection selection)
        {
            // A null selection, or one that HasRealSelection rejects, counts as incomplete.
            if (selection == null || !Word.Common.WordOperators.HasRealSelection(selection))
            {
                return false;
            }

            try
            {
                var paragraphs = selection.Range.Paragraphs;
                if (paragraphs == null || paragraphs.Count == 0)
                {
                    return false;
                }

                // The selection must start at or before the first paragraph's start. It must also
                // end no earlier than one character before the last paragraph's end, which lets it
                // leave out the final paragraph mark. For example, a paragraph spanning 10–25
                // accepts a selection of 10–24 but not 11–25 or 10–23.
                var firstParagraph = paragraphs[1];
                var lastParagraph = paragraphs[paragraphs.Count];
                return selection.Start <= firstParagraph.Range.Start
                    && selection.End >= lastParagraph.Range.End - 1;
            }
            catch
            {
                // Any COM error while inspecting the paragraphs counts as an incomplete selection,
                // which makes HandleSetTitleFont reject the request.
                return false;
            }
        }

        /// <summary>
        /// 获取公文标题字体列表
        /// </summary>
        private static async Task<JToken> HandleGetTitleFonts(JToken payload)
        {
            // Builds the fonts the pane may offer. The preset list is filtered to names that
            // GetSystemFonts also returns, compared case-insensitively and kept in preset order.
            // For example, if only 黑体 and 仿宋 are installed, the reply lists 仿宋 then 黑体.
            try
            {
                var titleFonts = new List<string>
                {
                    "宋体",
                    "Adobe 仿宋 Std R",
                    "Adobe 末体 Std L",
                    "Adobe 楷体 Std R",
                    "Adobe 繁黑體 Std B",
                    "Adobe 黑体 Std R",
                    "仿宋",
                    "华文中宋",
                    "华文仿宋",
                    "华文宋体",
                    "华文楷体",
                    "华文细黑",
                    "华文行楷",
                    "未体-方正超大字符集",
                    "微款正黑體",
                    "微款正黑體 Light",
                    "微软雅黑",
                    "微软雅黑 Light",
                    "新宋体",
                    "楷体",
                    "汉仪中黑 197",
                    "黑体"
                };

                var systemFonts = Word.Common.WordOperators.GetSystemFonts();
                var availableTitleFonts = titleFonts
                    .Where(font => systemFonts.Any(systemFont => string.Equals(systemFont, font, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                // Fall back to the first system fonts when none of the presets is installed.
                if (!availableTitleFonts.Any())
                {
                    // Take(50) caps the fallback list. With fewer installed fonts all of them are
                    // returned, and an empty system list yields an empty reply that still reports
                    // success.
                    availableTitleFonts = systemFonts.Take(50).ToList();
                }

                LogHelper.Info($"获取公文标题字体列表成功，共{availableTitleFonts.Count}个字体");

                return JToken.FromObject(new
                {
                    success = true,
                    fonts = availableTitleFonts,
                    message = "获取公文标题字体列表成功"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取公文标题字体列表时出错: {ex.Message}");
                InfoBox.ShowError($"获取公文标题字体列表时出错: {ex.Message}");
                // The failure reply carries an empty fonts array alongside success false and the
                // message.
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message,
                    fonts = new List<string>()
                });
            }
        }

        /// <summary>
        /// 设置公文标题字体
        /// </summary>
        private static async Task<JToken> HandleSetTitleFont(JToken payload)
        {
            // Applies a title look to complete selected paragraphs or, with no selection, to the
            // paragraph holding the cursor. The look is an East Asian font name, a 21.75-point
            // size, bold and centred alignment. A null or empty fontName is rejected before any
            // Word work, but the name is not checked against the installed fonts.
            try
            {
                string fontName = payload["fontName"]?.Value<string>();

                if (string.IsNullOrEmpty(fontName))
                {
                    InfoBox.ShowError("字体名称不能为空");
                    return JToken.FromObject(new { success = false, message = "字体名称不能为空" });
                }

                await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    try
                    {
                        var app = WordStaHandler.Instance.GetApplication();
                        if (app == null || app.ActiveDocument == null)
                        {
                            throw new InvalidOperationException("Word 应用程序或文档未初始化");
                        }

                        if (app.ActiveDocument.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                        {
                            throw new InvalidOperationException("文档受保护，无法设置公文标题字体。");
                        }

                        var selection = app.Selection;
                        Microsoft.Office.Interop.Word.Range targetRange = null;

                        if (selection == null)
                        {
                            throw new InvalidOperationException("未检测到活动 Word 选区，请先在文档中定位光标后重试。");
                        }

                        // An explicit selection must cover whole paragraphs and lie outside
                        // tables, because the centring below changes the alignment of every
                        // paragraph the range touches.
                        if (Word.Common.WordOperators.HasRealSelection(selection))
                        {
                            if (!IsCompleteParagraphSelection(selection))
                            {
                                throw new InvalidOperationException("公文标题字体会同时调整段落对齐，请选中完整段落后再设置。");
                            }
                            if (Word.Common.WordHelper.IsRangeInTable(selection.Range))
                            {
                                throw new InvalidOperationException("公文标题字体不能应用到表格内，请将光标定位到表格外的标题段落。");
                            }
                            targetRange = selection.Range;
                        }
                        else
                        {
                            // 如果没有选中文本，则应用到当前段落
                            var paragraphs = selection.Paragraphs;
                            if (paragraphs != null && paragraphs.Count > 0)
                            {
                                // The paragraph and paragraphs COM objects are released once the
                                // range has been taken from them. targetRange stays in use below.
                                Microsoft.Office.Interop.Word.Paragraph currentParagraph = null;
                                try
                                {
                                    currentParagraph = paragraphs[1];
                                    targetRange = currentParagraph.Range;
                                }
                                finally
                                {
                                    try
                                    {
                                        if (currentParagraph != null) Marshal.ReleaseComObject(currentParagraph);
                                    }
                                    catch { }
                                    try { Marshal.ReleaseComObject(paragraphs); } catch { }
                                }
                            }
                            else if (paragraphs != null)
                            {
                                try { Marshal.ReleaseComObject(paragraphs); } catch { }
                            }
                            // With no paragraph to format, the callback returns without changing
                            // anything or raising an error.
                            if (targetRange == null)
                            {
                                return;
                            }

                            // The table check runs on the chosen paragraph range, matching the
                            // check already done on explicit selections.
                            if (Word.Common.WordHelper.IsRangeInTable(targetRange))
                            {
                                throw new InvalidOperationException("公文标题字体不能应用到表格内，请将光标定位到表格外的标题段落。");
                            }
                        }

                        var undoRecord = app.UndoRecord;
                        bool recordStarted = false;
                        bool originalScreenUpdating = true;
                        bool statusUpdated = false;
                        try
                        {
                            try
                            {
                                originalScreenUpdating = app.ScreenUpdating;
                            }
                            catch
                            {
                            }

                            // One undo record covers all four title changes. NameFarEast sets only
                            // the East Asian font, so Latin characters keep their current font.
                            // Size, bold and centring apply to the whole range.
                            recordStarted = TryStartCustomRecord(app, "设置公文标题字体");
                            try
                            {
                                app.ScreenUpdating = false;
                            }
                            catch
                            {
                            }

                            // 设置公文标题字体
                            targetRange.Font.NameFarEast = fontName;
                            // 设置公文标题字号
                            targetRange.Font.Size = 21.75f;
                            // 设置公文标题加粗
                            targetRange.Font.Bold = 1;

                            // 设置公文标题对齐方式 (居中)
                            targetRange.ParagraphFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter;

                            statusUpdated = true;
                            LogHelper.Info($"成功设置公文标题字体: {fontName}");
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"设置公文标题字体时出错: {ex.Message}");
                            InfoBox.ShowError("设置公文标题字体时出错: " + ex.Message);
                            // Rethrown after logging, so the outer STA catch and then the method's
                            // own catch each log and show the error under their own wording. The
                            // method's catch finally returns success false.
                            throw;
                        }
                        finally
                        {
                            try
                            {
                                app.ScreenUpdating = originalScreenUpdating;
                            }
                            catch
                            {
                            }

                            // Closes the record through the UndoRecord read before it was opened,
                            // and swallows any error just as EndCustomRecord does.
                            if (recordStarted)
                            {
                                try
                                {
                                    undoRecord.EndCustomRecord();
                                }
                                catch
                                {
                                }
                            }

                            if (statusUpdated)
                            {
                                var statusText = $"已设置选定文字为公文标题字体: {fontName}";
                                app.StatusBar = statusText;
                                InfoBox.ShowInfo(statusText);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"设置公文标题字体时出错: {ex.Message}");
                        InfoBox.ShowError($"设置公文标题字体时出错: {ex.Message}");
                        throw;
                    }
                });

                return JToken.FromObject(new
                {
                    success = true,
                    message = "公文标题字体设置成功"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"处理设置公文标题字体请求时出错: {ex.Message}");
                InfoBox.ShowError($"处理设置公文标题字体请求时出错: {ex.Message}");
                return JToken.FromObject(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        private static bool TryStartCustomRecord(Microsoft.Office.Interop.Word.Application app, string recordName)
        {
            // Reports whether StartCustomRecord succeeded instead of throwing. Callers can then
            // keep formatting without an undo group and know whether a matching EndCustomRecord is
            // due.
            try
            {
                var undoRecord = app.UndoRecord;
                undoRecord.StartCustomRecord(recordName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void EndCustomRecord(Microsoft.Office.Interop.Word.Application app)
        {
            // Ends the open custom undo record and ignores any COM failure. Every caller runs it
            // inside a finally block, where a new exception would replace the one already
            // propagating.
            try
            {
                var undoRecord = app.UndoRecord;
                undoRecord.EndCustomRecord();
            }
            catch
            {
            }
        }
    }
}
