/*
 * Watches floating shapes in a Word document around automatic formatting pipeline steps, and
 * protects empty paragraphs that anchor them. OnPipelineStepEnter stores a snapshot in shared
 * static state. OnPipelineStepExit captures again, compares the two by identity key, warns about
 * shapes that disappeared and clears the state, so the two calls must be paired around one step at
 * a time. ShouldPreserveEmptyParagraphAnchor and the ParagraphHas checks let deletion code skip
 * paragraphs that anchor text boxes or other floating shapes, while LogBeforeEmptyParagraphDelete
 * only reports. Snapshot capture reads each shape property under its own guard, so a failing read
 * gives a placeholder instead of an exception.
 */
using Miravik.Common;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Text;

namespace Miravik.Word.Typesetting.AutoFormat.Common
{
    /// <summary>
    /// 浮动图形 / 文本框锚点观测与保护。
    /// <para/>
    /// 职责：管线步骤边界快照、删段前命中锚点预警、空段保留判定（含文本框与其他浮动图形）。
    /// </summary>
    public static partial class FloatingShapeAnchorDiagnostics
    {
        /// <summary>
        /// Prefix on every log message written here, so these messages can be filtered together.
        /// </summary>
        public const string Tag = "[AutoFormat][浮动图形锚点]";

        /// <summary>
        /// Baseline taken at the last step entry and consumed by OnPipelineStepExit, which sets it
        /// back to null. Being static, it holds a single baseline, so a second Enter before Exit
        /// replaces the first one.
        /// </summary>
        private static List<FloatingShapeSnapshot> _stepEnterSnapshot;

        /// <summary>
        /// 记录管线步骤进入时的浮动图形快照（仅调试时输出日志）。
        /// </summary>
        public static void OnPipelineStepEnter(Document doc, string stepName)
        {
            // Captured before the verbosity check because the exit comparison warns about lost
            // shapes even when verbose logging is off.
            _stepEnterSnapshot = CaptureFloatingShapes(doc);
            if (!AutoFormatDiagnostics.IsVerbose) return;

            LogHelper.Info(
                $"{Tag} 步骤进入「{stepName ?? "-"}」"
                + $"| 浮动图形数={_stepEnterSnapshot.Count}"
                + FormatSnapshotLines(_stepEnterSnapshot));
        }

        /// <summary>
        /// 记录管线步骤结束时的浮动图形快照；丢失项始终告警。
        /// </summary>
        public static void OnPipelineStepExit(Document doc, string stepName)
        {
            List<FloatingShapeSnapshot> after = CaptureFloatingShapes(doc);
            // Loss warnings do not depend on IsVerbose. If no Enter preceded this call, the
            // baseline is null and nothing is compared.
            CompareAndLogShapeLoss(stepName, _stepEnterSnapshot, after);

            if (AutoFormatDiagnostics.IsVerbose)
            {
                LogHelper.Info(
                    $"{Tag} 步骤结束「{stepName ?? "-"}」"
                    + $"| 浮动图形数={after.Count}"
                    + FormatSnapshotLines(after));
            }

            // Clearing the baseline stops a later Exit without its own Enter from comparing
            // against a stale snapshot.
            _stepEnterSnapshot = null;
        }

        /// <summary>
        /// 记录边界采样点（步骤开始/结束）；始终输出，便于定位变化前后。
        /// </summary>
        public static void LogPipelineBoundary(Document doc, string boundaryLabel)
        {
            // Unlike the Enter/Exit pair, this ignores IsVerbose and touches no shared state, so
            // it can be called at any point.
            List<FloatingShapeSnapshot> snapshot = CaptureFloatingShapes(doc);
            int count = CountTextBoxes(snapshot);
            LogHelper.Info(
                $"{Tag} {boundaryLabel ?? "-"}"
                + $" | 浮动图形数={snapshot.Count}"
                + $" | 文本框数={count}"
                + FormatSnapshotLines(snapshot));
        }

        /// <summary>
        /// 空段保留判定：锚定浮动图形（文本框优先）时返回 true，调用方应跳过此段而非删除。
        /// </summary>
        public static bool ShouldPreserveEmptyParagraphAnchor(Document doc, Paragraph paragraph, string operation)
        {
            // A null paragraph never blocks deletion.
            if (paragraph == null) return false;

            // Text boxes are tested first only to choose the log label. A non-empty result in
            // either list keeps the paragraph.
            GetAnchoredShapesSplitByTextBox(doc, paragraph, out List<FloatingShapeSnapshot> textBoxes, out List<FloatingShapeSnapshot> floatings);
            if (textBoxes.Count > 0)
            {
                LogRetainEmptyParagraph(doc, paragraph, operation, "文本框", textBoxes);
                return true;
            }

            if (floatings.Count > 0)
            {
                LogRetainEmptyParagraph(doc, paragraph, operation, "浮动图形", floatings);
                return true;
            }

            return false;
        }

        /// <summary>检测段落是否锚定浮动文本框。</summary>
        public static bool ParagraphHasAnchoredTextBoxes(Document doc, Paragraph paragraph)
        {
            return GetAnchoredTextBoxes(doc, paragraph).Count > 0;
        }

        /// <summary>检测段落是否锚定任意浮动图形。</summary>
        public static bool ParagraphHasAnchoredFloatingShapes(Document doc, Paragraph paragraph)
        {
            return GetAnchoredFloatingShapes(doc, paragraph).Count > 0;
        }

        /// <summary>
        /// 删段/删空段前对锚定对象的只读检测（仅调试时输出）：
        /// <para/>- 段内锚定浮动图形：输出一条详细 Warning，本方法不删段、不改变调用方行为；
        /// <para/>- 段内无锚定浮动图形：不输出任何日志。
        /// </summary>
        public static void LogBeforeEmptyParagraphDelete(Document doc, Paragraph paragraph, string operation)
        {
            if (paragraph == null) return;
            // Verbosity is checked before the anchor lookup, so non-verbose runs skip that lookup
            // entirely.
            if (!AutoFormatDiagnostics.IsVerbose) return;

            List<FloatingShapeSnapshot> anchored = GetAnchoredFloatingShapes(doc, paragraph);
            if (anchored.Count == 0) return;

            int paraStart = SafeRangeStart(paragraph.Range);
            int paraEnd = SafeRangeEnd(paragraph.Range);
            string paraPreview = PreviewParagraphText(paragraph);
            int textBoxCount = CountTextBoxes(anchored);

            StringBuilder sb = new StringBuilder();
            sb.Append(Tag).Append(" 删段前命中锚点 | 操作=").Append(operation ?? "-");
            sb.Append(" | 段Start=").Append(paraStart).Append("..").Append(paraEnd);
            sb.Append(" | 段预览=\"").Append(paraPreview).Append("\"");
            sb.Append(" | 文本框数=").Append(textBoxCount);
            sb.Append(" | 浮动图形数=").Append(anchored.Count);
            sb.Append(FormatSnapshotLines(anchored));
            LogHelper.Warning(sb.ToString());
        }

        /// <summary>尝试从段落句柄获取 Document（异常安全）。</summary>
        public static Document TryGetDocument(Paragraph paragraph)
        {
            if (paragraph == null) return null;
            // Any exception from these COM reads returns null instead of propagating.
            try { return paragraph.Range?.Document; }
            catch { return null; }
        }

        #region 采集与比对

        private static void LogRetainEmptyParagraph(
            Document doc,
            Paragraph paragraph,
            string operation,
            string anchorKind,
            List<FloatingShapeSnapshot> anchored)
        {
            if (anchored == null || anchored.Count == 0) return;
            int paraStart = SafeRangeStart(paragraph.Range);
            LogHelper.Info(
                $"{Tag} 保留空段(锚定{anchorKind}) | 操作={operation ?? "-"} | 段Start={paraStart} | 数量={anchored.Count}"
                + FormatSnapshotLines(anchored));
        }

        private static void CompareAndLogShapeLoss(string stepName, List<FloatingShapeSnapshot> before, List<FloatingShapeSnapshot> after)
        {
            // Without a baseline (no Enter, or nothing floating at entry), nothing can be reported
            // as lost.
            if (before == null || before.Count == 0) return;
            if (after == null) after = new List<FloatingShapeSnapshot>();

            // Keys compare ignoring case. A shape is lost when no shape after the step has its
            // key; because the key includes the anchor start, a shape whose anchor moved from 120
            // to 95 is also reported as lost.
            var afterKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FloatingShapeSnapshot snapshot in after)
            {
                afterKeys.Add(snapshot.IdentityKey);
            }

            var lost = new List<FloatingShapeSnapshot>();
            foreach (FloatingShapeSnapshot snapshot in before)
            {
                if (!afterKeys.Contains(snapshot.IdentityKey))
                {
                    lost.Add(snapshot);
                }
            }

            if (lost.Count == 0) return;

            StringBuilder sb = new StringBuilder();
            sb.Append(Tag).Append(" 步骤「").Append(stepName ?? "-").Append("」后浮动图形丢失 ");
            // Header shows the counts as before→after, e.g. 3→2, followed by one line per lost
            // shape.
            sb.Append(before.Count).Append("→").Append(after.Count);
            sb.Append(" | 丢失文本框数=").Append(CountTextBoxes(lost));
            sb.Append(FormatSnapshotLines(lost));
            LogHelper.Warning(sb.ToString());
        }

        private static int CountTextBoxes(IList<FloatingShapeSnapshot> snapshots)
        {
            // A null list counts as zero text boxes.
            if (snapshots == null) return 0;
            int count = 0;
            for (int i = 0; i < snapshots.Count; i++)
            {
                if (snapshots[i].IsTextBox) count++;
            }
            return count;
        }

        private static List<FloatingShapeSnapshot> GetAnchoredTextBoxes(Document doc, Paragraph paragraph)
        {
            // Uses the same text box rule as TryCaptureShape, so this count agrees with the
            // TextBox=Y lines in the logs.
            return GetAnchoredShapes(doc, paragraph, TextBoxShapeClassifier.IsTextBoxShape);
        }

        private static List<FloatingShapeSnapshot> GetAnchoredNonTextBoxFloatingShapes(Document doc, Paragraph paragraph)
        {
            return GetAnchoredShapes(doc, paragraph, shape => shape != null && !TextBoxShapeClassifier.IsTextBoxShape(shape));
        }

        private static List<FloatingShapeSnapshot> GetAnchoredFloatingShapes(Document doc, Paragraph paragraph)
        {
            return GetAnchoredShapes(doc, paragraph, null);
        }

        /// <summary>
        /// 判定形状锚点是否落在指定段落范围内。
        /// 空段通常只有回车符，Word 形状 Anchor 可能指向下一段首字符位置，
        /// 因此合法落点为 [paraStart, paraEnd]（含 paraEnd），避免空段误判丢失锚定框。
        /// </summary>
        private static bool IsShapeAnchoredToParagraph(Shape shape, int paraStart, int paraEnd)
        {
            Range anchor;
            try { anchor = shape?.Anchor; }
            catch { return false; }
            if (anchor == null) return false;

            int anchorStart = SafeRangeStart(anchor);
            int anchorEnd = SafeRangeEnd(anchor);
            // -1 means the start could not be read, which is treated as not anchored.
            if (anchorStart < 0) return false;

            if (anchorStart >= paraStart && anchorStart < paraEnd) return true;
            // Includes paraEnd itself. For an empty paragraph spanning 100..101, an anchor
            // reported at 101 is accepted.
            if (anchorStart >= paraStart && anchorStart <= paraEnd) return true;
            // Otherwise any overlap counts; for example, anchor 98..105 over paragraph 100..101
            // matches because 98 < 101 and 105 > 100.
            if (anchorStart < paraEnd && anchorEnd > paraStart) return true;
            return false;
        }

        private static FloatingShapeSnapshot TryCaptureShape(Shape shape, int index)
        {
            if (shape == null) return null;

            var snapshot = new FloatingShapeSnapshot { Index = index };
            // Each property read has its own try, so one failing COM property still leaves the
            // others captured. A failed name or type becomes "-".
            try { snapshot.Name = shape.Name ?? "-"; }
            catch { snapshot.Name = "-"; }

            try { snapshot.TypeName = shape.Type.ToString(); }
            catch { snapshot.TypeName = "-"; }

            snapshot.IsTextBox = TextBoxShapeClassifier.IsTextBoxShape(shape);

            try
            {
                // WrapTypeName stays null when there is no WrapFormat and becomes "-" only on an
                // exception; the formatter prints "-" for null either way.
                if (shape.WrapFormat != null)
                {
                    snapshot.WrapTypeName = shape.WrapFormat.Type.ToString();
                }
            }
            catch { snapshot.WrapTypeName = "-"; }

            try
            {
                // HasText is compared with 0 rather than used as a bool. Only shapes that report
                // text get a 40-character preview.
                if (shape.TextFrame != null && shape.TextFrame.HasText != 0)
                {
                    snapshot.TextPreview = PreviewText(shape.TextFrame.TextRange?.Text, 40);
                }
            }
            catch { }

            // Without a readable anchor, AnchorStart and AnchorEnd keep their -1 defaults, and the
            // story and paragraph previews stay unset.
            Range anchor = null;
            try { anchor = shape.Anchor; }
            catch { }

            if (anchor != null)
            {
                snapshot.AnchorStart = SafeRangeStart(anchor);
                snapshot.AnchorEnd = SafeRangeEnd(anchor);
                try { snapshot.AnchorStoryType = anchor.StoryType.ToString(); }
                catch { }
                snapshot.AnchorParagraphPreview = PreviewParagraphTextFromRange(anchor);
            }

            // The key joins name, anchor start and type: a shape named Box anchored at 120 with
            // type msoTextBox yields Box#120#msoTextBox. Shapes sharing all three parts share one
            // key.
            snapshot.IdentityKey = snapshot.Name + "#" + snapshot.AnchorStart + "#" + snapshot.TypeName;
            return snapshot;
        }

        private static string FormatSnapshotLines(IList<FloatingShapeSnapshot> snapshots)
        {
            // The empty result lets callers append these lines to a header unconditionally.
            if (snapshots == null || snapshots.Count == 0) return string.Empty;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < snapshots.Count; i++)
            {
                FloatingShapeSnapshot s = snapshots[i];
                // Each entry goes on its own indented line, numbered from 1 by list position
                // rather than by Index.
                sb.Append("\n  #").Append(i + 1);
                sb.Append(" Name=").Append(s.Name ?? "-");
                sb.Append(" Type=").Append(s.TypeName ?? "-");
                sb.Append(" TextBox=").Append(s.IsTextBox ? "Y" : "N");
                sb.Append(" Wrap=").Append(s.WrapTypeName ?? "-");
                sb.Append(" Anchor=").Append(s.AnchorStart).Append("..").Append(s.AnchorEnd);
                sb.Append(" Story=").Append(s.AnchorStoryType ?? "-");
                if (!string.IsNullOrEmpty(s.TextPreview))
                    sb.Append(" Text=\"").Append(s.TextPreview).Append("\"");
                if (!string.IsNullOrEmpty(s.AnchorParagraphPreview))
                    sb.Append(" Para=\"").Append(s.AnchorParagraphPreview).Append("\"");
            }
            return sb.ToString();
        }

        private static int SafeRangeStart(Range range)
        {
            // -1 stands for a null range or a failed read, and callers test for it.
            try { return range != null ? range.Start : -1; }
            catch { return -1; }
        }

        private static int SafeRangeEnd(Range range)
        {
            try { return range != null ? range.End : -1; }
            catch { return -1; }
        }

        private static string PreviewParagraphText(Paragraph paragraph)
        {
            try { return PreviewText(paragraph?.Range?.Text, 48); }
            catch { return string.Empty; }
        }

        private static string PreviewParagraphTextFromRange(Range anchor)
        {
            // Paragraphs is a 1-based COM collection, so index 1 is the first paragraph of the
            // anchor range.
            try { return PreviewParagraphText(anchor?.Paragraphs[1]); }
            catch { return string.Empty; }
        }

        private static string PreviewText(string text, int maxLen)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // \r, \n and \a become visible escapes before trimming, keeping the preview on one log
            // line. A 50-character result with maxLen 48 keeps 48 characters plus an ellipsis.
            string trimmed = text.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\a", "\\a").Trim();
            if (trimmed.Length <= maxLen) return trimmed;
            return trimmed.Substring(0, maxLen) + "…";
        }

        #endregion

        #region 内部模型

        /// <summary>
        /// Holds only strings, ints and flags copied at capture time, so formatting and comparison
        /// never return to the COM shape.
        /// </summary>
        private sealed class FloatingShapeSnapshot
        {
            public int Index;
            public string IdentityKey;
            public string Name;
            public string TypeName;
            public bool IsTextBox;
            /// <summary>
            /// -1 marks an anchor that could not be read and is printed as -1..-1.
            /// </summary>
            public int AnchorStart = -1;
            public int AnchorEnd = -1;
            public string WrapTypeName;
            public string TextPreview;
            public string AnchorStoryType;
            public string AnchorParagraphPreview;
        }

        #endregion
    }
}
