/*
 * Ribbon callbacks that format worksheet numbers as mileage stations and open cost-calculation
 * task panes and forms. The three mileage buttons share one sequence. They take the visible used
 * part of the selection and ask for confirmation when it is large. They then open an undo
 * transaction, rewrite number formats or values area by area, and commit. On failure, the partial
 * work goes to CommitIncomplete and the error is logged and shown, and the finally block releases
 * the selection's COM reference. ApplyMileageNumberFormat reads each area in bulk through
 * GetAreaValue and asks GetMileageNumberFormat for a format code for each numeric, non-formula
 * cell. The other buttons build a user control and dock it on the right, or open a design-fee
 * form, each inside a shared click wrapper.
 */
using Miravik.Controls;
using MelraTec.Common;
using MelraTec.Component;
using MelraTec.Controls;
using Miravik.Excel.RangeEngine;
using EvvoTec.Properties;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace EvvoTec
{
    public partial class RibbonUI : IRibbonExtensibility
    {
        /// <summary>
        /// Applies a mileage-station number format to the selection, using a prefix taken from the
        /// clicked control's Tag; every step runs inside the HandleButtonClick wrapper.
        /// </summary>
        public void btnLCZH_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    Range selectionRange = null;
                    ExcelUndoTransaction formatterTransaction = null;
                    try
                    {
                        string v = control.Tag;
                        // A control without a Tag does nothing; this return only leaves the
                        // lambda, so the finally block still runs with a null range.
                        if (v is null)
                        {
                            return;
                        }

                        // The prefix is cut after the first underscore when the tag has both a '*'
                        // and any '_', and otherwise after the '*'; a tag with no '*' is used
                        // whole. For example, "LC*K" gives "K", while "LC_ZK*x" gives "ZK*x"
                        // because the cut is made at the underscore even though it comes before
                        // the star.
                        int index = v.IndexOf("*");
                        if (index >= 0)
                        {
                            if (v.Contains("_"))
                            {
                                v = v.Substring(v.IndexOf("_") + 1);
                            }
                            else
                            {
                                v = v.Substring(index + 1);
                            }
                        }

                        // When no range comes back from UsedVisibleRange, nothing is changed and
                        // no transaction is opened.
                        selectionRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(Globals.ThisAddIn.Application.Selection as Range);
                        if (selectionRange is object)
                        {
                            long cellCount = GetRangeCellCount(selectionRange, "里程桩号格式选区");
                            // Because of short-circuit evaluation, the row and column counts are
                            // only computed when the selection exceeds 100,000 cells; declining
                            // the prompt ends the click before any transaction exists.
                            if (cellCount > 100000L && !ConfirmLargeWorksheetOperation("里程桩号格式", cellCount, GetRangeDimensionCount(selectionRange, isRow: true, "里程桩号格式行数"), GetRangeDimensionCount(selectionRange, isRow: false, "里程桩号格式列数")))
                            {
                                return;
                            }

                            // The transaction is opened on the whole selection before any format
                            // is written. Clearing the variable right after Commit keeps the catch
                            // block from calling CommitIncomplete on a transaction that has
                            // already been committed.
                            formatterTransaction = ExcelUndoTransaction.BeginRange(selectionRange, "里程桩号格式");
                            ApplyMileageNumberFormat(selectionRange, v);
                            formatterTransaction.Commit();
                            formatterTransaction = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // If formatting fails partway, the formats already written are handed to
                        // CommitIncomplete instead of leaving the transaction open, and then the
                        // error is logged and shown to the user.
                        formatterTransaction?.CommitIncomplete();
                        ExceptionHandler.LogException(new ErrorInfo() { ErrorCode = "BtnLCZH", Message = ex.Message, StackTrace = ex.StackTrace ?? string.Empty, Module = "里程桩号" });
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        // Releasing in finally frees the COM reference on success, on an early
                        // return and after an error alike.
                        if (selectionRange is not null && Marshal.IsComObject(selectionRange))
                        {
                            ReleaseComObjectSafely(selectionRange);
                        }
                    }
                });
        }

        /// <summary>
        /// Walks each area of a possibly multi-area range and, for every numeric constant, sets the
        /// format code built by GetMileageNumberFormat. Text, empty and formula cells keep their
        /// format. A null code, such as for an odd-length value of eight or more digits, also
        /// leaves the cell unchanged. Two paths exist: a bulk path when a RangeReader can read the
        /// area's number formats, and a cell-by-cell path otherwise.
        /// </summary>
        private static void ApplyMileageNumberFormat(Range range, string type)
        {
            Areas areas = null;
            Range areaRange = null;
            Range cell = null;
            Worksheet worksheet = null;
            RangeReader reader = null;
            areas = range.Areas;
            worksheet = range.Worksheet;
            if (worksheet is not null)
            {
                // Without a worksheet there is no reader, and every area takes the slower per-cell
                // path below.
                reader = new RangeReader(worksheet);
            }

            // Areas is a one-based COM collection, so the loop runs from 1 through Count
            // inclusive.
            for (int r = 1, loopTo = areas.Count; r <= loopTo; r++)
            {
                areaRange = areas[r];
                if (areaRange is not null)
                {
                    int rowCount = Convert.ToInt32(GetRangeDimensionCount(areaRange, isRow: true, "里程桩号格式区域行数"));
                    int columnCount = Convert.ToInt32(GetRangeDimensionCount(areaRange, isRow: false, "里程桩号格式区域列数"));
                    // Values and formulas are fetched once per area as whole blocks, so reading
                    // costs two COM calls per area rather than two per cell.
                    object data = areaRange.Value2;
                    object formulas = areaRange.Formula;
                    // The existing formats are only read for a non-empty area with a reader; a
                    // null result sends the area to the per-cell fallback.
                    object[,] numberFormats = reader is not null && rowCount > 0 && columnCount > 0
                        ? (object[,])reader.ReadNumberFormats(areaRange)
                        : null;
                    if (numberFormats is not null)
                    {
                        // Tracks whether any cell got a new code, so an area with no numeric
                        // constants is not written back at all.
                        bool changed = false;
                        for (int row = 1; row <= rowCount; row++)
                        {
                            for (int column = 1; column <= columnCount; column++)
                            {
                                object value = GetAreaValue(data, rowCount, columnCount, row, column);
                                object formula = GetAreaValue(formulas, rowCount, columnCount, row, column);
                                if (Miravik.Common.FormatterHelper.IsNumeric(value) && !IsFormulaCell(formula))
                                {
                                    string formatCode = GetMileageNumberFormat(value, type);
                                    if (!string.IsNullOrEmpty(formatCode))
                                    {
                                        // The format array is indexed from zero here, while
                                        // GetAreaValue indexes the value and formula arrays from
                                        // one; the subtraction lines the two up for the same cell.
                                        numberFormats[row - 1, column - 1] = formatCode;
                                        changed = true;
                                    }
                                }
                            }
                        }

                        if (changed)
                        {
                            // One assignment writes the whole array back, so untouched cells
                            // receive the formats read earlier and only the changed entries
                            // differ.
                            areaRange.NumberFormat = numberFormats;
                        }
                    }
                    else
                    {
                        // Fallback path: the same test and format code as above, but each
                        // qualifying cell is fetched and given its format through its own COM
                        // call.
                        for (int row = 1; row <= rowCount; row++)
                        {
                            for (int column = 1; column <= columnCount; column++)
                            {
                                object value = GetAreaValue(data, rowCount, columnCount, row, column);
                                object formula = GetAreaValue(formulas, rowCount, columnCount, row, column);
                                if (Miravik.Common.FormatterHelper.IsNumeric(value) && !IsFormulaCell(formula))
                                {
                                    string formatCode = GetMileageNumberFormat(value, type);
                                    if (!string.IsNullOrEmpty(formatCode))
                                    {
                                        cell = areaRange.Cells[row, column] as Range;
                                        if (cell is not null)
                                        {
                                            cell.NumberFormat = formatCode;
                                            cell = null;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The area reference is dropped before the next iteration so it is not carried
                    // over to the next area.
                    areaRange = null;
                }
            }
        }

        /// <summary>
        /// Maps a one-based cell position to its value in the block read from an area. A
        /// single-cell area returns its scalar Value2 directly, because Excel gives a lone value
        /// rather than an array in that case. A multi-cell area is indexed one-based as Excel
        /// returns it, and anything that is not a two-dimensional array yields null.
        /// </summary>
        private static object GetAreaValue(object data, int rowCount, int columnCount, int row, int column)
        {
            if (rowCount == 1 && columnCount == 1)
            {
                return data;
            }

            return data is object[,] array ? array[row, column] : null;
        }

        /// <summary>
        /// A cell counts as a formula when its Formula text starts with '=', so formula cells are
        /// skipped even when their result is numeric.
        /// </summary>
        private static bool IsFormulaCell(object formula)
        {
            return formula is string text && text.StartsWith("=", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds an Excel number format that shows a number as prefix, kilometres, '+', metres.
        /// The digit count comes from the value's string length, and the number decides the branch.
        /// It returns null for integers of eight or more digits with an odd length, and callers
        /// skip null or empty codes.
        /// </summary>
        private static string GetMileageNumberFormat(object value, string type)
        {
            int length = Convert.ToString(value).Length;
            double number = Convert.ToDouble(value);
            if (number < 1000d)
            {
                // Any value below 1000, negatives included, uses a fixed code with four digit
                // places: with prefix K, 523 shows as K0+523.
                return "\"" + type + "\"0\"+\"000";
            }

            // The value is whole when rounding to zero decimals leaves it unchanged; such values
            // use only '#' placeholders before and after the '+'.
            if (number.Equals(Math.Round(number, 0)))
            {
                if (length < 8)
                {
                    // For whole values of four to seven digits, the kilometre part gets length
                    // minus three '#' places: 12345 has length 5, giving "K"##"+"### and showing
                    // K12+345.
                    return "\"" + type + "\"" + new string('#', length - 3) + "\"+\"###";
                }

                // Eight or more digits are read as two stations joined by '～', each half taking
                // length/2 - 3 '#' places. For example, 12345678 has length 8, giving one '#' per
                // half and showing K1+234～K5+678. An odd length such as 9 has a nonzero IEEE
                // remainder and gets null.
                return Math.IEEERemainder(length, 2d).Equals(0d)
                    ? "\"" + type + "\"" + new string('#', length / 2 - 3) + "\"+\"###\"～\"\"" + type + "\"" + new string('#', length / 2 - 3) + "\"+\"###"
                    : null;
            }

            // A non-whole value's length includes the decimal point and decimals, and four '#'
            // places after the point show at most four decimals. For example, 12345.5 has length
            // 7, gets four '#' before the '+' and shows K12+345.5.
            return "\"" + type + "\"" + new string('#', length - 3) + "\"+\"###.####";
        }

        /// <summary>
        /// Same flow as the Tag-based button, except that the prefix is typed by the user and the
        /// large-selection limit is MaxLegacyReportFormatterCells.
        /// </summary>
        public void btnLCZH_Other_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    ExcelUndoTransaction formatterTransaction = null;
                    Range selectionRange = null;
                    try
                    {
                        var app = Globals.ThisAddIn.Application;
                        selectionRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(app.Selection as Range);
                        if (selectionRange is null)
                        {
                            return;
                        }

                        long cellCount = GetRangeCellCount(selectionRange, "自定义里程桩号选区");
                        // The size confirmation comes before the prefix prompt, so declining it
                        // never shows the input box.
                        if (cellCount > MaxLegacyReportFormatterCells && !ConfirmLargeWorksheetOperation("自定义里程桩号", cellCount, GetRangeDimensionCount(selectionRange, isRow: true, "自定义里程桩号行数"), GetRangeDimensionCount(selectionRange, isRow: false, "自定义里程桩号列数")))
                        {
                            return;
                        }

                        // 获取用户输入
                        object type = app.InputBox("请输入里程桩号前缀，例如 K、ZK、YK：", Miravik.Common.MiravikInfo.ProductName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, 2);

                        // 校验：取消 / 非法 / 空字符串
                        if (type is bool && (bool)type == false)
                        {
                            // With type 2 Excel's InputBox returns text, and a cancel comes back
                            // as the boolean false, which ends the click here.
                            return;
                        }

                        // Surrounding spaces are trimmed, so an answer made only of spaces ends
                        // the click like an empty one. The trimmed text is placed between quotes
                        // in the format code as the prefix.
                        string typeStr = Convert.ToString(type)?.Trim();
                        if (string.IsNullOrEmpty(typeStr))
                        {
                            return;
                        }

                        // The transaction is only opened after the prompt has been accepted, so a
                        // cancelled prompt leaves nothing to commit or undo.
                        formatterTransaction = ExcelUndoTransaction.BeginRange(selectionRange, "自定义里程桩号格式");
                        ApplyMileageNumberFormat(selectionRange, typeStr);
                        formatterTransaction.Commit();
                        formatterTransaction = null;
                    }
                    catch (Exception ex)
                    {
                        formatterTransaction?.CommitIncomplete();
                        // Cleared after CommitIncomplete as well, so the transaction is not
                        // handled twice.
                        formatterTransaction = null;
                        ExceptionHandler.LogException(new ErrorInfo() { ErrorCode = "BtnLCZHOther", Message = ex.Message, StackTrace = ex.StackTrace ?? string.Empty, Module = "里程桩号" });
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        if (selectionRange is not null && Marshal.IsComObject(selectionRange))
                        {
                            ReleaseComObjectSafely(selectionRange);
                        }
                    }
                });
        }

        /// <summary>
        /// Replaces each cell in the selection with the text it currently displays, under one undo
        /// transaction; selections above 50,000 cells need confirmation first.
        /// </summary>
        public void btnLCZHCustomStyleToText_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    ExcelUndoTransaction formatterTransaction = null;
                    Range selectionRange = null;
                    try
                    {
                        selectionRange = Miravik.Mix.Common.ExcelCommon.UsedVisibleRange(Globals.ThisAddIn.Application.Selection as Range);
                        if (selectionRange is object)
                        {
                            long cellCount = GetRangeCellCount(selectionRange, "里程桩号文本转值选区");
                            if (cellCount > 50000L && !ConfirmLargeWorksheetOperation("里程桩号文本转值", cellCount, GetRangeDimensionCount(selectionRange, isRow: true, "里程桩号文本转值行数"), GetRangeDimensionCount(selectionRange, isRow: false, "里程桩号文本转值列数")))
                            {
                                return;
                            }

                            formatterTransaction = ExcelUndoTransaction.BeginRange(selectionRange, "里程桩显示文本转值");
                            // Runs only after the transaction exists, so a failure partway through
                            // can still be handed to CommitIncomplete in the catch block.
                            ConvertRangeDisplayTextToValues(selectionRange);
                            formatterTransaction.Commit();
                            formatterTransaction = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        formatterTransaction?.CommitIncomplete();
                        ExceptionHandler.LogException(new ErrorInfo() { ErrorCode = "BtnLCZHFormat", Message = ex.Message, StackTrace = ex.StackTrace ?? string.Empty, Module = "里程桩号" });
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        if (selectionRange is not null && Marshal.IsComObject(selectionRange))
                        {
                            ReleaseComObjectSafely(selectionRange);
                        }
                    }
                });
        }

        /// <summary>
        /// Copies each area's displayed text into a new array and writes it back as the area's
        /// values. Each cell's Text is read through its own COM call, and the write is one call per
        /// area. Excel's Text returns what the cell shows under its current format and column
        /// width, so the written strings match the display, mileage formats included.
        /// </summary>
        private static void ConvertRangeDisplayTextToValues(Range range)
        {
            Areas areas = null;
            Range areaRange = null;
            Range cell = null;
            areas = range.Areas;
            for (int r = 1, loopTo = areas.Count; r <= loopTo; r++)
            {
                areaRange = areas[r];
                if (areaRange is not null)
                {
                    int rowCount = Convert.ToInt32(GetRangeDimensionCount(areaRange, isRow: true, "里程桩号文本转值区域行数"));
                    int columnCount = Convert.ToInt32(GetRangeDimensionCount(areaRange, isRow: false, "里程桩号文本转值区域列数"));
                    // The array is zero-based and sized to the area, matching the single block
                    // write after the loops.
                    object[,] texts = new object[rowCount, columnCount];
                    for (int row = 1; row <= rowCount; row++)
                    {
                        for (int column = 1; column <= columnCount; column++)
                        {
                            cell = areaRange.Cells[row, column] as Range;
                            // A cell that does not come back as a Range contributes an empty
                            // string, so the array has no null slots.
                            texts[row - 1, column - 1] = cell is null ? string.Empty : cell.Text;
                            if (cell is not null)
                            {
                                cell = null;
                            }
                        }
                    }

                    // This write replaces every cell in the area with text, including formula
                    // cells, which lose their formulas and keep only what they showed.
                    areaRange.Value = texts;
                    areaRange = null;
                }
            }
        }

        public void btnHighwaySchemeCost_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    // Opens the scheme cost window inside the shared click wrapper, so any error
                    // is handled there.
                    HighwaySchemeCost.Show();
                });
        }

        public void btnHighwayMaterialPriceLinks_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    // Each task-pane button builds its user control first; when the factory
                    // returns null, no pane is shown. The lambda given to WindowTask.Show only
                    // returns the control that was already built.
                    var userControl = CostWebPageHelper.HighwayMaterialPriceLinks();
                    if (userControl is not null)
                    {
                        Miravik.Mix.Common.WindowTask.Show("公路材料信息价", () => userControl, Miravik.Model.TaskPaneSizeType.MaxPlus, MsoCTPDockPosition.msoCTPDockPositionRight);
                    }
                });
        }

        public void btnHighwayDEMaterial_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    // Same task-pane pattern as above, with a different factory and title.
                    var userControl = HighwayDEMaterial.HighwayDEMaterialView();
                    if (userControl is not null)
                    {
                        Miravik.Mix.Common.WindowTask.Show("公路定额材料查询", () => userControl, Miravik.Model.TaskPaneSizeType.MaxPlus, MsoCTPDockPosition.msoCTPDockPositionRight);
                    }
                });
        }

        public void btnRailwayMaterialBasePrice_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    var userControl = RailwayMaterialBasePrice.RailwayMaterialBasePriceView();
                    if (userControl is not null)
                    {
                        Miravik.Mix.Common.WindowTask.Show("铁路工程材料基期价格查询", () => userControl, Miravik.Model.TaskPaneSizeType.MaxPlus, MsoCTPDockPosition.msoCTPDockPositionRight);
                    }
                });
        }

        public void btnHighwayDEMachine_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    var userControl = HighwayDEMachine.HighwayDEMachineView();
                    if (userControl is not null)
                    {
                        Miravik.Mix.Common.WindowTask.Show("公路定额机械台班数据查询", () => userControl, Miravik.Model.TaskPaneSizeType.MaxPlus, MsoCTPDockPosition.msoCTPDockPositionRight);
                    }
                });
        }

        public void btnHighwayDEPavementMaterialData_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    var userControl = CostWebPageHelper.HighwayDEPavementMaterialData();
                    if (userControl is not null)
                    {
                        Miravik.Mix.Common.WindowTask.Show("公路定额路面材料数据查询", () => userControl, Miravik.Model.TaskPaneSizeType.MaxPlus, MsoCTPDockPosition.msoCTPDockPositionRight);
                    }
                });
        }

        public void btnHighwayDEMortarConcreteMix_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    var userControl = CostWebPageHelper.HighwayDEMortarConcreteMixData();
                    if (userControl is not null)
                    {
                        Miravik.Mix.Common.WindowTask.Show("公路砂浆混凝土配合比查询", () => userControl, Miravik.Model.TaskPaneSizeType.MaxPlus, MsoCTPDockPosition.msoCTPDockPositionRight);
                    }
                });
        }

        public void btnConcreteMixLookup_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
                {
                    // The pane gets a getter and a setter for its JSON config, which is kept in
                    // the add-in's user settings rather than held by the pane.
                    var userControl = ConcreteMixLookup.CreateTaskPane(
                        () => Settings.Default.ConcreteMixLookupConfig,
                        (json) =>
                        {
                            // The previous config is kept so that, if Save throws, the in-memory
                            // setting goes back to its old value and the exception still reaches
                            // the caller through the rethrow.
                            string previousConfig = Settings.Default.ConcreteMixLookupConfig;
                            Settings.Default.ConcreteMixLookupConfig = json;
                            try
                            {
                                Settings.Default.Save();
                            }
                            catch
                            {
                                Settings.Default.ConcreteMixLookupConfig = previousConfig;
                                throw;
                            }
                        });
                    if (userControl is not null)
                    {
                        // This pane and the ones below use the Max size, while the lookup panes
                        // above use MaxPlus.
                        Miravik.Mix.Common.WindowTask.Show("混凝土配合比查询", () => userControl, Miravik.Model.TaskPaneSizeType.Max, MsoCTPDockPosition.msoCTPDockPositionRight);
                    }
                });
        }

        public void btnSelfGeneratedPowerPrice_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Same task-pane pattern; the factory takes no arguments.
                var userControl = SelfGeneratedPowerPrice.CreateTaskPane();
                if (userControl is not null)
                {
                    Miravik.Mix.Common.WindowTask.Show("自发电单价", () => userControl, Miravik.Model.TaskPaneSizeType.Max, MsoCTPDockPosition.msoCTPDockPositionRight);
                }
            });
        }

        public void btnProgressiveRateCalculation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // The control's Id picks both the rate table code and the pane title, so several
                // ribbon buttons can share this one callback; the null-conditional passes null
                // when no control is given.
                string standardCode = GetProgressiveRateTableCode(control?.Id);
                string title = GetProgressiveRateWindowTitle(control?.Id);
                var userControl = ProgressiveRateCalculation.CreateTaskPane(standardCode);
                if (userControl is not null)
                {
                    Miravik.Mix.Common.WindowTask.Show(title, () => userControl, Miravik.Model.TaskPaneSizeType.Max, MsoCTPDockPosition.msoCTPDockPositionRight);
                }
            });
        }

        public void btnChargeStandardCalculation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Like the progressive-rate button, one callback serves several controls: the Id
                // selects the standard code and title, and the config is stored in user settings.
                string standardCode = ChargeStandardCalculation.GetStandardCode(control?.Id);
                string title = ChargeStandardCalculation.GetWindowTitle(control?.Id);
                var userControl = ChargeStandardCalculation.CreateTaskPane(
                    standardCode,
                    () => Settings.Default.ChargeStandardConfig,
                    (value) =>
                    {
                        // Same rollback as the concrete-mix setter: the old value is restored if
                        // Save fails, and the error is rethrown.
                        string previousConfig = Settings.Default.ChargeStandardConfig;
                        Settings.Default.ChargeStandardConfig = value;
                        try
                        {
                            Settings.Default.Save();
                        }
                        catch
                        {
                            Settings.Default.ChargeStandardConfig = previousConfig;
                            throw;
                        }
                    });
                if (userControl is not null)
                {
                    Miravik.Mix.Common.WindowTask.Show(title, () => userControl, Miravik.Model.TaskPaneSizeType.Max, MsoCTPDockPosition.msoCTPDockPositionRight);
                }
            });
        }

        public void btnHainanMaintenancePreliminaryWorkFeeCalculation_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                // Same task-pane pattern; the factory takes no arguments.
                var userControl = HainanMaintenancePreliminaryWorkFee.CreateTaskPane();
                if (userControl is not null)
                {
                    Miravik.Mix.Common.WindowTask.Show("海南省养护工程前期工作费计算", () => userControl, Miravik.Model.TaskPaneSizeType.Max, MsoCTPDockPosition.msoCTPDockPositionRight);
                }
            });
        }

        /// <summary>
        /// The 2002 design-fee buttons go through HandleSurveyDesignFee2002ButtonClick rather than
        /// HandleButtonClick; this button calls ShowForm with no key.
        /// </summary>
        public void btnHighwaySurveyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm();
                });
        }

        public void btnHighwayRoadDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    // From here on, each button differs only in the key passed to ShowForm, which
                    // chooses the fee category the form opens with.
                    SurveyDesignFeeCalculation.ShowForm("HighwayRoadDesign");
                });
        }

        public void btnHighwayBridgeDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("HighwayBridgeDesign");
                });
        }

        public void btnHighwayTunnelDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("HighwayTunnelDesign");
                });
        }

        public void btnHighwayInterchangeDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("HighwayInterchangeDesign");
                });
        }

        public void btnHighwayTrafficEngineeringDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("HighwayTrafficEngineeringDesign");
                });
        }

        public void btnMiningSurveyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    // Same wrapper and ShowForm call; only the key differs.
                    SurveyDesignFeeCalculation.ShowForm("MiningDesign");
                });
        }

        public void btnUndergroundMiningDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("UndergroundMiningDesign");
                });
        }

        public void btnOpenPitMiningDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("OpenPitMiningDesign");
                });
        }

        public void btnBeneficiationDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("BeneficiationDesign");
                });
        }

        public void btnCoalMineDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("CoalMineDesign");
                });
        }

        public void btnCoalOpenPitDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("CoalOpenPitDesign");
                });
        }

        public void btnCoalPreparationDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("CoalPreparationDesign");
                });
        }

        public void btnProcessingSmeltingSurveyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    // Same wrapper and ShowForm call; only the key differs.
                    SurveyDesignFeeCalculation.ShowForm("ProcessingSmeltingDesign");
                });
        }

        public void btnMechanicalColdProcessingDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("MechanicalColdProcessingDesign");
                });
        }

        public void btnShipWaterEngineeringDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("ShipWaterEngineeringDesign");
                });
        }

        public void btnSmeltingHotProcessingDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("SmeltingHotProcessingDesign");
                });
        }

        public void btnNuclearProcessingDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("NuclearProcessingDesign");
                });
        }

        public void btnPetrochemicalSurveyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("PetrochemicalDesign");
                });
        }

        public void btnPetrochemicalGeneralDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("PetrochemicalGeneralDesign");
                });
        }

        public void btnNuclearChemicalDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("NuclearChemicalDesign");
                });
        }

        public void btnWaterPowerSurveyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    // Same wrapper and ShowForm call; only the key differs.
                    SurveyDesignFeeCalculation.ShowForm("WaterPowerDesign");
                });
        }

        public void btnHydropowerReservoirDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("HydropowerReservoirDesign");
                });
        }

        public void btnWindOtherWaterDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("WindOtherWaterDesign");
                });
        }

        public void btnThermalPowerDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("ThermalPowerDesign");
                });
        }

        public void btnNuclearPowerDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("NuclearPowerDesign");
                });
        }

        public void btnNuclearConventionalIslandDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("NuclearConventionalIslandDesign");
                });
        }

        public void btnNuclearEnergyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("NuclearEnergyDesign");
                });
        }

        public void btnGeotechnicalDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    SurveyDesignFeeCalculation.ShowForm("GeotechnicalDesign");
                });
        }

        public void btnTransportationSurveyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () =>
                {
                    // The last fee button follows the same pattern: the shared 2002 wrapper and a
                    // single key passed to ShowForm.
                    SurveyDesignFeeCalculation.ShowForm("TransportationDesign");
                });
        }
    }
}
