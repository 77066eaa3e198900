/*
 * Runs the EvvoTec.Uninstall program, loaded by reflection, against the test registry and checks
 * what it removes. It must delete the Miravik keys, plus the Excel OPEN values and WPS load-macro
 * entries that point at the listed UDF add-ins. Other add-ins and non-OPEN values must stay, under
 * their original names. Each test starts and ends with TestRegistry.Clear, and the Registry
 * collection keeps these tests apart from the other registry tests in that collection.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Miravik.Tests.EvvoTecUninstall
{
    [Collection("Registry")]
    public class UninstallTests : IDisposable
    {
        /// <summary>
        /// GetType with throwOnError true makes a missing type throw instead of returning null.
        /// </summary>
        private static readonly Type Program = System.Reflection.Assembly.Load("EvvoTec.Uninstall").GetType("EvvoTec.Uninstall.UninstallProgram", true);

        public UninstallTests() => TestRegistry.Clear();

        public void Dispose() => TestRegistry.Clear();

        [Fact]
        public void Uninstall_RemovesProductKeysAndUdfEntries_KeepsOtherAddins()
        {
            TestRegistry.Set(@"SOFTWARE\Miravik\Settings", "a", "1");
            TestRegistry.Set(@"SOFTWARE\Microsoft\Miravik", "Product", "ClipWise");
            string options = TestRegistry.Options("16.0");
            TestRegistry.Set(options, "OPEN", "/R \"C:\\Other\\Other.xll\"");
            TestRegistry.Set(options, "OPEN1", "/R \"C:\\Miravik\\ClipWiseUDFPack64.xll\"");
            TestRegistry.Set(options, "OPEN2", "/R \"C:\\x\\excelDNA.intellisense64.xll\"");
            TestRegistry.Set(options, "Font", "ClipWiseUDF is not an OPEN value");
            TestRegistry.Set(TestRegistry.Options("12.0"), "OPEN", "/R \"C:\\MelraTecUDF.xll\"");
            // WPS entries are matched on the value name as well as the value data: this one has
            // the UDF in its name, the next in its data, and both must go.
            TestRegistry.Set(TestRegistry.WpsLoadMacros, @"C:\Miravik\ClipWiseUDFPack.xll", "1");
            TestRegistry.Set(TestRegistry.WpsLoadMacros, @"C:\x\plain.xll", @"C:\EvvoTecUDF.xll");
            TestRegistry.Set(TestRegistry.WpsLoadMacros, @"C:\x\other.xll", "1");

            TestRegistry.RunMain(Program);

            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Miravik"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Miravik"));
            // Survivors are not renumbered.
            Assert.Equal(new[] { "Font", "OPEN" }, TestRegistry.Names(options).OrderBy(n => n).ToArray());
            Assert.Empty(TestRegistry.Names(TestRegistry.Options("12.0")));
            Assert.Equal(new[] { @"C:\x\other.xll" }, TestRegistry.Names(TestRegistry.WpsLoadMacros));
        }

        [Fact]
        public void Uninstall_OnCleanMachine_DoesNothingAndDoesNotThrow()
        {
            // With nothing to remove, the run must end without throwing and create no Options key.
            TestRegistry.RunMain(Program);
            Assert.Null(Registry.CurrentUser.OpenSubKey(TestRegistry.Options("16.0")));
        }
    }
}
