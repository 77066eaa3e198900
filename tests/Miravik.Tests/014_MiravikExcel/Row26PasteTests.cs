/*
 * Tests the enhanced paste pane that RFunction.CopyPasteValues opens. The pane is registered with
 * an in-memory task pane host, configured with messages sent through Rows61to82PaneTests.Post, and
 * then a real copy and paste is made in the worksheet. The first fact waits while the pane reworks
 * a values-only paste, then checks that the copied bold font is gone and that the value and the
 * source cell are unchanged. The second checks that a copy of several areas raises exactly one
 * warning. Each fact disposes its pane in finally, and the first also resets the settings it
 * changed.
 */
extern alias MiravikExcel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using MiravikExcel::Miravik.Excel.Controls;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.ExcelJobs
{
    /// <summary>IxmeZo job 26 (增强粘贴), run behind the licence gate: the pane from RF.CopyPasteValues reworks pastes made while it is open.</summary>
    [Collection("MiravikControls")]
    public class Row26PasteTests
    {
        /// <summary>
        /// A minimal ITaskPaneHost that keeps its panes in a list, so WindowTask can add, list and
        /// remove panes with no add-in host.
        /// </summary>
        private sealed class PaneHost : ITaskPaneHost
        {
            private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();
            /// <summary>
            /// Each call wraps the control in a new CustomTaskPane, records it and returns it.
            /// </summary>
            public CustomTaskPane AddTaskPane(UserControl control, string title) { var pane = new CustomTaskPane(control, title); _panes.Add(pane); return pane; }
            public void RemoveTaskPane(CustomTaskPane taskPane) => _panes.Remove(taskPane);
            public IEnumerable<CustomTaskPane> GetAllTaskPanes() => _panes;
        }

        /// <summary>
        /// Opens the pane in a fixed order: cancel copy mode, install the host, bind the
        /// dispatcher, and only then create the pane.
        /// </summary>
        private static Control OpenPane()
        {
            // Turning CutCopyMode off drops any copy a previous fact left marked in Excel.
            ControlsUi.App.CutCopyMode = false;
            // The host must be in place before CopyPasteValues creates the pane, because the pane
            // is added through it.
            WindowTask.TaskPaneHost = new PaneHost();
            Rows61to82PaneTests.BindDispatcherToThisThread();
            RFunction.CopyPasteValues();
            // Last picks the newest task with that name, which is the pane just opened.
            return WindowTask.tasks.Last(t => t.Name == "加强粘贴表格").Task.Control;
        }

        [Fact]
        public void Row26_CopyPaste_ValuesOnlyPasteDropsTheSourceFontStyle()
        {
            using (var ui = new ControlsUi())
            {
                // The manager narrows the paste target to the used range, so C1 holds an old value.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 12.5, null, "old" });
                ws.Range["A1"].Font.Bold = true;
                Control pane = OpenPane();
                try
                {
                    // Formulas become values and font style is not copied, while number format,
                    // borders and fill are still copied; the reply has to report success.
                    var reply = Rows61to82PaneTests.Post(pane, "UpdateSettings", new { formulaHandling = "ValuesOnly", copyCellFormat = true, copyNumberFormat = true, copyFontStyle = false, copyBorderStyle = true, copyFillColor = true });
                    Assert.True((bool)reply["success"], reply.ToString());

                    ws.Range["A1"].Select();
                    ws.Range["A1"].Copy();
                    ws.Range["C1"].Select();
                    ws.Paste();
                    // Straight after Paste, C1 is still bold, because Excel's own paste copied the
                    // font and the pane's rework has not run yet.
                    Assert.True((bool)ws.Range["C1"].Font.Bold);

                    // Polls for up to five seconds, calling DoEvents so that work queued on this
                    // thread can run.
                    var clock = Stopwatch.StartNew();
                    while ((bool)ws.Range["C1"].Font.Bold && clock.ElapsedMilliseconds < 5000) Application.DoEvents();
                    Assert.False((bool)ws.Range["C1"].Font.Bold);
                    Assert.Equal(12.5, ControlsUi.V(ws, "C1"));
                    // Only the target is reworked: the source A1 stays bold, and no message was
                    // shown.
                    Assert.True((bool)ws.Range["A1"].Font.Bold);
                    Assert.Empty(ui.Messages);
                }
                finally
                {
                    // Puts formula handling and font copying back before disposing, so later facts
                    // do not start with values-only settings.
                    Rows61to82PaneTests.Post(pane, "UpdateSettings", new { formulaHandling = "RelativeReference", copyFontStyle = true });
                    pane.Dispose();
                }
            }
        }

        [Fact]
        public void Row26_CopyPaste_WarnsOnceForASourceOfSeveralAreas()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 1.0 }, new object[] { 2.0 }, new object[] { 3.0 });
                Control pane = OpenPane();
                try
                {
                    // A1,A3 is one range made of two separate areas.
                    ws.Range["A1,A3"].Select();
                    ws.Range["A1,A3"].Copy();
                    ws.Range["C1"].Select();

                    // The warning already appears once C1 is selected, without any paste, and
                    // Single requires exactly one message.
                    Assert.Equal("加强粘贴表格只支持连续单元格区域，请重新选择连续区域后再复制。", ui.Messages.Single());
                }
                finally
                {
                    pane.Dispose();
                }
            }
        }
    }
}
