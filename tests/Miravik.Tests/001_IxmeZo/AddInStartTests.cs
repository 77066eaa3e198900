using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Miravik.Tests.IxmeZo
{
    /// <summary>IxmeZo started in OfficeHost as README says: start-up, the licence gate, Ctrl+click help, an ungated button.</summary>
    [Collection("Registry")]
    public class AddInStartTests
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        private static readonly string AddInFolder = Path.Combine(Root, "001_IxmeZo", "bin", "Debug");

        private static string RunScript(params string[] commands)
        {
            string script = Path.GetTempFileName();
            File.WriteAllLines(script, commands);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs", "OfficeHost", "bin", "Debug", "OfficeHost.exe") + "\" \""
                + Path.Combine(AddInFolder, "IxmeZo.dll") + "\" --script \"" + script + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Root,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process host = Process.Start(start))
            {
                var error = host.StandardError.ReadToEndAsync();
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(120000), "OfficeHost did not finish");
                File.Delete(script);
                Assert.True(host.ExitCode == 0, output + error.Result);
                return output;
            }
        }

        [Fact]
        public void Start_SeedsSettings_GatedClickOnlyAsksToSignIn_UngatedButtonsRun()
        {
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
