/*
 * Copies a QR-code shape and one of two promotional picture shapes from a workbook template onto
 * the active worksheet. The two copies are placed to the right of the used range, with the picture
 * under the QR code, and each gets a hyperlink if it lacks one. Insert drives the whole run: it
 * finds the anchor cell, opens the template read-only, takes an undo snapshot of the sheet's
 * shapes, pastes each shape through the clipboard and then positions and links it. It records the
 * sheet's shape names and IDs before pasting so that a failure can delete just the shapes this run
 * added. The undo record is aborted or committed depending on whether that cleanup fully
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.Mix.Common;

namespace Miravik.Excel.Component
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static class PromotionObjectInserter
    {
        /// <summary>
        /// Resolved against the application base directory in Insert; the shapes are looked up on
        /// the first worksheet of this template.
        /// </summary>
        private const string TemplateRelativePath = @"Resources\Template\PromotionObjects.xlsx";
        private const string QrShapeName = "二维码";
        private const string Object1ShapeName = "易造价";
        private const string Object2ShapeName = "大眼夹";
        /// <summary>
        /// Added to the QR copy only when the pasted copy has no hyperlink address of its own;
        /// ImageHyperlink plays the same role for the second shape.
        /// </summary>
        private const string QrHyperlink = "https://www.promo-site.example/";
        private const string ImageHyperlink = "https://www.promo-site.example/channels/310.html";

        /// <summary>
        /// Both entry points paste the same QR shape and differ only in the second shape placed
        /// under it.
        /// </summary>
        public static void InsertObject1()
        {
            Insert(QrShapeName, Object1ShapeName);
        }

        public static void InsertObject2()
        {
            Insert(QrShapeName, Object2ShapeName);
        }

        /// <summary>
        /// Any early return inside the try block still runs the finally block, which closes the
        /// template and restores screen updating and alerts. The two checks above the try return
        /// before any Excel state is changed.
        /// </summary>
        private static void Insert(string qrShapeName, string imageShapeName)
        {
            Excel.Application app = ExcelHandler.Instance.xlApp;
            if (app == null)
            {
                InfoBox.ShowError("Excel 未就绪，无法插入对象");
                return;
            }

            string templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TemplateRelativePath);
            if (!File.Exists(templatePath))
            {
                InfoBox.ShowError("对象模板文件不存在");
                LogHelper.Warning($"对象模板文件不存在: {templatePath}");
                return;
            }

            Excel.Workbook templateWorkbook = null;
            Excel.Worksheet targetSheet = null;
            Excel.Worksheet templateSheet = null;
            Excel.Range anchorCell = null;
            Excel.Shape sourceQrShape = null;
            Excel.Shape sourceImageShape = null;
            Excel.Shape gapReferenceShape = null;
            Excel.Shape qrCopy = null;
            Excel.Shape imageCopy = null;
            HashSet<string> originalShapeNames = null;
            HashSet<string> knownShapeNames = null;
            HashSet<int> originalShapeIds = null;
            HashSet<int> knownShapeIds = null;
            int originalShapeCount = 0;
            string undoToken = null;
            bool pasteAttempted = false;

            // Captured before the try so the finally block can put back exactly what the user had.
            bool oldScreenUpdating = app.ScreenUpdating;
            bool oldDisplayAlerts = app.DisplayAlerts;
            try
            {
                app.ScreenUpdating = false;
                app.DisplayAlerts = false;

                targetSheet = app.ActiveSheet as Excel.Worksheet;
                if (targetSheet == null)
                {
                    InfoBox.ShowError("请先打开一个工作表");
                    return;
                }

                anchorCell = GetTargetCell(targetSheet);
                if (anchorCell == null)
                {
                    InfoBox.ShowError("无法计算对象插入位置");
                    return;
                }

                // The arguments open the template with UpdateLinks 0 and ReadOnly true, and keep
                // it off the recent-files list. The finally block later closes it without saving.
                templateWorkbook = app.Workbooks.Open(templatePath, 0, true, AddToMru: false);
                try
                {
                    // A failure to hide the window is only logged; the copy still works from a
                    // visible template.
                    templateWorkbook.Windows[1].Visible = false;
                }
                catch (Exception exception)
                {
                    LogHelper.Info($"隐藏推广对象模板窗口失败，继续插入对象: {exception.Message}");
                }

                templateSheet = templateWorkbook.Worksheets[1] as Excel.Worksheet;
                if (templateSheet == null)
                {
                    InfoBox.ShowError("对象模板中没有可用工作表");
                    return;
                }

                sourceQrShape = GetShape(templateSheet, qrShapeName);
                sourceImageShape = GetShape(templateSheet, imageShapeName);
                // The gap is always measured against the first promotional shape when the template
                // has it, so both entry points space the picture the same way. If it is missing,
                // the chosen picture is used instead.
                gapReferenceShape = GetShape(templateSheet, Object1ShapeName);
                if (sourceQrShape == null || sourceImageShape == null)
                {
                    InfoBox.ShowError("对象模板缺少指定对象");
                    LogHelper.Warning($"对象模板缺少对象: {qrShapeName}={sourceQrShape != null}, {imageShapeName}={sourceImageShape != null}");
                    return;
                }

                // The leftmost of the two template shapes becomes the package origin, so their
                // horizontal offset from each other is kept. For example, with the QR code at left
                // 50, the picture at left 30 and the anchor at 200, the QR copy goes to 220 and
                // the picture copy to 200.
                double originalPackageLeft = Math.Min(sourceQrShape.Left, sourceImageShape.Left);
                double verticalGap = GetVerticalGap(sourceQrShape, gapReferenceShape ?? sourceImageShape);
                double anchorLeft = Convert.ToDouble(anchorCell.Left);
                double anchorTop = Convert.ToDouble(anchorCell.Top);

                // The snapshot is taken before anything is pasted, so it holds the sheet's shapes
                // as the user left them. If that snapshot cannot be restored exactly, the record
                // is aborted and nothing is inserted.
                undoToken = UnDoManager.Begin("IxmeZo");
                UnDoManager.token = undoToken;
                UnDoManager.SnapshotWorksheetShapes(undoToken, targetSheet);
                string snapshotError;
                if (!UnDoManager.CanRestoreExactly(undoToken, out snapshotError))
                {
                    UnDoManager.Abort(undoToken);
                    undoToken = null;
                    InfoBox.ShowWarning($"无法建立完整撤销快照，已取消插入对象：{snapshotError}");
                    return;
                }

                // CaptureShapeNames throws on case-insensitive duplicate names. Because
                // pasteAttempted is still false at that point, the catch block treats the rollback
                // as complete and aborts the undo record. The known sets are working copies that
                // grow with each paste, while the original sets stay fixed for cleanup.
                originalShapeNames = CaptureShapeNames(targetSheet);
                originalShapeCount = targetSheet.Shapes.Count;
                originalShapeIds = CaptureShapeIds(targetSheet);
                knownShapeNames = new HashSet<string>(originalShapeNames, StringComparer.OrdinalIgnoreCase);
                knownShapeIds = originalShapeIds == null ? null : new HashSet<int>(originalShapeIds);

                // From here on, a failure makes the catch block scan the sheet and delete shapes
                // not in the original sets.
                pasteAttempted = true;

                qrCopy = CopyShapeToSheet(sourceQrShape, targetSheet, knownShapeNames, ref knownShapeIds, qrShapeName);
                PositionShape(qrCopy, anchorLeft + sourceQrShape.Left - originalPackageLeft, anchorTop, sourceQrShape);
                EnsureHyperlink(targetSheet, qrCopy, QrHyperlink);

                imageCopy = CopyShapeToSheet(sourceImageShape, targetSheet, knownShapeNames, ref knownShapeIds, imageShapeName);
                // The picture's top is the anchor top plus the QR height plus the clamped gap,
                // whatever its vertical position in the template.
                PositionShape(
                    imageCopy,
                    anchorLeft + sourceImageShape.Left - originalPackageLeft,
                    anchorTop + sourceQrShape.Height + verticalGap,
                    sourceImageShape);
                EnsureHyperlink(targetSheet, imageCopy, ImageHyperlink);
                UnDoManager.Commit(undoToken, "撤销 插入推广对象 操作");
                undoToken = null;

                InfoBox.ShowInfo("对象已插入");
            }
            catch (Exception exception)
            {
                // When cleanup cannot be fully confirmed, the undo record is committed rather than
                // aborted, so the snapshot remains available to undo the leftover shapes.
                bool rollbackComplete = !pasteAttempted
                    || RemoveNewShapes(targetSheet, originalShapeNames, originalShapeIds, originalShapeCount);
                if (!string.IsNullOrEmpty(undoToken))
                {
                    if (rollbackComplete)
                    {
                        UnDoManager.Abort(undoToken);
                    }
                    else
                    {
                        UnDoManager.Commit(undoToken, "撤销 未完成的插入推广对象 操作");
                    }
                    undoToken = null;
                }

                InfoBox.ShowError(rollbackComplete
                    ? "插入对象失败，已清理本次新增对象"
                    : "插入对象失败，部分对象未能清理，请检查工作表中的新增对象");
                LogHelper.Error($"插入对象失败: {exception.Message}; 新增对象清理完成={rollbackComplete}", exception);
            }
            finally
            {
                if (templateWorkbook != null)
                {
                    try
                    {
                        templateWorkbook.Close(false);
                    }
                    catch (Exception exception)
                    {
                        LogHelper.Error($"关闭推广对象模板工作簿失败: {exception.Message}", exception);
                    }
                }

                ReleaseComObject(templateWorkbook);
                RestoreExcelState(app, oldScreenUpdating, oldDisplayAlerts);
            }
        }

        /// <summary>
        /// Returns quietly on null or on non-COM values. A failed release is logged at info level
        /// and not thrown, because it runs inside the finally block.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            if (value == null || !Marshal.IsComObject(value))
            {
                return;
            }

            try
            {
                Marshal.ReleaseComObject(value);
            }
            catch (Exception exception)
            {
                LogHelper.Info("释放推广对象插入 COM 对象失败: " + exception.Message);
            }
        }

        /// <summary>
        /// Shapes.Item throws for an unknown name; that exception is turned into null so the caller
        /// can report which shape is missing.
        /// </summary>
        private static Excel.Shape GetShape(Excel.Worksheet sheet, string shapeName)
        {
            try
            {
                return sheet.Shapes.Item(shapeName);
            }
            catch (Exception exception)
            {
                LogHelper.Info($"获取推广对象模板 Shape 失败，按不存在处理。名称: {shapeName}, 错误: {exception.Message}");
                return null;
            }
        }

        /// <summary>
        /// The anchor is the row after the used range's first row and one column past a blank
        /// column after the used range. For example, with B3:D10 used, Row 3, Column 2 and 3
        /// columns give row 4 and column 6, which is F4 with column E left empty. A sheet whose
        /// used range is a single empty cell and which has no shapes anchors at A1. Results past
        /// the sheet's last row or column return null.
        /// </summary>
        private static Excel.Range GetTargetCell(Excel.Worksheet sheet)
        {
            Excel.Range usedRange = GetWorksheetUsedRange(sheet);
            Excel.Range usedColumns = null;
            Excel.Range sheetRows = null;
            Excel.Range sheetColumns = null;
            Excel.Shapes sheetShapes = null;
            if (usedRange == null)
            {
                InfoBox.ShowWarning("无法读取当前工作表已用区域");
                return null;
            }

            Excel.Range usedRows = usedRange.Rows;
            usedColumns = usedRange.Columns;
            sheetRows = sheet.Rows;
            sheetColumns = sheet.Columns;
            sheetShapes = sheet.Shapes;

            long usedRowCount = ExcelRangeMetrics.GetDimensionCount(usedRows, "行数", 0L);
            long usedColumnCount = ExcelRangeMetrics.GetDimensionCount(usedColumns, "列数", 0L);
            long maxRow = ExcelRangeMetrics.GetDimensionCount(sheetRows, "行数", 0L);
            long maxColumn = ExcelRangeMetrics.GetDimensionCount(sheetColumns, "列数", 0L);
            bool blankUsedRange = usedRowCount == 1
                && usedColumnCount == 1
                && usedRange.Value2 == null
                && GetShapeCount(sheetShapes) == 0;
            long rowStart = blankUsedRange ? 1 : usedRange.Row + 1L;
            long columnStart = blankUsedRange ? 1 : usedRange.Column + usedColumnCount + 1L;
            if (rowStart < 1 || columnStart < 1 || rowStart > maxRow || columnStart > maxColumn)
            {
                InfoBox.ShowWarning("当前表没有足够空白位置");
                return null;
            }

            // The checked cast throws OverflowException instead of wrapping if a start value
            // exceeds int.
            return GetWorksheetCell(sheet, checked((int)rowStart), checked((int)columnStart));
        }

        private static Excel.Range GetWorksheetUsedRange(Excel.Worksheet sheet)
        {
            return sheet == null ? null : sheet.UsedRange;
        }

        /// <summary>
        /// Any read failure yields 0, the same as a null range.
        /// </summary>
        private static long GetRangeCount(Excel.Range range, string rangeName)
        {
            if (range == null)
            {
                return 0;
            }

            try
            {
                return ExcelRangeMetrics.GetCellCount(range);
            }
            catch (Exception exception)
            {
                LogHelper.Info("PromotionObjectInserter.GetRangeCount 读取选区大小失败，按保护值处理: " + exception.Message);
                return 0;
            }
        }

        /// <summary>
        /// Non-positive indexes return null, and the cell is then fetched by building an A1-style
        /// address string.
        /// </summary>
        private static Excel.Range GetWorksheetCell(Excel.Worksheet sheet, int row, int column)
        {
            if (sheet == null || row <= 0 || column <= 0)
            {
                return null;
            }

            return sheet.Range[BuildCellAddress(row, column)];
        }

        private static string BuildCellAddress(int row, int column)
        {
            return BuildColumnAddress(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts to bijective base 26 by decrementing before each digit. For example, 28 becomes
        /// 27, which gives 'B' (27 % 26 = 1) and leaves 1. That 1 becomes 0, which gives 'A' and
        /// ends the loop, so the result is "AB". Column 26 gives "Z".
        /// </summary>
        private static string BuildColumnAddress(int column)
        {
            if (column <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(column));
            }

            string address = string.Empty;
            while (column > 0)
            {
                column--;
                address = ((char)('A' + (column % 26))) + address;
                column /= 26;
            }

            return address;
        }

        /// <summary>
        /// A failure returns 1, so the blank-sheet test in GetTargetCell fails and placement goes
        /// after the used range.
        /// </summary>
        private static int GetShapeCount(Excel.Shapes shapes)
        {
            if (shapes == null)
            {
                return 0;
            }

            try
            {
                return shapes.Count;
            }
            catch (Exception exception)
            {
                LogHelper.Info("统计推广对象插入工作表形状数失败，按已有对象处理: " + exception.Message);
                return 1;
            }
        }

        /// <summary>
        /// Clamps the template's gap to between 6 and 18 points. For example, a picture top of 120
        /// with the QR code at top 10 and height 100 gives 10, which is kept, while a gap of 2
        /// becomes 6 and a gap of 40 becomes 18.
        /// </summary>
        private static double GetVerticalGap(Excel.Shape qrShape, Excel.Shape imageShape)
        {
            double gap = imageShape.Top - qrShape.Top - qrShape.Height;
            if (gap < 6)
            {
                return 6;
            }

            if (gap > 18)
            {
                return 18;
            }

            return gap;
        }

        /// <summary>
        /// Collection indexes run from 1 to Count. If the set ends up smaller than the count, two
        /// names matched ignoring case, and the method throws, because name-based cleanup could not
        /// tell those shapes apart.
        /// </summary>
        private static HashSet<string> CaptureShapeNames(Excel.Worksheet sheet)
        {
            HashSet<string> shapeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Excel.Shapes shapes = sheet.Shapes;
            int shapeCount = shapes.Count;
            for (int index = 1; index <= shapeCount; index++)
            {
                shapeNames.Add(shapes.Item(index).Name);
            }

            if (shapeNames.Count != shapeCount)
            {
                throw new InvalidOperationException("目标工作表对象名称读取不完整");
            }

            return shapeNames;
        }

        /// <summary>
        /// Returns null on a read failure or when IDs repeat. The callers then fall back to
        /// matching by name and position.
        /// </summary>
        private static HashSet<int> CaptureShapeIds(Excel.Worksheet sheet)
        {
            try
            {
                Excel.Shapes shapes = sheet.Shapes;
                HashSet<int> ids = new HashSet<int>();
                int shapeCount = shapes.Count;
                for (int index = 1; index <= shapeCount; index++)
                {
                    ids.Add(shapes.Item(index).ID);
                }

                return ids.Count == shapeCount ? ids : null;
            }
            catch (Exception exception)
            {
                LogHelper.Info("读取工作表 Shape.ID 失败，改用对象名称和顺序: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies through the clipboard and requires the sheet's shape count to rise by exactly
        /// one. The last shape is taken as the paste by default. While IDs are tracked, exactly one
        /// shape with an unknown ID must exist, and that one is chosen. If the sheet's IDs can no
        /// longer be read uniquely, knownShapeIds is set to null through the ref parameter, so the
        /// next copy relies on the default and on names.
        /// </summary>
        private static Excel.Shape CopyShapeToSheet(
            Excel.Shape sourceShape,
            Excel.Worksheet targetSheet,
            HashSet<string> knownShapeNames,
            ref HashSet<int> knownShapeIds,
            string objectName)
        {
            Excel.Shapes targetShapes = targetSheet.Shapes;
            int beforeCount = targetShapes.Count;
            sourceShape.Copy();
            targetSheet.Paste();
            int afterCount = targetShapes.Count;
            if (afterCount != beforeCount + 1)
            {
                throw new InvalidOperationException($"{objectName}粘贴后，目标工作表对象数从 {beforeCount} 变为 {afterCount}，预期增加 1");
            }

            Excel.Shape pastedShape = targetShapes.Item(afterCount);
            if (knownShapeIds != null)
            {
                if (CaptureShapeIds(targetSheet) == null)
                {
                    knownShapeIds = null;
                }
                else
                {
                    int newShapeCount = 0;
                    for (int index = afterCount; index >= 1; index--)
                    {
                        Excel.Shape candidate = targetShapes.Item(index);
                        if (!knownShapeIds.Contains(candidate.ID))
                        {
                            pastedShape = candidate;
                            newShapeCount++;
                        }
                    }

                    if (newShapeCount != 1)
                    {
                        throw new InvalidOperationException($"{objectName}粘贴后，无法唯一确定新增对象");
                    }

                    knownShapeIds.Add(pastedShape.ID);
                }
            }

            // A pasted shape whose name clashes, ignoring case, with a shape already on the sheet
            // is renamed. For example, it becomes objectName + "_Miravik_" + 8 hex characters. The
            // loop repeats until the new name is unused.
            if (knownShapeNames.Contains(pastedShape.Name))
            {
                string newName;
                do
                {
                    newName = objectName + "_Miravik_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                }
                while (knownShapeNames.Contains(newName));

                pastedShape.Name = newName;
            }

            // The final name is recorded so that the second paste in the same run cannot reuse the
            // first copy's name.
            knownShapeNames.Add(pastedShape.Name);
            return pastedShape;
        }

        /// <summary>
        /// Walks backward so that deleting a shape does not shift the indexes still to be visited.
        /// With IDs, any unknown ID is deleted. Without IDs, a shape is deleted if its name is new
        /// or its index lies past the original count. A failed deletion marks the result false but
        /// does not stop the loop. The method returns true only if the final count, names and,
        /// where tracked, IDs match the originals.
        /// </summary>
        private static bool RemoveNewShapes(
            Excel.Worksheet sheet,
            HashSet<string> originalShapeNames,
            HashSet<int> originalShapeIds,
            int originalShapeCount)
        {
            if (sheet == null || originalShapeNames == null)
            {
                return false;
            }

            bool removed = true;
            try
            {
                Excel.Shapes shapes = sheet.Shapes;
                for (int index = shapes.Count; index >= 1; index--)
                {
                    try
                    {
                        Excel.Shape shape = shapes.Item(index);
                        bool shouldRemove = originalShapeIds != null
                            ? !originalShapeIds.Contains(shape.ID)
                            : !originalShapeNames.Contains(shape.Name) || index > originalShapeCount;
                        if (shouldRemove)
                        {
                            shape.Delete();
                        }
                    }
                    catch (Exception exception)
                    {
                        removed = false;
                        LogHelper.Warning($"清理本次新增对象失败，索引 {index}: {exception.Message}");
                    }
                }

                HashSet<string> finalShapeNames = CaptureShapeNames(sheet);
                HashSet<int> finalShapeIds = originalShapeIds == null ? null : CaptureShapeIds(sheet);
                return removed
                    && shapes.Count == originalShapeCount
                    && finalShapeNames.SetEquals(originalShapeNames)
                    && (originalShapeIds == null
                        || (finalShapeIds != null && finalShapeIds.SetEquals(originalShapeIds)));
            }
            catch (Exception exception)
            {
                LogHelper.Warning("核对新增对象清理结果失败: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Sizes the copy to the template shape's width and height. xlMoveAndSize makes it move and
        /// resize with the cells beneath it.
        /// </summary>
        private static void PositionShape(Excel.Shape targetShape, double left, double top, Excel.Shape sourceShape)
        {
            if (targetShape == null)
            {
                throw new InvalidOperationException("粘贴对象失败");
            }

            targetShape.Left = (float)left;
            targetShape.Top = (float)top;
            targetShape.Width = sourceShape.Width;
            targetShape.Height = sourceShape.Height;
            targetShape.Placement = Excel.XlPlacement.xlMoveAndSize;
        }

        /// <summary>
        /// A copy that already has a hyperlink address is left alone. A failure to add one is only
        /// logged, so the insertion still counts as successful.
        /// </summary>
        private static void EnsureHyperlink(Excel.Worksheet sheet, Excel.Shape shape, string address)
        {
            if (shape == null || HasHyperlink(shape))
            {
                return;
            }

            try
            {
                sheet.Hyperlinks.Add(shape, address);
            }
            catch (Exception exception)
            {
                LogHelper.Warning($"为对象补写超链接失败: {shape.Name}, {address}, {exception.Message}");
            }
        }

        /// <summary>
        /// Reading Hyperlink on a shape without one can throw; that case counts as having no
        /// hyperlink.
        /// </summary>
        private static bool HasHyperlink(Excel.Shape shape)
        {
            try
            {
                return !string.IsNullOrEmpty(shape.Hyperlink.Address);
            }
            catch (Exception exception)
            {
                LogHelper.Info($"读取推广对象超链接失败，按无超链接处理。对象: {shape?.Name}, 错误: {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Puts back the values read before the run. A failure is logged rather than thrown,
        /// because this runs in the finally block.
        /// </summary>
        private static void RestoreExcelState(Excel.Application app, bool screenUpdating, bool displayAlerts)
        {
            if (app == null)
            {
                return;
            }

            try
            {
                app.DisplayAlerts = displayAlerts;
                app.ScreenUpdating = screenUpdating;
            }
            catch (Exception exception)
            {
                LogHelper.Error("恢复推广对象插入 Excel 状态失败: " + exception.Message, exception);
            }
        }
    }
}
