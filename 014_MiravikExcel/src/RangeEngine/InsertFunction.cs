/*
 * Places one checkbox or option button over each cell of a range, and applies a list data
 * validation to a range. Long or comma-containing item lists are written to a very hidden helper
 * sheet and referenced from there. Both public methods first replace the target with a range
 * normalized under a cell cap and refuse oversized ranges. They switch off screen updating,
 * events, alerts and automatic calculation, and restore them in a finally block. The validation
 * path opens an undo session before touching anything and commits it even when it fails partway.
 * Each method releases the normalized range it obtained but never the range the caller passed in.
 */
using Miravik.Common;
using Miravik.Mix.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Forms;


namespace Miravik.Excel.RangeEngine
{
    public static class InsertFunction
    {
        /// <summary>
        /// Upper bound on dropdown items; ApplyValidationDropdown throws above it, since every item
        /// may become one helper-sheet row.
        /// </summary>
        private const int MaxValidationDropdownItems = 50000;
        /// <summary>
        /// Cell cap for InsertBinaryControls, which adds one shape per cell; used both for
        /// normalization and for the size check.
        /// </summary>
        private const long MaxBinaryControlCells = 5000;
        /// <summary>
        /// Cell cap for validation targets, applied the same two ways as the control cap.
        /// </summary>
        private const long MaxValidationTargetCells = 200000;

        /// <summary>
        /// Callers treat a null result as "no usable cells" and own a non-null result, releasing it
        /// in their outer finally.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range NormalizeTargetRange(Microsoft.Office.Interop.Excel.Range target, long maxCells)
            => ExcelCommon.UsedVisibleRange(target, maxCells);

        /// <summary>
        /// Returns false for a null range, for more than maxCells cells (5001 against a cap of
        /// 5000), and whenever counting throws, so a counting error rejects the range instead of
        /// propagating.
        /// </summary>
        private static bool IsRangeWithinCellLimit(Microsoft.Office.Interop.Excel.Range range, long maxCells)
        {
            try
            {
                return range != null && RangeMetrics.GetRangeCellCount(range) <= maxCells;
            }
            catch (Exception ex)
            {
                LogHelper.Info("RangeEngineer CountLarge failed, reject range: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A null range or a null Rows/Columns collection yields 0, so the caller's loops simply
        /// run zero times.
        /// </summary>
        private static (long rows, long columns) GetRangeDimensions(Microsoft.Office.Interop.Excel.Range range)
        {
            Microsoft.Office.Interop.Excel.Range rows = range?.Rows;
            Microsoft.Office.Interop.Excel.Range columns = range?.Columns;
            return (rows == null ? 0L : ExcelRangeMetrics.GetDimensionCount(rows, "行数", long.MaxValue), columns == null ? 0L : ExcelRangeMetrics.GetDimensionCount(columns, "列数", long.MaxValue));
        }

        // 插入二元控件（复选框或单选按钮）
        // kind: 1 = CheckBox, 2 = OptionButton
        // linkCell: 如果为 true，设置控件的 LinkedCell 为单元格地址（若单元格有公式或文本，可能需要处理）
        public static void InsertBinaryControls(
            Microsoft.Office.Interop.Excel.Application app,
            Microsoft.Office.Interop.Excel.Range target,
            int kind,
            bool linkCell = false,
            string captionFromCellIfNotEmpty = null)
        {
            // Null inputs return silently, with no message box.
            if (app == null || target == null) return;
            // Set only when target has been replaced by the normalized range, so the outer finally
            // releases that reference and never the caller's original one.
            bool targetOwned = false;
            try
            {
                target = NormalizeTargetRange(target, MaxBinaryControlCells);
                targetOwned = target != null;
                if (target == null)
                {
                    System.Windows.Forms.MessageBox.Show("请选择包含已用单元格的有效区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!IsRangeWithinCellLimit(target, MaxBinaryControlCells))
                {
                    System.Windows.Forms.MessageBox.Show($"控件插入区域过大，请缩小到 {MaxBinaryControlCells} 个单元格以内后再执行。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Settings are saved before any change; the inner finally puts them back on both
                // success and exception.
                Microsoft.Office.Interop.Excel.XlCalculation oldCalc = app.Calculation;
                bool oldSU = app.ScreenUpdating;
                bool oldEE = app.EnableEvents;
                bool oldDA = app.DisplayAlerts;
                // The group box shape, created at most once per call by the form-control option
                // path and shared by every cell; its reference is released in the inner finally.
                Shape label = null;
                try
                {
                    app.ScreenUpdating = false;
                    app.EnableEvents = false;
                    app.DisplayAlerts = false;
                    app.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;

                    Microsoft.Office.Interop.Excel.Worksheet sheet = target.Worksheet;
                    Microsoft.Office.Interop.Excel.Range cellsRange = target.Cells;
                    (long rawRows, long rawColumns) = GetRangeDimensions(cellsRange);
                    int rows = (int)rawRows;
                    int columns = (int)rawColumns;

                    // Built from sheet index, top-left row and column and size, e.g. sheet 2, B3,
                    // 4x3 → "Group_2_3_2_4x3"; all ActiveX option buttons of one call share it, so
                    // they act as one group.
                    string groupName = $"Group_{sheet.Index}_{target.Row}_{target.Column}_{rows}x{columns}";
                    // True outside WPS; it is switched to false once an ActiveX creation fails,
                    // and every later cell then goes straight to form controls.
                    bool useActiveXOptionButtons = !MiravikInfo.IsWps();
                    // Group box bounds cover the whole target, rounded to whole points.
                    int groupLeft = (int)Math.Round((double)target.Left);
                    int groupTop = (int)Math.Round((double)target.Top);
                    int groupWidth = (int)Math.Round((double)target.Width);
                    int groupHeight = (int)Math.Round((double)target.Height);
                    // Walks the cells row by row with 1-based indices, as COM indexing requires.
                    for (int r = 1; r <= rows; r++)
                    {
                        for (int c = 1; c <= columns; c++)
                        {
                            Microsoft.Office.Interop.Excel.Range cellRange = (Microsoft.Office.Interop.Excel.Range)cellsRange[r, c];
                            double cLeft = (double)cellRange.Left;
                            double cTop = (double)cellRange.Top;
                            double cWidth = (double)cellRange.Width;
                            double cHeight = (double)cellRange.Height;

                            // controlSize is never below 18, so controlSizeInt always comes out as
                            // 18; width is cell width minus 4 but at least 18, e.g. a 64-point
                            // cell gives 60.
                            double controlWidth = Math.Max(18, cWidth - 4);
                            double controlSize = Math.Max(18, Math.Min(20, cHeight - 4));
                            int controlSizeInt = Math.Max(12, Math.Min(18, (int)Math.Round(controlSize)));
                            // COM 控件的宽度过小会被 Excel 内部调整，导致后续 LinkedCell 写入失败。
                            // 将控件宽度统一放大到 18 以上，保证 LinkedCell 能按预期工作。
                            int controlWidthInt = Math.Max(18, Math.Min((int)Math.Round(controlWidth), (int)Math.Round((double)cellRange.Width) - 4));
                            // Inset 4 points from the cell's left and centred vertically: top 30,
                            // height 15 → 30 + (15 − 18) / 2 = 28.5, which Math.Round turns into
                            // 28.
                            double left = cLeft + 4;
                            double top = cTop + ((cHeight - controlSizeInt) / 2.0);

                            // Any kind other than 1 takes the option-button branch.
                            if (kind == 1)
                            {
                                Shape s = sheet.Shapes.AddFormControl(Microsoft.Office.Interop.Excel.XlFormControl.xlCheckBox, (int)Math.Round(left), (int)Math.Round(top), controlWidthInt, controlSizeInt);
                                // xlMoveAndSize keeps each control tied to its cell when rows or
                                // columns are resized or moved.
                                s.Placement = XlPlacement.xlMoveAndSize;
                                s.TextFrame.Characters().Text = ""; // 清除表单控件默认文本，仅保留图形符号
                                // Named from the absolute sheet position, e.g. D7 → chk_R7_C4.
                                s.Name = $"chk_R{cellRange.Row}_C{cellRange.Column}";

                                if (linkCell)
                                {
                                    // A linking failure is logged and skipped, so one bad cell
                                    // does not stop the remaining cells.
                                    try { s.ControlFormat.LinkedCell = RangeEngineCom.GetSafeRangeAddress(cellRange); }
                                    catch (Exception ex) { LogHelper.Info($"RangeEngineer set checkbox linked cell failed, ignored: {ex.Message}"); }
                                }
                            }
                            else // kind == 2 表示单选
                            {
                                // WPS 的 ActiveX 按钮属性读写不稳定; 自动切换为窗体控件按钮。
                                if (useActiveXOptionButtons)
                                {
                                    try
                                    {
                                        if (MiravikInfo.IsWps())
                                        {
                                            useActiveXOptionButtons = false;
                                        }
                                        else
                                        {
                                            // Adds an MSForms option button at the computed cell
                                            // position.
                                            Microsoft.Office.Interop.Excel.OLEObjects oleObjects = (Microsoft.Office.Interop.Excel.OLEObjects)sheet.OLEObjects();
                                            Microsoft.Office.Interop.Excel.OLEObject olebj = oleObjects.Add(
                                                          ClassType: "Forms.OptionButton.1",
                                                          Link: false,
                                                          DisplayAsIcon: false,
                                                          Left: (int)Math.Round(left),
                                                          Top: (int)Math.Round(top),
                                                          Width: controlWidthInt,
                                                          Height: controlSizeInt
                                                 );
                                            olebj.Name = $"opt_R{cellRange.Row}_C{cellRange.Column}";
                                            olebj.Placement = Microsoft.Office.Interop.Excel.XlPlacement.xlMoveAndSize;
                                            // Object is late-bound, hence dynamic; if setting
                                            // these properties fails, the button stays on the
                                            // sheet and the error is only logged.
                                            dynamic optionButton = olebj.Object;
                                            try
                                            {
                                                optionButton.Caption = "";
                                                optionButton.GroupName = groupName;
                                                if (linkCell)
                                                {
                                                    string linkedCellSafe = RangeEngineCom.GetSafeRangeAddress(cellRange);
                                                    optionButton.LinkedCell = linkedCellSafe;
                                                }
                                            }
                                            catch (Exception ex) { LogHelper.Info($"RangeEngineer set checkbox linked cell failed, ignored: {ex.Message}"); }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed ActiveX creation moves this cell and all later
                                        // cells to form controls; this cell gets its form button
                                        // with afterActiveXFailure set.
                                        LogHelper.Info($"RangeEngineer ActiveX option button creation failed, fallback to form controls: {ex.Message}");
                                        useActiveXOptionButtons = false;
                                        InsertFormOptionButton(true);
                                    }
                                }
                                else
                                {
                                    InsertFormOptionButton(false);
                                }

                                // Local function that captures the current cell's geometry and the
                                // shared label; it creates the group box on first use and then
                                // adds one form option button, so every button of a call sits
                                // inside the same box.
                                void InsertFormOptionButton(bool afterActiveXFailure)
                                {
                                    // 创建一个表单控件“组合框(GroupBox)”作为容器，将单选按钮归入同一组
                                    if (label == null)
                                    {
                                        // Spans the whole target, so every button placed over a
                                        // cell lies inside the box.
                                        label = sheet.Shapes.AddFormControl(Microsoft.Office.Interop.Excel.XlFormControl.xlGroupBox, groupLeft, groupTop, groupWidth, groupHeight);
                                        label.TextFrame.Characters().Text = "";
                                        label.Placement = XlPlacement.xlMoveAndSize;
                                        // The flag only changes ordering: line weight 0.25 is set
                                        // before the box is hidden and the box is sent to back;
                                        // otherwise weight 0.01 is set afterwards. In both cases
                                        // line and fill end invisible and fully transparent.
                                        if (afterActiveXFailure)
                                        {
                                            label.Line.Weight = 0.25f;
                                            SetGroupBoxLineColor();
                                        }
                                        label.Line.Visible = MsoTriState.msoFalse;
                                        label.Fill.Visible = MsoTriState.msoFalse;
                                        label.Visible = MsoTriState.msoFalse;
                                        label.Line.Transparency = 1f;
                                        label.Fill.Transparency = 1f;
                                        if (afterActiveXFailure)
                                        {
                                            label.ZOrder(MsoZOrderCmd.msoSendToBack);
                                        }
                                        else
                                        {
                                            label.Line.Weight = 0.01f;
                                            SetGroupBoxLineColor();
                                        }
                                    }

                                    Shape s = sheet.Shapes.AddFormControl(Microsoft.Office.Interop.Excel.XlFormControl.xlOptionButton, (int)Math.Round(left), (int)Math.Round(top), controlWidthInt, controlSizeInt);
                                    s.Placement = XlPlacement.xlMoveAndSize;
                                    s.TextFrame.Characters().Text = ""; // 清除表单控件默认文本，仅保留图形符号
                                    s.Name = $"opt_R{cellRange.Row}_C{cellRange.Column}";

                                    if (linkCell)
                                    {
                                        try { s.ControlFormat.LinkedCell = RangeEngineCom.GetSafeRangeAddress(cellRange); }
                                        catch (Exception ex) { LogHelper.Info($"RangeEngineer set option linked cell failed, ignored: {ex.Message}"); }
                                    }
                                }

                                // Sets the box outline to white; errors are logged and ignored.
                                void SetGroupBoxLineColor()
                                {
                                    try
                                    {
                                        label.Line.ForeColor.RGB = (0xFFFFFF);
                                    }
                                    catch (Exception ex) { LogHelper.Info($"RangeEngineer set group box line color failed, ignored: {ex.Message}"); }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // Releases only the COM reference; the group box remains on the sheet.
                    if (label != null)
                    {
                        RangeEngineer.ReleaseComObject(label);
                    }
                    app.Calculation = oldCalc;
                    app.DisplayAlerts = oldDA;
                    app.EnableEvents = oldEE;
                    app.ScreenUpdating = oldSU;
                }
            }
            finally
            {
                // Releases only the normalized range obtained above.
                if (targetOwned && target != null)
                {
                    RangeEngineer.ReleaseComObject(target);
                }
            }
        }

        /// <summary>
        /// 应用数据验证（兼容 Excel 与 WPS）
        /// helperSheetName：辅助表名，默认是一个极不显眼的名字
        /// </summary>
        public static void ApplyValidationDropdown(
            Microsoft.Office.Interop.Excel.Application app,
            Microsoft.Office.Interop.Excel.Range target,
            string[] items,
            string helperSheetName = "_lists")
        {
            // Null or empty inputs return silently; later problems throw InvalidOperationException
            // instead of showing a message.
            if (app == null || target == null || items == null || items.Length == 0) return;
            bool targetOwned = false;
            try
            {
                target = NormalizeTargetRange(target, MaxValidationTargetCells);
                targetOwned = target != null;
                if (target == null)
                {
                    throw new InvalidOperationException("下拉菜单目标区域没有可处理的已用单元格。");
                }
                if (!IsRangeWithinCellLimit(target, MaxValidationTargetCells))
                {
                    throw new InvalidOperationException($"下拉菜单目标区域过大，请缩小到 {MaxValidationTargetCells} 个单元格以内。");
                }
                // Checked after both range checks, so an oversized target is reported first.
                if (items.Length > MaxValidationDropdownItems)
                {
                    throw new InvalidOperationException($"下拉列表项过多，请缩小到 {MaxValidationDropdownItems} 项以内。");
                }

                // Null items join as empty strings, e.g. {"A", null, "B"} → "A,,B".
                string joined = string.Join(",", items ?? Array.Empty<string>());
                // The inline list is used only when the joined text is at most 255 characters and
                // no item contains a comma; a comma inside an item would split it into two
                // entries, so both cases use a helper sheet.
                bool tooLong = joined.Length > 255;
                bool needHelper = tooLong || items.Any(s => s != null && s.Contains(","));

                string undoToken = null;
                bool undoStarted = false;
                XlCalculation oldCalc = app.Calculation;
                bool oldSU = app.ScreenUpdating;
                bool oldEE = app.EnableEvents;
                bool oldDA = app.DisplayAlerts;

                Worksheet targetWs = null;
                Workbook targetWb = null;
                Worksheet helper = null;
                Worksheet ownedHelper = null;
                Microsoft.Office.Interop.Excel.Range helperCell = null;
                try
                {
                    app.ScreenUpdating = false;
                    app.EnableEvents = false;
                    app.DisplayAlerts = false;
                    app.Calculation = Microsoft.Office.Interop.Excel.XlCalculation.xlCalculationManual;

                    targetWs = target.Worksheet;
                    targetWb = targetWs?.Parent as Workbook;
                    if (targetWb == null)
                    {
                        throw new InvalidOperationException("无法定位数据验证所在的工作簿");
                    }
                    if (needHelper)
                    {
                        // Looks only in the target's workbook, and only when a helper is needed;
                        // the result decides which undo snapshots are taken.
                        helper = FindWorksheetByName(targetWb, helperSheetName);
                    }

                    // The undo session starts before any change and captures the window view and
                    // the target's values.
                    undoToken = UnDoManager.Begin("IxmeZo");
                    UnDoManager.token = undoToken;
                    UnDoManager.SnapshotWindowView(undoToken, app);
                    UnDoManager.SnapshotRange(
                        undoToken,
                        targetWs.Name,
                        target,
                        UnDoOperationType.Value);
                    // A helper that still has to be created gets a worksheet-collection snapshot;
                    // an existing helper needs its names, workbook contents and a replacement
                    // copy, and failing the copy aborts.
                    if (needHelper && helper == null)
                    {
                        UnDoManager.SnapshotWorksheetCollection(undoToken, false);
                    }
                    else if (helper != null)
                    {
                        UnDoManager.SnapshotWorksheetNames(undoToken, helper);
                        UnDoManager.SnapshotWorkbookContents(undoToken, targetWb);
                        if (!UnDoManager.SnapshotWorksheetReplacements(undoToken, targetWb, new[] { helper }))
                        {
                            throw new InvalidOperationException("无法创建下拉列表辅助工作表的完整备份，操作已取消");
                        }
                    }
                    // Thrown before undoStarted is set, so the catch aborts the session instead of
                    // committing it.
                    if (!UnDoManager.CanRestoreExactly(undoToken, out string restoreReason))
                    {
                        throw new InvalidOperationException("无法创建数据验证的完整撤销快照：" + restoreReason);
                    }
                    // From here the sheet may change, so the catch commits a partial undo entry
                    // rather than aborting.
                    undoStarted = true;

                    // 先清除原有规则（不同 COM 层有时需要）
                    try { target.Validation.Delete(); }
                    catch (Exception ex) { LogHelper.Info($"RangeEngineer delete existing validation failed, continue apply new validation: {ex.Message}"); }
                    // 设定 Formula1
                    string formula1;

                    if (!needHelper)
                    {
                        // 直接使用逗号分隔的字符串（最短路径）
                        formula1 = joined; // Excel/WPS 支持直接 "A,B,C"
                    }
                    else
                    {
                        // 写入辅助列并构建 $A$1:$A$n 的引用
                        ownedHelper = helper == null ? GetOrCreateHiddenHelperSheet(app, helperSheetName) : null;
                        helper = helper ?? ownedHelper;

                        int colStart = 1;
                        // 尝试放在 A 列
                        var usedRange = helper.UsedRange;
                        Microsoft.Office.Interop.Excel.Range columnsCollection = null;
                        if (usedRange != null)
                        {
                            columnsCollection = usedRange.Columns;
                            colStart = usedRange.Column + columnsCollection.Count;
                        }
                        var helperColumns = helper.Columns;
                        // Throws once the next column would lie past the sheet's last column, so
                        // earlier lists are never overwritten.
                        if (colStart > helperColumns.Count)
                        {
                            throw new InvalidOperationException("下拉列表辅助表已无可用列，请清理历史下拉列表后重试。");
                        }

                        int count = items.Length;
                        // For 120 items in column 5 this gives "E1:E120", with invariant-culture
                        // digits.
                        string addr = $"{ExcelUtil.ColLetters(colStart)}1:{ExcelUtil.ColLetters(colStart)}{count.ToString(CultureInfo.InvariantCulture)}";
                        Microsoft.Office.Interop.Excel.Range r = helper.Range[addr];
                        helperCell = r;
                        // All items are written in one Value2 assignment through a count×1 array
                        // instead of one call per cell.
                        object[,] arr = new object[count, 1];
                        for (int i = 0; i < count; i++) arr[i, 0] = items[i];
                        r.Value2 = arr;

                        // 生成引用 Formula1：优先用绝对列字母 + 绝对行号，避免跨版本解析差异
                        string safeR = RangeEngineCom.GetSafeRangeAddress(r, false, true, "");
                        // Formula1 becomes "=" plus the address of the written block.
                        formula1 = "=" + safeR; // 直接传引用字符串
                    }

                    // 注意：不同版本的 Excel/WPS 对 ws.Validation 的可用成员略有差异，
                    // 用 Add + 常量 + 尽量少参数以获得最大兼容性
                    target.Validation.Add(
                        Type: XlDVType.xlValidateList,
                        AlertStyle: XlDVAlertStyle.xlValidAlertStop,
                        Operator: XlFormatConditionOperator.xlBetween,
                        Formula1: formula1
                    );

                    // 可选行为微调
                    target.Validation.IgnoreBlank = true;
                    // 仅列出（可折叠为 true）；这里保持显式显示下拉箭头
                    target.Validation.InCellDropdown = true;

                    // Set on both helper paths; very hidden keeps the sheet out of the Unhide
                    // dialog.
                    if (helper != null)
                    {
                        helper.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVeryHidden;
                    }

                    // Clearing the token keeps the catch from committing or aborting again if
                    // anything later throws.
                    UnDoManager.Commit(undoToken, "撤销 设置数据验证下拉列表 操作");
                    undoToken = null;
                }
                catch
                {
                    // Commits under a different label when changes may have happened and aborts
                    // when none did; the bare throw preserves the original exception.
                    if (!string.IsNullOrEmpty(undoToken))
                    {
                        if (undoStarted)
                            UnDoManager.Commit(undoToken, "撤销 未完成的设置数据验证下拉列表 操作");
                        else
                            UnDoManager.Abort(undoToken);
                        undoToken = null;
                    }
                    throw;
                }
                finally
                {
                    // Application settings are restored on both success and failure.
                    app.Calculation = oldCalc;
                    app.DisplayAlerts = oldDA;
                    app.EnableEvents = oldEE;
                    app.ScreenUpdating = oldSU;

                    // Releases the written block and the helper sheet this method obtained; a
                    // helper found by lookup is not released here.
                    if (helperCell != null)
                    {
                        RangeEngineer.ReleaseComObject(helperCell);
                    }
                    if (ownedHelper != null)
                    {
                        RangeEngineer.ReleaseComObject(ownedHelper);
                    }
                }
            }
            finally
            {
                if (targetOwned && target != null)
                {
                    RangeEngineer.ReleaseComObject(target);
                }
            }
        }

        /// <summary>
        /// Works on the application's active workbook: returns an existing sheet with that name, or
        /// adds one, renames it and makes it very hidden; throws if Add yields no Worksheet.
        /// </summary>
        private static Worksheet GetOrCreateHiddenHelperSheet(Microsoft.Office.Interop.Excel.Application app, string name)
        {
            Workbook wb = app.ActiveWorkbook;
            Worksheet ws = FindWorksheetByName(wb, name);
            if (ws != null) return ws;

            // 创建新表并隐藏
            Microsoft.Office.Interop.Excel.Worksheet ws2 =
                wb.Worksheets.Add(Count: 1,
                                  Type: Microsoft.Office.Interop.Excel.XlSheetType.xlWorksheet) as Worksheet;
            if (ws2 == null) throw new InvalidOperationException("无法创建辅助工作表。");
            ws2.Name = name;
            ws2.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVeryHidden;
            return ws2;
        }

        /// <summary>
        /// Scans 1-based with an ordinal case-insensitive compare, so "_LISTS" matches "_lists";
        /// the first match wins, and a null workbook or no match returns null.
        /// </summary>
        private static Worksheet FindWorksheetByName(Workbook workbook, string name)
        {
            Sheets sheets = workbook?.Worksheets;
            if (sheets == null) return null;

            int count = sheets.Count;
            for (int i = 1; i <= count; i++)
            {
                if (sheets[i] is Worksheet ws && string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase))
                    return ws;
            }

            return null;
        }
    }
}
