/*
 * Removes per-user registry entries left by a set of spreadsheet add-ins. Main runs three
 * independent steps in order: it deletes two product key trees, clears Excel add-in entries for
 * each listed Office version, and clears WPS macro-load entries. Both cleanup steps use
 * ContainsUdfMarker, and any key that is missing is skipped.
 */
using Microsoft.Win32;
using System;

namespace EvvoTec.Uninstall
{
    internal class UninstallProgram
    {
        private static readonly string[] OfficeVersions = { "16.0", "15.0", "14.0", "12.0", "11.0" };
        private static readonly string[] UdfMarkers = { "ClipWiseUDF", "MelraTecUDF", "EvvoTecUDF", "ExcelDna.IntelliSense" };
        /// <summary>
        /// Only Options values whose names begin with this prefix are considered, which includes
        /// OPEN, OPEN1 and so on, in any letter case.
        /// </summary>
        private const string ExcelOpenPrefix = "OPEN";
        private const string WpsLoadMacrosKey = "SOFTWARE\\kingsoft\\Office\\6.0\\et\\LoadMacros";

        private static void Main()
        {
            DeleteProductRegistryKeys();
            DeleteExcelUdfAddins();
            DeleteWpsUdfAddins();
        }

        private static void DeleteProductRegistryKeys()
        {
            // Passing false means no exception is thrown when the tree does not exist.
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Miravik", false);
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Miravik", false);
        }

        private static void DeleteExcelUdfAddins()
        {
            foreach (string version in OfficeVersions)
            {
                string path = "Software\\Microsoft\\Office\\" + version + "\\Excel\\Options";
                // The key is opened writable so that DeleteValue can run. It is null when that
                // Office version has no Options key.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true))
                {
                    if (key == null)
                    {
                        continue;
                    }

                    foreach (string valueName in key.GetValueNames())
                    {
                        // For example, "open2" with data "C:\x\EvvoTecUDF.xll" is deleted.
                        // Non-string data is converted with Convert.ToString before it is checked.
                        if (valueName.StartsWith(ExcelOpenPrefix, StringComparison.OrdinalIgnoreCase) &&
                            ContainsUdfMarker(Convert.ToString(key.GetValue(valueName))))
                        {
                            key.DeleteValue(valueName, false);
                        }
                    }
                }
            }
        }

        private static void DeleteWpsUdfAddins()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(WpsLoadMacrosKey, true))
            {
                if (key == null)
                {
                    return;
                }

                foreach (string valueName in key.GetValueNames())
                {
                    // A marker found in either the value name or its data causes the value to be
                    // deleted.
                    if (ContainsUdfMarker(valueName) ||
                        ContainsUdfMarker(Convert.ToString(key.GetValue(valueName))))
                    {
                        key.DeleteValue(valueName, false);
                    }
                }
            }
        }

        private static bool ContainsUdfMarker(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            foreach (string marker in UdfMarkers)
            {
                // The match is a case-insensitive substring check, so "clipwiseudf-x64.xll"
                // matches "ClipWiseUDF".
                if (value.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
