using ExcelDna.Integration;
using System;
using System.IO;
using System.Reflection;

namespace ClipWiseUDF
{
    /// <summary>
    /// Excel-DNA add-in entry point (AutoOpen).
    ///
    /// Dependent assemblies placed next to the add-in are not found by the default AssemblyResolve logic,
    /// so this class adds a fallback that looks for an assembly with the same name in the directory
    /// of the add-in file (ExcelDnaUtil.XllPath), in %AppData%\Miravik and in the application base directory,
    /// so that the corresponding DLL can be loaded when the user executes a UDF method.
    ///
    /// Returning null leaves the resolution to other handlers.
    /// </summary>
    public sealed class UdfPluginStartup : IExcelAddIn
    {
        public void AutoOpen()
        {
            UdfAssemblyLoader.Register();
        }

        public void AutoClose()
        {
        }
    }

    internal static class UdfAssemblyLoader
    {
        private static bool _registered;

        internal static void Register()
        {
            if (_registered) return;
            _registered = true;
            // The flag keeps a second AutoOpen from subscribing the handler twice, which would run
            // every probe twice per failed load.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only the short name is used, so version, culture and public key token in the
                // request are ignored; any DLL with a matching file name is loaded.
                var name = new AssemblyName(args.Name);
                var shortName = name.Name;
                if (string.IsNullOrEmpty(shortName)) return null;

                // The first directory holding the file wins: the add-in folder, then the
                // roaming-data folder, then the application base.
                foreach (var dir in GetProbeBaseDirectories())
                {
                    // A null entry appears when the add-in path could not be read; it is skipped
                    // instead of failing the whole lookup.
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                    var candidate = Path.Combine(dir, shortName + ".dll");
                    if (File.Exists(candidate))
                        return Assembly.LoadFrom(candidate);
                }
            }
            catch
            {
                // ignored
            }

            // Any exception while probing or loading ends here as null, so the failure never
            // escapes into the host's load path.
            return null;
        }

        private static string[] GetProbeBaseDirectories()
        {
            // This stays null if reading the add-in path throws, and the other two folders are
            // still probed.
            string xllDir = null;
            try
            {
                var xllPath = ExcelDnaUtil.XllPath;
                if (!string.IsNullOrWhiteSpace(xllPath))
                    xllDir = Path.GetDirectoryName(xllPath);
            }
            catch
            {
                // ignored
            }

            var appData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Miravik");

            return new[] { xllDir, appData, AppDomain.CurrentDomain.BaseDirectory };
        }
    }
}
