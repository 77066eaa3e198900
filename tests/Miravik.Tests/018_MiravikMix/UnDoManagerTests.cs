using System.Collections.Generic;
using Miravik.Common;
using Miravik.Controls.Excel;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.Mix
{
    /// <summary>撤销快照：改动后撤销恢复值、公式与格式；放弃；插入/删除行；单元格差异。</summary>
    [Collection("MiravikControls")]
    public class UnDoManagerTests : System.IDisposable
    {
        // The undo notices close themselves after two seconds; the dialogs of later tests must not meet them.
        public void Dispose()
        {
            foreach (System.Windows.Forms.Form form in System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<System.Windows.Forms.Form>(System.Windows.Forms.Application.OpenForms)))
                if (form.GetType().Name == "NoticeForm") form.Close();
        }

        private static Excel.Worksheet NewSheet(out Excel.Application app)
        {
            app = new Excel.Application();
            Excel.Workbook wb = app.Workbooks.Add();
            return (Excel.Worksheet)wb.Worksheets[1];
        }

        private static object V(Excel.Worksheet ws, string address) => ws.Range[address].Value2;

        [Fact]
        public void UndoRestoresValuesFormulasAndFormatsOfTheSnapshottedRange()
        {
            Excel.Worksheet ws = NewSheet(out Excel.Application app);
            ws.Range["A1"].Value2 = 1.0;
            ws.Range["A2"].Formula = "=A1*2";
            ws.Range["B1"].NumberFormat = "0.00";
            ws.Range["B1"].Value2 = 3.5;
            ws.Range["B2"].Value2 = "文本";
            ws.Range["B2"].Font.Bold = true;
            ws.Range["B2"].Interior.Color = 255.0;
            ws.Range["A1:B1"].Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle = Excel.XlLineStyle.xlContinuous;
            ws.Range["C1"].NumberFormat = "@";
            ws.Range["C1"].Value2 = "00123";
            ws.Range["C1"].NumberFormat = "General";

            string token = UnDoManager.Begin("IxmeZo");
            UnDoManager.SnapshotWindowView(token, app);
            UnDoManager.SnapshotRange(token, ws.Name, ws.Range["A1:D4"]);
            Assert.True(UnDoManager.CanRestoreExactly(token, out string reason), reason);

            ws.Range["A1:D4"].Value2 = 9.0;
            ws.Range["A1:D4"].NumberFormat = "0%";
            ws.Range["A1:D4"].Font.Bold = false;
            ws.Range["A1:D4"].Interior.Color = 65280.0;
            ws.Range["A1:D4"].Borders.LineStyle = Excel.XlLineStyle.xlLineStyleNone;
            ws.Range["A3:B3"].Merge();
            UnDoManager.Commit(token, "撤销 测试 操作");
            Assert.True(UnDoManager.IsOperationCommitted(token, ws.Parent as Excel.Workbook));

            Assert.True(UnDoManager.UnDo("IxmeZo", app));

            Assert.Equal(1.0, V(ws, "A1"));
            Assert.Equal("=A1*2", (string)ws.Range["A2"].Formula);
            Assert.Equal(3.5, V(ws, "B1"));
            Assert.Equal("0.00", (string)ws.Range["B1"].NumberFormat);
            Assert.Equal("General", (string)ws.Range["A1"].NumberFormat);
            Assert.Equal("文本", V(ws, "B2"));
            Assert.True((bool)ws.Range["B2"].Font.Bold);
            Assert.Equal(255.0, (double)ws.Range["B2"].Interior.Color);
            Assert.Equal((int)Excel.XlPattern.xlPatternNone, (int)ws.Range["A1"].Interior.Pattern);
            Assert.Equal((int)Excel.XlLineStyle.xlContinuous, (int)ws.Range["A1:B1"].Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle);
            Assert.Equal((int)Excel.XlLineStyle.xlLineStyleNone, (int)ws.Range["A2"].Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle);
            Assert.Equal("00123", V(ws, "C1"));
            Assert.Equal("General", (string)ws.Range["C1"].NumberFormat);
            Assert.Null(V(ws, "D4"));
            Assert.False((bool)ws.Range["A3:B3"].MergeCells);
            Assert.False(UnDoManager.IsOperationCommitted(token, ws.Parent as Excel.Workbook));
        }

        [Fact]
        public void AbortDropsTheTransactionWithoutRegisteringAnUndo()
        {
            Excel.Worksheet ws = NewSheet(out Excel.Application app);
            ws.Range["A1"].Value2 = "原值";
            string token = UnDoManager.Begin("IxmeZo");
            UnDoManager.token = token;
            UnDoManager.SnapshotRangeLite(token, ws.Name, ws.Range["A1"], UnDoOperationType.Value, null, false, false);
            ws.Range["A1"].Value2 = "新值";

            UnDoManager.Abort(token);

            Assert.Null(UnDoManager.token);
            Assert.False(UnDoManager.IsOperationCommitted(token, null));
            Assert.False(UnDoManager.CanRestoreExactly(token, out string reason));
            Assert.Equal("撤销事务不存在或已结束", reason);
            Assert.Equal("新值", V(ws, "A1"));
        }

        [Fact]
        public void UndoOfInsertedRowsDeletesThemAndRestoresTheCellsWrittenAfterwards()
        {
            Excel.Worksheet ws = NewSheet(out Excel.Application app);
            ws.Range["A1"].Value2 = "上";
            ws.Range["A2"].Value2 = "下";
            string token = UnDoManager.Begin("IxmeZo");
            UnDoManager.SnapshotWindowView(token, app);
            UnDoManager.SnapshotStructure(token, ws.Name, isRow: true, startIndex: 2, count: 2, isInsert: true);
            ws.Range["2:3"].Insert(Excel.XlInsertShiftDirection.xlShiftDown);
            UnDoManager.SnapshotRange(token, ws.Name, ws.Range["A2:A3"]);
            ws.Range["A2:A3"].Value2 = "新行";
            UnDoManager.Commit(token, "撤销 插入行 操作");

            Assert.True(UnDoManager.UnDo("IxmeZo", app));

            Assert.Equal("上", V(ws, "A1"));
            Assert.Equal("下", V(ws, "A2"));
            Assert.Null(V(ws, "A3"));
        }

        [Fact]
        public void DeletingRowsWithContentNeedsARangeSnapshotFirstAndUndoPutsThemBack()
        {
            Excel.Worksheet ws = NewSheet(out Excel.Application app);
            ws.Range["A1:B3"].Value2 = new object[,] { { "r1", 1.0 }, { "r2", 2.0 }, { "r3", 3.0 } };

            string bare = UnDoManager.Begin("IxmeZo");
            UnDoManager.SnapshotWindowView(bare, app);
            UnDoManager.SnapshotStructure(bare, ws.Name, true, 2, 1, false);
            Assert.False(UnDoManager.CanRestoreExactly(bare, out string reason));
            Assert.Contains("没有先记录区域快照", reason);
            UnDoManager.Abort(bare);

            string token = UnDoManager.Begin("IxmeZo");
            UnDoManager.SnapshotRange(token, ws.Name, ws.Range["A2:B2"]);
            UnDoManager.SnapshotStructure(token, ws.Name, true, 2, 1, false);
            Assert.True(UnDoManager.CanRestoreExactly(token, out reason), reason);
            ws.Range["2:2"].Delete(Excel.XlDeleteShiftDirection.xlShiftUp);
            Assert.Equal("r3", V(ws, "A2"));
            UnDoManager.Commit(token, "撤销 删除行 操作");

            Assert.True(UnDoManager.UnDo("IxmeZo", app));

            Assert.Equal("r2", V(ws, "A2"));
            Assert.Equal(2.0, V(ws, "B2"));
            Assert.Equal("r3", V(ws, "A3"));
        }

        [Fact]
        public void UnDoPackDiffRestoresOldValuesAndFormulasOfTheCurrentTransaction()
        {
            Excel.Worksheet ws = NewSheet(out Excel.Application app);
            ws.Range["A1"].Value2 = "a b";
            ws.Range["A2"].Formula = "=1+1";
            UnDoManager.token = UnDoManager.Begin("IxmeZo");
            UnDoManager.SnapshotWindowView(UnDoManager.token, app);
            UnDoPack.SnapshotDiff(ws.Name, new List<UnDoDiffEntry>
            {
                new UnDoDiffEntry(1, 1, "a b", null, null),
                new UnDoDiffEntry(r: 2, c: 1, oldValue: 2.0, oldFormula: "=1+1")
            });
            ws.Range["A1"].Value2 = "ab";
            ws.Range["A2"].Value2 = 2.0;
            UnDoPack.Commit("撤销 清理 操作");
            Assert.Null(UnDoManager.token);

            Assert.True(UnDoManager.UnDo("IxmeZo", app));

            Assert.Equal("a b", V(ws, "A1"));
            Assert.Equal("=1+1", (string)ws.Range["A2"].Formula);
        }
    }

    /// <summary>
    /// 公共库（010）经 ExcelUndoBridge 写入时，PrepareNativeUndoBridge 接上的处理程序把快照放进同一撤销栈。
    /// 与 010 的测试同在一个不并行的集合中（它们也设置这些处理程序）。
    /// </summary>
    [Collection("MiravikControls")]
    public class UnDoManagerBridgeTests
    {
        [Fact]
        public void WritesOfTheSharedLibraryAreUndoneThroughTheBridge()
        {
            Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "旧1" }, new object[] { "旧2" });
            ws.Range["A1"].Select();
            try
            {
                Assert.True(UnDoManager.PrepareNativeUndoBridge(ControlsUi.App));

                Assert.True(ExcelInsertHelper.InsertHtmlContent("<p>甲</p><p>乙</p><p>丙</p>"));
                Assert.Equal("丙", ControlsUi.V(ws, "A3"));

                Assert.True(UnDoManager.UnDo("IxmeZo", ControlsUi.App));
                Assert.Equal("旧1", ControlsUi.V(ws, "A1"));
                Assert.Equal("旧2", ControlsUi.V(ws, "A2"));
                Assert.Null(ControlsUi.V(ws, "A3"));
            }
            finally
            {
                ExcelUndoBridge.BeginRangeUndoHandler = null;
                ExcelUndoBridge.BeginFullRangeUndoHandler = null;
                ExcelUndoBridge.BeginWorksheetUndoHandler = null;
                ExcelUndoBridge.BeginWorksheetCollectionUndoHandler = null;
                ExcelUndoBridge.BeginCreatedWorkbookUndoHandler = null;
                ExcelUndoBridge.CompleteUndoHandler = null;
                // The undo notice closes itself after two seconds; the dialogs of later tests must not meet it.
                foreach (System.Windows.Forms.Form form in System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<System.Windows.Forms.Form>(System.Windows.Forms.Application.OpenForms)))
                    if (form.GetType().Name == "NoticeForm") form.Close();
            }
        }
    }
}
