/*
 * Word ribbon actions for official-document layout: removing the bottom border from header
 * paragraphs and inserting page numbers styled as "— n —" in the page-number font from
 * OfficialSettings. Each public action runs its work on the Word STA thread through
 * WordStaHandler. It checks that a document is open and unprotected, wraps the edits in one custom
 * undo record with screen updating turned off, and restores both in a finally block before
 * reporting through the status bar and InfoBox. The three footer actions share one pipeline:
 * GetLinkedSectionRange finds the run of sections whose primary footers are chained by
 * LinkToPrevious, RemovePageNumbersInRange clears that run, and an Insert*PageNumber helper writes
 * a new line into the run's first section through AppendPageNumberLine. COM objects obtained along
 * the way are handed to ReleaseOwnedComObject in finally blocks.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Miravik.Common;
using Miravik.Mix.Controls;
using System.Drawing;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    using Word = Microsoft.Office.Interop.Word;

    /// <summary>
    /// Stateless: every member is static, and the private helpers are only called from inside the
    /// delegates the public actions pass to WordStaHandler.
    /// </summary>
    public class HeaderFooterManager
    {
        /// <summary>
        /// 删除所选页眉底部横线
        /// </summary>
        public static async Task RemoveHeaderBottomBorder(bool onlySelection = false)
        {
            // All Word calls happen inside this delegate, which WordStaHandler runs on its STA
            // thread; nothing is touched from the calling thread.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                // This check sits outside the try block, so the exception is not turned into an
                // InfoBox message here; it leaves the delegate and goes to whatever
                // InvokeOnSTAAsync does with it.
                if (app == null || app.ActiveDocument == null)
                {
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                }
                // A protected document gets a warning and the method ends before any undo record
                // or screen-updating change is made, so there is nothing to restore.
                if (!EnsureDocumentEditable(app, "删除页眉横线"))
                {
                    return;
                }

                // 获取当前文档和选区
                Word.Selection selection = app.Selection;
                // Captured once and used in the finally block to close the custom record.
                Word.UndoRecord undoRecord = app.UndoRecord;
                var customRecordStarted = false;
                // Defaults to true so that, if reading ScreenUpdating fails, the finally block
                // turns screen updating back on instead of leaving it off.
                var screenUpdating = true;
                // removedCount and hasError are read by the finally block to choose the status
                // text, so they must be up to date before any return or exception.
                var removedCount = 0;
                var hasError = false;
                
                try
                {
                    try
                    {
                        screenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    // Only a record that actually started is ended later; if Word refuses to start
                    // one, the edits go ahead without it.
                    customRecordStarted = TryStartCustomRecord(app, "删除页眉横线");

                    try
                    {
                        // Turned off only after the original value was saved, so the restore in
                        // finally puts back whatever the user had.
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    // 检查当前是否在页眉中
                    if (selection != null && selection.HeaderFooter != null && selection.HeaderFooter.IsHeader)
                    {
                        // 处理当前页眉
                        foreach (Word.Paragraph para in selection.HeaderFooter.Range.Paragraphs)
                        {
                            try
                            {
                                // Setting the line style to none removes the bottom border; each
                                // paragraph counts once the assignment succeeds, whether or not it
                                // had a border, so removedCount is the number of paragraphs
                                // touched, not of lines found.
                                para.Borders[Word.WdBorderType.wdBorderBottom].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                                removedCount++;
                            }
                            catch
                            {
                                // 忽略无法访问的边框
                            }
                        }
                        // With the cursor in a header only that header is handled, even when
                        // onlySelection is false; the return still runs the finally block, which
                        // restores state and shows the result.
                        return;
                    }

                    // With onlySelection true and the cursor outside a header, the document-wide
                    // pass is skipped and control falls through to the warning below.
                    if (!onlySelection)
                    {
                        // 如果不在页眉中，处理所有节的页眉
                        foreach (Word.Section section in app.ActiveDocument.Sections)
                        {
                            // 处理三种类型的页眉：主页眉、首页页眉和偶数页页眉
                            var indices = new[] { Word.WdHeaderFooterIndex.wdHeaderFooterPrimary, 
                                                 Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage,
                                                 Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages };
                            
                            // Each section is tried with its primary, first-page and even-page
                            // headers; a header whose Exists is false is skipped, and a COM
                            // failure on one header is swallowed so the remaining headers are
                            // still processed.
                            foreach (var index in indices)
                            {
                                try
                                {
                                    Word.HeaderFooter headerFooter = section.Headers[index];
                                    if (headerFooter.Exists)
                                    {
                                        foreach (Word.Paragraph para in headerFooter.Range.Paragraphs)
                                        {
                                            try
                                            {
                                                para.Borders[Word.WdBorderType.wdBorderBottom].LineStyle = Word.WdLineStyle.wdLineStyleNone;
                                                removedCount++;
                                            }
                                            catch
                                            {
                                                // 忽略无法访问的边框
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    // 忽略不存在的页眉
                                }
                            }
                        }
                        // This pass also ends through finally, where the count picks the message;
                        // for example, two sections whose primary headers hold one paragraph each,
                        // with no first-page or even-page headers, give a count of 2.
                        return;
                    }

                    // Reached only when onlySelection is true and the cursor is not in a header;
                    // the finally block then runs with removedCount at 0 and no error, so a second
                    // warning about finding no paragraphs follows this one.
                    InfoBox.ShowWarning("无法取得当前页眉，请将光标置于页眉中后重试。");
                }
                catch (Exception ex)
                {
                    // hasError switches the final text to the incomplete variant and suppresses
                    // the InfoBox in finally, since the error box has already been shown.
                    hasError = true;
                    InfoBox.ShowError("删除页眉横线时出错：" + ex.Message);
                }
                finally
                {
                    // Restoring screen updating is wrapped on its own, so a failure here does not
                    // skip ending the undo record.
                    try
                    {
                        app.ScreenUpdating = screenUpdating;
                    }
                    catch
                    {
                    }

                    if (customRecordStarted)
                    {
                        try
                        {
                            undoRecord.EndCustomRecord();
                        }
                        catch
                        {
                        }
                    }

                    // Three outcomes: an error gives the incomplete text with the partial count
                    // (for example 3 paragraphs done before the failure), a count above zero gives
                    // the success text, and zero gives the nothing-found text.
                    var statusMessage = hasError
                        ? $"删除页眉横线未完成，已处理 {removedCount} 个段落。"
                        : removedCount > 0
                            ? $"已删除页眉横线，共处理 {removedCount} 个页眉段落。"
                            : "未找到可删除横线的页眉段落。";
                    // The status bar gets the message in every outcome; the InfoBox below appears
                    // only when no error was reported.
                    app.StatusBar = statusMessage;

                    if (!hasError)
                    {
                        if (removedCount > 0)
                        {
                            InfoBox.ShowInfo(statusMessage);
                        }
                        else
                        {
                            InfoBox.ShowWarning(statusMessage);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// 插入居中页码
        /// 页码将插入到光标所在的节对应的整个节：
        /// - 如果光标在第一节（前置部分）：插入第1节到第一个非section链接节
        /// - 如果光标在section链接节：找到当前节所属的整个节（从起始节到结束节）
        /// 格式为 "— 页码 —"，按指定字体设置
        /// </summary>
        public static async Task InsertPageNumberCenter()
        {
            // Same outer frame as the other page-number actions: validate, save ScreenUpdating,
            // start the undo record, do the work, then restore in finally.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                }
                if (!EnsureDocumentEditable(app, "插入居中页码"))
                {
                    return;
                }

                Word.Selection selection = app.Selection;
                // Sections[1] is read below, so an empty Sections collection must stop here before
                // any undo record is opened.
                if (selection == null || selection.Sections.Count == 0)
                {
                    InfoBox.ShowWarning("无法确定当前光标所在的节，请先在正文中定位光标后再插入页码。");
                    return;
                }

                var undoRecord = app.UndoRecord;
                var customRecordStarted = false;
                var previousScreenUpdating = true;
                try
                {
                    try
                    {
                        previousScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    customRecordStarted = TryStartCustomRecord(app, "插入居中页码");

                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    Word.Section currentSection = null;
                    Word.Section targetSection = null;
                    // Assigned only inside the inner try; if anything there throws, control goes
                    // to the outer catch before these are read for the status text.
                    int startSectionIdx;
                    int endSectionIdx;

                    try
                    {
                        // 获取当前节对象
                        currentSection = selection.Sections[1];
                        
                        // 确定页码覆盖的是当前光标所在节对应的整个节
                        var sectionRange = GetLinkedSectionRange(app, currentSection);
                        // For example, with five sections where sections 2, 3 and 4 have primary
                        // footers linked to the previous section and section 5 does not, a cursor
                        // in section 3 gives (1, 4).
                        startSectionIdx = sectionRange.startIndex;
                        endSectionIdx = sectionRange.endIndex;

                        // 对目标节范围内的所有节先进行擦除操作
                        RemovePageNumbersInRange(app, startSectionIdx, endSectionIdx);

                        // 获取目标节
                        targetSection = app.ActiveDocument.Sections[startSectionIdx];
                        
                        // 使用目标节插入页码，确保对整个节段范围内的所有节生效
                        InsertCenteredPageNumber(app, targetSection);
                    }
                    finally
                    {
                        // Released in reverse order of acquisition; either may still be null if an
                        // earlier step threw, which ReleaseOwnedComObject ignores.
                        ReleaseOwnedComObject(targetSection);
                        ReleaseOwnedComObject(currentSection);
                    }

                    // The reported range is the one computed above, as 1-based section indices.
                    string statusText = $"居中页码插入完成（第{startSectionIdx}节 - 第{endSectionIdx}节）";
                    app.StatusBar = statusText;
                    InfoBox.ShowInfo(statusText);
                }
                catch (Exception ex)
                {
                    // Failures from InsertCenteredPageNumber arrive here after being logged,
                    // because it rethrows; GetLinkedSectionRange and RemovePageNumbersInRange log
                    // and swallow theirs instead, so those never reach this catch.
                    InfoBox.ShowError("插入居中页码时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = previousScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (customRecordStarted)
                    {
                        // The shared helper reads app.UndoRecord again instead of using a captured
                        // reference.
                        EndCustomRecord(app);
                    }
                }
            });
        }

        /// <summary>
        /// 插入右侧页码
        /// 页码将插入到光标所在的节对应的整个节：
        /// - 如果光标在第一节（前置部分）：插入第1节到第一个非section链接节
        /// - 如果光标在section链接节：找到当前节所属的整个节（从起始节到结束节）
        /// 格式为 "— 页码 —"，按指定字体设置
        /// </summary>
        public static async Task InsertPageNumberRight()
        {
            // Same sequence as InsertPageNumberCenter; only the final helper differs, writing a
            // right-aligned line.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                }
                if (!EnsureDocumentEditable(app, "插入右侧页码"))
                {
                    return;
                }

                Word.Selection selection = app.Selection;
                if (selection == null || selection.Sections.Count == 0)
                {
                    InfoBox.ShowWarning("无法确定当前光标所在的节，请先在正文中定位光标后再插入页码。");
                    return;
                }

                var customRecordStarted = false;
                var previousScreenUpdating = true;
                try
                {
                    try
                    {
                        previousScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    customRecordStarted = TryStartCustomRecord(app, "插入右侧页码");

                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    Word.Section currentSection = null;
                    Word.Section targetSection = null;
                    int startSectionIdx;
                    int endSectionIdx;

                    try
                    {
                        // 获取当前节对象
                        currentSection = selection.Sections[1];
                        
                        // 确定页码覆盖的是当前光标所在节对应的整个节
                        var sectionRange = GetLinkedSectionRange(app, currentSection);
                        startSectionIdx = sectionRange.startIndex;
                        endSectionIdx = sectionRange.endIndex;

                        // 对目标节范围内的所有节先进行擦除操作
                        RemovePageNumbersInRange(app, startSectionIdx, endSectionIdx);

                        // 获取目标节
                        targetSection = app.ActiveDocument.Sections[startSectionIdx];
                        
                        // 使用目标节插入页码，确保对整个节段范围内的所有节生效
                        InsertRightPageNumber(app, targetSection);
                    }
                    finally
                    {
                        ReleaseOwnedComObject(targetSection);
                        ReleaseOwnedComObject(currentSection);
                    }

                    string statusText = $"右侧页码插入完成（第{startSectionIdx}节 - 第{endSectionIdx}节）";
                    app.StatusBar = statusText;
                    InfoBox.ShowInfo(statusText);
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("插入右侧页码时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = previousScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (customRecordStarted)
                    {
                        EndCustomRecord(app);
                    }
                }
            });
        }

        /// <summary>
        /// 插入外侧页码
        /// 页码将插入到光标所在的节对应的整个节：
        /// - 如果光标在第一节（前置部分）：插入第1节到第一个非section链接节
        /// - 如果光标在section链接节：找到当前节所属的整个节（从起始节到结束节）
        /// 奇数页：右侧；偶数页：左侧，格式为 "— 页码 —"，按指定字体设置。
        /// 注意：文档仅1页时该功能不可用（奇偶页不区分）。
        /// </summary>
        public static async Task InsertPageNumberOutside()
        {
            // Same sequence as the other two footer actions, with a page-count check before any
            // change.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                }
                if (!EnsureDocumentEditable(app, "插入外侧页码"))
                {
                    return;
                }

                Word.Selection selection = app.Selection;
                if (selection == null || selection.Sections.Count == 0)
                {
                    InfoBox.ShowWarning("无法确定当前光标所在的节，请先在正文中定位光标后再插入页码。");
                    return;
                }

                // pageInfoAvailable separates a real count from a failed read: if the pane or its
                // Pages cannot be read, the check below is skipped and the insertion proceeds.
                var pageCount = 0;
                var pageInfoAvailable = false;
                try
                {
                    pageCount = app.ActiveWindow.Panes[1].Pages.Count;
                    pageInfoAvailable = true;
                }
                catch
                {
                }

                // Only a confirmed count of 0 or 1 blocks the action; this happens before the undo
                // record starts, so nothing needs restoring.
                if (pageInfoAvailable && pageCount <= 1)
                {
                    InfoBox.ShowWarning("文档仅为1页时，无法设置外侧页码。");
                    return;
                }

                var customRecordStarted = false;
                var previousScreenUpdating = true;
                try
                {
                    try
                    {
                        previousScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    customRecordStarted = TryStartCustomRecord(app, "插入外侧页码");

                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    Word.Section currentSection = null;
                    Word.Section targetSection = null;
                    int startSectionIdx;
                    int endSectionIdx;

                    try
                    {
                        // 获取当前节对象
                        currentSection = selection.Sections[1];
                        
                        // 确定页码覆盖的是当前光标所在节对应的整个节
                        var sectionRange = GetLinkedSectionRange(app, currentSection);
                        startSectionIdx = sectionRange.startIndex;
                        endSectionIdx = sectionRange.endIndex;

                        // 对目标节范围内的所有节先进行擦除操作
                        RemovePageNumbersInRange(app, startSectionIdx, endSectionIdx);

                        // 获取目标节
                        targetSection = app.ActiveDocument.Sections[startSectionIdx];
                        
                        // 使用目标节插入页码，确保对整个节段范围内的所有节生效
                        InsertOutsidePageNumber(app, targetSection);
                    }
                    finally
                    {
                        ReleaseOwnedComObject(targetSection);
                        ReleaseOwnedComObject(currentSection);
                    }

                    string statusText = $"外侧页码插入完成（第{startSectionIdx}节 - 第{endSectionIdx}节）";
                    app.StatusBar = statusText;
                    InfoBox.ShowInfo(statusText);
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("插入外侧页码时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = previousScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (customRecordStarted)
                    {
                        EndCustomRecord(app);
                    }
                }
            });
        }

        /// <summary>
        /// 在光标处插入页码
        /// 直接在当前光标位置插入页码，格式为 "— 页码 —"，按指定字体设置
        /// </summary>
        public static async Task InsertPageNumberAtCursor()
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                var app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new System.InvalidOperationException("Word 应用程序或文档未初始化");
                }
                if (!EnsureDocumentEditable(app, "插入页码"))
                {
                    return;
                }

                Word.Selection selection = app.Selection;
                // A non-empty selection is refused because InsertPageNumberField derives the field
                // position from the range start plus the prefix length, which is only right for a
                // collapsed range.
                if (selection == null || selection.Start != selection.End)
                {
                    InfoBox.ShowWarning("请先取消文本选区，再在需要的位置插入页码。");
                    return;
                }

                var customRecordStarted = false;
                var previousScreenUpdating = true;
                try
                {
                    try
                    {
                        previousScreenUpdating = app.ScreenUpdating;
                    }
                    catch
                    {
                    }

                    customRecordStarted = TryStartCustomRecord(app, "光标处插入页码");

                    try
                    {
                        app.ScreenUpdating = false;
                    }
                    catch
                    {
                    }

                    // Duplicate gives the helper its own Range to collapse and extend.
                    Word.Range cursorRange = selection.Range.Duplicate;
                    try
                    {
                        InsertPageNumberField(cursorRange);
                    }
                    finally
                    {
                        try
                        {
                            // Released here because the helper releases only the ranges and field
                            // it creates itself.
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(cursorRange);
                        }
                        catch
                        {
                        }
                    }

                    // This completion text is shown even after an error inside
                    // InsertPageNumberField, because that helper reports its own error and does
                    // not rethrow.
                    string statusText = "光标处页码插入完成";
                    app.StatusBar = statusText;
                    InfoBox.ShowInfo(statusText);
                }
                catch (Exception ex)
                {
                    InfoBox.ShowError("光标处插入页码时出错: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        app.ScreenUpdating = previousScreenUpdating;
                    }
                    catch
                    {
                    }

                    if (customRecordStarted)
                    {
                        EndCustomRecord(app);
                    }
                }
            });
        }

        /// <summary>
        /// 在指定节的页脚插入居中页码（底层实现，不检测链接情况）
        /// </summary>
        private static void InsertCenteredPageNumber(Word.Application app, Word.Section section)
        {
            // Null input is a silent no-op.
            if (app == null || section == null)
            {
                return;
            }

            Word.HeaderFooter footer = null;
            Word.PageNumbers pageNumbers = null;
            try
            {
                // The font is read once and passed to AppendPageNumberLine, which applies it to
                // the whole "— n —" run.
                var pageNumberFont = OfficialSettings.PageNumberFont;

                // 偶数页页脚插入设置为 false
                section.PageSetup.OddAndEvenPagesHeaderFooter = 0;

                // Only the primary footer of the first section in the range is written; sections
                // after it in the range still have LinkToPrevious set and so show this same
                // footer.
                footer = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                // Breaking the link keeps the new line out of the footer of the section before the
                // range, which this footer would otherwise share.
                footer.LinkToPrevious = false;

                // 居中使用 wdAlignParagraphCenter (1)
                AppendPageNumberLine(footer, Word.WdParagraphAlignment.wdAlignParagraphCenter, pageNumberFont);
                
                // 设置初始页码
                pageNumbers = footer.PageNumbers;
                // Numbering restarts at 1 in this section, so each linked run counts its own
                // pages; a run starting at section 3 shows "— 1 —" on its first page.
                pageNumbers.RestartNumberingAtSection = true;
                pageNumbers.StartingNumber = 1;
            }
            catch (Exception ex)
            {
                // Logged and rethrown so the public action's catch shows the error and skips its
                // success message.
                LogHelper.WriteLog("静默插入居中页码时出错: " + ex.Message);
                throw;
            }
            finally
            {
                ReleaseOwnedComObject(pageNumbers);
                ReleaseOwnedComObject(footer);
            }
        }

        /// <summary>
        /// 在指定节的页脚插入右侧页码
        /// </summary>
        private static void InsertRightPageNumber(Word.Application app, Word.Section section)
        {
            if (app == null || section == null)
            {
                return;
            }

            Word.HeaderFooter footer = null;
            Word.PageNumbers pageNumbers = null;
            try
            {
                var pageNumberFont = OfficialSettings.PageNumberFont;

                // 偶数页页脚插入设置为 false
                section.PageSetup.OddAndEvenPagesHeaderFooter = 0;

                // Same steps as InsertCenteredPageNumber; the only difference is the right
                // alignment passed to AppendPageNumberLine.
                footer = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                footer.LinkToPrevious = false;

                // 右对齐使用 wdAlignParagraphRight (2)
                AppendPageNumberLine(footer, Word.WdParagraphAlignment.wdAlignParagraphRight, pageNumberFont);
                
                // 设置初始页码
                pageNumbers = footer.PageNumbers;
                pageNumbers.RestartNumberingAtSection = true;
                pageNumbers.StartingNumber = 1;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("静默插入右侧页码时出错: " + ex.Message);
                throw;
            }
            finally
            {
                ReleaseOwnedComObject(pageNumbers);
                ReleaseOwnedComObject(footer);
            }
        }

        /// <summary>
        /// 在指定节的页脚插入外侧页码
        /// </summary>
        private static void InsertOutsidePageNumber(Word.Application app, Word.Section section)
        {
            if (app == null || section == null)
            {
                return;
            }

            Word.HeaderFooter oddFooter = null;
            Word.HeaderFooter evenFooter = null;
            Word.PageNumbers pageNumbers = null;
            try
            {
                var pageNumberFont = OfficialSettings.PageNumberFont;

                // 偶数页页脚插入设置为 true
                section.PageSetup.OddAndEvenPagesHeaderFooter = -1;

                // With odd and even footers turned on, the primary footer serves odd pages and the
                // even-pages footer serves even pages, so each gets its own line: right on odd,
                // left on even.
                oddFooter = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                evenFooter = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages];
                // Both footers are unlinked; unlinking only one would leave the other sharing
                // content with the previous section.
                oddFooter.LinkToPrevious = false;
                evenFooter.LinkToPrevious = false;

                // 奇数页页码在右
                AppendPageNumberLine(oddFooter, Word.WdParagraphAlignment.wdAlignParagraphRight, pageNumberFont);
                // 偶数页页码在左
                AppendPageNumberLine(evenFooter, Word.WdParagraphAlignment.wdAlignParagraphLeft, pageNumberFont);
                
                // 设置初始页码
                pageNumbers = oddFooter.PageNumbers;
                // The restart settings are applied through the primary footer's PageNumbers only.
                pageNumbers.RestartNumberingAtSection = true;
                pageNumbers.StartingNumber = 1;
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("静默插入外侧页码时出错: " + ex.Message);
                throw;
            }
            finally
            {
                ReleaseOwnedComObject(pageNumbers);
                ReleaseOwnedComObject(evenFooter);
                ReleaseOwnedComObject(oddFooter);
            }
        }

        /// <summary>
        /// 获取被节链接组包含的节范围（从当前节向前向后查找）
        /// 返回 (startIndex, endIndex)，从1开始的节索引
        /// </summary>
        private static (int startIndex, int endIndex) GetLinkedSectionRange(Word.Application app, Word.Section currentSection)
        {
            // Falls back to (1, 1) when there is nothing to inspect; callers then clear and
            // rewrite section 1 only.
            if (app == null || app.ActiveDocument == null || currentSection == null)
            {
                return (1, 1);
            }

            // Only primary footers are examined; links on first-page or even-page footers do not
            // affect the range.
            int totalSections = app.ActiveDocument.Sections.Count;
            int currentIndex = currentSection.Index;
            int startIndex = currentIndex;
            int endIndex = currentIndex;

            try
            {
                // Section 1 has no predecessor, so the backward search is skipped and the range
                // starts at 1; the forward search below still runs and can extend endIndex.
                if (currentIndex == 1)
                {
                    // 第一节是前置部分，没有前一节可以链接，从第一节开始，向后查找链接节
                    startIndex = 1;
                    endIndex = currentIndex; // 默认返回1
                }
                else
                {
                    // 检查当前节的页脚是否链接到前一节
                    Word.HeaderFooter currentFooter = null;
                    try
                    {
                        currentFooter = currentSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        
                        // An unlinked footer marks the start of a run, so the current section is
                        // its own start.
                        if (!currentFooter.LinkToPrevious)
                        {
                            // 当前节有自己的页脚，从当前节开始
                            startIndex = currentIndex;
                        }
                        else
                        {
                            // 当前节链接到前一节，向前查找
                            for (int i = currentIndex - 1; i >= 1; i--)
                            {
                                Word.Section checkSection = null;
                                Word.HeaderFooter checkFooter = null;
                                try
                                {
                                    // Walks back until it meets a section whose footer is not
                                    // linked, or reaches section 1; that section becomes the
                                    // start, so if every section back to 1 is linked, the start is
                                    // 1.
                                    checkSection = app.ActiveDocument.Sections[i];
                                    checkFooter = checkSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                                    
                                    // 如果是第1节，或不链接到前一节，则停止
                                    if (i == 1 || !checkFooter.LinkToPrevious)
                                    {
                                        startIndex = i;
                                        break;
                                    }
                                }
                                finally
                                {
                                    ReleaseOwnedComObject(checkFooter);
                                    ReleaseOwnedComObject(checkSection);
                                }
                            }
                        }
                    }
                    finally
                    {
                        ReleaseOwnedComObject(currentFooter);
                    }
                }

                // 向后查找：从当前节下一节开始，如果下一节链接到前一节，继续包括
                for (int i = currentIndex + 1; i <= totalSections; i++)
                {
                    Word.Section checkSection = null;
                    Word.HeaderFooter checkFooter = null;
                    try
                    {
                        // Extends the end while each following section links back; the first
                        // unlinked section begins the next run and stops the loop, so the range
                        // never crosses it.
                        checkSection = app.ActiveDocument.Sections[i];
                        checkFooter = checkSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        
                        // 如果该节链接到前一节，则包括进来
                        if (checkFooter.LinkToPrevious)
                        {
                            endIndex = i;
                        }
                        else
                        {
                            // 该节不链接到前一节，停止查找
                            break;
                        }
                    }
                    finally
                    {
                        ReleaseOwnedComObject(checkFooter);
                        ReleaseOwnedComObject(checkSection);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown; the indices found so far are returned, which can be
                // narrower than the true run, e.g. (currentIndex, currentIndex) if the first
                // footer read fails.
                LogHelper.WriteLog("GetLinkedSectionRange 出错: " + ex.Message);
            }

            return (startIndex, endIndex);
        }

        /// <summary>
        /// 删除节范围内的所有节的页码（所有类型：主页脚、偶数页、首页）
        /// </summary>
        private static void RemovePageNumbersInRange(Word.Application app, int startIndex, int endIndex)
        {
            if (app == null || app.ActiveDocument == null)
            {
                return;
            }

            try
            {
                // Indices are 1-based and inclusive; the section count is read again on each pass,
                // and an end past the last section stops the loop instead of indexing out of
                // range.
                for (int i = startIndex; i <= endIndex; i++)
                {
                    if (i > app.ActiveDocument.Sections.Count)
                    {
                        break;
                    }

                    Word.Section section = null;
                    Word.HeaderFooter footer = null;
                    Word.HeaderFooter evenFooter = null;
                    Word.HeaderFooter firstFooter = null;
                    try
                    {
                        // Primary, even-page and first-page footers are all cleared, so numbers in
                        // any of the three footer kinds are removed before the new line is added.
                        section = app.ActiveDocument.Sections[i];
                        footer = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
                        evenFooter = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages];
                        firstFooter = section.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage];

                        // 删除所有类型的页码
                        RemovePageNumbers(footer);
                        RemovePageNumbers(evenFooter);
                        RemovePageNumbers(firstFooter);
                    }
                    finally
                    {
                        // Released in reverse order of acquisition, including the footers of
                        // sections that are only linked.
                        ReleaseOwnedComObject(firstFooter);
                        ReleaseOwnedComObject(evenFooter);
                        ReleaseOwnedComObject(footer);
                        ReleaseOwnedComObject(section);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure ends the whole loop at that section; it is logged and not rethrown, so
                // the insertion that follows in the caller still runs.
                LogHelper.WriteLog("删除指定范围页码时出错: " + ex.Message);
            }
        }

        /// <summary>
        /// 删除指定页脚中的所有页码
        /// </summary>
        private static void RemovePageNumbers(Word.HeaderFooter footer)
        {
            if (footer == null)
            {
                return;
            }

            Word.PageNumbers pageNumbers = null;
            try
            {
                // Works on the footer's PageNumbers collection, walked from Count down to 1 so
                // each Delete leaves the lower indices valid: with 3 entries it deletes 3, then 2,
                // then 1.
                pageNumbers = footer.PageNumbers;
                // 从后往前删除，避免删除导致索引变化
                for (int i = pageNumbers.Count; i >= 1; i--)
                {
                    Word.PageNumber pageNumber = null;
                    try
                    {
                        pageNumber = pageNumbers[i];
                        pageNumber.Delete();
                    }
                    finally
                    {
                        ReleaseOwnedComObject(pageNumber);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops the remaining deletions in this footer but is logged and
                // swallowed, so the caller goes on to the other footers.
                LogHelper.WriteLog("删除页脚中的页码时出错: " + ex.Message);
            }
            finally
            {
                ReleaseOwnedComObject(pageNumbers);
            }
        }

        /// <summary>
        /// Appends a new paragraph "— n —" at the end of a footer, where n is a PAGE field, with
        /// the given alignment; the order of steps matters because each insertion is positioned at
        /// the footer's end as it stands at that moment.
        /// </summary>
        private static void AppendPageNumberLine(Word.HeaderFooter footer, Word.WdParagraphAlignment alignment, System.Drawing.Font pageNumberFont)
        {
            Word.Range lineRange = null;
            Word.Range moveRange = null;
            Word.Range leadingRange = null;
            Word.Range trailingRange = null;
            Word.Field field = null;
            try
            {
                // Duplicate leaves footer.Range itself unchanged while this copy is collapsed to
                // the end of the footer.
                lineRange = footer.Range.Duplicate;
                lineRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                // The leading \r starts a new paragraph so the alignment set below does not change
                // existing footer text; InsertBefore grows lineRange to cover the three inserted
                // characters.
                lineRange.InsertBefore("\r— ");
                // Narrows lineRange to the last two characters, the dash and the space, so its
                // paragraph is the new one: inserted text at 40..43 gives 41..43.
                lineRange.SetRange(lineRange.End - 2, lineRange.End);
                lineRange.ParagraphFormat.Alignment = alignment;

                moveRange = lineRange.Duplicate;
                // The PAGE field goes right after the dash and space.
                moveRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                field = moveRange.Fields.Add(moveRange, Word.WdFieldType.wdFieldPage);
                try
                {
                    // A failed update is ignored and the inserted field is kept.
                    field.Update();
                }
                catch
                {
                }

                // The end of the footer is taken again, which now lies after the field, so the
                // suffix completes the line as dash, space, page, space, dash.
                leadingRange = footer.Range.Duplicate;
                leadingRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);
                leadingRange.InsertBefore(" —");

                trailingRange = footer.Range.Duplicate;
                // Spans from the start of the dash prefix to the end of the suffix, so prefix,
                // field and suffix all get the same font.
                trailingRange.SetRange(lineRange.Start, leadingRange.End);
                SetupPageNumberFont(trailingRange, pageNumberFont);
            }
            finally
            {
                // Released in reverse order of creation; with no catch here, an exception above
                // goes on to the Insert*PageNumber caller after this cleanup.
                ReleaseOwnedComObject(trailingRange);
                ReleaseOwnedComObject(leadingRange);
                ReleaseOwnedComObject(field);
                ReleaseOwnedComObject(moveRange);
                ReleaseOwnedComObject(lineRange);
            }
        }

        /// <summary>
        /// Returns true when there is no active document or no protection, so only a protected
        /// document blocks the action, after a warning that names the operation.
        /// </summary>
        private static bool EnsureDocumentEditable(Word.Application app, string operationName)
        {
            if (app?.ActiveDocument == null || app.ActiveDocument.ProtectionType == Word.WdProtectionType.wdNoProtection)
            {
                return true;
            }

            InfoBox.ShowWarning("文档受保护，无法" + operationName + "。");
            return false;
        }

        /// <summary>
        /// Reports whether the record started so the caller knows whether it must end it; any
        /// exception from Word is swallowed and gives false.
        /// </summary>
        private static bool TryStartCustomRecord(Word.Application app, string recordName)
        {
            try
            {
                app.UndoRecord.StartCustomRecord(recordName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the current custom undo record, ignoring failures so it can be called from
        /// finally blocks without replacing an exception already in flight.
        /// </summary>
        private static void EndCustomRecord(Word.Application app)
        {
            try
            {
                app.UndoRecord.EndCustomRecord();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decrements the runtime wrapper's reference count for a COM object the caller obtained;
        /// null is ignored, and any exception, such as the ArgumentException raised for a non-COM
        /// object, is swallowed.
        /// </summary>
        private static void ReleaseOwnedComObject(object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(comObject);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 在光标处插入页码域（带"— "前缀和" —"后缀）
        /// 格式为："— 页码 —"
        /// </summary>
        private static void InsertPageNumberField(Word.Range cursorRange)
        {
            // Null input is a silent no-op. A collapsed range is expected, as
            // InsertPageNumberAtCursor guarantees, because later positions are derived from the
            // original start.
            if (cursorRange == null)
            {
                return;
            }

            Word.Range fieldRange = null;
            Word.Range suffixRange = null;
            Word.Range fullRange = null;
            Word.Field field = null;

            try
            {
                // The font is applied twice: once at the insertion point before any text exists,
                // and again over the finished "— n —" run.
                var pageNumberFont = OfficialSettings.PageNumberFont;

                // 记录起始位置
                int startPos = cursorRange.Start;

                // 折叠到结束位置
                cursorRange.Collapse(Word.WdCollapseDirection.wdCollapseEnd);

                // 设置字体
                SetupPageNumberFont(cursorRange, pageNumberFont);

                // 插入"— "前缀
                cursorRange.InsertAfter("— ");

                // 截至前缀后的位置
                int fieldStartPos = startPos + 2;

                // 创建页码域范围
                fieldRange = cursorRange.Document.Range(fieldStartPos, fieldStartPos);

                // 插入页码域
                field = fieldRange.Fields.Add(fieldRange, Word.WdFieldType.wdFieldPage);
                // Update failures are ignored so the suffix and font steps still run.
                try
                {
                    field.Update();
                }
                catch
                {
                }

                // 页码后添加" —"后缀
                int fieldEndPos = field.Result.End;
                // The suffix goes where the field's displayed result ends: with the cursor at 100,
                // the prefix fills 100..102, the field is added at 102, and " —" follows the
                // result.
                suffixRange = cursorRange.Document.Range(fieldEndPos, fieldEndPos);
                suffixRange.InsertAfter(" —");

                // 设置整个页码的字体
                fullRange = cursorRange.Document.Range(startPos, fieldEndPos + 2);
                // The range runs from startPos to fieldEndPos + 2, the + 2 covering the
                // two-character suffix.
                SetupPageNumberFont(fullRange, pageNumberFont);
            }
            catch (Exception ex)
            {
                // Errors are shown here and not rethrown to the caller.
                InfoBox.ShowError("插入页码域时出错: " + ex.Message);
            }
            finally
            {
                // Each object is released on its own and may be null if an earlier step threw; the
                // caller's cursorRange is left for the caller to release.
                if (fullRange != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(fullRange);
                    }
                    catch
                    {
                    }
                }

                if (suffixRange != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(suffixRange);
                    }
                    catch
                    {
                    }
                }

                if (field != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(field);
                    }
                    catch
                    {
                    }
                }

                if (fieldRange != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(fieldRange);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// 设置页码范围的字体属性
        /// </summary>
        private static void SetupPageNumberFont(Word.Range range, System.Drawing.Font font)
        {
            // A null range or font leaves formatting unchanged.
            if (range == null || font == null)
            {
                return;
            }

            try
            {
                // Rounded to one decimal before assignment, e.g. a 16.04 pt font becomes 16.0.
                range.Font.Size = (float)System.Math.Round(font.Size, 1); // 0.1磅精度
                range.Font.Name = font.Name;
                // Word's Bold and Italic take integers here, so the booleans map to 1 and 0.
                range.Font.Bold = font.Bold ? 1 : 0;
                range.Font.Italic = font.Italic ? 1 : 0;
            }
            catch (Exception ex)
            {
                // Failures are only logged; properties set before the failing one stay applied.
                LogHelper.WriteLog("设置页码字体时出错: " + ex.Message);
            }
        }
    }
}
