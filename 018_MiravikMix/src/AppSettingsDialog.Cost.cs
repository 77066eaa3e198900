/*
 * Converts the INI file named by IniFunction.FileName to and from nested JSON of the form {
 * section: { key: value } } for the cost settings page. Loading scans the lines only to find
 * section headers and key names, and reads each value through IniFunction.getString. Saving writes
 * each key back through IniFunction.writeString.
 */
using System.IO;
using System.Text;
using Miravik.Common;
using Newtonsoft.Json.Linq;

namespace Miravik.Mix
{
    public static partial class AppSettingsDialog
    {
        /// <summary>易造价设置页读到的设置：AppConfig.ini（IniFunction.FileName）的各节各键，{ 节: { 键: 值 } }。</summary>
        private static JObject LoadCostSettings()
        {
            var settings = new JObject();
            string file = IniFunction.FileName;
            // Backslashes are turned into the platform separator for the existence check and the
            // read. A missing file gives an empty object.
            if (string.IsNullOrEmpty(file) || !File.Exists(file.Replace('\\', Path.DirectorySeparatorChar)))
            {
                return settings;
            }
            JObject section = null;
            string sectionName = null;
            foreach (string raw in File.ReadAllLines(file.Replace('\\', Path.DirectorySeparatorChar), Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    sectionName = line.Substring(1, line.Length - 2).Trim();
                    // A repeated section header reuses the existing object, so its keys are
                    // merged.
                    section = settings[sectionName] as JObject ?? new JObject();
                    settings[sectionName] = section;
                }
                else if (section != null && !line.StartsWith(";") && line.IndexOf('=') > 0)
                {
                    // The key is the text before the first '='. Lines before any section, lines
                    // starting with ';', and lines with no '=' or with '=' first are skipped.
                    string key = line.Substring(0, line.IndexOf('=')).Trim();
                    // The value comes from getString with the original path, not from the text
                    // after '=' on the line.
                    section[key] = IniFunction.getString(sectionName, key, "", file);
                }
            }
            return settings;
        }

        /// <summary>设置页保存的 { 节: { 键: 值 } } 逐项写回 AppConfig.ini；值为 null 时删去该键。</summary>
        private static void SaveCostSettings(JObject settings)
        {
            string file = IniFunction.FileName;
            if (string.IsNullOrEmpty(file) || settings == null)
            {
                return;
            }
            foreach (JProperty section in settings.Properties())
            {
                // Sections whose value is not a JSON object are skipped.
                if (!(section.Value is JObject keys))
                {
                    continue;
                }
                foreach (JProperty key in keys.Properties())
                {
                    // Non-null values are written as their text form, so the number 5 becomes "5".
                    IniFunction.writeString(section.Name, key.Name, key.Value.Type == JTokenType.Null ? null : key.Value.ToString(), file);
                }
            }
        }
    }
}
