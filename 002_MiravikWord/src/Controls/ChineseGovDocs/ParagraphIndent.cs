/*
 * Applies first-line indentation to Word paragraphs on the Word STA thread, either as a
 * character-based first-line indent or by inserting leading spaces. Three public entry points all
 * funnel into one core routine: a JSON-returning call without UI, an interactive call, and a
 * fixed-default call for the selection. The core validates arguments and picks the paragraph set
 * from the selection, the cursor's paragraph or the whole document. It then filters each paragraph
 * by table membership and style before formatting it, inside one custom undo record with screen
 * updating turned off, and restores both in a finally block. Settings can be saved as JSON in the
 * add-in settings and replayed later through the interactive path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Word;
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Word.Common;

namespace Miravik.Word.Controls.ChineseGovDocs
{
    /// <summary>
    /// 段落缩进功能类
    /// </summary>
    public class ParagraphIndent
    {
        // 标题样式识别名采用多语言集合，便于兼容不同版本/语言的样式名称
        private static readonly string[][] HeadingStyleNameSets = new string[][]
        {
            null,
            new[] { "heading 1", "heading1", "标题 1", "标题1", "一级标题", "标题一" },
            new[] { "heading 2", "heading2", "标题 2", "标题2", "二级标题", "标题二" },
            new[] { "heading 3", "heading3", "标题 3", "标题3", "三级标题", "标题三" },
            new[] { "heading 4", "heading4", "标题 4", "标题4", "四级标题", "标题四" },
            new[] { "heading 5", "heading5", "标题 5", "标题5", "五级标题", "标题五" },
            new[] { "heading 6", "heading6", "标题 6", "标题6", "六级标题", "标题六" },
            new[] { "heading 7", "heading7", "标题 7", "标题7", "七级标题", "标题七" }
        };
        /// <summary>
        /// 应用段落缩进（无UI版本，供API调用）
        /// </summary>
        /// <param name="indentType">缩进类型：chars（字符），spacesCustom（空格）</param>
        /// <param name="charCount">字符缩进数量</param>
        /// <param name="customSpaceCount">空格缩进数量</param>
        /// <param name="applyRange">应用范围：selection（仅选区），paragraph（按光标所在段落），full（全文）</param>
        /// <param name="applyToTable">是否应用于表格中的文本</param>
        /// <param name="applyToSystemStyles">应用于系统样式列表："title", "subtitle"</param>
        /// <param name="applyToHeadings">应用于标题级别列表："heading1", "heading2", ..., "heading7"</param>
        /// <returns>执行结果</returns>
        public static Task<Newtonsoft.Json.Linq.JToken> ApplyParagraphIndentNoUiAsync(
            string indentType = "chars",
            int charCount = 2,
            int customSpaceCount = 4,
            string applyRange = "selection",
            bool applyToTable = false,
            List<string> applyToSystemStyles = null,
            List<string> applyToHeadings = null)
        {
            // Runs on the Word STA thread; exceptions from the core, including ArgumentException
            // from parameter validation, are caught here and turned into a success/message JSON
            // object instead of propagating.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var processed = ApplyParagraphIndentCore(
                        indentType,
                        charCount,
                        customSpaceCount,
                        applyRange,
                        applyToTable,
                        applyToSystemStyles,
                        applyToHeadings,
                        showUi: false);

                    // Zero means every paragraph was skipped by range, table or style filtering or
                    // failed on its own, or that the core returned early; it is reported as
                    // failure even though no exception occurred.
                    if (processed <= 0)
                    {
                        return Newtonsoft.Json.Linq.JToken.FromObject(new { success = false, message = "未处理任何段落，请检查选区/参数。" });
                    }
                    return Newtonsoft.Json.Linq.JToken.FromObject(new { success = true, message = $"段落缩进完成，共处理 {processed} 个段落。" });
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"段落缩进失败（无交互）：{ex.Message}", ex);
                    return Newtonsoft.Json.Linq.JToken.FromObject(new { success = false, message = $"段落缩进失败：{ex.Message}" });
                }
            });
        }

        /// <summary>
        /// Interactive variant: the core itself shows message boxes and status bar text, and this
        /// method has no catch of its own around the call.
        /// </summary>
        public static async Task ApplyParagraphIndent(string indentType = "chars", int charCount = 2, int customSpaceCount = 4, string applyRange = "selection",
            bool applyToTable = false, List<string> applyToSystemStyles = null, List<string> applyToHeadings = null)
        {
            await WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ApplyParagraphIndentCore(
                    indentType,
                    charCount,
                    customSpaceCount,
                    applyRange,
                    applyToTable,
                    applyToSystemStyles,
                    applyToHeadings,
                    showUi: true);
            });
        }

        /// <summary>
        /// 一键套用“段落缩进”默认配置到当前选区（用于性能优化：不依赖动作设置配置）
        /// </summary>
        public static Task ApplyDefaultParagraphIndentForSelection()
        {
            // Uses fixed values rather than saved settings: a two-character indent on the
            // selection, including table text, with respectStyleFiltersForSelection set and both
            // filter lists empty, so only paragraphs that are neither title/subtitle nor heading
            // styles are indented.
            return WordStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                return ApplyParagraphIndentCore(
                    indentType: "chars",
                    charCount: 2,
                    customSpaceCount: 4,
                    applyRange: "selection",
                    applyToTable: true,
                    applyToSystemStyles: new List<string>(),
                    applyToHeadings: new List<string>(),
                    showUi: true,
                    respectStyleFiltersForSelection: true);
            });
        }

        /// <summary>
        /// Returns the number of paragraphs actually indented. Order matters: arguments and
        /// document state are checked before any change, the paragraph set is chosen, undo grouping
        /// and screen updating are set up, and only then are paragraphs modified; the finally block
        /// undoes that setup and reports to the user.
        /// </summary>
        private static int ApplyParagraphIndentCore(
            string indentType,
            int charCount,
            int customSpaceCount,
            string applyRange,
            bool applyToTable,
            List<string> applyToSystemStyles,
            List<string> applyToHeadings,
            bool showUi,
            bool respectStyleFiltersForSelection = false)
        {
            // Throws before Word is touched, so invalid input never leaves an open undo record or
            // disabled screen updating.
            ValidateParameters(indentType, charCount, customSpaceCount, applyRange);

            var application = WordStaHandler.Instance.GetApplication();
            // The application and an active document are required even in full mode; this throws
            // rather than returning zero, so the no-UI caller reports it as a failure message.
            if (application == null || application.ActiveDocument == null)
            {
                throw new InvalidOperationException("Word 应用程序或文档未初始化");
            }

            // Any protection type other than none stops the whole operation before any paragraph
            // is examined.
            if (application.ActiveDocument.ProtectionType != WdProtectionType.wdNoProtection)
            {
                throw new InvalidOperationException("文档受保护，无法设置段落缩进。");
            }

            // Read once and reused for the containment checks throughout the loop.
            var selection = application.Selection;
            // full 模式允许无选区；selection / paragraph 模式依赖选区/光标定位
            if (selection == null && applyRange != "full")
            {
                if (showUi)
                {
                    InfoBox.ShowWarning("无法取得当前选区，请先在文档中定位光标后重试。");
                }
                // This return happens before the try, so the finally block's status and message
                // handling does not run here.
                return 0;
            }

            var undoRecord = application.UndoRecord;

            var processed = 0;
            // Defaults to true so that, if reading the current value fails or the method returns
            // before reading it, the finally block turns screen updating on.
            var oldScreenUpdating = true;
            // Tracks whether StartCustomRecord succeeded, so EndCustomRecord is only called for a
            // record this method opened.
            var customRecordStarted = false;
            try
            {
                // 获取要处理的段落集合（集中管理，避免重复计算）
                Paragraphs paragraphs = null;
                // Computed once and reused both for choosing the paragraph set and, inside the
                // loop, for the containment and style-filter decisions.
                var hasRealSelection = WordOperators.HasRealSelection(selection);

                if (applyRange == "selection")
                {
                    if (!hasRealSelection)
                    {
                        if (showUi)
                        {
                            InfoBox.ShowError("请先选择要处理的段落。");
                        }
                        // Returns inside this try still run the finally block, which with showUi
                        // also shows the warning about no processed paragraphs after this error
                        // box.
                        return 0;
                    }

                    // 选区段落集合仅用于遍历，不改字符范围
                    paragraphs = selection.Paragraphs;
                }
                else if (applyRange == "paragraph")
                {
                    // Paragraph mode takes whatever paragraph set the helper derives from the
                    // cursor or selection; a null result ends the run with zero processed.
                    paragraphs = WordOperators.GetTargetParagraphs(selection);
                    if (paragraphs == null)
                    {
                        return 0;
                    }
                }
                else if (applyRange == "full")
                {
                    // Full mode walks every paragraph of the active document, and style filtering
                    // always applies in this mode.
                    paragraphs = application.ActiveDocument.Paragraphs;
                }
                else
                {
                    // 默认使用选区（或当前插入点所在段落）
                    if (hasRealSelection)
                    {
                        paragraphs = selection.Paragraphs;
                    }
                    else
                    {
                        paragraphs = WordOperators.GetTargetParagraphs(selection);
                        if (paragraphs == null)
                        {
                            return 0;
                        }
                    }
                }

                try
                {
                    oldScreenUpdating = application.ScreenUpdating;
                }
                catch
                {
                    // 忽略读取失败，后续仍会尝试设置并在 finally 中恢复
                }

                try
                {
                    // Groups every paragraph change into one undo step named for the feature, so a
                    // single undo reverts the whole run.
                    undoRecord.StartCustomRecord("段落缩进");
                    customRecordStarted = true;
                }
                catch
                {
                    // 忽略撤销记录失败，不影响后续段落缩进处理
                }

                try
                {
                    // Turned off for the loop to avoid redrawing after each paragraph; restored
                    // from oldScreenUpdating in finally.
                    application.ScreenUpdating = false;
                }
                catch
                {
                    // 忽略关闭屏幕刷新失败
                }

                // Each paragraph passes four stages in order: selection containment, table
                // exclusion, style filtering, then formatting; any stage can skip it with
                // continue, and skipped paragraphs are not counted.
                foreach (Paragraph para in paragraphs)
                {
                    // 校验：选区模式下，仅处理完全包含在选区内的段落
                    if (hasRealSelection && applyRange == "selection" && !IsParagraphFullyContainedInSelection(para, selection))
                    {
                        // Boundary paragraphs only partly inside the selection are left untouched
                        // in selection mode.
                        continue;
                    }

                    // 根据用户选择决定是否处理表格中的段落
                    if (!applyToTable)
                    {
                        Range paraRange = null;
                        try
                        {
                            // The range is a separate COM object obtained for each paragraph and
                            // released in finally whether or not the paragraph is skipped.
                            paraRange = para.Range;
                            if (WordHelper.IsRangeInTable(paraRange))
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            // 无法获取或忽略范围时退化为正常处理（可能为极端情况，但保持兼容性）
                        }
                        finally
                        {
                            if (paraRange != null)
                            {
                                // Release failures are ignored so one object that cannot be
                                // released does not stop the loop.
                                try { Marshal.ReleaseComObject(paraRange); } catch { }
                            }
                        }
                    }

                    // 需要应用样式过滤的情况：
                    // - 显式传入的过滤列表（respectStyleFiltersForSelection 或 对于非 selection 范围）都要执行样式判断
                    bool shouldCheckStyleFilters = respectStyleFiltersForSelection || (!hasRealSelection || applyRange != "selection");
                    // In selection mode hasRealSelection is always true past the earlier check, so
                    // filtering runs there only when respectStyleFiltersForSelection is set; the
                    // interactive and no-UI entry points pass false, so a plain selection run
                    // indents every contained paragraph whatever its style. Paragraph and full
                    // modes always filter.
                    if (shouldCheckStyleFilters)
                    {
                        // A null or empty list counts as no filter for that category.
                        var hasSystemStyleFilter = applyToSystemStyles != null && applyToSystemStyles.Count > 0;
                        var hasHeadingFilter = applyToHeadings != null && applyToHeadings.Count > 0;

                        object styleObj = null;
                        bool shouldApply;

                        try
                        {
                            // A failed style read leaves styleObj null, which IsSystemStyle and
                            // IsHeading both reject, so the paragraph is treated as body text.
                            try { styleObj = para.Style; }
                            catch { styleObj = null; }

                            var isSystemStyle = IsSystemStyle(styleObj);
                            var isHeading = IsHeading(styleObj);
                            // Body text is anything not recognised as title/subtitle or as one of
                            // the heading 1 to 7 styles.
                            var isBodyText = !isSystemStyle && !isHeading;

                            shouldApply = false;
                            // With no filters only body text is indented; with filters, body text
                            // is still always indented, and a title/subtitle or heading is
                            // indented only if its category has a filter listing that specific
                            // style. For example, applyToHeadings ["heading2"] with no system
                            // filter indents body text and paragraphs styled with a Heading 2
                            // name, and skips titles, subtitles and other headings.
                            if (!hasSystemStyleFilter && !hasHeadingFilter)
                            {
                                if (isBodyText)
                                {
                                    shouldApply = true;
                                }
                                else
                                {
                                    // A continue inside the try still runs the finally block, so
                                    // the style object is released on every path.
                                    continue;
                                }
                            }
                            else if (hasSystemStyleFilter && hasHeadingFilter)
                            {
                                if (isSystemStyle && ShouldApplyToStyle(styleObj, applyToSystemStyles))
                                {
                                    shouldApply = true;
                                }
                                else if (isHeading && ShouldApplyToHeading(styleObj, applyToHeadings))
                                {
                                    shouldApply = true;
                                }
                                else if (isBodyText)
                                {
                                    shouldApply = true;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else if (hasSystemStyleFilter)
                            {
                                if (isSystemStyle && ShouldApplyToStyle(styleObj, applyToSystemStyles))
                                {
                                    shouldApply = true;
                                }
                                else if (isBodyText)
                                {
                                    shouldApply = true;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                            else // hasHeadingFilter
                            {
                                if (isHeading && ShouldApplyToHeading(styleObj, applyToHeadings))
                                {
                                    shouldApply = true;
                                }
                                else if (isBodyText)
                                {
                                    shouldApply = true;
                                }
                                else
                                {
                                    continue;
                                }
                            }
                        }
                        finally
                        {
                            // Runs for every outcome above, including each continue.
                            ReleaseStyleObject(styleObj);
                        }

                        if (!shouldApply)
                        {
                            continue;
                        }
                    }

                    try
                    {
                        // Existing indentation is reset before the new one is applied, so repeated
                        // runs replace the indent instead of stacking it; space before the
                        // paragraph is cleared as well, whatever the indent type.
                        WordHelper.FirstLineIndent2CharsNone(para);
                        WordHelper.ClearIndent(para);
                        ClearParagraphSpaceBefore(para);
                        if (indentType == "chars")
                        {
                            // Sets both the character-unit indent and the point value; the point
                            // value uses 0.37 cm per character, so charCount 2 gives 0.74 cm,
                            // about 20.98 points.
                            para.Format.CharacterUnitFirstLineIndent = charCount;
                            var pointsPerChar = ((_Application)para.Application).CentimetersToPoints(0.37f);
                            para.Format.FirstLineIndent = charCount * pointsPerChar;
                        }
                        else if (indentType == "spacesCustom")
                        {
                            // A failed space insertion skips the counter, so the paragraph is not
                            // reported as processed even though its indent and spacing were
                            // already reset above.
                            if (!ApplySpaceIndent(para, customSpaceCount))
                            {
                                continue;
                            }
                        }
                        // Only paragraphs that reach this point without an exception count toward
                        // the returned total.
                        processed++;
                    }
                    catch
                    {
                        // 忽略单段错误，继续处理后续段落
                    }
                }
            }
            finally
            {
                try
                {
                    // Restores the value read earlier, or true if it could not be read.
                    application.ScreenUpdating = oldScreenUpdating;
                }
                catch
                {
                    // 忽略恢复被其他宿主赋值覆盖等异常
                }

                if (customRecordStarted)
                {
                    try
                    {
                        undoRecord.EndCustomRecord();
                    }
                    catch
                    {
                        // 忽略撤销记录闭合失败
                    }
                }

                // Also runs after any return inside the try, so interactive callers always see
                // either the success count or the warning.
                if (showUi && processed > 0)
                {
                    var done = $"段落缩进完成，共处理 {processed} 个段落。";
                    // The same text goes to Word's status bar and to a message box.
                    application.StatusBar = done;
                    InfoBox.ShowInfo(done);
                }
                else if (showUi)
                {
                    InfoBox.ShowWarning("未处理任何完整的正文段落。请完整选中段落后重试；标题和副标题不会处理。");
                }
            }

            return processed;
        }

        /// <summary>
        /// 验证参数
        /// </summary>
        private static void ValidateParameters(string indentType, int charCount, int customSpaceCount, string applyRange)
        {
            // Only exact, case-sensitive mode strings are accepted; null fails these comparisons
            // and throws.
            if (indentType != "chars" && indentType != "spacesCustom")
            {
                throw new ArgumentException("不支持的缩进类型。");
            }

            if (applyRange != "selection" && applyRange != "paragraph" && applyRange != "full")
            {
                throw new ArgumentException("不支持的应用范围。");
            }

            // Both counts are checked even though only one is used for a given indent type, so
            // spacesCustom with charCount 0 still throws.
            if (charCount < 1 || charCount > 20)
            {
                throw new ArgumentOutOfRangeException(nameof(charCount), "字符缩进数量应为 1 到 20。");
            }

            if (customSpaceCount < 1 || customSpaceCount > 20)
            {
                throw new ArgumentOutOfRangeException(nameof(customSpaceCount), "空格缩进数量应为 1 到 20。");
            }
        }

        /// <summary>
        /// 判断样式对象是否为系统样式（标题/Title 和副标题/Subtitle）。
        /// </summary>
        private static bool IsSystemStyle(object styleObj)
        {
            // Matches the built-in Title or Subtitle style by value, or by local name "title"/"标题"
            // or "subtitle"/"副标题" compared case-insensitively; a null style or any COM error
            // counts as not a system style.
            if (styleObj == null)
            {
                return false;
            }

            try
            {
                return IsStyleMatch(styleObj, WdBuiltinStyle.wdStyleTitle, "title", "标题")
                    || IsStyleMatch(styleObj, WdBuiltinStyle.wdStyleSubtitle, "subtitle", "副标题");
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 判断样式对象是否为标题级别样式（Heading 1 ~ 7）
        /// </summary>
        private static bool IsHeading(object styleObj)
        {
            if (styleObj == null)
            {
                return false;
            }

            try
            {
                // Checks levels 1 to 7 in turn; for each level the built-in value is derived by
                // adding level minus one to the Heading 1 value, and the names come from
                // HeadingStyleNameSets[level], whose index 0 is never read.
                for (int level = 1; level <= 7; level++)
                {
                    WdBuiltinStyle builtinStyle = (WdBuiltinStyle)((int)WdBuiltinStyle.wdStyleHeading1 + level - 1);
                    if (IsStyleMatch(styleObj, builtinStyle, HeadingStyleNameSets[level]))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the style matches Title and the list contains "title", or
        /// Subtitle and the list contains "subtitle"; list entries are compared case-sensitively
        /// and any exception yields false.
        /// </summary>
        private static bool ShouldApplyToStyle(object styleObj, List<string> applyToSystemStyles)
        {
            if (styleObj == null)
            {
                return false;
            }

            try
            {
                if (applyToSystemStyles.Contains("title") && IsStyleMatch(styleObj, WdBuiltinStyle.wdStyleTitle, "title", "标题"))
                {
                    return true;
                }

                if (applyToSystemStyles.Contains("subtitle") && IsStyleMatch(styleObj, WdBuiltinStyle.wdStyleSubtitle, "subtitle", "副标题"))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tests the style only against levels whose exact "heading1" to "heading7" string is in
        /// the list; for example ["heading3"] checks level 3 only, so "Heading 3" or "标题3" matches
        /// and other headings do not.
        /// </summary>
        private static bool ShouldApplyToHeading(object styleObj, List<string> applyToHeadings)
        {
            if (styleObj == null)
            {
                return false;
            }

            try
            {
                for (int level = 1; level <= 7; level++)
                {
                    if (applyToHeadings.Contains($"heading{level}"))
                    {
                        WdBuiltinStyle builtinStyle = (WdBuiltinStyle)((int)WdBuiltinStyle.wdStyleHeading1 + level - 1);
                        if (IsStyleMatch(styleObj, builtinStyle, HeadingStyleNameSets[level]))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Releases only real COM objects; boxed ints or enum values returned as a style are
        /// ignored, and release errors are swallowed.
        /// </summary>
        private static void ReleaseStyleObject(object styleObj)
        {
            if (styleObj == null)
            {
                return;
            }

            if (!Marshal.IsComObject(styleObj))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(styleObj);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles three style forms: a boxed int or WdBuiltinStyle value is compared with the
        /// built-in constant, while a Style object is compared by NameLocal, and any other object
        /// by ToString, against styleNames after lower-casing both sides, requiring an exact match.
        /// </summary>
        private static bool IsStyleMatch(object styleObj, WdBuiltinStyle builtinStyle, params string[] styleNames)
        {
            if (styleObj is int)
            {
                var iStyle = (int)styleObj;
                try
                {
                    if (iStyle == (int)builtinStyle)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            else if (styleObj is WdBuiltinStyle)
            {
                var bStyle = (WdBuiltinStyle)styleObj;
                if (bStyle == builtinStyle)
                {
                    return true;
                }
            }
            else
            {
                var sname = styleObj as Style;
                string styleName = null;
                try
                {
                    if (sname != null)
                    {
                        styleName = sname.NameLocal;
                    }
                    else if (styleObj != null)
                    {
                        styleName = styleObj.ToString();
                    }
                }
                catch
                {
                }

                if (!string.IsNullOrEmpty(styleName))
                {
                    // Lower-casing uses the current culture; Chinese names are unchanged and a
                    // name such as "Heading 1" becomes "heading 1" before comparison.
                    string lowerName = styleName.ToLower();

                    foreach (var styleName2 in styleNames)
                    {
                        if (lowerName == styleName2.ToLower())
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// 设置段前间距为0
        /// </summary>
        private static void ClearParagraphSpaceBefore(Paragraph para)
        {
            if (para == null)
            {
                return;
            }

            try
            {
                // 先处理自动间距
                para.Format.SpaceBeforeAuto = 0;
                // SpaceBeforeAuto is cleared first, then the point value and the line-unit value
                // are both zeroed; failures are ignored, so the paragraph is still indented.
                para.Format.SpaceBefore = 0;
                para.Format.LineUnitBefore = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 去掉段首由缩进/空格形成的空白字符，避免多次执行累加空格。
        /// </summary>
        private static void StripLeadingIndentWhitespace(Range paraRange)
        {
            if (paraRange == null)
            {
                return;
            }

            Range headRange = null;
            try
            {
                // A null text is treated as empty and nothing is removed.
                var raw = paraRange.Text ?? "";
                if (raw.Length == 0)
                {
                    return;
                }

                var leadCount = 0;
                // Counts the run of half-width spaces, tabs and U+3000 ideographic spaces at the
                // start, stopping at the first other character or at a paragraph mark, cell-end
                // mark or line feed. For example, two spaces, a tab and then text give leadCount
                // 3; an empty paragraph gives 0.
                for (int i = 0; i < raw.Length; i++)
                {
                    var c = raw[i];
                    // 段尾回车/单元格结束标记/换行不属于需要清理的段首空白
                    if (c == '\r' || c == '\u0007' || c == '\n')
                    {
                        break;
                    }
                    // 半角空格、制表符、全角空格视为段首空白
                    if (c != ' ' && c != '\t' && c != '\u3000')
                    {
                        break;
                    }
                    leadCount++;
                }

                if (leadCount <= 0)
                {
                    return;
                }

                // A duplicate is trimmed to the first leadCount characters so the paragraph's own
                // range stays as it is, then its text is replaced with nothing.
                headRange = paraRange.Duplicate;
                headRange.End = headRange.Start + leadCount;
                WordHelper.TryReplaceRangeText(headRange, string.Empty);
            }
            catch
            {
                // 忽略异常
            }
            finally
            {
                if (headRange != null)
                {
                    try { Marshal.ReleaseComObject(headRange); } catch { }
                }
            }
        }

        /// <summary>
        /// 应用空格缩进：通过在段落开头插入空格实现缩进效果
        /// </summary>
        /// <param name="para">段落对象</param>
        /// <param name="spaceCount">要插入的空格数量</param>
        /// <returns>
        /// <c>true</c> 表示设置成功；<c>false</c> 表示设置失败（该段落已跳过，不影响其他段落处理）
        /// </returns>
        /// <remarks>
        /// 设计原则：
        /// 1. 先清除段首已有空白，避免重复执行导致累加
        /// 2. 通过插入空格来实现缩进效果
        /// 3. 对于少数段落设置失败，仅记录并跳过，不影响其他段落处理
        /// </remarks>
        private static bool ApplySpaceIndent(Paragraph para, int spaceCount)
        {
            // 负数空格数会让下面的 new string(' ', spaceCount) 抛出异常，这里兜底为 0
            if (spaceCount < 0)
            {
                spaceCount = 0;
            }

            Range paraRange = null;
            Range headRange = null;

            try
            {
                // The paragraph range is read once, held, and released in finally.
                paraRange = para.Range;
                // 先清除可能已经存在的段首空格，避免重复执行导致累加
                StripLeadingIndentWhitespace(paraRange);

                // 创建段落开头的范围（折叠到段落开始位置）
                // 注意：Range 属性每次返回新对象，需要保存引用以便释放
                headRange = paraRange.Duplicate;
                // Collapsing to the start makes the replacement an insertion before the first
                // character. After stripping, this leaves exactly spaceCount leading spaces; for
                // example, with 4, a paragraph starting with three tabs ends up with four spaces.
                headRange.Collapse(WdCollapseDirection.wdCollapseStart);

                // A false result from the helper is returned without logging; only exceptions are
                // logged as warnings.
                if (!WordHelper.TryReplaceRangeText(headRange, new string(' ', spaceCount)))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"应用空格缩进失败，已跳过该段落: {ex.Message}");
                return false;
            }
            finally
            {
                // 释放 COM 对象，避免内存泄漏
                if (headRange != null)
                {
                    try { Marshal.ReleaseComObject(headRange); } catch { }
                }
                if (paraRange != null)
                {
                    try { Marshal.ReleaseComObject(paraRange); } catch { }
                }
            }
        }

        /// <summary>
        /// 校验：段落是否完全被选区包含
        /// - 用于“仅选区”模式下保护边界段落
        /// - 避免误改选区之外的段落格式
        /// </summary>
        private static bool IsParagraphFullyContainedInSelection(Paragraph paragraph, Selection selection)
        {
            if (paragraph == null || selection == null)
            {
                return false;
            }

            // Compares character positions: the selection must start at or before the paragraph
            // start and end no earlier than one character before its end, so a selection stopping
            // just before the paragraph mark still counts. For example, a paragraph spanning 10 to
            // 20 is contained by a selection from 10 to 19 but not by one from 11 to 20.
            try
            {
                // 段落范围完全落在选区内即视为“包含”
                return selection.Start <= paragraph.Range.Start
                    && selection.End >= paragraph.Range.End - 1; // -1 避让段尾标记
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取默认段落缩进配置
        /// </summary>
        public static object GetDefaultParagraphIndentSettings()
        {
            // Same values as the fallbacks in ApplyParagraphIndentFromSettings; the fixed-default
            // entry point differs by including tables.
            return new
            {
                indentType = "chars",
                charCount = 2,
                customSpaceCount = 4,
                applyRange = "selection",
                applyToTable = false,
                applyToSystemStyles = new List<string>(),
                applyToHeadings = new List<string>()
            };
        }

        /// <summary>
        /// 保存段落缩进配置
        /// </summary>
        public static void SaveParagraphIndentConfig(string indentType, int charCount, int customSpaceCount, string applyRange, bool applyToTable, List<string> applyToSystemStyles, List<string> applyToHeadings)
        {
            try
            {
                // Nulls are replaced with defaults before serialising, but counts and mode strings
                // are stored as given; out-of-range values are only rejected when the saved
                // settings are applied.
                var config = new
                {
                    indentType = indentType ?? "chars",
                    charCount = charCount,
                    customSpaceCount = customSpaceCount,
                    applyRange = applyRange ?? "selection",
                    applyToTable = applyToTable,
                    applyToSystemStyles = applyToSystemStyles ?? new List<string>(),
                    applyToHeadings = applyToHeadings ?? new List<string>()
                };
                var configJson = Newtonsoft.Json.JsonConvert.SerializeObject(config);

                Miravik.Word.Properties.Settings.Default.ParagraphIndentConfig = configJson;
                // Any failure here, including during serialisation, is logged and not rethrown, so
                // callers are not told when saving fails.
                Miravik.Word.Properties.Settings.Default.Save();
                LogHelper.Info($"保存段落缩进配置成功: {configJson}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存段落缩进配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 根据保存的配置应用段落缩进
        /// </summary>
        public static async Task ApplyParagraphIndentFromSettings()
        {
            try
            {
                var savedConfig = Miravik.Word.Properties.Settings.Default.ParagraphIndentConfig ?? "";

                // Starts from defaults; each key present in the saved JSON overrides its own
                // default, and missing keys keep theirs.
                string indentType = "chars";
                int charCount = 2;
                int customSpaceCount = 4;
                string applyRange = "selection";
                bool applyToTable = false;
                List<string> applyToSystemStyles = new List<string>();
                List<string> applyToHeadings = new List<string>();

                if (!string.IsNullOrEmpty(savedConfig))
                {
                    try
                    {
                        // If parsing or a conversion throws partway, values already read from
                        // earlier keys are kept and the rest stay at their defaults.
                        var config = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(savedConfig);
                        if (config != null)
                        {
                            indentType = config["indentType"]?.ToString() ?? "chars";
                            charCount = config["charCount"]?.ToObject<int>() ?? 2;
                            customSpaceCount = config["customSpaceCount"]?.ToObject<int>() ?? 4;
                            applyRange = config["applyRange"]?.ToString() ?? "selection";
                            applyToTable = config["applyToTable"]?.ToObject<bool>() ?? false;
                            applyToSystemStyles = config["applyToSystemStyles"]?.ToObject<List<string>>() ?? new List<string>();
                            applyToHeadings = config["applyToHeadings"]?.ToObject<List<string>>() ?? new List<string>();
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败，使用默认配置: {ex.Message}", ex);
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的段落缩进配置，使用默认配置");
                }

                // 内部进入 STA 线程执行
                await ApplyParagraphIndent(indentType, charCount, customSpaceCount, applyRange, applyToTable, applyToSystemStyles, applyToHeadings);
            }
            catch (Exception ex)
            {
                // Errors from the apply step, such as validation failures on stored values, are
                // logged and then rethrown to the caller.
                LogHelper.Error($"从配置执行段落缩进失败: {ex.Message}", ex);
                throw;
            }
        }
    }
}
