/*
 * Provides PowerPoint shape and slide duplication commands driven from an HTML panel: a web view
 * control forwards named actions to one handler, which runs the copy routines through
 * PptStaHandler.Instance.InvokeOnSTA and answers with small JSON objects. The copy routines read
 * the active window's current slide and selection, create copies with Duplicate, reposition them,
 * and then select or group the results. In-place copying offsets nothing, matrix copying lays
 * copies out on a grid next to each selected shape, circular copying spaces copies around a ring,
 * and size copying tiles a shape across the slide or inside another shape. Panel settings are kept
 * as a JSON file under the Settings folder next to MiravikInfo.CurrentPath.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.PowerPoint.Common;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 多样复制功能
    /// </summary>
    public class DiverseCopy
    {
        /// <summary>
        /// Builds the panel control and wires every action it can send; the caller owns the
        /// returned control and decides where to host it.
        /// </summary>
        public static UserControl ShowDiverseCopy()
        {
            // 从文件加载HTML
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "DiverseCopy.html");
            // The HTML page is resolved relative to MiravikInfo.CurrentPath, so the PPTHtml folder
            // must sit beside the add-in's files.
            var ctrl = new WebViewUserControl(htmlPath);

            // 注册事件处理器（按 action 分发）
            ctrl.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "DuplicateInPlace":
                        try
                        {
                            // DuplicateInPlace catches and logs its own exceptions and shows a
                            // MessageBox when nothing is selected, so this branch reports success
                            // whenever the STA call returns.
                            PptStaHandler.Instance.InvokeOnSTA(DuplicateInPlace);
                            InfoBox.ShowInfo("已原位复制");
                            return JToken.FromObject(new { success = true });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"原位复制失败: {ex.Message}", ex);
                            InfoBox.ShowInfo($"原位复制失败: {ex.Message}");
                            return JToken.FromObject(new { success = false });
                        }

                    case "MatrixCopy":
                        try
                        {
                            int rows = 1, cols = 1;
                            // Missing or non-numeric values fall back to 1, and so does a null
                            // payload, because the resulting exception is caught by the same inner
                            // try; a 1×1 request makes no copies because only the original cell
                            // would be filled.
                            try { rows = Convert.ToInt32(payload["matrixOptions"]?["rows"] ?? 1); } catch { rows = 1; }
                            try { cols = Convert.ToInt32(payload["matrixOptions"]?["cols"] ?? 1); } catch { cols = 1; }
                            // DuplicateAsMatrix returns without copying for rows or cols of 0 or
                            // less and logs its own failures, so the message shown here reflects
                            // the request rather than the number of copies made.
                            PptStaHandler.Instance.InvokeOnSTA(() => DuplicateAsMatrix(rows, cols));
                            InfoBox.ShowInfo($"已按 {rows}×{cols} 进行矩式复制");
                            return JToken.FromObject(new { success = true });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"矩式复制失败: {ex.Message}", ex);
                            InfoBox.ShowInfo($"矩式复制失败: {ex.Message}");
                            return JToken.FromObject(new { success = false });
                        }

                    case "CircularCopy":
                        try
                        {
                            // DuplicateCircular and DuplicateBySize report user errors through the
                            // tuple instead of exceptions; Item2 is shown in both the failure and
                            // the success case.
                            var result = PptStaHandler.Instance.InvokeOnSTA(() => DuplicateCircular());
                            if (!result.Item1)
                            {
                                InfoBox.ShowInfo(result.Item2);
                                return JToken.FromObject(new { success = false });
                            }
                            InfoBox.ShowInfo(result.Item2);
                            return JToken.FromObject(new { success = true });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"环形复制失败: {ex.Message}", ex);
                            InfoBox.ShowInfo($"环形复制失败: {ex.Message}");
                            return JToken.FromObject(new { success = false });
                        }

                    case "SizeCopy":
                        try
                        {
                            var result = PptStaHandler.Instance.InvokeOnSTA(() => DuplicateBySize());
                            if (!result.Item1)
                            {
                                InfoBox.ShowInfo(result.Item2);
                                return JToken.FromObject(new { success = false });
                            }
                            InfoBox.ShowInfo(result.Item2);
                            return JToken.FromObject(new { success = true });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"尺寸复制失败: {ex.Message}", ex);
                            InfoBox.ShowInfo($"尺寸复制失败: {ex.Message}");
                            return JToken.FromObject(new { success = false });
                        }

                    // 加载多样复制设置
                    case "LoadDiverseCopySettings":
                        try
                        {
                            // LoadDiverseCopySettings already returns defaults on a missing or
                            // unreadable file, so the panel normally gets success with some
                            // settings object.
                            var settings = LoadDiverseCopySettings();
                            return JToken.FromObject(new { success = true, settings = settings });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"加载多样复制设置失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    // 保存多样复制设置
                    case "SaveDiverseCopySettings":
                        try
                        {
                            // The whole payload is written as the settings file, so whatever shape
                            // the page sends is what LoadDiverseCopySettings returns next time; a
                            // null payload fails inside SaveDiverseCopySettings and is reported
                            // here with its message.
                            SaveDiverseCopySettings(payload);
                            return JToken.FromObject(new { success = true, message = "设置已保存" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"保存多样复制设置失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    // 处理帮助请求
                    case "ShowHelp":
                        try
                        {
                            // 帮助请求不需要返回结果，直接执行并返回 null
                            LogHelper.Info($"收到ShowHelp请求");
                            // Each help field falls back to an empty string when the payload or
                            // the key is missing, so ShowCtrlHelp always gets non-null arguments.
                            var helpKey = payload?["helpKey"]?.Value<string>() ?? string.Empty;
                            var helpTitle = payload?["helpTitle"]?.Value<string>() ?? string.Empty;
                            var helpContent = payload?["helpContent"]?.Value<string>() ?? string.Empty;
                            LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                            // A separate try keeps a help display failure from reaching the outer
                            // catch; both paths end by returning null.
                            try
                            {
                                LogHelper.Info($"开始执行HelpManager.ShowCtrlHelp");
                                HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                LogHelper.Info($"HelpManager.ShowCtrlHelp执行完成");
                            }
                            catch (Exception helpEx)
                            {
                                LogHelper.Error($"执行帮助失败: {helpEx.Message}", helpEx);
                            }

                            LogHelper.Info($"ShowHelp请求处理完成，返回null");
                            return null;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                            return null;
                        }

                    // Unknown action names are answered with null rather than an error object.
                    default:
                        return null;
                }
            });

            return ctrl;
        }

        /// <summary>加载多样复制设置</summary>
        private static JObject LoadDiverseCopySettings()
        {
            // Both a missing file and a parse failure produce the same default object, featureType
            // "original" with a 2×2 matrix, so callers never get null.
            try
            {
                string filePath = Path.Combine(MiravikInfo.CurrentPath, "Settings", "DiverseCopySettings.json");
                // The file is read as UTF-8 and parsed as a JSON object; a file holding a JSON
                // array or plain value makes JObject.Parse throw and the defaults are returned.
                if (File.Exists(filePath))
                {
                    return JObject.Parse(File.ReadAllText(filePath, Encoding.UTF8));
                }
                // 默认设置
                return new JObject
                {
                    ["featureType"] = "original",
                    ["matrixOptions"] = new JObject { ["rows"] = 2, ["cols"] = 2 }
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载多样复制设置失败: {ex.Message}", ex);
                return new JObject
                {
                    ["featureType"] = "original",
                    ["matrixOptions"] = new JObject { ["rows"] = 2, ["cols"] = 2 }
                };
            }
        }

        /// <summary>保存多样复制设置</summary>
        private static void SaveDiverseCopySettings(JObject settings)
        {
            try
            {
                string settingsDir = Path.Combine(MiravikInfo.CurrentPath, "Settings");
                // The Settings folder is created on first save so the write below does not fail on
                // a fresh install.
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }
                string filePath = Path.Combine(settingsDir, "DiverseCopySettings.json");
                // The settings object is written indented and in UTF-8, matching the encoding used
                // when loading.
                string json = settings.ToString(Formatting.Indented);
                File.WriteAllText(filePath, json, Encoding.UTF8);
                LogHelper.Info("多样复制设置已保存");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存多样复制设置失败: {ex.Message}", ex);
                // The error is logged here and rethrown so the panel handler can return its
                // message to the page.
                throw;
            }
        }

        /// <summary>复制
        /// 初始化：原位复制
        /// </summary>
        public static void DuplicateInPlace()
        {
            try
            {
                // Every lookup is null-conditional, so a missing application, window or non-slide
                // view ends in the "select an element" message instead of an exception.
                var docWindow = PptHandler.Instance.pptApp?.ActiveWindow;
                var slide = docWindow?.View?.Slide as Slide;
                var sel = docWindow?.Selection;
                // A null slide also covers views where View.Slide is not a Slide, such as when no
                // slide is shown in the editing pane.
                if (sel == null || slide == null || sel.Type == PpSelectionType.ppSelectionNone)
                {
                    MessageBox.Show("请选择一个元素");
                    return;
                }
                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    // The boolean result is ignored; a null or empty range is treated as nothing
                    // to copy.
                    PowerPointSelectionGuard.TryGetShapeRange(sel, out var sr);
                    if (sr == null || sr.Count == 0) return;
                    int total = sr.Count;
                    var newNames = new string[total];
                    for (int i = 1; i <= total; i++)
                    {
                        try
                        {
                            var shape = sr[i];
                            // Duplicate returns a range, and its first item is the new shape;
                            // moving it back to the source's Left and Top makes the copy sit
                            // exactly over the original.
                            var dup = shape.Duplicate()[1];
                            dup.Left = shape.Left;
                            dup.Top = shape.Top;
                            // Names are stored by position, so a shape skipped by the COMException
                            // below leaves a null entry in the array.
                            newNames[i - 1] = dup.Name;
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                            // 选中对象可能包含不能复制的对象（例如某些图表/OLE）。跳过不可复制对象继续处理。
                        }
                    }
                    // Selecting the copies by name leaves the user holding the new shapes; any
                    // failure of the Range call is ignored and the copies stay on the slide.
                    try { slide.Shapes.Range(newNames).Select(Microsoft.Office.Core.MsoTriState.msoTrue); } catch { }
                    return;
                }
                if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    SlideRange srObj = null;
                    // Reading SlideRange can throw for some selections, which is treated the same
                    // as an empty range.
                    try { srObj = sel.SlideRange; } catch { }
                    if (srObj == null || srObj.Count == 0) return;
                    for (int i = 1; i <= srObj.Count; i++)
                    {
                        // Each selected slide is duplicated separately; a slide that fails is
                        // skipped and the rest are still copied.
                        try { ((Slide)srObj[i]).Duplicate(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"原位复制失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 矩式复制：在选中内容周围按 rows x cols 复制
        /// </summary>
        public static void DuplicateAsMatrix(int rows, int cols)
        {
            // A zero or negative dimension produces no copies and no message.
            if (rows <= 0 || cols <= 0) return;
            try
            {
                var docWindow = PptHandler.Instance.pptApp?.ActiveWindow;
                var slide = docWindow?.View?.Slide as Slide;
                var sel = docWindow?.Selection;
                if (sel == null || slide == null || sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    MessageBox.Show("请先选中需要复制的形状");
                    return;
                }
                PowerPointSelectionGuard.TryGetShapeRange(sel, out var sr);
                if (sr == null || sr.Count == 0) return;

                var newNames = new System.Collections.Generic.List<string>();
                int total = sr.Count;
                for (int idx = 1; idx <= total; idx++)
                {
                    Shape shape = null;
                    try
                    {
                        shape = sr[idx];
                        if (shape == null) continue;
                        float baseLeft = shape.Left;
                        float baseTop = shape.Top;
                        // Widths and heights are clamped to at least 1 point so a zero-size shape
                        // still gets its copies spread out rather than stacked.
                        float w = Math.Max(1f, shape.Width);
                        float h = Math.Max(1f, shape.Height);
                        // The grid grows to the right and downward from the original. For a shape
                        // at Left 100, Top 50, 80 wide and 40 high with rows 2 and cols 3, copies
                        // land at (180,50), (260,50), (100,90), (180,90) and (260,90), five in
                        // total.
                        for (int r = 0; r < rows; r++)
                        {
                            for (int c = 0; c < cols; c++)
                            {
                                // Cell (0,0) is the original itself, so each selected shape yields
                                // rows × cols − 1 copies.
                                if (r == 0 && c == 0) continue; // 保留原件
                                try
                                {
                                    var dup = shape.Duplicate()[1];
                                    dup.Left = baseLeft + c * w;
                                    dup.Top = baseTop + r * h;
                                    newNames.Add(dup.Name);
                                }
                                catch (System.Runtime.InteropServices.COMException)
                                {
                                    // 忽略不可复制的形状，继续矩阵复制
                                }
                            }
                        }
                    }
                    catch { }
                }

                // Only the new copies are selected, and only when at least one was made; each
                // selected shape's copies form their own grid.
                if (newNames.Count > 0)
                {
                    try { slide.Shapes.Range(newNames.ToArray()).Select(Microsoft.Office.Core.MsoTriState.msoTrue); } catch { }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"矩式复制失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 环形复制
        /// </summary>
        public static (bool, string) DuplicateCircular()
        {
            // Unlike the other copy routines, this one reports problems through the returned tuple
            // instead of a MessageBox or log.
            var docWindow = PptHandler.Instance.pptApp?.ActiveWindow;
            var slide = docWindow?.View?.Slide as Slide;
            var sel = docWindow?.Selection;
            if (sel == null || slide == null || sel.Type != PpSelectionType.ppSelectionShapes)
            {
                return (false, "请选中两个图形。先选中大图形，同时选中要复制的小图形");
            }
            PowerPointSelectionGuard.TryGetShapeRange(sel, out var sr);
            // At least two shapes are needed: the last shape in the selection range is the one
            // that gets copied, and each earlier shape defines a ring.
            if (sr == null || sr.Count < 2)
            {
                return (false, "请先选中大圆，同时选中要复制的小圆");
            }

            // One slot per ring shape; slots stay null for rings that are skipped.
            var newNames = new string[sr.Count - 1];
            int errorCount = 0;
            for (int i = 1; i < sr.Count; i++)
            {
                try
                {
                    var shape = sr[i];
                    // Only the width of each shape is used as its diameter, so both shapes are
                    // treated as circles.
                    var bigger = sr[sr.Count];
                    float r = shape.Width / 2;
                    float R = bigger.Width / 2;
                    // Copies are made only when the ring's radius r exceeds the copied shape's
                    // radius R; otherwise that ring counts as an error.
                    if (r > R)
                    {
                        // 2·asin(R/r), converted to degrees, is the angle between two touching
                        // copies whose centres lie on the ring. With r = 100 and R = 25 this is
                        // about 28.96°.
                        double distance = Math.Asin((double)(R / r)) * 360 / Math.PI;
                        if (distance <= 0) { errorCount++; continue; }
                        // Truncating keeps the copies from overlapping: 360 / 28.96 ≈ 12.4 gives
                        // 12 copies, which are then spread evenly at 30° each.
                        int total = (int)(360 / distance);
                        if (total <= 0) total = 1;
                        double step = 360.0 / total;
                        // The ring's centre is its left and top plus its radius, so the ring's
                        // height is assumed to equal its width as well.
                        float cx = shape.Left + r; // 大圆中心
                        float cy = shape.Top + r;
                        for (int k = 0; k < total; k++)
                        {
                            Shape copyShape = null;
                            try
                            {
                                // Each copy is duplicated from the last selected shape and then
                                // moved so its centre lies on the ring at the current angle.
                                copyShape = bigger.Duplicate()[1];
                                // 顺时针从顶部 0° 开始
                                double angle = k * step; // [0,360)
                                // Angles run clockwise from the top of the ring. In each quadrant
                                // dy = r·cos and dx = r·sin of the angle inside that quadrant, and
                                // subtracting R turns the centre point into the copy's Left and
                                // Top.
                                if (angle >= 0 && angle < 90)
                                {
                                    double tan = Math.Tan(angle * Math.PI / 180);
                                    // r / √(tan² + 1) equals r·cos(angle), and multiplying by tan
                                    // gives r·sin(angle); at 30° with r = 100 this gives dy ≈ 86.6
                                    // and dx = 50.
                                    double dy = r / Math.Sqrt(tan * tan + 1);
                                    double dx = dy * tan;
                                    copyShape.Left = (float)(cx + dx - R);
                                    copyShape.Top = (float)(cy - dy - R);
                                }
                                else if (Math.Abs(angle - 90) < 1e-6)
                                {
                                    // Exactly 90° is handled without Tan, which would be unbounded
                                    // there; the centre goes to the ring's rightmost point.
                                    copyShape.Left = cx + r - R;
                                    copyShape.Top = cy - R;
                                }
                                else if (angle < 180)
                                {
                                    // Between 90° and 180° the angle is measured from the bottom,
                                    // so dy is added to move the copy below the centre.
                                    double tan = Math.Tan((180 - angle) * Math.PI / 180);
                                    double dy = r / Math.Sqrt(tan * tan + 1);
                                    double dx = dy * tan;
                                    copyShape.Left = (float)(cx + dx - R);
                                    copyShape.Top = (float)(cy + dy - R);
                                }
                                else if (Math.Abs(angle - 180) < 1e-6)
                                {
                                    copyShape.Left = cx - R;
                                    copyShape.Top = cy + r - R;
                                }
                                else if (angle < 270)
                                {
                                    // Between 180° and 270° both offsets point left and down.
                                    double tan = Math.Tan((angle - 180) * Math.PI / 180);
                                    double dy = r / Math.Sqrt(tan * tan + 1);
                                    double dx = dy * tan;
                                    copyShape.Left = (float)(cx - dx - R);
                                    copyShape.Top = (float)(cy + dy - R);
                                }
                                else if (Math.Abs(angle - 270) < 1e-6)
                                {
                                    copyShape.Left = cx - r - R;
                                    copyShape.Top = cy - R;
                                }
                                else if (angle < 360)
                                {
                                    // Between 270° and 360° both offsets point left and up, ending
                                    // just before the top where the first copy sits.
                                    double tan = Math.Tan((360 - angle) * Math.PI / 180);
                                    double dy = r / Math.Sqrt(tan * tan + 1);
                                    double dx = dy * tan;
                                    copyShape.Left = (float)(cx - dx - R);
                                    copyShape.Top = (float)(cy - dy - R);
                                }
                                else
                                {
                                    // Reached only for an angle of exactly 270° that misses the
                                    // check above; the copy goes to the top of the ring.
                                    copyShape.Left = cx - R;
                                    copyShape.Top = cy - r - R;
                                }
                            }
                            catch { }
                        }
                        // The ring shape's name, not a copy's, is recorded, so the selection made
                        // afterward contains the ring shapes.
                        newNames[i - 1] = shape.Name;
                    }
                    else
                    {
                        errorCount++;
                    }
                }
                catch { errorCount++; }
            }

            // Any skipped or failed ring stops the routine before selecting; copies already made
            // around the other rings remain on the slide.
            if (errorCount != 0)
            {
                return (false, $"有 {errorCount} 个图形的尺寸有误。请先选中一个大图形，同时选中一个要复制的小图形");
            }

            try
            {
                // A failure while selecting is ignored because the copies are already in place.
                slide.Shapes.Range(newNames).Select(Microsoft.Office.Core.MsoTriState.msoTrue);
            }
            catch { }

            return (true, "已完成环形复制");
        }

        /// <summary>
        /// 按尺寸复制
        /// </summary>
        public static (bool, string) DuplicateBySize()
        {
            // The application reference is kept because the single-shape case needs the
            // presentation's slide size.
            var app = PptHandler.Instance.pptApp;
            var docWindow = app?.ActiveWindow;
            var slide = docWindow?.View?.Slide as Slide;
            var sel = docWindow?.Selection;
            if (sel == null || slide == null || sel.Type != PpSelectionType.ppSelectionShapes)
            {
                return (false, "请选中图形");
            }
            PowerPointSelectionGuard.TryGetShapeRange(sel, out var sr);
            if (sr == null || sr.Count == 0)
            {
                return (false, "请选中图形");
            }

            try
            {
                if (sr.Count == 1)
                {
                    var shape = sr[1];
                    // The copy is tiled across the whole slide starting at its top-left corner;
                    // the original shape stays where it is.
                    float pageWidth = app.ActivePresentation.PageSetup.SlideWidth;
                    float pageHeight = app.ActivePresentation.PageSetup.SlideHeight;
                    float w = shape.Width;
                    float h = shape.Height;
                    // Only the width is compared with the slide; a shape taller than the slide
                    // gives fewer than one row and so no copies, which still returns success with
                    // a count of 0.
                    if (w <= pageWidth)
                    {
                        // Ratios stay fractional, and the loops below stop at the last whole cell.
                        // On a 960×540 slide a 200×100 shape gives 4.8 columns and 5.4 rows, so 4
                        // × 5 = 20 copies.
                        float gridCols = pageWidth / w;
                        float gridRows = pageHeight / h;
                        // The array is sized by the truncated counts, matching the number of loop
                        // iterations; entries stay null where a duplicate fails.
                        string[] names = new string[(int)gridCols * (int)gridRows];
                        int idx = 0;
                        for (int rr = 1; rr <= gridRows; rr++)
                        {
                            for (int cc = 1; cc <= gridCols; cc++)
                            {
                                try
                                {
                                    var dup = shape.Duplicate()[1];
                                    // Each copy's own width and height set the spacing, so the
                                    // grid starts at the slide's (0,0) whatever the original's
                                    // position.
                                    dup.Left = dup.Width * (cc - 1);
                                    dup.Top = dup.Height * (rr - 1);
                                    names[idx] = dup.Name;
                                    idx++;
                                }
                                catch { }
                            }
                        }
                        if (idx > 0)
                        {
                            // Grouping is attempted once something was copied, and any failure is
                            // ignored; the copies stay ungrouped on the slide.
                            try { slide.Shapes.Range(names).Group(); } catch { }
                        }
                        return (true, $"已按幻灯片尺寸复制 {idx} 个图形");
                    }
                    else
                    {
                        return (false, "图形超过了页面的尺寸");
                    }
                }
                else if (sr.Count == 2)
                {
                    // With two shapes, the wider one acts as the container and the narrower one is
                    // tiled inside it from the container's top-left corner.
                    float w1 = sr[1].Width; float h1 = sr[1].Height;
                    float w2 = sr[2].Width; float h2 = sr[2].Height;
                    string[] names = null; int idx = 0;
                    // Equal widths go this way, so the second shape is copied into the first, one
                    // column wide.
                    if (w1 >= w2)
                    {
                        // Counts come from truncating the ratios: a 300×200 container with a
                        // 100×60 tile gives 3 columns and 3.33 rows, so 9 copies. A container
                        // shorter than the tile gives no rows.
                        float cols = w1 / w2; float rows = h1 / h2;
                        names = new string[(int)cols * (int)rows];
                        for (int r = 1; r <= rows; r++)
                        {
                            for (int c = 1; c <= cols; c++)
                            {
                                try
                                {
                                    // The original smaller shape is left where it was; only its
                                    // copies are placed inside the container.
                                    var dup = sr[2].Duplicate()[1];
                                    dup.Left = sr[1].Left + dup.Width * (c - 1);
                                    dup.Top = sr[1].Top + dup.Height * (r - 1);
                                    names[idx] = dup.Name;
                                    idx++;
                                }
                                catch { }
                            }
                        }
                    }
                    else
                    {
                        // Mirror of the branch above with the shapes' roles swapped: the first
                        // shape is tiled inside the wider second one.
                        float cols = w2 / w1; float rows = h2 / h1;
                        names = new string[(int)cols * (int)rows];
                        for (int r = 1; r <= rows; r++)
                        {
                            for (int c = 1; c <= cols; c++)
                            {
                                try
                                {
                                    var dup = sr[1].Duplicate()[1];
                                    dup.Left = sr[2].Left + dup.Width * (c - 1);
                                    dup.Top = sr[2].Top + dup.Height * (r - 1);
                                    names[idx] = dup.Name;
                                    idx++;
                                }
                                catch { }
                            }
                        }
                    }
                    // Grouping requires at least two copies; fewer are left as they are, and a
                    // failed Group call is ignored.
                    if (idx >= 2)
                    {
                        try { slide.Shapes.Range(names).Group(); } catch { }
                    }
                    return (true, $"已按尺寸复制 {idx} 个图形");
                }
                else
                {
                    // Three or more selected shapes are rejected, with a message describing the
                    // expected two-shape order.
                    return (false, "请选中2个图形，第一个为大图形，第二个为小图形");
                }
            }
            catch (Exception ex)
            {
                // Any COM or arithmetic failure while copying is reported through the tuple;
                // copies made before the failure remain on the slide.
                return (false, $"尺寸复制失败: {ex.Message}");
            }
        }
    }
}
