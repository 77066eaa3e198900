/*
 * Gives out the table-beautify config through the common store in Miravik.Common. Before the first
 * load, it moves any legacy JSON from user settings into the common file once. LoadMerged runs
 * that migration before delegating, while SaveJson delegates directly and never migrates.
 */
using System;
using System.IO;
using Miravik.Common;
using Miravik.Controls;
using Miravik.Excel.Properties;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// 「美化报表」参数入口：委托 Miravik.Common.BeautifulTableSettingsStore，并将
    /// 旧版用户设置中的 Excel 美化配置一次性迁入公共文件。
    /// </summary>
    public static class BeautifulTableSettingsStore
    {
        /// <summary>
        /// Holds for the whole process once the first load has tried to migrate, whether or not the
        /// attempt succeeded.
        /// </summary>
        private static bool _migrated;

        public static BeautifulTableConfig LoadMerged()
        {
            TryMigrateFromLegacy();
            return Miravik.Common.BeautifulTableSettingsStore.LoadMerged();
        }

        public static void SaveJson(string json)
        {
            Miravik.Common.BeautifulTableSettingsStore.SaveJson(json);
        }

        /// <summary>迁移完成后会清空旧属性以免重复合并。</summary>
        private static void TryMigrateFromLegacy()
        {
            if (_migrated)
            {
                return;
            }

            // The flag is set before the work, so a failing migration is logged once and not
            // retried in this process.
            _migrated = true;
            try
            {
                var primary = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Miravik",
                    "BeautifulTableConfig.json");
                // When the common file already exists it wins, and the legacy setting is left
                // unchanged.
                if (File.Exists(primary))
                {
                    return;
                }

                string legacyJson = Settings.Default.BeautifulTable ?? "";
                if (string.IsNullOrWhiteSpace(legacyJson))
                {
                    return;
                }

                BeautifulTableConfig config = BeautifulTableConfig.FromJsonOrDefault(legacyJson);
                // Constraints are normalised before writing, so out-of-range legacy values are not
                // carried over as they were.
                config.NormalizeConstraints();
                Miravik.Common.BeautifulTableSettingsStore.SaveJson(config.ToJsonString());

                // The legacy value is cleared only after the common save returned, so a failed
                // save keeps it for a later run.
                Settings.Default.BeautifulTable = "";
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                LogHelper.Warning("BeautifulTableSettingsStore 迁移旧设置失败: " + ex.Message);
            }
        }
    }
}
