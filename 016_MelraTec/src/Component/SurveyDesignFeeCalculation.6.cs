/*
 * Lays out a two-part fee calculation report, survey fees then design fees, as an object grid, and
 * writes Excel formulas over that grid once it is on a sheet so row amounts and totals recompute
 * in Excel. BuildReportData and ApplyReportFormulas share one fixed row layout: title, summary,
 * survey label, header, survey rows, survey total, design label, header, design rows, design
 * total, grand total. Changing the rows or columns in one means changing the offsets in the other.
 * The rest covers profile and stage definitions, code-to-display-name lookups, styling, number
 * formatting, JSON value readers, and a helper that routes Excel work onto the Excel dispatcher
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Miravik.Common;
using Miravik.Excel;
using Miravik.License;
using Miravik.Mix;
using Miravik.SQLite;
using Miravik.Model;
using Newtonsoft.Json.Linq;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;

namespace MelraTec.Component
{
    using Excel = Microsoft.Office.Interop.Excel;

    public static partial class SurveyDesignFeeCalculation
    {
        private static readonly object InitLock = new object();

        /// <summary>
        /// Produces a grid sized to hold every report row, with nine fixed rows plus one per survey
        /// row and one per design row, ten columns wide. Rows are filled top to bottom through the
        /// running index r. The row positions must match the offsets in ApplyReportFormulas.
        /// </summary>
        private static object[,] BuildReportData(SurveyDesignResult result, SurveyDesignProfileDefinition profile)
        {
            // With 2 survey rows and 3 design rows this is 14 by 10, and the grand total lands on
            // index 13, the last row.
            var report = new object[9 + result.SurveyRows.Count + result.DesignRows.Count, 10];
            int r = 0;
            report[r++, 0] = profile.Title + "计算书";
            // Summary row at index 1. Columns 3 and 5 hold static totals here, and
            // ApplyReportFormulas later replaces them with formulas.
            report[r, 0] = "阶段"; report[r, 1] = result.StageName;
            report[r, 2] = "合计（万元）"; report[r, 3] = result.TotalWan;
            // r is advanced while writing column 4, so the yuan total uses r - 1 to stay on the
            // same summary row.
            report[r++, 4] = "合计（元）";
            report[r - 1, 5] = result.TotalYuan;

            report[r++, 0] = "勘察费";
            report[r, 0] = "项目"; report[r, 1] = "阶段"; report[r, 2] = "等级"; report[r, 3] = "复杂";
            report[r, 4] = "长度km"; report[r, 5] = "基价"; report[r, 6] = "系数"; report[r, 7] = "系数说明"; report[r, 8] = "公式"; report[r++, 9] = "金额万元";
            foreach (SurveyRowResult row in result.SurveyRows)
            {
                report[r, 0] = row.Name;
                report[r, 1] = DisplayStageName(row.Stage);
                report[r, 2] = DisplayRoadGradeName(row.RoadGrade);
                report[r, 3] = DisplayComplexityName(row.Complexity);
                // Manual rows carry no length or unit price. Putting 1 in the length column and
                // the amount in the base price column lets the same price × length × coefficient
                // formula apply to them.
                report[r, 4] = string.Equals(row.ItemType, "Manual", StringComparison.OrdinalIgnoreCase) ? 1d : row.LengthKm;
                report[r, 5] = string.Equals(row.ItemType, "Manual", StringComparison.OrdinalIgnoreCase) ? row.AmountWan : row.BasePriceWanPerKm;
                report[r, 6] = row.Coefficient;
                report[r, 7] = row.CoefficientText;
                report[r, 8] = row.Formula;
                report[r++, 9] = row.AmountWan;
            }
            // Survey subtotal sits at index 4 + survey row count, directly under the last survey
            // row.
            report[r, 0] = "勘察费合计"; report[r++, 9] = result.SurveyTotalWan;

            report[r++, 0] = "设计费";
            // The design header has its own column meanings, different from the survey header.
            // Columns 1 to 7 are the factors that ApplyReportFormulas multiplies.
            report[r, 0] = "项目"; report[r, 1] = "计费额/工作量"; report[r, 2] = "基价"; report[r, 3] = "专业系数"; report[r, 4] = "复杂系数"; report[r, 5] = "附加系数"; report[r, 6] = "阶段比例"; report[r, 7] = "预算系数"; report[r, 8] = "公式"; report[r++, 9] = "金额万元";
            foreach (DesignRowResult row in result.DesignRows)
            {
                report[r, 0] = row.Name;
                report[r, 1] = row.ChargeAmountWan;
                report[r, 2] = row.BasePriceWan;
                report[r, 3] = row.ProfessionalFactor;
                report[r, 4] = row.ComplexityFactor;
                report[r, 5] = row.AdditionalFactor;
                report[r, 6] = row.StageRatio;
                report[r, 7] = row.BudgetFactor;
                report[r, 8] = row.Formula;
                report[r++, 9] = row.AmountWan;
            }
            // Design subtotal at index 7 + survey count + design count.
            report[r, 0] = "设计费合计"; report[r++, 9] = result.DesignTotalWan;
            // r is not advanced here because this is the last row of the grid.
            report[r, 0] = "总计"; report[r, 9] = result.TotalWan;
            return report;
        }

        /// <summary>
        /// startRow and startCol are the 1-based sheet position where report[0,0] was written. Each
        /// row and column below is an offset into the layout built by BuildReportData. Formulas
        /// replace the static amounts so edits to prices or factors in the sheet carry through.
        /// </summary>
        private static void ApplyReportFormulas(Excel.Worksheet worksheet, int startRow, int startCol, SurveyDesignResult result)
        {
            int amountCol = startCol + 9;
            // Adding 4 skips the title, summary, survey label and survey header rows. With
            // startRow 1, 2 survey rows and 3 design rows: survey rows 5–6, survey total 7, design
            // rows 10–12, design total 13, grand total 14.
            int surveyStartRow = startRow + 4;
            int surveyEndRow = surveyStartRow + result.SurveyRows.Count;
            // Adding 3 skips the survey total, the design label and the design header.
            int designStartRow = surveyEndRow + 3;
            int designEndRow = designStartRow + result.DesignRows.Count;
            int totalRow = designEndRow + 1;
            // The same rounding digits are used for both subtotals, design included.
            int surveyDecimals = result.Decimals;

            for (int i = 0; i < result.SurveyRows.Count; i++)
            {
                int row = surveyStartRow + i;
                // Amount = base price × length × coefficient, rounded to 4 places. With startCol 1
                // and row 5 this gives "=ROUND(F5*E5*G5,4)".
                string formula = string.Format(
                    CultureInfo.InvariantCulture,
                    "=ROUND({0}{1}*{2}{1}*{3}{1},4)",
                    ColumnName(startCol + 5),
                    row,
                    ColumnName(startCol + 4),
                    ColumnName(startCol + 6));
                SetCellFormula(worksheet, row, amountCol, formula);
            }
            // With no survey rows the SUM range would end above its start. The subtotal cell then
            // keeps the static value from the grid.
            if (result.SurveyRows.Count > 0)
            {
                string formula = string.Format(
                    CultureInfo.InvariantCulture,
                    "=ROUND(SUM({0}{1}:{0}{2}),{3})",
                    ColumnName(amountCol),
                    surveyStartRow,
                    surveyEndRow - 1,
                    surveyDecimals);
                SetCellFormula(worksheet, surveyEndRow, amountCol, formula);
            }

            for (int i = 0; i < result.DesignRows.Count; i++)
            {
                int row = designStartRow + i;
                // Workload rows multiply quantity × base price × additional factor; with startCol
                // 1 that is B*C*F. Other rows multiply base price × professional × complexity ×
                // additional × stage ratio × budget factor (C*D*E*F*G*H). The charge amount in
                // column B is not part of that product.
                string formula = string.Equals(result.DesignRows[i].PricingMode, "Workload", StringComparison.OrdinalIgnoreCase)
                    ? string.Format(CultureInfo.InvariantCulture, "=ROUND({0}{1}*{2}{1}*{3}{1},4)", ColumnName(startCol + 1), row, ColumnName(startCol + 2), ColumnName(startCol + 5))
                    : string.Format(CultureInfo.InvariantCulture, "=ROUND({0}{1}*{2}{1}*{3}{1}*{4}{1}*{5}{1}*{6}{1},4)",
                        ColumnName(startCol + 2),
                        row,
                        ColumnName(startCol + 3),
                        ColumnName(startCol + 4),
                        ColumnName(startCol + 5),
                        ColumnName(startCol + 6),
                        ColumnName(startCol + 7));
                SetCellFormula(worksheet, row, amountCol, formula);
            }
            // Skipped for an empty design list, for the same range reason as the survey subtotal.
            if (result.DesignRows.Count > 0)
            {
                string formula = string.Format(
                    CultureInfo.InvariantCulture,
                    "=ROUND(SUM({0}{1}:{0}{2}),{3})",
                    ColumnName(amountCol),
                    designStartRow,
                    designEndRow - 1,
                    surveyDecimals);
                SetCellFormula(worksheet, designEndRow, amountCol, formula);
            }

            // Grand total adds the two subtotal cells, e.g. "=J7+J13" for the layout traced above.
            SetCellFormula(worksheet, totalRow, amountCol, string.Format(CultureInfo.InvariantCulture, "={0}{1}+{0}{2}", ColumnName(amountCol), surveyEndRow, designEndRow));
            // The summary's wan total points at the grand total cell. The yuan cell multiplies it
            // by 10000 because one wan is ten thousand yuan, so both follow any change in the
            // sheet.
            SetCellFormula(worksheet, startRow + 1, startCol + 3, string.Format(CultureInfo.InvariantCulture, "={0}{1}", ColumnName(amountCol), totalRow));
            SetCellFormula(worksheet, startRow + 1, startCol + 5, string.Format(CultureInfo.InvariantCulture, "={0}{1}*10000", ColumnName(startCol + 3), startRow + 1));
        }

        /// <summary>
        /// The Cells indexer returns a plain object. A result that is not a Range is skipped
        /// without error. Formulas are written in A1 form with comma separators, which
        /// Range.Formula expects.
        /// </summary>
        private static void SetCellFormula(Excel.Worksheet worksheet, int row, int column, string formula)
        {
            Excel.Range cell = null;
            cell = worksheet.Cells[row, column] as Excel.Range;
            if (cell != null)
            {
                cell.Formula = formula;
            }
        }

        /// <summary>
        /// Converts a 1-based column number to Excel letters in base 26 with no zero digit. For 28:
        /// (27 % 26) = 1 gives 'B', then (28 - 1) / 26 = 1 gives 'A', so the result is "AB". For
        /// 26: the remainder 25 gives 'Z', then (26 - 25) / 26 = 0 stops, so the result is "Z".
        /// Zero or negative input returns an empty string.
        /// </summary>
        private static string ColumnName(int columnNumber)
        {
            string columnName = string.Empty;
            while (columnNumber > 0)
            {
                int remainder = (columnNumber - 1) % 26;
                columnName = Convert.ToChar('A' + remainder).ToString() + columnName;
                columnNumber = (columnNumber - remainder) / 26;
            }
            return columnName;
        }

        private class StageDefinition
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string SurveyStage { get; set; }
            public string DesignStage { get; set; }
            public double DesignRatio { get; set; }
            public double BudgetFactor { get; set; }
        }

        /// <summary>
        /// Fixed settings for one fee profile, set once in the constructor and read-only
        /// afterwards. Blank optional arguments fall back to defaults so callers can pass empty
        /// strings.
        /// </summary>
        private class SurveyDesignProfileDefinition
        {
            public SurveyDesignProfileDefinition(string code, string title, string controlId, string callbackName,
                string defaultProfessionalFactorCode, string defaultComplexityFactorCode, string defaultRowName,
                double preliminaryRatio, double tenderRatio, double constructionDrawingRatio,
                string defaultSurveyRoadGradeCode = "", string defaultSurveyRowName = "",
                bool usesPiecewiseSurvey = false,
                string defaultStageCode = "TwoStage",
                string defaultItemType = "GeneralDesign")
            {
                Code = code;
                Title = title;
                ControlId = controlId;
                CallbackName = callbackName;
                DefaultProfessionalFactorCode = defaultProfessionalFactorCode;
                DefaultComplexityFactorCode = defaultComplexityFactorCode;
                DefaultRowName = defaultRowName;
                DefaultItemType = string.IsNullOrWhiteSpace(defaultItemType) ? "GeneralDesign" : defaultItemType;
                PreliminaryRatio = preliminaryRatio;
                TenderRatio = tenderRatio;
                ConstructionDrawingRatio = constructionDrawingRatio;
                DefaultSurveyRoadGradeCode = defaultSurveyRoadGradeCode;
                // A profile without its own survey row name reuses the design row name.
                DefaultSurveyRowName = string.IsNullOrWhiteSpace(defaultSurveyRowName) ? defaultRowName : defaultSurveyRowName;
                UsesPiecewiseSurvey = usesPiecewiseSurvey;
                DefaultStageCode = string.IsNullOrWhiteSpace(defaultStageCode) ? "TwoStage" : defaultStageCode;
            }

            public string Code { get; private set; }
            public string Title { get; private set; }
            public string ControlId { get; private set; }
            public string CallbackName { get; private set; }
            public string DefaultProfessionalFactorCode { get; private set; }
            public string DefaultComplexityFactorCode { get; private set; }
            public string DefaultRowName { get; private set; }
            public string DefaultItemType { get; private set; }
            public double PreliminaryRatio { get; private set; }
            public double TenderRatio { get; private set; }
            public double ConstructionDrawingRatio { get; private set; }
            public string DefaultSurveyRoadGradeCode { get; private set; }
            public string DefaultSurveyRowName { get; private set; }
            public bool UsesPiecewiseSurvey { get; private set; }
            public string DefaultStageCode { get; private set; }
            /// <summary>
            /// A profile counts as survey-only exactly when a default survey road grade code was
            /// given.
            /// </summary>
            public bool IsSurveyOnly { get { return !string.IsNullOrWhiteSpace(DefaultSurveyRoadGradeCode); } }
            /// <summary>
            /// Returns the fee table citation shown for the profile, matching Code
            /// case-insensitively. Any code not listed, including blank, falls through to the
            /// highway survey table text.
            /// </summary>
            public string SurveyBasis
            {
                get
                {
                    if (string.Equals(Code, "RailwaySurvey", StringComparison.OrdinalIgnoreCase))
                    {
                        return "13.3-1铁路工程勘察收费基价表";
                    }
                    if (string.Equals(Code, "LongPipelineSurvey", StringComparison.OrdinalIgnoreCase))
                    {
                        return "12.3-1长输管道工程勘察收费基价表";
                    }
                    if (string.Equals(Code, "PowerSurvey", StringComparison.OrdinalIgnoreCase))
                    {
                        return "11.3-1火电、11.4-1变电、11.5-1送电工程勘察收费基价表";
                    }
                    if (string.Equals(Code, "OceanSurvey", StringComparison.OrdinalIgnoreCase))
                    {
                        return "16.3-1、16.4-1、16.5-1、16.6-1、16.7-2、16.8-1、16.9-1、16.10-1海洋工程勘察实物工作收费基价表";
                    }
                    if (string.Equals(Code, "CoalSurvey", StringComparison.OrdinalIgnoreCase))
                    {
                        return "9.2煤炭工程勘察收费，按建设项目工程设计收费基准价比例计取";
                    }
                    if (string.Equals(Code, "WaterConservancySurvey", StringComparison.OrdinalIgnoreCase))
                    {
                        return "10.4-1水利水电工程勘察收费基价表，按单项工程概算投资额内插";
                    }
                    if (string.Equals(Code, "GeneralSurvey", StringComparison.OrdinalIgnoreCase))
                    {
                        return "1.0.13工程勘察组日、台班收费基价，2.2-2地面测量、2.3-2水域测量、2.4-2地下管线测量、2.5-2洞室测量、2.6-1其他测量、3.2-3.3岩土工程测绘勘探与原位测试、4.2岩土工程检测监测、5.2-1水文地质测绘、5.3模拟计算遥感判释、5.4-5.6水文地质钻探测试洗井固井、6.2-2工程水文、6.3-2工程气象、7.2-1工程物探、8.2-1土工、8.3-1水质、8.4岩石试验收费基价";
                    }
                    if (string.Equals(Code, "GeotechnicalTestingMonitoringSurvey", StringComparison.OrdinalIgnoreCase))
                    {
                        return "4.2-1岩土工程检测、4.2-2检测监测实物工作收费基价表，4.2.1技术工作费按实物工作费22%计入";
                    }
                    return "14.3-1公路工程勘察收费基价表";
                }
            }
            /// <summary>
            /// True only for the geotechnical testing and monitoring profile, whose basis text adds
            /// technical work at 22% of the physical work fee.
            /// </summary>
            public bool IncludesGeotechnicalTestingMonitoringTechnicalFee
            {
                get { return string.Equals(Code, "GeotechnicalTestingMonitoringSurvey", StringComparison.OrdinalIgnoreCase); }
            }
        }

        /// <summary>
        /// One charge-amount and base-price pair, both in wan.
        /// </summary>
        private class DesignBasePoint
        {
            public double ChargeAmountWan { get; set; }
            public double BasePriceWan { get; set; }
        }

        private class DesignWorkloadBasePrice
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string Unit { get; set; }
            public string Complexity { get; set; }
            public double BasePriceWan { get; set; }
            public string Basis { get; set; }
        }

        /// <summary>
        /// Turns stage codes into Chinese labels for the report. Matching is case-sensitive;
        /// unknown codes are shown as given, and null or whitespace becomes an empty string.
        /// </summary>
        private static string DisplayStageName(string stage)
        {
            switch (stage)
            {
                case "Both": return "初测+定测";
                case "ChuCe": return "初测";
                case "DingCe": return "定测";
                case "Preliminary": return "初步设计";
                case "ConstructionDrawing": return "施工图设计";
                default: return string.IsNullOrWhiteSpace(stage) ? string.Empty : stage;
            }
        }

        /// <summary>
        /// The switch matches exact, case-sensitive codes first. Codes it does not list are looked
        /// up case-insensitively in the "RoadGrade" option list, and if that gives nothing the raw
        /// code is shown. Null or whitespace ends as an empty string, because a null switch value
        /// matches no case and the lookup returns empty for it.
        /// </summary>
        private static string DisplayRoadGradeName(string roadGrade)
        {
            switch (roadGrade)
            {
                case "Expressway": return "高速公路";
                case "FirstClass": return "一级公路";
                case "SecondThirdClass": return "二、三级公路";
                case "RailwayLine": return "铁路正线";
                case "LongPipeline": return "长输管道";
                case "CommDuct": return "通信管道";
                case "CommBuriedCable": return "埋式/长途架空光电缆";
                case "CommUrbanCable": return "管道/市内架空光电缆";
                case "CommUnderwaterCable": return "水底光电缆";
                case "CommSubmarineCable": return "海底光电缆";
                case "PowerTransmission500": return "送电线路500kV";
                case "PowerTransmission330": return "送电线路330kV";
                case "PowerTransmission220": return "送电线路220kV";
                case "PowerTransmission110": return "送电线路110kV";
                case "PowerThermalAbove1000": return "火电发电工程>1000MW";
                case "PowerThermal1000": return "火电发电工程1000MW";
                case "PowerThermal800": return "火电发电工程800MW";
                case "PowerThermal600": return "火电发电工程600MW";
                case "PowerThermal300": return "火电发电工程300MW";
                case "PowerThermal200": return "火电发电工程200MW";
                case "PowerThermal100": return "火电发电工程100MW";
                case "PowerSubstation500": return "变电工程500kV";
                case "PowerSubstation330": return "变电工程330kV";
                case "PowerSubstation220": return "变电工程220kV";
                case "PowerSubstation110": return "变电工程110kV";
                case "PowerSubstation35": return "变电工程35kV及以下";
                case "OceanSideScan20": return "海底面状况侧扫5-20m";
                case "OceanSideScan50": return "海底面状况侧扫20-50m";
                case "OceanSideScan100": return "海底面状况侧扫50-100m";
                case "OceanBottomSurfaceSample50": return "表层取样5-50m";
                case "OceanBottomColumnSample50": return "柱状取样5-50m";
                case "OceanGeoDrill20D50": return "地质钻探水深5-20m进尺10-50m";
                case "OceanGeoDrillDeepD50": return "地质钻探水深>20m进尺10-50m";
                case "OceanSubbottomShallow": return "海底地层浅层探测";
                case "OceanSubbottomSingle": return "海底地层单道地震";
                case "OceanShoreTideMonth": return "岸边潮位观测（月）";
                case "OceanShoreMeteorologyMonth": return "岸边气象观测（月）";
                case "OceanShoreWaveMonth": return "岸边波浪观测（月）";
                case "OceanShoreThreeItemsMonth": return "岸边三要素同站观测（月）";
                case "OceanOffshoreTideMonth": return "离岸潮位观测（月）";
                case "OceanOffshoreMeteorologyMonth": return "离岸气象观测（月）";
                case "OceanOffshoreWaveMonth": return "离岸波浪观测（月）";
                case "OceanOffshoreCurrentMonth": return "离岸流速流向观测（月）";
                case "OceanCurrentFlowIII": return "海流流速流向观测III类";
                case "OceanCurrentTempSaltIII": return "海流温盐观测III类";
                case "OceanCurrentSedimentIII": return "悬浮泥沙观测III类";
                case "OceanCurrentThreeItemsIII": return "海流温盐悬沙三项观测III类";
                case "OceanWaterChemistry": return "水化学";
                case "OceanMudTemperature": return "泥温";
                case "OceanGeomagnetic": return "地磁观测";
                case "CoalGeneral12": return "煤炭一般场地12%";
                case "CoalGeneral15": return "煤炭一般场地15%";
                case "CoalGeneral18": return "煤炭一般场地18%";
                case "CoalComplex20": return "煤炭复杂场地20%";
                case "WaterConservancyBase": return "水利水电工程基本勘察";
                case "GeneralHydroRiverFlood": return "工程水文-河流设计洪水";
                case "GeneralHydroSmallCatchmentFlood": return "工程水文-小流域暴雨洪水";
                case "GeneralHydroReservoirLakeFlood": return "工程水文-水库湖泊设计洪水";
                case "GeneralHydroPlainFloodDrainage": return "工程水文-平原地区设计洪涝";
                case "GeneralHydroConstructionFlood": return "工程水文-施工洪水";
                case "GeneralHydroDamBreakFlood": return "工程水文-溃坝溃堤洪水";
                case "GeneralHydroEstuaryFlood": return "工程水文-滨海河口设计洪水";
                case "GeneralHydroRiverWaterSource": return "工程水文-河流水源";
                case "GeneralHydroEstuaryWaterSource": return "工程水文-滨海河口水源";
                case "GeneralHydroReservoirWaterSource": return "工程水文-水库湖泊水源";
                case "GeneralHydroRiverbedEvolution": return "工程水文-河床演变";
                case "GeneralHydroEstuaryShoreEvolution": return "工程水文-滨海河口岸滩演变";
                case "GeneralHydroNaturalScour": return "工程水文-河床自然冲刷/基础局部冲刷";
                case "GeneralHydroDesignWave": return "工程水文-设计波浪";
                case "GeneralHydroEstuaryDesignWave": return "工程水文-滨海河口设计波浪";
                case "GeneralHydroWaterTempIceSediment": return "工程水文-设计水温/冰情/泥沙特征值";
                case "GeneralHydroWaveRose": return "工程水文-波浪玫瑰图";
                case "GeneralMeteorologyCommon": return "工程气象-常用气象项目";
                case "GeneralMeteorologyDesignWind": return "工程气象-设计风速";
                case "GeneralMeteorologyCoolingTower": return "工程气象-冷却塔气象参数";
                case "GeneralMeteorologyAirCooling": return "工程气象-空气冷却气象参数";
                case "GeneralMeteorologyWindRose": return "工程气象-风向风速玫瑰图";
                case "GeneralMeteorologyRainstormIntensity": return "工程气象-设计暴雨强度";
                case "GeneralTopoMap500": return "地形测量一般地区1:500";
                case "GeneralTopoMap200": return "地形测量一般地区1:200";
                case "GeneralTopoMap1000": return "地形测量一般地区1:1000";
                case "GeneralTopoMap2000": return "地形测量一般地区1:2000";
                case "GeneralTopoMap5000": return "地形测量一般地区1:5000";
                case "GeneralTopoMap10000": return "地形测量一般地区1:10000";
                case "GeneralSection200": return "断面测量1:200";
                case "GeneralSection500": return "断面测量1:500";
                case "GeneralSection1000": return "断面测量1:1000";
                case "GeneralSection2000": return "断面测量1:2000";
                case "GeneralSection5000": return "断面测量1:5000";
                case "GeneralAerialCableSurvey": return "架空索道测量";
                case "GeneralWaterMap200": return "水域测量1:200";
                case "GeneralWaterMap500": return "水域测量1:500";
                case "GeneralWaterMap1000": return "水域测量1:1000";
                case "GeneralWaterMap2000": return "水域测量1:2000";
                case "GeneralWaterMap5000": return "水域测量1:5000";
                case "GeneralWaterMap10000": return "水域测量1:10000";
                case "GeneralRiverSection200": return "水域河道断面1:200";
                case "GeneralRiverSection500": return "水域河道断面1:500";
                case "GeneralRiverSection1000": return "水域河道断面1:1000";
                case "GeneralRiverSection2000": return "水域河道断面1:2000";
                case "GeneralRiverSection5000": return "水域河道断面1:5000";
                case "GeneralUndergroundCable": return "地下电缆测量";
                case "GeneralIndustrialPipeline": return "工业管道测量";
                case "GeneralWaterHeatingPipeline": return "上下水及暖气管道测量";
                case "GeneralCaveSurvey": return "洞室测量";
                case "GeneralFixedPointSurveyDay": return "定点测量组日";
                case "GeneralTopoDigitize500": return "地形图数字化1:500";
                case "GeneralTopoDigitize1000": return "地形图数字化1:1000";
                case "GeneralTopoDigitize2000": return "地形图数字化1:2000";
                case "GeneralTopoDigitize5000": return "地形图数字化1:5000";
                case "GeneralTopoDigitize10000": return "地形图数字化1:10000";
                case "GeneralFieldPhotographyDay": return "外业摄影组日";
                case "GeneralSurveyMappingDay": return "工程测量/验槽/物探组日";
                case "GeneralGeotechnicalRigDay": return "岩土工程勘察台班";
                case "GeneralHydrogeologyRigDay": return "水文地质勘察台班";
            }

            string optionName = TryGetOptionName("RoadGrade", roadGrade);
            if (!string.IsNullOrWhiteSpace(optionName))
            {
                return optionName;
            }
            return string.IsNullOrWhiteSpace(roadGrade) ? string.Empty : roadGrade;
        }

        /// <summary>
        /// Returns the option's Name for a code, or an empty string when the code is blank, not
        /// found, or loading the options throws. Failures are only logged, so callers fall back to
        /// showing the raw code instead of stopping the report.
        /// </summary>
        private static string TryGetOptionName(string category, string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return string.Empty;
            }
            try
            {
                SurveyDesignOption option = GetOptions(category)
                    .FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase));
                return option == null ? string.Empty : option.Name;
            }
            catch (Exception ex)
            {
                LogHelper.Info("勘察设计费读取选项名称失败，返回空名称: category=" + category + ", code=" + code + ", error=" + ex.Message);
                return string.Empty;
            }
        }

        private static string DisplayComplexityName(string complexity)
        {
            switch (complexity)
            {
                case "I": return "I级";
                case "II": return "II级";
                case "III": return "III级";
                case "IV": return "IV级";
                case "V": return "V级";
                default: return string.IsNullOrWhiteSpace(complexity) ? string.Empty : complexity;
            }
        }

        /// <summary>
        /// Sets a base font and light borders on the whole range. It then merges the first row
        /// across colCount columns from the range's top-left cell, writes the title there with
        /// white bold text on a dark fill, and auto-fits the columns.
        /// </summary>
        private static void StyleReport(Excel.Range targetRange, int rowCount, int colCount, string reportTitle)
        {
            WithFont(targetRange, font =>
            {
                font.Name = "微软雅黑";
                font.Size = 10;
            });
            WithBorders(targetRange, borders =>
            {
                borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                borders.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(190, 210, 235));
            });
            Excel.Range title = null;
            try
            {
                Excel.Worksheet sheet = targetRange.Worksheet;
                int row = targetRange.Row;
                int col = targetRange.Column;
                title = GetRange(sheet, row, col, row, col + colCount - 1);
                // Merging keeps only the top-left value, which is why the title is written after
                // the merge.
                title.Merge(Type.Missing);
                title.Value2 = reportTitle;

                WithFont(title, font =>
                {
                    font.Bold = true;
                    font.Size = 14;
                    font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
                });
                WithInterior(title, interior =>
                {
                    interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(47, 84, 150));
                });
                title.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                targetRange.Columns.AutoFit();
            }
            finally
            {
                // Only the title range is released here; targetRange belongs to the caller.
                if (title != null) ReleaseComObject(title);
            }
        }

        /// <summary>
        /// Reads the Font object once and hands it to the action, so all settings in the lambda go
        /// through one COM object.
        /// </summary>
        private static void WithFont(Excel.Range range, Action<Excel.Font> action)
        {
            Excel.Font font = null;
            font = range.Font;
            action(font);
        }

        private static void WithInterior(Excel.Range range, Action<Excel.Interior> action)
        {
            Excel.Interior interior = null;
            interior = range.Interior;
            action(interior);
        }

        private static void WithBorders(Excel.Range range, Action<Excel.Borders> action)
        {
            Excel.Borders borders = null;
            borders = range.Borders;
            action(borders);
        }

        /// <summary>
        /// Rounds half away from zero, as Excel's ROUND does, so values computed here agree with
        /// the sheet formulas. For example, 0.125 to 2 digits gives 0.13, where the default
        /// banker's rounding would give 0.12.
        /// </summary>
        private static double Round(double value, int digits)
        {
            return Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        private static string FormatWan(double value)
        {
            return FormatNumber(value);
        }

        /// <summary>
        /// Up to four decimals with trailing zeros dropped and a dot separator whatever the machine
        /// culture. For example, 12.30000 gives "12.3" and 1.23456 gives "1.2346".
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null object or a missing key returns defaultValue; otherwise the token is converted
        /// with the invariant culture.
        /// </summary>
        private static string GetString(JObject item, string key, string defaultValue = "")
        {
            JToken token = item == null ? null : item[key];
            return token == null ? defaultValue : Convert.ToString(token, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the token as text and parses it with NumberStyles.Any, so "1,234.5" becomes
        /// 1234.5. An unparseable value, or one IsFinite rejects, returns defaultValue instead of
        /// reaching the calculation.
        /// </summary>
        private static double GetDouble(JObject item, string key, double defaultValue)
        {
            JToken token = item == null ? null : item[key];
            if (token == null)
            {
                return defaultValue;
            }
            double value;
            if (!double.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value) || !IsFinite(value))
            {
                return defaultValue;
            }
            return value;
        }

        /// <summary>
        /// Runs operation on the Excel dispatcher thread and returns its result as a task. A null
        /// operation throws before any dispatch.
        /// </summary>
        private static Task<T> RunOnExcelStaAsync<T>(Func<T> operation)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            try
            {
                ExcelStaDispatcher dispatcher = ExcelStaDispatcher.Instance;
                // Already on the dispatcher thread, the operation runs inline and a completed task
                // is returned rather than queuing work onto the same thread.
                if (dispatcher.IsOnDispatcherThread)
                {
                    return Task.FromResult(operation());
                }
                return dispatcher.InvokeAsync(operation);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException while reaching the dispatcher is logged, and the
                // operation then runs on the calling thread.
                LogHelper.Warning("ExcelStaDispatcher 未初始化，勘察设计费 Excel 操作回退到当前线程: " + ex.Message);
                return Task.FromResult(operation());
            }
        }
    }

    /// <summary>
    /// Carries a profile's title, codes, option lists, help texts and default survey and design
    /// rows as one object.
    /// </summary>
    public class SurveyDesignStartup
    {
        public string Title { get; set; }
        public string ProfileCode { get; set; }
        public string DefaultStageCode { get; set; }
        public string StandardCode { get; set; }
        public string StandardName { get; set; }
        public List<SurveyDesignOption> Stages { get; set; }
        public List<SurveyDesignOption> RoadGrades { get; set; }
        public List<SurveyDesignOption> Complexities { get; set; }
        public List<SurveyDesignOption> SurveyItemTypes { get; set; }
        public List<SurveyDesignOption> SurveyQuickButtons { get; set; }
        public List<SurveyDesignOption> DesignItemTypes { get; set; }
        public List<SurveyDesignOption> SurveyAdditionalFactors { get; set; }
        public List<SurveyDesignOption> ProfessionalFactors { get; set; }
        public List<SurveyDesignOption> DesignComplexityFactors { get; set; }
        public List<SurveyDesignOption> DesignAdditionalFactors { get; set; }
        public List<SurveyDesignOption> DesignQuickButtons { get; set; }
        public string[] HelpItems { get; set; }
        public List<SurveyRowInput> DefaultSurveyRows { get; set; }
        public List<DesignRowInput> DefaultDesignRows { get; set; }
    }

    /// <summary>
    /// Value is nullable because not every option carries a number. JsonData holds any further data
    /// for the option as a string.
    /// </summary>
    public class SurveyDesignOption
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public double? Value { get; set; }
        public string JsonData { get; set; }
    }

    /// <summary>
    /// Stage, rounding digits and both row lists for one calculation request.
    /// </summary>
    public class SurveyDesignInput
    {
        public string StageCode { get; set; }
        public int Decimals { get; set; }
        public List<SurveyRowInput> SurveyRows { get; set; }
        public List<DesignRowInput> DesignRows { get; set; }
    }

    public class FactorInput
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
    }
}
