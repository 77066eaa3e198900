/*
 * Checks four Excel-facing helpers against the process's shared Excel application: a transpose
 * that brackets its write with the ExcelUndoBridge handlers, the step that copies options from the
 * ini file into Excel, the DataTable renderer in both orientations, and the column-letter
 * conversions. Tests that replace global state (the undo handlers, IniFunction.FileName) put it
 * back in a finally block, because the collection's tests share one process and later tests would
 * inherit it.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using Miravik.Common;
using Miravik.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.Controls
{
    /// <summary>Jobs 38, 39, 40: transpose through the undo bridge, Excel options, DataTable to sheet.</summary>
    [Collection("MiravikControls")]
    public class ExcelJobsTests
    {
        /// <summary>
        /// A1:B3 is three rows by two columns, so its transpose at D5 is two rows by three columns,
        /// D5:F6, and A3's 5.0 lands in F5. The begin handler must see exactly that target once,
        /// and the complete handler runs while the bridge still reports an open transaction.
        /// </summary>
        [Fact]
        public void TransposeRange_SnapshotsExactlyTheTargetThroughTheHostUndoBridge()
        {
            var snapshots = new List<string>();
            var completed = new List<string>();
            bool activeDuringWrite = false;
            // The returned token is what the complete handler receives, so "t1" links the two
            // calls.
            ExcelUndoBridge.BeginRangeUndoHandler = (range, description) =>
            {
                snapshots.Add(((Excel.Range)range).get_Address() + " " + description);
                return "t1";
            };
            ExcelUndoBridge.CompleteUndoHandler = (token, description, written) =>
            {
                activeDuringWrite = ExcelUndoBridge.IsUndoTransactionActive;
                completed.Add(token + " " + written);
            };
            try
            {
                using (var ui = new ControlsUi())
                {
                    Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0, 2.0 }, new object[] { 3.0, 4.0 }, new object[] { 5.0, 6.0 });
                    ws.Range["A1:B3"].Select();
                    // Queued before the call because the input box is modal; ControlsUi types "D5"
                    // into it when it appears.
                    ui.AnswerInputBox("D5");

                    Excel_BKHZ.TransposeRange();

                    Assert.Equal(new[] { "$D$5:$F$6 撤销 行列转置" }, snapshots);
                    Assert.Equal(new[] { "t1 True" }, completed);
                    Assert.True(activeDuringWrite);
                    Assert.False(ExcelUndoBridge.IsUndoTransactionActive);
                    Assert.Equal(5.0, ControlsUi.V(ws, "F5"));
                }
            }
            finally
            {
                // These handlers are static; left set, they would capture later undoable writes in
                // the process.
                ExcelUndoBridge.BeginRangeUndoHandler = null;
                ExcelUndoBridge.CompleteUndoHandler = null;
            }
        }

        [Fact]
        public void ExcelSettingApply_SetsTheOptionsSavedInTheIniFile()
        {
            string saved = IniFunction.FileName;
            string ini = Path.Combine(Path.GetTempPath(), "miravik-010-" + System.Guid.NewGuid().ToString("N") + ".ini");
            try
            {
                // Points the settings at a throwaway file, so ExcelSettingApply reads only the
                // five keys written below.
                IniFunction.FileName = ini;
                IniFunction.writeString("ChkSetUp", "chkShowZero", "False", ini);
                IniFunction.writeString("ChkSetUp", "chkSingleColorPrint", "True", ini);
                IniFunction.writeString("ChkSetUp", "chkAutoReCalculation", "False", ini);
                IniFunction.writeString("ChkSetUp", "chkCurrentPrecision", "True", ini);
                IniFunction.writeString("ChkSetUp", "chkEnterRightMove", "True", ini);
                Excel.Worksheet ws = ControlsUi.NewSheet();
                Excel.Application app = ControlsUi.App;

                ExcelCOM.ExcelSettingApply();

                Assert.False(app.ActiveWindow.DisplayZeros);
                Assert.True(ws.PageSetup.BlackAndWhite);
                Assert.Equal(Excel.XlCalculation.xlCalculationManual, app.Calculation);
                Assert.True(app.ActiveWorkbook.PrecisionAsDisplayed);
                Assert.Equal(Excel.XlDirection.xlToRight, app.MoveAfterReturnDirection);
                Assert.True(ExcelCOM.EnterRightMove);

                // The setters write straight through to the application, as the next two asserts
                // show.
                ExcelCOM.CalculationAutomatic = true;
                ExcelCOM.EnterRightMove = false;
                Assert.Equal(Excel.XlCalculation.xlCalculationAutomatic, app.Calculation);
                Assert.Equal(Excel.XlDirection.xlDown, app.MoveAfterReturnDirection);
            }
            finally
            {
                IniFunction.FileName = saved;
                File.Delete(ini);
            }
        }

        /// <summary>
        /// With true the table's rows run down the sheet from row 5, column 3 (C5 "甲-1", D6 4);
        /// with false each table row becomes a column from A1 (B1 is the second row's code, A2 the
        /// first row's quantity). No header is written, C1 stays empty because the table has two
        /// rows, and 4.0 displays as "4".
        /// </summary>
        [Fact]
        public void Rrender_WritesTheTableAsText_InEitherOrientation()
        {
            var dt = new DataTable();
            dt.Columns.Add("编码");
            dt.Columns.Add("数量", typeof(double));
            dt.Rows.Add("甲-1", 2.5);
            dt.Rows.Add("甲-2", 4.0);
            Excel.Worksheet ws = ControlsUi.NewSheet();

            ExcelDataRender.Rrender(ws, dt, 5, 3, true);
            ExcelDataRender.Rrender(ws, dt, 1, 1, false);

            Assert.Equal("甲-1", ControlsUi.V(ws, "C5"));
            Assert.Equal("4", (string)ws.Range["D6"].Text);
            Assert.Equal("甲-2", ControlsUi.V(ws, "B1"));
            Assert.Equal("2.5", (string)ws.Range["A2"].Text);
            Assert.Null(ControlsUi.V(ws, "C1"));
        }

        [Theory]
        [InlineData(1, "A")]
        [InlineData(26, "Z")]
        [InlineData(27, "AA")]
        public void ColumnLetters_RoundTrip(int number, string letters)
        {
            Assert.Equal(letters, ExcelDataRender.ToNumberSystem26(number));
            // Lowercase converts like uppercase, and a non-letter character such as the trailing
            // "1" makes the result 0.
            Assert.Equal(number, ExcelDataRender.System26ToNumber(letters.ToLowerInvariant()));
            Assert.Equal(0, ExcelDataRender.System26ToNumber(letters + "1"));
        }
    }
}
