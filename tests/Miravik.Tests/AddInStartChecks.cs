using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Miravik.Tests
{
    /// <summary>
    /// An add-in (Word or PowerPoint) started as README says: every callback its ribbon XML names exists in RibbonUI with the
    /// signature the ribbon calls; in OfficeHost the start-up, the licence gate, Ctrl+click help and an ungated button.
    /// </summary>
    public abstract class AddInStartChecks
    {
        private readonly string _part, _addIn, _gatedButton, _gatedLabel;

        /// <param name="part">The part's folder, e.g. 009_PrireVex.</param>
        /// <param name="addIn">Its assembly and namespace, e.g. PrireVex.</param>
        /// <param name="gatedButton">A button behind the sign-in, and its label (Ctrl+click help names it).</param>
        protected AddInStartChecks(string part, string addIn, string gatedButton, string gatedLabel)
        {
            _part = part;
            _addIn = addIn;
            _gatedButton = gatedButton;
            _gatedLabel = gatedLabel;
        }

        private string Dll => _part + "/bin/Debug/" + _addIn + ".dll";

        [Fact]
        public void RibbonXml_EveryCallbackExistsInRibbonUIWithTheRibbonSignature()
        {
            var problems = RibbonXmlCheck.WrongCallbacks(Dll, _addIn + ".RibbonUI", _addIn + ".UI.xml", out XDocument xml);

            Assert.True(problems.Count == 0, "缺少或签名不符的回调: " + string.Join(", ", problems));
            Assert.Contains(xml.Descendants(), e => (string)e.Attribute("onLoad") == "Ribbon_Load");
        }

        [Fact]
        public void Start_ReadsSettings_GatedClickOnlyAsksToSignIn_UngatedButtonRuns()
        {
            string output = OfficeHostScript.Run(Dll, new[]
            {
                "click " + _gatedButton, "panes",
                "ctrlclick " + _gatedButton,
                "click btnHelpDocument", "wait 1000", "panes",
            });

            Assert.Contains("加载项已启动: " + _addIn + ".ThisAddIn", output);
            string ini = File.ReadAllText(Path.Combine(OfficeHostScript.Root, _part, "bin", "Debug", "AppConfig.ini"));
            Assert.Contains("[SoftwareUpdate]", ini);
            Assert.Contains("Automatic_Update=True", ini);

            string gated = output.Substring(output.IndexOf("> click " + _gatedButton, StringComparison.Ordinal));
            gated = gated.Substring(0, gated.IndexOf("> ctrlclick", StringComparison.Ordinal));
            Assert.Contains("登录后即可畅享此功能", gated);
            Assert.Contains("UserAuthService+SignInForm", gated);
            Assert.DoesNotContain("pane \"", gated);

            Assert.Contains("“" + _gatedLabel + "”暂无帮助文档。", output);
            Assert.Contains("form \"帮助文档\"", output);
        }
    }
}
