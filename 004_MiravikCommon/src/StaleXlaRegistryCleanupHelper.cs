/*
 * Removes leftover add-in auto-load entries from the current user's registry, first from the Excel
 * Options key of each listed version, then from the WPS LoadMacros key. Entries are judged by
 * case-insensitive substring checks. IsStaleUdfValue needs one UDF marker and one stale directory
 * together, while IsStaleXlaValue also accepts two fixed names on their own. Each key has its own
 * try block, so a failure is logged and the remaining keys are still processed.
 */
using System;
using Microsoft.Win32;
using System.Linq;
using Miravik.Common;

namespace Miravik.Mix.Common
{
    public static class StaleXlaRegistryCleanupHelper
    {
        private static readonly string[] ExcelVersions = new[] { "16.0", "15.0", "14.0", "12.0", "11.0" };
        private static readonly string[] UdfMarkers = new[]
        {
            "ClipWiseUDF",
            "MelraTecUDF",
            "EvvoTecUDF",
            "ExcelDna.IntelliSense"
        };
        private static readonly string[] StaleUdfDirectories = new[]
        {
            "Program Data\\Miravik",
            "ProgramData\\Miravik",
            "AppData\\Roaming\\Miravik",
            "MiravikSuite"
        };
        private const string WpsLoadMacrosKey = @"SOFTWARE\kingsoft\Office\6.0\et\LoadMacros";

        public static void Cleanup()
        {
            foreach (var version in ExcelVersions)
            {
                // A version key that does not exist is skipped inside CleanupExcelOptions, so
                // listing versions that are not installed has no effect.
                CleanupExcelOptions($@"Software\Microsoft\Office\{version}\Excel\Options");
            }

            CleanupWpsLoadMacros();
        }

        private static void CleanupExcelOptions(string optionsKeyPath)
        {
            try
            {
                using (var optionsKey = Registry.CurrentUser.OpenSubKey(optionsKeyPath, true))
                {
                    if (optionsKey == null)
                    {
                        return;
                    }

                    // Values are copied into a list before any deletion, so the deletes and
                    // rewrites below work from this snapshot; a null value becomes an empty
                    // string.
                    var openValues = optionsKey.GetValueNames()
                        .Where(IsOpenValueName)
                        .Select(name => new
                        {
                            Name = name,
                            Value = Convert.ToString(optionsKey.GetValue(name) ?? string.Empty)
                        })
                        .ToList();

                    // A key with no stale OPEN entry is left untouched, numbering included.
                    if (!openValues.Any(item => IsStaleXlaValue(item.Value)))
                    {
                        return;
                    }

                    // Every OPEN value is deleted, not only the stale ones, because the survivors
                    // are rewritten below under contiguous names.
                    foreach (var item in openValues)
                    {
                        optionsKey.DeleteValue(item.Name, false);
                    }

                    var remainingValues = openValues
                        .Where(item => !IsStaleXlaValue(item.Value))
                        .Select(item => item.Value)
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .ToList();

                    // Survivors keep the order GetValueNames returned and are renamed OPEN, OPEN1,
                    // OPEN2; OPEN=a.xla, OPEN1=stale, OPEN2=b.xla becomes OPEN=a.xla, OPEN1=b.xla,
                    // and blank values are dropped.
                    for (var i = 0; i < remainingValues.Count; i++)
                    {
                        var targetName = i == 0 ? "OPEN" : "OPEN" + i;
                        optionsKey.SetValue(targetName, remainingValues[i]);
                    }

                    LogHelper.Info("已清理旧版 MiravikUnDo.xla 自动加载记录: " + optionsKeyPath);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("清理旧版 MiravikUnDo.xla 自动加载记录失败: " + ex.Message);
            }
        }

        private static bool IsOpenValueName(string valueName)
        {
            // The prefix match ignores case, so names such as Open or OPEN12 count.
            return !string.IsNullOrWhiteSpace(valueName) && valueName.StartsWith("OPEN", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsStaleXlaValue(string value)
        {
            // Any value mentioning MiravikUnDo.xla or MiravikSuite counts as stale here, but UDF
            // entries need both a marker and a directory.
            return !string.IsNullOrWhiteSpace(value) &&
                   (value.IndexOf("MiravikUnDo.xla", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    value.IndexOf("MiravikSuite", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    IsStaleUdfValue(value));
        }

        private static void CleanupWpsLoadMacros()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(WpsLoadMacrosKey, true))
                {
                    if (key == null)
                    {
                        return;
                    }

                    foreach (var name in key.GetValueNames())
                    {
                        var value = Convert.ToString(key.GetValue(name) ?? string.Empty);
                        // An entry is removed when either its name or its data matches; the names
                        // were fetched once as an array, so deleting inside the loop does not
                        // disturb it.
                        if (!IsStaleUdfValue(name) && !IsStaleUdfValue(value))
                        {
                            continue;
                        }

                        key.DeleteValue(name, false);
                        LogHelper.Info("Removed stale WPS UDF record: " + name);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("Remove stale WPS UDF record failed: " + ex.Message);
            }
        }

        private static bool IsStaleUdfValue(string value)
        {
            return ContainsAny(value, UdfMarkers) &&
                   ContainsAny(value, StaleUdfDirectories);
        }

        /// <summary>
        /// Returns true at the first marker found anywhere in the value; null or whitespace input
        /// gives false.
        /// </summary>
        private static bool ContainsAny(string value, string[] markers)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            foreach (var marker in markers)
            {
                if (value.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
