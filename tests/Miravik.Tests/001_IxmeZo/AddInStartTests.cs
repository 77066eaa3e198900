/*
 * Runs the IxmeZo add-in inside OfficeHost from a command script and checks two things: the echoed
 * text output, and the AppConfig.ini the add-in writes into its own build folder at start-up.
 */
using System;
using System.IO;
using Xunit;

namespace Miravik.Tests.IxmeZo
{
    /// <summary>IxmeZo started in OfficeHost as README says: start-up, the licence gate, Ctrl+click help, an ungated button.</summary>
    [Collection("Registry")]
    public class AddInStartTests
    {
        /// <summary>
        /// The add-in writes AppConfig.ini here, next to its DLL, so this must point at the same
        /// folder as the DLL path passed in RunScript.
        /// </summary>
        private static readonly string AddInFolder = Path.Combine(OfficeHostScript.Root, "001_IxmeZo", "bin", "Debug");

        private static string RunScript(params string[] commands) => OfficeHostScript.Run("001_IxmeZo/bin/Debug/IxmeZo.dll", commands);

        [Fact]
        public void Start_SeedsSettings_GatedClickOnlyAsksToSignIn_UngatedButtonsRun()
        {
            // Steps in order: fill and select A1:A2, click the gated sum button while signed out,
            // list panes, Ctrl+click it for help, open the ungated settings pane, wait 1000 ms
            // before listing panes again, then switch sheet and build the calculation sheet and
            // print its cells.
            string output = RunScript(
                "put A1 1", "put A2 2", "select A1:A2",
                "click btnSelectionSum", "panes",
                "ctrlclick btnSelectionSum",
                "click btnBeautifulTableSettings", "wait 1000", "panes",
                "sheet 计算", "click btnCalculationSheet", "print");

            Assert.Contains("加载项已启动: IxmeZo.ThisAddIn", output);
            string ini = File.ReadAllText(Path.Combine(AddInFolder, "AppConfig.ini"));
            Assert.Contains("[ChkSetUp]", ini);
            Assert.Contains("[CalculationSheet]", ini);

            // Cuts the output between the echoed click and ctrlclick commands, so the next three
            // checks see only what the signed-out click produced; a missing marker makes IndexOf
            // return -1 and Substring throw.
            string gated = output.Substring(output.IndexOf("> click btnSelectionSum", StringComparison.Ordinal));
            gated = gated.Substring(0, gated.IndexOf("> ctrlclick", StringComparison.Ordinal));
            Assert.Contains("登录后即可畅享此功能", gated);
            Assert.Contains("UserAuthService+SignInForm", gated);
            Assert.DoesNotContain("pane \"", gated);

            Assert.Contains("“选区求和”暂无帮助文档。", output);
            Assert.Contains("pane \"美化设置\" visible=True", output);
            Assert.Contains("BeautifulTableSettings.html", output);
            Assert.Contains("A1     value=\"序号\"", output);
            Assert.Contains("F1     value=\"计算结果\"", output);
        }
    }
}
