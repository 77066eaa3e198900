/*
 * Provides paragraph formatting commands for the active Word document through COM interop: a
 * first-line indent in character units, an indent made of inserted leading spaces, removal of all
 * indentation, and a page break before paragraphs. Every public method does its Word work inside a
 * callback passed to WordStaHandler.InvokeOnSTAAsync. Each gets the Application there, stops when
 * the document is protected, and groups its edits in one custom undo record with screen updating
 * off. Both are restored in a finally block. Paragraphs come from the real selection, the whole
 * document, or WordOperators.GetTargetParagraphs, and each per-paragraph COM object is released
 * after use.
 */
using Miravik.Word.Common;
using Miravik.Common;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Word;
using Miravik.Mix.Controls;
using Task = System.Threading.Tasks.Task;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>
    /// Stateless holder of static commands; the private helpers at the end are shared by the public
    /// methods and hold no fields.
    /// </summary>
    public class ParagraphManager
    {  
        /// <summary>
        /// 首行缩进 原功能
        /// </summary>
        /// <param name="indentChars"></param>
        /// <returns></returns>
        public static async Task ApplySelectedChineseIndent(int indentChars = 2)
        {
            // The body runs as a callback on the handler's single-threaded apartment, so every
            // Word COM call in it happens there.
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                Application wdApp = WordStaHandler.Instance.GetApplication();
                if (wdApp == null || wdApp.ActiveDocument == null)
                {
                    // A missing application or document throws, while a missing selection below
                    // only shows a warning and returns.
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                // EnsureDocumentEditable has already warned the user when it returns false, so
                // this returns quietly with no edit and no undo record.
                if (!EnsureDocumentEditable(wdApp, "设置首行缩进")) return;
                Selection wdSel = wdApp.Selection;
                if (wdSel == null)
                {
                    InfoBox.ShowWarning("无法取得当前选区，请先在文档中定位光标后重试。");
                    return;
                }

                UndoRecord wdUndo = wdApp.UndoRecord;
                bool wdUndoStarted = false;
                // Defaults to true so that if reading ScreenUpdating fails, the finally block
                // still turns updating back on.
                bool wdScreenUpdating = true;
                try
                {
                    // Each flag read and write is wrapped in an empty catch, so a failure here
                    // does not stop the format change.
                    try { wdScreenUpdating = wdApp.ScreenUpdating; } catch { }
                    // The undo entry name includes the count; for example, indentChars 2 produces
                    // the name ending in "2 字符". The flag records whether the record really began.
                    wdUndoStarted = TryStartCustomRecord(wdApp, "首行缩进 " + indentChars.ToString() + " 字符");
                    try { wdApp.ScreenUpdating = false; } catch { }

                    // Selection.ParagraphFormat 需要 COM
                    wdSel.ParagraphFormat.CharacterUnitFirstLineIndent = indentChars;
                }
                finally
                {
                    // Restoring in finally means an exception from the format write still
                    // re-enables screen updating and closes the undo record.
                    try { wdApp.ScreenUpdating = wdScreenUpdating; } catch { }
                    if (wdUndoStarted)
                    {
                        // EndCustomRecord is called only for a record that TryStartCustomRecord
                        // reported as started.
                        try { wdUndo.EndCustomRecord(); } catch { }
                    }
                }
            });
        }
        /// <summary>
        /// 首行缩进 原功能
        /// </summary>
        /// <param name="onlySelection">如果为 true，则仅处理当前选区；如果为 false，则无选区时处理整个文档</param>
        /// <param name="indentChars"></param>
        /// <returns></returns>
        public static async Task ApplySelectedChineseIndent(bool onlySelection = false, int indentChars = 2)
        {
            // Forwards to the params overload, supplying "Body Text" and the Chinese
            // body-paragraph name as the extra style names.
            await ApplySelectedChineseIndent(onlySelection, indentChars, "Body Text", "正文段落");
        }
        /// <summary>
        ///首行缩进. 原功能
        /// </summary>
        /// <param name="onlySelection"></param>
        /// <param name="indentChars"></param>
        /// <param name="extraStyleNames"></param>
        /// <returns></returns>
        public static async Task ApplySelectedChineseIndent(bool onlySelection = false, int indentChars = 2, params string[] extraStyleNames)
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                // 先取得单一 Word Application 实例，避免每步驱动都重新取得新的 Word 进程
                Application wdApp = WordStaHandler.Instance.GetApplication();
                if (wdApp == null || wdApp.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(wdApp, "设置中文缩进")) return;
                Selection wdSel = wdApp.Selection;
                // Only a caller that asked for selection-only work needs a selection object;
                // otherwise the whole-document path below can still be chosen.
                if (onlySelection && wdSel == null)
                {
                    InfoBox.ShowWarning("无法取得当前选区，无法仅处理当前段落。");
                    return;
                }

                UndoRecord wdUndo = wdApp.UndoRecord;
                bool wdUndoStarted = false;
                bool wdScreenUpdating = true;
                // Declared outside the try so the outer finally can release whichever paragraph
                // collection was chosen.
                Paragraphs wdParas = null;
                try
                {
                    try { wdScreenUpdating = wdApp.ScreenUpdating; } catch { }
                    wdUndoStarted = TryStartCustomRecord(wdApp, "中文缩进");
                    try { wdApp.ScreenUpdating = false; } catch { }

                    // The branches below pick the target. A real selection indents every fully
                    // selected paragraph. With no real selection and onlySelection false, all
                    // document paragraphs are filtered by style. With onlySelection true,
                    // GetTargetParagraphs supplies them, also filtered by style.
                    bool wdHasRealSelection = WordOperators.HasRealSelection(wdSel);

                    // 批量段落属性写入只在 STA 上下文内执行
                    if (wdHasRealSelection)
                    {
                        wdParas = wdSel.Paragraphs;
                    }
                    else if (!onlySelection)
                    {
                        wdParas = wdApp.ActiveDocument.Paragraphs;
                    }
                    else
                    {
                        wdParas = WordOperators.GetTargetParagraphs(wdSel);
                        // A null target ends the command; because this return is inside the try,
                        // the finally still restores screen updating and ends the undo record.
                        if (wdParas == null) return;
                    }

                    int pc = wdParas == null ? 0 : wdParas.Count;
                    // Word collections are 1-based, so the index runs from 1 to the count taken
                    // once before the loop.
                    for (int wdIndex = 1; wdIndex <= pc; wdIndex++)
                    {
                        Paragraph pp = null;
                        Range rr = null;
                        ParagraphFormat pf = null;
                        Style wdStyleObj = null;
                        try
                        {
                            pp = wdParas[wdIndex];
                            // Only paragraphs lying fully inside the selection are changed. A
                            // paragraph that the selection merely touches at its start or end is
                            // skipped.
                            if (wdHasRealSelection && !IsParagraphFullyContainedInSelection(pp, wdSel))
                            {
                                continue;
                            }

                            rr = pp.Range;
                            // Paragraphs inside tables are never indented by this command.
                            if (WordHelper.IsRangeInTable(rr)) continue;

                            if (wdHasRealSelection)
                            {
                                // 用户已明确选定文本，则直接缩进
                                pf = pp.Format;
                                // CharacterUnitFirstLineIndent is measured in characters, so the
                                // default 2 gives a two-character first-line indent.
                                pf.CharacterUnitFirstLineIndent = indentChars;
                            }
                            else
                            {
                                // 无选区或未选择文本时根据样式选择性缩进：
                                object wdStyleId = null;
                                // If the style cannot be read, the paragraph is skipped rather
                                // than indented.
                                try { wdStyleId = pp.Style; } catch { continue; }

                                // Indentation is the default; only title, heading 1 and heading 2
                                // styles turn it off.
                                bool wdApplyIndent = true; // 默认尝试对正文样式应用缩进
                                // Paragraph.Style can arrive as an integer id, a WdBuiltinStyle
                                // value, or a Style object or other object. Each branch tests the
                                // same three styles in its own form.
                                if (wdStyleId is int)
                                {
                                    int id = (int)wdStyleId;
                                    try
                                    {
                                        WdBuiltinStyle b = (WdBuiltinStyle)id;
                                        if (b == WdBuiltinStyle.wdStyleTitle || b == WdBuiltinStyle.wdStyleHeading1 || b == WdBuiltinStyle.wdStyleHeading2)
                                        {
                                            wdApplyIndent = false;
                                        }
                                    }
                                    catch { }
                                }
                                else if (wdStyleId is WdBuiltinStyle)
                                {
                                    WdBuiltinStyle b = (WdBuiltinStyle)wdStyleId;
                                    if (b == WdBuiltinStyle.wdStyleTitle || b == WdBuiltinStyle.wdStyleHeading1 || b == WdBuiltinStyle.wdStyleHeading2)
                                    {
                                        wdApplyIndent = false;
                                    }
                                }
                                else
                                {
                                    // Style objects are judged by their localized name; any other
                                    // non-null value falls back to its ToString text.
                                    wdStyleObj = wdStyleId as Style;
                                    string styleName = null;
                                    try { if (wdStyleObj != null) styleName = wdStyleObj.NameLocal; else if (wdStyleId != null) styleName = wdStyleId.ToString(); } catch { }
                                    if (!string.IsNullOrEmpty(styleName))
                                    {
                                        // Lowercasing lets "Heading 1" match "heading 1"; the
                                        // Chinese names are unchanged by it. The list covers
                                        // title, heading 1 and heading 2, each with and without a
                                        // space. Any other name, such as "heading 3", keeps the
                                        // indent.
                                        string sn = styleName.ToLower();
                                        if (sn == "标题" || sn == "一级标题" || sn == "标题 1" || sn == "二级标题" || sn == "标题 2" ||
                                            sn == "title" || sn == "heading 1" || sn == "heading1" || sn == "heading 2" || sn == "heading2")
                                        {
                                            wdApplyIndent = false;
                                        }
                                    }
                                }

                                if (wdApplyIndent)
                                {
                                    pf = pp.Format;
                                    pf.CharacterUnitFirstLineIndent = indentChars;
                                }
                            }
                        }
                        catch
                        {
                            // 单段失败则跳过
                        }
                        finally
                        {
                            // Objects are released in reverse order of acquisition. Each release
                            // is guarded, so one failure does not skip the rest, and a failed
                            // paragraph is skipped by the empty catch above.
                            if (wdStyleObj != null) { try { Marshal.ReleaseComObject(wdStyleObj); } catch { } }
                            if (pf != null) { try { Marshal.ReleaseComObject(pf); } catch { } }
                            if (rr != null) { try { Marshal.ReleaseComObject(rr); } catch { } }
                            if (pp != null) { try { Marshal.ReleaseComObject(pp); } catch { } }
                        }
                    }
                }
                finally
                {
                    try { wdApp.ScreenUpdating = wdScreenUpdating; } catch { }
                    if (wdUndoStarted)
                    {
                        try { wdUndo.EndCustomRecord(); } catch { }
                    }
                    // The collection is released only after the loop has finished using it.
                    try { if (wdParas != null) Marshal.ReleaseComObject(wdParas); } catch { }
                }
            });
        }
        /// <summary>
        /// 应用空格缩进
        /// </summary>
        /// <param name="onlySelection"></param>
        /// <param name="spaceCount"></param>
        /// <param name="extraStyleNames"></param>
        /// <returns></returns>
        public static async Task ApplySpaceIndent(bool onlySelection = false, int spaceCount = 4, params string[] extraStyleNames)
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                Application wdApp = WordStaHandler.Instance.GetApplication();
                if (wdApp == null || wdApp.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(wdApp, "设置空格缩进")) return;
                Selection wdSel = wdApp.Selection;
                if (onlySelection && wdSel == null)
                {
                    InfoBox.ShowWarning("无法取得当前选区，无法仅处理当前段落。");
                    return;
                }

                UndoRecord wdUndo = wdApp.UndoRecord;
                // Counts only paragraphs that actually received spaces; it decides between the
                // success and the warning message at the end.
                int wdAppliedCount = 0;
                bool wdUndoStarted = false;
                bool wdScreenUpdating = true;
                // Computed once, before the undo record starts. It both chooses the collection and
                // turns on the containment check for each paragraph.
                bool wdHasRealSelection = WordOperators.HasRealSelection(wdSel);
                Paragraphs wdParas = null;
                try
                {
                    try { wdScreenUpdating = wdApp.ScreenUpdating; } catch { }
                    wdUndoStarted = TryStartCustomRecord(wdApp, "空格缩进");
                    try { wdApp.ScreenUpdating = false; } catch { }

                    if (wdHasRealSelection)
                    {
                        wdParas = wdSel.Paragraphs;
                    }
                    else if (!onlySelection)
                    {
                        wdParas = wdApp.ActiveDocument.Paragraphs;
                    }
                    else
                    {
                        wdParas = WordOperators.GetTargetParagraphs(wdSel);
                        // Returning here still runs the finally, so screen updating and the undo
                        // record are restored.
                        if (wdParas == null) return;
                    }

                    int pc = wdParas.Count;
                    for (int wdIndex = 1; wdIndex <= pc; wdIndex++)
                    {
                        Paragraph p = null;
                        Range r = null;
                        ListFormat lf = null;
                        try
                        {
                            p = wdParas[wdIndex];
                            r = p.Range;

                            // Skips paragraphs only partly inside a real selection, as well as any
                            // paragraph in a table.
                            if ((wdHasRealSelection && !IsParagraphFullyContainedInSelection(p, wdSel)) || WordHelper.IsRangeInTable(r)) continue;

                            if (r.Text == null) continue;
                            // Paragraphs holding only the paragraph mark, line breaks, the
                            // cell-end mark and whitespace are skipped. For example, "\r" trims to
                            // an empty string.
                            if (string.IsNullOrWhiteSpace(r.Text.Trim('\r', '\n', '\a'))) continue;

                            // Numbered or bulleted paragraphs are logged and left unchanged.
                            lf = p.Range.ListFormat;
                            if (lf.ListType != WdListType.wdListNoNumbering)
                            {
                                LogHelper.Info("跳过列表段落");
                                continue;
                            }

                            string styleName = GetStyleNameSafe(p);
                            // A null name means the style could not be resolved to a name,
                            // including built-in ids other than Normal, so the paragraph is
                            // skipped.
                            if (styleName == null) continue;

                            // 检查是否为正文样式
                            bool isTextStyle = string.Equals(styleName, "Normal", StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(styleName, "正文", StringComparison.OrdinalIgnoreCase);

                            // 如果不是正文样式，检查是否在允许的额外样式列表中
                            if (!isTextStyle && extraStyleNames != null && extraStyleNames.Length > 0)
                            {
                                // Extra names are consulted only when the style is not Normal or
                                // 正文. Matching ignores case and skips null or empty entries; for
                                // example, {"Body Text"} accepts a style named "body text".
                                isTextStyle = extraStyleNames.Any(name =>
                                    !string.IsNullOrEmpty(name) &&
                                    string.Equals(name, styleName, StringComparison.OrdinalIgnoreCase));
                            }

                            if (!isTextStyle) continue;

                            string text = r.Text;
                            int currentSpaceCount = 0;
                            // Counts only ASCII spaces at the very start, so a tab or a full-width
                            // space ends the count. For example, "  text" gives 2.
                            for (int i = 0; i < text.Length && text[i] == ' '; i++) currentSpaceCount++;

                            // Reaching the target means nothing is added, so running the command
                            // twice does not stack spaces. For example, 5 existing spaces against
                            // spaceCount 4 skips the paragraph.
                            if (currentSpaceCount >= spaceCount)
                            {
                                LogHelper.Info($"段落开头已有 {currentSpaceCount} 个空格，跳过");
                                continue;
                            }

                            // A duplicate is collapsed so that the paragraph range r keeps its
                            // extent. The collapsed copy becomes an empty insertion point at the
                            // paragraph's start.
                            Range insertRange = r.Duplicate;
                            try
                            {
                                object wdCollapseStart = WdCollapseDirection.wdCollapseStart;
                                insertRange.Collapse(ref wdCollapseStart);

                                // Only the shortfall is inserted. With spaceCount 4 and 2 existing
                                // spaces, the string holds 2 spaces.
                                string spaces = new string(' ', spaceCount - currentSpaceCount);
                                // A false result leaves the paragraph unchanged and uncounted,
                                // with a warning logged.
                                if (!WordHelper.TryReplaceRangeText(insertRange, spaces))
                                {
                                    LogHelper.Warn("空格缩进跳过：段落起点包含受保护的 Word 对象。");
                                    continue;
                                }

                                wdAppliedCount++;
                                LogHelper.Info($"段落已应用空格缩进：{spaceCount}个空格");
                            }
                            finally
                            {
                                // The inner finally releases the insertion range on every exit,
                                // including the continue after a failed insert.
                                try { Marshal.ReleaseComObject(insertRange); } catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception in one paragraph is logged and the loop goes on. Spaces
                            // already inserted in other paragraphs stay in the same undo record.
                            LogHelper.Error("处理单个段落时失败: " + ex.Message);
                        }
                        finally
                        {
                            if (r != null) { try { Marshal.ReleaseComObject(r); } catch { } }
                            if (lf != null) { try { Marshal.ReleaseComObject(lf); } catch { } }
                            if (p != null) { try { Marshal.ReleaseComObject(p); } catch { } }
                        }
                    }

                    // The summary is shown once, after the loop. Zero changed paragraphs,
                    // including an empty collection, gives the warning.
                    if (wdAppliedCount > 0)
                    {
                        InfoBox.ShowInfo(string.Format("空格缩进已应用（{0}个空格），处理了 {1} 个段落", spaceCount, wdAppliedCount));
                    }
                    else
                    {
                        InfoBox.ShowWarning("未找到符合条件的段落");
                    }
                }
                finally
                {
                    try { wdApp.ScreenUpdating = wdScreenUpdating; } catch { }
                    if (wdUndoStarted)
                    {
                        try { wdUndo.EndCustomRecord(); } catch { }
                    }
                    try { if (wdParas != null) Marshal.ReleaseComObject(wdParas); } catch { }
                }
            });
        }
        /// <summary>
        /// 获取段落样式名称
        /// </summary>
        /// <param name="para"></param>
        /// <returns></returns>
        private static string GetStyleNameSafe(Paragraph para)
        {
            // Turns Paragraph.Style into a name for the body-style test in ApplySpaceIndent, or
            // returns null when it cannot.
            try
            {
                object wdStyleId = para.Style;
                if (wdStyleId == null) return null;

                if (wdStyleId is int)
                {
                    // Of the integer ids, only Normal maps to a name. Every other built-in id
                    // yields null, which makes ApplySpaceIndent skip the paragraph.
                    int id = (int)wdStyleId;
                    try { if (id == (int)WdBuiltinStyle.wdStyleNormal) return "Normal"; } catch { }
                    return null;
                }

                if (wdStyleId is WdBuiltinStyle)
                {
                    WdBuiltinStyle b = (WdBuiltinStyle)wdStyleId;
                    if (b == WdBuiltinStyle.wdStyleNormal) return "Normal";
                    return null;
                }

                Style s = wdStyleId as Style;
                if (s != null)
                {
                    // The finally releases the Style object after its NameLocal value has been
                    // read for the return.
                    try { return s.NameLocal; }
                    finally { try { Marshal.ReleaseComObject(s); } catch { } }
                }

                // Any other style value, such as a plain string, is returned as its ToString text.
                return wdStyleId.ToString();
            }
            catch (Exception ex)
            {
                // Errors are logged and end in the null return below, so callers treat them as an
                // unknown style.
                LogHelper.Error("获取段落样式名称失败: " + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// 段落顶格
        /// </summary>
        /// <param name="onlySelection"></param>
        /// <returns></returns>
        public static async Task ApplySelectedParagraphNoIndent(bool onlySelection = false)
        {

            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                // 先取得单一 Word Application 实例，避免每步驱动都重新取得新的 Word 进程
                Application wdApp = WordStaHandler.Instance.GetApplication();
                if (wdApp == null || wdApp.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(wdApp, "设置段落顶格")) return;
                Paragraphs wdParas = null;
                Range wdRng = null;
                Selection wdSel = wdApp.Selection;
                // With a real selection, the selection's range is kept in wdRng so the finally can
                // release it along with its paragraph collection.
                bool wdHasRealSelection = WordOperators.HasRealSelection(wdSel);
                if (wdHasRealSelection)
                {
                    wdRng = wdSel.Range;
                    wdParas = wdRng.Paragraphs;
                }
                else
                {
                    if (!onlySelection)
                    {
                        wdParas = wdApp.ActiveDocument.Paragraphs;
                    }
                    else
                    {
                        wdParas = WordOperators.GetTargetParagraphs(wdSel);
                        // This return happens before the undo record starts and before screen
                        // updating changes, so there is nothing to restore yet.
                        if (wdParas == null) return;
                    }
                }

                UndoRecord wdUndo = wdApp.UndoRecord;
                bool wdUndoStarted = false;
                bool wdScreenUpdating = true;
                try
                {
                    try { wdScreenUpdating = wdApp.ScreenUpdating; } catch { }
                    wdUndoStarted = TryStartCustomRecord(wdApp, "段落顶格");
                    try { wdApp.ScreenUpdating = false; } catch { }

                    // Unlike the indent loops, this loop has no catch, so an error in one
                    // paragraph ends the loop. The finally blocks still release the objects and
                    // restore Word's state.
                    int pc = wdParas.Count;
                    for (int wdIndex = 1; wdIndex <= pc; wdIndex++)
                    {
                        Paragraph pp = null;
                        Range pr = null;
                        ParagraphFormat pf = null;
                        try
                        {
                            pp = wdParas[wdIndex];
                            pr = pp.Range;
                            if ((wdHasRealSelection && !IsParagraphFullyContainedInSelection(pp, wdSel)) || WordHelper.IsRangeInTable(pr)) continue;

                            // 设置缩进为0
                            pf = pr.ParagraphFormat;
                            // Clears both the character-unit and the point forms of the first-line
                            // and left indents, so no indent remains in either unit.
                            pf.CharacterUnitFirstLineIndent = 0;
                            pf.FirstLineIndent = 0;
                            pf.LeftIndent = 0;
                            pf.CharacterUnitLeftIndent = 0;
                        }
                        finally
                        {
                            try { if (pf != null) Marshal.ReleaseComObject(pf); } catch { }
                            try { if (pr != null) Marshal.ReleaseComObject(pr); } catch { }
                            try { if (pp != null) Marshal.ReleaseComObject(pp); } catch { }
                        }
                    }
                }
                finally
                {
                    try { wdApp.ScreenUpdating = wdScreenUpdating; } catch { }
                    if (wdUndoStarted)
                    {
                        try { wdUndo.EndCustomRecord(); } catch { }
                    }
                    // The selection range and the collection are released only after all edits and
                    // the undo record are finished.
                    try { if (wdRng != null) Marshal.ReleaseComObject(wdRng); } catch { }
                    try { if (wdParas != null) Marshal.ReleaseComObject(wdParas); } catch { }
                }
            });
        }
        /// <summary>
        /// 设置段前分页
        /// </summary>

        public static async Task ConvertParaPageBreakBefore()
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                // Counts the paragraphs that received a page break; the finally uses it to choose
                // the closing message.
                int wdPrgIndent = 0;
                Application wdApp = WordStaHandler.Instance.GetApplication();
                if (wdApp == null || wdApp.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                if (!EnsureDocumentEditable(wdApp, "设置段前分页")) return;
                Selection wdSel = wdApp.Selection;
                if (wdSel == null)
                {
                    InfoBox.ShowWarning("无法取得当前选区，请先在文档中定位光标后重试。");
                    return;
                }

                Range wdSelRange = null;
                Paragraphs paras = null;
                // A real selection is copied as a duplicate range. Otherwise only the first
                // paragraph of the caret's range is targeted; with the caret in paragraph 3, only
                // paragraph 3 changes.
                if (WordOperators.HasRealSelection(wdSel))
                {
                    Range tempWdSelRange = null;
                    // The temporary selection range is released at once. The duplicate is kept
                    // because it stays independent of the live selection.
                    try { tempWdSelRange = wdSel.Range; wdSelRange = tempWdSelRange.Duplicate; } finally { try { if (tempWdSelRange != null) Marshal.ReleaseComObject(tempWdSelRange); } catch { } }
                }
                else
                {
                    Range tempWdSelRange = null;
                    Range wdAllRange = null;
                    Paragraphs paras2 = null;
                    Paragraph wdTmpPragraph = null;
                    try
                    {
                        try { tempWdSelRange = wdSel.Range; wdAllRange = tempWdSelRange.Duplicate; } finally { try { if (tempWdSelRange != null) Marshal.ReleaseComObject(tempWdSelRange); } catch { } }
                        paras2 = wdAllRange.Paragraphs;
                        if (paras2.Count > 0)
                        {
                            wdTmpPragraph = paras2.First;
                            wdSelRange = wdTmpPragraph.Range.Duplicate;
                        }
                    }
                    finally
                    {
                        try { if (wdTmpPragraph != null) Marshal.ReleaseComObject(wdTmpPragraph); } catch { }
                        try { if (paras2 != null) Marshal.ReleaseComObject(paras2); } catch { }
                        try { if (wdAllRange != null) Marshal.ReleaseComObject(wdAllRange); } catch { }
                    }
                    // When the caret range has no paragraph, the method returns before any undo
                    // record or screen change.
                    if (wdSelRange == null) return;
                }

                Microsoft.Office.Interop.Word.UndoRecord undoRecord = wdApp.UndoRecord;
                bool undoStarted = false;
                bool screenUpdating = true;
                try
                {
                    try { screenUpdating = wdApp.ScreenUpdating; } catch { }
                    undoStarted = TryStartCustomRecord(wdApp, "段前分页");
                    try { wdApp.ScreenUpdating = false; } catch { }

                    paras = wdSelRange.Paragraphs;
                    int paraCount = paras.Count;

                    for (int i = 1; i <= paraCount; i++)
                    {
                        Paragraph p = null;
                        Range r = null;
                        try
                        {
                            p = paras[i];
                            r = p.Range;
                            // HasRealSelection is checked again on each pass. In the caret case it
                            // is false, so the single paragraph is not tested for containment.
                            if (WordOperators.HasRealSelection(wdSel) && !IsParagraphFullyContainedInSelection(p, wdSel)) continue;

                            if (WordHelper.IsRangeInTable(r)) continue;
                            // Paragraphs whose text is only whitespace and marks get no page
                            // break.
                            if (!HasVisibleParagraphText(r)) continue;

                            // PageBreakBefore is an int in the interop, so true is converted,
                            // giving 1.
                            p.Format.PageBreakBefore = Convert.ToInt32(true);
                            wdPrgIndent += 1;
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // Per-paragraph errors are swallowed silently above, and the range and
                            // paragraph are still released here.
                            try { if (r != null) Marshal.ReleaseComObject(r); } catch { }
                            try { if (p != null) Marshal.ReleaseComObject(p); } catch { }
                        }
                    }

                    // This return still runs the finally, which reports the result.
                    return;
                }
                catch (Exception e)
                {
                    // Only errors outside the per-paragraph handling reach this box, which shows
                    // the message and the source.
                    InfoBox.ShowError(e.Message + "\r\n\r\n" + e.Source);
                }
                finally
                {
                    try { wdApp.ScreenUpdating = screenUpdating; } catch { }
                    if (undoStarted)
                    {
                        try { undoRecord.EndCustomRecord(); } catch { }
                    }
                    try { if (paras != null) Marshal.ReleaseComObject(paras); } catch { }
                    try { if (wdSelRange != null) Marshal.ReleaseComObject(wdSelRange); } catch { }
                    // The message is built in the finally, so it appears on the status bar and in
                    // a box even after an error. A count of zero gives the warning text.
                    string statusText = wdPrgIndent > 0
                        ? string.Format("段前分页设置完成，共处理 {0} 个段落。", wdPrgIndent)
                        : "未找到可设置段前分页的正文段落。";
                    wdApp.StatusBar = statusText;
                    if (wdPrgIndent > 0)
                    {
                        InfoBox.ShowInfo(statusText);
                    }
                    else
                    {
                        InfoBox.ShowWarning(statusText);
                    }
                }
            });
        }

        /// <summary>
        /// Returns true only when the range text contains something other than spaces, tabs, line
        /// breaks and the paragraph or cell marks. A null range, null text or a COM error gives
        /// false; for example, "\t\r" gives false.
        /// </summary>
        private static bool HasVisibleParagraphText(global::Microsoft.Office.Interop.Word.Range range)
        {
            try
            {
                string text = range != null ? (range.Text ?? string.Empty) : string.Empty;
                return text.Trim(' ', '\t', '\r', '\n', '\a').Length > 0;
            }
            catch
            {
                return false;
            }
        }



        private static bool EnsureDocumentEditable(global::Microsoft.Office.Interop.Word.Application app, string operationName)
        {
            // Proceeding is the default. The command is blocked only when an active document
            // reports a protection type other than none, and then the operation name is put into
            // the warning.
            if (app == null || app.ActiveDocument == null || app.ActiveDocument.ProtectionType == WdProtectionType.wdNoProtection)
            {
                return true;
            }

            InfoBox.ShowWarning("文档受保护，无法" + operationName + "。");
            return false;
        }

        /// <summary>
        /// Returns whether StartCustomRecord succeeded, so callers call EndCustomRecord only for a
        /// record that began. It reads app.UndoRecord itself, while callers end the record through
        /// the reference they kept.
        /// </summary>
        private static bool TryStartCustomRecord(global::Microsoft.Office.Interop.Word.Application app, string recordName)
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

        private static bool IsParagraphFullyContainedInSelection(global::Microsoft.Office.Interop.Word.Paragraph paragraph, global::Microsoft.Office.Interop.Word.Selection selection)
        {
            // A missing paragraph or selection counts as not contained, so the caller skips that
            // paragraph.
            if (paragraph == null || selection == null)
            {
                return false;
            }

            try
            {
                // The end test allows one position less than the paragraph's end, so a selection
                // that stops just before the paragraph mark still counts. For example, a paragraph
                // spanning 100 to 121 is contained in a selection from 100 to 120.
                return selection.Start <= paragraph.Range.Start && selection.End >= paragraph.Range.End - 1;
            }
            catch
            {
                return false;
            }
        }
    }
}
