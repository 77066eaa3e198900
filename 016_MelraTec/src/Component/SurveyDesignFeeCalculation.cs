/*
 * Backs a survey and design fee calculator that runs in a web view, either docked as a task pane
 * or in a standalone window. Before any view opens, EnsureDatabase builds a local SQLite file of
 * option lists and base price tables, and fills it from a JSON seed file. Actions from the page
 * all arrive at one dispatcher, which resolves a profile and sends each action to calculation,
 * settings, parameter file, Excel or help helpers. The database path, the once-per-process
 * initialization flag and the profile lookup are shared by every entry point.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.Model;
using Miravik.SQLite;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    public static partial class SurveyDesignFeeCalculation
    {
        private const string StandardCode = "SURVEY_DESIGN_2002_HIGHWAY";
        private const string DefaultProfileCode = "Highway";
        private const string ControlId = "btnHighwaySurveyDesignFee2002Calculation";
        private const string CallbackName = "btnHighwaySurveyDesignFee2002Calculation_Click";
        private const string CommonHelpKeyId = "SurveyDesignFee2002Help";
        private const string HtmlFileName = "SurveyDesignFeeCalculation.html";
        private const string DatabaseFileName = "SurveyDesignFeeCalculation.db";
        private const string SeedDataFileName = "SurveyDesignFeeSeed.json";
        /// <summary>
        /// Written as the SeedVersion metadata value after a full reseed and compared on each
        /// start, so raising it forces the tables to be wiped and rebuilt from the seed file.
        /// </summary>
        private const int SeedVersion = 30;
        private const int MaxSurveyInputRows = 500;
        private const int MaxDesignInputRows = 500;
        private const int MaxResultDecimals = 6;
        /// <summary>
        /// Set only after tables are created and seeded without an exception, so a failed
        /// initialization is retried on the next EnsureDatabase call.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Ignores null and non-COM objects, and swallows any error from the release so that
        /// cleanup never interrupts report output.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            if (comObject == null || !Marshal.IsComObject(comObject)) return;
            try { Marshal.ReleaseComObject(comObject); } catch { }
        }

        /// <summary>
        /// Returns the A1 address with the absolute markers removed, so "$B$3" becomes "B3". If
        /// Excel refuses the address call, it logs the error and falls back to row and column,
        /// giving "R3C2" for row 3, column 2. A null range, or a failure in the fallback too,
        /// yields an empty string.
        /// </summary>
        private static string GetSafeRangeAddress(Range range)
        {
            if (range == null) return string.Empty;
            try
            {
                object address = range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                if (address != null)
                {
                    return Convert.ToString(address).Replace("$", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info("生成勘察设计费计算书获取区域地址失败，使用行列兜底: " + ex.Message);
            }
            try
            {
                return "R" + range.Row + "C" + range.Column;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Lives under the application base directory in Resources\data, beside the seed JSON, so
        /// the database and its source data travel with the install.
        /// </summary>
        private static string DatabasePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", DatabaseFileName);
        private static string SeedDataPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", SeedDataFileName);
        /// <summary>
        /// Settings are stored per user under roaming AppData, one file per normalized profile
        /// code, so " Highway " and a blank code both map to
        /// SurveyDesignFeeCalculation.Highway.json.
        /// </summary>
        private static string UserSettingsPath(string profileCode)
        {
            string normalizedProfileCode = NormalizeProfileCode(profileCode);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelraTec", "Settings", "SurveyDesignFeeCalculation." + normalizedProfileCode + ".json");
        }

        /// <summary>
        /// Ensures the database exists before creating the web view, so the page's first startup
        /// request can query it. The pane registers the three-argument handler, which always uses
        /// the default profile. On failure it logs, shows the error and returns null, so callers
        /// must handle a missing pane.
        /// </summary>
        public static UserControl CreateTaskPane()
        {
            try
            {
                EnsureDatabase();
                var panel = new WebViewUserControl(MiravikInfo.GetLocalUrl(@"CostHtml\SurveyDesignFeeCalculation.html"));
                panel.RegisterHandler(HandleWebActionAsync);
                return panel;
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建勘察设计费任务窗格失败", ex);
                InfoBox.ShowError("打开勘察设计费计算失败：" + ex.Message);
                return null;
            }
        }

        public static void ShowForm()
        {
            ShowForm(DefaultProfileCode);
        }

        /// <summary>
        /// Resolves the profile once and captures its code in the handler closure, so every action
        /// from this window uses that profile; an unknown code still opens a window, using the
        /// fallback profile.
        /// </summary>
        public static void ShowForm(string profileCode)
        {
            try
            {
                EnsureDatabase();
                var profile = GetProfileDefinition(profileCode);
                var form = new WebViewForm(MiravikInfo.GetLocalUrl(@"CostHtml\SurveyDesignFeeCalculation.html"), WindowSizeType.Large, false, true, true)
                {
                    Text = profile.Title
                };
                form.RegisterHandler((action, payload, id) => HandleWebActionAsync(action, payload, id, profile.Code));
                form.Show();
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开勘察设计费独立窗体失败", ex);
                InfoBox.ShowError("打开勘察设计费计算失败：" + ex.Message);
            }
        }

        public static object OpenHelp(string controlId, string fallbackTitle)
        {
            return CostCalculationHelpActions.OpenHelp(controlId, fallbackTitle, string.Empty, CommonHelpKeyId);
        }

        /// <summary>
        /// Entry used by the task pane, where no profile is chosen; it forwards with the default
        /// profile code.
        /// </summary>
        private static async Task<JToken> HandleWebActionAsync(string action, JObject payload, string id)
        {
            return await HandleWebActionAsync(action, payload, id, DefaultProfileCode);
        }

        /// <summary>
        /// Profile resolution happens outside the try block, so an error there reaches the caller
        /// without the action log entry. Each result is wrapped with JToken.FromObject for the
        /// page.
        /// </summary>
        private static async Task<JToken> HandleWebActionAsync(string action, JObject payload, string id, string profileCode)
        {
            var profile = GetProfileDefinition(profileCode);
            try
            {
                switch (action)
                {
                    case "GetSurveyDesignFeeStartup":
                        return JToken.FromObject(GetStartup(profile.Code));
                    case "CalculateSurveyDesignFee":
                        return JToken.FromObject(CalculateFromPayload(payload, profile.Code));
                    case "GetSurveyDesignFeeUserSettings":
                        return JToken.FromObject(GetUserSettings(profile.Code));
                    case "SaveSurveyDesignFeeUserSettings":
                        return JToken.FromObject(SaveUserSettings(payload, profile.Code));
                    case "SaveSurveyDesignFeeParametersToFile":
                        return JToken.FromObject(SaveParametersToFile(payload, profile.Code));
                    case "LoadSurveyDesignFeeParametersFromFile":
                        return JToken.FromObject(LoadParametersFromFile(profile.Code));
                    case "ResetSurveyDesignFeeDefaults":
                        return JToken.FromObject(GetDefaultParameters(GetStageCodeFromPayload(payload), profile.Code));
                    // Actions that touch the workbook go through RunOnExcelStaAsync. Because of
                    // ConfigureAwait(false), the JToken conversion after the await need not run on
                    // the calling context.
                    case "ReadActiveCellValue":
                        return JToken.FromObject(await RunOnExcelStaAsync<object>(() => ReadActiveCellValue()).ConfigureAwait(false));
                    case "InsertSurveyDesignFeeReportToExcel":
                        return JToken.FromObject(await RunOnExcelStaAsync<object>(() => InsertReportToExcel(payload, profile.Code)).ConfigureAwait(false));
                    case "OpenSurveyDesignFeeFeedback":
                        return JToken.FromObject(CostCalculationHelpActions.OpenFeedback(profile.ControlId, profile.Title));
                    case "ToggleSurveyDesignFeeStar":
                        return JToken.FromObject(CostCalculationHelpActions.ToggleStar(profile.ControlId, profile.Title, profile.CallbackName, profile.ControlId, HtmlFileName));
                    case "OpenSurveyDesignFeeHelp":
                        return JToken.FromObject(OpenHelp(profile.ControlId, profile.Title));
                    // An unrecognised action is logged and answered with null instead of an error,
                    // so the page receives an empty result.
                    default:
                        LogHelper.WriteLog("未知的勘察设计费计算操作: " + action);
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Logs the action name with the message and rethrows, so the web bridge still sees
                // the failure.
                LogHelper.Error(string.Format("勘察设计费计算处理异常: action={0}, error={1}", action, ex.Message), ex);
                throw;
            }
        }

        /// <summary>
        /// Uses double-checked locking: the first test skips the lock once setup is done, and the
        /// second stops a thread that waited on the lock from repeating setup. The order matters,
        /// because tables must exist before SeedIfNeeded queries them.
        /// </summary>
        private static void EnsureDatabase()
        {
            if (_initialized) return;
            lock (InitLock)
            {
                if (_initialized) return;
                string dir = Path.GetDirectoryName(DatabasePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                SqliteHelper.CreateDatabaseIfNotExists(DatabasePath);
                CreateTables();
                SeedIfNeeded();
                _initialized = true;
            }
        }

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so running this on an existing database leaves
        /// tables and data intact. SurveyDesignOption is unique on Category plus Code, so a seed
        /// list that repeats a code within a category makes the insert fail.
        /// </summary>
        private static void CreateTables()
        {
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS SurveyDesignMetadata (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
)");
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS SurveyDesignOption (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Category TEXT NOT NULL,
    Code TEXT NOT NULL,
    Name TEXT NOT NULL,
    Value REAL,
    JsonData TEXT,
    SortNo INTEGER NOT NULL,
    UNIQUE(Category, Code)
)");
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS SurveyBasePrice (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StandardCode TEXT NOT NULL,
    Stage TEXT NOT NULL,
    RoadGrade TEXT NOT NULL,
    Complexity TEXT NOT NULL,
    BasePriceWanPerKm REAL NOT NULL,
    SortNo INTEGER NOT NULL
)");
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS DesignBasePrice (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StandardCode TEXT NOT NULL,
    ChargeAmountWan REAL NOT NULL,
    BasePriceWan REAL NOT NULL,
    SortNo INTEGER NOT NULL
)");
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS SurveyPiecewiseBasePrice (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StandardCode TEXT NOT NULL,
    Code TEXT NOT NULL,
    LengthKm REAL NOT NULL,
    BasePriceYuan REAL NOT NULL,
    SortNo INTEGER NOT NULL
)");
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS DesignWorkloadBasePrice (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StandardCode TEXT NOT NULL,
    ProfileCode TEXT NOT NULL,
    Code TEXT NOT NULL,
    Name TEXT NOT NULL,
    Unit TEXT NOT NULL,
    Stage TEXT NOT NULL,
    Complexity TEXT NOT NULL,
    BasePriceWan REAL NOT NULL,
    Basis TEXT NOT NULL,
    SortNo INTEGER NOT NULL
)");
        }

        /// <summary>
        /// The tables are reseeded unless two conditions both hold: the stored SeedVersion is at
        /// least the constant, and SurveyBasePrice holds at least that many rows for StandardCode.
        /// A missing metadata row counts as version 0.
        /// </summary>
        private static void SeedIfNeeded()
        {
            var version = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, "SELECT Value FROM SurveyDesignMetadata WHERE Key = 'SeedVersion'") ?? 0);
            var baseCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, "SELECT COUNT(*) FROM SurveyBasePrice WHERE StandardCode = @Code", null, new Dictionary<string, object> { { "@Code", StandardCode } }) ?? 0);
            if (version >= SeedVersion && baseCount >= SeedVersion) return;

            // The seed file is loaded before anything is deleted, so a missing or malformed file
            // throws while the old data is still intact.
            JObject seed = LoadSeed();
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM SurveyDesignOption");
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM SurveyBasePrice");
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM SurveyPiecewiseBasePrice");
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM DesignBasePrice");
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM DesignWorkloadBasePrice");
            // Metadata is cleared with the data, and the version row is written back only at the
            // very end. If seeding stops partway, the next start therefore finds no version and
            // reseeds.
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM SurveyDesignMetadata");

            InsertOptions("Stage", seed["stages"]);
            InsertOptions("RoadGrade", seed["roadGrades"]);
            InsertOptions("Complexity", seed["complexities"]);
            InsertOptions("SurveyItemType", seed["surveyItemTypes"]);
            InsertOptions("DesignItemType", seed["designItemTypes"]);
            InsertOptions("SurveyAdditionalFactor", seed["surveyAdditionalFactors"]);
            InsertOptions("ProfessionalFactor", seed["professionalFactors"]);
            InsertOptions("DesignComplexityFactor", seed["designComplexityFactors"]);
            InsertOptions("DesignAdditionalFactor", seed["designAdditionalFactors"]);
            InsertOptions("StageRatio", seed["stageRatios"]);

            int sortNo = 1;
            // The surveyBasePrices and designBasePrices arrays must be present, since a missing
            // key leaves a null for OfType. Non-object entries are skipped. SortNo restarts at 1
            // for each table and follows the seed file order.
            foreach (JObject item in ((System.Collections.IEnumerable)seed["surveyBasePrices"]).OfType<JObject>())
            {
                SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT INTO SurveyBasePrice (StandardCode, Stage, RoadGrade, Complexity, BasePriceWanPerKm, SortNo)
VALUES (@StandardCode, @Stage, @RoadGrade, @Complexity, @BasePriceWanPerKm, @SortNo)", null,
                    new SQLiteParameter("@StandardCode", StandardCode),
                    new SQLiteParameter("@Stage", GetString(item, "stage", "")),
                    new SQLiteParameter("@RoadGrade", GetString(item, "roadGrade", "")),
                    new SQLiteParameter("@Complexity", GetString(item, "complexity", "")),
                    new SQLiteParameter("@BasePriceWanPerKm", GetDouble(item, "basePriceWanPerKm", 0)),
                    new SQLiteParameter("@SortNo", sortNo++));
            }

            sortNo = 1;
            foreach (JObject item in ((System.Collections.IEnumerable)seed["designBasePrices"]).OfType<JObject>())
            {
                SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT INTO DesignBasePrice (StandardCode, ChargeAmountWan, BasePriceWan, SortNo)
VALUES (@StandardCode, @ChargeAmountWan, @BasePriceWan, @SortNo)", null,
                    new SQLiteParameter("@StandardCode", StandardCode),
                    new SQLiteParameter("@ChargeAmountWan", GetDouble(item, "chargeAmountWan", 0)),
                    new SQLiteParameter("@BasePriceWan", GetDouble(item, "basePriceWan", 0)),
                    new SQLiteParameter("@SortNo", sortNo++));
            }

            sortNo = 1;
            // The piecewise and workload arrays are optional; a missing key becomes an empty
            // JArray, and their tables are then left empty.
            foreach (JObject item in ((System.Collections.IEnumerable)(seed["surveyPiecewiseBasePrices"] ?? new JArray())).OfType<JObject>())
            {
                SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT INTO SurveyPiecewiseBasePrice (StandardCode, Code, LengthKm, BasePriceYuan, SortNo)
VALUES (@StandardCode, @Code, @LengthKm, @BasePriceYuan, @SortNo)", null,
                    new SQLiteParameter("@StandardCode", StandardCode),
                    new SQLiteParameter("@Code", GetString(item, "code", "")),
                    new SQLiteParameter("@LengthKm", GetDouble(item, "lengthKm", 0)),
                    new SQLiteParameter("@BasePriceYuan", GetDouble(item, "basePriceYuan", 0)),
                    new SQLiteParameter("@SortNo", sortNo++));
            }

            sortNo = 1;
            foreach (JObject item in ((System.Collections.IEnumerable)(seed["designWorkloadBasePrices"] ?? new JArray())).OfType<JObject>())
            {
                SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT INTO DesignWorkloadBasePrice (StandardCode, ProfileCode, Code, Name, Unit, Stage, Complexity, BasePriceWan, Basis, SortNo)
VALUES (@StandardCode, @ProfileCode, @Code, @Name, @Unit, @Stage, @Complexity, @BasePriceWan, @Basis, @SortNo)", null,
                    new SQLiteParameter("@StandardCode", StandardCode),
                    new SQLiteParameter("@ProfileCode", GetString(item, "profileCode", "")),
                    new SQLiteParameter("@Code", GetString(item, "code", "")),
                    new SQLiteParameter("@Name", GetString(item, "name", "")),
                    new SQLiteParameter("@Unit", GetString(item, "unit", "")),
                    new SQLiteParameter("@Stage", GetString(item, "stage", "")),
                    new SQLiteParameter("@Complexity", GetString(item, "complexity", "")),
                    new SQLiteParameter("@BasePriceWan", GetDouble(item, "basePriceWan", 0)),
                    new SQLiteParameter("@Basis", GetString(item, "basis", "")),
                    new SQLiteParameter("@SortNo", sortNo++));
            }

            // Stored as invariant-culture text because the Value column is TEXT; SeedIfNeeded
            // converts it back with Convert.ToInt32.
            SqliteHelper.ExecuteNonQuery(DatabasePath, "INSERT INTO SurveyDesignMetadata (Key, Value) VALUES ('SeedVersion', @Version)", null,
                new SQLiteParameter("@Version", SeedVersion.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Throws FileNotFoundException naming the path when the seed is absent; JSON syntax errors
        /// from JObject.Parse propagate unchanged to EnsureDatabase's caller.
        /// </summary>
        private static JObject LoadSeed()
        {
            if (!File.Exists(SeedDataPath)) throw new FileNotFoundException("未找到勘察设计费标准数据文件", SeedDataPath);
            return JObject.Parse(File.ReadAllText(SeedDataPath));
        }

        /// <summary>
        /// Null, empty or whitespace-only codes become the default profile code; other codes are
        /// trimmed but keep their case.
        /// </summary>
        private static string NormalizeProfileCode(string profileCode)
        {
            return string.IsNullOrWhiteSpace(profileCode) ? DefaultProfileCode : profileCode.Trim();
        }

        /// <summary>
        /// Matches the trimmed code against the definitions without regard to case. An unrecognised
        /// code returns the first definition in the list instead of throwing, so every caller
        /// always gets a usable profile.
        /// </summary>
        private static SurveyDesignProfileDefinition GetProfileDefinition(string profileCode)
        {
            string normalized = NormalizeProfileCode(profileCode);
            foreach (var profile in GetProfileDefinitions())
            {
                if (string.Equals(profile.Code, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return profile;
                }
            }
            return GetProfileDefinitions()[0];
        }
    }
}
