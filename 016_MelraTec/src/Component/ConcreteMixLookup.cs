/*
 * Serves a web-view task pane that looks up concrete and mortar mix proportions from a bundled
 * SQLite file opened with a password. CreateTaskPane registers one message handler. Each page
 * action either loads saved settings, queries, exports to a spreadsheet, saves settings, or
 * forwards to CostCalculationHelpActions, and every outcome becomes a JSON object with a success
 * flag. A query turns the page's choices into a numeric lookup code by position in fixed option
 * lists, then reads one row and adds derived strength figures. Settings pass through
 * NormalizeConfig on both load and save, so only known keys and allowed values are kept.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    public static class ConcreteMixLookup
    {
        public const string ButtonId = "btnConcreteMixLookup";
        public const string Title = "混凝土配合比查询";
        private const string HtmlName = "ConcreteMixLookup.html";
        private const string DatabaseName = "concrete_mix.xpl";
        /// <summary>
        /// Caps the stored settings text read back on load and the normalized settings JSON before
        /// saving; longer text on load is ignored and the defaults are used.
        /// </summary>
        private const int MaxConfigLength = 4096;
        /// <summary>
        /// Saved settings whose schemaVersion differs from this value keep only helpCollapsed;
        /// every other field reverts to its default.
        /// </summary>
        private const int ConfigSchemaVersion = 2;

        /// <summary>
        /// Builds the pane and wires its handler; both callbacks are required. Any failure while
        /// constructing the control is logged and shown, and null is returned instead of a control.
        /// </summary>
        public static UserControl CreateTaskPane(
            Func<string> loadConfig,
            Action<string> saveConfig)
        {
            if (loadConfig == null) throw new ArgumentNullException("loadConfig");
            if (saveConfig == null) throw new ArgumentNullException("saveConfig");

            try
            {
                var control = new WebViewUserControl(MiravikInfo.GetLocalUrl("CostHtml\\ConcreteMixLookup.html"));
                // Per-pane flag captured by the handler closure; it is 1 while an export runs, so
                // a second export request on the same pane is rejected rather than run
                // concurrently.
                int exporting = 0;
                // The handler returns the response object and, when the request carries no id,
                // also pushes it to the page as a message named after the action plus Response.
                control.RegisterHandler(async (action, payload, id) =>
                {
                    JObject response;
                    try
                    {
                        switch (action)
                        {
                            case "ConcreteMixLoad":
                                // Opening the pane fails here, before any settings are returned,
                                // when the data file is missing or either usable view is empty.
                                EnsureDatabaseReady();
                                response = Success(new
                                {
                                    config = LoadConfig(loadConfig),
                                    isStarred = ReflectionFunction.ReflectionJson_GetByKeyID(ButtonId, "Cost") != null
                                });
                                break;
                            case "ConcreteMixQuery":
                                response = Query(payload);
                                break;
                            case "ConcreteMixExport":
                                // Swaps 0 to 1 atomically; a nonzero result means another export
                                // holds the flag, and the thrown exception becomes an error
                                // response through the catch below.
                                if (Interlocked.CompareExchange(ref exporting, 1, 0) != 0)
                                    throw new InvalidOperationException("配合比正在输出，请稍候。");
                                try
                                {
                                    // The query runs again from the same payload, so the exporter
                                    // receives the same result the page would show; a query that
                                    // throws stops before the exporter is called.
                                    var query = Query(payload);
                                    var result = await ConcreteMixExcelExporter.ExportAsync(payload, query);
                                    if (!result.Success) throw new InvalidOperationException(result.Message);
                                    response = Success(new { sheetName = result.SheetName });
                                    InfoBox.ShowInfo(result.Message);
                                }
                                finally
                                {
                                    // Released in finally so that a failed or thrown export does
                                    // not leave the pane locked out of exporting.
                                    Interlocked.Exchange(ref exporting, 0);
                                }
                                break;
                            case "ConcreteMixSaveConfig":
                                // A missing or non-object config becomes null here, and
                                // NormalizeConfig turns that into the defaults, so arbitrary page
                                // JSON is never stored.
                                var normalizedConfig = NormalizeConfig(payload?["config"] as JObject);
                                saveConfig(normalizedConfig.ToString(Formatting.None));
                                response = Success(null);
                                break;
                            case "ConcreteMixFeedback":
                                response = JObject.FromObject(CostCalculationHelpActions.OpenFeedback(ButtonId, Title));
                                break;
                            case "ConcreteMixFavorite":
                                response = JObject.FromObject(CostCalculationHelpActions.ToggleStar(
                                    ButtonId, Title, "btnConcreteMixLookup_Click", ButtonId, HtmlName));
                                break;
                            case "ConcreteMixHelp":
                                response = JObject.FromObject(CostCalculationHelpActions.OpenHelp(ButtonId, Title, null));
                                break;
                            default:
                                // Unrecognised actions return null at once, skipping the requestId
                                // echo and the outgoing message.
                                return null;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("混凝土配合比操作失败：" + action, ex);
                        var message = FriendlyError(ex);
                        // Input problems, such as rejected options or malformed JSON, are shown as
                        // a warning; everything else, including database and export failures, is
                        // shown as an error.
                        if (ex is ArgumentException || ex is JsonException) InfoBox.ShowWarning(message);
                        else InfoBox.ShowError(message);
                        response = new JObject { ["success"] = false, ["message"] = message };
                    }
                    // Echoes the caller's requestId onto the response on success or failure, so
                    // the page can pair replies with requests.
                    if (payload?["requestId"] != null) response["requestId"] = payload["requestId"].DeepClone();
                    if (string.IsNullOrEmpty(id)) control.SendSafeMessage(action + "Response", response);
                    return response;
                });
                return control;
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建混凝土配合比任务窗格失败", ex);
                InfoBox.ShowError("混凝土配合比任务窗格无法打开：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Validates the mode, builds the lookup code from the payload, and reads at most one row.
        /// Building the code throws ArgumentException on any disallowed choice. Concrete rows must
        /// be marked safe and available, while mortar rows are matched on raw_code alone. A miss
        /// yields a NoData result rather than an exception.
        /// </summary>
        private static JObject Query(JObject payload)
        {
            string mode = ReadText(payload, "mode");
            if (mode != "concrete" && mode != "mortar")
                throw new ArgumentException("请选择混凝土或砂浆配合比。");
            string lookup = mode == "concrete" ? ConcreteCode(payload) : MortarCode(payload);
            using (var db = OpenDatabase())
            {
                if (mode == "concrete")
                {
                    // Only rows flagged safe and available count; other matches are explained by
                    // MissingConcreteResult after this reader is closed.
                    using (var command = new SQLiteCommand("SELECT * FROM concrete_source WHERE effective_lookup_code = @code AND safe_for_lookup = 1 AND availability = 'available' LIMIT 1", db))
                    {
                        command.Parameters.AddWithValue("@code", lookup);
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read()) return Success(ReadConcrete(reader, lookup));
                        }
                    }
                    return MissingConcreteResult(db, lookup);
                }
                using (var command = new SQLiteCommand("SELECT * FROM mortar_source WHERE raw_code = @code LIMIT 1", db))
                {
                    command.Parameters.AddWithValue("@code", lookup);
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read()) return Success(ReadMortar(reader));
                    }
                }
                return NoData("no_data", "该组合没有可用的砂浆配合比，请调整条件。");
            }
        }

        /// <summary>
        /// The grade comes from the first two characters of the lookup code, which GradeCode always
        /// produces as two digits. Standard deviation and assumed total mass step by grade: 4 and
        /// 2360 for 15, 5 and 2400 up to 35, 6 and 2450 above. Design strength is the grade plus
        /// 1.645 times the deviation, rounded to two places away from zero: C30 gives 30 + 8.225 =
        /// 38.225, reported as 38.23.
        /// </summary>
        private static JObject ReadConcrete(SQLiteDataReader reader, string lookupCode)
        {
            string anomaly = Value(reader, "anomaly");
            int grade = int.Parse(lookupCode.Substring(0, 2), CultureInfo.InvariantCulture);
            int stdDev = grade == 15 ? 4 : grade <= 35 ? 5 : 6;
            int totalMass = grade == 15 ? 2360 : grade <= 35 ? 2400 : 2450;
            decimal designStrength = Math.Round(grade + 1.645m * stdDev, 2, MidpointRounding.AwayFromZero);
            // Derived numbers are sent as invariant-culture strings, and database values pass
            // through Value, so nulls arrive as empty strings.
            return new JObject
            {
                ["rawCode"] = Value(reader, "raw_code"),
                ["strengthStdDevMpa"] = stdDev.ToString(CultureInfo.InvariantCulture),
                ["designStrengthMpa"] = designStrength.ToString("F2", CultureInfo.InvariantCulture),
                ["assumedTotalKgPerM3"] = totalMass.ToString(CultureInfo.InvariantCulture),
                ["waterKgPerM3"] = Value(reader, "water_kg_per_m3"),
                ["cementKgPerM3"] = Value(reader, "cement_kg_per_m3"),
                ["sandKgPerM3"] = Value(reader, "sand_kg_per_m3"),
                ["stoneKgPerM3"] = Value(reader, "stone_kg_per_m3"),
                ["waterCementRatio"] = Value(reader, "water_cement_ratio"),
                ["cementRatio"] = Value(reader, "cement_ratio"),
                ["sandRatio"] = Value(reader, "sand_ratio"),
                ["stoneRatio"] = Value(reader, "stone_ratio"),
                ["anomaly"] = anomaly,
                ["anomalyMessage"] = AnomalyMessage(anomaly)
            };
        }

        private static JObject ReadMortar(SQLiteDataReader reader)
        {
            // Mortar rows carry no anomaly column, so both anomaly fields are sent empty and the
            // two result shapes share those keys.
            return new JObject
            {
                ["rawCode"] = Value(reader, "raw_code"),
                ["cementQuantity"] = Value(reader, "cement_quantity"),
                ["sandQuantity"] = Value(reader, "sand_quantity"),
                ["cementRatio"] = Value(reader, "cement_ratio"),
                ["sandRatio"] = Value(reader, "sand_ratio"),
                ["volumeRatioNote"] = Value(reader, "volume_ratio_note"),
                ["anomaly"] = "",
                ["anomalyMessage"] = ""
            };
        }

        /// <summary>
        /// Called only after the strict lookup failed, to give the page a specific reason. Checks
        /// run in order and the first hit wins. First comes a row with that raw_code whose earliest
        /// availability, by source_line, marks placeholder values; then a row whose proposed
        /// corrected key matches but is still ambiguous; otherwise plain no_data.
        /// </summary>
        private static JObject MissingConcreteResult(SQLiteConnection db, string code)
        {
            // A source row exists but does not carry usable values.
            using (var command = new SQLiteCommand("SELECT availability FROM concrete_source WHERE raw_code = @code ORDER BY source_line LIMIT 1", db))
            {
                command.Parameters.AddWithValue("@code", code);
                // Convert.ToString turns a missing row (null) into an empty string, so no match
                // falls through to the next check.
                if (Convert.ToString(command.ExecuteScalar()) == "unavailable_source_values")
                    return NoData("source_placeholder", "该组合没有可用的配合比数值，请调整条件。");
            }
            // A row exists under the proposed corrected key but is not yet safe to display.
            using (var command = new SQLiteCommand("SELECT 1 FROM concrete_source WHERE proposed_corrected_key = @code AND availability = 'ambiguous_source_key' LIMIT 1", db))
            {
                command.Parameters.AddWithValue("@code", code);
                if (command.ExecuteScalar() != null)
                    return NoData("source_key_missing", "该组合的编码尚未核实，暂不提供配合比结果。");
            }
            return NoData("no_data", "该组合没有可用的配合比数值，请调整条件。");
        }

        /// <summary>
        /// Concatenates one segment per choice: the two-digit grade, then 1-based positions in each
        /// option list. C30, 42.5, 碎石, 1.00, 40 and 55-70 give 30 + 2 + 2 + 1 + 4 + 2 = 3022142.
        /// The grade is resolved first because the allowed cement strengths and slump ranges depend
        /// on it.
        /// </summary>
        private static string ConcreteCode(JObject payload)
        {
            string grade = GradeCode(ReadText(payload, "grade").ToUpperInvariant());
            string cement = CementStrengthCode(grade, ReadText(payload, "cementStrengthMpa"));
            string aggregate = OptionCode(ReadText(payload, "aggregateType"), "骨料类型", "卵石", "碎石");
            string reserve = OptionCode(ReadText(payload, "cementReserveFactor"), "水泥富余系数", "1.00", "1.08");
            string maxSize = OptionCode(ReadText(payload, "maxAggregateSizeMm"), "粗骨料最大粒径", "10", "20", "31.5", "40");
            string slump = SlumpCode(grade, ReadText(payload, "slumpRange"));
            return grade + cement + aggregate + reserve + maxSize + slump;
        }

        /// <summary>
        /// Produces three 1-based positions: type, cement strength and grade. The grade list
        /// depends on the type code, so masonry (1) accepts M2.5 to M10.0 and plastering accepts
        /// M15.0 to M25.0; masonry, 32.5 and M2.5 give 111.
        /// </summary>
        private static string MortarCode(JObject payload)
        {
            string type = OptionCode(ReadText(payload, "mortarType"), "砂浆类型", "砌筑砂浆", "抹灰砂浆");
            string strength = OptionCode(ReadText(payload, "cementStrengthMpa"), "水泥强度等级", "32.5", "42.5");
            string grade = ReadText(payload, "mortarGrade").ToUpperInvariant();
            string gradeCode = type == "1"
                ? OptionCode(grade, "砂浆强度等级", "M2.5", "M5.0", "M7.5", "M10.0")
                : OptionCode(grade, "砂浆强度等级", "M15.0", "M20.0", "M25.0");
            return type + strength + gradeCode;
        }

        /// <summary>
        /// Maps the nine allowed labels C15 to C55 onto two-digit codes; the caller upper-cases the
        /// input, and anything else is rejected as out of range.
        /// </summary>
        private static string GradeCode(string grade)
        {
            switch (grade)
            {
                case "C15": return "15";
                case "C20": return "20";
                case "C25": return "25";
                case "C30": return "30";
                case "C35": return "35";
                case "C40": return "40";
                case "C45": return "45";
                case "C50": return "50";
                case "C55": return "55";
                default: throw new ArgumentException("混凝土强度等级不在可查询范围内。");
            }
        }

        /// <summary>
        /// Allowed cement strengths narrow with grade, and the returned position is within that
        /// grade's own list: 42.5 codes as 2 for C30 but as 1 for C35.
        /// </summary>
        private static string CementStrengthCode(string gradeCode, string strength)
        {
            switch (gradeCode)
            {
                case "15": return OptionCode(strength, "水泥强度等级", "32.5");
                case "20":
                case "25":
                case "30": return OptionCode(strength, "水泥强度等级", "32.5", "42.5");
                case "35":
                case "40": return OptionCode(strength, "水泥强度等级", "42.5", "52.5");
                case "45":
                case "50": return OptionCode(strength, "水泥强度等级", "52.5", "62.5");
                case "55": return OptionCode(strength, "水泥强度等级", "62.5");
                default: throw new ArgumentException("混凝土强度等级不在可查询范围内。");
            }
        }

        /// <summary>
        /// Normalizes en dash, em dash, full-width tilde and ASCII tilde to a hyphen and strips mm
        /// units and spaces, so 55～70 mm becomes 55-70. C15 and C55 use the lower slump list and
        /// other grades the higher one, so 75-90 is rejected for C15.
        /// </summary>
        private static string SlumpCode(string gradeCode, string range)
        {
            range = range.Replace("–", "-").Replace("—", "-").Replace("～", "-").Replace("~", "-")
                .Replace("mm", "").Replace("MM", "").Replace(" ", "");
            return gradeCode == "15" || gradeCode == "55"
                ? OptionCode(range, "坍落度", "10-30", "35-50", "55-70")
                : OptionCode(range, "坍落度", "35-50", "55-70", "75-90");
        }

        /// <summary>
        /// Returns the 1-based position of the first case-insensitive ordinal match as a string;
        /// for example, 31.5 among the four aggregate sizes gives 3. No match, including an empty
        /// value, throws ArgumentException naming the field.
        /// </summary>
        private static string OptionCode(string value, string label, params string[] options)
        {
            for (int index = 0; index < options.Length; index++)
                if (string.Equals(value, options[index], StringComparison.OrdinalIgnoreCase))
                    return (index + 1).ToString(CultureInfo.InvariantCulture);
            throw new ArgumentException(label + "不在当前等级可选范围内，请重新选择。");
        }

        /// <summary>
        /// A null payload, a missing key or a JSON null all yield an empty string, which every
        /// option list then rejects.
        /// </summary>
        private static string ReadText(JObject payload, string key)
        {
            return payload?[key]?.ToString().Trim() ?? string.Empty;
        }

        /// <summary>
        /// Database NULL and absent values become empty strings, so the page always receives a
        /// string.
        /// </summary>
        private static string Value(SQLiteDataReader reader, string column)
        {
            var value = reader[column];
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
        }

        /// <summary>
        /// Unknown non-empty anomaly codes get a generic review notice rather than being dropped;
        /// an empty code means no notice.
        /// </summary>
        private static string AnomalyMessage(string anomaly)
        {
            switch (anomaly)
            {
                case "":
                    return "";
                case "duplicate_raw_code":
                    return "该组合存在重复编码，请复核后使用。";
                case "ratio_differs_from_quantities":
                    return "材料用量与质量比计算值不一致，请复核后使用。";
                case "unusual_material_mass_total":
                    return "该记录的材料质量合计与常见取值不同，请复核后使用。";
                default:
                    return "该记录存在数据异常，请复核后使用。";
            }
        }

        /// <summary>
        /// Opens a fresh read-only connection that the caller must dispose. The file must exist
        /// under Resources/data in the install folder, and a non-blank password must be available;
        /// each gap throws a type that FriendlyError maps to reinstall advice. Pooling is off, so
        /// disposing the connection closes the file.
        /// </summary>
        private static SQLiteConnection OpenDatabase()
        {
            string installRoot = MiravikInfo.CurrentPath;
            string dbPath = Path.Combine(installRoot, "Resources", "data", DatabaseName);
            if (!File.Exists(dbPath))
                throw new FileNotFoundException("混凝土配合比数据库未随程序安装。", dbPath);
            string password = SecureStorageSQLite.GetDatabasePassword();
            if (string.IsNullOrWhiteSpace(password))
                throw new InvalidDataException("混凝土配合比数据库加密设置缺失。");
            var connectionString = new SQLiteConnectionStringBuilder
            {
                DataSource = dbPath,
                Password = password,
                ReadOnly = true,
                FailIfMissing = true,
                Pooling = false
            }.ConnectionString;
            var db = new SQLiteConnection(connectionString);
            try
            {
                // If opening fails, the connection is disposed before the exception is rethrown,
                // so no handle is left open.
                db.Open();
                return db;
            }
            catch
            {
                db.Dispose();
                throw;
            }
        }

        /// <summary>
        /// One query returns both usable-view row counts; a missing row or either count of zero
        /// throws InvalidDataException, which is reported as an unreadable or incomplete database.
        /// </summary>
        private static void EnsureDatabaseReady()
        {
            using (var db = OpenDatabase())
            using (var command = new SQLiteCommand("SELECT (SELECT COUNT(*) FROM concrete_usable), (SELECT COUNT(*) FROM mortar_usable)", db))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read() || Convert.ToInt32(reader.GetValue(0)) == 0 || Convert.ToInt32(reader.GetValue(1)) == 0)
                    throw new InvalidDataException("混凝土配合比数据库没有可查询的记录。");
            }
        }

        /// <summary>
        /// Never throws: blank text, text over MaxConfigLength, invalid JSON or a failing callback
        /// all end in the defaults, and errors are only logged.
        /// </summary>
        private static JObject LoadConfig(Func<string> loadConfig)
        {
            try
            {
                string text = loadConfig();
                if (!string.IsNullOrWhiteSpace(text) && text.Length <= MaxConfigLength)
                    return NormalizeConfig(JObject.Parse(text));
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取混凝土配合比设置失败，使用默认参数", ex);
            }
            return NormalizeConfig(null);
        }

        /// <summary>
        /// Starts from the defaults and copies each known key from source only when it is a string
        /// in the allowed list, so unknown keys and bad values are dropped silently. Dependent keys
        /// are checked after the key they depend on, against lists chosen from the already-resolved
        /// grade or mortar type. Reordering these calls would validate against the wrong list.
        /// </summary>
        private static JObject NormalizeConfig(JObject source)
        {
            var config = new JObject
            {
                ["schemaVersion"] = ConfigSchemaVersion,
                ["mode"] = "concrete",
                ["grade"] = "C30",
                ["concreteCementStrengthMpa"] = "42.5",
                ["aggregateType"] = "碎石",
                ["cementReserveFactor"] = "1.00",
                ["maxAggregateSizeMm"] = "40",
                ["slumpRange"] = "55-70",
                ["mortarType"] = "砌筑砂浆",
                ["mortarCementStrengthMpa"] = "32.5",
                ["mortarGrade"] = "M2.5",
                ["helpCollapsed"] = true
            };
            if (source == null) return config;

            // helpCollapsed is copied before the version check, so it survives even when the rest
            // of an older or unversioned config is discarded.
            var helpCollapsed = source["helpCollapsed"];
            if (helpCollapsed != null && helpCollapsed.Type == JTokenType.Boolean)
                config["helpCollapsed"] = helpCollapsed.DeepClone();

            var schemaVersion = source["schemaVersion"];
            // Requires a JSON integer equal to ConfigSchemaVersion; a string "2" or a float fails,
            // and the defaults are kept.
            if (schemaVersion == null || schemaVersion.Type != JTokenType.Integer
                || schemaVersion.ToString() != ConfigSchemaVersion.ToString(CultureInfo.InvariantCulture))
                return config;

            SetAllowedConfig(config, source, "mode", "concrete", "mortar");
            SetAllowedConfig(config, source, "grade", "C15", "C20", "C25", "C30", "C35", "C40", "C45", "C50", "C55");
            string[] cementOptions = ConcreteCementOptions((string)config["grade"]);
            // Resets the cement default to suit the chosen grade before the saved value is tried,
            // because 42.5 is not allowed for C15, C45, C50 or C55. This gives 32.5 for C15 and
            // 52.5 for C45.
            config["concreteCementStrengthMpa"] = PreferredConcreteCement(cementOptions);
            SetAllowedConfig(config, source, "concreteCementStrengthMpa", cementOptions);
            SetAllowedConfig(config, source, "aggregateType", "卵石", "碎石");
            SetAllowedConfig(config, source, "cementReserveFactor", "1.00", "1.08");
            SetAllowedConfig(config, source, "maxAggregateSizeMm", "10", "20", "31.5", "40");
            // Uses the same grade split as SlumpCode; a saved 75-90 with grade C15 leaves the
            // default 55-70, which is valid in both lists.
            if ((string)config["grade"] == "C15" || (string)config["grade"] == "C55")
                SetAllowedConfig(config, source, "slumpRange", "10-30", "35-50", "55-70");
            else
                SetAllowedConfig(config, source, "slumpRange", "35-50", "55-70", "75-90");
            SetAllowedConfig(config, source, "mortarType", "砌筑砂浆", "抹灰砂浆");
            SetAllowedConfig(config, source, "mortarCementStrengthMpa", "32.5", "42.5");
            if ((string)config["mortarType"] == "砌筑砂浆")
            {
                SetAllowedConfig(config, source, "mortarGrade", "M2.5", "M5.0", "M7.5", "M10.0");
            }
            else
            {
                // The default M2.5 belongs only to masonry mortar, so plastering gets its own
                // default before the saved grade is tried.
                config["mortarGrade"] = "M15.0";
                SetAllowedConfig(config, source, "mortarGrade", "M15.0", "M20.0", "M25.0");
            }
            // Reached in practice on save, where the exception is shown as a warning; on load it
            // would be caught and logged.
            if (config.ToString(Formatting.None).Length > MaxConfigLength)
                throw new ArgumentException("配合比查询设置过长，无法保存。");
            return config;
        }

        /// <summary>
        /// Leaves config untouched for a missing or non-string token, or for a trimmed value not
        /// exactly and case-sensitively in options; for example, a numeric 40 for
        /// maxAggregateSizeMm keeps the default.
        /// </summary>
        private static void SetAllowedConfig(JObject config, JObject source, string key, params string[] options)
        {
            var token = source[key];
            if (token == null || token.Type != JTokenType.String) return;
            string value = ((string)token)?.Trim();
            if (!string.IsNullOrEmpty(value) && Array.IndexOf(options, value) >= 0)
                config[key] = value;
        }

        /// <summary>
        /// Uses the same grade-to-cement table as CementStrengthCode, keyed by label; any unlisted
        /// grade falls to the C55 list, though NormalizeConfig only passes allowed grades.
        /// </summary>
        private static string[] ConcreteCementOptions(string grade)
        {
            switch (grade)
            {
                case "C15": return new[] { "32.5" };
                case "C20":
                case "C25":
                case "C30": return new[] { "32.5", "42.5" };
                case "C35":
                case "C40": return new[] { "42.5", "52.5" };
                case "C45":
                case "C50": return new[] { "52.5", "62.5" };
                default: return new[] { "62.5" };
            }
        }

        /// <summary>
        /// Picks 42.5 when allowed, else 52.5, else the first option; ConcreteCementOptions never
        /// returns an empty array.
        /// </summary>
        private static string PreferredConcreteCement(string[] options)
        {
            if (Array.IndexOf(options, "42.5") >= 0) return "42.5";
            if (Array.IndexOf(options, "52.5") >= 0) return "52.5";
            return options[0];
        }

        /// <summary>
        /// Wraps data as a success response; null data becomes an explicit JSON null rather than a
        /// missing key.
        /// </summary>
        private static JObject Success(object data)
        {
            return new JObject
            {
                ["success"] = true,
                ["data"] = data == null ? JValue.CreateNull() : JToken.FromObject(data)
            };
        }

        /// <summary>
        /// No-result answers still report success, with null data plus a status code and message,
        /// so the page can show the reason without treating it as a failure.
        /// </summary>
        private static JObject NoData(string status, string message)
        {
            return new JObject
            {
                ["success"] = true,
                ["data"] = JValue.CreateNull(),
                ["status"] = status,
                ["message"] = message
            };
        }

        /// <summary>
        /// Maps missing files and database, native-library or access failures to reinstall advice,
        /// and malformed JSON to a re-select hint. Other messages pass through unchanged, including
        /// option errors and export messages.
        /// </summary>
        private static string FriendlyError(Exception ex)
        {
            if (ex is FileNotFoundException)
                return "混凝土配合比数据文件缺失，请重新安装或修复易造价。";
            if (ex is SQLiteException || ex is InvalidDataException || ex is DllNotFoundException ||
                ex is BadImageFormatException || ex is UnauthorizedAccessException)
                return "混凝土配合比数据库无法读取或数据不完整，请重新安装或修复易造价。";
            if (ex is JsonException)
                return "配合比查询参数格式不正确，请重新选择后再试。";
            return ex.Message;
        }
    }
}
