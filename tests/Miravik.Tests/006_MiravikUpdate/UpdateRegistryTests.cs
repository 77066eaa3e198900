/*
 * Tests two updater rules that read or write HKCU through TestRegistry: removing stale add-in
 * registrations and resolving which product is installed. The constructor and Dispose both clear
 * the test registry. The constructor also deletes version.json, so product resolution falls to the
 * name, the registry and the files beside the binaries, except in VersionJsonWins, which writes
 * its own manifest and deletes it in finally.
 */
using System;
using System.IO;
using System.Linq;
using Miravik.Mix.Common;
using Xunit;

namespace Miravik.Tests.MiravikUpdate
{
    /// <summary>The updater's rules that read or write HKCU (Mono's file-backed registry).</summary>
    [Collection("Registry")]
    public class UpdateRegistryTests : IDisposable
    {
        /// <summary>
        /// The key whose Product value the setup writes and the resolver reads.
        /// </summary>
        private const string ProductKeyPath = @"Software\Microsoft\Miravik";

        public UpdateRegistryTests()
        {
            TestRegistry.Clear();
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json"));
        }

        public void Dispose()
        {
            TestRegistry.Clear();
        }

        [Fact]
        public void StaleXlaCleanup_RemovesOldEntries_RenumbersTheRest()
        {
            string v16 = TestRegistry.Options("16.0"), v15 = TestRegistry.Options("15.0"), v14 = TestRegistry.Options("14.0");
            TestRegistry.Set(v16, "OPEN", "/R \"C:\\Keep\\One.xlam\"");
            // The entry naming MiravikUnDo.xla is removed, and OPEN2 then moves down so the
            // numbering has no gap; only OPEN and OPEN1 remain (checked below).
            TestRegistry.Set(v16, "OPEN1", "/R \"C:\\Old\\MiravikUnDo.xla\"");
            TestRegistry.Set(v16, "OPEN2", "/R \"C:\\Keep\\Two.xlam\"");
            // A value not named OPEN… is left alone.
            TestRegistry.Set(v16, "Other", "kept");
            // A UDF marker alone is a current registration and stays.
            TestRegistry.Set(v15, "OPEN", "/R \"C:\\Program Files\\EvvoTec\\ClipWiseUDFPack64.xll\"");
            TestRegistry.Set(v15, "OPEN1", "/R \"C:\\Keep\\One.xlam\"");
            // A UDF marker in an old folder is stale.
            TestRegistry.Set(v14, "OPEN", "/R \"C:\\ProgramData\\Miravik\\ClipWiseUDF.xll\"");
            // Two of the three WPS entries point at old folders, one by name and one by value;
            // only the Program Files entry is kept.
            TestRegistry.Set(TestRegistry.WpsLoadMacros, @"C:\ProgramData\Miravik\ClipWiseUDF.xll", "1");
            TestRegistry.Set(TestRegistry.WpsLoadMacros, "macro", @"C:\Users\u\AppData\Roaming\Miravik\EvvoTecUDF.xll");
            TestRegistry.Set(TestRegistry.WpsLoadMacros, @"C:\Program Files\EvvoTec\ClipWiseUDFPack64.xll", "1");

            StaleXlaRegistryCleanupHelper.Cleanup();

            Assert.Equal(new[] { "OPEN", "OPEN1", "Other" }, TestRegistry.Names(v16).OrderBy(n => n));
            // Both sides are sorted, so the test does not fix which kept path ends up as OPEN and
            // which as OPEN1.
            Assert.Equal(new[] { "/R \"C:\\Keep\\One.xlam\"", "/R \"C:\\Keep\\Two.xlam\"" },
                new[] { "OPEN", "OPEN1" }.Select(n => (string)TestRegistry.Get(v16, n)).OrderBy(v => v));
            Assert.Equal("/R \"C:\\Program Files\\EvvoTec\\ClipWiseUDFPack64.xll\"", TestRegistry.Get(v15, "OPEN"));
            Assert.Equal("/R \"C:\\Keep\\One.xlam\"", TestRegistry.Get(v15, "OPEN1"));
            // The 14.0 key is left empty, because its only entry was stale.
            Assert.Empty(TestRegistry.Names(v14));
            Assert.Equal(new[] { @"C:\Program Files\EvvoTec\ClipWiseUDFPack64.xll" }, TestRegistry.Names(TestRegistry.WpsLoadMacros));
        }

        [Fact]
        public void ResolveInstalledProductKey_NameThenRegistryThenFiles()
        {
            // Known names map straight to a key, with the registry empty.
            Assert.Equal("MelraTec", LocaleConfigurationFile.ResolveInstalledProductKey("易造价"));
            Assert.Equal("ClipWise", LocaleConfigurationFile.ResolveInstalledProductKey("大眼夹Word助手"));

            // A name it does not know falls through to the product the setup registered.
            TestRegistry.Set(ProductKeyPath, "Product", "cost");
            Assert.Equal("MelraTec", LocaleConfigurationFile.ResolveInstalledProductKey("易演示"));
            TestRegistry.Set(ProductKeyPath, "Product", "IxmeZo");
            Assert.Equal("ClipWise", LocaleConfigurationFile.ResolveInstalledProductKey("易演示"));

            // Then the files beside the updater.
            TestRegistry.Clear();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            bool cost = File.Exists(Path.Combine(folder, "MelraTec.vsto")) || File.Exists(Path.Combine(folder, "MelraTec.dll"));
            // With no registry value, the answer depends on which product's files lie beside the
            // binaries, so the expectation checks the same files.
            Assert.Equal(cost ? "MelraTec" : "ClipWise", LocaleConfigurationFile.ResolveInstalledProductKey("易演示"));
        }

        [Fact]
        public void ResolveInstalledProductKey_VersionJsonWins()
        {
            string manifest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.json");
            File.WriteAllText(manifest, "{\"productKey\":\"ClipWise\",\"suiteVersion\":\"2.5.0.0\"}");
            try
            {
                // The manifest overrides the name: without it, "易造价" gives the other key (see the
                // previous test).
                Assert.Equal("ClipWise", LocaleConfigurationFile.ResolveInstalledProductKey("易造价"));
                Assert.Equal("2.5.0.0", LocaleConfigurationFile.LocalVersionName("ClipWise"));
                // A manifest naming the other product gives no version.
                Assert.NotEqual("2.5.0.0", LocaleConfigurationFile.LocalVersionName("MelraTec"));
            }
            finally
            {
                File.Delete(manifest);
            }
        }
    }
}
