/*
 * Applies to PowerPoint text the replacements and superscript ranges planned by
 * StandardPunctuationNormalizer, then reports the counts in one message. Execute picks a scope,
 * ProcessSlide and ProcessShape walk down through groups and tables to text ranges, and
 * ProcessTextRange builds and applies the plan. One StandardPunctuationResult is passed through
 * every call and tallies replacements, superscripts, skipped ranges and failures.
 */
using System;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;

namespace Miravik.PowerPoint.Component
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    public static class StandardPunctuationPptExecutor
    {
        /// <summary>
        /// The scope is chosen in this order: selected text, then selected shapes, then selected
        /// slides, and otherwise the slide in the active view. The summary is shown even after a
        /// failure, so partial counts are reported.
        /// </summary>
        public static void Execute()
        {
            var pptApp = PptHandler.Instance.pptApp;
            if (pptApp == null || pptApp.ActivePresentation == null || pptApp.ActiveWindow == null)
            {
                InfoBox.ShowWarning("当前没有可处理的 PowerPoint 文档。");
                return;
            }

            var result = new StandardPunctuationResult();
            try
            {
                PowerPoint.Selection selection = pptApp.ActiveWindow.Selection;
                if (selection != null && selection.Type == PowerPoint.PpSelectionType.ppSelectionText && selection.TextRange != null)
                {
                    ProcessTextRange(selection.TextRange, result);
                }
                else if (
                    selection != null &&
                    Miravik.PowerPoint.Common.PowerPointSelectionGuard.TryGetShapeRange(selection, out PowerPoint.ShapeRange shapeRange))
                {
                    foreach (PowerPoint.Shape shape in shapeRange)
                    {
                        ProcessShape(shape, result);
                    }
                }
                else if (
                    selection != null &&
                    selection.Type == PowerPoint.PpSelectionType.ppSelectionSlides &&
                    selection.SlideRange != null &&
                    selection.SlideRange.Count > 0)
                {
                    foreach (PowerPoint.Slide slide in selection.SlideRange)
                    {
                        ProcessSlide(slide, result);
                    }
                }
                else
                {
                    // as yields null when the view does not hold a Slide, and ProcessSlide then
                    // does nothing.
                    ProcessSlide(pptApp.ActiveWindow.View.Slide as PowerPoint.Slide, result);
                }
            }
            catch (Exception exception)
            {
                // An exception outside the per-shape handlers counts as one failure and stops the
                // remaining work.
                result.FailedCount++;
                InfoBox.ShowError("规范标点符号失败：" + exception.Message);
            }

            InfoBox.ShowInfo(result.ToSummaryText());
        }

        private static void ProcessSlide(PowerPoint.Slide slide, StandardPunctuationResult result)
        {
            if (slide == null)
            {
                return;
            }

            foreach (PowerPoint.Shape shape in slide.Shapes)
            {
                ProcessShape(shape, result);
            }
        }

        private static void ProcessShape(PowerPoint.Shape shape, StandardPunctuationResult result)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                // A group is handled by recursing into its items and is then still tested for a
                // table and a text frame. Any exception counts as one failure for the whole shape
                // and skips its later steps.
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    for (int index = 1; index <= shape.GroupItems.Count; index++)
                    {
                        ProcessShape(shape.GroupItems[index], result);
                    }
                }

                if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    PowerPoint.Table table = shape.Table;
                    for (int row = 1; row <= table.Rows.Count; row++)
                    {
                        for (int column = 1; column <= table.Columns.Count; column++)
                        {
                            // Each cell's text is processed as its own range.
                            ProcessTextRange(table.Cell(row, column).Shape.TextFrame.TextRange, result);
                        }
                    }
                }

                if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                    shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    ProcessTextRange(shape.TextFrame.TextRange, result);
                }
            }
            catch
            {
                result.FailedCount++;
            }
        }

        private static void ProcessTextRange(PowerPoint.TextRange textRange, StandardPunctuationResult result)
        {
            if (textRange == null)
            {
                return;
            }

            // The plan is built once from the plain text, before any edit is applied.
            StandardPunctuationPlan plan = StandardPunctuationNormalizer.CreatePlan(textRange.Text);
            if (!plan.HasChanges)
            {
                result.SkippedCount++;
                return;
            }

            foreach (StandardTextEdit edit in plan.Edits)
            {
                try
                {
                    // Plan offsets start at 0 while Characters starts at 1, hence Start + 1; a
                    // start of 0 with length 2 replaces the first two characters. Edits are
                    // applied in plan order to the live text, so each offset must fit the text as
                    // earlier edits left it.
                    textRange.Characters(edit.Start + 1, edit.Length).Text = edit.Replacement;
                    result.ReplacementCount++;
                }
                catch
                {
                    result.FailedCount++;
                }
            }

            // Superscripts are applied after all edits, so their offsets refer to the edited text.
            // A range that fails adds one failure and the rest continue.
            foreach (StandardSuperscriptRange range in plan.Superscripts)
            {
                try
                {
                    textRange.Characters(range.Start + 1, range.Length).Font.Superscript =
                        Microsoft.Office.Core.MsoTriState.msoTrue;
                    result.SuperscriptCount++;
                }
                catch
                {
                    result.FailedCount++;
                }
            }
        }
    }
}
