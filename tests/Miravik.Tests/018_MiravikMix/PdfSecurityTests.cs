/*
 * Writes a two-page PDF with a user password using PdfSharp, then calls the PDF security pane's
 * RemovePassword action through Rows61to82PaneTests.Post. A wrong password gets a failure reply.
 * The right one writes a copy beside the source, with _去密码 added to the name, that opens with no
 * password.
 */
using System.IO;
using Miravik.Mix.Common;
using Miravik.Tests.Controls;
using Miravik.Tests.ExcelJobs;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Miravik.Tests.Mix
{
    /// <summary>IxmeZo job 7 (PDF去密码), run behind the licence gate through the pane's page actions.</summary>
    [Collection("MiravikControls")]
    public class PdfSecurityTests
    {
        [Fact]
        public void Row7_RemovePassword_SavesACopyThatOpensWithoutAPassword()
        {
            // A fixed temp folder reused by every run; Save overwrites the source each time.
            string dir = Path.Combine(Path.GetTempPath(), "PdfSecurityTests");
            Directory.CreateDirectory(dir);
            string source = Path.Combine(dir, "加密.pdf");
            using (var document = new PdfDocument())
            {
                document.AddPage();
                document.AddPage();
                document.SecurityHandler.UserPassword = "pw";
                document.Save(source);
            }

            using (new ControlsUi())
            {
                var pane = PdfSecurityTaskPaneFactory.Create();

                JToken wrong = Rows61to82PaneTests.Post(pane, "RemovePassword", new { filePath = source, password = "nope" });
                Assert.False((bool)wrong["success"]);
                Assert.Equal("密码错误或文件无法打开", (string)wrong["message"]);

                JToken reply = Rows61to82PaneTests.Post(pane, "RemovePassword", new { filePath = source, password = "pw" });
                Assert.True((bool)reply["success"]);
                Assert.Equal(Path.Combine(dir, "加密_去密码.pdf"), (string)reply["outputPath"]);
                // Opened without giving a password, in Import mode, so this succeeds only if the
                // copy has no password, and the page count shows both pages were kept.
                using (PdfDocument copy = PdfReader.Open((string)reply["outputPath"], PdfDocumentOpenMode.Import))
                    Assert.Equal(2, copy.PageCount);
            }
        }
    }
}
