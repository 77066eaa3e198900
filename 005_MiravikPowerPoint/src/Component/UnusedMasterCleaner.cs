/*
 * Removes slide masters (designs) and custom layouts that no slide of the active PowerPoint
 * presentation uses, then reports the counts to the user. Clean first records, for each slide, the
 * index of its layout's design and a design:layout index pair. It then walks the designs from last
 * to first, deleting any design whose key was never recorded and otherwise passing the design to
 * DeleteUnusedLayouts. A single CleanUnusedMasterResult collects deletion and failure counts
 * across these steps; BuildMessage turns it into text and ShowResult shows that text as info or
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Miravik.Common;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApplication = Microsoft.Office.Interop.PowerPoint.Application;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 未用母版清理入口。
    /// </summary>
    public static class UnusedMasterCleaner
    {
        /// <summary>
        /// 清理当前演示文稿中未被任何幻灯片使用的母版和母版版式。
        /// </summary>
        public static void CleanCurrentPresentation()
        {
            // Any exception from the cleanup or the result display is logged with its full text
            // and shown to the user with only its message, so the command never throws to its
            // caller.
            try
            {
                var result = Clean();
                ShowResult(result);
            }
            catch (Exception ex)
            {
                LogHelper.Error("清理未用母版失败：" + ex);
                InfoBox.ShowError("清理未用母版失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Runs the whole pass inside the delegate given to InvokeOnSTA and returns the result that
        /// delegate builds; with no open presentation or no slides it returns early, leaving both
        /// deletion counts at zero.
        /// </summary>
        private static CleanUnusedMasterResult Clean()
        {
            return PptStaHandler.Instance.InvokeOnSTA(() =>
            {
                var result = new CleanUnusedMasterResult();
                var application = PptStaHandler.Instance.GetApplication();
                Presentation presentation = null;
                if (application != null && application.Presentations.Count > 0)
                {
                    presentation = application.ActivePresentation;
                }

                // Setting HasPresentation to false is what makes ShowResult show this message as a
                // warning.
                if (presentation == null)
                {
                    result.Message = "当前没有可处理的 PowerPoint 文档。";
                    result.HasPresentation = false;
                    return result;
                }

                // With no slides every master would look unused, so the pass stops here;
                // HasPresentation stays true and Failures stays zero, so this message is shown as
                // info.
                if (presentation.Slides.Count == 0)
                {
                    result.Message = "当前演示文稿没有幻灯片，未执行母版清理。";
                    return result;
                }

                // Keys are index strings compared ordinally: design 2 becomes "2", and its third
                // layout becomes "2:3".
                var usedLayouts = new HashSet<string>(StringComparer.Ordinal);
                var usedDesigns = new HashSet<string>(StringComparer.Ordinal);
                // Keys are collected before any deletion because deleting an item renumbers the
                // items after it.
                CollectUsedLayoutAndDesignKeys(presentation, usedLayouts, usedDesigns, result);

                var designs = presentation.Designs;
                // Walking backward means a deletion only shifts designs already visited, so each
                // design still to be checked keeps the index recorded in its key; with three
                // designs where design 2 is unused, deleting it leaves design 1 at index 1.
                for (int i = designs.Count; i >= 1; i--)
                {
                    Design design = null;
                    try
                    {
                        design = designs[i];
                        var designKey = GetDesignKey(design);

                        if (!usedDesigns.Contains(designKey))
                        {
                            design.Delete();
                            result.DeletedMasters++;
                            // Deleting a design removes its layouts with it, so the layout pass is
                            // skipped.
                            continue;
                        }

                        DeleteUnusedLayouts(design, usedLayouts, result);
                    }
                    catch (Exception ex)
                    {
                        result.Failures++;
                        LogHelper.Error($"清理未用母版失败，DesignIndex={i}：{ex.Message}");
                    }
                    finally
                    {
                        ReleaseComObject(design);
                    }
                }

                result.Message = BuildMessage(result);
                return result;
            });
        }

        /// <summary>
        /// A slide whose layout or design cannot be read adds no keys and only increments the
        /// failure count.
        /// </summary>
        private static void CollectUsedLayoutAndDesignKeys(Presentation presentation, HashSet<string> usedLayouts, HashSet<string> usedDesigns, CleanUnusedMasterResult result)
        {
            var slides = presentation.Slides;
            for (int slideIndex = 1; slideIndex <= slides.Count; slideIndex++)
            {
                Slide slide = null;
                CustomLayout layout = null;
                Design design = null;
                try
                {
                    slide = slides[slideIndex];
                    layout = slide.CustomLayout;
                    if (layout == null)
                    {
                        continue;
                    }

                    design = layout.Design;
                    if (design != null)
                    {
                        usedDesigns.Add(GetDesignKey(design));
                        usedLayouts.Add(GetLayoutKey(design, layout));
                    }
                }
                catch (Exception ex)
                {
                    result.Failures++;
                    LogHelper.Error($"读取幻灯片版式失败，SlideIndex={slideIndex}：{ex.Message}");
                }
                finally
                {
                    // References are released in reverse order of acquisition; because
                    // ReleaseComObject ignores null, a partly read slide is handled as well.
                    ReleaseComObject(design);
                    ReleaseComObject(layout);
                    ReleaseComObject(slide);
                }
            }
        }

        /// <summary>
        /// Deletes, from last to first, each layout of the design's slide master whose
        /// design:layout key was not recorded; walking backward keeps the indices of unvisited
        /// layouts matching their keys, so deleting layout 5 leaves layout 3 keyed "2:3".
        /// </summary>
        private static void DeleteUnusedLayouts(Design design, HashSet<string> usedLayouts, CleanUnusedMasterResult result)
        {
            Master master = null;
            CustomLayouts layouts = null;
            try
            {
                master = design.SlideMaster;
                layouts = master?.CustomLayouts;
                // A design without a master or a layouts collection is left untouched.
                if (layouts == null)
                {
                    return;
                }

                for (int layoutIndex = layouts.Count; layoutIndex >= 1; layoutIndex--)
                {
                    CustomLayout layout = null;
                    try
                    {
                        layout = layouts[layoutIndex];
                        if (usedLayouts.Contains(GetLayoutKey(design, layout)))
                        {
                            continue;
                        }

                        layout.Delete();
                        result.DeletedLayouts++;
                    }
                    catch (Exception ex)
                    {
                        result.Failures++;
                        LogHelper.Error($"删除未用母版版式失败，LayoutIndex={layoutIndex}：{ex.Message}");
                    }
                    finally
                    {
                        ReleaseComObject(layout);
                    }
                }
            }
            finally
            {
                ReleaseComObject(layouts);
                ReleaseComObject(master);
            }
        }

        /// <summary>
        /// The key is the design's current 1-based Index formatted in invariant culture, or empty
        /// for null.
        /// </summary>
        private static string GetDesignKey(Design design)
        {
            return design == null
                ? string.Empty
                : design.Index.ToString(CultureInfo.InvariantCulture);
        }

        private static string GetLayoutKey(Design design, CustomLayout layout)
        {
            if (design == null || layout == null)
            {
                return string.Empty;
            }

            return design.Index.ToString(CultureInfo.InvariantCulture) + ":" + layout.Index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// With nothing deleted and no failures, a fixed nothing-to-delete text is returned;
        /// otherwise both counts are reported and a note is appended when failures occurred, so 1
        /// master, 4 layouts and 0 failures give only the first sentence.
        /// </summary>
        private static string BuildMessage(CleanUnusedMasterResult result)
        {
            if (result.DeletedMasters == 0 && result.DeletedLayouts == 0 && result.Failures == 0)
            {
                return "当前文档没有可删除的未用母版或母版版式。";
            }

            var message = $"已删除未用母版 {result.DeletedMasters} 个、未用母版版式 {result.DeletedLayouts} 个。";
            if (result.Failures > 0)
            {
                message += $" 有 {result.Failures} 项未能删除，可能是 PowerPoint 保留版式或文档状态限制。";
            }

            return message;
        }

        /// <summary>
        /// A warning is shown when there was no presentation or any failure; otherwise the message
        /// is shown as info.
        /// </summary>
        private static void ShowResult(CleanUnusedMasterResult result)
        {
            if (!result.HasPresentation || result.Failures > 0)
            {
                InfoBox.ShowWarning(result.Message);
                return;
            }

            InfoBox.ShowInfo(result.Message);
        }

        /// <summary>
        /// Skips null and non-COM objects, so callers can release references unconditionally in
        /// finally blocks.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }

        /// <summary>
        /// A mutable tally passed through every step of one pass; HasPresentation starts true and
        /// is set to false only when no presentation is found.
        /// </summary>
        private sealed class CleanUnusedMasterResult
        {
            public CleanUnusedMasterResult()
            {
                HasPresentation = true;
            }

            public bool HasPresentation { get; set; }

            public int DeletedMasters { get; set; }

            public int DeletedLayouts { get; set; }

            public int Failures { get; set; }

            public string Message { get; set; }
        }
    }
}
