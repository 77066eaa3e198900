using System;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Miravik.Tests
{
    /// <summary>Tests that touch HKCU share one collection so they never run at the same time.</summary>
    [CollectionDefinition("Registry", DisableParallelization = true)]
    public class RegistryCollection
    {
    }

    internal static class TestRegistry
    {
        public static readonly string[] OfficeVersions = { "16.0", "15.0", "14.0", "12.0", "11.0" };
        public const string WpsLoadMacros = @"SOFTWARE\kingsoft\Office\6.0\et\LoadMacros";

        public static string Options(string version) => @"Software\Microsoft\Office\" + version + @"\Excel\Options";

        public static void Clear()
        {
            foreach (string version in OfficeVersions)
                Registry.CurrentUser.DeleteSubKeyTree(Options(version), false);
            Registry.CurrentUser.DeleteSubKeyTree(WpsLoadMacros, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Miravik", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Miravik", false);
        }

        public static void Set(string path, string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
                key.SetValue(name, value);
        }

        public static object Get(string path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                return key?.GetValue(name);
        }

        public static string[] Names(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                return key?.GetValueNames() ?? new string[0];
        }

        /// <summary>Runs a program's private static Main in this process, as its start would.</summary>
        public static object RunMain(Type program)
        {
            MethodInfo main = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            return main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { new string[0] });
        }
    }
}
