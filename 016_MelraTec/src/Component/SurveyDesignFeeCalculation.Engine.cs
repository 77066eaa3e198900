/*
 * Computes survey and design fees from a page payload. CalculateFromPayload unwraps the payload or
 * falls back to a profile's default input. Calculate then keeps the enabled rows and checks the
 * row limits. It resolves the stage and the decimals, prices each survey row, and may append a
 * technical-fee row. It then prices each design row and totals everything in 万元 and 元. Survey
 * prices come from SQLite tables at DatabasePath, filtered by StandardCode, through either a
 * graded table or piecewise length points. Design rows are priced as manual amounts, by workload,
 * or by charge amount with interpolated base prices and factors. EnsureDatabase runs at each entry
 * point before any profile or stage lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Miravik.SQLite;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>
    /// 勘察设计费（2002版）计算：
    /// 勘察费 = 勘察收费基价（万元/km）× 长度 × 附加系数；
    /// 设计费 = 设计收费基价（按计费额内插）× 专业系数 × 复杂程度系数 × 附加系数 × 阶段比例 × 预算系数；
    /// 按工作量计价的设计费 = 工作量 × 工作量基价 × 附加系数。
    /// 每行四舍五入到 4 位，合计按所选小数位，元 = 万元 × 10000（与计算书公式一致）。
    /// </summary>
    public static partial class SurveyDesignFeeCalculation
    {
        /// <summary>
        /// This is the decimal count written into default parameters.
        /// </summary>
        private const int DefaultDecimals = 4;
        /// <summary>
        /// This multiplies the construction-drawing ratio when the two stage ratios are merged.
        /// </summary>
        private const double TwoStageConstructionDrawingFactor = 1.1;
        /// <summary>
        /// The technical work fee is 22% of the summed physical survey fee.
        /// </summary>
        private const double GeotechnicalTechnicalFeeRate = 0.22;

        /// <summary>
        /// 按页面参数计算。参数可直接是 SurveyDesignInput，也可包在 data 节点中；为空时取该入口的默认参数。
        /// </summary>
        private static SurveyDesignResult CalculateFromPayload(JToken payload, string profileCode)
        {
            // The database is prepared first because both the profile lookup and the default
            // parameters read from it.
            EnsureDatabase();
            var profile = GetProfileDefinition(profileCode);
            JToken data = payload;
            // The payload is unwrapped only when "data" is an object and no survey rows sit at the
            // top level. A payload that carries its own rows is used as is, even if it also has a
            // data field.
            if (data is JObject wrapper && wrapper["data"] is JObject inner && wrapper["SurveyRows"] == null && wrapper["surveyRows"] == null)
                data = inner;
            // A null, array or scalar payload falls back to the defaults for the profile's default
            // stage.
            SurveyDesignInput input = data == null || data.Type != JTokenType.Object
                ? GetDefaultParameters(profile.DefaultStageCode, profile.Code)
                : data.ToObject<SurveyDesignInput>();
            return Calculate(input, profile);
        }

        private static SurveyDesignResult Calculate(SurveyDesignInput input, SurveyDesignProfileDefinition profile)
        {
            // Null rows and disabled rows are dropped before the limits are checked, so disabled
            // rows never count toward the row maximums.
            var surveyInputs = (input.SurveyRows ?? new List<SurveyRowInput>()).Where(x => x != null && x.Enabled).ToList();
            var designInputs = (input.DesignRows ?? new List<DesignRowInput>()).Where(x => x != null && x.Enabled).ToList();
            if (surveyInputs.Count > MaxSurveyInputRows)
                throw new ArgumentException("勘察费最多 " + MaxSurveyInputRows + " 行，请拆分后计算。");
            if (designInputs.Count > MaxDesignInputRows)
                throw new ArgumentException("设计费最多 " + MaxDesignInputRows + " 行，请拆分后计算。");
            if (surveyInputs.Count == 0 && designInputs.Count == 0)
                throw new ArgumentException("请至少填写一行勘察费或设计费。");

            // A blank stage code uses the profile's default stage.
            var stage = GetStageDefinition(string.IsNullOrWhiteSpace(input.StageCode) ? profile.DefaultStageCode : input.StageCode);
            // The decimals are clamped into the range 0 to MaxResultDecimals, so a negative value
            // becomes 0.
            int decimals = Math.Max(0, Math.Min(MaxResultDecimals, input.Decimals));

            var result = new SurveyDesignResult
            {
                StageCode = stage.Code,
                StageName = stage.Name,
                Decimals = decimals,
                SurveyRows = new List<SurveyRowResult>(),
                DesignRows = new List<DesignRowResult>()
            };

            // The index counts only enabled rows, so generated names and Ids such as S1 and S2
            // follow the enabled order.
            int index = 0;
            foreach (var row in surveyInputs)
                result.SurveyRows.Add(CalculateSurveyRow(row, ++index, stage, profile));

            // 4.2.1 技术工作费按实物工作费的 22% 计入，作为一行列出，公式仍为 基价 × 1 × 0.22。
            double physicalWan = result.SurveyRows.Sum(x => x.AmountWan);
            // The row is added only after all survey rows and only when their sum is positive. It
            // also counts in SurveyTotalWan. For example, physical fees of 10 万元 add a row of 2.2
            // 万元.
            if (profile.IncludesGeotechnicalTestingMonitoringTechnicalFee && physicalWan > 0)
            {
                result.SurveyRows.Add(new SurveyRowResult
                {
                    Id = "TechnicalFee",
                    Name = "技术工作费",
                    ItemType = "TechnicalFee",
                    LengthKm = 1,
                    BasePriceWanPerKm = physicalWan,
                    Coefficient = GeotechnicalTechnicalFeeRate,
                    CoefficientText = "技术工作费 " + FormatNumber(GeotechnicalTechnicalFeeRate),
                    Formula = FormatWan(physicalWan) + "×" + FormatNumber(GeotechnicalTechnicalFeeRate),
                    Basis = "4.2.1技术工作费按实物工作费22%计入",
                    AmountWan = Round(physicalWan * GeotechnicalTechnicalFeeRate, 4)
                });
            }

            // The index restarts so that design rows are numbered D1, D2 and so on.
            index = 0;
            foreach (var row in designInputs)
                result.DesignRows.Add(CalculateDesignRow(row, ++index, stage, profile));

            // The row amounts are already rounded to 4 places. Each total rounds their sum to the
            // chosen decimals, and TotalWan rounds the two rounded subtotals again.
            result.SurveyTotalWan = Round(result.SurveyRows.Sum(x => x.AmountWan), decimals);
            result.DesignTotalWan = Round(result.DesignRows.Sum(x => x.AmountWan), decimals);
            result.TotalWan = Round(result.SurveyTotalWan + result.DesignTotalWan, decimals);
            // Yuan keep 4 fewer places than 万元. With 4 decimals, 12.3456 万元 becomes 123456 元 with
            // no places. With 6 decimals, the yuan keep 2 places.
            result.TotalYuan = Round(result.TotalWan * 10000d, Math.Max(0, decimals - 4));
            return result;
        }

        private static SurveyRowResult CalculateSurveyRow(SurveyRowInput row, int index, StageDefinition stage, SurveyDesignProfileDefinition profile)
        {
            // A stage given on the row overrides the stage's own survey stage.
            string surveyStage = string.IsNullOrWhiteSpace(row.Stage) ? stage.SurveyStage : row.Stage;
            string name = string.IsNullOrWhiteSpace(row.Name) ? "勘察第" + index + "行" : row.Name;
            var item = new SurveyRowResult
            {
                Id = string.IsNullOrWhiteSpace(row.Id) ? "S" + index : row.Id,
                Name = name,
                ItemType = row.ItemType,
                Stage = surveyStage,
                RoadGrade = row.RoadGrade,
                Complexity = row.Complexity
            };

            // A manual row skips both the price lookup and the row coefficients. "Manual" is
            // matched case-insensitively.
            if (string.Equals(row.ItemType, "Manual", StringComparison.OrdinalIgnoreCase))
            {
                RequireNonNegative(row.ManualAmountWan, name + "的手工金额");
                // 计算书把手工金额放在基价列、长度记 1，系数须为 1，公式才等于金额。
                item.LengthKm = 1;
                item.BasePriceWanPerKm = row.ManualAmountWan;
                item.Coefficient = 1;
                item.CoefficientText = "1";
                item.AmountWan = Round(row.ManualAmountWan, 4);
                item.Formula = "手工金额 " + FormatWan(item.AmountWan);
                item.Basis = "手工录入";
                return item;
            }

            // A length of zero passes this check and gives an amount of zero.
            RequireNonNegative(row.LengthKm, name + "的长度/数量");
            // The road grade is used as the price key when present, and the item type otherwise.
            string priceKey = string.IsNullOrWhiteSpace(row.RoadGrade) ? row.ItemType : row.RoadGrade;
            double coefficient = CombineFactors(row.Coefficients);
            string coefficientText = FormatFactors(row.Coefficients);
            double basePerKm;
            // The piecewise path is taken only when the profile uses it and points exist for the
            // key; otherwise the graded table is used. The piecewise result is a yuan total,
            // converted to 万元/km; for example, 250000 元 over 5 km gives 5 万元/km. A zero length
            // gives 0 instead of dividing by zero.
            if (profile.UsesPiecewiseSurvey && TryGetPiecewiseSurveyBasePrice(priceKey, row.LengthKm, out double totalYuan))
            {
                // 分段基价给出整段长度的收费（元），折成万元/km 以便按 基价 × 长度 × 系数 列式；
                // 初测、定测分别计费时乘阶段比例。
                basePerKm = row.LengthKm > 0 ? totalYuan / 10000d / row.LengthKm : 0;
                // The stage ratio folds into the coefficient, so it appears in the formula. A
                // ratio of exactly 1 leaves the coefficient text unchanged.
                double stageRatio = GetCommunicationSurveyStageRatio(priceKey, surveyStage);
                if (stageRatio != 1.0)
                {
                    coefficient *= stageRatio;
                    coefficientText = coefficientText + "；阶段比例 " + FormatNumber(stageRatio);
                }
            }
            else
            {
                // This lookup throws when no price is found, which aborts the whole calculation.
                basePerKm = GetSurveyBasePrice(surveyStage, priceKey, row.Complexity);
            }

            item.LengthKm = row.LengthKm;
            item.BasePriceWanPerKm = basePerKm;
            item.Coefficient = coefficient;
            item.CoefficientText = coefficientText;
            // For example, 5 万元/km × 4 km × 1.2 gives 24 万元, rounded to 4 places.
            item.AmountWan = Round(basePerKm * row.LengthKm * coefficient, 4);
            item.Formula = FormatNumber(basePerKm) + "×" + FormatNumber(row.LengthKm) + "×" + FormatNumber(coefficient) + "=" + FormatWan(item.AmountWan);
            item.Basis = profile.SurveyBasis;
            return item;
        }

        /// <summary>
        /// The row modes are tried in a fixed order: a manual item type, then workload pricing,
        /// then charge-amount pricing for every other mode value.
        /// </summary>
        private static DesignRowResult CalculateDesignRow(DesignRowInput row, int index, StageDefinition stage, SurveyDesignProfileDefinition profile)
        {
            string name = string.IsNullOrWhiteSpace(row.Name) ? "设计第" + index + "行" : row.Name;
            var item = new DesignRowResult
            {
                Id = string.IsNullOrWhiteSpace(row.Id) ? "D" + index : row.Id,
                Name = name,
                ItemType = row.ItemType,
                PricingMode = row.PricingMode,
                WorkloadCode = row.WorkloadCode,
                WorkloadQuantity = row.WorkloadQuantity,
                WorkloadUnit = row.WorkloadUnit,
                WorkloadComplexity = row.WorkloadComplexity
            };
            // The additional factor is computed before the branch so workload pricing can use it.
            // The manual branch overwrites it with 1.
            double additional = CombineFactors(row.AdditionalFactors);
            item.AdditionalFactor = additional;
            item.AdditionalFactorText = FormatFactors(row.AdditionalFactors);

            if (string.Equals(row.ItemType, "Manual", StringComparison.OrdinalIgnoreCase))
            {
                // 手工金额写在计费额中；计算书把它放在基价列，其余系数为 1。
                RequireNonNegative(row.ChargeAmountWan, name + "的手工金额");
                item.ChargeAmountWan = row.ChargeAmountWan;
                item.BasePriceWan = row.ChargeAmountWan;
                // This chained assignment sets all five factors to 1, which replaces the
                // additional factor computed above.
                item.ProfessionalFactor = item.ComplexityFactor = item.AdditionalFactor = item.StageRatio = item.BudgetFactor = 1;
                item.AdditionalFactorText = "1";
                item.AmountWan = Round(row.ChargeAmountWan, 4);
                item.Formula = "手工金额 " + FormatWan(item.AmountWan);
                item.Basis = "手工录入";
                return item;
            }

            if (string.Equals(row.PricingMode, "Workload", StringComparison.OrdinalIgnoreCase))
            {
                RequirePositive(row.WorkloadQuantity, name + "的工作量");
                // A blank workload complexity defaults to grade III.
                string complexity = string.IsNullOrWhiteSpace(row.WorkloadComplexity) ? "III" : row.WorkloadComplexity;
                // A blank workload code falls back to the item type.
                var workload = GetDesignWorkloadBasePrice(profile.Code, string.IsNullOrWhiteSpace(row.WorkloadCode) ? row.ItemType : row.WorkloadCode, stage.DesignStage, complexity);
                // 计算书的“计费额/工作量”列在按工作量计价时放工作量。
                item.ChargeAmountWan = row.WorkloadQuantity;
                // A unit from the price table takes precedence over the unit typed on the page.
                item.WorkloadUnit = string.IsNullOrWhiteSpace(workload.Unit) ? row.WorkloadUnit : workload.Unit;
                item.BasePriceWan = workload.BasePriceWan;
                // Only the additional factor applies in workload pricing. For example, 3 units × 2
                // 万元 × 1.1 gives 6.6 万元.
                item.ProfessionalFactor = item.ComplexityFactor = item.StageRatio = item.BudgetFactor = 1;
                item.AmountWan = Round(row.WorkloadQuantity * workload.BasePriceWan * additional, 4);
                item.Formula = FormatNumber(row.WorkloadQuantity) + item.WorkloadUnit + "×" + FormatNumber(workload.BasePriceWan) + "×" + FormatNumber(additional) + "=" + FormatWan(item.AmountWan);
                item.Basis = workload.Basis;
                return item;
            }

            // Charge-amount pricing needs a positive amount. Zero passes for manual rows but is
            // rejected here.
            RequirePositive(row.ChargeAmountWan, name + "的计费额（万元）");
            item.ChargeAmountWan = row.ChargeAmountWan;
            bool geotechnical = string.Equals(row.ItemType, "GeotechnicalDesign", StringComparison.OrdinalIgnoreCase);
            // The geotechnical check compares the item type case-insensitively. Other item types
            // use the general base-price table and a resolved complexity factor.
            if (geotechnical)
            {
                // 岩土工程设计基价已按复杂程度分级，不再乘复杂程度系数。
                string grade = NormalizeGeotechnicalDesignComplexity(row.ComplexityFactorCode);
                item.BasePriceWan = GetGeotechnicalDesignBasePrice(row.ChargeAmountWan, grade);
                item.ComplexityFactor = 1;
                item.Basis = "岩土工程设计收费基价（复杂程度" + grade + "级，计费额内插；2000万元以上按比例）";
            }
            else
            {
                item.BasePriceWan = GetDesignBasePrice(row.ChargeAmountWan);
                item.ComplexityFactor = ResolveFactor(row.ComplexityFactor, "DesignComplexityFactor", row.ComplexityFactorCode);
                item.Basis = "工程设计收费基价表（计费额内插；超出表列按1.6%）";
            }
            // A professional factor typed on the row wins over the one looked up by code.
            item.ProfessionalFactor = ResolveFactor(row.ProfessionalFactor, "ProfessionalFactor", row.ProfessionalFactorCode);
            // A stage ratio or budget factor of zero or below on the row means the default is
            // used.
            item.StageRatio = row.StageRatio > 0 ? row.StageRatio : GetDefaultStageRatio(stage, profile);
            item.BudgetFactor = row.BudgetFactor > 0 ? row.BudgetFactor : stage.BudgetFactor;
            // For example, base 50 × professional 1.1 × complexity 1 × additional 1 × stage ratio
            // 1.055 × budget 1 gives 58.025.
            double amount = item.BasePriceWan * item.ProfessionalFactor * item.ComplexityFactor * additional * item.StageRatio * item.BudgetFactor;
            // The factors are each finite, but their product can still overflow to infinity, so it
            // is checked before rounding.
            if (!IsFinite(amount))
                throw new InvalidOperationException(name + "的设计费超出可计算范围。");
            item.AmountWan = Round(amount, 4);
            // The formula lists the six factors in the same order as the product above.
            item.Formula = string.Join("×", new[] { item.BasePriceWan, item.ProfessionalFactor, item.ComplexityFactor, additional, item.StageRatio, item.BudgetFactor }.Select(FormatNumber)) + "=" + FormatWan(item.AmountWan);
            return item;
        }

        /// <summary>
        /// 该入口在某阶段的默认参数：勘察入口一行勘察、设计入口一行设计，公路勘察设计入口两者各一行。
        /// </summary>
        private static SurveyDesignInput GetDefaultParameters(string stageCode, string profileCode)
        {
            // The database is prepared here too because this method is also reached on its own,
            // not only through CalculateFromPayload.
            EnsureDatabase();
            var profile = GetProfileDefinition(profileCode);
            var stage = GetStageDefinition(string.IsNullOrWhiteSpace(stageCode) ? profile.DefaultStageCode : stageCode);
            var input = new SurveyDesignInput
            {
                StageCode = stage.Code,
                Decimals = DefaultDecimals,
                SurveyRows = new List<SurveyRowInput>(),
                DesignRows = new List<DesignRowInput>()
            };

            // The highway profile is the one whose code equals DefaultProfileCode, compared
            // case-insensitively. It gets a survey row with item type "Route" and grade
            // "Expressway". Survey-only profiles use their own default road grade for both the
            // item type and the grade.
            bool highway = string.Equals(profile.Code, DefaultProfileCode, StringComparison.OrdinalIgnoreCase);
            if (profile.IsSurveyOnly || highway)
            {
                string code = profile.IsSurveyOnly ? profile.DefaultSurveyRoadGradeCode : "Expressway";
                input.SurveyRows.Add(new SurveyRowInput
                {
                    Id = "S1",
                    Name = profile.DefaultSurveyRowName,
                    ItemType = profile.IsSurveyOnly ? code : "Route",
                    Stage = stage.SurveyStage,
                    RoadGrade = code,
                    Complexity = "II"
                });
            }

            if (!profile.IsSurveyOnly)
            {
                string itemType = profile.DefaultItemType;
                // Workload pricing is chosen only for railway design profiles, and only when the
                // item type neither ends in "Rate" nor equals "GeneralDesign".
                bool workload = IsRailwayDesignProfile(profile.Code) && !itemType.EndsWith("Rate", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(itemType, "GeneralDesign", StringComparison.OrdinalIgnoreCase);
                // ResolveFactor is passed 0 so that the factors always come from the profile's
                // default codes.
                var design = new DesignRowInput
                {
                    Id = "D1",
                    Name = profile.DefaultRowName,
                    ItemType = itemType,
                    PricingMode = workload ? "Workload" : "ChargeAmount",
                    ProfessionalFactorCode = profile.DefaultProfessionalFactorCode,
                    ProfessionalFactor = ResolveFactor(0, "ProfessionalFactor", profile.DefaultProfessionalFactorCode),
                    ComplexityFactorCode = profile.DefaultComplexityFactorCode,
                    ComplexityFactor = ResolveFactor(0, "DesignComplexityFactor", profile.DefaultComplexityFactorCode),
                    StageRatio = GetDefaultStageRatio(stage, profile),
                    BudgetFactor = stage.BudgetFactor
                };
                if (workload)
                {
                    design.WorkloadCode = itemType;
                    design.WorkloadComplexity = "III";
                    design.WorkloadUnit = GetDesignWorkloadUnit(profile.Code, itemType);
                }
                input.DesignRows.Add(design);
            }
            return input;
        }

        /// <summary>
        /// 阶段比例：只做初步设计取该入口的初步设计比例，只做施工图设计取施工图设计比例；
        /// 两阶段按“初步设计 + 招标设计 + 施工图设计 × 1.1”合并（公路即 45% + 55% × 1.1）；
        /// 其他阶段取阶段选项自带的比例。
        /// </summary>
        private static double GetDefaultStageRatio(StageDefinition stage, SurveyDesignProfileDefinition profile)
        {
            // A ratio of zero on the profile skips that case and falls through to the stage's own
            // DesignRatio.
            if (string.Equals(stage.DesignStage, "Preliminary", StringComparison.OrdinalIgnoreCase) && profile.PreliminaryRatio > 0)
                return profile.PreliminaryRatio;
            if (string.Equals(stage.DesignStage, "ConstructionDrawing", StringComparison.OrdinalIgnoreCase) && profile.ConstructionDrawingRatio > 0)
                return profile.ConstructionDrawingRatio;
            if (string.Equals(stage.DesignStage, "TwoStage", StringComparison.OrdinalIgnoreCase))
            {
                // With no tender share, a 0.45 preliminary ratio and a 0.55 drawing ratio give
                // 0.45 + 0.605 = 1.055, rounded to 6 places.
                double ratio = Round(profile.PreliminaryRatio + profile.TenderRatio + profile.ConstructionDrawingRatio * TwoStageConstructionDrawingFactor, 6);
                if (ratio > 0) return ratio;
            }
            return stage.DesignRatio;
        }

        /// <summary>
        /// 页面填了系数（&gt;0）就用它；否则按代码取选项的值；都没有时为 1。
        /// </summary>
        private static double ResolveFactor(double value, string category, string code)
        {
            // A positive infinity passes the first test but fails the finiteness test, so the
            // lookup by code is used instead.
            if (value > 0 && IsFinite(value)) return value;
            if (string.IsNullOrWhiteSpace(code)) return 1.0;
            var option = GetOptions(category).FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
            // An unknown code, or an option whose value is null or not positive, gives 1.
            return option != null && option.Value.HasValue && option.Value.Value > 0 ? option.Value.Value : 1.0;
        }

        /// <summary>
        /// 勘察收费基价（万元/km）：按阶段、等级（或项目代码）、复杂程度取；
        /// “初测+定测”没有合并行时取初测与定测之和；无复杂程度分级的项目（含相加的初测、定测）取该阶段的任一行。
        /// </summary>
        private static double GetSurveyBasePrice(string stage, string roadGrade, string complexity)
        {
            if (string.IsNullOrWhiteSpace(roadGrade))
                throw new InvalidOperationException("请选择勘察项目或公路等级。");
            // Every row for the standard and grade is read in SortNo then Id order, so the first
            // matching row wins.
            var table = SqliteHelper.SelectToSql(DatabasePath,
                "SELECT Stage, Complexity, BasePriceWanPerKm FROM SurveyBasePrice WHERE StandardCode = @Code AND RoadGrade = @RoadGrade ORDER BY SortNo, Id",
                null,
                new Dictionary<string, object> { ["@Code"] = StandardCode, ["@RoadGrade"] = roadGrade });
            var rows = table.Rows.Cast<DataRow>().ToList();

            // A null complexity is compared as an empty string. A match whose price cannot be read
            // is skipped, and the scan moves on to the next match.
            double? Find(string s, bool matchComplexity)
            {
                foreach (var r in rows)
                {
                    if (!string.Equals(Convert.ToString(r["Stage"], CultureInfo.InvariantCulture), s, StringComparison.OrdinalIgnoreCase)) continue;
                    if (matchComplexity && !string.Equals(Convert.ToString(r["Complexity"], CultureInfo.InvariantCulture), complexity ?? string.Empty, StringComparison.OrdinalIgnoreCase)) continue;
                    if (TryReadDataRowDouble(r, "BasePriceWanPerKm", out double price)) return price;
                }
                return null;
            }

            // Lookups run in order: first the exact stage and complexity, then for "Both" the
            // ChuCe and DingCe prices summed, then the stage with any complexity. For example,
            // ChuCe 0.8 plus DingCe 1.2 gives 2.0.
            double? value = Find(stage, true);
            if (value == null && string.Equals(stage, "Both", StringComparison.OrdinalIgnoreCase))
            {
                double? chuCe = Find("ChuCe", true) ?? Find("ChuCe", false), dingCe = Find("DingCe", true) ?? Find("DingCe", false);
                // The two prices are summed only when both exist. Otherwise the "Both" rows are
                // tried again ignoring complexity.
                if (chuCe != null && dingCe != null) value = chuCe + dingCe;
            }
            if (value == null) value = Find(stage, false);
            if (value == null)
                throw new InvalidOperationException("未找到勘察收费基价：" + DisplayRoadGradeName(roadGrade) + " " + DisplayStageName(stage) + " " + DisplayComplexityName(complexity) + "。");
            return value.Value;
        }

        /// <summary>
        /// 分段勘察基价：按长度在 (长度, 收费元) 点间直线内插，超过末点按末段每公里价外推；没有该项目的分段数据时返回 false。
        /// </summary>
        private static bool TryGetPiecewiseSurveyBasePrice(string code, double lengthKm, out double totalYuan)
        {
            // The out value stays 0 on every path that does not set it.
            totalYuan = 0;
            if (string.IsNullOrWhiteSpace(code)) return false;
            var table = SqliteHelper.SelectToSql(DatabasePath,
                "SELECT LengthKm, BasePriceYuan FROM SurveyPiecewiseBasePrice WHERE StandardCode = @StandardCode AND Code = @Code ORDER BY LengthKm",
                null,
                new Dictionary<string, object> { ["@StandardCode"] = StandardCode, ["@Code"] = code });
            // Rows whose length or price cannot be read are skipped.
            var points = new List<KeyValuePair<double, double>>();
            foreach (DataRow row in table.Rows)
            {
                if (TryReadDataRowDouble(row, "LengthKm", out double length) && TryReadDataRowDouble(row, "BasePriceYuan", out double price))
                    points.Add(new KeyValuePair<double, double>(length, price));
            }
            if (points.Count == 0) return false;
            // The scan below needs points in ascending length.
            points.Sort((a, b) => a.Key.CompareTo(b.Key));
            // A length of zero or below reports success with a total of 0, so the caller still
            // uses the piecewise path.
            if (lengthKm <= 0) return true;
            // Below the first point the price scales from the origin. With a first point of (10
            // km, 100000), a length of 4 gives 40000.
            if (lengthKm <= points[0].Key)
            {
                totalYuan = points[0].Key > 0 ? points[0].Value * lengthKm / points[0].Key : points[0].Value;
                return true;
            }
            for (int i = 1; i < points.Count; i++)
            {
                if (lengthKm <= points[i].Key)
                {
                    double dx = points[i].Key - points[i - 1].Key;
                    // With points (10, 100000) and (20, 160000), a length of 15 gives 130000. When
                    // two points share a length, the later point's price is used.
                    totalYuan = dx <= 0 ? points[i].Value : points[i - 1].Value + (lengthKm - points[i - 1].Key) * (points[i].Value - points[i - 1].Value) / dx;
                    return true;
                }
            }
            // Beyond the last point the price is extrapolated along the final segment's slope.
            // With the points above, a length of 25 gives 160000 + 5 × 6000 = 190000.
            var last = points[points.Count - 1];
            if (points.Count > 1)
            {
                var previous = points[points.Count - 2];
                double slope = last.Key - previous.Key > 0 ? (last.Value - previous.Value) / (last.Key - previous.Key) : 0;
                totalYuan = last.Value + (lengthKm - last.Key) * slope;
            }
            else
            {
                // A single point scales from the origin in the same way as below the first point.
                totalYuan = last.Key > 0 ? last.Value * lengthKm / last.Key : last.Value;
            }
            return true;
        }

        /// <summary>
        /// 铁路设计入口（RailwayDesign 及其各子入口）：工作量基价缺本入口数据时取 RailwayDesign 的共用行。
        /// </summary>
        private static bool IsRailwayDesignProfile(string profileCode)
        {
            // Both the prefix and the suffix match case-insensitively.
            return !string.IsNullOrWhiteSpace(profileCode)
                && profileCode.StartsWith("Railway", StringComparison.OrdinalIgnoreCase)
                && profileCode.EndsWith("Design", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 读取数据行中的数值列；列不存在、为空、不能解析或不是有限数时返回 false。
        /// </summary>
        private static bool TryReadDataRowDouble(DataRow row, string column, out double value)
        {
            value = 0;
            // A null row, a detached row or a missing column all report false instead of throwing.
            if (row == null || row.Table == null || !row.Table.Columns.Contains(column)) return false;
            object raw = row[column];
            if (raw == null || raw == DBNull.Value) return false;
            // The value is converted to invariant text and parsed, so it works whether the column
            // holds a number or text. NumberStyles.Any also accepts signs, thousands separators
            // and exponents.
            if (!double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value) || !IsFinite(value))
            {
                value = 0;
                return false;
            }
            return true;
        }

        private static bool IsFinite(double value)
        {
            return ChargeStandardRules.IsFinite(value);
        }

        /// <summary>
        /// Zero passes, and negatives and values that IsFinite refuses are rejected.
        /// </summary>
        private static void RequireNonNegative(double value, string label)
        {
            if (!IsFinite(value) || value < 0)
                throw new ArgumentException(label + "不能为负数或非数字。");
        }

        /// <summary>
        /// Unlike the non-negative check, zero is rejected here too.
        /// </summary>
        private static void RequirePositive(double value, string label)
        {
            if (!IsFinite(value) || value <= 0)
                throw new ArgumentException("请填写" + label + "，须大于0。");
        }
    }
}
