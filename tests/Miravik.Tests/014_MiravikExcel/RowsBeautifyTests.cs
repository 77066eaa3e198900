/*
 * Drives the add-in's OCR, batch save, one-step beautify, layout, settings and style-clear
 * commands against a live Excel sheet set up by ControlsUi, then checks the messages it records
 * and the cells afterwards. Tests that need an STA thread run through OnSta. Tests that write the
 * user's beautify settings file go through KeepingBeautifyConfig, so the file is restored even
 * when an assert fails. Where both apply, OnSta is the outer wrapper, so saving, running and
 * restoring all happen on the same thread. Pane tests send JSON actions through Post, imported
 * from Rows61to82PaneTests.
 */
extern alias MiravikExcel;
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MiravikExcel::Miravik.Excel.Component;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Controls.Table;
using Miravik.Tests.Controls;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using static Miravik.Tests.ExcelJobs.Rows61to82PaneTests;

namespace Miravik.Tests.ExcelJobs
{
    /// <summary>IxmeZo jobs 5–11 (OCR, save, beautify, style clear), run behind the licence gate on their workers.</summary>
    [Collection("MiravikControls")]
    public class RowsBeautifyTests
    {
        /// <summary>
        /// This is the real per-user file under the roaming AppData folder, not a temp copy, which
        /// is why every test that writes it must restore it.
        /// </summary>
        private static readonly string BeautifyConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Miravik", "BeautifulTableConfig.json");

        /// <summary>Runs <paramref name="body"/> and puts the user's beautify settings file back as it was.</summary>
        private static void KeepingBeautifyConfig(Action body)
        {
            // Null stands for no file at all, so the finally block deletes whatever the test
            // created instead of writing back; an existing empty file reads as an empty string and
            // is rewritten empty.
            string saved = File.Exists(BeautifyConfig) ? File.ReadAllText(BeautifyConfig) : null;
            try { body(); }
            finally
            {
                if (saved != null) File.WriteAllText(BeautifyConfig, saved);
                else File.Delete(BeautifyConfig);
            }
        }

        /// <summary>Runs <paramref name="body"/> on an STA thread: the beautify workers touch Excel only from one, as the ribbon's.</summary>
        private static void OnSta(Action body)
        {
            Exception failure = null;
            // The exception is caught on the worker because an unhandled one on a thread would end
            // the test process instead of failing the test.
            var sta = new System.Threading.Thread(() => { try { body(); } catch (Exception ex) { failure = ex; } });
            sta.SetApartmentState(System.Threading.ApartmentState.STA);
            sta.Start();
            // Join blocks the test thread until the body finishes, so failure is read only after
            // the worker has set it.
            sta.Join();
            // The wrapper keeps the worker's exception, with its own stack trace, as
            // InnerException.
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        [Fact]
        public void Row05_RecognitionClipboard_AsksForAPictureThenSendsItToTheService()
        {
            using (var ui = new ControlsUi())
            {
                ControlsUi.NewSheet();
                Clipboard.Clear();
                // With the clipboard empty, this first call should record the no-picture message
                // that becomes Messages[0].
                OCRHelper.RecognitionClipboard(0);

                string png = Path.Combine(Path.GetTempPath(), "miravik-ocr-" + Guid.NewGuid().ToString("N") + ".png");
                new System.Drawing.Bitmap(4, 4).Save(png, System.Drawing.Imaging.ImageFormat.Png);
                // A file-drop list holding a real 4×4 PNG is the picture the second call finds,
                // which produces Messages[1].
                Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { png });
                OCRHelper.RecognitionClipboard(0);

                Assert.Equal("未检测到图片，请先复制再识别。", ui.Messages[0]);
                // The picture is encoded and the service request built; it is refused before sending (no signed-in token).
                Assert.StartsWith("发生异常: ", ui.Messages[1]);
            }
        }

        [Fact]
        public void Row06_BatchSave_SavesEveryOpenWorkbookIntoTheChosenFolder()
        {
            // A fresh GUID-named folder keeps runs apart and lets the finally block delete it
            // recursively even when an assert fails.
            string folder = Path.Combine(Path.GetTempPath(), "miravik-batchsave-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                using (var ui = new ControlsUi())
                {
                    Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "保存" });
                    string name = ((Excel.Workbook)ws.Parent).Name;
                    // The folder prompt is answered in advance, so BatchSave saves into this
                    // folder.
                    ui.AnswerFolder(folder);

                    CloseSaveComponent.BatchSave();

                    // The expected file is the workbook's Name plus .xls.
                    Assert.True(File.Exists(Path.Combine(folder, name + ".xls")));
                    Assert.Equal("保存成功", ui.Messages[0]);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Row08_OneStepBeautiful_StylesTheSelectionWithTheSavedStyle()
        {
            // This is read on the test thread before OnSta, so the finally block on the STA thread
            // can put the same delegate back.
            var savedOverride = IniOneStepExcelTableBeautify.ConfiguredBeautifyOverride;
            OnSta(() => KeepingBeautifyConfig(() =>
            {
                try
                {
                    // The run starts with no settings file; KeepingBeautifyConfig puts the user's
                    // copy back afterwards.
                    File.Delete(BeautifyConfig);
                    IniOneStepExcelTableBeautify.ConfiguredBeautifyOverride = ExcelWebPageHelper.RunOneClickBeautifyByPersistedStyle;
                    using (var ui = new ControlsUi())
                    {
                        Excel.Worksheet ws = ControlsUi.NewSheet(
                            new object[] { "名称", "单位", "数量" },
                            new object[] { "土方", "m3", 12.5 },
                            new object[] { "钢筋", "t", 3.0 });
                        ws.Range["A1:C3"].Select();

                        new TableBeautiful().OneStepBeautiful(true);

                        // Exactly one message is allowed, so any extra warning fails the test.
                        Assert.Equal(new[] { "表格美化完成！" }, ui.Messages);
                        // 16777215 is 0xFFFFFF, white, so the header cell B1 must have gained some
                        // other fill.
                        Assert.NotEqual(16777215.0, Convert.ToDouble(ws.Range["B1"].Interior.Color));
                        Assert.Equal(Excel.XlLineStyle.xlContinuous, (Excel.XlLineStyle)ws.Range["B2"].Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle);
                    }
                }
                finally
                {
                    IniOneStepExcelTableBeautify.ConfiguredBeautifyOverride = savedOverride;
                }
            }));
        }

        [Fact]
        public void Row09_OneClickBeautification_ApplyLayoutSizesTheSelection() => OnSta(() =>
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { "a", "b" }, new object[] { 1.0, 2.0 });
                ws.Range["A1:B2"].Select();
                // The dispatcher is initialised before the pane is built, as Row04 does before
                // creating its form.
                ExcelStaDispatcher.Initialize(ControlsUi.App);
                // The pane factory is a non-public static method, so it is looked up by name
                // through reflection and invoked with no target and no arguments.
                var pane = (Control)typeof(ExcelWebPageHelper).Assembly.GetType("Miravik.Excel.Controls.OneClickBeautification")
                    .GetMethod("GetOneClickBeautification", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .Invoke(null, null);

                Post(pane, "ApplyLayout", new { layoutType = "medium" });

                // The third argument is the precision, so width and height are compared to two
                // decimal places.
                Assert.Equal(17.13, Convert.ToDouble(ws.Range["B1"].ColumnWidth), 2);
                Assert.Equal(27.5, Convert.ToDouble(ws.Range["A2"].RowHeight), 2);
                Assert.Contains("行列尺寸已调整", ui.Messages);
            }
        });

        [Fact]
        public void Row10_BeautifulTableSettings_SavesTheSettingsFile()
        {
            // There is no STA thread here; only the settings file needs guarding.
            KeepingBeautifyConfig(() =>
            {
                using (new ControlsUi())
                {
                    Control pane = BeautifulTableSettingsWebHelper.CreateUserControl("excel");
                    // The loaded config is edited and sent back, so fields other than Style keep
                    // their loaded values.
                    JObject config = (JObject)Post(pane, "LoadSettings", new { })["config"];
                    config["Style"] = new JObject { ["headerEnabled"] = true, ["marker"] = "row10" };

                    // An empty payload carries no config, which should be refused with the
                    // nothing-to-save message.
                    JToken blank = Post(pane, "SaveSettings", new { });
                    JToken saved = Post(pane, "SaveSettings", new { config });

                    Assert.Equal("没有可保存的设置", (string)blank["message"]);
                    Assert.Equal("设置保存成功", (string)saved["message"]);
                    // The marker in the file proves the second save wrote the edited Style.
                    Assert.Contains("row10", File.ReadAllText(BeautifyConfig));
                }
            });
        }

        [Fact]
        public void Row11_TableStyleClear_TurnsFormulasIntoValuesAndRemovesFills()
        {
            using (new ControlsUi())
            {
                // A1 is 2 and B1 is 3, so the C1 formula gives 5, the value expected once it is
                // turned into a constant.
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 2.0, 3.0 });
                ws.Range["C1"].Formula = "=A1+B1";
                ws.Range["A1"].Interior.Color = 255;
                Control pane = ExcelWebPageHelper.TableStyleClear();

                JToken reply = Post(pane, "ExecuteClear", new { range = "current", options = new { removeFormulas = true, removeRangeColor = true } }, "ClearResponse");

                // reply.ToString() is the assert's message, so a failing run prints the whole
                // reply.
                Assert.True((bool)reply["success"], reply.ToString());
                Assert.False((bool)ws.Range["C1"].HasFormula);
                Assert.Equal(5.0, Convert.ToDouble(ControlsUi.V(ws, "C1")));
                Assert.NotEqual(255.0, Convert.ToDouble(ws.Range["A1"].Interior.Color));
            }
        }
    }
}
