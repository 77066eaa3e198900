using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Miravik.Tests.PrireVex
{
    /// <summary>
    /// PrireVex started as README says: every callback its ribbon XML names exists in RibbonUI with the signature
    /// the ribbon calls; in OfficeHost the start-up, the licence gate, Ctrl+click help and an ungated button.
    /// </summary>
    [Collection("Registry")]
    public class AddInStartTests
    {
        private static readonly string AddInFolder = Path.Combine(OfficeHostScript.Root, "009_PrireVex", "bin", "Debug");

        [Fact]
        public void RibbonXml_EveryCallbackExistsInRibbonUIWithTheRibbonSignature()
        {
            var problems = RibbonXmlCheck.WrongCallbacks("009_PrireVex/bin/Debug/PrireVex.dll", "PrireVex.RibbonUI", "PrireVex.UI.xml", out XDocument xml);

            Assert.True(problems.Count == 0, "缺少或签名不符的回调: " + string.Join(", ", problems));
            Assert.Contains(xml.Descendants(), e => (string)e.Attribute("onLoad") == "Ribbon_Load");
        }

        private static string RunScript(params string[] commands) => OfficeHostScript.Run("009_PrireVex/bin/Debug/PrireVex.dll", commands);

        [Fact]
        public void Start_ReadsSettings_GatedClickOnlyAsksToSignIn_UngatedButtonRuns()
        {
            string output = RunScript(
                "click btnAutoFormat", "panes",
                "ctrlclick btnAutoFormat",
                "click btnHelpDocument", "wait 1000", "panes");

            Assert.Contains("加载项已启动: PrireVex.ThisAddIn", output);
            string ini = File.ReadAllText(Path.Combine(AddInFolder, "AppConfig.ini"));
            Assert.Contains("[SoftwareUpdate]", ini);
            Assert.Contains("Automatic_Update=True", ini);

            string gated = output.Substring(output.IndexOf("> click btnAutoFormat", StringComparison.Ordinal));
            gated = gated.Substring(0, gated.IndexOf("> ctrlclick", StringComparison.Ordinal));
            Assert.Contains("登录后即可畅享此功能", gated);
            Assert.Contains("UserAuthService+SignInForm", gated);
            Assert.DoesNotContain("pane \"", gated);

            Assert.Contains("“一键排版”暂无帮助文档。", output);
            Assert.Contains("form \"帮助文档\"", output);
        }
    }
}
