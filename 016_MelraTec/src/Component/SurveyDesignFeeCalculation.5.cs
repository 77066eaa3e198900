/*
 * Computes survey and design fee base prices from lookup tables in a SQLite database and from
 * fixed tables, and handles the settings, parameter-file and spreadsheet work around that
 * calculation. Base prices are found by linear interpolation between charge-amount points.
 * Workload prices are summed across the design stages that a stage code expands to, falling back
 * to complexity "III" and then to the "RailwayDesign" profile. Parameter data travels as JSON:
 * CreateParameterFile wraps a payload with feature, profile and standard metadata, and the save
 * and load methods write or check that wrapper. InsertReportToExcel runs the calculation first,
 * then writes the report array into the running spreadsheet application inside an undo
 * transaction, which is committed, or committed as incomplete, on each exit after it begins.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Miravik.Common;
using MelraTec.Common;
using Miravik.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Excel;
using DataTable = System.Data.DataTable;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Window = Microsoft.Office.Interop.Excel.Window;
using Range = Microsoft.Office.Interop.Excel.Range;

using Application = Microsoft.Office.Interop.Excel.Application;

namespace MelraTec.Component
{
    public static partial class SurveyDesignFeeCalculation
    {
        /// <summary>
        /// Returns the share of a survey fee that belongs to one survey stage. "Both" and any
        /// unrecognised stage give 1.0. For the three communication station codes, "ChuCe" gives
        /// 0.6 and "DingCe" gives 0.4, and every other item gets the reverse, so the two stage
        /// shares of any item add up to 1.0. All comparisons ignore case, and a null stage or item
        /// code falls through the checks without error.
        /// </summary>
        private static double GetCommunicationSurveyStageRatio(string itemCode, string surveyStage)
        {
            if (string.Equals(surveyStage, "Both", StringComparison.OrdinalIgnoreCase))
                return 1.0;

            var comm = string.Equals(itemCode, "CommMicrowaveStation", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(itemCode, "CommSatelliteStation", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(itemCode, "CommMobileBaseStation", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(surveyStage, "ChuCe", StringComparison.OrdinalIgnoreCase))
                return comm ? 0.6 : 0.4;
            if (string.Equals(surveyStage, "DingCe", StringComparison.OrdinalIgnoreCase))
                return comm ? 0.4 : 0.6;
            return 1.0;
        }

        /// <summary>
        /// Looks up the design base price for a charge amount by linear interpolation over the
        /// DesignBasePrice rows of the current standard. Rows whose two columns cannot be read as
        /// numbers are skipped, and an empty result throws. Amounts at or below the first point
        /// take the first price. Amounts past the last point are priced as amount × 0.016 instead.
        /// Example with points (100, 5) and (500, 20): an amount of 300 gives 5 + (300 − 100) × (20
        /// − 5) / (500 − 100) = 12.5.
        /// </summary>
        private static double GetDesignBasePrice(double chargeAmountWan)
        {
            var table = SqliteHelper.SelectToSql(DatabasePath,
                "SELECT ChargeAmountWan, BasePriceWan FROM DesignBasePrice WHERE StandardCode = @Code ORDER BY ChargeAmountWan",
                password: null,
                parameters: new Dictionary<string, object> { ["@Code"] = StandardCode });
            var points = new List<DesignBasePoint>();
            foreach (DataRow row in table.Rows)
            {
                double charge;
                double price;
                if (TryReadDataRowDouble(row, "ChargeAmountWan", out charge) && TryReadDataRowDouble(row, "BasePriceWan", out price))
                    points.Add(new DesignBasePoint { ChargeAmountWan = charge, BasePriceWan = price });
            }

            if (points.Count == 0)
                throw new InvalidOperationException("未找到工程设计收费基价表。");
            // The interpolation loop needs ascending charge amounts; this sort guarantees that
            // order whatever order the query returned.
            points.Sort((a, b) => a.ChargeAmountWan.CompareTo(b.ChargeAmountWan));
            if (chargeAmountWan <= points[0].ChargeAmountWan)
                return points[0].BasePriceWan;
            for (var i = 1; i < points.Count; i++)
            {
                var left = points[i - 1];
                var right = points[i];
                if (chargeAmountWan <= right.ChargeAmountWan)
                {
                    var dx = right.ChargeAmountWan - left.ChargeAmountWan;
                    // Two points with the same charge amount would divide by zero, so the later
                    // point's price is used instead.
                    if (dx <= 0)
                        return right.BasePriceWan;
                    return left.BasePriceWan + ((chargeAmountWan - left.ChargeAmountWan) * (right.BasePriceWan - left.BasePriceWan) / dx);
                }
            }

            return chargeAmountWan * 0.016;
        }

        /// <summary>
        /// Geotechnical design base price from a fixed six-point table per complexity: "I" and
        /// "III" have their own tables, and any other value uses the middle table. Negative amounts
        /// count as 0 and take the first price. Amounts above 2000 skip the table and are
        /// multiplied by the over-limit rate. Example for complexity "II" and 75: it falls between
        /// 50 (3.3) and 100 (6.3), giving 3.3 + 25 × 3.0 / 50 = 4.8. For complexity "I" and 3000
        /// the result is 3000 × 0.035 = 105.
        /// </summary>
        private static double GetGeotechnicalDesignBasePrice(double chargeAmountWan, string complexity)
        {
            var amount = Math.Max(0, chargeAmountWan);
            if (amount > 2000)
                return amount * GetGeotechnicalDesignOverLimitRate(complexity);

            var fixedPoints = new List<DesignBasePoint>();
            var amounts = new[] { 10d, 50d, 100d, 500d, 1000d, 2000d };
            var prices = complexity == "I"
                ? new[] { 0.64, 2.8, 5.4, 23.0, 43.0, 78.0 }
                : complexity == "III"
                    ? new[] { 0.86, 3.8, 7.2, 31.0, 58.0, 106.0 }
                    : new[] { 0.75, 3.3, 6.3, 27.0, 50.0, 92.0 };
            for (var i = 0; i < amounts.Length; i++)
                fixedPoints.Add(new DesignBasePoint { ChargeAmountWan = amounts[i], BasePriceWan = prices[i] });

            double price;
            if (amount <= fixedPoints[0].ChargeAmountWan)
            {
                price = fixedPoints[0].BasePriceWan;
            }
            else
            {
                price = fixedPoints[fixedPoints.Count - 1].BasePriceWan;
                for (int i = 1; i < fixedPoints.Count; i++)
                {
                    if (amount <= fixedPoints[i].ChargeAmountWan)
                    {
                        var dx = fixedPoints[i].ChargeAmountWan - fixedPoints[i - 1].ChargeAmountWan;
                        price = dx <= 0 ? fixedPoints[i].BasePriceWan : fixedPoints[i - 1].BasePriceWan + ((amount - fixedPoints[i - 1].ChargeAmountWan) * (fixedPoints[i].BasePriceWan - fixedPoints[i - 1].BasePriceWan) / dx);
                        break;
                    }
                }
            }

            // The returned price is never below 0.5.
            return Math.Max(0.5, price);
        }

        /// <summary>
        /// Rate per unit of charge amount used above the 2000 limit. "II", null and any unknown
        /// code all take 0.045, the same default branch as the middle price table.
        /// </summary>
        private static double GetGeotechnicalDesignOverLimitRate(string complexity)
        {
            switch (complexity)
            {
                case "I":
                    return 0.035;
                case "III":
                    return 0.05;
                case "II":
                default:
                    return 0.045;
            }
        }

        /// <summary>
        /// Collapses a complexity factor code to "I", "II" or "III". Only the six listed codes are
        /// recognised, ignoring case, and every other value, including null, becomes "II".
        /// </summary>
        private static string NormalizeGeotechnicalDesignComplexity(string complexityFactorCode)
        {
            if (string.Equals(complexityFactorCode, "GeneralI", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(complexityFactorCode, "HighwayI", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(complexityFactorCode, "BridgeTunnelI", StringComparison.OrdinalIgnoreCase))
                return "I";
            if (string.Equals(complexityFactorCode, "GeneralIII", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(complexityFactorCode, "HighwayIII", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(complexityFactorCode, "BridgeTunnelIII", StringComparison.OrdinalIgnoreCase))
                return "III";
            return "II";
        }

        /// <summary>
        /// Builds one workload base price by summing the per-stage rows that a design stage expands
        /// to, so "TwoStage" adds the Preliminary and ConstructionDrawing prices. For each stage
        /// the lookup tries the requested complexity and then "III". For railway design profiles it
        /// repeats both tries under the "RailwayDesign" profile. A stage with no row or an
        /// unreadable price throws, so a partial sum is never returned. Name and unit are
        /// overwritten for each stage and end up taken from the last stage's row, while basis texts
        /// are merged through AppendBasis.
        /// </summary>
        private static DesignWorkloadBasePrice GetDesignWorkloadBasePrice(string profileCode, string code, string stage, string complexity)
        {
            var stages = GetDesignWorkloadStages(stage);
            double basePrice = 0;
            string name = string.Empty;
            string unit = string.Empty;
            string basis = string.Empty;
            foreach (var workloadStage in stages)
            {
                var row = SelectDesignWorkloadBasePriceRow(profileCode, code, workloadStage, complexity) ??
                           SelectDesignWorkloadBasePriceRow(profileCode, code, workloadStage, "III");
                if (row == null && IsRailwayDesignProfile(profileCode))
                {
                    row = SelectDesignWorkloadBasePriceRow("RailwayDesign", code, workloadStage, complexity) ??
                          SelectDesignWorkloadBasePriceRow("RailwayDesign", code, workloadStage, "III");
                }
                if (row == null)
                    throw new InvalidOperationException("未找到对应的铁路工程设计收费工作量基价。");
                double itemBasePrice;
                if (!TryReadDataRowDouble(row, "BasePriceWan", out itemBasePrice))
                    throw new InvalidOperationException("铁路工程设计收费工作量基价数据无效。");
                basePrice += itemBasePrice;
                name = Convert.ToString(row["Name"], CultureInfo.InvariantCulture);
                unit = Convert.ToString(row["Unit"], CultureInfo.InvariantCulture);
                basis = AppendBasis(basis, Convert.ToString(row["Basis"], CultureInfo.InvariantCulture));
            }

            return new DesignWorkloadBasePrice
            {
                Code = code,
                Name = name,
                Unit = unit,
                Complexity = complexity,
                BasePriceWan = basePrice,
                Basis = basis
            };
        }

        /// <summary>
        /// Returns the first matching DesignWorkloadBasePrice row, ordered by SortNo and then Id,
        /// or null when none match. Null arguments are bound as empty strings, so every query
        /// parameter always receives a value.
        /// </summary>
        private static DataRow SelectDesignWorkloadBasePriceRow(string profileCode, string code, string stage, string complexity)
        {
            var table = SqliteHelper.SelectToSql(DatabasePath,
                @"
SELECT Code, Name, Unit, Stage, Complexity, BasePriceWan, Basis FROM DesignWorkloadBasePrice
WHERE StandardCode = @StandardCode AND ProfileCode = @ProfileCode AND Code = @Code AND Stage = @Stage AND Complexity = @Complexity
ORDER BY SortNo, Id",
                password: null,
                parameters: new Dictionary<string, object>
                {
                    ["@StandardCode"] = StandardCode,
                    ["@ProfileCode"] = profileCode ?? string.Empty,
                    ["@Code"] = code ?? string.Empty,
                    ["@Stage"] = stage ?? string.Empty,
                    ["@Complexity"] = complexity ?? string.Empty
                });
            return table.Rows.Count == 0 ? null : table.Rows[0];
        }

        /// <summary>
        /// Maps a design stage code to workload stage names. "TwoStage" gives both stages in that
        /// order, "Preliminary" gives one, and every other value, including null, gives only
        /// "ConstructionDrawing".
        /// </summary>
        private static List<string> GetDesignWorkloadStages(string designStage)
        {
            if (string.Equals(designStage, "TwoStage", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "Preliminary", "ConstructionDrawing" };
            if (string.Equals(designStage, "Preliminary", StringComparison.OrdinalIgnoreCase))
                return new List<string> { "Preliminary" };
            return new List<string> { "ConstructionDrawing" };
        }

        /// <summary>
        /// Takes the unit from the first row for the code under the profile, falling back to the
        /// "RailwayDesign" profile for railway profiles, and returns an empty string when neither
        /// has a row. Unlike the price lookup, stage and complexity play no part here.
        /// </summary>
        private static string GetDesignWorkloadUnit(string profileCode, string code)
        {
            var rows = SelectDesignWorkloadUnitRows(profileCode, code);
            if (rows.Rows.Count == 0 && IsRailwayDesignProfile(profileCode))
                rows = SelectDesignWorkloadUnitRows("RailwayDesign", code);
            return rows.Rows.Count == 0 ? string.Empty : Convert.ToString(rows.Rows[0]["Unit"], CultureInfo.InvariantCulture);
        }

        private static DataTable SelectDesignWorkloadUnitRows(string profileCode, string code)
        {
            return SqliteHelper.SelectToSql(DatabasePath,
                @"
SELECT Unit FROM DesignWorkloadBasePrice
WHERE StandardCode = @StandardCode AND ProfileCode = @ProfileCode AND Code = @Code
ORDER BY SortNo, Id",
                password: null,
                parameters: new Dictionary<string, object>
                {
                    ["@StandardCode"] = StandardCode,
                    ["@ProfileCode"] = profileCode ?? string.Empty,
                    ["@Code"] = code ?? string.Empty
                });
        }

        /// <summary>
        /// Joins basis texts with a full-width semicolon, skipping blanks and any text already
        /// present. The presence check is a case-insensitive substring search. So with current
        /// "Rule X；Rule Y", appending "Rule Y" leaves it unchanged, and so does appending just
        /// "Rule".
        /// </summary>
        private static string AppendBasis(string current, string basis)
        {
            if (string.IsNullOrWhiteSpace(basis))
                return current;
            if (string.IsNullOrWhiteSpace(current))
                return basis;
            if (current.IndexOf(basis, StringComparison.OrdinalIgnoreCase) >= 0)
                return current;
            return current + "；" + basis;
        }

        /// <summary>
        /// Resolves a stage code to its definition from the "Stage" options. It falls back first to
        /// the "TwoStage" option, and then to a built-in TwoStage definition when no such option
        /// exists. The other settings come from the option's JSON, each read with the default
        /// passed beside it. The design ratio falls back to the option's Value and then to 0.55. An
        /// empty JsonData yields all defaults, while malformed JSON throws from JObject.Parse.
        /// </summary>
        private static StageDefinition GetStageDefinition(string stageCode)
        {
            var options = GetOptions("Stage");
            var option = options.FirstOrDefault(x => string.Equals(x.Code, stageCode, StringComparison.OrdinalIgnoreCase)) ??
                         options.FirstOrDefault(x => string.Equals(x.Code, "TwoStage", StringComparison.OrdinalIgnoreCase));
            if (option == null)
                return new StageDefinition { Code = "TwoStage", Name = "两阶段设计", SurveyStage = "Both", DesignStage = "TwoStage", DesignRatio = 1.055, BudgetFactor = 1.0 };

            var data = string.IsNullOrWhiteSpace(option.JsonData) ? new JObject() : JObject.Parse(option.JsonData);
            return new StageDefinition
            {
                Code = option.Code,
                Name = option.Name,
                SurveyStage = GetString(data, "surveyStage", "DingCe"),
                DesignStage = GetString(data, "designStage", "ConstructionDrawing"),
                DesignRatio = GetDouble(data, "designRatio", option.Value ?? 0.55),
                BudgetFactor = GetDouble(data, "budgetFactor", 1)
            };
        }

        /// <summary>
        /// Only the survey stage is used, but the whole definition, including the options lookup,
        /// is resolved on each call.
        /// </summary>
        private static string ResolveSurveyStage(string stageCode)
        {
            return GetStageDefinition(stageCode).SurveyStage;
        }

        #region 提供给界面调用的接口

        /// <summary>
        /// Combines adjustment factors by addition rather than multiplication. Null items and
        /// values not above zero are dropped. If none are left the result is 1.0, one value gives
        /// itself, and several give their sum minus their count plus one. Example: 1.1 and 1.2 give
        /// 2.3 − 2 + 1 = 1.3, where a product would be 1.32.
        /// </summary>
        private static double CombineFactors(IEnumerable<FactorInput> factors)
        {
            var values = factors == null
                ? new List<double>()
                : factors.Where(x => x != null && x.Value > 0).Select(x => x.Value).ToList();
            if (values.Count == 0)
                return 1.0;
            if (values.Count == 1)
                return values[0];
            return values.Sum() - values.Count + 1d;
        }

        /// <summary>
        /// Builds the text form of the same factors that CombineFactors keeps, each as its name (or
        /// its code when the name is blank) and its formatted value, joined by a full-width
        /// semicolon. Returns "1" when nothing is left, which agrees with the combined value of 1.0
        /// in that case.
        /// </summary>
        private static string FormatFactors(IEnumerable<FactorInput> factors)
        {
            if (factors == null)
                return "1";
            var items = factors.Where(x => x != null && x.Value > 0).Select(x => string.Format(CultureInfo.InvariantCulture, "{0} {1}", string.IsNullOrWhiteSpace(x.Name) ? x.Code : x.Name, FormatNumber(x.Value))).ToList();
            return items.Count == 0 ? "1" : string.Join("；", items);
        }

        /// <summary>
        /// Reads the saved settings for a profile and returns an anonymous result object. A missing
        /// file is not an error: it returns ok with hasSettings false and the TwoStage defaults. A
        /// file with a "data" node returns that node; otherwise the whole root is taken as the
        /// data. Any read or parse failure is logged and reported as ok false, still carrying the
        /// defaults.
        /// </summary>
        private static object GetUserSettings(string profileCode)
        {
            try
            {
                var path = UserSettingsPath(profileCode);
                if (!File.Exists(path))
                {
                    return new
                    {
                        ok = true,
                        hasSettings = false,
                        data = GetDefaultParameters("TwoStage", profileCode)
                    };
                }

                var root = JObject.Parse(File.ReadAllText(path));
                var data = root["data"] ?? root;
                return new { ok = true, hasSettings = true, data };
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取勘察设计费用户设置失败", ex);
                return new { ok = false, message = "读取设置失败：" + ex.Message, data = GetDefaultParameters("TwoStage", profileCode) };
            }
        }

        /// <summary>
        /// Writes the settings for a profile in the same wrapped format as exported parameter
        /// files, creating the folder first. Failures are logged and returned as ok false instead
        /// of being thrown.
        /// </summary>
        private static object SaveUserSettings(JToken payload, string profileCode)
        {
            try
            {
                var path = UserSettingsPath(profileCode);
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var root = CreateParameterFile(payload, profileCode);
                File.WriteAllText(path, root.ToString(Formatting.Indented));
                return new { ok = true, message = "设置已保存。" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存勘察设计费用户设置失败", ex);
                return new { ok = false, message = "保存设置失败：" + ex.Message };
            }
        }

        /// <summary>
        /// Exports parameters through a save dialog. Cancelling returns ok false with cancelled
        /// true, which sets it apart from an error result. The suggested file name is the profile
        /// title without the "（2002版）" suffix, followed by "参数.hwsdf.json".
        /// </summary>
        private static object SaveParametersToFile(JToken payload, string profileCode)
        {
            var profile = GetProfileDefinition(profileCode);
            try
            {
                using (var dialog = new System.Windows.Forms.SaveFileDialog())
                {
                    dialog.Title = "保存" + profile.Title + "参数";
                    dialog.Filter = "勘察设计费参数 (*.hwsdf.json)|*.hwsdf.json|JSON文件 (*.json)|*.json";
                    dialog.FileName = profile.Title.Replace("（2002版）", "") + "参数.hwsdf.json";
                    dialog.OverwritePrompt = true;
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return new { ok = false, cancelled = true, message = "已取消保存。" };

                    var root = CreateParameterFile(payload, profile.Code);
                    File.WriteAllText(dialog.FileName, root.ToString(Formatting.Indented));
                    return new { ok = true, message = "参数文件已保存。", path = dialog.FileName };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("导出勘察设计费参数失败", ex);
                return new { ok = false, message = "导出参数失败：" + ex.Message };
            }
        }

        /// <summary>
        /// Imports parameters through an open dialog and checks the wrapper before returning its
        /// data node. The feature must be one of the two accepted values and a data node must
        /// exist. A non-blank profileCode must equal the current profile, ignoring case, while a
        /// blank or missing one is accepted. The data node itself is returned as read, without
        /// further checks.
        /// </summary>
        private static object LoadParametersFromFile(string profileCode)
        {
            try
            {
                using (var dialog = new System.Windows.Forms.OpenFileDialog())
                {
                    dialog.Title = "读取勘察设计费参数";
                    dialog.Filter = "勘察设计费参数 (*.hwsdf.json;*.json)|*.hwsdf.json;*.json|所有文件 (*.*)|*.*";
                    dialog.Multiselect = false;
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return new { ok = false, cancelled = true, message = "已取消读取。" };

                    var root = JObject.Parse(File.ReadAllText(dialog.FileName));
                    var feature = GetString(root, "feature", "");
                    if (!string.Equals(feature, "HighwaySurveyDesignFee2002", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(feature, "SurveyDesignFee2002", StringComparison.OrdinalIgnoreCase))
                        return new { ok = false, message = "文件不是勘察设计费参数文件。" };
                    var data = root["data"];
                    if (data == null)
                        return new { ok = false, message = "参数文件缺少data节点。" };

                    var fileProfile = GetString(root, "profileCode", "");
                    if (!string.IsNullOrWhiteSpace(fileProfile) && !string.Equals(fileProfile, profileCode, StringComparison.OrdinalIgnoreCase))
                    {
                        var fileProfileDefinition = GetProfileDefinition(fileProfile);
                        var currentProfile = GetProfileDefinition(profileCode);
                        return new
                        {
                            ok = false,
                            message = "参数文件属于“" + fileProfileDefinition.Title + "”，当前入口为“" + currentProfile.Title + "”。请切换到对应入口后再读取。"
                        };
                    }

                    return new { ok = true, message = "参数文件已读取。", path = dialog.FileName, data };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取勘察设计费参数失败", ex);
                return new { ok = false, message = "读取参数失败：" + ex.Message };
            }
        }

        /// <summary>
        /// Wraps a payload in the parameter file format, recording the standard, the profile code
        /// and title, and the local save time. The payload is deep-cloned so the file object shares
        /// no tokens with the caller's payload. A null payload is replaced by the TwoStage
        /// defaults.
        /// </summary>
        private static JObject CreateParameterFile(JToken payload, string profileCode)
        {
            var profile = GetProfileDefinition(profileCode);
            return new JObject
            {
                ["feature"] = "SurveyDesignFee2002",
                ["version"] = 1,
                ["standardCode"] = StandardCode,
                ["profileCode"] = profile.Code,
                ["title"] = profile.Title,
                ["savedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["data"] = payload == null ? JObject.FromObject(GetDefaultParameters("TwoStage", profile.Code)) : payload.DeepClone()
            };
        }

        /// <summary>
        /// Finds the stage code in either a bare payload or a file-style wrapper. It checks
        /// "StageCode" and then "stageCode" at the top level, then the same two keys inside "data".
        /// A missing, blank or null code falls back to "TwoStage".
        /// </summary>
        private static string GetStageCodeFromPayload(JToken payload)
        {
            if (payload == null)
                return "TwoStage";
            var code = Convert.ToString(payload["StageCode"] ?? payload["stageCode"], CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(code))
                return code;
            var data = payload["data"];
            var innerCode = Convert.ToString(data == null ? null : (data["StageCode"] ?? data["stageCode"]), CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(innerCode) ? "TwoStage" : innerCode;
        }

        #endregion

        #region 接收 Excel 中的数据并写入表格

        /// <summary>
        /// 读取Excel当前活动单元格的数值。
        /// </summary>
        private static object ReadActiveCellValue()
        {
            // The application reference and the flag set by GetApplication live outside the try,
            // so the finally block releases the same instance on every path, including the early
            // returns.
            Application app = null;
            var usingWps = false;
            Range cell = null;
            try
            {
                app = ExcelApplicationResolver.GetApplication(out usingWps);
                if (app == null)
                    return new { ok = false, message = "未找到Excel当前活动单元格。" };

                cell = app.ActiveCell;
                if (cell == null)
                    return new { ok = false, message = "未找到Excel当前活动单元格。" };

                object value2 = cell.Value2;
                double value;
                // Value2 is turned into text and parsed with the invariant culture, so numeric
                // cells round-trip. NumberStyles.Any also lets text cells with signs, separators
                // or exponents through. Blank cells, unparsable text, NaN and infinities are all
                // rejected.
                if (value2 == null || !double.TryParse(Convert.ToString(value2, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value) || !IsFinite(value))
                    return new { ok = false, message = "当前活动单元格不是有效数字。" };
                return new { ok = true, value };
            }
            catch (Exception ex)
            {
                return new { ok = false, message = "读取Excel当前活动单元格失败：" + ex.Message };
            }
            finally
            {
                ExcelApplicationResolver.ReleaseApplication(app, usingWps);
            }
        }

        /// <summary>
        /// Generates the report, and the calculation runs before the spreadsheet is touched, so a
        /// calculation error returns without creating anything. Only one undo transaction is begun,
        /// chosen by the first change made: a created workbook, an added worksheet, or just the
        /// written range. Once a transaction exists, each exit either commits it or commits it as
        /// incomplete. The application is released in finally whatever happens.
        /// </summary>
        private static object InsertReportToExcel(JToken payload, string profileCode)
        {
            var profile = GetProfileDefinition(profileCode);
            Application app = null;
            var usingWps = false;
            Workbook wb = null;
            Worksheet sheet = null;
            Window window = null;
            Range start = null;
            Range range = null;
            ExcelUndoTransaction transaction = null;

            try
            {
                var result = CalculateFromPayload(payload, profile.Code);
                app = ExcelApplicationResolver.GetApplication(out usingWps);
                if (app == null)
                    return new { ok = false, message = "未找到正在运行的Excel。" };

                wb = app.ActiveWorkbook;
                if (wb == null)
                {
                    wb = app.Workbooks.Add(XlWBATemplate.xlWBATWorksheet);
                    transaction = ExcelUndoTransaction.BeginCreatedWorkbook(null, wb, "生成勘察设计费计算书");
                }
                sheet = wb.ActiveSheet as Worksheet;
                // The active sheet can be a non-worksheet such as a chart sheet, in which case the
                // cast gives null and a new worksheet is added.
                if (sheet == null)
                {
                    if (transaction == null)
                        transaction = ExcelUndoTransaction.BeginWorksheetCollection(wb, "生成勘察设计费计算书");
                    sheet = wb.Worksheets.Add(Type.Missing, Type.Missing, 1, XlSheetType.xlWorksheet) as Worksheet;
                }
                // Output starts at the active cell, or at B2 when there is none.
                start = app.ActiveCell ?? sheet.Range["B2"];

                var data = BuildReportData(result, profile);
                string errorMsg;
                // The size is checked before any cell is written. If a workbook or sheet was
                // already created, the transaction begun for it is closed as incomplete before
                // returning.
                if (!CanWriteRect(sheet, start, data.GetLength(0), data.GetLength(1), out errorMsg))
                {
                    if (transaction != null)
                        transaction.CommitIncomplete();
                    return new { ok = false, message = errorMsg };
                }

                range = GetRange(
                    sheet,
                    start.Row,
                    start.Column,
                    start.Row + data.GetLength(0) - 1,
                    start.Column + data.GetLength(1) - 1);
                // When nothing was created, the transaction covers only the target range and is
                // begun before the write.
                if (transaction == null)
                    transaction = ExcelUndoTransaction.BeginRange(range, "生成勘察设计费计算书");
                // The whole array is written in one assignment; formulas and styling come
                // afterwards, keyed to the same start row and column.
                range.Value2 = data;
                ApplyReportFormulas(sheet, start.Row, start.Column, result);
                StyleReport(range, data.GetLength(0), data.GetLength(1), profile.Title + "计算书");
                window = app.ActiveWindow;
                if (window != null)
                    window.DisplayGridlines = false;
                transaction.Commit();
                return new { ok = true, message = profile.Title + "计算书已生成。", address = GetSafeRangeAddress(range) };
            }
            catch (Exception ex)
            {
                if (transaction != null)
                    transaction.CommitIncomplete();
                LogHelper.Error("生成勘察设计费计算书失败", ex);
                return new { ok = false, message = "生成计算书失败：" + ex.Message };
            }
            finally
            {
                ExcelApplicationResolver.ReleaseApplication(app, usingWps);
            }
        }

        /// <summary>
        /// Checks that a rowCount × colCount block starting at startCell fits on an unprotected
        /// worksheet, and gives a message for the user on failure. The end row and column are
        /// computed as long, so large inputs cannot overflow int before the comparison. Example: on
        /// a sheet of 1,048,576 rows, a start row of 1,048,570 with 10 rows ends at 1,048,579 and
        /// is rejected. A dimension count of 0, returned when counting fails, makes every block too
        /// large.
        /// </summary>
        private static bool CanWriteRect(Worksheet worksheet, Range startCell, int rowCount, int colCount, out string errorMsg)
        {
            errorMsg = null;
            if (worksheet == null || startCell == null)
            {
                errorMsg = "未找到可写入的工作表或起始单元格。";
                return false;
            }
            if (rowCount <= 0 || colCount <= 0)
            {
                errorMsg = "没有需要写入的数据。";
                return false;
            }

            if (IsWorksheetProtected(worksheet))
            {
                errorMsg = "当前工作表受保护，无法生成勘察设计费计算书。请取消保护后重试。";
                return false;
            }

            Range rows = null;
            Range cols = null;
            rows = worksheet.Rows;
            cols = worksheet.Columns;
            var worksheetRows = GetWorksheetDimensionCount(rows, "行");
            var worksheetCols = GetWorksheetDimensionCount(cols, "列");
            var endRow = (long)startCell.Row + rowCount - 1L;
            var endCol = (long)startCell.Column + colCount - 1L;

            if (endRow > int.MaxValue || endCol > int.MaxValue || endRow > worksheetRows || endCol > worksheetCols)
            {
                errorMsg = "输出区域超出工作表范围，请选择更靠左上方的起始单元格后重试。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// A null sheet, or an error while reading ProtectContents, is treated as protected. Only
        /// content protection is checked.
        /// </summary>
        private static bool IsWorksheetProtected(Worksheet worksheet)
        {
            if (worksheet == null)
                return true;
            try
            {
                return worksheet.ProtectContents;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("读取勘察设计费计算书目标工作表保护状态失败，按保护表处理: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Counts the rows or columns of a worksheet through ExcelWorksheetDimension.GetCount,
        /// falling back to Range.Count when that throws. A null range or two failures give 0, which
        /// CanWriteRect treats as no writable area.
        /// </summary>
        private static long GetWorksheetDimensionCount(Range dimensionRange, string dimensionName)
        {
            if (dimensionRange == null)
                return 0;
            try
            {
                return ExcelWorksheetDimension.GetCount(dimensionRange, dimensionName);
            }
            catch (Exception ex)
            {
                LogHelper.Info("勘察设计费计算书统计工作表" + dimensionName + "数 CountLarge失败，尝试WPS兼容Count: " + ex.Message);
            }

            try
            {
                return Convert.ToInt64(dimensionRange.Count);
            }
            catch (Exception ex)
            {
                LogHelper.Info("勘察设计费计算书统计工作表" + dimensionName + "数失败，按不可写区域处理: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Builds an A1-style address such as "B2:E20" from 1-based coordinates and returns that
        /// range. Zero or negative coordinates, or a reversed corner, throw before the sheet is
        /// touched.
        /// </summary>
        private static Range GetRange(Worksheet worksheet, int row1, int col1, int row2, int col2)
        {
            if (worksheet == null)
                throw new ArgumentNullException("worksheet");
            if (row1 < 1 || col1 < 1 || row2 < row1 || col2 < col1)
                throw new ArgumentOutOfRangeException("row1", "Excel区域行列参数无效。");

            var address = GetColumnLetters(col1) + row1.ToString(CultureInfo.InvariantCulture) + ":" +
                          GetColumnLetters(col2) + row2.ToString(CultureInfo.InvariantCulture);
            return worksheet.Range[address];
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. The decrement before
        /// each digit is what makes 26 give "Z" and 27 give "AA". Example: 28 becomes 27, which
        /// gives 'B' and leaves 1; that becomes 0, which gives 'A', so the result is "AB". Zero or
        /// negative input returns an empty string.
        /// </summary>
        private static string GetColumnLetters(int column)
        {
            var letters = string.Empty;
            while (column > 0)
            {
                column--;
                letters = ((char)('A' + column % 26)).ToString() + letters;
                column /= 26;
            }
            return letters;
        }

        #endregion
    }
}
