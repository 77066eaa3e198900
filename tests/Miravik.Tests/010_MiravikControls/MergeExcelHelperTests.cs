/*
 * Drives MergeExcelHelper's sheet and workbook commands through their dialogs: merging sheets that
 * share a header, splitting one sheet by row count or by a label column, saving each sheet as its
 * own workbook, and merging saved files into a new workbook. Each test queues its answers on
 * ControlsUi before the call, since the commands open modal input boxes, forms and file or folder
 * dialogs, then checks the resulting sheets, files and recorded messages. File tests work in a
 * fresh temporary folder that finally deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Miravik.Controls.MergeTools;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.Controls
{
    /// <summary>Job 32: 合并/拆分工作表 (014 RFunction.4 → MergeExcelHelper).</summary>
    [Collection("MiravikControls")]
    public class MergeExcelHelperTests
    {
        /// <summary>
        /// Single throws unless exactly one sheet has the name, so a missing or duplicated result
        /// sheet fails here.
        /// </summary>
        private static Excel.Worksheet Sheet(Excel.Workbook wb, string name) =>
            wb.Worksheets.Cast<Excel.Worksheet>().Single(s => s.Name == name);

        /// <summary>
        /// The first sheet and "二" share the header 名称/数量 and are merged; the third sheet's x/y
        /// header differs, so it is left out and the message counts 2. Answering "B2" puts the
        /// header at B2, the source column follows the two copied columns in D, and each data row
        /// carries the name of its sheet.
        /// </summary>
        [Fact]
        public void MergeWorkspaces_CopiesSheetsWithTheSameHeader_AddingTheSourceColumn()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet first = ControlsUi.NewSheet(new object[] { "名称", "数量" }, new object[] { "a", 1.0 });
                Excel.Workbook wb = first.Parent;
                Excel.Worksheet second = (Excel.Worksheet)wb.Worksheets.Add(After: first);
                second.Name = "二";
                ControlsUi.Fill(second, 1, 1, new object[] { "名称", "数量" }, new object[] { "b", 2.0 }, new object[] { "c", 3.0 });
                Excel.Worksheet other = (Excel.Worksheet)wb.Worksheets.Add(After: second);
                ControlsUi.Fill(other, 1, 1, new object[] { "x", "y" }, new object[] { "z", 9.0 });
                first.Activate();
                ui.AnswerInputBox("B2");

                new MergeExcelHelper(ControlsUi.App).MergeWorkspaces();

                Excel.Worksheet result = Sheet(wb, "合并结果");
                Assert.Equal("名称", ControlsUi.V(result, "B2"));
                Assert.Equal("来源", ControlsUi.V(result, "D2"));
                Assert.Equal(new object[] { "a", 1.0, first.Name }, new[] { "B3", "C3", "D3" }.Select(a => ControlsUi.V(result, a)));
                Assert.Equal(new object[] { "b", "c", "二", "二" }, new[] { "B4", "B5", "D4", "D5" }.Select(a => ControlsUi.V(result, a)));
                // B6 empty shows that the x/y sheet added nothing after the three merged data
                // rows.
                Assert.Null(ControlsUi.V(result, "B6"));
                Assert.Contains("合并完成！共2张符合合并条件的工作表", ui.Messages);
            }
        }

        /// <summary>
        /// Six data rows at 4 rows per table give three data rows plus the copied header per sheet,
        /// so exactly two new sheets, "清单-1" and "清单-2", making 3 in the workbook.
        /// </summary>
        [Fact]
        public void SplitWorkspace_ByRowCount_GivesEverySheetTheHeader()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(
                    new object[] { "名称", "数量" },
                    new object[] { "a", 1.0 }, new object[] { "b", 2.0 }, new object[] { "c", 3.0 },
                    new object[] { "d", 4.0 }, new object[] { "e", 5.0 }, new object[] { "f", 6.0 });
                ws.Name = "清单";
                Excel.Workbook wb = ws.Parent;
                ui.Answer(form =>
                {
                    // Confirms the command's form is an InputForm before filling its TableRows
                    // field.
                    Assert.IsType<InputForm>(form);
                    ControlsUi.SetText(form, "TableRows", "4");
                    ControlsUi.Field<Button>(form, "button1").PerformClick();
                });

                new MergeExcelHelper(ControlsUi.App).SplitWorkspace();

                Assert.Equal(new object[] { "名称", "a", "b", "c" }, new[] { "A1", "A2", "A3", "A4" }.Select(a => ControlsUi.V(Sheet(wb, "清单-1"), a)));
                Assert.Equal(new object[] { "数量", 4.0, 5.0, 6.0 }, new[] { "B1", "B2", "B3", "B4" }.Select(a => ControlsUi.V(Sheet(wb, "清单-2"), a)));
                Assert.Equal(3, wb.Worksheets.Count);
            }
        }

        /// <summary>
        /// A table size of 2 is refused by the form with a message, and after button2 the workbook
        /// still has only its one sheet.
        /// </summary>
        [Fact]
        public void SplitWorkspace_TooFewRowsPerTable_IsRefusedByTheForm()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "名称" }, new object[] { "a" }, new object[] { "b" });
                Excel.Workbook wb = ws.Parent;
                ui.Answer(form =>
                {
                    ControlsUi.SetText(form, "TableRows", "2");
                    ControlsUi.Field<Button>(form, "button1").PerformClick();
                    ControlsUi.Field<Button>(form, "button2").PerformClick();
                });

                new MergeExcelHelper(ControlsUi.App).SplitWorkspace();

                Assert.Contains("表格行数太少", ui.Messages);
                Assert.Equal(1, wb.Worksheets.Count);
            }
        }

        /// <summary>
        /// Answering "B1" picks the label column; rows a and c share "土方" and go to one sheet, row
        /// b to another, each under a copy of the header and named "拆分-" plus the label. B3 on the
        /// "钢筋" sheet is empty because that label has a single row.
        /// </summary>
        [Fact]
        public void SplitWorkspaceByElement_GivesEachLabelItsOwnSheet()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(
                    new object[] { "名称", "类别" },
                    new object[] { "a", "土方" }, new object[] { "b", "钢筋" }, new object[] { "c", "土方" });
                Excel.Workbook wb = ws.Parent;
                ui.AnswerInputBox("B1");

                new MergeExcelHelper(ControlsUi.App).SplitWorkspaceByElement();

                Assert.Equal(new object[] { "名称", "a", "c" }, new[] { "A1", "A2", "A3" }.Select(a => ControlsUi.V(Sheet(wb, "拆分-土方"), a)));
                Assert.Equal(new object[] { "类别", "钢筋", null }, new[] { "B1", "B2", "B3" }.Select(a => ControlsUi.V(Sheet(wb, "拆分-钢筋"), a)));
                Assert.Contains("工作表拆分完成！", ui.Messages);
            }
        }

        /// <summary>
        /// The GUID in the name gives every call its own empty folder, so runs cannot see each
        /// other's files.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "miravik-010-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Each sheet is saved to the chosen folder as the workbook's name, "-", and the sheet's
        /// name, holding only that sheet and its values.
        /// </summary>
        [Fact]
        public void SplitXlsxFile_SavesEachSheetAsItsOwnWorkbook()
        {
            string folder = NewFolder();
            try
            {
                using (var ui = new ControlsUi())
                {
                    Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "土方", 12.5 });
                    ws.Name = "土建";
                    Excel.Workbook wb = ws.Parent;
                    Excel.Worksheet second = (Excel.Worksheet)wb.Worksheets.Add(After: ws);
                    second.Name = "安装";
                    ControlsUi.Fill(second, 1, 1, new object[] { "管道", 3.0 });
                    ui.AnswerFolder(folder);

                    try
                    {
                        new MergeExcelHelper(ControlsUi.App).SplitXlsxFile();
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // The last step opens the folder in Windows Explorer, which this machine has not.
                    }

                    string book = Path.GetFileNameWithoutExtension(wb.FullName);
                    Excel.Workbook civil = ControlsUi.App.Workbooks.Open(Path.Combine(folder, book + "-土建.xlsx"));
                    Excel.Workbook install = ControlsUi.App.Workbooks.Open(Path.Combine(folder, book + "-安装.xlsx"));
                    Assert.Equal(new[] { "土建" }, civil.Worksheets.Cast<Excel.Worksheet>().Select(s => s.Name));
                    Assert.Equal(12.5, ControlsUi.V((Excel.Worksheet)civil.Worksheets[1], "B1"));
                    Assert.Equal("管道", ControlsUi.V((Excel.Worksheet)install.Worksheets[1], "A1"));
                    civil.Close(false);
                    install.Close(false);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Both source workbooks are saved into the folder and closed first, so the command reads
        /// them only from disk, and an empty workbook is left active. The answer types both paths,
        /// quoted and space-separated, into the dialog's file name box.
        /// </summary>
        [Fact]
        public void MergeXlsxFiles_CopiesEverySheetIntoANewWorkbookWithASourceList()
        {
            string folder = NewFolder();
            try
            {
                using (var ui = new ControlsUi())
                {
                    Excel.Worksheet a = ControlsUi.NewSheet(new object[] { "甲", 1.0 });
                    a.Name = "清单";
                    ((Excel.Workbook)a.Parent).SaveAs(Path.Combine(folder, "a.xlsx"));
                    ((Excel.Workbook)a.Parent).Close(false);
                    Excel.Worksheet b = ControlsUi.NewSheet(new object[] { "乙", 2.0 });
                    b.Name = "汇总";
                    ((Excel.Workbook)b.Parent).SaveAs(Path.Combine(folder, "b.xlsx"));
                    ((Excel.Workbook)b.Parent).Close(false);
                    ControlsUi.NewSheet();
                    ui.AnswerFiles(Path.Combine(folder, "a.xlsx"), Path.Combine(folder, "b.xlsx"));

                    new MergeExcelHelper(ControlsUi.App).MergeXlsxFiles();

                    // The merge runs on its own thread and names its list sheet last.
                    Excel.Workbook merged = null;
                    // Polls every 100 ms for at most 100 rounds, about ten seconds, for a workbook
                    // with a "来源信息" sheet; since that sheet is named last, finding it means the
                    // copying has finished.
                    for (int i = 0; i < 100 && merged == null; i++)
                    {
                        Thread.Sleep(100);
                        merged = ControlsUi.App.Workbooks.Cast<Excel.Workbook>()
                            .FirstOrDefault(w => w.Worksheets.Cast<Excel.Worksheet>().Any(s => s.Name == "来源信息"));
                    }
                    Assert.NotNull(merged);
                    Excel.Worksheet list = Sheet(merged, "来源信息");
                    // Each list row pairs a copied sheet's new name (file base name, "-", original
                    // sheet name) with its source file name.
                    Assert.Equal(new object[] { "a-清单", "a.xlsx", "b-汇总", "b.xlsx" }, new[] { "A2", "B2", "A3", "B3" }.Select(x => ControlsUi.V(list, x)));
                    Assert.Equal("乙", ControlsUi.V(Sheet(merged, "b-汇总"), "A1"));
                    Assert.Contains("合并工作薄较慢，请您耐心等待", ui.Messages);
                    Assert.True(ControlsUi.App.Visible);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
