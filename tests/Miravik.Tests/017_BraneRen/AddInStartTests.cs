using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Miravik.Tests.BraneRen
{
    /// <summary>
    /// BraneRen (the PowerPoint add-in) started as README says: every callback its ribbon XML names exists in RibbonUI with the signature
    /// the ribbon calls; in OfficeHost the start-up, the licence gate, Ctrl+click help and an ungated button.
    /// </summary>
    [Collection("Registry")]
    public class AddInStartTests
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        private static readonly string AddInFolder = Path.Combine(Root, "017_BraneRen", "bin", "Debug");

        [Fact]
        public void RibbonXml_EveryCallbackExistsInRibbonUIWithTheRibbonSignature()
        {
            Assembly addIn = Assembly.LoadFrom(Path.Combine(AddInFolder, "BraneRen.dll"));
            Type ribbon = addIn.GetType("BraneRen.RibbonUI", true);
            XDocument xml;
            using (Stream stream = addIn.GetManifestResourceStream("BraneRen.UI.xml"))
            {
                xml = XDocument.Load(stream);
            }

            var problems = xml.Descendants().SelectMany(e => e.Attributes())
                .Where(a => a.Name.LocalName == "onLoad" || a.Name.LocalName == "onAction" || a.Name.LocalName.StartsWith("get", StringComparison.Ordinal))
                .Select(a => new { Callback = a.Value, Kind = a.Name.LocalName })
                .Distinct()
                .Where(c => !HasRibbonSignature(ribbon, c.Callback, c.Kind))
                .Select(c => c.Kind + "=" + c.Callback)
                .ToList();

            Assert.True(problems.Count == 0, "缺少或签名不符的回调: " + string.Join(", ", problems));
            Assert.Contains(xml.Descendants(), e => (string)e.Attribute("onLoad") == "Ribbon_Load");
        }

        /// <summary>onLoad takes IRibbonUI; every other callback takes IRibbonControl and returns what its attribute asks for.</summary>
        private static bool HasRibbonSignature(Type ribbon, string name, string kind)
        {
            return ribbon.GetMethods(BindingFlags.Public | BindingFlags.Instance).Any(m =>
            {
                ParameterInfo[] ps = m.GetParameters();
                if (m.Name != name || ps.Length != 1) return false;
                string parameter = ps[0].ParameterType.FullName;
                switch (kind)
                {
                    case "onLoad": return parameter == "Microsoft.Office.Core.IRibbonUI";
                    case "onAction": return parameter == "Microsoft.Office.Core.IRibbonControl" && m.ReturnType == typeof(void);
                    case "getVisible":
                    case "getEnabled": return parameter == "Microsoft.Office.Core.IRibbonControl" && m.ReturnType == typeof(bool);
                    case "getImage": return parameter == "Microsoft.Office.Core.IRibbonControl" && typeof(System.Drawing.Image).IsAssignableFrom(m.ReturnType);
                    default: return parameter == "Microsoft.Office.Core.IRibbonControl" && m.ReturnType == typeof(string);
                }
            });
        }

        private static string RunScript(params string[] commands)
        {
            string script = Path.GetTempFileName();
            File.WriteAllLines(script, commands);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs", "OfficeHost", "bin", "Debug", "OfficeHost.exe") + "\" \""
                + Path.Combine(AddInFolder, "BraneRen.dll") + "\" --script \"" + script + "\"")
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
        public void Start_ReadsSettings_GatedClickOnlyAsksToSignIn_UngatedButtonRuns()
        {
            string output = RunScript(
                "click btnTextStyleLibrary", "panes",
                "ctrlclick btnTextStyleLibrary",
                "click btnHelpDocument", "wait 1000", "panes");

            Assert.Contains("加载项已启动: BraneRen.ThisAddIn", output);
            string ini = File.ReadAllText(Path.Combine(AddInFolder, "AppConfig.ini"));
            Assert.Contains("[SoftwareUpdate]", ini);
            Assert.Contains("Automatic_Update=True", ini);

            string gated = output.Substring(output.IndexOf("> click btnTextStyleLibrary", StringComparison.Ordinal));
            gated = gated.Substring(0, gated.IndexOf("> ctrlclick", StringComparison.Ordinal));
            Assert.Contains("登录后即可畅享此功能", gated);
            Assert.Contains("UserAuthService+SignInForm", gated);
            Assert.DoesNotContain("pane \"", gated);

            Assert.Contains("“文字样式库”暂无帮助文档。", output);
            Assert.Contains("form \"帮助文档\"", output);
        }
    }
}
