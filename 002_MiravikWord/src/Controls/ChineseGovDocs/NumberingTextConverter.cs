/*
 * Converts between Word's automatic list numbering and typed numbering prefixes in the active
 * document, in both directions. ConvertNumberingToText groups numbered body paragraphs by the Word
 * list they belong to. It then replaces each automatic number with the text Word was showing.
 * ConvertTextToNumbering matches typed prefixes such as 一、, （一）, 1., (1), a) or ①, gathers
 * consecutive compatible items into runs, builds a nine-level list template per run, deletes the
 * typed prefixes and binds the paragraphs to one list. Both entry points run on Word's STA thread,
 * skip heading paragraphs and wrap their edits in one custom undo record with screen updating off,
 * restoring the selection, screen updating and undo record in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Miravik.Common;
using Miravik.Word.Common;
using WordApplication = Microsoft.Office.Interop.Word.Application;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordRange = Microsoft.Office.Interop.Word.Range;
using WordSelection = Microsoft.Office.Interop.Word.Selection;
using WordParagraph = Microsoft.Office.Interop.Word.Paragraph;
using WordListTemplate = Microsoft.Office.Interop.Word.ListTemplate;
using WordListLevel = Microsoft.Office.Interop.Word.ListLevel;
using WordListFormat = Microsoft.Office.Interop.Word.ListFormat;
using WordParagraphs = Microsoft.Office.Interop.Word.Paragraphs;
using WordUndoRecord = Microsoft.Office.Interop.Word.UndoRecord;
using Miravik.Mix.Controls;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    public static partial class NumberingTextConverter
    {
        /// <summary>
        /// Matches a dotted multi-part Arabic prefix such as "1.2" or "1.2.3." after optional
        /// spaces, tabs or no-break spaces. Group 1 is the dotted number, group 2 an optional final
        /// dot and group 3 the trailing whitespace. The outer group needs at least one ".digits"
        /// repetition, so a lone "1." never matches here.
        /// </summary>
        private static readonly Regex MultiArabicRegex = new Regex(
            @"^[ \t\u00A0]*(\d+(?:\.\d+)+)(\.?)([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Single Arabic number followed by an ASCII or full-width full stop, e.g. "3." or "3．".
        /// Group 2 keeps which stop was typed so the list format can reproduce it.
        /// </summary>
        private static readonly Regex ArabicDotRegex = new Regex(
            @"^[ \t\u00A0]*(\d+)([\.．])([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Arabic number followed by the enumeration comma 、, e.g. "2、".
        /// </summary>
        private static readonly Regex ArabicDunhaoRegex = new Regex(
            @"^[ \t\u00A0]*(\d+)(、)([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Arabic number closed only by a right parenthesis, ASCII or full-width, e.g. "4)" or
        /// "4）".
        /// </summary>
        private static readonly Regex ArabicRightParenRegex = new Regex(
            @"^[ \t\u00A0]*(\d+)([\)）])([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Arabic number inside parentheses, with ASCII or full-width brackets chosen independently
        /// on each side and optional spaces inside, e.g. "(1)" or "（ 12 ）". Group 4 is the trailing
        /// whitespace.
        /// </summary>
        private static readonly Regex ArabicParenRegex = new Regex(
            @"^[ \t\u00A0]*([\(\uff08])\s*(\d+)\s*([\)\uff09])([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Chinese numeral built from 零 to 九, 十 and 百 inside parentheses, e.g. "（一）". The numeral
        /// text is parsed separately by TryParseChineseNumber, which can still reject it.
        /// </summary>
        private static readonly Regex ChineseParenRegex = new Regex(
            @"^[ \t\u00A0]*([\(\uff08])\s*([零一二三四五六七八九十百]+)\s*([\)\uff09])([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Chinese numeral followed by 、, e.g. "一、" or "十二、".
        /// </summary>
        private static readonly Regex ChineseDunhaoRegex = new Regex(
            @"^[ \t\u00A0]*([零一二三四五六七八九十百]+)(、)([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Single ASCII letter inside parentheses, e.g. "(a)" or "（B）".
        /// </summary>
        private static readonly Regex LetterParenRegex = new Regex(
            @"^[ \t\u00A0]*([\(\uff08])\s*([A-Za-z])\s*([\)\uff09])([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Single ASCII letter followed by a full stop, a full-width full stop, 、 or a right
        /// parenthesis, e.g. "a." or "B)".
        /// </summary>
        private static readonly Regex LetterPunctuationRegex = new Regex(
            @"^[ \t\u00A0]*([A-Za-z])([\.\uff0e\u3001\)\uff09])([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// A bare letter with no punctuation counts only when followed by a tab, a no-break space
        /// or at least two spaces, so an ordinary word such as "A cat" with a single space is not
        /// taken as a prefix. The separator is group 2 and is part of the match length.
        /// </summary>
        private static readonly Regex LetterBareRegex = new Regex(
            @"^[ \t\u00A0]*([A-Za-z])([\t\u00A0]| {2,})",
            RegexOptions.Compiled);

        /// <summary>
        /// One circled-number character from three Unicode blocks, which TryParseCircledNumber maps
        /// to ordinals 1 to 50.
        /// </summary>
        private static readonly Regex CircledNumberRegex = new Regex(
            @"^[ \t\u00A0]*([\u2460-\u2473\u3251-\u325F\u32B1-\u32BF])([ \t\u00A0]*)",
            RegexOptions.Compiled);

        /// <summary>
        /// Turns automatic Word numbering on body paragraphs into literal text. With onlySelection
        /// false and no real selection the whole document is processed, table paragraphs included;
        /// otherwise the selection decides the paragraphs. The work runs through InvokeOnSTAAsync
        /// so every COM call happens on the thread that owns Word.
        /// </summary>
        public static async System.Threading.Tasks.Task ConvertNumberingToText(bool onlySelection = false)
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                WordApplication app = WordStaHandler.Instance.GetApplication();
                // This throw happens inside the STA delegate before any try block, so it reaches
                // whoever awaits the returned task rather than a message box.
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                WordDocument doc = app.ActiveDocument;
                // A protected document only gets a warning; nothing is changed and no undo record
                // has been opened yet.
                if (doc.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法将编号转换为文字。");
                    return;
                }

                WordSelection selection = app.Selection;
                Microsoft.Office.Interop.Word.UndoRecord undo = app.UndoRecord;
                int convertedCount = 0;
                int skippedHeading = 0;
                int failedCount = 0;
                // The selection bounds are captured before any edit so the finally block can put
                // the selection back; both helpers yield 0 if the selection cannot be read.
                int selectionStart = SafeRangeStart(selection);
                int selectionEnd = SafeRangeEnd(selection);
                bool undoRecordActive = false;
                bool originalScreenUpdating = true;
                List<WordParagraph> paragraphs = null;

                try
                {
                    // Each setup step has its own empty catch, so a failure to read ScreenUpdating
                    // or to open the undo record does not stop the conversion. undoRecordActive
                    // stays false when StartCustomRecord throws, so FinishWordAction will not
                    // close a record that never opened.
                    try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                    try
                    {
                        undo.StartCustomRecord("编号转文字");
                        undoRecordActive = true;
                    }
                    catch { }
                    try { app.ScreenUpdating = false; } catch { }

                    // The true argument lets whole-document mode include table paragraphs. The
                    // returned list owns its Paragraph COM objects until ReleaseParagraphList runs
                    // in the finally block.
                    paragraphs = GetTargetParagraphList(doc, selection, onlySelection, true);
                    // Each run holds numbered body paragraphs that belong to one Word list;
                    // headings are never included but are counted in skippedHeading when they
                    // carry numbering.
                    var runs = CollectNumberingTextRuns(paragraphs, ref skippedHeading);
                    // The total counts only paragraphs that made it into a run.
                    int totalParagraphs = runs.Sum(run => run.Count);
                    // When nothing qualifies the user is told, and the return still runs the
                    // finally block, which restores state but shows no summary because both
                    // counters are 0.
                    if (totalParagraphs == 0)
                    {
                        InfoBox.ShowInfo(skippedHeading > 0
                            ? $"未找到可转换的正文编号段落，已跳过标题 {skippedHeading} 段。"
                            : "未找到可转换的编号段落。");
                        return;
                    }

                    // Runs are converted from the last to the first, so the text inserted for one
                    // run lies after every run still waiting.
                    for (int runIndex = runs.Count - 1; runIndex >= 0; runIndex--)
                    {
                        var run = runs[runIndex];
                        // A failing run is logged and counted in failedCount, and the loop moves
                        // on to the earlier runs instead of aborting the whole action.
                        try
                        {
                            ConvertNumberingRunToText(run);
                            convertedCount += run.Count;
                        }
                        catch (Exception ex)
                        {
                            failedCount += run.Count;
                            LogHelper.Warn($"[编号转文字] 段落转换失败: {ex.Message}");
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("编号转文字失败", ex);
                    InfoBox.ShowError("编号转文字失败：" + ex.Message);
                }
                finally
                {
                    // Cleanup order: the paragraph wrappers are released first. Then the selection
                    // is restored from the captured offsets, and finally screen updating and the
                    // undo record are finished so the whole change is one undo step.
                    ReleaseParagraphList(paragraphs);
                    RestoreSelection(selection, selectionStart, selectionEnd);
                    FinishWordAction(app, undo, undoRecordActive, originalScreenUpdating);

                    // The summary is built in finally, so it also appears when an outer exception
                    // struck after some runs were processed. It mentions skipped headings and
                    // failures only when non-zero, and is written to the status bar as well as
                    // shown in a message box.
                    if (convertedCount > 0 || failedCount > 0)
                    {
                        var message = $"编号转文字完成：处理 {convertedCount} 段";
                        if (skippedHeading > 0)
                        {
                            message += $"，跳过标题 {skippedHeading} 段";
                        }
                        if (failedCount > 0)
                        {
                            message += $"，失败 {failedCount} 段";
                        }
                        message += "。";
                        app.StatusBar = message;
                        InfoBox.ShowInfo(message);
                    }
                }
            });
        }

        /// <summary>
        /// Turns typed numbering prefixes into real Word list numbering. Paragraphs are scanned in
        /// order; each one that starts a list item pulls the following compatible items into a run
        /// via CollectListRun, and ApplyListRun converts each run as one list. Unlike the reverse
        /// direction, whole-document mode here leaves table paragraphs out.
        /// </summary>
        public static async System.Threading.Tasks.Task ConvertTextToNumbering(bool onlySelection = false)
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                WordApplication app = WordStaHandler.Instance.GetApplication();
                if (app == null || app.ActiveDocument == null)
                {
                    throw new InvalidOperationException("Word 应用程序或文档未初始化");
                }

                WordDocument doc = app.ActiveDocument;
                if (doc.ProtectionType != Microsoft.Office.Interop.Word.WdProtectionType.wdNoProtection)
                {
                    InfoBox.ShowWarning("文档受保护，无法将文字转换为编号。");
                    return;
                }

                WordSelection selection = app.Selection;
                Microsoft.Office.Interop.Word.UndoRecord undo = app.UndoRecord;
                int convertedCount = 0;
                int skippedHeading = 0;
                int skippedAlreadyNumbered = 0;
                int failedCount = 0;
                int selectionStart = SafeRangeStart(selection);
                int selectionEnd = SafeRangeEnd(selection);
                bool undoRecordActive = false;
                bool originalScreenUpdating = true;
                List<WordParagraph> paragraphs = null;

                try
                {
                    try { originalScreenUpdating = app.ScreenUpdating; } catch { }
                    try
                    {
                        undo.StartCustomRecord("文字转编号");
                        undoRecordActive = true;
                    }
                    catch { }
                    try { app.ScreenUpdating = false; } catch { }

                    // False excludes table paragraphs even when the whole document is targeted.
                    paragraphs = GetTargetParagraphList(doc, selection, onlySelection, false);
                    int index = 0;
                    while (index < paragraphs.Count)
                    {
                        WordParagraph paragraph = paragraphs[index];
                        // A heading is only counted as skipped when it has numbering or a typed
                        // prefix that would otherwise have qualified; either way it is passed
                        // over.
                        if (IsHeadingParagraph(paragraph))
                        {
                            if (HasListNumbering(paragraph) || HasSupportedTextPrefix(paragraph))
                            {
                                skippedHeading++;
                            }
                            index++;
                            continue;
                        }

                        // Paragraphs already carrying Word numbering are left alone and counted
                        // separately.
                        if (HasListNumbering(paragraph))
                        {
                            skippedAlreadyNumbered++;
                            index++;
                            continue;
                        }

                        ListItemInfo item;
                        // Plain body text without a recognised prefix is passed over.
                        if (!TryCreateListItem(paragraph, out item))
                        {
                            index++;
                            continue;
                        }

                        // CollectListRun reports through nextIndex the first paragraph it did not
                        // consume, and adds the headings and already-numbered paragraphs it meets
                        // to the same counters.
                        var run = CollectListRun(paragraphs, index, item, out int nextIndex, ref skippedHeading, ref skippedAlreadyNumbered);
                        if (run.Count == 0)
                        {
                            index = Math.Max(index + 1, nextIndex);
                            continue;
                        }

                        // A failed run is logged and counted, and scanning resumes after it rather
                        // than stopping the whole action.
                        try
                        {
                            ApplyListRun(doc, run);
                            convertedCount += run.Count;
                        }
                        catch (Exception ex)
                        {
                            failedCount += run.Count;
                            LogHelper.Error("[文字转编号] 列表块转换失败", ex);
                        }
                        // Scanning continues at nextIndex, so paragraphs consumed by a run,
                        // including plain paragraphs lying between its items, are not scanned
                        // again; the paragraph that stopped the run is examined next as a possible
                        // new start.
                        index = nextIndex;
                    }

                    // Unlike ConvertNumberingToText, the summary is shown from inside the try, so
                    // it appears even when nothing was converted, while an outer exception shows
                    // only the error message.
                    var message = $"文字转编号完成：处理 {convertedCount} 段";
                    if (skippedHeading > 0)
                    {
                        message += $"，跳过标题 {skippedHeading} 段";
                    }
                    if (skippedAlreadyNumbered > 0)
                    {
                        message += $"，已编号跳过 {skippedAlreadyNumbered} 段";
                    }
                    if (failedCount > 0)
                    {
                        message += $"，失败 {failedCount} 段";
                    }
                    message += "。";
                    app.StatusBar = message;
                    InfoBox.ShowInfo(message);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("文字转编号失败", ex);
                    InfoBox.ShowError("文字转编号失败：" + ex.Message);
                }
                finally
                {
                    ReleaseParagraphList(paragraphs);
                    RestoreSelection(selection, selectionStart, selectionEnd);
                    FinishWordAction(app, undo, undoRecordActive, originalScreenUpdating);
                }
            });
        }

        /// <summary>
        /// Grows a run from firstItem by scanning forward. A heading or an already-numbered
        /// paragraph ends the run and is counted. A paragraph without a prefix is stepped over
        /// without ending the run, so plain body text between items stays inside its span. A
        /// prefixed item ends the run when its pattern clashes at its level or its ordinal breaks
        /// the sequence. lastOrdinalByCanonicalLevel holds the last ordinal seen at each level on
        /// the current branch.
        /// </summary>
        private static List<ListItemInfo> CollectListRun(
            List<WordParagraph> paragraphs,
            int startIndex,
            ListItemInfo firstItem,
            out int nextIndex,
            ref int skippedHeading,
            ref int skippedAlreadyNumbered)
        {
            var run = new List<ListItemInfo> { firstItem };
            var lastOrdinalByCanonicalLevel = new Dictionary<int, int>
            {
                [firstItem.CanonicalLevel] = firstItem.Ordinal
            };
            // rootLevel is fixed by the first item; a later ordinal 1 at this level or higher
            // starts a new list.
            int rootLevel = firstItem.CanonicalLevel;
            int index = startIndex + 1;

            while (index < paragraphs.Count)
            {
                WordParagraph paragraph = paragraphs[index];
                if (IsHeadingParagraph(paragraph))
                {
                    if (HasListNumbering(paragraph) || HasSupportedTextPrefix(paragraph))
                    {
                        skippedHeading++;
                    }
                    break;
                }

                if (HasListNumbering(paragraph))
                {
                    skippedAlreadyNumbered++;
                    break;
                }

                if (!TryCreateListItem(paragraph, out ListItemInfo item))
                {
                    index++;
                    continue;
                }

                // The level is adjusted before the checks because a run that already holds a
                // Chinese-numbered item pushes Arabic items down to levels 3 and 4.
                AdjustCanonicalLevelForRun(item, run);
                if (!IsCompatibleWithRun(item, run) || ShouldStartNewRun(item, rootLevel, lastOrdinalByCanonicalLevel))
                {
                    break;
                }

                run.Add(item);
                lastOrdinalByCanonicalLevel[item.CanonicalLevel] = item.Ordinal;
                // After an item is accepted, every deeper level is forgotten so numbering beneath
                // the new parent may restart. Example: 一、 (一) (二) 二、 (一). When 二、 is added, level
                // 2 is dropped, so the second (一) is not compared with (二) and stays in the run.
                foreach (int level in lastOrdinalByCanonicalLevel.Keys.Where(k => k > item.CanonicalLevel).ToList())
                {
                    lastOrdinalByCanonicalLevel.Remove(level);
                }
                index++;
            }

            // nextIndex is the paragraph that stopped the scan, or paragraphs.Count when the list
            // was exhausted.
            nextIndex = index;
            return run;
        }

        /// <summary>
        /// Decides whether item breaks the current run. An ordinal 1 at the root level or above
        /// always does. At a level not yet recorded, such as the first child under a new parent,
        /// any ordinal is accepted. At a recorded level the ordinal must be exactly one more than
        /// the last: with 3 recorded, 4 continues while 3 or 5 breaks.
        /// </summary>
        private static bool ShouldStartNewRun(
            ListItemInfo item,
            int rootLevel,
            Dictionary<int, int> lastOrdinalByCanonicalLevel)
        {
            if (item.Ordinal == 1 && item.CanonicalLevel <= rootLevel)
            {
                return true;
            }

            if (!lastOrdinalByCanonicalLevel.TryGetValue(item.CanonicalLevel, out int lastOrdinal))
            {
                return false;
            }

            return item.Ordinal != lastOrdinal + 1;
        }

        /// <summary>
        /// Converts one run into a single Word list. Levels are normalised and a template is built
        /// first. Every prefix is checked before any is deleted, so a field or hyperlink in one
        /// prefix leaves the whole run's text untouched. Then the prefixes are deleted and the
        /// template applied. The template wrapper is released in finally whatever happens.
        /// </summary>
        private static void ApplyListRun(WordDocument doc, List<ListItemInfo> run)
        {
            if (run == null || run.Count == 0)
            {
                return;
            }

            NormalizeApplyLevels(run);
            WordListTemplate template = CreateListTemplate(doc, run);
            try
            {
                bool multiLevel = IsMultiLevelRun(run);
                foreach (ListItemInfo item in run)
                {
                    if (!CanDeleteStaticPrefix(doc, item))
                    {
                        throw new InvalidOperationException("编号前缀包含受保护的 Word 对象，未应用自动编号。");
                    }
                }

                // Deletion goes from the last item back, so each removal only moves text after the
                // paragraphs still to be handled.
                for (int index = run.Count - 1; index >= 0; index--)
                {
                    if (!DeleteStaticPrefix(doc, run[index]))
                    {
                        throw new InvalidOperationException("编号前缀包含受保护的 Word 对象，未应用自动编号。");
                    }
                }

                // For a contiguous run one application over the whole span is tried first.
                // RestoreRunFormat then reapplies the captured indents, spacing and alignment over
                // whatever the template set, plus each paragraph's level in a multi-level run.
                if (IsContiguousRun(run))
                {
                    ApplyTemplateToRunRange(doc, run, template);
                    RestoreRunFormat(run, multiLevel);

                    // If every paragraph ended up in the same Word list the job is done; otherwise
                    // the numbering from the range attempt is removed before the per-paragraph
                    // path runs.
                    if (IsRunConnected(run))
                    {
                        return;
                    }

                    ClearRunNumbering(run);
                }

                // A run broken up by plain paragraphs reaches this per-paragraph path directly. If
                // it still does not yield one shared list, the thrown exception makes the caller
                // count the run as failed.
                ApplyTemplateToRunParagraphs(run, template, multiLevel);
                if (!IsRunConnected(run))
                {
                    throw new InvalidOperationException("Failed to bind converted paragraphs to one Word list instance.");
                }
            }
            finally
            {
                if (template != null)
                {
                    try { Marshal.ReleaseComObject(template); } catch { }
                }
            }
        }

        /// <summary>
        /// An item fits the run when no earlier item shares its canonical level, or when the most
        /// recent item at that level used the same pattern. So "2、" following "1." at the same
        /// level ends the run.
        /// </summary>
        private static bool IsCompatibleWithRun(ListItemInfo item, List<ListItemInfo> run)
        {
            ListItemInfo previous = run.LastOrDefault(i => i.CanonicalLevel == item.CanonicalLevel);
            if (previous == null)
            {
                return true;
            }

            if (previous.Pattern == item.Pattern)
            {
                return true;
            }

            return previous.Pattern == NumberPatternKind.MultiArabic &&
                   item.Pattern == NumberPatternKind.MultiArabic;
        }

        /// <summary>
        /// Maps canonical levels to Word list levels 1 to 9. Without MultiArabic items the
        /// shallowest level becomes 1: a run of (一) at level 2 and 1. adjusted to 3 gets list
        /// levels 1 and 2. With any MultiArabic item the root is pinned to 1, so "1.2.3" stays on
        /// level 3 and BuildNumberFormat can emit one placeholder per part.
        /// </summary>
        private static void NormalizeApplyLevels(List<ListItemInfo> run)
        {
            int multiRootLevel = run.Any(i => i.Pattern == NumberPatternKind.MultiArabic)
                ? 1
                : run.Min(i => i.CanonicalLevel);

            foreach (ListItemInfo item in run)
            {
                item.ApplyLevel = Math.Max(1, Math.Min(9, item.CanonicalLevel - multiRootLevel + 1));
            }
        }

        /// <summary>
        /// Builds a fresh outline-numbered template and sets all nine levels. The first item at
        /// each list level supplies that level's style, format and trailing character. Levels with
        /// no item get plain Arabic "%n." with no trailing character. Every level below 1 restarts
        /// after the level just above it.
        /// </summary>
        private static WordListTemplate CreateListTemplate(WordDocument doc, List<ListItemInfo> run)
        {
            WordListTemplate template = doc.ListTemplates.Add(true);
            var levelRepresentatives = new Dictionary<int, ListItemInfo>();
            foreach (ListItemInfo item in run)
            {
                if (!levelRepresentatives.ContainsKey(item.ApplyLevel))
                {
                    levelRepresentatives[item.ApplyLevel] = item;
                }
            }

            for (int level = 1; level <= 9; level++)
            {
                WordListLevel listLevel = template.ListLevels[level];
                ListItemInfo representative = levelRepresentatives.ContainsKey(level)
                    ? levelRepresentatives[level]
                    : null;

                // Each level starts at the ordinal of its first item, so a run that begins at "3."
                // keeps numbering from 3.
                listLevel.StartAt = GetFirstOrdinalForLevel(run, level);
                listLevel.NumberStyle = representative != null
                    ? representative.NumberStyle
                    : Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleArabic;
                listLevel.NumberFormat = representative != null
                    ? BuildNumberFormat(representative)
                    : $"%{level}.";
                listLevel.TrailingCharacter = representative != null
                    ? representative.TrailingCharacter
                    : Microsoft.Office.Interop.Word.WdTrailingCharacter.wdTrailingNone;
                if (level > 1)
                {
                    listLevel.ResetOnHigher = level - 1;
                }
            }

            return template;
        }

        private static int GetFirstOrdinalForLevel(List<ListItemInfo> run, int level)
        {
            ListItemInfo first = run.FirstOrDefault(i => i.ApplyLevel == level);
            // Ordinals below 1, such as 零 parsed as 0, are raised to 1.
            return first == null ? 1 : Math.Max(1, first.Ordinal);
        }

        /// <summary>
        /// Produces the Word NumberFormat string, in which %k stands for the current number of
        /// level k. A MultiArabic item at list level 3 typed as "1.2.3." yields "%1.%2.%3.";
        /// without the final dot it yields "%1.%2.%3". Other patterns put the level into the
        /// captured template, e.g. "（{n}）" at level 2 becomes "（%2）".
        /// </summary>
        private static string BuildNumberFormat(ListItemInfo item)
        {
            if (item.Pattern == NumberPatternKind.MultiArabic)
            {
                var segments = new List<string>();
                for (int i = 1; i <= item.ApplyLevel; i++)
                {
                    segments.Add("%" + i);
                }

                return string.Join(".", segments) + (item.HasFinalDot ? "." : string.Empty);
            }

            return item.NumberFormat.Replace("{n}", "%" + item.ApplyLevel);
        }

        /// <summary>
        /// Applies the template in one call across the span from the first paragraph's start to the
        /// last one's end, at the first item's list level; RestoreRunFormat sets the per-paragraph
        /// levels afterwards.
        /// </summary>
        private static void ApplyTemplateToRunRange(WordDocument doc, List<ListItemInfo> run, WordListTemplate template)
        {
            if (run == null || run.Count == 0)
            {
                return;
            }

            int start = run[0].Paragraph.Range.Start;
            int end = run[run.Count - 1].Paragraph.Range.End;
            WordRange range = null;
            try
            {
                range = doc.Range(start, end);
                int level = Math.Max(1, Math.Min(9, run[0].ApplyLevel));
                range.ListFormat.ApplyListTemplateWithLevel(
                    template,
                    false,
                    Microsoft.Office.Interop.Word.WdListApplyTo.wdListApplyToThisPointForward,
                    Microsoft.Office.Interop.Word.WdDefaultListBehavior.wdWord10ListBehavior,
                    level);
            }
            finally
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }
        }

        /// <summary>
        /// Applies the template paragraph by paragraph. The first call passes ContinuePreviousList
        /// false so a new list starts. Every later call passes true, so the paragraphs join that
        /// list even when plain paragraphs lie between them. A single-level run puts every
        /// paragraph on the first item's level.
        /// </summary>
        private static void ApplyTemplateToRunParagraphs(
            List<ListItemInfo> run,
            WordListTemplate template,
            bool isMultiLevel)
        {
            if (run == null || run.Count == 0)
            {
                return;
            }

            bool continuePreviousList = true;
            foreach (ListItemInfo item in run)
            {
                int level = Math.Max(1, Math.Min(9, isMultiLevel ? item.ApplyLevel : run[0].ApplyLevel));
                item.Paragraph.Range.ListFormat.ApplyListTemplateWithLevel(
                    template,
                    !continuePreviousList,
                    Microsoft.Office.Interop.Word.WdListApplyTo.wdListApplyToThisPointForward,
                    Microsoft.Office.Interop.Word.WdDefaultListBehavior.wdWord10ListBehavior,
                    level);

                if (isMultiLevel)
                {
                    SetParagraphListLevel(item);
                }
                // Format is restored after each application so the template's indents do not
                // replace the captured ones.
                item.State.RestoreParagraphFormat();
                continuePreviousList = false;
            }
        }

        private static void RestoreRunFormat(List<ListItemInfo> run, bool isMultiLevel)
        {
            foreach (ListItemInfo item in run)
            {
                if (isMultiLevel)
                {
                    SetParagraphListLevel(item);
                }

                item.State.RestoreParagraphFormat();
            }
        }

        /// <summary>
        /// True when each paragraph ends exactly where the next begins. A single item counts as
        /// contiguous. Any COM failure returns false, which sends ApplyListRun to the per-paragraph
        /// path.
        /// </summary>
        private static bool IsContiguousRun(List<ListItemInfo> run)
        {
            if (run == null || run.Count <= 1)
            {
                return true;
            }

            for (int i = 1; i < run.Count; i++)
            {
                try
                {
                    if (run[i - 1].Paragraph.Range.End != run[i].Paragraph.Range.Start)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Multi-level means at least one item sits below list level 1 after normalisation.
        /// </summary>
        private static bool IsMultiLevelRun(List<ListItemInfo> run)
        {
            return run != null && run.Any(item => item.ApplyLevel > 1);
        }

        /// <summary>
        /// Removes whatever numbering the range attempt attached, one paragraph at a time; failures
        /// are logged and do not stop the loop.
        /// </summary>
        private static void ClearRunNumbering(List<ListItemInfo> run)
        {
            if (run == null)
            {
                return;
            }

            foreach (ListItemInfo item in run)
            {
                try
                {
                    if (HasListNumbering(item.Paragraph))
                    {
                        WordListFormat format = item.Paragraph.Range.ListFormat;
                        object wdNumberParagraph = Microsoft.Office.Interop.Word.WdNumberType.wdNumberParagraph;
                        format.RemoveNumbers(ref wdNumberParagraph);
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn($"[TextToNumbering] RemoveNumbers fallback failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// True when every paragraph has numbering and all report the same Word List object. Runs
        /// of zero or one item pass at once; any missing numbering or COM error returns false.
        /// </summary>
        private static bool IsRunConnected(List<ListItemInfo> run)
        {
            if (run == null || run.Count <= 1)
            {
                return true;
            }

            object firstList = null;
            foreach (ListItemInfo item in run)
            {
                try
                {
                    WordListFormat format = item.Paragraph.Range.ListFormat;
                    if (format == null ||
                        format.ListType == Microsoft.Office.Interop.Word.WdListType.wdListNoNumbering)
                    {
                        return false;
                    }

                    object list = format.List;
                    if (list == null)
                    {
                        return false;
                    }

                    if (firstList == null)
                    {
                        firstList = list;
                    }
                    else if (!IsSameComObject(firstList, list))
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// COM identity test. Two runtime wrappers may differ while wrapping the same Word object,
        /// so after the reference check the canonical IUnknown pointers are compared.
        /// GetIUnknownForObject adds a reference to each pointer, which the finally block releases.
        /// </summary>
        private static bool IsSameComObject(object left, object right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (object.ReferenceEquals(left, right))
            {
                return true;
            }

            IntPtr ptr1 = IntPtr.Zero;
            IntPtr ptr2 = IntPtr.Zero;
            try
            {
                ptr1 = Marshal.GetIUnknownForObject(left);
                ptr2 = Marshal.GetIUnknownForObject(right);
                return ptr1 == ptr2;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (ptr1 != IntPtr.Zero)
                {
                    Marshal.Release(ptr1);
                }
                if (ptr2 != IntPtr.Zero)
                {
                    Marshal.Release(ptr2);
                }
            }
        }

        /// <summary>
        /// Sets the paragraph's list level to ApplyLevel; a failure is ignored, leaving whatever
        /// level the template gave.
        /// </summary>
        private static void SetParagraphListLevel(ListItemInfo item)
        {
            try
            {
                item.Paragraph.Range.ListFormat.ListLevelNumber = item.ApplyLevel;
            }
            catch { }
        }

        /// <summary>
        /// The prefix spans PrefixLength characters from the paragraph start. It must be non-empty,
        /// fit inside the paragraph and contain no field or hyperlink; if any condition fails,
        /// ApplyListRun abandons the whole run.
        /// </summary>
        private static bool CanDeleteStaticPrefix(WordDocument doc, ListItemInfo item)
        {
            int start = item.Paragraph.Range.Start;
            int end = start + item.PrefixLength;
            if (item.PrefixLength <= 0 || end > item.Paragraph.Range.End)
            {
                return false;
            }

            WordRange range = null;
            try
            {
                range = doc.Range(start, end);
                return range.Fields.Count == 0 && range.Hyperlinks.Count == 0;
            }
            finally
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }
        }

        /// <summary>
        /// Deletes the prefix by replacing its range with an empty string through
        /// WordHelper.TryReplaceRangeText and returns that call's result. The same bounds checks as
        /// CanDeleteStaticPrefix are repeated because earlier deletions have changed the document.
        /// </summary>
        private static bool DeleteStaticPrefix(WordDocument doc, ListItemInfo item)
        {
            int start = item.Paragraph.Range.Start;
            int end = start + item.PrefixLength;
            if (item.PrefixLength <= 0 || end > item.Paragraph.Range.End)
            {
                return false;
            }

            WordRange range = null;
            try
            {
                range = doc.Range(start, end);
                return WordHelper.TryReplaceRangeText(range, string.Empty);
            }
            finally
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }
        }

        /// <summary>
        /// Walks the paragraphs once, collecting numbered body paragraphs into runs. A heading
        /// always closes the current run and is counted only when numbered. An unnumbered body
        /// paragraph is skipped without closing it. A numbered paragraph closes the run when
        /// CanContinueNumberingTextRun says it belongs elsewhere. Each paragraph's list text is
        /// captured here, before any paragraph is changed.
        /// </summary>
        private static List<List<NumberedParagraphInfo>> CollectNumberingTextRuns(
            List<WordParagraph> paragraphs,
            ref int skippedHeading)
        {
            var runs = new List<List<NumberedParagraphInfo>>();
            var current = new List<NumberedParagraphInfo>();
            object currentList = null;

            foreach (WordParagraph paragraph in paragraphs)
            {
                if (IsHeadingParagraph(paragraph))
                {
                    if (HasListNumbering(paragraph))
                    {
                        skippedHeading++;
                    }

                    if (current.Count > 0)
                    {
                        runs.Add(current);
                        current = new List<NumberedParagraphInfo>();
                        currentList = null;
                    }
                    continue;
                }

                if (!HasListNumbering(paragraph))
                {
                    continue;
                }

                object paragraphList = GetParagraphListObject(paragraph);
                if (current.Count > 0 && !CanContinueNumberingTextRun(current, currentList, paragraph, paragraphList))
                {
                    runs.Add(current);
                    current = new List<NumberedParagraphInfo>();
                    currentList = null;
                }

                current.Add(NumberedParagraphInfo.Capture(paragraph));
                // The run's list is taken from its first paragraph and then kept, so every later
                // paragraph is compared with that one.
                if (currentList == null)
                {
                    currentList = paragraphList;
                }
            }

            if (current.Count > 0)
            {
                runs.Add(current);
            }

            return runs;
        }

        /// <summary>
        /// The same List object means the same run. If the lists differ, or only one side has one,
        /// the run ends. When neither list could be read, the paragraph may only join a run whose
        /// last paragraph ends exactly where this one starts.
        /// </summary>
        private static bool CanContinueNumberingTextRun(
            List<NumberedParagraphInfo> currentRun,
            object currentList,
            WordParagraph paragraph,
            object paragraphList)
        {
            if (IsSameWordListObject(currentList, paragraphList))
            {
                return true;
            }

            if (currentList != null || paragraphList != null || currentRun.Count == 0)
            {
                return false;
            }

            try
            {
                return currentRun[currentRun.Count - 1].Paragraph.Range.End == paragraph.Range.Start;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the numbers of one run with their captured text, then calls RestoreAll on each
        /// item's captured state.
        /// </summary>
        private static void ConvertNumberingRunToText(List<NumberedParagraphInfo> run)
        {
            if (run == null || run.Count == 0)
            {
                return;
            }

            ConvertNumberingRunToTextManually(run);
            foreach (NumberedParagraphInfo item in run)
            {
                item.State.RestoreAll();
            }
        }

        private static bool TryConvertNumberingRunNative(WordDocument doc, List<NumberedParagraphInfo> run)
        {
            WordRange range = null;
            try
            {
                object wdNumberParagraph = Microsoft.Office.Interop.Word.WdNumberType.wdNumberParagraph;
                int start = run[0].Paragraph.Range.Start;
                int end = run[run.Count - 1].Paragraph.Range.End;
                range = doc.Range(start, end);
                range.ListFormat.ConvertNumbersToText(ref wdNumberParagraph);

                return run.All(item => !HasListNumbering(item.Paragraph));
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"[NumberingToText] ConvertNumbersToText run failed, fallback to cached text: {ex.Message}");
                return false;
            }
            finally
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }
        }

        /// <summary>
        /// Works from the last paragraph back, inserting the text captured during collection before
        /// the paragraph and then removing its automatic number. Captured text matters because
        /// removing a number earlier in the list would renumber the later paragraphs. An empty
        /// captured text throws, which the caller counts as a failed run.
        /// </summary>
        private static void ConvertNumberingRunToTextManually(List<NumberedParagraphInfo> run)
        {
            for (int i = run.Count - 1; i >= 0; i--)
            {
                NumberedParagraphInfo item = run[i];
                if (string.IsNullOrWhiteSpace(item.ListText))
                {
                    throw new InvalidOperationException("Cannot read paragraph list text.");
                }

                WordRange range = null;
                try
                {
                    range = item.Paragraph.Range;
                    range.InsertBefore(item.ListText);
                    WordListFormat format = range.ListFormat;
                    object wdNumberParagraph = Microsoft.Office.Interop.Word.WdNumberType.wdNumberParagraph;
                    format.RemoveNumbers(ref wdNumberParagraph);
                }
                finally
                {
                    if (range != null)
                    {
                        try { Marshal.ReleaseComObject(range); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the paragraph's Word List object, or null when it has no numbering or a COM call
        /// fails. The ListFormat and Range wrappers are released, but the returned List is kept for
        /// later comparisons.
        /// </summary>
        private static object GetParagraphListObject(WordParagraph paragraph)
        {
            WordRange range = null;
            WordListFormat format = null;
            try
            {
                range = paragraph.Range;
                format = range.ListFormat;
                if (format == null || format.ListType == Microsoft.Office.Interop.Word.WdListType.wdListNoNumbering)
                {
                    return null;
                }

                return format.List;
            }
            catch
            {
                return null;
            }
            finally
            {
                try { if (format != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(format); } catch { }
                try { if (range != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(range); } catch { }
            }
        }

        /// <summary>
        /// Two unknown lists never count as the same list.
        /// </summary>
        private static bool IsSameWordListObject(object left, object right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return IsSameComObject(left, right);
        }

        private static void ConvertSingleNumberedParagraph(WordParagraph paragraph, string listText)
        {
            object wdNumberParagraph = Microsoft.Office.Interop.Word.WdNumberType.wdNumberParagraph;
            WordRange range = null;
            try
            {
                range = paragraph.Range;
                try
                {
                    range.ListFormat.ConvertNumbersToText(ref wdNumberParagraph);
                    return;
                }
                catch (Exception ex)
                {
                    LogHelper.Warn($"[编号转文字] ConvertNumbersToText 失败，尝试备用路径: {ex.Message}");
                }

                if (string.IsNullOrWhiteSpace(listText))
                {
                    throw new InvalidOperationException("无法读取段落编号文本。");
                }

                range.InsertBefore(listText);
                WordListFormat format = range.ListFormat;
                object wdNumberParagraph2 = Microsoft.Office.Interop.Word.WdNumberType.wdNumberParagraph;
                format.RemoveNumbers(ref wdNumberParagraph2);
            }
            finally
            {
                if (range != null)
                {
                    try { Marshal.ReleaseComObject(range); } catch { }
                }
            }
        }

        /// <summary>
        /// Reads the paragraph text and matches a prefix. On success it captures the paragraph's
        /// current format so it can be reapplied once numbering is attached. CanonicalLevel here
        /// comes from the pattern alone; the run-dependent adjustment happens in CollectListRun.
        /// </summary>
        private static bool TryCreateListItem(WordParagraph paragraph, out ListItemInfo item)
        {
            item = null;
            string text = GetParagraphText(paragraph);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (!TryMatchPrefix(text, out PrefixMatch match))
            {
                return false;
            }

            // The state is captured before any prefix is deleted, so it records the paragraph as
            // the user formatted it.
            ParagraphState state = ParagraphState.Capture(paragraph);
            item = new ListItemInfo
            {
                Paragraph = paragraph,
                State = state,
                Pattern = match.Pattern,
                PrefixLength = match.PrefixLength,
                Ordinal = match.Ordinal,
                Parts = match.Parts,
                CanonicalLevel = GetCanonicalLevel(match),
                NumberStyle = match.NumberStyle,
                NumberFormat = match.NumberFormat,
                HasTrailingWhitespace = match.HasTrailingWhitespace,
                TrailingCharacter = match.TrailingCharacter,
                HasFinalDot = match.HasFinalDot
            };
            return true;
        }

        /// <summary>
        /// Tries the patterns in a fixed order and returns the first that both matches and parses.
        /// MultiArabic comes first, so "1.2 text" is read as a two-part number rather than a single
        /// "1.". The forms needing punctuation come before the bare-letter form. Each result
        /// records prefix length, ordinal, Word number style, a format with {n} where the number
        /// goes, and the trailing whitespace.
        /// </summary>
        private static bool TryMatchPrefix(string text, out PrefixMatch match)
        {
            match = null;

            Match m = MultiArabicRegex.Match(text);
            // A match with no trailing whitespace is accepted only when the next character is not
            // a digit.
            if (m.Success && (!string.IsNullOrEmpty(m.Groups[3].Value) || IsBoundaryAfterMatch(text, m.Length)))
            {
                // A part that does not parse becomes 0, which the positivity check below then
                // rejects, e.g. a part too large for int.
                int[] parts = m.Groups[1].Value.Split('.').Select(p =>
                {
                    int value;
                    return int.TryParse(p, out value) ? value : 0;
                }).ToArray();
                // Every part must be positive. "1.0" fails here, and the ArabicDot check then also
                // rejects it because the character after "1." is a digit, so "1.0" is not a list
                // item.
                if (parts.Length > 1 && parts.All(p => p > 0))
                {
                    match = PrefixMatch.Create(NumberPatternKind.MultiArabic, m.Length, parts[parts.Length - 1],
                        parts, Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleArabic,
                        "{n}.", !string.IsNullOrEmpty(m.Groups[3].Value),
                        m.Groups[2].Value == ".", m.Groups[3].Value);
                    return true;
                }
            }

            m = ArabicParenRegex.Match(text);
            if (m.Success && int.TryParse(m.Groups[2].Value, out int arabicParen))
            {
                // The typed bracket kinds are kept in the format, so "(1）" keeps an ASCII left and
                // a full-width right parenthesis.
                string leftParen = m.Groups[1].Value == "(" ? "(" : "（";
                string rightParen = m.Groups[3].Value == ")" ? ")" : "）";
                match = PrefixMatch.Create(NumberPatternKind.ArabicParen, m.Length, arabicParen,
                    new[] { arabicParen }, Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleArabic,
                    leftParen + "{n}" + rightParen, !string.IsNullOrEmpty(m.Groups[4].Value), false, m.Groups[4].Value);
                return true;
            }

            m = LetterParenRegex.Match(text);
            if (m.Success && TryParseLetterOrdinal(m.Groups[2].Value[0], out int letterParen))
            {
                // Case chooses between upper- and lower-case letter styles while the ordinal is
                // the same for both: "(c)" and "(C)" are both 3.
                bool upper = char.IsUpper(m.Groups[2].Value[0]);
                string leftParen = m.Groups[1].Value == "(" ? "(" : "（";
                string rightParen = m.Groups[3].Value == ")" ? ")" : "）";
                match = PrefixMatch.Create(upper ? NumberPatternKind.UpperLetterParen : NumberPatternKind.LowerLetterParen,
                    m.Length, letterParen, new[] { letterParen },
                    upper ? Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleUppercaseLetter
                          : Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleLowercaseLetter,
                    leftParen + "{n}" + rightParen, !string.IsNullOrEmpty(m.Groups[4].Value), false, m.Groups[4].Value);
                return true;
            }

            m = CircledNumberRegex.Match(text);
            if (m.Success && TryParseCircledNumber(m.Groups[1].Value[0], out int circled))
            {
                // The format is only {n} because the circle belongs to the number style itself.
                match = PrefixMatch.Create(NumberPatternKind.CircledNumber, m.Length, circled,
                    new[] { circled }, Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleNumberInCircle,
                    "{n}", !string.IsNullOrEmpty(m.Groups[2].Value), false, m.Groups[2].Value);
                return true;
            }

            m = ChineseParenRegex.Match(text);
            if (m.Success && TryParseChineseNumber(m.Groups[2].Value, out int chineseParen))
            {
                string leftParen = m.Groups[1].Value == "(" ? "(" : "（";
                string rightParen = m.Groups[3].Value == ")" ? ")" : "）";
                match = PrefixMatch.Create(NumberPatternKind.ChineseParen, m.Length, chineseParen,
                    new[] { chineseParen }, Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleSimpChinNum1,
                    leftParen + "{n}" + rightParen, !string.IsNullOrEmpty(m.Groups[4].Value), false, m.Groups[4].Value);
                return true;
            }

            m = ArabicRightParenRegex.Match(text);
            if (m.Success && int.TryParse(m.Groups[1].Value, out int arabicRightParen))
            {
                match = PrefixMatch.Create(NumberPatternKind.ArabicRightParen, m.Length, arabicRightParen,
                    new[] { arabicRightParen }, Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleArabic,
                    "{n}" + m.Groups[2].Value, !string.IsNullOrEmpty(m.Groups[3].Value), false, m.Groups[3].Value);
                return true;
            }

            m = ArabicDunhaoRegex.Match(text);
            if (m.Success && int.TryParse(m.Groups[1].Value, out int arabicDunhao))
            {
                match = PrefixMatch.Create(NumberPatternKind.ArabicDunhao, m.Length, arabicDunhao,
                    new[] { arabicDunhao }, Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleArabic,
                    "{n}、", !string.IsNullOrEmpty(m.Groups[3].Value), false, m.Groups[3].Value);
                return true;
            }

            m = ArabicDotRegex.Match(text);
            if (m.Success && (!string.IsNullOrEmpty(m.Groups[3].Value) || IsBoundaryAfterMatch(text, m.Length)))
            {
                if (int.TryParse(m.Groups[1].Value, out int arabicDot))
                {
                    // ArabicDot passes true for HasFinalDot, and the format keeps whichever stop
                    // was typed, e.g. "{n}．".
                    match = PrefixMatch.Create(NumberPatternKind.ArabicDot, m.Length, arabicDot,
                        new[] { arabicDot }, Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleArabic,
                        "{n}" + m.Groups[2].Value, !string.IsNullOrEmpty(m.Groups[3].Value), true, m.Groups[3].Value);
                    return true;
                }
            }

            m = LetterPunctuationRegex.Match(text);
            if (m.Success && TryParseLetterOrdinal(m.Groups[1].Value[0], out int letterPunct))
            {
                bool upper = char.IsUpper(m.Groups[1].Value[0]);
                match = PrefixMatch.Create(upper ? NumberPatternKind.UpperLetter : NumberPatternKind.LowerLetter,
                    m.Length, letterPunct, new[] { letterPunct },
                    upper ? Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleUppercaseLetter
                          : Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleLowercaseLetter,
                    "{n}" + m.Groups[2].Value, !string.IsNullOrEmpty(m.Groups[3].Value), false, m.Groups[3].Value);
                return true;
            }

            m = LetterBareRegex.Match(text);
            if (m.Success && TryParseLetterOrdinal(m.Groups[1].Value[0], out int letterBare))
            {
                bool upper = char.IsUpper(m.Groups[1].Value[0]);
                // The bare-letter form always reports trailing whitespace because the regex
                // demanded a separator; the separator text then decides between tab and space.
                match = PrefixMatch.Create(upper ? NumberPatternKind.UpperLetter : NumberPatternKind.LowerLetter,
                    m.Length, letterBare, new[] { letterBare },
                    upper ? Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleUppercaseLetter
                          : Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleLowercaseLetter,
                    "{n}", true, false, m.Groups[2].Value);
                return true;
            }

            m = ChineseDunhaoRegex.Match(text);
            if (m.Success && TryParseChineseNumber(m.Groups[1].Value, out int chineseDunhao))
            {
                match = PrefixMatch.Create(NumberPatternKind.ChineseDunhao, m.Length, chineseDunhao,
                    new[] { chineseDunhao }, Microsoft.Office.Interop.Word.WdListNumberStyle.wdListNumberStyleSimpChinNum1,
                    "{n}、", !string.IsNullOrEmpty(m.Groups[3].Value), false, m.Groups[3].Value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the match runs to the end of the text or is followed by a non-digit character.
        /// </summary>
        private static bool IsBoundaryAfterMatch(string text, int index)
        {
            if (index >= text.Length)
            {
                return true;
            }

            return !char.IsDigit(text[index]);
        }

        /// <summary>
        /// Gives each pattern a default depth. A MultiArabic number has one level per part up to 9,
        /// so "2.3.1" is level 3. Parenthesised Chinese numerals are level 2, and every other
        /// pattern starts at 1.
        /// </summary>
        private static int GetCanonicalLevel(PrefixMatch match)
        {
            switch (match.Pattern)
            {
                case NumberPatternKind.MultiArabic:
                    return Math.Max(1, Math.Min(9, match.Parts.Length));
                case NumberPatternKind.ChineseDunhao:
                    return 1;
                case NumberPatternKind.ChineseParen:
                    return 2;
                case NumberPatternKind.ArabicDot:
                case NumberPatternKind.ArabicDunhao:
                case NumberPatternKind.ArabicRightParen:
                case NumberPatternKind.ArabicParen:
                case NumberPatternKind.LowerLetter:
                case NumberPatternKind.UpperLetter:
                case NumberPatternKind.LowerLetterParen:
                case NumberPatternKind.UpperLetterParen:
                case NumberPatternKind.CircledNumber:
                    return 1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Inside a run that already holds a 一、 or (一) item, Arabic items are ranked below the
        /// Chinese ones: "1.", "1、" and "1)" become level 3 and "(1)" level 4. This gives the
        /// sequence 一、 (一) 1. (1) on levels 1 to 4; outside such a run they keep their default
        /// level.
        /// </summary>
        private static void AdjustCanonicalLevelForRun(ListItemInfo item, List<ListItemInfo> currentRun)
        {
            bool hasChineseTopLevel = currentRun.Any(i =>
                i.Pattern == NumberPatternKind.ChineseDunhao ||
                i.Pattern == NumberPatternKind.ChineseParen);
            if (!hasChineseTopLevel)
            {
                return;
            }

            switch (item.Pattern)
            {
                case NumberPatternKind.ArabicDot:
                case NumberPatternKind.ArabicDunhao:
                case NumberPatternKind.ArabicRightParen:
                    item.CanonicalLevel = 3;
                    break;
                case NumberPatternKind.ArabicParen:
                    item.CanonicalLevel = 4;
                    break;
            }
        }

        /// <summary>
        /// Maps A to 1 through Z to 26 regardless of case; any other letter is rejected.
        /// </summary>
        private static bool TryParseLetterOrdinal(char c, out int value)
        {
            value = 0;
            if (!char.IsLetter(c))
            {
                return false;
            }

            char upper = char.ToUpperInvariant(c);
            if (upper < 'A' || upper > 'Z')
            {
                return false;
            }

            value = upper - 'A' + 1;
            return true;
        }

        /// <summary>
        /// Each block is contiguous, so the offset from its first character gives the ordinal: the
        /// first block covers 1 to 20, the second 21 to 35 and the third 36 to 50.
        /// </summary>
        private static bool TryParseCircledNumber(char c, out int value)
        {
            value = 0;
            if (c >= '\u2460' && c <= '\u2473')
            {
                value = c - '\u2460' + 1;
                return true;
            }
            if (c >= '\u3251' && c <= '\u325F')
            {
                value = c - '\u3251' + 21;
                return true;
            }
            if (c >= '\u32B1' && c <= '\u32BF')
            {
                value = c - '\u32B1' + 36;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses numerals made of 零 to 九, 十 and 百. A digit is held in current; a unit multiplies
        /// current, or 1 when none is held, into total. Examples: 十二 gives 10 + 2 = 12, 二十 gives
        /// 20, and 一百零五 gives 100 + 5 = 105. 零 alone yields 0 and is accepted, and any other
        /// character fails the parse.
        /// </summary>
        private static bool TryParseChineseNumber(string text, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            if (text == "零")
            {
                value = 0;
                return true;
            }

            int total = 0;
            int current = 0;
            bool hadUnit = false;

            foreach (char c in text)
            {
                int digit = ChineseDigitValue(c);
                if (digit >= 0)
                {
                    current = digit;
                    continue;
                }

                int unit = ChineseUnitValue(c);
                if (unit > 0)
                {
                    hadUnit = true;
                    if (current == 0)
                    {
                        current = 1;
                    }
                    total += current * unit;
                    current = 0;
                    continue;
                }

                return false;
            }

            value = total + current;
            // A non-zero result, or any unit seen along the way, counts as success.
            return value > 0 || hadUnit;
        }

        private static int ChineseDigitValue(char c)
        {
            switch (c)
            {
                case '零': return 0;
                case '一': return 1;
                case '二': return 2;
                case '三': return 3;
                case '四': return 4;
                case '五': return 5;
                case '六': return 6;
                case '七': return 7;
                case '八': return 8;
                case '九': return 9;
                default: return -1;
            }
        }

        private static int ChineseUnitValue(char c)
        {
            switch (c)
            {
                case '十': return 10;
                case '百': return 100;
                default: return -1;
            }
        }

        /// <summary>
        /// Chooses the paragraphs to process. Without onlySelection and without a real selection
        /// the whole document is used, and the last argument decides on tables. With a real
        /// selection only paragraphs fully inside it are kept; otherwise
        /// WordOperators.GetTargetParagraphs supplies them. In both selection cases table
        /// paragraphs are left out.
        /// </summary>
        private static List<WordParagraph> GetTargetParagraphList(
            WordDocument doc,
            WordSelection selection,
            bool onlySelection,
            bool includeTableParagraphsForFullDocument)
        {
            WordParagraphs source = null;
            bool includeTables = false;

            if (!onlySelection && !WordOperators.HasRealSelection(selection))
            {
                source = doc.Paragraphs;
                includeTables = includeTableParagraphsForFullDocument;
            }
            else if (WordOperators.HasRealSelection(selection))
            {
                source = selection.Paragraphs;
            }
            else
            {
                source = WordOperators.GetTargetParagraphs(selection);
            }

            var result = new List<WordParagraph>();
            if (source == null)
            {
                return result;
            }

            try
            {
                int count = source.Count;
                // The containment filter applies only with a real selection; the other two sources
                // go through the table check alone.
                bool selectionMode = WordOperators.HasRealSelection(selection);
                for (int i = 1; i <= count; i++)
                {
                    WordParagraph paragraph = null;
                    try
                    {
                        paragraph = source[i];
                        if (selectionMode && !IsParagraphFullyContainedInSelection(paragraph, selection))
                        {
                            continue;
                        }
                        WordRange range = null;
                        try
                        {
                            range = paragraph.Range;
                            // The Range wrapper is released whether or not the paragraph is kept.
                            if (!includeTables && WordHelper.IsRangeInTable(range))
                            {
                                continue;
                            }
                        }
                        finally
                        {
                            try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
                        }

                        result.Add(paragraph);
                        // Clearing the local hands ownership of the wrapper to the result list, so
                        // the finally block releases only paragraphs that were skipped.
                        paragraph = null;
                    }
                    finally
                    {
                        try { if (paragraph != null) Marshal.ReleaseComObject(paragraph); } catch { }
                    }
                }
            }
            finally
            {
                try { if (source != null) Marshal.ReleaseComObject(source); } catch { }
            }

            return result;
        }

        /// <summary>
        /// A paragraph counts as selected when the selection starts at or before it and reaches at
        /// least up to its paragraph mark. For a paragraph spanning 10 to 25, a selection ending at
        /// 24 still qualifies. Errors count as not contained.
        /// </summary>
        private static bool IsParagraphFullyContainedInSelection(WordParagraph paragraph, WordSelection selection)
        {
            if (paragraph == null || selection == null)
            {
                return false;
            }

            try
            {
                WordRange pr = null;
                try
                {
                    pr = paragraph.Range;
                    int ps = pr.Start;
                    int pe = pr.End;
                    int ss = selection.Start;
                    int se = selection.End;
                    return ss <= ps && se >= pe - 1;
                }
                finally
                {
                    try { if (pr != null) Marshal.ReleaseComObject(pr); } catch { }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Headings are recognised by outline level 1 to 9 rather than by style name, so any
        /// paragraph with such an outline level is treated as a heading, and body text lies outside
        /// that range. Errors count as not a heading.
        /// </summary>
        private static bool IsHeadingParagraph(WordParagraph paragraph)
        {
            try
            {
                int outlineLevel = (int)paragraph.OutlineLevel;
                return outlineLevel >= (int)Microsoft.Office.Interop.Word.WdOutlineLevel.wdOutlineLevel1 &&
                       outlineLevel <= (int)Microsoft.Office.Interop.Word.WdOutlineLevel.wdOutlineLevel9;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when Word reports any list type other than no numbering, which includes bulleted
        /// lists as well as numbered ones. Any COM error counts as unnumbered.
        /// </summary>
        private static bool HasListNumbering(WordParagraph paragraph)
        {
            WordRange range = null;
            WordListFormat format = null;
            try
            {
                range = paragraph.Range;
                format = range.ListFormat;
                return format != null && format.ListType != Microsoft.Office.Interop.Word.WdListType.wdListNoNumbering;
            }
            catch
            {
                return false;
            }
            finally
            {
                try { if (format != null) Marshal.ReleaseComObject(format); } catch { }
                try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
            }
        }

        private static string GetListText(WordParagraph paragraph)
        {
            WordRange range = null;
            WordListFormat format = null;
            try
            {
                range = paragraph.Range;
                format = range.ListFormat;
                return format?.ListString ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                try { if (format != null) Marshal.ReleaseComObject(format); } catch { }
                try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
            }
        }

        /// <summary>
        /// Appends the separator Word draws after the number, so a "1." level with a tab separator
        /// yields "1.\t". Empty text, or text already ending in whitespace, is returned unchanged.
        /// </summary>
        private static string GetListTextWithTrailingCharacter(WordParagraph paragraph)
        {
            string numberText = GetListText(paragraph);
            if (string.IsNullOrEmpty(numberText) || char.IsWhiteSpace(numberText[numberText.Length - 1]))
            {
                return numberText;
            }

            return numberText + GetListTrailingText(paragraph);
        }

        /// <summary>
        /// Looks up the trailing character of the paragraph's current list level in its template,
        /// clamping the level to 1 to 9. Tab and space map to their characters; anything else, or
        /// any failure, gives an empty string. The four wrappers are released in reverse order of
        /// acquisition.
        /// </summary>
        private static string GetListTrailingText(WordParagraph paragraph)
        {
            WordRange range = null;
            WordListFormat format = null;
            WordListTemplate template = null;
            WordListLevel level = null;
            try
            {
                range = paragraph.Range;
                format = range.ListFormat;
                if (format == null || format.ListType == Microsoft.Office.Interop.Word.WdListType.wdListNoNumbering)
                {
                    return string.Empty;
                }

                int levelNumber = Math.Max(1, Math.Min(9, format.ListLevelNumber));
                template = format.ListTemplate;
                if (template == null)
                {
                    return string.Empty;
                }

                level = template.ListLevels[levelNumber];
                switch (level.TrailingCharacter)
                {
                    case Microsoft.Office.Interop.Word.WdTrailingCharacter.wdTrailingTab:
                        return "\t";
                    case Microsoft.Office.Interop.Word.WdTrailingCharacter.wdTrailingSpace:
                        return " ";
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                try { if (level != null) Marshal.ReleaseComObject(level); } catch { }
                try { if (template != null) Marshal.ReleaseComObject(template); } catch { }
                try { if (format != null) Marshal.ReleaseComObject(format); } catch { }
                try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
            }
        }

        private static bool HasSupportedTextPrefix(WordParagraph paragraph)
        {
            try
            {
                PrefixMatch match;
                return TryMatchPrefix(GetParagraphText(paragraph), out match);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the paragraph text without its trailing paragraph mark, line feeds or cell-end
        /// character, so prefix matches and offsets count from the paragraph start.
        /// </summary>
        private static string GetParagraphText(WordParagraph paragraph)
        {
            WordRange range = null;
            try
            {
                range = paragraph.Range;
                return (range.Text ?? string.Empty).TrimEnd('\r', '\n', '\a');
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
            }
        }

        /// <summary>
        /// Start of the selection's range, or 0 when there is no selection or it cannot be read.
        /// </summary>
        private static int SafeRangeStart(WordSelection selection)
        {
            WordRange range = null;
            try
            {
                range = selection?.Range;
                return range != null ? range.Start : 0;
            }
            catch
            {
                return 0;
            }
            finally
            {
                try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
            }
        }

        /// <summary>
        /// End of the selection's range, with the same fallback to 0.
        /// </summary>
        private static int SafeRangeEnd(WordSelection selection)
        {
            WordRange range = null;
            try
            {
                range = selection?.Range;
                return range != null ? range.End : 0;
            }
            catch
            {
                return 0;
            }
            finally
            {
                try { if (range != null) Marshal.ReleaseComObject(range); } catch { }
            }
        }

        /// <summary>
        /// Releases every wrapper in the list and then empties it, so no released entry can be
        /// reached through the list afterwards.
        /// </summary>
        private static void ReleaseParagraphList(List<WordParagraph> paragraphs)
        {
            if (paragraphs == null)
            {
                return;
            }

            foreach (WordParagraph paragraph in paragraphs)
            {
                try { if (paragraph != null) Marshal.ReleaseComObject(paragraph); } catch { }
            }
            paragraphs.Clear();
        }

        /// <summary>
        /// Re-sets the selection only for non-negative, ordered offsets; failures are swallowed so
        /// the remaining cleanup still runs.
        /// </summary>
        private static void RestoreSelection(WordSelection selection, int start, int end)
        {
            try
            {
                if (selection != null && start >= 0 && end >= start)
                {
                    selection.SetRange(start, end);
                }
            }
            catch { }
        }

        /// <summary>
        /// Puts back the captured ScreenUpdating value, and closes the custom undo record only when
        /// it was actually opened.
        /// </summary>
        private static void FinishWordAction(
            WordApplication app,
            WordUndoRecord undo,
            bool undoRecordActive,
            bool originalScreenUpdating)
        {
            try { app.ScreenUpdating = originalScreenUpdating; }
            catch
            {
                try { app.ScreenUpdating = originalScreenUpdating; } catch { }
            }

            if (undoRecordActive)
            {
                try { undo.EndCustomRecord(); } catch { }
            }
        }

        /// <summary>
        /// Recognised prefix kinds: Dunhao variants end in 、, Paren variants are fully bracketed,
        /// and RightParen has only a closing bracket.
        /// </summary>
        private enum NumberPatternKind
        {
            MultiArabic,
            ArabicDot,
            ArabicDunhao,
            ArabicRightParen,
            ArabicParen,
            ChineseDunhao,
            ChineseParen,
            LowerLetter,
            UpperLetter,
            LowerLetterParen,
            UpperLetterParen,
            CircledNumber
        }

        /// <summary>
        /// Snapshot of a numbered paragraph taken before conversion: its format state and the
        /// number text Word currently shows, separator included.
        /// </summary>
        private sealed class NumberedParagraphInfo
        {
            public WordParagraph Paragraph { get; private set; }
            public ParagraphState State { get; private set; }
            public string ListText { get; private set; }

            public static NumberedParagraphInfo Capture(WordParagraph paragraph)
            {
                return new NumberedParagraphInfo
                {
                    Paragraph = paragraph,
                    State = ParagraphState.Capture(paragraph),
                    ListText = GetListTextWithTrailingCharacter(paragraph)
                };
            }
        }

        /// <summary>
        /// Immutable result of a prefix match. NumberFormat holds {n} where the number goes, and
        /// Parts holds every dotted component for MultiArabic or a single value otherwise.
        /// </summary>
        private sealed class PrefixMatch
        {
            public NumberPatternKind Pattern { get; private set; }
            public int PrefixLength { get; private set; }
            public int Ordinal { get; private set; }
            public int[] Parts { get; private set; }
            public Microsoft.Office.Interop.Word.WdListNumberStyle NumberStyle { get; private set; }
            public string NumberFormat { get; private set; }
            public bool HasTrailingWhitespace { get; private set; }
            public Microsoft.Office.Interop.Word.WdTrailingCharacter TrailingCharacter { get; private set; }
            public bool HasFinalDot { get; private set; }

            public static PrefixMatch Create(
                NumberPatternKind pattern,
                int prefixLength,
                int ordinal,
                int[] parts,
                Microsoft.Office.Interop.Word.WdListNumberStyle numberStyle,
                string numberFormat,
                bool hasTrailingWhitespace,
                bool hasFinalDot,
                string trailingWhitespace = null)
            {
                // A null parts array becomes empty so that readers of Parts.Length need no null
                // check.
                return new PrefixMatch
                {
                    Pattern = pattern,
                    PrefixLength = prefixLength,
                    Ordinal = ordinal,
                    Parts = parts ?? new int[0],
                    NumberStyle = numberStyle,
                    NumberFormat = numberFormat,
                    HasTrailingWhitespace = hasTrailingWhitespace,
                    TrailingCharacter = GetTrailingCharacter(hasTrailingWhitespace, trailingWhitespace),
                    HasFinalDot = hasFinalDot
                };
            }

            /// <summary>
            /// No trailing whitespace gives no separator, and whitespace containing a tab gives a
            /// tab. Any other whitespace, including no-break or multiple spaces, gives a single
            /// space.
            /// </summary>
            private static Microsoft.Office.Interop.Word.WdTrailingCharacter GetTrailingCharacter(
                bool hasTrailingWhitespace,
                string trailingWhitespace)
            {
                if (!hasTrailingWhitespace)
                {
                    return Microsoft.Office.Interop.Word.WdTrailingCharacter.wdTrailingNone;
                }
                if (!string.IsNullOrEmpty(trailingWhitespace) && trailingWhitespace.IndexOf('\t') >= 0)
                {
                    return Microsoft.Office.Interop.Word.WdTrailingCharacter.wdTrailingTab;
                }
                return Microsoft.Office.Interop.Word.WdTrailingCharacter.wdTrailingSpace;
            }
        }

        /// <summary>
        /// Mutable per-paragraph record used while converting text to numbering. CanonicalLevel is
        /// the logical depth from the pattern, possibly adjusted within a run. ApplyLevel is the
        /// Word list level 1 to 9, filled in by NormalizeApplyLevels before the template is built.
        /// </summary>
        private sealed class ListItemInfo
        {
            public WordParagraph Paragraph { get; set; }
            public ParagraphState State { get; set; }
            public NumberPatternKind Pattern { get; set; }
            public int PrefixLength { get; set; }
            public int Ordinal { get; set; }
            public int[] Parts { get; set; }
            public int CanonicalLevel { get; set; }
            public int ApplyLevel { get; set; }
            public Microsoft.Office.Interop.Word.WdListNumberStyle NumberStyle { get; set; }
            public string NumberFormat { get; set; }
            public bool HasTrailingWhitespace { get; set; }
            public Microsoft.Office.Interop.Word.WdTrailingCharacter TrailingCharacter { get; set; }
            public bool HasFinalDot { get; set; }
        }

        private sealed partial class ParagraphState
        {
            /// <summary>
            /// Captured paragraph appearance. Style and format are read in separate try blocks, so
            /// a failure in one leaves the other intact, and values that could not be read stay at
            /// their defaults.
            /// </summary>
            public WordParagraph Paragraph { get; private set; }
            public object Style { get; private set; }
            public float LeftIndent { get; private set; }
            public float FirstLineIndent { get; private set; }
            public float RightIndent { get; private set; }
            public float LineSpacing { get; private set; }
            public Microsoft.Office.Interop.Word.WdLineSpacing LineSpacingRule { get; private set; }
            public float SpaceBefore { get; private set; }
            public float SpaceAfter { get; private set; }
            public Microsoft.Office.Interop.Word.WdParagraphAlignment Alignment { get; private set; }

            public static ParagraphState Capture(WordParagraph paragraph)
            {
                var state = new ParagraphState { Paragraph = paragraph };
                try { state.Style = paragraph.Style; } catch { }

                try
                {
                    Microsoft.Office.Interop.Word.ParagraphFormat pf = paragraph.Format;
                    state.LeftIndent = pf.LeftIndent;
                    state.FirstLineIndent = pf.FirstLineIndent;
                    state.RightIndent = pf.RightIndent;
                    state.LineSpacing = pf.LineSpacing;
                    state.LineSpacingRule = pf.LineSpacingRule;
                    state.SpaceBefore = pf.SpaceBefore;
                    state.SpaceAfter = pf.SpaceAfter;
                    state.Alignment = pf.Alignment;
                }
                catch { }

                return state;
            }

            /// <summary>
            /// Reapplies indents, spacing and alignment but not the captured style; all errors are
            /// ignored.
            /// </summary>
            public void RestoreParagraphFormat()
            {
                try
                {
                    Microsoft.Office.Interop.Word.ParagraphFormat pf = Paragraph.Format;
                    pf.LeftIndent = LeftIndent;
                    pf.FirstLineIndent = FirstLineIndent;
                    pf.RightIndent = RightIndent;
                    pf.LineSpacing = LineSpacing;
                    pf.LineSpacingRule = LineSpacingRule;
                    pf.SpaceBefore = SpaceBefore;
                    pf.SpaceAfter = SpaceAfter;
                    pf.Alignment = Alignment;
                }
                catch { }
            }
        }
    }
}
