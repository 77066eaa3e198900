using System;
using System.IO;
using System.Linq;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Controls.Excel;
using Miravik.Controls.Table;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.Controls
{
    /// <summary>The 010 types written from their callers: OCR table insert, one-step beautify, web policy, random ids.</summary>
    [Collection("MiravikControls")]
    public class MissingTypesTests
    {
        [Fact]
        public void InsertTableIntoExcel_WritesTheRecognisedTableAtTheActiveCell_MergingSpans()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["B2"].Select();
                string html = "<table><tr><th colspan=\"2\">工程量</th><th rowspan=\"2\">备注</th></tr>" +
                              "<tr><td>土方</td><td>12&amp;3</td></tr></table>\n<table><tr><td>二</td></tr></table>";

                Assert.True(ExcelInsertHelper.InsertTableIntoExcel(html, true));

                Assert.Equal("工程量", ControlsUi.V(ws, "B2"));
                Assert.Equal("$B$2:$C$2", ws.Range["C2"].MergeArea.get_Address());
                Assert.Equal("备注", ControlsUi.V(ws, "D2"));
                Assert.Equal("$D$2:$D$3", ws.Range["D3"].MergeArea.get_Address());
                Assert.Equal("12&3", ControlsUi.V(ws, "C3"));
                Assert.Null(ControlsUi.V(ws, "B4"));
                Assert.Equal("二", ControlsUi.V(ws, "B5"));
                Assert.Equal(new[] { "插入完成" }, ui.Messages);
            }
        }

        [Fact]
        public void InsertHtmlContent_WritesOneLinePerCell_AndNoTableIsReported()
        {
            using (var ui = new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["A1"].Select();

                Assert.True(ExcelInsertHelper.InsertHtmlContent("<p>第一行</p><p>第二行<br>第三行</p>"));
                Assert.False(ExcelInsertHelper.InsertHtmlContent("<div> </div>"));
                Assert.False(ExcelInsertHelper.InsertTableIntoExcel("<p>无表格</p>", true));

                Assert.Equal(new object[] { "第一行", "第二行", "第三行" }, new[] { "A1", "A2", "A3" }.Select(a => ControlsUi.V(ws, a)));
                Assert.Equal(new[] { "未检测到表格，请先识别表格图片！" }, ui.Messages);
            }
        }

        [Fact]
        public void OneStepBeautiful_StylesTheSelectedTableInTheChosenTheme()
        {
            string saved = IniFunction.FileName;
            string ini = Path.Combine(Path.GetTempPath(), "miravik-010-" + Guid.NewGuid().ToString("N") + ".ini");
            try
            {
                using (new ControlsUi())
                {
                    IniFunction.FileName = ini;
                    Assert.True(IniTable.SetCurrentTableBeautify("1"));
                    Excel.Worksheet ws = ControlsUi.NewSheet(
                        new object[] { "名称", "单位", "数量" },
                        new object[] { "土方", "m3", 12.5 },
                        new object[] { "钢筋", "t", 3.0 });
                    ws.Range["A1:C3"].Select();

                    new TableBeautiful().OneStepBeautiful(false);

                    Assert.Equal(13998939.0, Convert.ToDouble(ws.Range["B1"].Interior.Color));
                    Assert.Equal(16777215.0, Convert.ToDouble(ws.Range["B1"].Font.Color));
                    Assert.Equal(12632256.0, Convert.ToDouble(ws.Range["B1"].Borders[Excel.XlBordersIndex.xlEdgeBottom].Color));
                }
            }
            finally
            {
                IniFunction.FileName = saved;
                File.Delete(ini);
            }
        }

        [Fact]
        public void BusinessWebViewCorePolicy_AdmitsOnlyListedActionsFromItsPage()
        {
            var authBase = new Uri("https://auth.example/app/");
            using (var policy = new BusinessWebViewCorePolicy(authBase, "smart-quantity/index.aspx", new[] { "CloudPickCell" }))
            {
                Assert.True(policy.AllowsMessage("https://auth.example/app/smart-quantity/index.aspx?embed=1", "CloudPickCell"));
                Assert.False(policy.AllowsMessage("https://auth.example/app/smart-quantity/index.aspx", "CloudFillTable"));
                Assert.False(policy.AllowsMessage("https://other.example/app/smart-quantity/index.aspx", "CloudPickCell"));
                Assert.False(policy.AllowsMessage("https://user@auth.example/app/smart-quantity/index.aspx", "CloudPickCell"));
            }
            Assert.Throws<ArgumentException>(() => new BusinessWebViewCorePolicy(authBase, "../admin.aspx", new string[0]));

            Assert.True(BusinessWebViewCorePolicy.TryGetDownloadUri(authBase, "https://auth.example/app/Output/ocr/1.xlsx", out Uri file));
            Assert.Equal("/app/Output/ocr/1.xlsx", file.AbsolutePath);
            Assert.False(BusinessWebViewCorePolicy.TryGetDownloadUri(authBase, "https://auth.example/other/1.xlsx", out _));
            Assert.False(BusinessWebViewCorePolicy.TryGetDownloadUri(authBase, "http://auth.example/app/1.xlsx", out _));
        }

        [Fact]
        public void RandomHelper_GivesIdsOfTheLengthAndAlphabetAsked()
        {
            string id = RandomHelper.GenerateUniqueId(9, false, true);
            string password = RandomHelper.GenerateUniqueId(7, true, true);
            string file = RandomHelper.GenerateRandomFilename(10);

            Assert.Matches("^[a-z][a-z0-9]{8}$", id);
            Assert.Matches("^[A-Za-z][A-Za-z0-9]{6}$", password);
            Assert.Matches("^[a-z][a-z0-9]{9}$", file);
            Assert.Equal(50, Enumerable.Range(0, 50).Select(_ => RandomHelper.GenerateUniqueId(12, true, true)).Distinct().Count());
        }
    }
}
