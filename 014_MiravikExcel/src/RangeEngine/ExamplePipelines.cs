/*
 * Fills the zero-valued, editable cells of a target range with a solid color. The target is first
 * reduced to its used visible part under the MaxShadeZeroCells cap. It is then skipped unless it
 * forms exactly one area within that cap. Values are read into a zero mask, an editability mask is
 * built, and both go to MaskComposer.And to form the write mask. RangeWriter applies the fill by
 * that mask, and an undo entry is registered with UndoHelper.
 */
using System;

namespace Miravik.Excel.RangeEngine
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static class ExamplePipelines
    {
        private const long MaxShadeZeroCells = 100000L;

        /// <summary>
        /// Returns silently for a null application or target. Only the area and size skips below
        /// are logged, and strictProtection is passed on to EditabilityMask.Build.
        /// </summary>
        public static void ShadeZeroCells(Excel.Application app, Excel.Range target, bool strictProtection = true)
        {
            if (app == null || target == null)
                return;
            using (new ExcelAppContext(app))
            {
                Excel.Worksheet worksheet = (Excel.Worksheet) null;
                Excel.Range visibleRange = (Excel.Range) null;
                Excel.Areas areas = (Excel.Areas) null;
                try
                {
                    worksheet = target.Worksheet;
                    // ExcelUtil.TryVisible is tried when UsedVisibleRange yields null; if both
                    // yield null, nothing is shaded.
                    visibleRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(target, MaxShadeZeroCells) ?? ExcelUtil.TryVisible(target, MaxShadeZeroCells);
                    if (visibleRange == null)
                        return;
                    areas = visibleRange.Areas;
                    // Any result with other than exactly one area, such as a filtered range split
                    // by hidden rows, is skipped because the masks are built for one rectangle.
                    if (areas == null || areas.Count != 1)
                    {
                        Miravik.Common.LogHelper.Info("零值底色暂不支持筛选后的不连续选区，已跳过。");
                        return;
                    }
                    try
                    {
                        // More than 100,000 cells is skipped, and an exception while counting is
                        // logged and skipped as well.
                        if (ExcelUtil.GetRangeCellCount(visibleRange, "零值底色", long.MaxValue) > MaxShadeZeroCells)
                        {
                            Miravik.Common.LogHelper.Info("零值底色区域过大，已跳过。");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Miravik.Common.LogHelper.Info("零值底色读取选区大小失败，已跳过：" + ex.Message);
                        return;
                    }
                    RangeReader rangeReader = new RangeReader(worksheet);
                    bool[,] zeroMask = MaskComposer.IsZero(rangeReader.ReadValues(visibleRange));
                    bool[,] editableMask = EditabilityMask.Build(visibleRange, strictProtection, null);
                    bool[,] writeMask = MaskComposer.And(new bool[][,]
                    {
                        zeroMask,
                        editableMask
                    });
                    new RangeWriter(worksheet).ApplyFormatByMask(visibleRange, writeMask, (Action<Excel.Range>) (r =>
                    {
                        r.Interior.Pattern = (object) Excel.XlPattern.xlPatternSolid;
                        r.Interior.TintAndShade = (object) 0;
                        r.Interior.Color = (object) 15658734;
                    }), true);
                    UndoHelper.RegisterManagedUndo(app, "零值上底色", (Action) (() => { }));
                }
                finally
                {
                    // Releasing in finally frees the visible range on every return made after it
                    // was obtained.
                    if (visibleRange != null)
                        RangeEngineCom.ReleaseComObject((object) visibleRange);
                }
            }
        }
    }
}
