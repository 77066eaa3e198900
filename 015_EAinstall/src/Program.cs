/*
 * Prepares the current user's machine for an XLL add-in and checks two runtimes. It picks the 32-
 * or 64-bit XLL beside the executable and registers it as an OPEN value under each listed Excel
 * version's Options key, and as a value under WpsLoadMacrosKey for the second host. Before each
 * write, older entries containing any UdfMarkers text are deleted, so reruns replace rather than
 * pile up. Each step appends to EAxllAddin.log. The exit code is 1 when a runtime check finds one
 * missing and 0 otherwise, including when an exception ends the run early.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace EAinstall
{
    internal class Program
    {
        /// <summary>
        /// Every version gets an entry whether or not it is installed, because CreateSubKey creates
        /// a missing Options key rather than failing.
        /// </summary>
        private static readonly string[] OfficeVersions = { "16.0", "15.0", "14.0", "12.0", "11.0" };
        /// <summary>
        /// Matched as case-insensitive substrings, so any value whose name or data contains one of
        /// these counts as an earlier registration and is removed.
        /// </summary>
        private static readonly string[] UdfMarkers = { "ClipWiseUDF", "MelraTecUDF", "EvvoTecUDF", "ExcelDna.IntelliSense" };
        private const string Xll32FileName = "ClipWiseUDFPack.xll";
        private const string Xll64FileName = "ClipWiseUDFPack64.xll";
        private const string ExcelOpenPrefix = "OPEN";
        private const string WpsLoadMacrosKey = @"SOFTWARE\kingsoft\Office\6.0\et\LoadMacros";

        static int Main()
        {
            // Stays false if any step throws before EnsureRuntimeInstallers returns, which gives
            // exit code 0.
            bool installerRequired = false;
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                Log("EAxllAddin install check start");
                // All three steps share one try, so an exception during either registration skips
                // the runtime checks entirely.
                RegisterUdfAddins(baseDirectory);
                RegisterWpsUdfAddin(baseDirectory);
                installerRequired = EnsureRuntimeInstallers(baseDirectory);
                Log("EAxllAddin install check completed");
            }
            catch (Exception ex)
            {
                Log("EAxllAddin install check failed");
                Log(ex.Message);
                Log(ex.StackTrace ?? string.Empty);
            }

            return installerRequired ? 1 : 0;
        }

        private static void RegisterUdfAddins(string baseDirectory)
        {
            string officeBitness = DetectOfficeBitness();
            // For example, bitness "x64" gives ClipWiseUDFPack64.xll in the base directory; any
            // other result gives the 32-bit file.
            string xllPath = Path.Combine(baseDirectory, GetXllFileName(officeBitness));
            if (!File.Exists(xllPath))
            {
                Log("ClipWiseUDF xll not found: " + xllPath);
                return;
            }

            foreach (string officeVersion in OfficeVersions)
            {
                RegisterExcelUdfAddin(officeVersion, xllPath);
            }
        }

        private static void RegisterExcelUdfAddin(string officeVersion, string xllPath)
        {
            string optionsPath = @"Software\Microsoft\Office\" + officeVersion + @"\Excel\Options";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(optionsPath))
            {
                if (key == null)
                {
                    Log("Cannot open Excel options key: " + optionsPath);
                    return;
                }

                // Removal runs before the name is chosen so a freed slot is reused: if OPEN held
                // the old path, it is deleted and the new path goes back into OPEN.
                RemoveExistingUdfOpenValues(key);
                string openValueName = GetNextOpenValueName(key);
                // The path is quoted so that spaces in the install directory stay part of one
                // argument.
                key.SetValue(openValueName, "/R \"" + xllPath + "\"", RegistryValueKind.String);
                Log("Registered ClipWiseUDF: " + optionsPath + "\\" + openValueName + "=" + xllPath);
            }
        }

        private static void RegisterWpsUdfAddin(string baseDirectory)
        {
            string wpsBitness = DetectWpsBitness();
            string xllPath = Path.Combine(baseDirectory, GetXllFileName(wpsBitness));
            if (!File.Exists(xllPath))
            {
                Log("ClipWiseUDF WPS xll not found: " + xllPath);
                return;
            }

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(WpsLoadMacrosKey))
            {
                if (key == null)
                {
                    Log("Cannot open WPS LoadMacros key: " + WpsLoadMacrosKey);
                    return;
                }

                // The full XLL path is the value name and "1" the data, which is why
                // RemoveWpsUdfValues checks names as well as data.
                RemoveWpsUdfValues(key);
                key.SetValue(xllPath, "1", RegistryValueKind.String);
                Log("Registered WPS ClipWiseUDF: " + xllPath);
            }
        }

        /// <summary>
        /// Returns true when either runtime looks missing, whether or not its installer exists or
        /// starts; installers run in the background and are not awaited.
        /// </summary>
        private static bool EnsureRuntimeInstallers(string baseDirectory)
        {
            bool installerRequired = false;

            Log("Check VSTO Runtime Language Pack - CHS");
            // Passes when any uninstall subkey name contains both strings, in either the 64- or
            // 32-bit registry view.
            if (!RegistryItemExistsLike(
                RegistryHive.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                "Microsoft Visual Studio 2010 Tools for Office Runtime",
                "Language Pack - CHS"))
            {
                installerRequired = true;
                StartInstallerIfExists(Path.Combine(baseDirectory, "vstor_runtime.exe"), "VSTO Runtime Language Pack - CHS");
            }

            Log("Check WebView2 Runtime");
            // Both the plain and WOW6432Node uninstall paths are checked, each in both views, and
            // only when all four miss is the runtime counted as missing.
            if (!RegistryItemExistsLike(
                RegistryHive.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                "Microsoft EdgeWebView",
                null) && !RegistryItemExistsLike(
                RegistryHive.LocalMachine,
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                "Microsoft EdgeWebView",
                null))
            {
                installerRequired = true;
                StartInstallerIfExists(Path.Combine(baseDirectory, "WebView2.exe"), "WebView2 Runtime");
            }

            return installerRequired;
        }

        private static void StartInstallerIfExists(string installerPath, string displayName)
        {
            if (!File.Exists(installerPath))
            {
                Log(displayName + " installer not found: " + installerPath);
                return;
            }

            // The started process is not awaited, so this program may exit while the installer is
            // still running.
            Process.Start(installerPath);
            Log(displayName + " installer started: " + installerPath);
        }

        private static void RemoveExistingUdfOpenValues(RegistryKey key)
        {
            foreach (string valueName in key.GetValueNames())
            {
                // The prefix test also matches numbered names such as OPEN1 or OPEN12, covering
                // every slot GetNextOpenValueName can produce.
                if (!valueName.StartsWith(ExcelOpenPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string value = Convert.ToString(key.GetValue(valueName));
                if (ContainsUdfMarker(value))
                {
                    // GetValueNames returned an array snapshot, so deleting values inside the loop
                    // does not disturb the iteration.
                    key.DeleteValue(valueName, false);
                    Log("Removed existing UDF OPEN value: " + valueName + "=" + value);
                }
            }
        }

        private static void RemoveWpsUdfValues(RegistryKey key)
        {
            foreach (string valueName in key.GetValueNames())
            {
                string value = Convert.ToString(key.GetValue(valueName));
                if (ContainsUdfMarker(valueName) || ContainsUdfMarker(value))
                {
                    key.DeleteValue(valueName, false);
                    Log("Removed existing WPS UDF value: " + valueName);
                }
            }
        }

        /// <summary>
        /// Returns OPEN if that name is free, otherwise the lowest free OPENn from 1 upward; with
        /// OPEN, OPEN1 and OPEN3 present it returns OPEN2.
        /// </summary>
        private static string GetNextOpenValueName(RegistryKey key)
        {
            if (key.GetValue(ExcelOpenPrefix) == null)
            {
                return ExcelOpenPrefix;
            }

            int index = 1;
            while (key.GetValue(ExcelOpenPrefix + index.ToString()) != null)
            {
                index++;
            }

            return ExcelOpenPrefix + index.ToString();
        }

        private static bool ContainsUdfMarker(string value)
        {
            // Null and empty strings never match, so values that read back empty are left
            // untouched.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (string marker in UdfMarkers)
            {
                if (value.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any failure while writing the log is swallowed so that logging can never abort the
        /// install steps.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EAxllAddin.log");
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        private static string GetXllFileName(string bitness)
        {
            // Only an exact, case-insensitive "x64" selects the 64-bit file; null and every other
            // string select the 32-bit one.
            return string.Equals(bitness, "x64", StringComparison.OrdinalIgnoreCase) ? Xll64FileName : Xll32FileName;
        }

        private static string DetectOfficeBitness()
        {
            // The chain moves to the next source only when ReadRegistryString returns null,
            // meaning the key is missing or the read threw; an existing key without the value
            // yields an empty string and stops the chain.
            string value =
                ReadRegistryString(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration", "Platform") ??
                ReadRegistryString(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration", "Platform") ??
                ReadRegistryString(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Office\16.0\Excel", "Bitness") ??
                ReadRegistryString(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Office\16.0\Excel", "Bitness");

            // For example, Platform "x64" gives x64, "x86" gives x86, and a blank result falls
            // back to the operating system's bitness.
            return NormalizeBitness(value, Environment.Is64BitOperatingSystem ? "x64" : "x86");
        }

        private static string DetectWpsBitness()
        {
            // The executable's PE header is tried first; the registry and then Excel's bitness are
            // used only when that gives nothing.
            string fromExecutable = DetectWpsBitnessFromExecutable();
            if (!string.IsNullOrEmpty(fromExecutable))
            {
                return fromExecutable;
            }

            string fromRegister = ReadRegistryString(
                RegistryHive.CurrentUser,
                RegistryView.Default,
                @"Software\kingsoft\Office\6.0\Common",
                "Architecture");

            // DetectOfficeBitness already returns a normalized value, so it can serve directly as
            // the fallback.
            return NormalizeBitness(fromRegister, DetectOfficeBitness());
        }

        private static string DetectWpsBitnessFromExecutable()
        {
            string exePath = FindWpsExecutablePath();
            if (string.IsNullOrEmpty(exePath))
            {
                Log("WPS executable (et.exe) not found via InstallRoot registry values");
                return null;
            }

            string bitness = DetectBitnessFromPeHeader(exePath);
            if (string.IsNullOrEmpty(bitness))
            {
                Log("Failed to read PE header bitness from: " + exePath);
                return null;
            }

            Log("WPS bitness detected from executable: " + exePath + " -> " + bitness);
            return bitness;
        }

        private static string FindWpsExecutablePath()
        {
            // Collects InstallRoot from both hives in both views, HKCU before HKLM and 64-bit
            // before 32-bit, which sets the search order.
            var roots = new System.Collections.Generic.List<string>();
            var hives = new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };

            foreach (RegistryHive hive in hives)
            {
                foreach (RegistryView view in views)
                {
                    string root = ReadRegistryString(
                        hive,
                        view,
                        @"Software\Kingsoft\Office\6.0\Common",
                        "InstallRoot");

                    if (!string.IsNullOrEmpty(root))
                    {
                        roots.Add(root);
                    }
                }
            }

            // Duplicate roots are dropped case-insensitively, and the first root containing
            // office6\et.exe wins.
            foreach (string root in System.Linq.Enumerable.Distinct(roots, System.StringComparer.OrdinalIgnoreCase))
            {
                string candidate = Path.Combine(root, "office6", "et.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static string DetectBitnessFromPeHeader(string exePath)
        {
            try
            {
                using (FileStream fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // 64 bytes is the size of the DOS header, so shorter files cannot contain the
                    // offset read below.
                    if (fs.Length < 64)
                    {
                        return null;
                    }

                    // DOS header: e_lfanew at offset 0x3C
                    fs.Seek(0x3C, SeekOrigin.Begin);
                    int peOffset = br.ReadInt32();

                    // PE Signature (4) + Machine (2), Machine is at peOffset+4
                    fs.Seek(peOffset + 4, SeekOrigin.Begin);
                    // If the stored offset points past the end of the file, the read throws and
                    // the catch below logs the error and returns null.
                    ushort machine = br.ReadUInt16();

                    switch (machine)
                    {
                        case 0x014c: // IMAGE_FILE_MACHINE_I386
                            return "x86";
                        case 0x8664: // IMAGE_FILE_MACHINE_AMD64
                        // ARM64 is grouped with AMD64, so the 64-bit XLL is chosen on ARM64 as
                        // well.
                        case 0xAA64: // IMAGE_FILE_MACHINE_ARM64
                            return "x64";
                        default:
                            // Any other machine type returns null, so DetectWpsBitness falls back
                            // to the registry.
                            return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Read PE header failed: " + exePath + ", " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Blank input returns defaultValue; otherwise any text containing "64", such as "x64",
        /// "AMD64" or "64-bit", gives x64, and everything else gives x86.
        /// </summary>
        private static string NormalizeBitness(string value, string defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            if (value.IndexOf("64", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return "x86";
            }

            return "x64";
        }

        /// <summary>
        /// Returns null when the key is missing or access throws; a missing value under an existing
        /// key comes back as an empty string from Convert.ToString.
        /// </summary>
        private static string ReadRegistryString(RegistryHive hive, RegistryView view, string subKeyPath, string valueName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey subKey = baseKey.OpenSubKey(subKeyPath))
                {
                    if (subKey == null)
                    {
                        return null;
                    }

                    return Convert.ToString(subKey.GetValue(valueName));
                }
            }
            catch
            {
                return null;
            }
        }

        private static bool RegistryItemExistsLike(RegistryHive hive, string subKeyPath, string mainKey, string endKey)
        {
            // The 64-bit view is tried first, and a match in either view is enough.
            return RegistryItemExistsLike(hive, RegistryView.Registry64, subKeyPath, mainKey, endKey) ||
                   RegistryItemExistsLike(hive, RegistryView.Registry32, subKeyPath, mainKey, endKey);
        }

        /// <summary>
        /// Tests subkey names by case-insensitive substring; a null or empty endKey means mainKey
        /// alone is enough. Any exception yields false, so an unreadable key counts as not
        /// installed and leads to the installer being launched.
        /// </summary>
        private static bool RegistryItemExistsLike(RegistryHive hive, RegistryView view, string subKeyPath, string mainKey, string endKey)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey subKey = baseKey.OpenSubKey(subKeyPath))
                {
                    if (subKey == null)
                    {
                        return false;
                    }

                    foreach (string keyName in subKey.GetSubKeyNames())
                    {
                        if (keyName.IndexOf(mainKey, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (string.IsNullOrEmpty(endKey) ||
                                keyName.IndexOf(endKey, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }
    }
}
