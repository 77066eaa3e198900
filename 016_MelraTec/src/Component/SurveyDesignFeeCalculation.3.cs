/*
 * Persists survey and design fee option lists from JSON into the SQLite table SurveyDesignOption,
 * reads them back by category, and assembles the startup payload for a fee-calculation profile.
 * InsertOptions writes one row per JSON object of a category, numbering SortNo from 1 and keeping
 * the whole object as JsonData. GetOptions reads a category back in that order. GetStartup fills
 * every option list through GetOptions after calling EnsureDatabase. GetDesignQuickButtons maps a
 * profile code to a fixed list of design item codes and resolves them against the stored
 * DesignItemType options.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Miravik.SQLite;

namespace MelraTec.Component
{
    /// <summary>工程测量设计收费计算。</summary>
    public static partial class SurveyDesignFeeCalculation
    {
        /// <summary>
        /// Writes each JSON object in token as one row under category; tokens that are not objects
        /// are skipped and do not use up a sort number.
        /// </summary>
        private static void InsertOptions(string category, JToken token)
        {
            // SortNo restarts at 1 on every call, so rows of one category keep the order of the
            // JSON array. Rows from separate calls for the same category share the same numbers,
            // and GetOptions then falls back to Id to order them.
            int sort = 1;
            // Example: an array of three objects followed by a bare number yields three rows with
            // SortNo 1, 2 and 3.
            foreach (var item in token.OfType<JObject>())
            {
                string code = GetString(item, "code", "");
                // Stage entries may carry their key under "stage" instead of "code". A code that
                // is missing, empty or only whitespace is replaced, and if neither key holds text
                // the row is stored with the empty default.
                if (string.IsNullOrWhiteSpace(code))
                {
                    code = GetString(item, "stage", "");
                }

                string name = GetString(item, "name", "");
                // Value stays null unless the object has a "value" or "ratio" key, and a null
                // Value is written as SQL NULL rather than 0.
                double? value = null;
                // "value" takes precedence, so an object with both keys stores value and ignores
                // ratio.
                if (item["value"] != null)
                {
                    value = GetDouble(item, "value", 0);
                }
                else if (item["ratio"] != null)
                {
                    value = GetDouble(item, "ratio", 0);
                }

                // Each object is inserted by its own ExecuteNonQuery call. The compact JSON of the
                // full object goes into JsonData, so fields beyond code, name and value can still
                // be read from GetOptions results.
                SqliteHelper.ExecuteNonQuery(DatabasePath, @"
INSERT INTO SurveyDesignOption (Category, Code, Name, Value, JsonData, SortNo)
VALUES (@Category, @Code, @Name, @Value, @JsonData, @SortNo)",
                    parameters: new SQLiteParameter[]
                    {
                        new SQLiteParameter("@Category", category),
                        new SQLiteParameter("@Code", code),
                        new SQLiteParameter("@Name", name),
                        new SQLiteParameter("@Value", value ?? (object)DBNull.Value),
                        new SQLiteParameter("@JsonData", item.ToString(Formatting.None)),
                        new SQLiteParameter("@SortNo", sort++)
                    });
            }
        }

        /// <summary>
        /// Builds the data a calculation screen needs for one profile. The resolved profile.Code,
        /// not the raw argument, keys the quick buttons and default rows, so both follow whatever
        /// profile GetProfileDefinition returns for profileCode.
        /// </summary>
        private static SurveyDesignStartup GetStartup(string profileCode)
        {
            // Runs before any option query in this method, so every GetOptions call below reads
            // from a database that EnsureDatabase has already processed.
            EnsureDatabase();
            var profile = GetProfileDefinition(profileCode);
            // Each GetOptions call is a separate query. DesignItemType is read here and again
            // inside GetDesignQuickButtons.
            var startup = new SurveyDesignStartup
            {
                Title = profile.Title,
                ProfileCode = profile.Code,
                DefaultStageCode = profile.DefaultStageCode,
                StandardCode = StandardCode,
                StandardName = "《工程勘察设计收费标准》（2002年修订本）",
                Stages = GetOptions("Stage"),
                RoadGrades = GetOptions("RoadGrade"),
                Complexities = GetOptions("Complexity"),
                SurveyItemTypes = GetOptions("SurveyItemType"),
                SurveyQuickButtons = GetSurveyQuickButtons(profile.Code),
                DesignItemTypes = GetOptions("DesignItemType"),
                SurveyAdditionalFactors = GetOptions("SurveyAdditionalFactor"),
                ProfessionalFactors = GetOptions("ProfessionalFactor"),
                DesignComplexityFactors = GetOptions("DesignComplexityFactor"),
                DesignAdditionalFactors = GetOptions("DesignAdditionalFactor"),
                DesignQuickButtons = GetDesignQuickButtons(profile.Code),
                HelpItems = new[]
                {
                    $"本功能依据《工程勘察设计收费标准》（2002年修订本）（计价格〔2002〕10号），当前入口为{profile.Title}。",
                    "设计费按工程设计收费基价、专业系数、复杂程度系数、附加系数和阶段比例计算。",
                    "两阶段设计默认合并初测、定测、初步设计45%和施工图设计55%×1.1。",
                    "可按项目拆分多行，其他费用可用手工金额补充。"
                }
            };

            // Default survey and design rows are set after the initializer and depend on both the
            // profile's default stage code and its code.
            var defaults = GetDefaultParameters(profile.DefaultStageCode, profile.Code);
            startup.DefaultSurveyRows = defaults.SurveyRows;
            startup.DefaultDesignRows = defaults.DesignRows;
            return startup;
        }

        /// <summary>
        /// Returns all options of one category ordered by SortNo, then Id; an unknown category
        /// gives an empty list, not null.
        /// </summary>
        private static List<SurveyDesignOption> GetOptions(string category)
        {
            // Id breaks ties between rows with equal SortNo, which happens when one category is
            // inserted by more than one InsertOptions call.
            var table = SqliteHelper.SelectToSql(DatabasePath,
                "SELECT * FROM SurveyDesignOption WHERE Category = @Category ORDER BY SortNo, Id",
                parameters: new Dictionary<string, object> { { "@Category", category } });

            var list = new List<SurveyDesignOption>();
            foreach (DataRow row in table.Rows)
            {
                // Convert.ToString turns a DBNull column into an empty string. Value becomes null
                // when TryReadDataRowDouble reports that no number could be read, which keeps a
                // NULL stored by InsertOptions distinct from 0.
                list.Add(new SurveyDesignOption
                {
                    Code = Convert.ToString(row["Code"], CultureInfo.InvariantCulture),
                    Name = Convert.ToString(row["Name"], CultureInfo.InvariantCulture),
                    Value = TryReadDataRowDouble(row, "Value", out double value) ? value : (double?)null,
                    JsonData = Convert.ToString(row["JsonData"], CultureInfo.InvariantCulture)
                });
            }
            return list;
        }

        /// <summary>
        /// Chooses which design item types appear as quick buttons for a profile. Group profiles
        /// list several codes, while single-discipline profiles list exactly one.
        /// </summary>
        private static List<SurveyDesignOption> GetDesignQuickButtons(string profileCode)
        {
            string[] codes;
            // The switch compares profileCode exactly and is case-sensitive, unlike the code
            // lookup at the end, which ignores case.
            switch (profileCode)
            {
                case DefaultProfileCode:
                    codes = new[] { "HighwayRoad", "Bridge", "Tunnel", "Interchange", "TrafficEngineering", "Manual" };
                    break;
                case "HighwayRoadDesign":
                    codes = new[] { "HighwayRoad" };
                    break;
                case "HighwayBridgeDesign":
                    codes = new[] { "Bridge" };
                    break;
                case "HighwayTunnelDesign":
                    codes = new[] { "Tunnel" };
                    break;
                case "HighwayInterchangeDesign":
                    codes = new[] { "Interchange" };
                    break;
                case "HighwayTrafficEngineeringDesign":
                    codes = new[] { "TrafficEngineering" };
                    break;
                // Example: "MiningDesign" yields six mining codes, while "CoalMineDesign" yields
                // only "MiningCoalMine".
                case "MiningDesign":
                    codes = new[] { "MiningUnderground", "MiningOpenPit", "MiningBeneficiation", "MiningCoalMine", "MiningCoalOpenPit", "MiningCoalPreparation" };
                    break;
                case "UndergroundMiningDesign":
                    codes = new[] { "MiningUnderground" };
                    break;
                case "OpenPitMiningDesign":
                    codes = new[] { "MiningOpenPit" };
                    break;
                case "BeneficiationDesign":
                    codes = new[] { "MiningBeneficiation" };
                    break;
                case "CoalMineDesign":
                    codes = new[] { "MiningCoalMine" };
                    break;
                case "CoalOpenPitDesign":
                    codes = new[] { "MiningCoalOpenPit" };
                    break;
                case "CoalPreparationDesign":
                    codes = new[] { "MiningCoalPreparation" };
                    break;
                case "ProcessingSmeltingDesign":
                    codes = new[] { "ProcessingMechanical", "ProcessingShipWater", "ProcessingSmeltingHot", "ProcessingNuclear" };
                    break;
                case "MechanicalColdProcessingDesign":
                    codes = new[] { "ProcessingMechanical" };
                    break;
                case "ShipWaterEngineeringDesign":
                    codes = new[] { "ProcessingShipWater" };
                    break;
                case "SmeltingHotProcessingDesign":
                    codes = new[] { "ProcessingSmeltingHot" };
                    break;
                case "NuclearProcessingDesign":
                    codes = new[] { "ProcessingNuclear" };
                    break;
                case "PetrochemicalDesign":
                    codes = new[] { "PetrochemicalGeneral", "PetrochemicalNuclearChemical" };
                    break;
                case "PetrochemicalGeneralDesign":
                    codes = new[] { "PetrochemicalGeneral" };
                    break;
                case "NuclearChemicalDesign":
                    codes = new[] { "PetrochemicalNuclearChemical" };
                    break;
                case "WaterPowerDesign":
                    codes = new[] { "WaterPowerHydropowerReservoir", "WaterPowerWindOther", "WaterPowerThermal", "WaterPowerNuclearConventional", "WaterPowerNuclear" };
                    break;
                case "HydropowerReservoirDesign":
                    codes = new[] { "WaterPowerHydropowerReservoir" };
                    break;
                case "WindOtherWaterDesign":
                    codes = new[] { "WaterPowerWindOther" };
                    break;
                case "ThermalPowerDesign":
                    codes = new[] { "WaterPowerThermal" };
                    break;
                // Covers both nuclear item codes, each of which also has its own single-code
                // profile below.
                case "NuclearPowerDesign":
                    codes = new[] { "WaterPowerNuclearConventional", "WaterPowerNuclear" };
                    break;
                case "NuclearConventionalIslandDesign":
                    codes = new[] { "WaterPowerNuclearConventional" };
                    break;
                case "NuclearEnergyDesign":
                    codes = new[] { "WaterPowerNuclear" };
                    break;
                case "GeotechnicalDesign":
                    codes = new[] { "GeotechnicalDesign" };
                    break;
                case "TransportationDesign":
                    codes = new[] { "TransportHighwayRoad", "TransportBridgeTunnel", "TransportAirportField", "TransportAirTrafficLight", "TransportCableway", "RailwaySingleNonElectricLine", "RailwaySingleElectrification", "RailwayCommunicationSignal", "RailwayHubBridgeTunnelRate" };
                    break;
                case "HighwayUrbanRoadDesign":
                    codes = new[] { "TransportHighwayRoad" };
                    break;
                // Pairs a transport item with the manual-entry item, as the default branch does.
                case "WaterTransportDesign":
                    codes = new[] { "TransportBridgeTunnel", "Manual" };
                    break;
                case "CivilAirportDesign":
                    codes = new[] { "TransportAirportField", "TransportAirTrafficLight" };
                    break;
                case "AirportFieldDesign":
                    codes = new[] { "TransportAirportField" };
                    break;
                case "AirportAirTrafficLightDesign":
                    codes = new[] { "TransportAirTrafficLight" };
                    break;
                case "CablewayDesign":
                    codes = new[] { "TransportCableway" };
                    break;
                case "RailwayDesign":
                    codes = new[] { "RailwaySingleNonElectricLine", "RailwaySingleElectrification", "RailwayCommunicationSignal", "RailwayHubBridgeTunnelRate" };
                    break;
                case "RailwayNonElectricLineDesign":
                    codes = new[] { "RailwaySingleNonElectricLine" };
                    break;
                case "RailwayElectrificationDesign":
                    codes = new[] { "RailwaySingleElectrification" };
                    break;
                case "RailwayCommunicationSignalDesign":
                    codes = new[] { "RailwayCommunicationSignal" };
                    break;
                case "RailwayHubBridgeTunnelDesign":
                    codes = new[] { "RailwayHubBridgeTunnelRate" };
                    break;
                case "BuildingMunicipalDesign":
                    codes = new[] { "BuildingCivil", "BuildingCivilDefense", "BuildingMunicipalUtility", "BuildingLandscape", "BuildingTelecom", "BuildingBroadcast", "BuildingPostalTechnology" };
                    break;
                case "BuildingCivilDesign":
                    codes = new[] { "BuildingCivil" };
                    break;
                case "CivilDefenseDesign":
                    codes = new[] { "BuildingCivilDefense" };
                    break;
                case "MunicipalUtilityDesign":
                    codes = new[] { "BuildingMunicipalUtility" };
                    break;
                case "LandscapeDesign":
                    codes = new[] { "BuildingLandscape" };
                    break;
                case "BuildingTelecomDesign":
                    codes = new[] { "BuildingTelecom" };
                    break;
                case "BroadcastTechnologyDesign":
                    codes = new[] { "BuildingBroadcast" };
                    break;
                case "PostalTechnologyDesign":
                    codes = new[] { "BuildingPostalTechnology" };
                    break;
                case "AgricultureForestryDesign":
                    codes = new[] { "AgricultureDevelopment", "AgricultureEcology", "ForestrySeedFirePest", "ForestryAfforestation", "ForestryParkReserve", "ForestryTransportStorage" };
                    break;
                case "AgricultureDevelopmentDesign":
                    codes = new[] { "AgricultureDevelopment" };
                    break;
                case "AgricultureEcologyDesign":
                    codes = new[] { "AgricultureEcology" };
                    break;
                case "ForestrySeedFirePestDesign":
                    codes = new[] { "ForestrySeedFirePest" };
                    break;
                case "ForestryAfforestationDesign":
                    codes = new[] { "ForestryAfforestation" };
                    break;
                case "ForestryParkReserveDesign":
                    codes = new[] { "ForestryParkReserve" };
                    break;
                case "ForestryTransportStorageDesign":
                    codes = new[] { "ForestryTransportStorage" };
                    break;
                // Any profile code not listed, including null, falls back to the general design
                // item plus manual entry.
                default:
                    codes = new[] { "GeneralDesign", "Manual" };
                    break;
            }

            // Buttons are resolved against the stored DesignItemType rows on every call, so they
            // carry the same Name, Value and JsonData as the full option list.
            var options = GetOptions("DesignItemType");
            // The result follows the order of the codes array, not SortNo. A code with no matching
            // stored row is dropped silently, so the list can be shorter than codes or empty. If
            // several stored rows share a code, the first in SortNo order is used.
            return codes.Select(code => options.FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)))
                .Where(item => item != null)
                .ToList();
        }
    }
}
