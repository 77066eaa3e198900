/*
 * Covers jobs 13–26 in three ways. Static engines are reached through Invoke, which picks a method
 * by name and argument count and rethrows what it throws. Pane workers are exercised by posting
 * page actions with Post and reading the JSON reply. Two jobs that need the add-in's host run as
 * text scripts through OfficeHostScript. Most in-process tests open a ControlsUi scope, write into
 * a new sheet, and read values, shown text or formulas back with V or Range. Expected numbers are
 * worked results of each calculator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MelraTec.Component;
using Miravik.Tests.Controls;
using Miravik.Tests.ExcelJobs;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Miravik.Tests.CostJobs
{
    /// <summary>
    /// 易造价 jobs 13–26, run behind the licence gate: the worker each ribbon callback hands to HandleButtonClick,
    /// on a stand-in workbook; page rows by posting the page's action to the pane the worker creates.
    /// </summary>
    [Collection("MiravikControls")]
    public class Rows13to26Tests
    {
        /// <summary>
        /// Public and non-public static members alike, so a method is found whatever its access.
        /// </summary>
        private const BindingFlags AnyStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        private static object Invoke(Type type, string name, params object[] args)
        {
            try
            {
                // Single needs exactly one static method with this name and parameter count, and
                // throws if there are none or several. Argument types are not compared, so a wrong
                // argument type fails inside MethodInfo.Invoke instead.
                return type.GetMethods(AnyStatic).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps what the method throws in TargetInvocationException. Rethrowing
                // the inner exception through ExceptionDispatchInfo keeps its stack trace and lets
                // Assert.Throws see the real type, such as ArgumentException.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                // Never reached, because Throw always throws. It only gives the catch block an
                // exit under the language's flow rules.
                throw;
            }
        }

        private static JToken Post(Control pane, string action, object payload) => Rows61to82PaneTests.Post(pane, action, payload);

        private static object V(Excel.Worksheet ws, string address) => ControlsUi.V(ws, address);

        // ---- 13 里程桩号 ----

        [Fact]
        public void Row13_Chainage_FormatsNumbersWithThePrefixAndTurnsTheShownTextIntoValues()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet(new object[] { 12345.0 }, new object[] { 523.0 }, new object[] { "abc" }, new object[] { 12345678.0 });
                Excel.Range range = ws.Range["A1:A4"];

                // Traced: 12345 splits into 12 km and 345 m, shown as ZK12+345. 523 has no whole
                // kilometre and shows as ZK0+523. The eight-digit 12345678 becomes the two
                // stations 1234 and 5678 joined by ～. The text cell abc keeps its General format.
                Invoke(typeof(global::EvvoTec.RibbonUI), "ApplyMileageNumberFormat", range, "ZK");
                Assert.Equal("ZK12+345", ws.Range["A1"].Text);
                Assert.Equal("ZK0+523", ws.Range["A2"].Text);
                Assert.Equal("ZK1+234～ZK5+678", ws.Range["A4"].Text);
                Assert.Equal("General", ws.Range["A3"].NumberFormat);

                // Afterwards the cells hold the text they showed, so the value of A1 is the string
                // ZK12+345 rather than 12345. The text in A3 stays as it was.
                Invoke(typeof(global::EvvoTec.RibbonUI), "ConvertRangeDisplayTextToValues", range);
                Assert.Equal("ZK12+345", V(ws, "A1"));
                Assert.Equal("abc", V(ws, "A3"));
            }
        }

        /// <summary>
        /// Worked cases of the format: 12.5, below one kilometre, gets a fixed 0 before the plus
        /// and three padded digits after it. 1234567 gets # placeholders with three metre digits.
        /// 12345.5 adds up to four decimals. 123456789 gets null.
        /// </summary>
        [Theory]
        [InlineData(12.5, "\"K\"0\"+\"000")]
        [InlineData(1234567.0, "\"K\"####\"+\"###")]
        [InlineData(12345.5, "\"K\"####\"+\"###.####")]
        [InlineData(123456789.0, null)]
        public void Row13_ChainageFormat_MetresAfterThePlus_TwoStationsFromEightDigits_OddLongNumbersLeftAlone(double value, string expected)
        {
            Assert.Equal(expected, Invoke(typeof(global::EvvoTec.RibbonUI), "GetMileageNumberFormat", value, "K"));
        }

        // ---- 14 公路方案测算, 25 同望数据整理: run in OfficeHost (the worker reads the add-in's Globals / host dispatcher) ----

        private static string RunOfficeHost(params string[] commands) =>
            OfficeHostScript.Run("012_EvvoTec/bin/Debug/EvvoTec.dll", commands, new Dictionary<string, string>
            {
                ["MIRAVIK_BROWSER_AUTH_BASE_URL"] = "http://127.0.0.1:9/app",
                ["MIRAVIK_ALLOW_INSECURE_ACCOUNT_TEST"] = "1",
            });

        [Fact]
        public void Row14_HighwaySchemeCost_OpensTheServerPageBehindTheAccountSignIn()
        {
            // The host runs with the account sign-in base set to a local address and the
            // insecure-account test switch on. The wait of 2000 gives the pane time to navigate
            // before panes lists it.
            string output = RunOfficeHost("call MelraTec.Component.HighwaySchemeCost.Show", "wait 2000", "panes");

            Assert.Contains("pane \"公路方案测算\"", output);
            // With no signed-in account the pane shows the sign-in page, which carries the scheme
            // page URL-encoded in returnUrl.
            Assert.Contains("page: http://127.0.0.1:9/app/account/login.html?returnUrl=http%3A%2F%2F127.0.0.1%3A9%2Fapp%2Fuser%2Fhighway-scheme-cost.html", output);
        }

        [Fact]
        public void Row25_TooneData_SavesTheCleanedDataSheetBesideTheWorkbook()
        {
            string dir = Path.Combine(Path.GetTempPath(), "miravik-toone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Sheet rows: 203-1 with quantity 1250, a row with no code and 0, 203-2 with no
                // quantity, and 204-1 with 860. The job runs twice. The first call, on the unsaved
                // workbook, must only ask for a save; the second, after saveas, writes into dir.
                string output = RunOfficeHost("sheet 清单数据单", "put A1 编号", "put H1 单位", "put K1 工程量1",
                    "put A2 203-1", "put H2 m3", "put K2 1250", "put H3 m3", "put K3 0", "put A4 203-2", "put H4 m3",
                    "put A5 204-1", "put H5 m3", "put K5 860",
                    "call EvvoTec.Component.TooneData.TooneSJD",
                    "saveas " + Path.Combine(dir, "数据单.xlsx"), "call EvvoTec.Component.TooneData.TooneSJD", "print");

                Assert.Contains("请先保存当前工作簿，再生成同望数据单。", output);
                // Exactly one file matches, because only the call after saveas wrote one.
                Assert.Single(Directory.GetFiles(dir, "同望数据单*.xls"));
                // LastIndexOf picks the final print, so the sheet is checked as it stands after
                // the second call.
                string sheet = output.Substring(output.LastIndexOf("> print", StringComparison.Ordinal));
                // 204-1 ends on row 3 and 203-2 is absent, so the code without a quantity was
                // dropped. The spacing in the expected text follows the host's print layout.
                Assert.Contains("A3     value=\"204-1\"", sheet);
                Assert.DoesNotContain("203-2", sheet);
            }
            finally
            {
                // Removes the folder, with the saved workbook and the generated file, even when an
                // assertion failed.
                Directory.Delete(dir, true);
            }
        }

        // ---- 15 公路定额/铁路/路面/配合比查询 ----

        [Fact]
        public void Row15_HighwayQuotaMaterials_SearchedRowsAreWrittenAtTheActiveCell()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["B2"].Select();
                // The view is built directly, and B2 is the active cell where the rows land.
                Control pane = MelraTec.Controls.HighwayDEMaterial.HighwayDEMaterialView();

                JToken found = Post(pane, "SearchMaterials", new { keyword = "钢筋" });
                // TotalCount counts every match for 钢筋. The matched Items are then posted back as
                // the rows to insert.
                Assert.Equal(2, (int)found["TotalCount"]);
                JToken reply = Post(pane, "InsertMaterialsToExcel", new { rows = found["Items"] });

                Assert.True((bool)reply["success"], (string)reply["message"]);
                // The header sits on the active row 2 and the matched rows follow from row 3. H4
                // is taken from the second matched material.
                Assert.Equal("材料设备名称", V(ws, "C2"));
                Assert.Equal("HPB300钢筋", V(ws, "C3"));
                Assert.Equal(4000.0, V(ws, "H4"));
                // An empty rows array is refused with the message that no row was chosen.
                Assert.Equal("未选择任何行", (string)Post(pane, "InsertMaterialsToExcel", new { rows = new object[0] })["message"]);
            }
        }

        [Fact]
        public void Row15_OtherLookups_MachinesByCategory_RailwayRowsAsSearched_MixCementInTonnes()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["A1"].Select();

                JToken machines = Post(MelraTec.Controls.HighwayDEMachine.HighwayDEMachineView(), "SearchMachines", new { category = "土石方工程机械" });
                Assert.Equal(3, (int)machines["TotalCount"]);

                Control railway = MelraTec.Controls.RailwayMaterialBasePrice.RailwayMaterialBasePriceView();
                // pageSize 2 limits the items returned, while totalCount still reports all three
                // matches.
                JToken steel = Post(railway, "SearchMaterials", new { chapter = "第一章 钢材", pageSize = 2 });
                Assert.Equal(3, (int)steel["totalCount"]);
                // With includeHeader false, the first item goes straight onto row 1 at the active
                // A1, so B1 holds its name and D2 is taken from the second item.
                Post(railway, "InsertMaterialsToExcel", new { rows = steel["items"], includeHeader = false });
                Assert.Equal("圆钢 HPB300 φ10", V(ws, "B1"));
                Assert.Equal(4000.0, V(ws, "D2"));

                // JToken.FromObject turns the returned detail object into JSON for lookup by
                // property name. The 32.5 cement line's Wastage is compared to six decimal places.
                JToken mix = JToken.FromObject(MelraTec.MortarConcreteMixSearch.GetMixDetail(1));
                Assert.Equal(0.266, (double)mix["Materials"].Single(m => (string)m["MaterialName"] == "32.5级水泥")["Wastage"], 6);

                JToken pavement = JToken.FromObject(MelraTec.PavementMaterialSearch.SearchPavementMaterials("密度", "稳定土基层", "", 0, 10));
                Assert.Equal(2, (int)pavement["TotalCount"]);
            }
        }

        // ---- 16 混凝土配合比查询 ----

        [Fact]
        public void Row16_ConcreteMix_QueryGivesTheMixAndExportWritesTheSheet()
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet();
                // The getter returns no stored settings and the setter throws them away, so the
                // pane starts from its defaults.
                Control pane = ConcreteMixLookup.CreateTaskPane(() => null, json => { });
                var c30 = new { mode = "concrete", grade = "C30", cementStrengthMpa = "42.5", aggregateType = "碎石", cementReserveFactor = "1.00", maxAggregateSizeMm = "40", slumpRange = "55-70" };

                JToken mix = Post(pane, "ConcreteMixQuery", c30)["data"];
                // Replies are strings that are already rounded. 38.23 fits 30 + 1.645 × 5 = 38.225
                // rounded to two decimals.
                Assert.Equal("411", (string)mix["cementKgPerM3"]);
                Assert.Equal("38.23", (string)mix["designStrengthMpa"]);

                JToken exported = Post(pane, "ConcreteMixExport", c30);
                Assert.True((bool)exported["success"], (string)exported["message"]);
                // The export reply names the sheet it wrote, and that sheet is looked up in the
                // active workbook.
                var sheet = (Excel.Worksheet)ControlsUi.App.ActiveWorkbook.Worksheets[(string)exported["data"]["sheetName"]];
                Assert.Equal(1196.0, V(sheet, "F10"));
            }
        }

        [Fact]
        public void Row16_ConcreteMix_PlaceholderAndUnverifiedKeysGiveNoMix_GradeLimitsTheCement()
        {
            using (new ControlsUi())
            {
                Control pane = ConcreteMixLookup.CreateTaskPane(() => null, json => { });
                // Builds a concrete query for a grade and an aggregate size. C35 takes 52.5
                // cement, a reserve factor of 1.08 and slump 35-50; every other grade takes 42.5,
                // 1.00 and 55-70.
                Func<string, int, object> concrete = (grade, size) => new { mode = "concrete", grade, cementStrengthMpa = grade == "C35" ? "52.5" : "42.5", aggregateType = "碎石", cementReserveFactor = grade == "C35" ? "1.08" : "1.00", maxAggregateSizeMm = size.ToString(), slumpRange = grade == "C35" ? "35-50" : "55-70" };

                // C25 gives the status source_placeholder and C35 gives source_key_missing; the
                // test name has neither giving a mix.
                Assert.Equal("source_placeholder", (string)Post(pane, "ConcreteMixQuery", concrete("C25", 40))["status"]);
                Assert.Equal("source_key_missing", (string)Post(pane, "ConcreteMixQuery", concrete("C35", 40))["status"]);
                Assert.Equal("水泥:砂 = 1:5.6（体积比）", (string)Post(pane, "ConcreteMixQuery", new { mode = "mortar", mortarType = "砌筑砂浆", cementStrengthMpa = "32.5", mortarGrade = "M7.5" })["data"]["volumeRatioNote"]);
                // For C15, 42.5 cement is not among the allowed choices and is refused with that
                // message; the other fields are not sent.
                Assert.Equal("水泥强度等级不在当前等级可选范围内，请重新选择。", (string)Post(pane, "ConcreteMixQuery", new { mode = "concrete", grade = "C15", cementStrengthMpa = "42.5" })["message"]);
            }
        }

        // ---- 17 收费标准计算 ----

        [Fact]
        public void Row17_ChargeStandard_ReportSheetBehindTheSignIn_TemplateOpens()
        {
            using (var ui = new ControlsUi())
            {
                ControlsUi.NewSheet();
                Control pane = ChargeStandardCalculation.CreateTaskPane("ZJX_2013_35");
                // Calculation through the pane needs a sign-in. InsertReportToExcel below is
                // called straight through Invoke and writes the report without one.
                Assert.Equal("请先登录易造价后再使用咨询费功能。", (string)Post(pane, "CalculateChargeStandard", new { baseValue = 1000 })["message"]);

                // Base of 1000 万元 for a conceptual estimate on a road, at three decimals. The
                // report puts projectName in C3, the final fee of 1.504 万元 in B8, and in F14 the
                // band 500＜X≤2000 that 1000 falls in.
                var payload = JObject.FromObject(new { itemCode = "CONCEPT_ESTIMATE", factorCode = "ROAD", baseValue = 1000, baseUnit = "万元", decimals = 3, metadata = new { projectName = "示例公路" } });
                Invoke(typeof(ChargeStandardCalculation), "InsertReportToExcel", payload, "ZJX_2013_35");
                var report = (Excel.Worksheet)ControlsUi.App.ActiveWorkbook.ActiveSheet;
                Assert.StartsWith("收费计算书", report.Name);
                Assert.Equal("示例公路", V(report, "C3"));
                Assert.Equal("最终咨询服务费：1.504 万元", V(report, "B8"));
                Assert.Equal("500＜X≤2000", V(report, "F14"));
                // A negative base is refused with InvalidOperationException, which Invoke rethrows
                // unwrapped.
                payload["baseValue"] = -1;
                Assert.Throws<InvalidOperationException>(() => Invoke(typeof(ChargeStandardCalculation), "InsertReportToExcel", payload, "ZJX_2013_35"));

                // Opens the template for the table code as the active sheet, with its title in A1.
                Invoke(typeof(ChargeStandardCalculation), "OpenChargeStandardTemplate", "XINJIANG_2002");
                Assert.Equal("2002年新疆省造价咨询收费标准", V((Excel.Worksheet)ControlsUi.App.ActiveWorkbook.ActiveSheet, "A1"));
            }
        }

        // ---- 18 建筑指标速算 ----

        [Fact]
        public void Row18_BuildingIndicators_RangeAndMidValue_ExportSheet()
        {
            using (new ControlsUi())
            {
                ControlsUi.NewSheet();
                Control pane = BuildingQuantityCalc.CreateTaskPane(() => null, json => { });

                // Traced for A = 12000 in mid mode: the bounds are 480 and 660, and the value is
                // their average, (480 + 660) / 2 = 570.
                JToken item = Post(pane, "BuildingQuantityCalculate", new { moduleId = "rebar", optionId = "frame", selectionMode = "mid", inputs = new { A = 12000 } })["data"]["items"][0];
                Assert.Equal(480.0, (double)item["lower"]);
                Assert.Equal(660.0, (double)item["upper"]);
                Assert.Equal(570.0, (double)item["value"]);
                // A storey count N of 2.5 is refused with a message naming the field.
                Assert.Equal("“地上层数”必须是整数。", (string)Post(pane, "BuildingQuantityCalculate", new { moduleId = "roof", optionId = "flat", inputs = new { A = 12000, N = 2.5 } })["message"]);

                JToken exported = Post(pane, "BuildingQuantityExport", new { moduleId = "cost", optionId = "residential", selectionMode = "upper", inputs = new { A = 12000 } });
                Assert.True((bool)exported["success"], (string)exported["message"]);
                var sheet = (Excel.Worksheet)ControlsUi.App.ActiveWorkbook.ActiveSheet;
                // Exported in upper mode, the cost line is a formula on D5 with 3500 and /10000
                // written in, so it recalculates when D5 changes.
                Assert.Equal("=$D$5*3500/10000", sheet.Range["D8"].Formula);
            }
        }

        // ---- 19–23 造价小计算器 ----

        [Fact]
        public void Row19_LoanInterest_HalfOfThisYearsLoanPlusEverythingCarried()
        {
            using (new ControlsUi())
            {
                // In ratio mode the loan is 2000 × 50% = 1000, drawn as 30%, 40% and 30% over
                // three years at 6%.
                JToken result = Post(ConstructionLoanInterest.CreateTaskPane(), "ConstructionLoanInterestCalculate",
                    new { Mode = "ratio", Years = 3, BudgetAmount = 2000, LoanRatioPercent = 50, AnnualRatePercent = 6, Distributions = new[] { 30, 40, 30 }, Decimals = 2 })["data"];

                Assert.Equal(1000.0, (double)result["LoanAmount"]);
                // Traced: year 1 is 300 / 2 × 0.06 = 9. Year 2 is (309 + 400 / 2) × 0.06 = 30.54.
                // Year 3 is (739.54 + 300 / 2) × 0.06 = 53.3724, where 739.54 is all earlier loan
                // plus interest.
                Assert.Equal(new[] { 9.0, 30.54, 53.3724 }, result["Rows"].Select(r => Math.Round((double)r["Interest"], 4)));
                Assert.Equal("92.91", (string)result["TotalInterestText"]);
                // The total 92.9124 shows as 92.91 at two decimals. Divided by the loan of 1000 it
                // gives 0.0929124, checked to six places.
                Assert.Equal(0.092912, (double)result["UnitInterestCoefficient"], 6);
            }
        }

        [Fact]
        public void Row19_LoanInterest_RefusesSharesNotTotalling100AndAMissingLoan()
        {
            var config = new ConstructionLoanInterestConfig { Mode = "amount", Years = 2, LoanAmount = 500, AnnualRatePercent = 5, Distributions = new List<double> { 50, 40 } };
            // The shares add to 50 + 40 = 90, so Calculate throws ArgumentException with a message
            // saying the total should be 100%.
            Assert.Contains("合计应为 100%", Assert.Throws<ArgumentException>(() => Invoke(typeof(ConstructionLoanInterest), "Calculate", config)).Message);
            config.Distributions = new List<double> { 50, 50 };
            // With the shares at 100, a loan of 0 is refused next, with its exact message.
            config.LoanAmount = 0;
            Assert.Equal("请填写贷款额，须大于0。", Assert.Throws<ArgumentException>(() => Invoke(typeof(ConstructionLoanInterest), "Calculate", config)).Message);
        }

        [Fact]
        public void Row20_SpiralRebar_TurnsTimesTurnLength_WeightFromBarDiameter()
        {
            using (new ControlsUi())
            {
                Control pane = SpiralRebarLengthCalculation.CreateTaskPane();
                // Traced: turns = 3000 / 100 = 30. One turn is √((π × 500)² + 100²) ≈ 1573.98 mm,
                // so two bars give 30 × 1573.98 × 2 ≈ 94.439 m. The weight fits 0.00617 × 8² kg/m
                // × 94.439 ≈ 37.292.
                JToken result = Post(pane, "SpiralRebarCalculate", new { heightMm = 3000, pitchMm = 100, spiralDiameterMm = 500, barDiameterMm = 8, count = 2 })["data"];

                Assert.Equal(30.0, (double)result["turns"]);
                Assert.Equal(94.439, (double)result["totalLengthM"]);
                Assert.Equal(37.292, (double)result["totalWeightKg"]);
                // Without pitchMm the reply asks for the pitch, even though the bar fields are
                // also absent.
                Assert.Equal("请填写螺距（mm），须大于0。", (string)Post(pane, "SpiralRebarCalculate", new { heightMm = 3000, spiralDiameterMm = 500 })["message"]);
            }
        }

        [Fact]
        public void Row21_SelfGeneratedPower_PointTwoFourTimesShiftPricesOverPower()
        {
            using (new ControlsUi())
            {
                Control pane = SelfGeneratedPowerPrice.CreateTaskPane();
                JToken result = Post(pane, "SelfGeneratedPowerPriceCalculate", new
                {
                    generators = new[] { new { name = "50kW", shiftPrice = 753.45, powerKw = 50, count = 2 }, new { name = "120kW", shiftPrice = 1200.0, powerKw = 120, count = 1 } }
                })["data"];

                // Traced: the shift prices add to 753.45 × 2 + 1200 = 2706.90 and the power to 50
                // × 2 + 120 = 220. 0.24 × 2706.90 ÷ 220 = 2.95298, which rounds to 2.953.
                Assert.Equal(2.953, (double)result["unitPrice"]);
                Assert.Equal("0.24 × 2706.90 ÷ 220.00 = 2.953", (string)result["formula"]);
                // A generator with no power gives a total power of 0, which is refused.
                Assert.Equal("发电机组总功率须大于0。", (string)Post(pane, "SelfGeneratedPowerPriceCalculate", new { generators = new[] { new { shiftPrice = 700 } } })["message"]);
            }
        }

        [Fact]
        public void Row22_ProgressiveRate_FeeIsChargedBracketByBracket()
        {
            using (new ControlsUi())
            {
                // The table code is looked up from the ribbon button id.
                Control pane = ProgressiveRateCalculation.CreateTaskPane(ProgressiveRateCalculation.GetTableCode("btnProgressiveRateCalculation"));
                JToken result = Post(pane, "ProgressiveRateCalculate", new { baseValue = 60000000, baseUnit = "元", resultUnit = "元", decimals = 0 })["data"];

                // 60,000,000 元 falls in the 5000万元～1亿元 range, and Steps lists five entries for it.
                Assert.Equal(225500.0, (double)result["ResultValue"], 6);
                Assert.Equal("5000万元～1亿元", (string)result["HitRangeText"]);
                Assert.Equal(5, result["Steps"].Count());
                // An empty string base is refused with the message asking for the base.
                Assert.Equal("请填写计费基数。", (string)Post(pane, "ProgressiveRateCalculate", new { baseValue = "" })["message"]);
            }
        }

        [Fact]
        public void Row22_ProgressiveRate_SeedExamplesComeOut_AndBracketGapsAreRefused()
        {
            Type engine = typeof(ProgressiveRateCalculation);
            // The seed loaded by LoadSeed is passed straight into FindTable, which picks the
            // TENDER_AGENCY_ENGINEERING table.
            var table = (ProgressiveRateTableDetail)Invoke(engine, "FindTable", Invoke(engine, "LoadSeed"), "TENDER_AGENCY_ENGINEERING");
            // Each bracket's own example base must give its example result, in 万元 at four
            // decimals.
            foreach (ProgressiveRateBracket bracket in table.Brackets)
                Assert.Equal(bracket.ExampleResult, ((ProgressiveRateResult)Invoke(engine, "Calculate", table, bracket.ExampleBase, "万元", "万元", 4)).ResultValue, 6);

            // With the third bracket removed the ranges have a gap, and Calculate throws
            // InvalidOperationException even for a base of 100 万元.
            table.Brackets.RemoveAt(2);
            Assert.Throws<InvalidOperationException>(() => Invoke(engine, "Calculate", table, 100.0, "万元", "万元", 4));
        }

        [Fact]
        public void Row23_Hainan_ProgressiveAmountTimesCoefficient_NotBelowTheMinimum()
        {
            using (new ControlsUi())
            {
                Control pane = HainanMaintenancePreliminaryWorkFee.CreateTaskPane();
                // A base of 300 gives a progressive amount of 8.0 万元. The label for technically
                // complex work applies 1.2, so 8.0 × 1.2 = 9.6.
                JToken complex = Post(pane, "HainanCalculate", new { baseValue = 300, coefficientLabel = "技术复杂的养护工程" })["data"];
                Assert.Equal(8.0, (double)complex["BaseAmountWan"], 6);
                Assert.Equal(9.6, (double)complex["FinalAmountWan"], 6);

                // 100000 元 is 10 万元. Its adjusted amount of 0.3 is below the minimum, so the final
                // amount is raised to 0.5.
                JToken small = Post(pane, "HainanCalculate", new { baseValue = 100000, baseUnit = "元" })["data"];
                Assert.Equal(0.3, (double)small["AdjustedAmountWan"], 6);
                Assert.Equal(0.5, (double)small["FinalAmountWan"], 6);
                // A coefficient label that is not in the list is refused with a message naming the
                // label.
                Assert.Equal("未知的调整系数：无此项", (string)Post(pane, "HainanCalculate", new { baseValue = 300, coefficientLabel = "无此项" })["message"]);
            }
        }

        // ---- 24 勘察设计费（2002版） ----

        private static SurveyDesignResult Survey(string profile, object payload) =>
            (SurveyDesignResult)Invoke(typeof(SurveyDesignFeeCalculation), "CalculateFromPayload", JObject.FromObject(payload), profile);

        [Fact]
        public void Row24_SurveyDesignFee_ReportWithRoundAndSumFormulasAtTheActiveCell()
        {
            using (new ControlsUi())
            {
                Excel.Worksheet ws = ControlsUi.NewSheet();
                ws.Range["B3"].Select();
                var payload = JObject.FromObject(new
                {
                    StageCode = "TwoStage",
                    Decimals = 4,
                    SurveyRows = new[] { new { ItemType = "Route", RoadGrade = "Expressway", Complexity = "II", LengthKm = 12.5 } },
                    DesignRows = new[] { new { ItemType = "HighwayRoad", ChargeAmountWan = 50000, ProfessionalFactorCode = "HighwayRoad", ComplexityFactorCode = "HighwayIII" } }
                });

                // Highway profile, with one route survey row and one design row. Cells are checked
                // as formulas too, so the report stays live in Excel.
                Invoke(typeof(SurveyDesignFeeCalculation), "InsertReportToExcel", payload, "Highway");

                // K7 is the survey amount: the ROUND of three factor cells to the four Decimals
                // asked. K8 sums the survey rows, here only row 7.
                Assert.Equal(11.25, V(ws, "K7"));
                Assert.Equal("=ROUND(G7*F7*H7,4)", ws.Range["K7"].Formula);
                Assert.Equal("=ROUND(SUM(K7:K7),4)", ws.Range["K8"].Formula);
                // K11 multiplies six factor cells for the design row. K13 adds the survey subtotal
                // K8 to K12, on the design side.
                Assert.Equal(1402.6869, (double)V(ws, "K11"), 4);
                Assert.Equal("=ROUND(D11*E11*F11*G11*H11*I11,4)", ws.Range["K11"].Formula);
                Assert.Equal("=K8+K12", ws.Range["K13"].Formula);
            }
        }

        [Fact]
        public void Row24_DesignBasePrice_InterpolatedInTheTable_OnePointSixPercentAbove_TwoStageRatio()
        {
            // Survey passes the payload as a JObject to CalculateFromPayload with a profile name.
            // design(charge) reads one design row's base price with both factors set to 1.
            Func<double, double> design = charge => Survey("HighwayRoadDesign", new { StageCode = "PreliminaryDesign", Decimals = 4, DesignRows = new[] { new { ItemType = "HighwayRoad", ChargeAmountWan = charge, ProfessionalFactor = 1, ComplexityFactor = 1 } } }).DesignRows[0].BasePriceWan;
            Assert.Equal(9.0, design(100), 6);
            Assert.Equal(14.95, design(350), 6);
            // 100 and 350 万元 fall inside the price table. 3,000,000 is above it and gives 1.6% of
            // the charge: 3,000,000 × 0.016 = 48,000.
            Assert.Equal(48000.0, design(3000000), 6);

            DesignRowResult twoStage = Survey("Highway", new { StageCode = "TwoStage", DesignRows = new[] { new { ItemType = "HighwayRoad", ChargeAmountWan = 1000 } } }).DesignRows[0];
            // The TwoStage ratio is 1.055. ConstructionDrawing gives 0.55, with a budget factor of
            // 1.1 on top.
            Assert.Equal(1.055, twoStage.StageRatio, 6);
            DesignRowResult drawing = Survey("Highway", new { StageCode = "ConstructionDrawing", DesignRows = new[] { new { ItemType = "HighwayRoad", ChargeAmountWan = 1000 } } }).DesignRows[0];
            Assert.Equal(0.55, drawing.StageRatio, 6);
            Assert.Equal(1.1, drawing.BudgetFactor, 6);
        }

        [Fact]
        public void Row24_SurveyFee_FactorsAdd_StagesSplitPiecewisePrices_TechnicalFeeIs22Percent()
        {
            SurveyRowResult route = Survey("Highway", new
            {
                StageCode = "TwoStage",
                Decimals = 4,
                SurveyRows = new[] { new { ItemType = "Bridge", LengthKm = 2, Coefficients = new[] { new { Name = "高原", Value = 1.2 }, new { Name = "冬季", Value = 1.1 } } } }
            }).SurveyRows[0];
            // Bridge survey at a base of 2.0 万元/km. The coefficients add as 1 + 0.2 + 0.1 = 1.3
            // rather than multiply to 1.32, so the amount is 2 km × 2.0 × 1.3 = 5.2.
            Assert.Equal(2.0, route.BasePriceWanPerKm, 6);
            Assert.Equal(1.3, route.Coefficient, 6);
            Assert.Equal(5.2, route.AmountWan, 6);

            SurveyRowResult cable = Survey("CommunicationSurvey", new { StageCode = "PreliminaryDesign", Decimals = 4, SurveyRows = new[] { new { ItemType = "CommBuriedCable", RoadGrade = "CommBuriedCable", LengthKm = 30 } } }).SurveyRows[0];
            Assert.Equal(0.375, cable.BasePriceWanPerKm, 6);
            // 30 km at 0.375 万元/km is 11.25. The expected 4.5 is 0.4 of that at the
            // PreliminaryDesign stage.
            Assert.Equal(4.5, cable.AmountWan, 6);

            SurveyDesignResult testing = Survey("GeotechnicalTestingMonitoringSurvey", new { StageCode = "PreliminaryDesign", Decimals = 4, SurveyRows = new[] { new { ItemType = "GeneralGeotechDetectVerticalStatic500", RoadGrade = "GeneralGeotechDetectVerticalStatic500", LengthKm = 10 } } });
            // The testing and monitoring profile adds a second row named 技术工作费, worth 22% of the
            // first row's amount rounded to four decimals.
            Assert.Equal("技术工作费", testing.SurveyRows[1].Name);
            Assert.Equal(Math.Round(testing.SurveyRows[0].AmountWan * 0.22, 4), testing.SurveyRows[1].AmountWan, 6);

            // A design charge of 0 is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => Survey("Highway", new { DesignRows = new[] { new { ItemType = "HighwayRoad", ChargeAmountWan = 0 } } }));
        }

        // ---- 26 同望清单格式 ----

        [Fact]
        public void Row26_TooneBoqFormat_RewritesTheSheetKeepingItemsWithQuantities()
        {
            using (new ControlsUi())
            {
                // Title row, header row, group 203, item 203-1 with quantity 1250, item 203-2 with
                // quantity 0, item 204-1 with quantity 860, then the total row.
                Excel.Worksheet ws = ControlsUi.NewSheet(
                    new object[] { "第200章 路基" },
                    new object[] { "子目号", "子目名称", "单位", "数量", "单价", "合价" },
                    new object[] { "203", "挖方路基" },
                    new object[] { "203-1", "挖土方", "m3", 1250.0, 12.5, 15625.0 },
                    new object[] { "203-2", "挖石方", "m3", 0.0 },
                    new object[] { "204-1", "路基填筑", "m3", 860.0, 20.0, 17200.0 },
                    new object[] { "合计", null, null, null, null, 32825.0 });
                Control pane = HighwayTooneBoqFormatter.CreateTaskPane();

                // Only 203-2 has a zero quantity, so removedRows is 1.
                JToken reply = Post(pane, "FormatBoq", new { DeleteNoQuantityItems = true });

                Assert.Equal(1, (int)reply["removedRows"]);
                // The title row goes and the header row, starting with 清单编号, becomes row 1. The
                // two items with quantities sit on rows 3 and 4, and row 5 is empty.
                Assert.Equal("清单编号", V(ws, "A1"));
                Assert.Equal("203-1", V(ws, "A3"));
                Assert.Equal("204-1", V(ws, "A4"));
                Assert.Null(V(ws, "A5"));
                // A new empty sheet becomes active, so the same pane now finds nothing to format.
                ControlsUi.NewSheet();
                Assert.Equal("当前工作表没有可整理的清单数据。", (string)Post(pane, "FormatBoq", new { })["message"]);
            }
        }
    }
}
