/*
 * Makes a print-friendly copy of a saved PowerPoint presentation and leaves the open original
 * unchanged. It saves a copy beside the source under a name that does not clash with an existing
 * file, opens that copy, and restyles it. Masters and custom layouts are whitened first, then each
 * slide's background, then every shape, with groups handled recursively. Large edge-hugging
 * pictures are hidden, fills turn white, existing outlines and text turn black, shadows are
 * removed, and tables and charts get their own handling. One PrintVersionResult is passed through
 * every helper to count the work done, and most COM calls have their own try/catch, so a failure
 * adds to the count and is logged instead of stopping the run.
 */
using Miravik.Common;

using Miravik.Mix.Controls;

using BraneRen.Controls;

using Microsoft.Office.Interop.PowerPoint;

using System;

using System.IO;



namespace BraneRen.Component

{

    /// <summary>
    /// Holds no instance state; the public entry point only delegates to static helpers, so a
    /// single instance can be reused.
    /// </summary>
    public class PrintVersion

    {

        /// <summary>
        /// A picture counts as background only if its area is at least 60% of the slide area. For
        /// example, a 960x540 slide has 518400 square points, so the threshold is 311040.
        /// </summary>
        private const double BackgroundPictureAreaRatio = 0.6;

        /// <summary>
        /// The picture must span 85% of a slide dimension to count as stretching across it, for
        /// example 816 points on a 960-wide slide.
        /// </summary>
        private const double BackgroundPictureSpanRatio = 0.85;

        /// <summary>
        /// Edge slack is 8% of each dimension: 76.8 points horizontally and 43.2 points vertically
        /// on a 960x540 slide.
        /// </summary>
        private const double BackgroundEdgeToleranceRatio = 0.08;

        /// <summary>
        /// Computed once through ToOfficeRgb and shared by every styling helper. Black is 0, and
        /// white is 16777215 in either byte order.
        /// </summary>
        private static readonly int BlackOfficeRgb = ToOfficeRgb(0, 0, 0);

        private static readonly int WhiteOfficeRgb = ToOfficeRgb(255, 255, 255);



        /// <summary>
        /// The presentation must already be saved, because the copy's folder and name come from
        /// FullName. An unsaved deck has an empty Path, so the method warns and returns before any
        /// work starts.
        /// </summary>
        public void ChangeToPrintVersion(Presentation presentation)

        {

            if (presentation == null)

            {

                InfoBox.ShowWarning("没有检测到激活的PowerPoint演示文稿。");

                return;

            }



            if (string.IsNullOrWhiteSpace(presentation.Path) || string.IsNullOrWhiteSpace(presentation.FullName))

            {

                InfoBox.ShowWarning("请先保存当前演示文稿，再生成打印版。");

                return;

            }



            // Declared outside the try so that the finally block can close the form even when
            // construction or Show throws.
            ProcessingForm processingForm = null;

            try

            {

                processingForm = new ProcessingForm();

                processingForm.Show();

                // Refresh forces an immediate repaint, so the progress form is visible before the
                // long synchronous COM work blocks this thread.
                processingForm.Refresh();



                string printVersionPath = CreatePrintCopy(presentation);

                // Opens the copy read-write, titled, and with a window, using the handler's
                // application when it is set and otherwise the source's own application. From here
                // on only the copy is modified.
                Presentation printPresentation = (PptHandler.Instance.pptApp ?? presentation.Application).Presentations.Open(

                    printVersionPath,

                    Microsoft.Office.Core.MsoTriState.msoFalse,

                    Microsoft.Office.Core.MsoTriState.msoFalse,

                    Microsoft.Office.Core.MsoTriState.msoTrue);



                // Styling happens in memory; Save then writes it to the copy's own path.
                PrintVersionResult result = ApplyPrintStyle(printPresentation);

                printPresentation.Save();



                // Slides are 1-based, and Slides[1] would throw on an empty deck, hence the count
                // check.
                if (printPresentation.Slides.Count > 0)

                {

                    printPresentation.Slides[1].Select();

                }



                InfoBox.ShowInfo(

                    "已生成打印版：" + Path.GetFileName(printVersionPath) + "\r\n" +

                    string.Format(

                        "处理 {0} 页、{1} 个对象、{2} 个表格，隐藏背景图 {3} 张、背景装饰 {4} 个，失败 {5} 处。",

                        result.SlideCount,

                        result.ShapeCount,

                        result.TableCount,

                        result.HiddenBackgroundPictureCount,

                        result.HiddenBackgroundShapeCount,

                        result.FailureCount));

            }

            catch (Exception ex)

            {

                // Catches failures in copying, opening, styling or saving. Any copy file already
                // written by SaveCopyAs is left on disk.
                LogHelper.Error("生成PPT打印版失败：" + ex.Message, ex);

                InfoBox.ShowError("生成打印版失败：" + ex.Message);

            }

            finally

            {

                // The IsDisposed check covers a form that was already closed and disposed by the
                // time the finally block runs.
                if (processingForm != null && !processingForm.IsDisposed)

                {

                    processingForm.Close();

                    processingForm.Dispose();

                }

            }

        }



        /// <summary>
        /// The copy keeps the source's folder and extension. SaveCopyAs writes the presentation as
        /// it currently stands in memory, including unsaved edits, without changing the open
        /// document's path.
        /// </summary>
        private static string CreatePrintCopy(Presentation presentation)

        {

            string sourcePath = presentation.FullName;

            string folder = Path.GetDirectoryName(sourcePath);

            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(sourcePath);

            string extension = Path.GetExtension(sourcePath);

            string printVersionPath = GetAvailablePrintCopyPath(folder, fileNameWithoutExt, extension);



            presentation.SaveCopyAs(printVersionPath, PpSaveAsFileType.ppSaveAsDefault, Microsoft.Office.Core.MsoTriState.msoTriStateMixed);

            return printVersionPath;

        }



        /// <summary>
        /// Tries the base print name first, then numbered variants (1) through (999), and finally a
        /// timestamped name. For a source named Deck.pptx, if the plain print name and (1) both
        /// exist, (2) is returned.
        /// </summary>
        private static string GetAvailablePrintCopyPath(string folder, string fileNameWithoutExt, string extension)

        {

            string firstCandidate = Path.Combine(folder, fileNameWithoutExt + "_打印版" + extension);

            if (!File.Exists(firstCandidate))

            {

                return firstCandidate;

            }



            for (int i = 1; i < 1000; i++)

            {

                string candidate = Path.Combine(folder, string.Format("{0}_打印版({1}){2}", fileNameWithoutExt, i, extension));

                if (!File.Exists(candidate))

                {

                    return candidate;

                }

            }



            // Reached only when all 999 numbered names exist. The timestamp has one-second
            // resolution, and this name is not checked for an existing file.
            return Path.Combine(folder, string.Format("{0}_打印版_{1:yyyyMMddHHmmss}{2}", fileNameWithoutExt, DateTime.Now, extension));

        }



        /// <summary>
        /// Slide size is read once and passed down for the background-picture geometry test.
        /// Masters and layouts are processed before the slides.
        /// </summary>
        private static PrintVersionResult ApplyPrintStyle(Presentation presentation)

        {

            PrintVersionResult result = new PrintVersionResult();

            float slideWidth = presentation.PageSetup.SlideWidth;

            float slideHeight = presentation.PageSetup.SlideHeight;



            // Master and layout shapes are processed with decoration removal on, so every picture
            // and text-free decoration there is hidden.
            ProcessMastersAndLayouts(presentation, slideWidth, slideHeight, result);



            foreach (Slide slide in presentation.Slides)

            {

                result.SlideCount++;

                // Each slide gets its own white background, because slides may otherwise still
                // follow their master's background.
                SetSlideBackgroundWhite(slide, result);

                foreach (Shape shape in slide.Shapes)

                {

                    // On slides, decoration removal is off: only pictures that pass the geometry
                    // test are hidden, and other shapes are restyled.
                    ProcessShape(shape, slideWidth, slideHeight, result, false);

                }

            }



            return result;

        }



        /// <summary>
        /// Walks each design's slide master, then that master's custom layouts, with 1-based
        /// indexes. The single outer catch means an error outside the helpers stops the remaining
        /// designs and adds just one failure.
        /// </summary>
        private static void ProcessMastersAndLayouts(Presentation presentation, float slideWidth, float slideHeight, PrintVersionResult result)

        {

            try

            {

                for (int designIndex = 1; designIndex <= presentation.Designs.Count; designIndex++)

                {

                    Master master = presentation.Designs[designIndex].SlideMaster;

                    SetBackgroundWhite(master, result, "设置母版白色背景失败");

                    ProcessShapeRange(master.Shapes, slideWidth, slideHeight, result, true);



                    for (int layoutIndex = 1; layoutIndex <= master.CustomLayouts.Count; layoutIndex++)

                    {

                        CustomLayout layout = master.CustomLayouts[layoutIndex];

                        SetBackgroundWhite(layout, result, "设置版式白色背景失败");

                        ProcessShapeRange(layout.Shapes, slideWidth, slideHeight, result, true);

                    }

                }

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Warn("处理母版和版式背景失败：" + ex.Message);

            }

        }



        /// <summary>
        /// A null collection is ignored. Count is reread on every iteration, and items are fetched
        /// by 1-based index.
        /// </summary>
        private static void ProcessShapeRange(Shapes shapes, float slideWidth, float slideHeight, PrintVersionResult result, bool removeBackgroundDecorations)

        {

            if (shapes == null)

            {

                return;

            }



            for (int i = 1; i <= shapes.Count; i++)

            {

                ProcessShape(shapes[i], slideWidth, slideHeight, result, removeBackgroundDecorations);

            }

        }



        /// <summary>
        /// Declared dynamic so that both Master and CustomLayout can be passed and their Background
        /// member resolved at run time. Any failure counts once and is logged under the caller's
        /// title.
        /// </summary>
        private static void SetBackgroundWhite(dynamic backgroundOwner, PrintVersionResult result, string logTitle)

        {

            try

            {

                // 母版和版式通过 Background Fill 控制背景；先置白再设置不透明，避免模板深色背景继续透出。

                backgroundOwner.Background.Fill.Solid();

                backgroundOwner.Background.Fill.ForeColor.RGB = WhiteOfficeRgb;

                backgroundOwner.Background.Fill.Transparency = 0f;

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Warn(logTitle + "：" + ex.Message);

            }

        }



        /// <summary>
        /// Turning off FollowMasterBackground lets the slide's own white fill apply. Turning off
        /// DisplayMasterShapes stops master graphics from appearing on the slide at all. A failure
        /// skips the remaining steps of this block.
        /// </summary>
        private static void SetSlideBackgroundWhite(Slide slide, PrintVersionResult result)

        {

            try

            {

                slide.FollowMasterBackground = Microsoft.Office.Core.MsoTriState.msoFalse;

                slide.DisplayMasterShapes = Microsoft.Office.Core.MsoTriState.msoFalse;

                slide.Background.Fill.Solid();

                slide.Background.Fill.ForeColor.RGB = WhiteOfficeRgb;

                slide.Background.Fill.Transparency = 0f;

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Error("设置幻灯片白色背景失败：" + ex.Message, ex);

            }

        }



        /// <summary>
        /// The order of the checks matters. Background pictures are hidden first, groups are
        /// recursed without styling the group itself, tables and charts are handled next, other
        /// pictures are kept as they are, and decorations are hidden only on masters and layouts.
        /// Everything else is restyled. ShapeCount counts every visit, so a group with two children
        /// adds 3.
        /// </summary>
        private static void ProcessShape(Shape shape, float slideWidth, float slideHeight, PrintVersionResult result, bool removeBackgroundDecorations)

        {

            if (shape == null)

            {

                return;

            }



            result.ShapeCount++;

            try

            {

                // With decoration removal on, any picture is hidden regardless of size, and it is
                // counted among the hidden background pictures.
                if (IsBackgroundPicture(shape, slideWidth, slideHeight) || (removeBackgroundDecorations && IsPicture(shape)))

                {

                    shape.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;

                    result.HiddenBackgroundPictureCount++;

                    return;

                }



                // Children inherit the same decoration flag, so grouped pictures on a master are
                // hidden too.
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)

                {

                    for (int i = 1; i <= shape.GroupItems.Count; i++)

                    {

                        ProcessShape(shape.GroupItems[i], slideWidth, slideHeight, result, removeBackgroundDecorations);

                    }

                    return;

                }



                // Office 原生表格不能作为普通矩形设置，否则会破坏表格结构；表格单独走单元格处理。

                if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)

                {

                    ProcessTable(shape.Table, result);

                    return;

                }



                // The chart's container shape is styled like an ordinary shape, and then the
                // chart's own text is blackened through late binding.
                if (shape.HasChart == Microsoft.Office.Core.MsoTriState.msoTrue)

                {

                    SetShapeFillWhite(shape, result);

                    SetShapeLineBlack(shape, result);

                    DisableShadow(shape, result);

                    ProcessChartText(shape.Chart, result);

                    return;

                }



                // 普通图片保留原样。

                if (IsPicture(shape))

                {

                    return;

                }



                // Only shapes that IsDecorationShape accepts, meaning not placeholders and without
                // text, are hidden here.
                if (removeBackgroundDecorations && IsDecorationShape(shape))

                {

                    shape.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;

                    result.HiddenBackgroundShapeCount++;

                    return;

                }



                // Each helper catches its own errors, so one failing step does not skip the
                // others, and a single shape can add several failures.
                SetShapeFillWhite(shape, result);

                SetShapeLineBlack(shape, result);

                DisableShadow(shape, result);

                SetShapeTextBlack(shape, result);

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                // SafeShapeId is used so that reading the Id cannot throw a second time inside the
                // catch.
                LogHelper.Error(string.Format("处理打印样式对象失败：{0}; Shape ID: {1}", ex.Message, SafeShapeId(shape)), ex);

            }

        }



        /// <summary>
        /// Worked example on a 960x540 slide: a picture at (20, 30) sized 930x370 has area 344100,
        /// which is at least 311040. Left 20 is within 76.8, top 30 is within 43.2, and the right
        /// edge 950 is at least 883.2, but the bottom 400 is below 496.8. It still qualifies,
        /// because its width 930 is at least 816 and its height 370 is at least half the slide
        /// height (270).
        /// </summary>
        private static bool IsBackgroundPicture(Shape shape, float slideWidth, float slideHeight)

        {

            // Non-positive slide dimensions make the area and tolerance tests meaningless, so such
            // slides never report a background picture.
            if (!IsPicture(shape) || slideWidth <= 0 || slideHeight <= 0)

            {

                return false;

            }



            double slideArea = slideWidth * slideHeight;

            // Negative sizes are clamped to 0, which makes the area fall below the threshold.
            double shapeArea = Math.Max(0, shape.Width) * Math.Max(0, shape.Height);

            if (shapeArea < slideArea * BackgroundPictureAreaRatio)

            {

                return false;

            }



            float horizontalTolerance = slideWidth * (float)BackgroundEdgeToleranceRatio;

            float verticalTolerance = slideHeight * (float)BackgroundEdgeToleranceRatio;

            bool nearLeft = shape.Left <= horizontalTolerance;

            bool nearTop = shape.Top <= verticalTolerance;

            bool nearRight = (shape.Left + shape.Width) >= (slideWidth - horizontalTolerance);

            bool nearBottom = (shape.Top + shape.Height) >= (slideHeight - verticalTolerance);

            bool nearHorizontalEdges = shape.Width >= (slideWidth * BackgroundPictureSpanRatio) && nearLeft && nearRight;

            bool nearVerticalEdges = shape.Height >= (slideHeight * BackgroundPictureSpanRatio) && nearTop && nearBottom;



            // A picture qualifies in three ways: it touches all four edges, it spans the width and
            // covers at least half the height, or it spans the height and covers at least half the
            // width.
            return (nearLeft && nearTop && nearRight && nearBottom)

                || (nearHorizontalEdges && shape.Height >= slideHeight * 0.5)

                || (nearVerticalEdges && shape.Width >= slideWidth * 0.5);

        }



        private static bool IsPicture(Shape shape)

        {

            // Both embedded and linked pictures count.
            return shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture

                || shape.Type == Microsoft.Office.Core.MsoShapeType.msoLinkedPicture;

        }



        /// <summary>
        /// Placeholders and shapes that contain text are never treated as decoration. If reading
        /// the text frame throws, the shape is kept and styled normally.
        /// </summary>
        private static bool IsDecorationShape(Shape shape)

        {

            if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoPlaceholder)

            {

                return false;

            }



            try

            {

                if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue

                    && shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)

                {

                    return false;

                }

            }

            catch

            {

                return false;

            }



            // Tables and charts are excluded here as well, although ProcessShape handles them
            // before it calls this check.
            return shape.HasTable != Microsoft.Office.Core.MsoTriState.msoTrue

                && shape.HasChart != Microsoft.Office.Core.MsoTriState.msoTrue;

        }



        /// <summary>
        /// Setting Fill.Visible to true gives a white opaque fill even to shapes that had no fill,
        /// such as transparent text boxes.
        /// </summary>
        private static void SetShapeFillWhite(Shape shape, PrintVersionResult result)

        {

            try

            {

                if (shape.Fill != null)

                {

                    shape.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;

                    shape.Fill.Solid();

                    shape.Fill.ForeColor.RGB = WhiteOfficeRgb;

                    shape.Fill.Transparency = 0f; // 0 = 完全不透明

                }

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Warn(string.Format("设置对象白色填充失败：{0}; Shape ID: {1}", ex.Message, SafeShapeId(shape)));

            }

        }



        private static void SetShapeLineBlack(Shape shape, PrintVersionResult result)

        {

            try

            {

                // 没有轮廓线的对象保持原样；只有已有边框才转成黑色，避免误给文本框或图形加线。

                if (shape.Line != null && shape.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)

                {

                    // Only the outline colour changes; its weight and dash style stay as they
                    // were.
                    shape.Line.ForeColor.RGB = BlackOfficeRgb;

                }

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Warn(string.Format("设置对象轮廓线黑色失败：{0}; Shape ID: {1}", ex.Message, SafeShapeId(shape)));

            }

        }



        private static void DisableShadow(Shape shape, PrintVersionResult result)

        {

            try

            {

                // The shadow is written only when it is currently visible, so shapes without a
                // shadow are left untouched.
                if (shape.Shadow != null && shape.Shadow.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)

                {

                    shape.Shadow.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;

                }

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Warn(string.Format("关闭对象阴影失败：{0}; Shape ID: {1}", ex.Message, SafeShapeId(shape)));

            }

        }



        /// <summary>

        /// 将文本颜色设置为黑色（兼容旧版 COM）。

        /// 不使用 TextFrame2，失败时记录日志。

        /// </summary>

        private static void SetShapeTextBlack(Shape shape, PrintVersionResult result)

        {

            try

            {

                // Shapes without a text frame or without text are skipped without counting a
                // failure.
                if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue

                    && shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)

                {

                    SetTextRangeBlack(shape.TextFrame.TextRange, result);

                }

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Warn(string.Format("设置对象文字黑色失败：{0}; Shape ID: {1}", ex.Message, SafeShapeId(shape)));

            }

        }



        private static void SetTextRangeBlack(TextRange textRange, PrintVersionResult result)

        {

            // A null range or empty text returns early, so the loop below always has at least one
            // character.
            if (textRange == null || string.IsNullOrEmpty(textRange.Text))

            {

                return;

            }



            // 按单字符设置，兼容旧版 PowerPoint COM（TextRange2 在某些环境不可用）。

            for (int i = 1; i <= textRange.Text.Length; i++)

            {

                try

                {

                    // Makes one COM call per UTF-16 character of Text. Each character that fails
                    // is counted separately, so one stubborn run can add many failures.
                    textRange.Characters(i, 1).Font.Color.RGB = BlackOfficeRgb;

                }

                catch (Exception ex)

                {

                    result.FailureCount++;

                    LogHelper.Warn("设置单字符黑色失败：" + ex.Message);

                }

            }

        }



        /// <summary>
        /// Visits every row and column position through Cell(row, column). Each cell has its own
        /// try, so one bad cell does not stop the rest. TableCount rises once per table.
        /// </summary>
        private static void ProcessTable(Table table, PrintVersionResult result)

        {

            if (table == null)

            {

                return;

            }



            result.TableCount++;



            // 分别设置底纹、边框、文字，便于调整样式需求只改动这一段。

            for (int row = 1; row <= table.Rows.Count; row++)

            {

                for (int column = 1; column <= table.Columns.Count; column++)

                {

                    try

                    {

                        Cell cell = table.Cell(row, column);

                        SetTableCellFillWhite(cell, result);

                        SetTableCellBordersBlack(cell, result);



                        // Cell text reuses the per-character blackening used for ordinary shapes.
                        if (cell.Shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue

                            && cell.Shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)

                        {

                            SetTextRangeBlack(cell.Shape.TextFrame.TextRange, result);

                        }

                    }

                    catch (Exception ex)

                    {

                        result.FailureCount++;

                        LogHelper.Warn(string.Format("处理表格单元格失败({0}, {1})：", row, column) + ex.Message);

                    }

                }

            }

        }



        /// <summary>
        /// Mirrors SetShapeFillWhite for cells: the fill is forced visible, solid, white and
        /// opaque.
        /// </summary>
        private static void SetTableCellFillWhite(Cell cell, PrintVersionResult result)

        {

            try

            {

                cell.Shape.Fill.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;

                cell.Shape.Fill.Solid();

                cell.Shape.Fill.ForeColor.RGB = WhiteOfficeRgb;

                cell.Shape.Fill.Transparency = 0f;

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Warn("设置表格单元格白色填充失败：" + ex.Message);

            }

        }



        /// <summary>
        /// The four sides are set by separate calls, so one failing side does not block the others.
        /// Diagonal borders are not touched.
        /// </summary>
        private static void SetTableCellBordersBlack(Cell cell, PrintVersionResult result)

        {

            SetBorderBlack(cell, PpBorderType.ppBorderTop, result);

            SetBorderBlack(cell, PpBorderType.ppBorderBottom, result);

            SetBorderBlack(cell, PpBorderType.ppBorderLeft, result);

            SetBorderBlack(cell, PpBorderType.ppBorderRight, result);

        }



        /// <summary>
        /// Unlike shape outlines, cell borders are made visible even if the cell had none, so every
        /// cell ends up boxed in black.
        /// </summary>
        private static void SetBorderBlack(Cell cell, PpBorderType borderType, PrintVersionResult result)

        {

            try

            {

                cell.Borders[borderType].ForeColor.RGB = BlackOfficeRgb;

                cell.Borders[borderType].Visible = Microsoft.Office.Core.MsoTriState.msoTrue;

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Warn(string.Format("设置表格边框黑色失败({0})：", borderType) + ex.Message);

            }

        }

        /// <summary>
        /// Uses late binding because the chart members are resolved at run time. Title, legend and
        /// series data labels are set through TextFrame2, and only the primary category and value
        /// axes get black tick labels. Any failure, including a missing member raising
        /// RuntimeBinderException, skips the remaining steps and counts once.
        /// </summary>
        private static void ProcessChartText(dynamic chart, PrintVersionResult result)

        {

            try

            {

                if (chart.HasTitle)

                {

                    chart.ChartTitle.Format.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = BlackOfficeRgb;

                }



                if (chart.HasLegend)

                {

                    chart.Legend.Format.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = BlackOfficeRgb;

                }



                // SeriesCollection called without an argument returns the whole collection; only
                // series that have data labels are changed.
                foreach (dynamic series in chart.SeriesCollection())

                {

                    if (series.HasDataLabels)

                    {

                        series.DataLabels().Format.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = BlackOfficeRgb;

                    }

                }



                if (chart.HasAxis(Microsoft.Office.Interop.Excel.XlAxisType.xlCategory, Microsoft.Office.Interop.Excel.XlAxisGroup.xlPrimary))

                {

                    chart.Axes(Microsoft.Office.Interop.Excel.XlAxisType.xlCategory, Microsoft.Office.Interop.Excel.XlAxisGroup.xlPrimary).TickLabels.Font.Color = BlackOfficeRgb;

                }



                if (chart.HasAxis(Microsoft.Office.Interop.Excel.XlAxisType.xlValue, Microsoft.Office.Interop.Excel.XlAxisGroup.xlPrimary))

                {

                    chart.Axes(Microsoft.Office.Interop.Excel.XlAxisType.xlValue, Microsoft.Office.Interop.Excel.XlAxisGroup.xlPrimary).TickLabels.Font.Color = BlackOfficeRgb;

                }

            }

            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException ex)

            {

                result.FailureCount++;

                LogHelper.Warn("设置图表文字黑色失败：" + ex.Message);

            }

            catch (Exception ex)

            {

                result.FailureCount++;

                LogHelper.Warn("设置图表文字黑色失败：" + ex.Message);

            }

        }



        /// <summary>
        /// Red goes in the low byte and blue in the third. For example, (255, 0, 0) gives 255, and
        /// (0, 0, 255) gives 16711680.
        /// </summary>
        private static int ToOfficeRgb(byte r, byte g, byte b)

        {

            // Office COM 的 RGB 属性期望 BGR 长整数。

            return r | (g << 8) | (b << 16);

        }



        /// <summary>
        /// Returns 0 for a null shape or when reading Id throws, so the failure logs never raise a
        /// new exception.
        /// </summary>
        private static int SafeShapeId(Shape shape)

        {

            try

            {

                return shape != null ? shape.Id : 0;

            }

            catch

            {

                return 0;

            }

        }

    }

}
