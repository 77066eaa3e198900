/*
 * Runs the installer's entry point from the EAxllAddin assembly against the test registry. The
 * tests check the Excel OPEN entries, the WPS load-macro entries and the log lines it writes. The
 * constructor clears the registry and deletes the log, and Dispose clears the registry again and
 * removes the xll and installer files a test created, so each test starts from the same state.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Miravik.Tests.EAinstall
{
    [Collection("Registry")]
    public class EAinstallTests : IDisposable
    {
        /// <summary>
        /// Passing true to GetType makes a missing Program type throw when the class loads, instead
        /// of yielding null.
        /// </summary>
        private static readonly Type Program = System.Reflection.Assembly.Load("EAxllAddin").GetType("EAinstall.Program", true);
        private static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        // No Office or WPS is installed here, so bitness falls back to the OS.
        private static readonly string XllName = Environment.Is64BitOperatingSystem ? "ClipWiseUDFPack64.xll" : "ClipWiseUDFPack.xll";
        private static string XllPath => Path.Combine(Base, XllName);
        private static string LogPath => Path.Combine(Base, "EAxllAddin.log");

        public EAinstallTests()
        {
            // Deleting the old log means the Contains checks can only match lines written by this
            // test's run.
            TestRegistry.Clear();
            File.Delete(LogPath);
        }

        public void Dispose()
        {
            TestRegistry.Clear();
            File.Delete(XllPath);
            File.Delete(Path.Combine(Base, "WebView2.exe"));
        }

        [Fact]
        public void Register_WritesOneOpenEntryPerOfficeVersion_AndWpsEntry_ReplacingOlderUdfEntries()
        {
            // An empty file is enough: registration only needs the xll to exist, as the test
            // without it shows.
            File.WriteAllText(XllPath, "");
            string options = TestRegistry.Options("16.0");
            // The 16.0 key is seeded with an unrelated add-in in OPEN, an older ClipWiseUDFPack
            // path in OPEN1, and a WPS entry for that older path.
            TestRegistry.Set(options, "OPEN", "/R \"C:\\Other\\Other.xll\"");
            TestRegistry.Set(options, "OPEN1", "/R \"C:\\Old\\ClipWiseUDFPack.xll\"");
            TestRegistry.Set(TestRegistry.WpsLoadMacros, @"C:\Old\ClipWiseUDFPack.xll", "1");

            int exitCode = (int)TestRegistry.RunMain(Program);

            // The runtimes this machine lacks make the exit code 1.
            Assert.Equal(1, exitCode);
            // The unrelated entry is kept, and the older UDF entry in OPEN1 is rewritten in place
            // with the new path.
            Assert.Equal("/R \"C:\\Other\\Other.xll\"", TestRegistry.Get(options, "OPEN"));
            Assert.Equal("/R \"" + XllPath + "\"", TestRegistry.Get(options, "OPEN1"));
            // Every listed version after the first had no entries, so the new path goes into the
            // plain OPEN value.
            foreach (string version in TestRegistry.OfficeVersions.Skip(1))
                Assert.Equal("/R \"" + XllPath + "\"", TestRegistry.Get(TestRegistry.Options(version), "OPEN"));
            // The older WPS entry is removed, leaving the new path as the only name, with the
            // value "1".
            Assert.Equal(new[] { XllPath }, TestRegistry.Names(TestRegistry.WpsLoadMacros));
            Assert.Equal("1", TestRegistry.Get(TestRegistry.WpsLoadMacros, XllPath));
            string log = File.ReadAllText(LogPath);
            Assert.Contains("Registered ClipWiseUDF: " + options + "\\OPEN1=" + XllPath, log);
            Assert.Contains("VSTO Runtime Language Pack - CHS installer not found", log);
        }

        [Fact]
        public void Register_WithoutXll_WritesNothing_AndLogs()
        {
            File.Delete(XllPath);
            TestRegistry.RunMain(Program);
            Assert.Null(TestRegistry.Get(TestRegistry.Options("16.0"), "OPEN"));
            Assert.Empty(TestRegistry.Names(TestRegistry.WpsLoadMacros));
            Assert.Contains("ClipWiseUDF xll not found: " + XllPath, File.ReadAllText(LogPath));
        }

        [Fact]
        public void RuntimeCheck_StartsInstallerThatIsThere()
        {
            // An installer that exits at once; starting it is all the check does.
            string installer = Path.Combine(Base, "WebView2.exe");
            // The installer is a shell script that exits with 0, made executable with chmod, so
            // starting the process succeeds.
            File.WriteAllText(installer, "#!/bin/sh\nexit 0\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();

            // Starting the installer does not change the exit code, which stays 1.
            Assert.Equal(1, (int)TestRegistry.RunMain(Program));
            Assert.Contains("WebView2 Runtime installer started: " + installer, File.ReadAllText(LogPath));
        }
    }
}
