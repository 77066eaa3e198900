/*
 * Starts the built add-in in two ways. The first test loads EvvoTec.dll by reflection, reads its
 * embedded ribbon XML and matches each callback attribute against a public instance method of
 * RibbonUI by name, return type and single parameter. The second test drives the add-in through
 * one OfficeHost script and cuts the returned text into per-command slices with Between. The
 * Registry collection keeps these tests from running in parallel with other tests in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Miravik.Tests.EvvoTec
{
    /// <summary>易造价 (EvvoTec) started in OfficeHost as README says; its ribbon XML against the callbacks of RibbonUI.</summary>
    [Collection("Registry")]
    public class AddInStartTests
    {
        /// <summary>
        /// Built output folder of the add-in. The reflection test loads the DLL from here, and the
        /// script test reads the AppConfig.ini that the run leaves here.
        /// </summary>
        private static readonly string AddInFolder = Path.Combine(OfficeHostScript.Root, "012_EvvoTec", "bin", "Debug");

        // What Office hands each callback attribute and what it takes back (button callbacks only: the ribbon has no toggles or galleries).
        private static readonly Dictionary<string, Func<Type, bool>> Returns = new Dictionary<string, Func<Type, bool>>
        {
            ["onLoad"] = t => t == typeof(void),
            ["onAction"] = t => t == typeof(void),
            ["getContent"] = t => t == typeof(string),
            ["getLabel"] = t => t == typeof(string),
            ["getScreentip"] = t => t == typeof(string),
            ["getVisible"] = t => t == typeof(bool),
            ["getEnabled"] = t => t == typeof(bool),
            ["getImage"] = t => typeof(Image).IsAssignableFrom(t),
        };

        /// <summary>
        /// The DLL path is relative to OfficeHostScript.Root, and each string is one script
        /// command. The returned text is what the tests search for markers and messages.
        /// </summary>
        private static string RunScript(params string[] commands) => OfficeHostScript.Run("012_EvvoTec/bin/Debug/EvvoTec.dll", commands);

        /// <summary>
        /// Cuts from the first occurrence of from up to, but not including, the next occurrence of
        /// to after it. With successive script echoes as markers, each slice holds one command's
        /// output. If a marker is absent, IndexOf gives -1 and Substring throws
        /// ArgumentOutOfRangeException, so the test fails instead of matching against the wrong
        /// text.
        /// </summary>
        private static string Between(string output, string from, string to)
        {
            string part = output.Substring(output.IndexOf(from, StringComparison.Ordinal));
            return part.Substring(0, part.IndexOf(to, StringComparison.Ordinal));
        }

        [Fact]
        public void RibbonXml_EveryCallbackExistsWithTheSignatureOfficeCalls()
        {
            Assembly addIn = Assembly.LoadFrom(Path.Combine(AddInFolder, "EvvoTec.dll"));
            // With throwOnError set to true, the test fails outright if RibbonUI is absent instead
            // of getting null.
            Type ribbon = addIn.GetType("EvvoTec.RibbonUI", true);
            XDocument xml;
            // The XML is read from the embedded resource, so the test checks the markup built into
            // the assembly, not a file on disk.
            using (Stream stream = addIn.GetManifestResourceStream("EvvoTec.UI.xml"))
            {
                xml = XDocument.Load(stream);
            }

            var wrong = new List<string>();
            // Every element is searched, but only attributes whose local name is a Returns key are
            // checked. Any other attribute, such as an id or a label, is ignored.
            foreach (XAttribute callback in xml.Descendants().Attributes().Where(a => Returns.ContainsKey(a.Name.LocalName)))
            {
                // Only onLoad receives IRibbonUI; every other callback here takes IRibbonControl.
                // Parameter types are compared by full name, so a type from whichever copy of the
                // interop assembly was loaded still matches.
                string parameter = callback.Name.LocalName == "onLoad" ? "Microsoft.Office.Core.IRibbonUI" : "Microsoft.Office.Core.IRibbonControl";
                // A method counts only with the right name, a return type the Returns entry
                // accepts, and exactly one parameter. A static method or an overload with a
                // different parameter count does not count.
                bool found = ribbon.GetMethods(BindingFlags.Public | BindingFlags.Instance).Any(m => m.Name == callback.Value
                    && Returns[callback.Name.LocalName](m.ReturnType)
                    && m.GetParameters().Select(p => p.ParameterType.FullName).SequenceEqual(new[] { parameter }));
                if (!found)
                {
                    wrong.Add(callback.Name.LocalName + "=\"" + callback.Value + "\"");
                }
            }

            // Many buttons share one callback, so Distinct reports each broken name="value" pair
            // once.
            Assert.Empty(wrong.Distinct());
            // XDocument keeps XML comments, so ToString still contains this marker comment from
            // the embedded ribbon file.
            Assert.Contains("<!-- MeasurementRuleBookVersionButtons -->", xml.ToString());
        }

        [Fact]
        public void Start_SeedsSettings_GatedClickOnlyAsksToSignIn_UngatedButtonsRun()
        {
            string output = RunScript(
                "click btnRegister", "panes",
                "click btnTW10-01", "panes",
                "ctrlclick btnSearchDE",
                "put A1 1", "put B2 2", "click btnCreateSquareTable", "print");

            Assert.Contains("加载项已启动: EvvoTec.ThisAddIn", output);
            // The settings file is read from disk after the run returns, so this checks what
            // start-up wrote rather than any value held in memory.
            string ini = File.ReadAllText(Path.Combine(AddInFolder, "AppConfig.ini"));
            Assert.Contains("[ChkSetUp]", ini);
            Assert.Contains("Column5=计算公式,30,左,计算式,", ini);

            // 注册 hands needLogin: false to HandleButtonClick: the register page opens without the sign-in gate.
            string register = Between(output, "> click btnRegister", "> click btnTW10-01");
            Assert.Contains("form \"易造价 - 注册\"", register);
            Assert.DoesNotContain("登录后即可畅享此功能", register);

            // The gated button's slice must hold both the sign-in prompt and the sign-in form,
            // while the register slice above held no prompt.
            string gated = Between(output, "> click btnTW10-01", "> ctrlclick");
            Assert.Contains("登录后即可畅享此功能", gated);
            Assert.Contains("form \"易造价 - 登录\"", gated);

            // The Ctrl-click on btnSearchDE is expected to answer with the message that 定额查询 has
            // no help document; this is searched in the whole output.
            Assert.Contains("“定额查询”暂无帮助文档。", output);

            // The square-table button is not gated: its slice records the button as run and
            // contains no dialog.
            string square = Between(output, "> click btnCreateSquareTable", "> print");
            Assert.Contains("已执行 button btnCreateSquareTable", square);
            Assert.DoesNotContain("[对话框]", square);
        }
    }
}
