/*
 * Hosts a WebView2 task pane that calculates consulting fees under tiered charge standards, keeps
 * each standard's rate data in a local SQLite file, and writes formatted calculation reports or
 * opens templates in the Excel host. CreateTaskPane first makes sure the database exists and is
 * seeded, then sends each allowed page message to a handler: catalog and startup data come from
 * the tables, calculations go through ChargeStandardRules with brackets looked up by item and
 * factor, and Excel work is marshalled through RunOnExcelStaAsync. The seed version stored in
 * ChargeMetadata decides whether the rate tables are wiped and rebuilt from built-in data, the
 * catalog and an optional JSON file. Report writing estimates the layout, checks that it fits the
 * sheet, then writes rows top to bottom inside an undo transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using MelraTec.Common;
using Miravik.License;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;
using Miravik.SQLite;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelApplicationResolver = MelraTec.Common.ExcelApplicationResolver;

namespace MelraTec.Component
{
    public static class ChargeStandardCalculation
    {
        /// <summary>
        /// Default standard code: CreateContext falls back to it for a blank code, SeedZjx2013
        /// writes its full data set, InsertAddon files every add-on under it, and the JSON seeding
        /// skips it so the built-in data is not overwritten.
        /// </summary>
        private const string StandardCodeZjx2013 = "ZJX_2013_35";
        private const string DatabaseFileName = "ChargeStandardCalculation.db";
        private const string SeedDataFileName = "ChargeStandardSeed.json";
        private const string ChargeStandardHelpFeatureKey = "menuTechnicalConsultation";
        private const string ChargeStandardFeedbackCode = "ChargeStandardCalculation";
        private const string ChargeStandardFeedbackName = "收费标准计算";
        private const string ChargeStandardHelpUrl = "https://help.example/charge-standard/calculation";
        /// <summary>
        /// Compared with the version stored in ChargeMetadata; raising it makes the next
        /// EnsureDatabase wipe and rebuild every standard, item, factor, bracket and add-on row.
        /// </summary>
        private const int SeedVersion = 6;
        internal const int MaxAddonSelectionCount = 200;
        /// <summary>
        /// InitLock and _initialized together make EnsureDatabase run its create-and-seed work once
        /// per process, even when several task panes open at the same time.
        /// </summary>
        private static readonly object InitLock = new object();
        private static bool _initialized;
        /// <summary>
        /// Cached once from the catalog; GetStandardDefinition and SeedStandardDefinitions both
        /// read this array.
        /// </summary>
        private static readonly ChargeStandardDefinition[] StandardDefinitions = ChargeStandardCatalog.Definitions;

        /// <summary>
        /// Returns the cell address for the page without dollar signs, so "$C$5" becomes "C5". If
        /// reading Address throws, it falls back to row/column form such as "R5C3", and it returns
        /// an empty string when even that fails or the range is null.
        /// </summary>
        private static string GetSafeRangeAddress(Excel.Range range)
        {
            if (range == null) return string.Empty;
            try
            {
                object address = range.Address[Missing.Value, Missing.Value, Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value];
                if (address != null)
                {
                    return Convert.ToString(address).Replace("$", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Info($"收费标准计算获取区域地址失败，使用行列兜底: {ex.Message}");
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
        /// The database sits in Resources\data under the application base directory; EnsureDatabase
        /// creates the folder if it is missing.
        /// </summary>
        private static string DatabasePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", DatabaseFileName); }
        }

        /// <summary>
        /// Opens the pane without a config store, so GetChargeStandardConfig returns an empty
        /// filtered object and SaveChargeStandardConfig throws.
        /// </summary>
        public static UserControl CreateTaskPane(string standardCode)
        {
            return CreateTaskPane(standardCode, null, null);
        }

        /// <summary>
        /// Builds the task pane control and its message handler. Returns null after logging and
        /// showing an error if database setup, context creation or control construction fails, so
        /// callers must handle a null control.
        /// </summary>
        public static UserControl CreateTaskPane(string standardCode, Func<string> loadConfig, Action<string> saveConfig)
        {
            try
            {
                // The database must be ready before CreateContext, because CreateContext reads the
                // standard row to get its title.
                EnsureDatabase();
                // context is captured by the handler below and replaced by SelectChargeStandard,
                // so later actions that omit standardCode fall back to the most recently selected
                // standard.
                var context = CreateContext(standardCode);
                var localUrl = MiravikInfo.GetLocalUrl("CostHtml\\ChargeStandardCalculation.html");
                Microsoft.Web.WebView2.Core.CoreWebView2 coreWebView2 = null;
                const string mappedUrl = "https://miravik.local/CostHtml/ChargeStandardCalculation.html";
                // A source is accepted when it equals, ignoring case, either the local file URL of
                // the page or its mapped virtual-host URL.
                Func<string, bool> trustedSource = source =>
                    string.Equals(source, localUrl, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(source, mappedUrl, StringComparison.OrdinalIgnoreCase);
                // Only these action names pass the message filter; a name missing here is rejected
                // before it reaches the switch below.
                var allowedActions = new HashSet<string>(StringComparer.Ordinal)
                {
                    "GetChargeStandardStartup", "GetChargeStandardCapabilities", "GetChargeStandardCatalog", "SelectChargeStandard",
                    "GetChargeStandardConfig", "SaveChargeStandardConfig", "CalculateChargeStandard",
                    "ReadActiveCellValue", "InsertChargeStandardReportToExcel", "OpenChargeStandardTemplate",
                    "OpenChargeStandardFeedback", "ToggleChargeStandardStar", "OpenChargeStandardHelp",
                    "TASK_PANE_ACTIVE", "dragWindow"
                };
                // The filter accepts a message only after the core has been captured, and only
                // when both the sending source and the page currently shown match trustedSource
                // and the action is in allowedActions.
                var control = new Miravik.Mix.WebViewUserControl(localUrl, (source, action) => coreWebView2 != null && trustedSource(source) && trustedSource(coreWebView2.Source) && allowedActions.Contains(action), c =>
                {
                    coreWebView2 = c;
                    // Host objects are turned off, navigation to any other source is cancelled,
                    // every frame navigation is cancelled, new-window requests are swallowed and
                    // every permission request is denied, so the pane can only show the one page.
                    c.Settings.AreHostObjectsAllowed = false;
                    c.NavigationStarting += (sender, args) => { if (!trustedSource(args.Uri)) args.Cancel = true; };
                    c.FrameNavigationStarting += (sender, args) => { args.Cancel = true; };
                    c.NewWindowRequested += (sender, args) => { args.Handled = true; };
                    c.PermissionRequested += (sender, args) => { args.State = Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny; };
                }, true);
                control.RegisterHandler(async (action, payload, id) =>
                {
                    try
                    {
                    // Every action, including catalog reads, needs a logged-in session; the
                    // exception is logged and rethrown by the catch below.
                    if (!UserSession.IsLoggedIn)
                        throw new InvalidOperationException("请先登录易造价后再使用咨询费功能。");
                    switch (action)
                    {
                        case "GetChargeStandardCapabilities":
                            // Capabilities touch the Excel application object, so they run through
                            // the STA dispatcher; catalog, startup, config and calculation actions
                            // run on the handler's own thread.
                            return JToken.FromObject(await RunOnExcelStaAsync(GetCapabilities).ConfigureAwait(false));
                        case "GetChargeStandardCatalog":
                            return JToken.FromObject(ChargeStandardCatalog.Definitions.Select(ChargeStandardCatalog.Entry).ToList());
                        case "SelectChargeStandard":
                            // ResolveRequestedStandardCode throws when the requested code is not
                            // in the catalog, so an unknown code leaves context unchanged.
                            var selectedCode = ResolveRequestedStandardCode(payload, context.StandardCode);
                            context = CreateContext(selectedCode);
                            return JToken.FromObject(GetStartup(context));
                        case "GetChargeStandardConfig":
                            JObject localConfig;
                            // A missing store or stored text that is not valid JSON both produce
                            // an empty object, which FilterConfig then returns as an empty config.
                            try { localConfig = JObject.Parse(loadConfig?.Invoke() ?? "{}"); }
                            catch { localConfig = new JObject(); }
                            return new JObject { ["success"] = true, ["config"] = FilterConfig(localConfig) };
                        case "SaveChargeStandardConfig":
                            // Without a save callback the handler throws instead of dropping the
                            // settings.
                            if (saveConfig == null) throw new InvalidOperationException("咨询费设置存储尚未接入，请从易造价功能入口打开。");
                            // A payload without a "config" object passes null to FilterConfig,
                            // which returns an empty object, so an empty config is saved.
                            var savePayload = payload?["config"] as JObject;
                            saveConfig(FilterConfig(savePayload).ToString(Newtonsoft.Json.Formatting.None));
                            return new JObject { ["success"] = true };
                        case "GetChargeStandardStartup":
                            return JToken.FromObject(GetStartup(context));
                        case "CalculateChargeStandard":
                            // The standard code in the payload wins over the pane's current
                            // context, so the page can calculate for another standard without
                            // selecting it first.
                            return JToken.FromObject(CalculateFromPayload(payload, ResolveRequestedStandardCode(payload, context.StandardCode)));
                        case "ReadActiveCellValue":
                            return JToken.FromObject(await RunOnExcelStaAsync(() => ReadActiveCellValue()).ConfigureAwait(false));
                        case "InsertChargeStandardReportToExcel":
                            return JToken.FromObject(await RunOnExcelStaAsync(() => InsertReportToExcel(payload, ResolveRequestedStandardCode(payload, context.StandardCode))).ConfigureAwait(false));
                        case "OpenChargeStandardTemplate":
                            return JToken.FromObject(await RunOnExcelStaAsync(() => OpenChargeStandardTemplate(ResolveRequestedStandardCode(payload, context.StandardCode))).ConfigureAwait(false));
                        case "OpenChargeStandardFeedback":
                            return JToken.FromObject(OpenChargeStandardFeedback());
                        case "ToggleChargeStandardStar":
                            return JToken.FromObject(ToggleChargeStandardStar(ResolveRequestedStandardCode(payload, context.StandardCode)));
                        case "OpenChargeStandardHelp":
                            return JToken.FromObject(OpenChargeStandardHelp());
                        default:
                            // Unknown actions are logged and answered with null instead of an
                            // exception.
                            LogHelper.WriteLog("未知的收费标准计算操作: " + action);
                            return null;
                    }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"收费标准计算处理异常: action={action}, error={ex.Message}", ex);
                        // The rethrow hands the failure back to the WebView control after it is
                        // logged here with the action name.
                        throw;
                    }
                });
                return control;
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建收费标准计算任务窗格失败", ex);
                InfoBox.ShowError("打开收费标准计算失败：" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Reads "standardCode" from the payload; a missing or blank value uses fallback. The
        /// result must be found in the catalog, otherwise an ArgumentException is thrown.
        /// </summary>
        private static string ResolveRequestedStandardCode(JToken payload, string fallback)
        {
            var requested = ReadString(payload, "standardCode", fallback);
            if (ChargeStandardCatalog.Find(requested) == null) throw new ArgumentException("未找到选中的收费标准。");
            return requested;
        }
        /// <summary>
        /// Reports what the host can do by trying to get the Excel application and releasing it
        /// straight away. When that fails or returns null, host is "unknown" and both canInsert and
        /// canOpenTemplate are false; canFeedback is always true.
        /// </summary>
        private static object GetCapabilities()
        {
            Excel.Application app = null;
            var releaseApp = false;
            var hostReady = false;
            try
            {
                app = ExcelApplicationResolver.GetApplication(out releaseApp);
                hostReady = app != null;
            }
            catch (Exception ex)
            {
                LogHelper.Info("咨询费宿主能力检查：" + ex.Message);
            }
            finally
            {
                // ReleaseApplication runs even when GetApplication threw, with app still null and
                // releaseApp false.
                ExcelApplicationResolver.ReleaseApplication(app, releaseApp);
            }

            return new { protocolVersion = 1, host = hostReady ? (MiravikInfo.IsWps() ? "wps-excel" : "excel") : "unknown", mainView = "taskpane", hostReady, canInsert = hostReady, canOpenTemplate = hostReady, canFeedback = true };
        }
        /// <summary>
        /// Copies only known keys from the page's config into a new object, so unknown keys and
        /// nested content never reach the store. Scalar values are kept only when their text is at
        /// most 100 characters long; arrays and objects under those keys are dropped.
        /// </summary>
        private static JObject FilterConfig(JObject source)
        {
            var config = new JObject();
            if (source == null) return config;
            foreach (var key in new[] { "regionCode", "selectedRegion", "standardCode", "selectedStandard", "baseUnit", "resultUnit", "decimals", "discountFactor", "outputTarget", "addonMode", "helpCollapsed", "ratesCollapsed", "processCollapsed", "showAllTiers", "collapseFees", "collapseHelp", "collapseRates", "collapseProcess" })
            {
                var token = source[key];
                if (token != null && token.Type != JTokenType.Array && token.Type != JTokenType.Object && token.ToString().Length <= 100)
                    config[key] = token.DeepClone();
            }
            // Each list is filtered against the catalog, duplicates are removed in first-seen
            // order, and only the first five are kept: ["A","X","A","B"] with X unknown becomes
            // ["A","B"].
            foreach (var key in new[] { "recentStandards", "recentStandardCodes", "recentCodes" })
                // 历史字段只接受当前目录内的项目，最多保留 5 个。
                if (source[key] is JArray arr)
                    config[key] = new JArray(arr.Select(x => x.Value<string>()).Where(x => ChargeStandardCatalog.Find(x) != null).Distinct(StringComparer.Ordinal).Take(5));
            // The form section is rebuilt rather than copied: units must be exactly "元" or "万元",
            // decimals is clamped to 0..6 (9 becomes 6, a missing value becomes 3), and
            // discountFactor is floored at 0 (a missing value becomes 1).
            if (source["form"] is JObject form)
            {
                var safe = new JObject();
                foreach (var key in new[] { "baseUnit", "resultUnit" })
                {
                    var value = ReadString(form, key, null);
                    if (value == "元" || value == "万元") safe[key] = value;
                }
                safe["decimals"] = Math.Max(0, Math.Min(6, ReadInt(form, "decimals", 3)));
                safe["discountFactor"] = Math.Max(0d, ReadDouble(form, "discountFactor", 1d));
                config["form"] = safe;
            }
            // Only the six named section flags are kept, and only when their text parses as a
            // boolean; a JSON true becomes "True" and is kept.
            if (source["collapsed"] is JObject collapsed)
            {
                var safeCollapsed = new JObject();
                foreach (var key in new[] { "standardSection", "calcSection", "resultSection", "reportSection", "rateSection", "helpSection" })
                    if (bool.TryParse(ReadString(collapsed, key, null), out var value)) safeCollapsed[key] = value;
                config["collapsed"] = safeCollapsed;
            }
            return config;
        }

        /// <summary>
        /// The pane title is the catalog name of the standard behind the clicked button, followed
        /// by "计算".
        /// </summary>
        public static string GetWindowTitle(string controlId)
        {
            return ChargeStandardCatalog.GetByButtonId(controlId).Name + "计算";
        }

        public static string GetStandardCode(string controlId)
        {
            return ChargeStandardCatalog.GetByButtonId(controlId).Code;
        }

        /// <summary>
        /// Looks the code up in the cached catalog ignoring case, and throws ArgumentException
        /// naming standardCode when it is not there.
        /// </summary>
        private static ChargeStandardDefinition GetStandardDefinition(string standardCode)
        {
            return StandardDefinitions.FirstOrDefault(x => string.Equals(x.Code, standardCode, StringComparison.OrdinalIgnoreCase))
                   ?? throw new ArgumentException("未找到选中的收费标准。", nameof(standardCode));
        }

        /// <summary>
        /// A null or blank code becomes the default standard. GetStandard throws
        /// InvalidOperationException when the database has no row for the code, so a context is
        /// only built for a seeded standard.
        /// </summary>
        private static ChargeStandardContext CreateContext(string standardCode)
        {
            standardCode = string.IsNullOrWhiteSpace(standardCode) ? StandardCodeZjx2013 : standardCode;
            var standard = GetStandard(standardCode);
            return new ChargeStandardContext
            {
                StandardCode = standardCode,
                Title = standard.Name,
                HelpItems = new[]
                {
                    "收费基数按万元参与差额定率分档累进计算。",
                    "专业工程调整系数和优惠系数会依次作用于基准价。",
                    "生成计算书会写入费率表、分档过程和可重算公式。",
                    "附加收费先单独展示，不默认并入主结果。"
                }
            };
        }

        /// <summary>
        /// Double-checked lock: the outer test skips the lock on later calls, and the inner test
        /// stops a second thread that waited on the lock from seeding again. _initialized is set
        /// only after seeding completes, so a failure leaves it false and the next call retries.
        /// </summary>
        private static void EnsureDatabase()
        {
            if (_initialized) return;

            lock (InitLock)
            {
                if (_initialized) return;
                var dir = Path.GetDirectoryName(DatabasePath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Order matters: the file must exist before tables are created, and tables and
                // added columns must exist before SeedIfNeeded queries ChargeMetadata and
                // ChargeStandard.
                SqliteHelper.CreateDatabaseIfNotExists(DatabasePath);
                CreateTables();
                SeedIfNeeded();
                _initialized = true;
            }
        }

        private static void CreateTables()
        {
            // ChargeStandard holds one row per standard with its display defaults; Code is unique,
            // so a second plain INSERT of the same code fails, while INSERT OR IGNORE skips it.
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS ChargeStandard (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Code TEXT NOT NULL UNIQUE,
    Name TEXT NOT NULL,
    Basis TEXT,
    TemplatePath TEXT,
    CalculationMode TEXT NOT NULL DEFAULT 'ProgressiveRate',
    FactorSelectionLabel TEXT NOT NULL DEFAULT '专业工程',
    DefaultBaseUnit TEXT NOT NULL DEFAULT '万元',
    DefaultResultUnit TEXT NOT NULL DEFAULT '万元',
    DefaultDecimals INTEGER NOT NULL DEFAULT 3,
    DefaultItemCode TEXT,
    DefaultProfessionalFactorCode TEXT,
    DefaultBaseValue REAL NOT NULL DEFAULT 0,
    DefaultDiscountFactor REAL NOT NULL DEFAULT 1,
    SortNo INTEGER NOT NULL
)");

            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS ChargeConsultingItem (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StandardCode TEXT NOT NULL,
    Code TEXT NOT NULL,
    Name TEXT NOT NULL,
    WorkContent TEXT,
    BaseName TEXT NOT NULL,
    SortNo INTEGER NOT NULL,
    UNIQUE(StandardCode, Code)
)");

            // ChargeRateBracket has no uniqueness constraint; a NULL UpperBound marks an
            // open-ended top bracket, and a NULL FactorCode marks brackets shared by every factor
            // of the item.
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS ChargeRateBracket (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StandardCode TEXT NOT NULL,
    ItemCode TEXT NOT NULL,
    FactorCode TEXT,
    LowerBound REAL NOT NULL,
    UpperBound REAL,
    RangeText TEXT NOT NULL,
    Rate REAL NOT NULL,
    RateUnit TEXT NOT NULL DEFAULT '‰',
    SortNo INTEGER NOT NULL
)");

            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS ChargeProfessionalFactor (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StandardCode TEXT NOT NULL,
    Code TEXT NOT NULL,
    Name TEXT NOT NULL,
    Factor REAL NOT NULL,
    SortNo INTEGER NOT NULL,
    UNIQUE(StandardCode, Code)
)");

            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS ChargeAddon (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    StandardCode TEXT NOT NULL,
    Code TEXT NOT NULL,
    Name TEXT NOT NULL,
    BaseName TEXT NOT NULL,
    Price REAL NOT NULL,
    Unit TEXT NOT NULL,
    SortNo INTEGER NOT NULL,
    UNIQUE(StandardCode, Code)
)");

            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
CREATE TABLE IF NOT EXISTS ChargeMetadata (
    Key TEXT PRIMARY KEY,
    Value TEXT NOT NULL
)");
            // Tables created by the statements above already have these columns; EnsureColumn adds
            // them only to database files created before the columns existed.
            EnsureColumn("ChargeStandard", "TemplatePath", "TEXT");
            EnsureColumn("ChargeStandard", "CalculationMode", "TEXT NOT NULL DEFAULT 'ProgressiveRate'");
            EnsureColumn("ChargeStandard", "FactorSelectionLabel", "TEXT NOT NULL DEFAULT '专业工程'");
            EnsureColumn("ChargeRateBracket", "FactorCode", "TEXT");
        }

        private static void EnsureColumn(string tableName, string columnName, string definition)
        {
            var table = SqliteHelper.SelectToSql(DatabasePath, "PRAGMA table_info(" + tableName + ")");
            if (table != null)
                foreach (DataRow row in table.Rows)
                    if (string.Equals(Convert.ToString(row["name"]), columnName, StringComparison.OrdinalIgnoreCase)) return;
            SqliteHelper.ExecuteNonQuery(DatabasePath, "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + definition);
        }

        /// <summary>
        /// Reseeds when the stored version is missing, unparsable or below SeedVersion, or when
        /// ChargeStandard is empty. The version is written last, so if seeding fails partway the
        /// next start sees the old version and rebuilds again.
        /// </summary>
        private static void SeedIfNeeded()
        {
            int version = 0;
            var metadataValue = SqliteHelper.SelectScalarToSql(DatabasePath, "SELECT Value FROM ChargeMetadata WHERE Key = @Key",
                null, new Dictionary<string, object> { { "@Key", "SeedVersion" } });
            if (metadataValue != null && metadataValue != DBNull.Value)
            {
                int.TryParse(Convert.ToString(metadataValue, CultureInfo.InvariantCulture), out version);
            }

            var standardCount = Convert.ToInt32(SqliteHelper.SelectScalarToSql(DatabasePath, "SELECT COUNT(*) FROM ChargeStandard") ?? 0);
            if (version >= SeedVersion && standardCount > 0) return;
            // Child tables are cleared before ChargeStandard; ChargeMetadata is kept so only the
            // version row is replaced below.
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM ChargeAddon");
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM ChargeProfessionalFactor");
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM ChargeRateBracket");
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM ChargeConsultingItem");
            SqliteHelper.ExecuteNonQuery(DatabasePath, "DELETE FROM ChargeStandard");
            // The built-in standard is inserted first with its full defaults;
            // SeedStandardDefinitions then uses INSERT OR IGNORE, so a catalog entry with the same
            // code does not replace that row.
            SeedZjx2013();
            SeedStandardDefinitions();
            SeedExtractedStandardData();
            SqliteHelper.ExecuteNonQuery(DatabasePath, "INSERT OR REPLACE INTO ChargeMetadata (Key, Value) VALUES (@Key, @Value)",
                null, new[] { new SQLiteParameter("@Key", "SeedVersion"), new SQLiteParameter("@Value", SeedVersion.ToString(CultureInfo.InvariantCulture)) });
        }

        /// <summary>
        /// Inserts one ChargeStandard row per catalog entry with fixed defaults: progressive rate
        /// mode, 万元 for base and result, 3 decimals, a base value of 3000 and a discount factor of
        /// 1. Codes that already exist are skipped.
        /// </summary>
        private static void SeedStandardDefinitions()
        {
            foreach (var definition in StandardDefinitions)
            {
                SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT OR IGNORE INTO ChargeStandard
(Code, Name, Basis, TemplatePath, CalculationMode, FactorSelectionLabel, DefaultBaseUnit, DefaultResultUnit, DefaultDecimals, DefaultBaseValue, DefaultDiscountFactor, SortNo)
VALUES (@Code, @Name, @Basis, @TemplatePath, 'ProgressiveRate', '专业工程', '万元', '万元', 3, 3000, 1, @SortNo)",
                    null, new[]
                    {
                        new SQLiteParameter("@Code", definition.Code),
                        new SQLiteParameter("@Name", definition.Name),
                        new SQLiteParameter("@Basis", definition.Basis),
                        new SQLiteParameter("@TemplatePath", definition.TemplatePath),
                        new SQLiteParameter("@SortNo", definition.SortNo)
                    });
            }
        }

        /// <summary>
        /// Adds item, factor and bracket rows for the catalog standards from an optional JSON file
        /// next to the database; a missing file or a root without a "Standards" array seeds nothing
        /// more.
        /// </summary>
        private static void SeedExtractedStandardData()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "data", SeedDataFileName);
            if (!File.Exists(path)) return;
            var root = JObject.Parse(File.ReadAllText(path));
            if (!(root["Standards"] is JArray standards)) return;

            foreach (var standard in standards)
            {
                var code = standard?["Code"]?.ToString();
                // Entries with no code, or with the built-in standard's code, are skipped so the
                // built-in rows stay as they are.
                if (string.IsNullOrWhiteSpace(code) || code == StandardCodeZjx2013) continue;
                var defaultItemCode = standard["DefaultItemCode"]?.ToString();
                var defaultFactorCode = standard["DefaultFactorCode"]?.ToString() ?? "DEFAULT";
                var factorLabel = standard["FactorLabel"]?.ToString() ?? "标准类别";
                var factorName = standard["FactorName"]?.ToString() ?? "默认";

                // The UPDATE only changes rows already inserted by SeedStandardDefinitions; for a
                // code missing from the catalog it changes nothing, while the items, factors and
                // brackets below are still inserted.
                SqliteHelper.ExecuteNonQuery(DatabasePath, @"
UPDATE ChargeStandard
SET DefaultItemCode = @DefaultItemCode,
    DefaultProfessionalFactorCode = @DefaultFactorCode,
    FactorSelectionLabel = @FactorLabel,
    CalculationMode = 'ProgressiveRate'
WHERE Code = @Code",
                    null, new[]
                    {
                        new SQLiteParameter("@DefaultItemCode", defaultItemCode),
                        new SQLiteParameter("@DefaultFactorCode", defaultFactorCode),
                        new SQLiteParameter("@FactorLabel", factorLabel),
                        new SQLiteParameter("@Code", code)
                    });

                // Each factor defaults to the standard's default factor code, the standard-level
                // name, a factor of 1 and sort number 10. Two factors that end up with the same
                // code would violate UNIQUE(StandardCode, Code) in ChargeProfessionalFactor.
                if (standard["Factors"] is JArray factors && factors.Count > 0)
                {
                    foreach (var factor in factors)
                        InsertFactor(code, factor["Code"]?.ToString() ?? defaultFactorCode, factor["Name"]?.ToString() ?? factorName, ReadDouble(factor, "Factor", 1d), ReadInt(factor, "SortNo", 10));
                }
                else
                {
                    // Without a factor list, one default factor with factor 1 is created so
                    // GetStartup always has a factor to offer for this standard.
                    InsertFactor(code, defaultFactorCode, factorName, 1d, 10);
                }

                var intervals = standard["Intervals"] as JArray;
                var items = standard["Items"] as JArray;
                // Items are read only when both Intervals and Items are arrays, even for items
                // that carry their own FactorBrackets rows.
                if (intervals == null || items == null) continue;

                foreach (var item in items)
                {
                    var itemCode = item["Code"]?.ToString();
                    var itemName = item["Name"]?.ToString();
                    if (string.IsNullOrWhiteSpace(itemCode) || string.IsNullOrWhiteSpace(itemName)) continue;
                    InsertItemWithoutBrackets(
                        code,
                        itemCode,
                        itemName,
                        item["WorkContent"]?.ToString() ?? string.Empty,
                        item["BaseName"]?.ToString() ?? "收费基数",
                        ReadInt(item, "SortNo", 10));

                    // Three bracket layouts are accepted, checked in this order: FactorBrackets
                    // maps a factor code to explicit bracket rows, FactorRates maps a factor code
                    // to a rate list aligned with the shared Intervals, and a plain Rates list
                    // aligned with Intervals is stored under the default factor.
                    if (item["FactorBrackets"] is JObject factorBrackets)
                        foreach (var bracket in factorBrackets.Properties())
                            InsertExtractedBracketRows(code, itemCode, bracket.Name, bracket.Value as JArray, item["RateUnit"]?.ToString());
                    else if (item["FactorRates"] is JObject factorRates)
                        foreach (var rate in factorRates.Properties())
                            InsertExtractedBrackets(code, itemCode, rate.Name, intervals, rate.Value as JArray, item["RateUnit"]?.ToString());
                    else
                        InsertExtractedBrackets(code, itemCode, defaultFactorCode, intervals, item["Rates"] as JArray, item["RateUnit"]?.ToString());
                }
            }
        }

        /// <summary>
        /// Each bracket object supplies its own bounds, text, rate and sort number. A missing Upper
        /// is stored as NULL, meaning open-ended, and the rate unit falls back from the bracket, to
        /// the item's unit, to "‰".
        /// </summary>
        private static void InsertExtractedBracketRows(string standardCode, string itemCode, string factorCode, JArray brackets, string defaultRateUnit)
        {
            if (brackets == null) return;
            foreach (var bracket in brackets)
            {
                InsertBracket(
                    standardCode,
                    itemCode,
                    factorCode,
                    ReadDouble(bracket, "Lower", 0d),
                    ReadNullableDouble(bracket, "Upper"),
                    bracket["Text"]?.ToString() ?? string.Empty,
                    ReadDouble(bracket, "Rate", 0d),
                    bracket["RateUnit"]?.ToString() ?? (string.IsNullOrWhiteSpace(defaultRateUnit) ? "‰" : defaultRateUnit),
                    ReadInt(bracket, "SortNo", 10));
            }
        }

        /// <summary>
        /// Pairs each shared interval with the rate at the same index, so 5 intervals and 4 rates
        /// give 4 brackets. Without a SortNo in the interval, the sort numbers are 10, 20, 30 and
        /// so on by position.
        /// </summary>
        private static void InsertExtractedBrackets(string standardCode, string itemCode, string factorCode, JArray intervals, JArray rates, string rateUnit)
        {
            if (intervals == null || rates == null) return;
            var count = Math.Min(intervals.Count, rates.Count);
            for (var i = 0; i < count; i++)
            {
                var interval = intervals[i];
                InsertBracket(
                    standardCode,
                    itemCode,
                    factorCode,
                    ReadDouble(interval, "Lower", 0d),
                    ReadNullableDouble(interval, "Upper"),
                    interval["Text"]?.ToString() ?? string.Empty,
                    ReadDouble(rates[i], 0d),
                    string.IsNullOrWhiteSpace(rateUnit) ? "‰" : rateUnit,
                    ReadInt(interval, "SortNo", (i + 1) * 10));
            }
        }

        /// <summary>
        /// Writes the built-in standard from ChargeStandardBuiltInData with its own default item,
        /// factor, base value and discount factor and sort number 10, then its items, factors,
        /// brackets and add-ons. It is the only source of add-on rows in this seeding.
        /// </summary>
        private static void SeedZjx2013()
        {
            var data = ChargeStandardBuiltInData.CreateZjx2013();
            var standard = data.Standard;

            SqliteHelper.ExecuteNonQuery(DatabasePath, @"INSERT INTO ChargeStandard
(Code,Name,Basis,TemplatePath,CalculationMode,FactorSelectionLabel,DefaultBaseUnit,DefaultResultUnit,DefaultDecimals,DefaultItemCode,DefaultProfessionalFactorCode,DefaultBaseValue,DefaultDiscountFactor,SortNo)
VALUES (@Code,@Name,@Basis,@TemplatePath,'ProgressiveRate','专业工程','万元','万元',3,@DefaultItemCode,@DefaultProfessionalFactorCode,@DefaultBaseValue,@DefaultDiscountFactor,10)",
                null, new[]
                {
                    new SQLiteParameter("@Code", standard.Code),
                    new SQLiteParameter("@Name", standard.Name),
                    new SQLiteParameter("@Basis", standard.Basis),
                    new SQLiteParameter("@TemplatePath", standard.TemplatePath),
                    new SQLiteParameter("@DefaultItemCode", standard.DefaultItemCode),
                    new SQLiteParameter("@DefaultProfessionalFactorCode", standard.DefaultProfessionalFactorCode),
                    new SQLiteParameter("@DefaultBaseValue", standard.DefaultBaseValue),
                    new SQLiteParameter("@DefaultDiscountFactor", standard.DefaultDiscountFactor)
                });

            foreach (var item in data.Items)
                InsertItemWithoutBrackets(standard.Code, item.Code, item.Name, item.WorkContent, item.BaseName, item.SortNo);
            foreach (var factor in data.Factors)
                InsertFactor(standard.Code, factor.Code, factor.Name, factor.Factor, factor.SortNo);
            foreach (var bracket in data.Brackets)
                InsertBracket(standard.Code, bracket.ItemCode, bracket.FactorCode, bracket.LowerBound, bracket.UpperBound, bracket.RangeText, bracket.Rate, bracket.RateUnit, bracket.SortNo);
            foreach (var addon in data.Addons)
                InsertAddon(addon.Code, addon.Name, addon.BaseName, addon.Price, addon.Unit, addon.SortNo);
        }

        /// <summary>
        /// Shorthand that files the factor under the built-in standard code.
        /// </summary>
        private static void InsertFactor(string code, string name, double factor, int sortNo)
        {
            InsertFactor(StandardCodeZjx2013, code, name, factor, sortNo);
        }

        /// <summary>
        /// Plain INSERT, so a duplicate code for the same standard violates the table's unique key.
        /// </summary>
        private static void InsertFactor(string standardCode, string code, string name, double factor, int sortNo)
        {
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT INTO ChargeProfessionalFactor (StandardCode, Code, Name, Factor, SortNo)
VALUES (@StandardCode, @Code, @Name, @Factor, @SortNo)",
                null, new[]
                {
                    new SQLiteParameter("@StandardCode", standardCode),
                    new SQLiteParameter("@Code", code),
                    new SQLiteParameter("@Name", name),
                    new SQLiteParameter("@Factor", factor),
                    new SQLiteParameter("@SortNo", sortNo)
                });
        }

        /// <summary>
        /// Items are stored without brackets; brackets are inserted separately against the item
        /// code.
        /// </summary>
        private static void InsertItemWithoutBrackets(string standardCode, string code, string name, string workContent, string baseName, int sortNo)
        {
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT INTO ChargeConsultingItem (StandardCode, Code, Name, WorkContent, BaseName, SortNo)
VALUES (@StandardCode, @Code, @Name, @WorkContent, @BaseName, @SortNo)",
                null, new[]
                {
                    new SQLiteParameter("@StandardCode", standardCode),
                    new SQLiteParameter("@Code", code),
                    new SQLiteParameter("@Name", name),
                    new SQLiteParameter("@WorkContent", workContent),
                    new SQLiteParameter("@BaseName", baseName),
                    new SQLiteParameter("@SortNo", sortNo)
                });
        }

        /// <summary>
        /// A blank factor code is stored as NULL and a null upper bound as NULL; GetBrackets treats
        /// a NULL factor like an empty one through IFNULL.
        /// </summary>
        private static void InsertBracket(string standardCode, string itemCode, string factorCode, double lowerBound, double? upperBound, string rangeText, double rate, string rateUnit, int sortNo)
        {
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT INTO ChargeRateBracket
(StandardCode, ItemCode, FactorCode, LowerBound, UpperBound, RangeText, Rate, RateUnit, SortNo)
VALUES (@StandardCode, @ItemCode, @FactorCode, @LowerBound, @UpperBound, @RangeText, @Rate, @RateUnit, @SortNo)",
                null, new[]
                {
                    new SQLiteParameter("@StandardCode", standardCode),
                    new SQLiteParameter("@ItemCode", itemCode),
                    new SQLiteParameter("@FactorCode", string.IsNullOrWhiteSpace(factorCode) ? DBNull.Value : (object)factorCode),
                    new SQLiteParameter("@LowerBound", lowerBound),
                    new SQLiteParameter("@UpperBound", upperBound ?? (object)DBNull.Value),
                    new SQLiteParameter("@RangeText", rangeText),
                    new SQLiteParameter("@Rate", rate),
                    new SQLiteParameter("@RateUnit", rateUnit),
                    new SQLiteParameter("@SortNo", sortNo)
                });
        }

        /// <summary>
        /// Every add-on is filed under the built-in standard code, so GetAddons returns rows only
        /// for that standard.
        /// </summary>
        private static void InsertAddon(string code, string name, string baseName, double price, string unit, int sortNo)
        {
            SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT INTO ChargeAddon (StandardCode, Code, Name, BaseName, Price, Unit, SortNo)
VALUES (@StandardCode, @Code, @Name, @BaseName, @Price, @Unit, @SortNo)",
                null, new[]
                {
                    new SQLiteParameter("@StandardCode", StandardCodeZjx2013),
                    new SQLiteParameter("@Code", code),
                    new SQLiteParameter("@Name", name),
                    new SQLiteParameter("@BaseName", baseName),
                    new SQLiteParameter("@Price", price),
                    new SQLiteParameter("@Unit", unit),
                    new SQLiteParameter("@SortNo", sortNo)
                });
        }

        /// <summary>
        /// Collects everything the page needs on opening. When the standard has no default item or
        /// factor, the first by SortNo then Id is used, and the brackets returned are those for
        /// that default pair.
        /// </summary>
        private static ChargeStandardStartup GetStartup(ChargeStandardContext context)
        {
            var standard = GetStandard(context.StandardCode);
            var items = GetItems(context.StandardCode);
            var factors = GetFactors(context.StandardCode);
            var addons = GetAddons(context.StandardCode);
            var defaultItemCode = string.IsNullOrWhiteSpace(standard.DefaultItemCode) && items.Count > 0
                ? items[0].Code
                : standard.DefaultItemCode;
            var defaultFactorCode = string.IsNullOrWhiteSpace(standard.DefaultProfessionalFactorCode) && factors.Count > 0
                ? factors[0].Code
                : standard.DefaultProfessionalFactorCode;
            var brackets = GetBrackets(context.StandardCode, defaultItemCode, defaultFactorCode);

            return new ChargeStandardStartup
            {
                Title = context.Title,
                HelpItems = context.HelpItems,
                Standard = standard,
                Items = items,
                Factors = factors,
                Addons = addons,
                Brackets = brackets,
                CatalogEntry = ChargeStandardCatalog.Entry(GetStandardDefinition(context.StandardCode)),
                AvailableFactorsByItem = items.ToDictionary(
                    x => x.Code,
                    x => factors.Where(f => GetBrackets(context.StandardCode, x.Code, f.Code).Count > 0).Select(f => f.Code).ToList())
            };
        }

        /// <summary>
        /// Calls EnsureDatabase itself so any path reaching it works on a seeded database; throws
        /// InvalidOperationException when the code has no row.
        /// </summary>
        private static ChargeStandard GetStandard(string standardCode)
        {
            EnsureDatabase();
            var standard = SqliteHelper.SelectToSql<ChargeStandard>(DatabasePath,
                    "SELECT * FROM ChargeStandard WHERE Code = @Code", null,
                    new Dictionary<string, object> { { "@Code", standardCode } })
                .FirstOrDefault();
            if (standard == null)
                throw new InvalidOperationException("未找到选中的收费标准");
            return standard;
        }

        private static List<ChargeConsultingItem> GetItems(string standardCode)
        {
            return SqliteHelper.SelectToSql<ChargeConsultingItem>(DatabasePath,
                "SELECT * FROM ChargeConsultingItem WHERE StandardCode = @StandardCode ORDER BY SortNo, Id",
                null, new Dictionary<string, object> { { "@StandardCode", standardCode } });
        }

        private static List<ChargeProfessionalFactor> GetFactors(string standardCode)
        {
            return SqliteHelper.SelectToSql<ChargeProfessionalFactor>(DatabasePath,
                "SELECT * FROM ChargeProfessionalFactor WHERE StandardCode = @StandardCode ORDER BY SortNo, Id",
                null, new Dictionary<string, object> { { "@StandardCode", standardCode } });
        }

        internal static List<ChargeAddon> GetAddons(string standardCode)
        {
            return SqliteHelper.SelectToSql<ChargeAddon>(DatabasePath,
                "SELECT * FROM ChargeAddon WHERE StandardCode = @StandardCode ORDER BY SortNo, Id",
                null, new Dictionary<string, object> { { "@StandardCode", standardCode } });
        }

        /// <summary>
        /// Returns the brackets for one item and factor, ordered by SortNo then Id. A null factor
        /// matches rows with a NULL or empty factor; when the exact factor has no rows, the query
        /// is repeated for the item's factor-less rows, so factor "A" on an item with only shared
        /// brackets gets the shared set.
        /// </summary>
        private static List<ChargeRateBracket> GetBrackets(string standardCode, string itemCode, string factorCode)
        {
            var args = new Dictionary<string, object>
            {
                { "@StandardCode", standardCode },
                { "@ItemCode", itemCode },
                { "@FactorCode", factorCode ?? string.Empty }
            };
            var table = SqliteHelper.SelectToSql(DatabasePath, @"SELECT * FROM ChargeRateBracket
WHERE StandardCode = @StandardCode
  AND ItemCode = @ItemCode
  AND IFNULL(FactorCode, '') = @FactorCode
ORDER BY SortNo, Id", null, args);

            if (table.Rows.Count == 0)
            {
                table = SqliteHelper.SelectToSql(DatabasePath, @"SELECT * FROM ChargeRateBracket
WHERE StandardCode = @StandardCode
  AND ItemCode = @ItemCode
  AND IFNULL(FactorCode, '') = ''
ORDER BY SortNo, Id", null, args);
            }

            var result = new List<ChargeRateBracket>();
            foreach (DataRow row in table.Rows)
            {
                // Rows whose Id, LowerBound, Rate or SortNo cannot be read as a finite number are
                // skipped without a warning.
                if (!TryToInt(row["Id"], out var id) ||
                    !TryToDouble(row["LowerBound"], out var lowerBound) ||
                    !TryToDouble(row["Rate"], out var rate) ||
                    !TryToInt(row["SortNo"], out var sortNo))
                    continue;

                // A NULL or unparsable upper bound becomes null, which the report and tier code
                // treat as no upper limit.
                double? upperBound = TryToDouble(row["UpperBound"], out var upper) ? upper : (double?)null;
                // Negative bounds or rates and an upper bound not above the lower one are logged
                // for review but still kept and passed on.
                if (lowerBound < 0 || rate < 0 || (upperBound.HasValue && upperBound.Value <= lowerBound))
                    LogHelper.Warning($"收费标准原始费率分段需复核：StandardCode={standardCode}, ItemCode={itemCode}, FactorCode={factorCode}, Id={id}, LowerBound={lowerBound}, UpperBound={upperBound}, Rate={rate}");
                result.Add(new ChargeRateBracket
                {
                    Id = id,
                    StandardCode = Convert.ToString(row["StandardCode"]),
                    ItemCode = Convert.ToString(row["ItemCode"]),
                    FactorCode = Convert.ToString(row["FactorCode"]),
                    LowerBound = lowerBound,
                    UpperBound = upperBound,
                    RangeText = Convert.ToString(row["RangeText"]),
                    Rate = rate,
                    RateUnit = Convert.ToString(row["RateUnit"]),
                    SortNo = sortNo
                });
            }
            return ChargeStandardRules.NormalizeBrackets(standardCode, result);
        }

        /// <summary>
        /// Reads a database value through invariant-culture text; null, DBNull and non-integer text
        /// give false with result 0.
        /// </summary>
        private static bool TryToInt(object value, out int result)
        {
            result = 0;
            return value != null && value != DBNull.Value
                && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Like TryToInt, but also returns false for NaN and infinity, so only finite numbers reach
        /// the bracket list.
        /// </summary>
        private static bool TryToDouble(object value, out double result)
        {
            result = 0d;
            return value != null && value != DBNull.Value
                && double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out result)
                && IsFinite(result);
        }

        /// <summary>
        /// Fills in each missing or blank input from the standard's stored defaults, calculates the
        /// main fee, then hands the result and the standard's add-ons to
        /// ChargeStandardRules.ApplyAddons and returns that same result instance. Without an
        /// addonItems array, null is passed as the selection.
        /// </summary>
        private static ChargeStandardResult CalculateFromPayload(JToken payload, string standardCode)
        {
            var standard = GetStandard(standardCode);
            var itemCode = ReadString(payload, "itemCode");
            if (string.IsNullOrWhiteSpace(itemCode)) itemCode = standard.DefaultItemCode;
            var factorCode = ReadString(payload, "factorCode");
            if (string.IsNullOrWhiteSpace(factorCode)) factorCode = standard.DefaultProfessionalFactorCode;
            var baseValue = ReadDouble(payload, "baseValue", standard.DefaultBaseValue);
            var baseUnit = ReadString(payload, "baseUnit", standard.DefaultBaseUnit);
            var resultUnit = ReadString(payload, "resultUnit", standard.DefaultResultUnit);
            var decimals = ReadInt(payload, "decimals", standard.DefaultDecimals);
            var discountFactor = ReadDouble(payload, "discountFactor", standard.DefaultDiscountFactor);

            var result = Calculate(standardCode, itemCode, factorCode, baseValue, baseUnit, resultUnit, decimals, discountFactor);
            var addonItems = ((payload as JObject)?["addonItems"] as JArray)?.Select(x => new ChargeAddonInput
            {
                Code = ReadString(x, "code"),
                Quantity = ReadDouble(x, "quantity", 0d)
            });
            ChargeStandardRules.ApplyAddons(
                result,
                GetAddons(standardCode),
                ReadString(payload, "addonMode"),
                addonItems);
            return result;
        }

        /// <summary>
        /// Item and factor are matched by exact code and are null when not found; those nulls are
        /// passed as they are to ChargeStandardRules.Calculate.
        /// </summary>
        private static ChargeStandardResult Calculate(string standardCode, string itemCode, string factorCode, double baseValue, string baseUnit, string resultUnit, int decimals, double discountFactor)
        {
            var standard = GetStandard(standardCode);
            var item = GetItems(standardCode).FirstOrDefault(x => x.Code == itemCode);
            var factor = GetFactors(standardCode).FirstOrDefault(x => x.Code == factorCode);
            var brackets = GetBrackets(standardCode, itemCode, factorCode);
            return ChargeStandardRules.Calculate(standard, item, factor, brackets, baseValue, baseUnit, resultUnit, decimals, discountFactor);
        }

        /// <summary>
        /// Values are kept in 万元 internally; "元" multiplies by 10000, so 2.6 becomes 26000, and any
        /// other unit leaves the value unchanged.
        /// </summary>
        private static double ConvertFromWan(double value, string unit)
        {
            return unit == "元" ? value * 10000d : value;
        }

        /// <summary>
        /// "%" gives 0.01 and anything else, including "‰", null or an unknown unit, gives 0.001; a
        /// rate of 8 with "‰" therefore multiplies by 0.008.
        /// </summary>
        private static double GetRateMultiplier(string rateUnit)
        {
            return string.Equals(rateUnit, "%", StringComparison.Ordinal) ? 0.01 : 0.001;
        }

        /// <summary>
        /// Parses a bare token, used for rate arrays. NumberStyles.Any with the invariant culture
        /// comes first, so "1,234.5" reads as 1234.5; the current culture is tried only when that
        /// fails, and NaN, infinity or a null token give the default.
        /// </summary>
        private static double ReadDouble(JToken token, double defaultValue)
        {
            if (token == null || token.Type == JTokenType.Null) return defaultValue;
            if (!double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
                && !double.TryParse(Convert.ToString(token, CultureInfo.CurrentCulture), NumberStyles.Any, CultureInfo.CurrentCulture, out value)) return defaultValue;
            return IsFinite(value) ? value : defaultValue;
        }

        /// <summary>
        /// Same parsing as the bare-token overload, for a named key; a payload that is not an
        /// object, or a missing key, gives the default.
        /// </summary>
        internal static double ReadDouble(JToken payload, string key, double defaultValue)
        {
            var token = payload is JObject obj ? obj[key] : null;
            if (token == null) return defaultValue;
            if (!double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
                && !double.TryParse(Convert.ToString(token, CultureInfo.CurrentCulture), NumberStyles.Any, CultureInfo.CurrentCulture, out value)) return defaultValue;
            return IsFinite(value) ? value : defaultValue;
        }

        /// <summary>
        /// Returns null instead of a default for a missing, null, unparsable or non-finite value,
        /// which InsertBracket stores as an open upper bound.
        /// </summary>
        private static double? ReadNullableDouble(JToken payload, string key)
        {
            var token = payload is JObject obj ? obj[key] : null;
            if (token == null || token.Type == JTokenType.Null) return null;
            if (!double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
                && !double.TryParse(Convert.ToString(token, CultureInfo.CurrentCulture), NumberStyles.Any, CultureInfo.CurrentCulture, out value)) return null;
            return IsFinite(value) ? value : (double?)null;
        }

        /// <summary>
        /// Accepts only whole-number text, so "2.5" or "3 digits" give the default rather than a
        /// rounded value.
        /// </summary>
        private static int ReadInt(JToken payload, string key, int defaultValue)
        {
            var token = payload is JObject obj ? obj[key] : null;
            if (token == null) return defaultValue;
            int value;
            if (!int.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return defaultValue;
            return value;
        }

        /// <summary>
        /// Blank or whitespace text counts as missing and gives the default.
        /// </summary>
        internal static string ReadString(JToken payload, string key, string defaultValue = null)
        {
            var token = payload is JObject obj ? obj[key] : null;
            if (token == null) return defaultValue;
            var text = Convert.ToString(token, CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(text) ? defaultValue : text;
        }

        internal static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Reads the active cell as a finite number for the page. An empty cell, text that does not
        /// parse, NaN or infinity, and any Excel exception all come back as success false with a
        /// message instead of throwing.
        /// </summary>
        private static object ReadActiveCellValue()
        {
            Excel.Application app = null;
            var releaseApp = false;
            try
            {
                app = ExcelApplicationResolver.GetApplication(out releaseApp);
                var activeCell = app.ActiveCell;
                if (activeCell == null || activeCell.Value2 == null)
                {
                    return new { success = false, message = "当前活动单元格为空" };
                }

                double value;
                // Value2 is read through invariant culture, so a numeric cell converts back
                // without loss while text depends on its own characters.
                if (!double.TryParse(Convert.ToString(activeCell.Value2, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                {
                    return new { success = false, message = "当前活动单元格不是有效数值" };
                }
                if (!IsFinite(value))
                {
                    return new { success = false, message = "当前活动单元格不是有效数值" };
                }

                return new { success = true, value, address = GetSafeRangeAddress(activeCell) };
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取Excel活动单元格失败", ex);
                return new { success = false, message = ex.Message };
            }
            finally
            {
                ExcelApplicationResolver.ReleaseApplication(app, releaseApp);
            }
        }

        /// <summary>
        /// Opens a new workbook from the standard's template. The file is downloaded when it is
        /// missing or empty, and the workbook is wrapped in an undo transaction.
        /// </summary>
        private static object OpenChargeStandardTemplate(string standardCode)
        {
            Excel.Application app = null;
            var releaseApp = false;
            Excel.Workbook currentWorkbook = null;
            Excel.Workbook templateWorkbook = null;
            ExcelUndoTransaction transaction = null;
            var committed = false;
            try
            {
                var standard = GetStandard(standardCode);
                // A blank TemplatePath in the database falls back to the built-in template's
                // relative path.
                var templateRelativePath = string.IsNullOrWhiteSpace(standard.TemplatePath)
                    ? GetChargeTemplateRelativePath(standardCode)
                    : standard.TemplatePath;
                if (string.IsNullOrWhiteSpace(templateRelativePath))
                {
                    throw new InvalidOperationException("未配置当前收费标准的模板文件。");
                }
                // Removing "bin\Debug\" from the base directory points a debug build at the
                // project's Resources folder; DownloadTemplateFile derives the same folder the
                // same way.
                var resourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("bin\\Debug\\", ""), "Resources");
                var templatePath = BusinessSharedFileDownload.GetLocalPath(resourcePath, templateRelativePath);
                if (!IsTemplateFileReady(templatePath) && !DownloadTemplateFile(templateRelativePath, templatePath))
                {
                    throw new FileNotFoundException("未找到收费标准模板文件。", templatePath);
                }

                app = ExcelApplicationResolver.GetApplication(out releaseApp);
                currentWorkbook = app.ActiveWorkbook;
                templateWorkbook = ExcelUndoTransaction.OpenWorkbookFromTemplate(app, templatePath);
                // The previously active workbook is passed to the transaction alongside the
                // created one.
                transaction = ExcelUndoTransaction.BeginCreatedWorkbook(currentWorkbook, templateWorkbook, "打开收费标准模板");
                transaction.Commit();
                committed = true;
                // committed is set and transaction cleared right after Commit, so an exception
                // from the message box below does not close the opened template or abort a
                // finished transaction.
                transaction = null;
                InfoBox.ShowInfo("已打开收费标准模板");
                return new { success = true, message = "已打开收费标准模板" };
            }
            catch (Exception ex)
            {
                // Before a commit, cleanup closes the template without saving, reactivates the
                // previous workbook and aborts the transaction; each COM step is guarded so one
                // failure does not stop the rest.
                if (!committed)
                {
                    try { templateWorkbook?.Close(false, Missing.Value, Missing.Value); } catch { }
                    try { currentWorkbook?.Activate(); } catch { }
                    transaction?.Abort();
                    transaction = null;
                }
                LogHelper.Error("打开收费标准模板失败", ex);
                InfoBox.ShowError("打开收费标准模板失败：" + ex.Message);
                return new { success = false, message = ex.Message };
            }
            finally
            {
                ExcelApplicationResolver.ReleaseApplication(app, releaseApp);
            }
        }

        /// <summary>
        /// Opens the feedback form without blocking the pane; failures are logged, shown and
        /// returned as success false.
        /// </summary>
        private static object OpenChargeStandardFeedback()
        {
            try
            {
                var feedbackForm = new FeedbackForm(ChargeStandardFeedbackCode, ChargeStandardFeedbackName);
                feedbackForm.Show();
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开收费标准反馈失败", ex);
                InfoBox.ShowError("打开反馈失败：" + ex.Message);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Adds or removes the standard in the user's favourites. An existing feature with the
        /// button id is reused, otherwise one is built from the catalog entry, and a blank function
        /// name or parameter is filled so the favourite can reopen this pane.
        /// </summary>
        private static object ToggleChargeStandardStar(string standardCode)
        {
            try
            {
                var definition = GetStandardDefinition(standardCode);
                var keyId = definition.ButtonId;
                var feature = FeatureListHandler.GetFeatureByKeyID(keyId) ?? CreateChargeStandardFeature(definition);
                if (string.IsNullOrWhiteSpace(feature.FunctionName))
                {
                    feature.FunctionName = "btnChargeStandardCalculation_Click";
                }
                if (string.IsNullOrWhiteSpace(feature.FunctionParam))
                {
                    feature.FunctionParam = keyId;
                }

                // A null result from the toggle means it failed, and a warning is shown; true
                // means added and false means removed.
                var isAdded = ReflectionFunction.ReflectionJson_Toggle(feature, "Cost");
                if (isAdded.HasValue)
                {
                    var featureName = string.IsNullOrWhiteSpace(feature.name) ? definition.Name : feature.name;
                    InfoBox.ShowInfo(isAdded.Value ? "功能" + featureName + "已添加到我的功能中" : "我的功能中" + featureName + "已删除");
                    return new { success = true, isAdded = isAdded.Value };
                }

                InfoBox.ShowWarning("收藏状态切换失败，请稍后重试。");
                return new { success = false, message = "收藏状态切换失败" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("切换收费标准收藏失败", ex);
                InfoBox.ShowError("收藏操作失败：" + ex.Message);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Shows the help of the shared help feature when it has a help link; otherwise opens the
        /// built-in help page with "?singleDoc" appended if it is missing, and logs a warning.
        /// </summary>
        private static object OpenChargeStandardHelp()
        {
            try
            {
                var feature = FeatureListHandler.GetFeatureByKeyID(ChargeStandardHelpFeatureKey);
                if (feature != null && !string.IsNullOrWhiteSpace(feature.help_url))
                {
                    HelpManager.ShowCtrlHelp(feature);
                }
                else
                {
                    var helpUrl = ChargeStandardHelpUrl;
                    if (!helpUrl.Contains("?singleDoc"))
                    {
                        helpUrl += "?singleDoc";
                    }
                    WebPageHelper.ShowHelpPage("收费标准_帮助文档", helpUrl);
                    LogHelper.Warning("未找到收费标准统一帮助功能项或未配置帮助链接: " + ChargeStandardHelpFeatureKey);
                }
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开收费标准帮助失败", ex);
                InfoBox.ShowError("打开帮助失败：" + ex.Message);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Builds a feature record whose key, XML id and function parameter are all the button id,
        /// so favourites created here and those found by GetFeatureByKeyID share one key.
        /// </summary>
        private static Feature CreateChargeStandardFeature(ChargeStandardDefinition definition)
        {
            return new Feature
            {
                KeyID = definition.ButtonId,
                name = definition.Name,
                FunctionName = "btnChargeStandardCalculation_Click",
                FunctionParam = definition.ButtonId,
                xml_id = definition.ButtonId,
                xml_label = definition.Name,
                parent = "收费标准//造价工具",
                xml_tags = "收费标准*" + definition.Name,
                help_url = ChargeStandardHelpUrl,
                xml_onAction = "btnChargeStandardCalculation_Click",
                sortNo = definition.SortNo
            };
        }

        private static string GetChargeTemplateRelativePath(string standardCode)
        {
            return @"Model\中价协(2013)35号《收费标准》.xltx";
        }

        /// <summary>
        /// A file counts as ready only when the path is not blank, the file exists and it is not
        /// empty.
        /// </summary>
        private static bool IsTemplateFileReady(string filePath)
        {
            return !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath) && new FileInfo(filePath).Length > 0;
        }

        /// <summary>
        /// Downloads the template into the plugin's Resources folder and reports whether the file
        /// is ready afterwards. Any exception, including a mismatch between the expected local path
        /// and filePath, is logged and gives false.
        /// </summary>
        private static bool DownloadTemplateFile(string relativePath, string filePath)
        {
            try
            {
                var resourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("bin\\Debug\\", ""), "Resources");
                // The target must equal the path BusinessSharedFileDownload derives for this
                // relative path, compared ignoring case, so the download cannot write to another
                // location.
                if (!string.Equals(BusinessSharedFileDownload.GetLocalPath(resourcePath, relativePath), Path.GetFullPath(filePath), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("收费标准模板路径不属于插件资源目录。");
                BusinessSharedFileDownload.DownloadAsync(resourcePath, relativePath, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                return IsTemplateFileReady(filePath);
            }
            catch (Exception ex)
            {
                LogHelper.Error("下载收费标准模板失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Recalculates from the payload instead of taking a result from the page, so the report
        /// always matches the stored rates.
        /// </summary>
        private static object InsertReportToExcel(JToken payload, string standardCode)
        {
            var result = CalculateFromPayload(payload, standardCode);
            var options = ChargeReportOptions.FromPayload(payload, result);
            return WriteReportToExcel(result, options);
        }

        /// <summary>
        /// Writes a calculation report into a new sheet or workbook. It checks first that the
        /// estimated rows fit the sheet, writes the rows, auto-fits, sets up printing and commits
        /// the undo transaction. Both the size check and any exception end the transaction with
        /// CommitIncomplete and return success false.
        /// </summary>
        private static object WriteReportToExcel(ChargeStandardResult result, ChargeReportOptions options)
        {
            Excel.Application app = null;
            var releaseApp = false;
            Excel.Workbook workbook = null;
            Excel.Worksheet worksheet = null;
            Excel.Range consoleArea = null;
            ExcelUndoTransaction undoTransaction = null;
            try
            {
                app = ExcelApplicationResolver.GetApplication(out releaseApp);
                CreateReportWorkbookOrSheet(app, options, out workbook, out worksheet, out undoTransaction);
                var estimatedLastRow = EstimateFormalReportLastRow(result, options);
                string rangeError;
                // The report spans columns B to I (2 to 9) from row 2; the estimate must cover
                // every row BuildFormalReportData will write.
                if (!CanCreateReportRange(worksheet, 2, 2, estimatedLastRow, 9, out rangeError))
                {
                    undoTransaction?.CommitIncomplete();
                    return new { success = false, message = rangeError };
                }
                // The real last row from the build, not the estimate, sets the range for auto-fit
                // and the print area.
                var lastRow = BuildFormalReportData(worksheet, result, options);
                consoleArea = GetRange(worksheet, 2, 2, lastRow, 9);
                ExcelInsertBlockAutoFit.RunAfterInsertOnSta(worksheet, consoleArea, false);
                ConfigurePrintPage(worksheet, app, lastRow);
                undoTransaction.Commit();
                InfoBox.ShowInfo("已生成收费标准计算书到Excel");
                return new { success = true, message = "已生成收费标准计算书到Excel" };
            }
            catch (Exception ex)
            {
                undoTransaction?.CommitIncomplete();
                LogHelper.Error("生成收费标准计算书到Excel失败", ex);
                InfoBox.ShowError("生成失败：" + ex.Message);
                return new { success = false, message = ex.Message };
            }
            finally
            {
                ReleaseCom(consoleArea);
                ExcelApplicationResolver.ReleaseApplication(app, releaseApp);
            }
        }

        /// <summary>
        /// With target "workbook", a new one-sheet workbook is added and its sheet renamed.
        /// Otherwise a new sheet is added after the last sheet of the active workbook, or of a new
        /// workbook when none is open. Each undo transaction is begun before the sheet is added so
        /// it covers it.
        /// </summary>
        private static void CreateReportWorkbookOrSheet(Excel.Application app, ChargeReportOptions options, out Excel.Workbook workbook, out Excel.Worksheet worksheet, out ExcelUndoTransaction undoTransaction)
        {
            var currentWorkbook = app.ActiveWorkbook;
            if (options.OutputTarget == "workbook")
            {
                Excel.Workbooks workbooks = null;
                workbooks = app.Workbooks;
                workbook = workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                undoTransaction = ExcelUndoTransaction.BeginCreatedWorkbook(currentWorkbook, workbook, "生成收费标准计算书");
                worksheet = workbook.ActiveSheet as Excel.Worksheet;
                if (worksheet == null)
                {
                    Excel.Sheets sheets = null;
                    sheets = workbook.Worksheets;
                    worksheet = sheets.Add(Type.Missing, Type.Missing, 1, XlSheetType.xlWorksheet) as Excel.Worksheet;
                }
                worksheet.Name = GetUniqueWorksheetName(workbook, "收费计算书");
                return;
            }

            workbook = currentWorkbook;
            if (workbook == null)
            {
                Excel.Workbooks workbooks = null;
                workbooks = app.Workbooks;
                workbook = workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                undoTransaction = ExcelUndoTransaction.BeginCreatedWorkbook(null, workbook, "生成收费标准计算书");
            }
            else
            {
                undoTransaction = ExcelUndoTransaction.BeginWorksheetCollection(workbook, "生成收费标准计算书");
            }
            Excel.Sheets targetSheets = null;
            object targetLastSheet = null;
            worksheet = AddWorksheetAfterLastSheet(workbook, out targetSheets, out targetLastSheet);
            if (worksheet == null) throw new InvalidOperationException("无法创建收费标准计算书工作表。");
            worksheet.Name = GetUniqueWorksheetName(workbook, "收费计算书");
        }

        /// <summary>
        /// Uses the last entry of Sheets, which may be a chart sheet, as the "after" anchor; an
        /// empty collection passes Missing.
        /// </summary>
        private static Excel.Worksheet AddWorksheetAfterLastSheet(Excel.Workbook workbook, out Excel.Sheets sheets, out object lastSheet)
        {
            sheets = workbook.Sheets;
            lastSheet = null;
            var sheetCount = sheets.Count;
            if (sheetCount > 0)
            {
                lastSheet = sheets[sheetCount];
            }
            var after = lastSheet ?? Missing.Value;
            return sheets.Add(Missing.Value, after, Missing.Value, XlSheetType.xlWorksheet) as Excel.Worksheet;
        }

        /// <summary>
        /// Tries the base name, then appends 2, 3 and so on: with "收费计算书" and "收费计算书2" present, the
        /// result is "收费计算书3".
        /// </summary>
        private static string GetUniqueWorksheetName(Excel.Workbook workbook, string baseName)
        {
            var candidate = baseName;
            var suffix = 2;
            while (WorksheetExists(workbook, candidate))
            {
                candidate = baseName + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }
            return candidate;
        }

        /// <summary>
        /// Compares ignoring case, because sheet names are unique ignoring case, and includes chart
        /// sheets; other sheet kinds give a null name and never match.
        /// </summary>
        private static bool WorksheetExists(Excel.Workbook workbook, string name)
        {
            Excel.Sheets sheets = null;
            sheets = workbook.Sheets;
            var count = sheets == null ? 0 : sheets.Count;
            for (var i = 1; i <= count; i++)
            {
                if (string.Equals(GetSheetName(sheets[i]), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static string GetSheetName(object sheet)
        {
            if (sheet is Excel.Worksheet worksheet) return worksheet.Name;
            if (sheet is Excel.Chart chart) return chart.Name;
            return null;
        }

        /// <summary>
        /// Writes the report from row 2 down and returns the last row written. row always points at
        /// the next free row, so each section adds one per written line and one per blank spacer.
        /// ApplyFormalReportStyles styles rows 7 and 8 by number, so they must stay the summary
        /// header and the final amount.
        /// </summary>
        private static int BuildFormalReportData(Excel.Worksheet worksheet, ChargeStandardResult result, ChargeReportOptions options)
        {
            var row = 2;
            var tierRows = BuildTierRows(result, false);
            // The added amount counts only when the options include add-ons in the total; the
            // headline converts to the result unit, while the calculation lines below stay in 万元.
            var finalAmount = result.DiscountedFeeWan + (options.IsAddonIncluded ? options.AddonAmountWan : 0d);
            var finalAmountText = FormatMoney(ConvertFromWan(finalAmount, result.ResultUnit), result.Decimals);

            MergeSet(worksheet, row, 2, 9, result.Standard.Name + "计算书");
            row++;

            SetLabelValueRow(worksheet, row++, "项目名称", options.Metadata.ProjectName, "编制日期", options.Metadata.CompileDate);
            SetLabelValueRow(worksheet, row++, "编制单位", options.Metadata.CompanyName, "编制人", options.Metadata.Compiler);
            SetLabelValueRow(worksheet, row++, "版本号", options.Metadata.Version, "计费依据", result.Standard.Basis);
            row++;

            SectionHeader(worksheet, row++, "计算结果摘要");
            MergeSet(worksheet, row, 2, 9, "最终咨询服务费：" + finalAmountText + " " + result.ResultUnit);
            row++;
            SetLabelValueRow(worksheet, row++, "口径", options.AddonScopeText, "含税口径", "未注明含税口径");
            row++;

            SectionHeader(worksheet, row++, "核心参数");
            SetLabelValueRow(worksheet, row++, "咨询项目", result.Item.Name, "收费基数名称", result.Item.BaseName);
            SetLabelValueRow(worksheet, row++, "收费基数金额", FormatMoney(result.BaseValue, 3), "输入单位", result.BaseUnit);
            SetLabelValueRow(worksheet, row++, "折算后基数", FormatMoney(result.BaseValueWan, 3) + " 万元", "适用计费区间", result.HitRangeText);
            SetLabelValueRow(worksheet, row++, "专业工程类别", result.Factor.Name, "专业调整系数", FormatFactor(result.Factor.Factor));
            SetLabelValueRow(worksheet, row++, "优惠系数", FormatFactor(result.DiscountFactor), "结果单位", result.ResultUnit);
            row++;

            SectionHeader(worksheet, row++, "计算逻辑");
            SetCalculationLine(worksheet, row++, "基准价", "各分档金额合计 = " + FormatMoney(result.BaseFeeWan, result.Decimals) + " 万元");
            SetCalculationLine(worksheet, row++, "专业调整后", FormatMoney(result.BaseFeeWan, result.Decimals) + " × " + FormatFactor(result.Factor.Factor) + " = " + FormatMoney(result.AdjustedFeeWan, result.Decimals) + " 万元");
            SetCalculationLine(worksheet, row++, "优惠后", FormatMoney(result.AdjustedFeeWan, result.Decimals) + " × " + FormatFactor(result.DiscountFactor) + " = " + FormatMoney(result.DiscountedFeeWan, result.Decimals) + " 万元");
            if (options.HasAddonAmount) SetCalculationLine(worksheet, row++, "附加收费", options.AddonCalculationText);
            SetCalculationLine(worksheet, row++, "最终合计", FormatMoney(result.DiscountedFeeWan, result.Decimals) + " + " + FormatMoney(options.IsAddonIncluded ? options.AddonAmountWan : 0d, result.Decimals) + " = " + FormatMoney(finalAmount, result.Decimals) + " 万元");
            row++;

            SectionHeader(worksheet, row++, "分档累进计算过程");
            TableHeader(worksheet, row, new[] { "序号", "计费区间", "本档计费基数", "费率", "本档金额", "累计金额", "计算式", "备注" });
            row++;
            for (var i = 0; i < tierRows.Count; i++)
            {
                var tier = tierRows[i];
                // Only tiers the base reaches are listed, because BuildTierRows is called with
                // showAllTiers false.
                SetRow(worksheet, row, new object[] { i + 1, tier.RangeText, tier.SegmentBase, FormatRate(tier.Rate, tier.RateUnit), tier.SegmentAmount, tier.AccumulatedAmount, tier.Formula, tier.SegmentBase <= 0 ? "未参与" : "" });
                row++;
            }
            SetRow(worksheet, row, new object[] { "", "基准价合计", "", "", result.BaseFeeWan, result.BaseFeeWan, "", "" });
            // Remembered so StyleTierTotal can bold this row once all styles are applied; the
            // extra row left here is a blank spacer.
            var tierTotalRow = row;
            row += 2;

            SectionHeader(worksheet, row++, "适用费率说明");
            TableHeader(worksheet, row, new[] { "序号", "计费区间", "下限(万元)", "上限(万元)", "费率", "命中", "", "" });
            row++;
            // Rate rows follow in bracket order from here, so HighlightHitRateRow can find the hit
            // row at rateStartRow plus its index.
            var rateStartRow = row;
            for (var i = 0; i < result.Brackets.Count; i++)
            {
                var bracket = result.Brackets[i];
                // A bracket counts as hit when its range text equals the result's hit range
                // exactly.
                var hit = string.Equals(bracket.RangeText, result.HitRangeText, StringComparison.Ordinal);
                SetRow(worksheet, row, new object[] { i + 1, bracket.RangeText, bracket.LowerBound, bracket.UpperBound.HasValue ? (object)bracket.UpperBound.Value : "无上限", FormatRate(bracket.Rate, bracket.RateUnit), hit ? "是" : "", "", "" });
                row++;
            }
            MergeSet(worksheet, row++, 2, 9, "注：本项收费采用差额定率分档累进法计算。");
            row++;

            SectionHeader(worksheet, row++, "专业调整系数说明");
            SetLabelValueRow(worksheet, row++, "专业调整系数", FormatFactor(result.Factor.Factor), "匹配类别", result.Factor.Name);
            row++;

            if (options.HasAddonAmount)
            {
                SectionHeader(worksheet, row++, "附加收费");
                TableHeader(worksheet, row, new[] { "序号", "附加收费项目", "收费基数", "数量", "标准", "金额(万元)", "是否计入总额", "" });
                row++;
                for (var i = 0; i < options.SelectedAddons.Count; i++)
                {
                    var addon = options.SelectedAddons[i];
                    SetRow(worksheet, row++, new object[] { i + 1, addon.Name, addon.BaseName, addon.Quantity, FormatMoney(addon.Price, 2) + " " + addon.Unit, addon.AmountWan, options.IsAddonIncluded ? "是" : "否", "" });
                }
                row++;
            }

            SectionHeader(worksheet, row++, "依据、备注和校验");
            MergeSet(worksheet, row++, 2, 9, "计费依据：" + result.Standard.Basis);
            MergeSet(worksheet, row++, 2, 9, "备注：本计算结果根据所选咨询项目、收费基数、适用费率、专业调整系数及优惠系数测算，最终收费以合同约定为准。");
            MergeSet(worksheet, row++, 2, 9, options.CheckPassed ? "校验：通过" : "校验：异常，请检查费率、基数或单位换算");

            // Overall styles run first, then the tier total and the hit row are restyled on top,
            // so their fills are not overwritten by the general pass.
            ApplyFormalReportStyles(worksheet, result, options, row - 1);
            StyleTierTotal(worksheet, tierTotalRow);
            HighlightHitRateRow(worksheet, rateStartRow, result);
            return row - 1;
        }

        /// <summary>
        /// Applies fonts, borders and column widths to B2:I{lastRow}, then restyles the title,
        /// summary and final-amount rows. Column 8 is widened to 38 after AutoFit so the formula
        /// column keeps room for long text. The number formats are set on whole columns, so they
        /// also apply to numeric cells in label rows.
        /// </summary>
        private static void ApplyFormalReportStyles(Excel.Worksheet worksheet, ChargeStandardResult result, ChargeReportOptions options, int lastRow)
        {
            Excel.Range fullRange = null;
            Excel.Range titleRange = null;
            Excel.Range summaryRange = null;
            Excel.Range finalRange = null;
            try
            {
                fullRange = GetRange(worksheet, 2, 2, lastRow, 9);
                var font = fullRange.Font;
                font.Name = "微软雅黑";
                font.Size = 10.5;
                fullRange.WrapText = true;
                fullRange.VerticalAlignment = XlVAlign.xlVAlignCenter;
                var borders = fullRange.Borders;
                borders.LineStyle = XlLineStyle.xlContinuous;
                borders.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(210, 210, 210));

                titleRange = GetRange(worksheet, 2, 2, 2, 9);
                var titleFont = titleRange.Font;
                titleFont.Size = 16;
                titleFont.Bold = true;
                titleRange.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                titleRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(217, 225, 242));

                SetColumnWidth(worksheet, 1, 2d);
                SetColumnWidth(worksheet, 2, 7d);
                SetColumnWidth(worksheet, 3, 19d);
                SetColumnWidth(worksheet, 4, 14d);
                SetColumnWidth(worksheet, 5, 14d);
                SetColumnWidth(worksheet, 6, 13d);
                SetColumnWidth(worksheet, 7, 14d);
                SetColumnWidth(worksheet, 8, 34d);
                SetColumnWidth(worksheet, 9, 14d);
                SetRowHeight(worksheet, 1, 8d);
                SetColumnWidth(worksheet, 1, 2d);
                AutoFitRows(fullRange);
                AutoFitColumns(fullRange);
                SetColumnWidth(worksheet, 8, 38d);
                SetColumnNumberFormat(worksheet, 2, "0");
                SetColumnNumberFormat(worksheet, 4, "#,##0.000");
                SetColumnNumberFormat(worksheet, 5, "#,##0.000");
                SetColumnNumberFormat(worksheet, 6, "#,##0.000");
                SetColumnNumberFormat(worksheet, 7, "#,##0.000");

                // Rows 7 and 8 are the summary header and final amount written by
                // BuildFormalReportData; they move only if the layout above them changes.
                summaryRange = GetRange(worksheet, 7, 2, 7, 9);
                var summaryFont = summaryRange.Font;
                summaryFont.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Black);
                summaryFont.Bold = true;
                summaryRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(217, 225, 242));

                finalRange = GetRange(worksheet, 8, 2, 8, 9);
                var finalFont = finalRange.Font;
                finalFont.Size = 15;
                finalFont.Bold = true;
                finalRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(255, 242, 204));
                finalRange.Borders.Weight = XlBorderWeight.xlMedium;
                finalRange.HorizontalAlignment = XlHAlign.xlHAlignCenter;

                SetRowHeight(worksheet, 2, 30d);
                SetRowHeight(worksheet, 7, 24d);
                SetRowHeight(worksheet, 8, 40d);
            }
            finally
            {
                ReleaseCom(finalRange);
                ReleaseCom(summaryRange);
                ReleaseCom(titleRange);
                ReleaseCom(fullRange);
            }
        }

        /// <summary>
        /// Counts the rows BuildFormalReportData will write, section by section, using the same
        /// tier rows and add-on flag, so the bounds check uses a last row equal to the one the
        /// build returns.
        /// </summary>
        private static int EstimateFormalReportLastRow(ChargeStandardResult result, ChargeReportOptions options)
        {
            var tierRows = BuildTierRows(result, false);
            var row = 2;
            var rateRows = result?.Brackets == null ? 0 : result.Brackets.Count;
            var addonRows = options?.SelectedAddons == null ? 0 : options.SelectedAddons.Count;
            var hasAddonAmount = options != null && options.HasAddonAmount;

            // 与 BuildFormalReportData 的布局计数保持一致。
            row += 1; // 标题
            row += 3; // 三行双列摘要
            row += 1; // 空行
            row += 1; // 计算结果摘要
            row += 1; // 最终结果
            row += 1; // 口径
            row += 1; // 空行
            row += 1; // 核心参数
            row += 5; // 五行核心参数
            row += 1; // 空行
            row += 1; // 计算逻辑
            row += 3 + (hasAddonAmount ? 1 : 0); // 基准价、专业调整后、优惠后及附加收费
            row += 1; // 最终合计
            row += 1; // 空行
            row += 1; // 分档累进计算过程
            row += 1; // 分档表头
            row += tierRows.Count; // 分档行
            row += 2; // 合计行和空白
            row += 1; // 费率说明标题
            row += 1; // 费率表头
            row += rateRows; // 费率行
            row += 1; // 备注
            row += 1; // 空行
            row += 1; // 专业调整标题
            row += 1; // 专业调整系数行
            row += 1; // 空行

            if (hasAddonAmount)
            {
                row += 1; // 附加收费标题
                row += 1; // 附加收费表头
                row += addonRows; // 附加收费行
                row += 1; // 空行
            }

            row += 1; // 依据、备注和校验标题
            row += 3; // 依据、备注、校验

            return row - 1;
        }

        /// <summary>
        /// Splits the base across brackets: the share of each bracket is the part of the base
        /// between its lower bound and its upper bound, or the base when it has none. With brackets
        /// 0-100 at 10‰ and 100-500 at 8‰ and a base of 300, the tiers are 100 × 0.010 = 1.0 and
        /// 200 × 0.008 = 1.6, accumulating to 2.6.
        /// </summary>
        private static List<ChargeReportTierRow> BuildTierRows(ChargeStandardResult result, bool showAllTiers)
        {
            var rows = new List<ChargeReportTierRow>();
            var accumulated = 0d;
            foreach (var bracket in result.Brackets)
            {
                var segmentBase = 0d;
                if (result.BaseValueWan > bracket.LowerBound)
                {
                    var upper = bracket.UpperBound ?? result.BaseValueWan;
                    var hitUpper = Math.Min(result.BaseValueWan, upper);
                    segmentBase = Math.Max(0d, hitUpper - bracket.LowerBound);
                }
                var amount = segmentBase * bracket.Rate * GetRateMultiplier(bracket.RateUnit);
                // When not showing every tier, a bracket the base does not reach is skipped and
                // adds nothing to the running total.
                if (segmentBase <= 0 && !showAllTiers) continue;
                accumulated += amount;
                rows.Add(new ChargeReportTierRow
                {
                    RangeText = bracket.RangeText,
                    Rate = bracket.Rate,
                    RateUnit = bracket.RateUnit,
                    SegmentBase = segmentBase,
                    SegmentAmount = amount,
                    AccumulatedAmount = accumulated,
                    Formula = FormatMoney(segmentBase, 3) + " × " + FormatRate(bracket.Rate, bracket.RateUnit) + " = " + FormatMoney(amount, 3)
                });
                // The loop stops at the first bracket that is open-ended or contains the base,
                // which expects brackets in ascending bound order.
                if (!showAllTiers && (!bracket.UpperBound.HasValue || result.BaseValueWan <= bracket.UpperBound.Value)) break;
            }
            return rows;
        }

        /// <summary>
        /// Merges one row across the given columns and sets the merged cell's value.
        /// </summary>
        private static void MergeSet(Excel.Worksheet worksheet, int row, int col1, int col2, object value)
        {
            Excel.Range range = null;
            try
            {
                range = GetRange(worksheet, row, col1, row, col2);
                range.Merge();
                range.Value2 = value;
            }
            finally
            {
                ReleaseCom(range);
            }
        }

        private static void SetLabelValueRow(Excel.Worksheet worksheet, int row, string label1, object value1, string label2, object value2)
        {
            SetRow(worksheet, row, new object[] { label1, value1, "", label2, value2, "", "", "" });
            Excel.Range range = null;
            try
            {
                range = GetRange(worksheet, row, 2, row, 9);
                range.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(221, 235, 247));
            }
            finally
            {
                ReleaseCom(range);
            }
        }

        /// <summary>
        /// The label goes in bold into column B and the expression into C, which is then merged
        /// across C:I.
        /// </summary>
        private static void SetCalculationLine(Excel.Worksheet worksheet, int row, string label, string expression)
        {
            SetRow(worksheet, row, new object[] { label, expression, "", "", "", "", "", "" });
            Excel.Range labelRange = null;
            Excel.Range exprRange = null;
            try
            {
                labelRange = GetRange(worksheet, row, 2, row, 2);
                labelRange.Font.Bold = true;
                exprRange = GetRange(worksheet, row, 3, row, 9);
                exprRange.Merge();
            }
            finally
            {
                ReleaseCom(exprRange);
                ReleaseCom(labelRange);
            }
        }

        private static void SectionHeader(Excel.Worksheet worksheet, int row, string text)
        {
            MergeSet(worksheet, row, 2, 9, text);
            Excel.Range range = null;
            try
            {
                range = GetRange(worksheet, row, 2, row, 9);
                var font = range.Font;
                font.Bold = true;
                font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
                range.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(31, 78, 121));
                range.HorizontalAlignment = XlHAlign.xlHAlignLeft;
            }
            finally
            {
                ReleaseCom(range);
            }
        }

        private static void TableHeader(Excel.Worksheet worksheet, int row, string[] headers)
        {
            SetRow(worksheet, row, headers.Cast<object>().ToArray());
            Excel.Range range = null;
            try
            {
                range = GetRange(worksheet, row, 2, row, 9);
                range.Font.Bold = true;
                range.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(242, 242, 242));
                range.HorizontalAlignment = XlHAlign.xlHAlignCenter;
            }
            finally
            {
                ReleaseCom(range);
            }
        }

        private static void SetRow(Excel.Worksheet worksheet, int row, object[] values)
        {
            var rowData = new object[1, 8];
            for (var i = 0; i < 8; i++) rowData[0, i] = i < values.Length ? values[i] : "";
            Excel.Range range = null;
            Excel.Range seqRange = null;
            try
            {
                range = GetRange(worksheet, row, 2, row, 9);
                range.Value2 = rowData;
                if (values.Length > 0 && IsNumericValue(values[0]))
                {
                    seqRange = GetRange(worksheet, row, 2, row, 2);
                    seqRange.NumberFormat = "0";
                    seqRange.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                }
            }
            finally
            {
                ReleaseCom(seqRange);
                ReleaseCom(range);
            }
        }

        /// <summary>
        /// Only boxed CLR numeric types count; a number passed as text is not centered.
        /// </summary>
        private static bool IsNumericValue(object value)
        {
            return value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal;
        }

        private static void StyleTierTotal(Excel.Worksheet worksheet, int row)
        {
            Excel.Range range = null;
            try
            {
                range = GetRange(worksheet, row, 2, row, 9);
                range.Font.Bold = true;
                range.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(248, 250, 252));
            }
            finally
            {
                ReleaseCom(range);
            }
        }

        /// <summary>
        /// Fills only the first bracket whose range text matches the hit range, even if several
        /// match.
        /// </summary>
        private static void HighlightHitRateRow(Excel.Worksheet worksheet, int rateStartRow, ChargeStandardResult result)
        {
            for (var i = 0; i < result.Brackets.Count; i++)
            {
                if (!string.Equals(result.Brackets[i].RangeText, result.HitRangeText, StringComparison.Ordinal)) continue;
                Excel.Range range = null;
                try
                {
                    range = GetRange(worksheet, rateStartRow + i, 2, rateStartRow + i, 9);
                    range.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(255, 242, 204));
                }
                finally
                {
                    ReleaseCom(range);
                }
                break;
            }
        }

        /// <summary>
        /// Builds an A1 address from row and column numbers, so (2, 2, 40, 9) gives "B2:I40";
        /// invalid or reversed bounds throw before Excel is called.
        /// </summary>
        private static Excel.Range GetRange(Excel.Worksheet worksheet, int row1, int col1, int row2, int col2)
        {
            if (worksheet == null) throw new ArgumentNullException("worksheet");
            if (row1 < 1 || col1 < 1 || row2 < row1 || col2 < col1)
                throw new ArgumentOutOfRangeException("row1", "Excel区域行列参数无效。");
            if (row2 > int.MaxValue || col2 > int.MaxValue)
                throw new ArgumentOutOfRangeException("row2", "Excel区域超出支持范围。");

            var address = GetColumnLetters(col1) + row1.ToString(CultureInfo.InvariantCulture)
                + ":" + GetColumnLetters(col2) + row2.ToString(CultureInfo.InvariantCulture);
            return worksheet.Range[address];
        }

        /// <summary>
        /// Checks that the target rectangle lies within the sheet's row and column counts; when a
        /// count cannot be read it is 0, so the range is reported as out of bounds rather than
        /// written blindly.
        /// </summary>
        private static bool CanCreateReportRange(Excel.Worksheet worksheet, int row1, int col1, int row2, int col2, out string errorMsg)
        {
            errorMsg = "";
            if (worksheet == null || row1 < 1 || col1 < 1 || row2 < row1 || col2 < col1)
            {
                errorMsg = "收费标准计算书输出区域无效。";
                return false;
            }

            Excel.Range rows = null;
            Excel.Range columns = null;
            rows = worksheet.Rows;
            columns = worksheet.Columns;
            var maxRows = GetWorksheetDimensionCount(rows, "行");
            var maxColumns = GetWorksheetDimensionCount(columns, "列");
            if (row2 > maxRows || col2 > maxColumns)
            {
                errorMsg = "收费标准计算书输出区域超出工作表边界，需要写入到第 " + row2 + " 行、第 " + col2 + " 列。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks ExcelWorksheetDimension first and falls back to the plain Count of the range; 0 is
        /// returned when both fail.
        /// </summary>
        private static long GetWorksheetDimensionCount(Excel.Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null) return 0;
            try
            {
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("收费标准计算书统计工作表" + dimensionName + "数 CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }
            try
            {
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Warning("收费标准计算书统计工作表" + dimensionName + "数失败，按不可写区域处理: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26: 28 becomes 27, giving
        /// "B" and 1, then 0 gives "A", so the result is "AB". Zero or negative input gives an
        /// empty string.
        /// </summary>
        private static string GetColumnLetters(int column)
        {
            var sb = string.Empty;
            while (column > 0)
            {
                column--;
                sb = ((char)('A' + (column % 26))) + sb;
                column /= 26;
            }
            return sb;
        }

        private static void SetColumnWidth(Excel.Worksheet worksheet, int column, double width)
        {
            Excel.Range range = null;
            range = worksheet.Columns[column] as Excel.Range;
            if (range != null) range.ColumnWidth = width;
        }

        private static void SetColumnNumberFormat(Excel.Worksheet worksheet, int column, string numberFormat)
        {
            Excel.Range range = null;
            range = worksheet.Columns[column] as Excel.Range;
            if (range != null) range.NumberFormat = numberFormat;
        }

        private static void SetRowHeight(Excel.Worksheet worksheet, int row, double height)
        {
            Excel.Range range = null;
            range = worksheet.Rows[row] as Excel.Range;
            if (range != null) range.RowHeight = height;
        }

        private static void AutoFitRows(Excel.Range range)
        {
            Excel.Range rows = null;
            rows = range == null ? null : range.Rows;
            if (rows != null) rows.AutoFit();
        }

        private static void AutoFitColumns(Excel.Range range)
        {
            Excel.Range columns = null;
            columns = range == null ? null : range.Columns;
            if (columns != null) columns.AutoFit();
        }

        /// <summary>
        /// Skips null and non-COM objects and ignores any failure from the release.
        /// </summary>
        private static void ReleaseCom(object comObject)
        {
            if (comObject == null) return;
            if (!Marshal.IsComObject(comObject)) return;
            try { Marshal.ReleaseComObject(comObject); } catch { }
        }

        /// <summary>
        /// Turns off gridlines in the active window, sets the print area to B2:I{lastRow},
        /// landscape, one page wide with any number of pages tall, and margins converted from
        /// centimetres by the host.
        /// </summary>
        private static void ConfigurePrintPage(Excel.Worksheet worksheet, Excel.Application app, int lastRow)
        {
            Excel.Window window = null;
            Excel.Range printRange = null;
            try
            {
                if (app == null) return;
                window = app.ActiveWindow;
                if (window != null) window.DisplayGridlines = false;
                printRange = GetRange(worksheet, 2, 2, lastRow, 9);
                var pageSetup = worksheet.PageSetup;
                pageSetup.PrintArea = printRange.get_Address(Missing.Value, Missing.Value, XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                pageSetup.Orientation = XlPageOrientation.xlLandscape;
                pageSetup.Zoom = false;
                pageSetup.FitToPagesWide = 1;
                pageSetup.FitToPagesTall = false;
                pageSetup.LeftMargin = app.CentimetersToPoints(1.2);
                pageSetup.RightMargin = app.CentimetersToPoints(1.2);
                pageSetup.TopMargin = app.CentimetersToPoints(1.4);
                pageSetup.BottomMargin = app.CentimetersToPoints(1.4);
            }
            finally
            {
                ReleaseCom(printRange);
            }
        }

        /// <summary>
        /// Clamps decimals to 0..6 and formats with thousands separators in invariant culture, so
        /// (1234.5, 2) gives "1,234.50".
        /// </summary>
        private static string FormatMoney(double value, int decimals)
        {
            decimals = Math.Max(0, Math.Min(6, decimals));
            return value.ToString("#,##0." + new string('0', decimals), CultureInfo.InvariantCulture);
        }

        private static string FormatFactor(double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One decimal place plus the unit, with a blank unit shown as "‰": (1.5, "%") gives
        /// "1.5%".
        /// </summary>
        private static string FormatRate(double value, string rateUnit)
        {
            return value.ToString("0.0", CultureInfo.InvariantCulture) + NormalizeRateUnit(rateUnit);
        }

        private static string NormalizeRateUnit(string rateUnit)
        {
            return string.IsNullOrWhiteSpace(rateUnit) ? "‰" : rateUnit;
        }

        /// <summary>
        /// Converts row and column to an A1 reference: (3, 28) takes remainder 1 for "B", then (28
        /// - 1) / 26 = 1 gives remainder 0 for "A", so the result is "AB3".
        /// </summary>
        private static string A1(int row, int col)
        {
            var c = col;
            var columnName = "";
            while (c > 0)
            {
                var value = (c - 1) % 26;
                columnName = Convert.ToChar(65 + value) + columnName;
                c = (c - value) / 26;
            }
            return columnName + row.ToString(CultureInfo.InvariantCulture);
        }

        private static string Formula(string formula)
        {
            return formula;
        }

        /// <summary>
        /// Runs Excel work on the STA dispatcher thread. When already on it, the operation runs at
        /// once and its result is wrapped in a completed task; otherwise it is queued with
        /// InvokeAsync.
        /// </summary>
        private static Task<T> RunOnExcelStaAsync<T>(Func<T> operation)
        {
            if (operation == null) throw new ArgumentNullException(nameof(operation));
            try
            {
                var dispatcher = ExcelStaDispatcher.Instance;
                return dispatcher.IsOnDispatcherThread
                    ? Task.FromResult(operation())
                    : dispatcher.InvokeAsync(operation);
            }
            catch (InvalidOperationException ex)
            {
                LogHelper.Warning("ExcelStaDispatcher 未初始化，收费标准计算 Excel 操作回退到当前线程: " + ex.Message);
                return Task.FromResult(operation());
            }
        }
    }
}
