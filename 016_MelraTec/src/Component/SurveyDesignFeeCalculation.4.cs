/*
 * Picks the quick-button options for a profile. A string switch maps the profile code to an
 * ordered array of option codes. Each code is then resolved against the options that GetOptions
 * returns for "SurveyItemType" and "RoadGrade". Broad profiles list a sample of codes taken from
 * the narrower profiles, plus a trailing "Manual" entry. Most single-subtype profiles return
 * exactly one code and no "Manual", and unknown profiles fall back to "Manual" alone. The result
 * keeps array order and silently drops codes that no option matches, so it can be shorter than the
 * array or even empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelraTec.Component
{
    public static partial class SurveyDesignFeeCalculation
    {
        /// <summary>
        /// Returns a new list on every call, built from option data fetched from GetOptions during
        /// that call; nothing is cached between calls. The profile code only decides which codes
        /// are looked up. The option objects, and whether a code has one at all, come entirely from
        /// GetOptions.
        /// </summary>
        private static List<SurveyDesignOption> GetSurveyQuickButtons(string profileCode)
        {
            // Every branch assigns this, including default, so it is definitely assigned when the
            // lookup below runs. A new case that forgot to set it would fail to compile.
            string[] surveyCodes;
            // A C# string switch compares ordinally and case-sensitively. A profile code that
            // differs from a label only in letter case therefore reaches default and yields only
            // Manual, even though the option lookup further down ignores case. A null profileCode
            // matches no label and also lands in default.
            switch (profileCode)
            {
                // DefaultProfileCode must be a compile-time constant to serve as a case label, and
                // its value must not equal any of the literal labels below, or the switch will not
                // compile. Apart from Manual, its list is the only one here whose codes carry no
                // family prefix such as General, Power, Ocean or Comm.
                case DefaultProfileCode:
                    // Eight codes with Manual last. Both option categories are searched, so any of
                    // these codes can resolve from either SurveyItemType or RoadGrade.
                    surveyCodes = new[] { "Route", "Expressway", "FirstClass", "SecondThirdClass", "Bridge", "Tunnel", "Interchange", "Manual" };
                    break;
                // Example: RailwaySurvey gives the array RailwayLine, Manual. If both codes have
                // options, the method returns those two options in that order. If RailwayLine has
                // none, the result is just the Manual option.
                case "RailwaySurvey":
                    surveyCodes = new[] { "RailwayLine", "Manual" };
                    break;
                case "LongPipelineSurvey":
                    surveyCodes = new[] { "LongPipeline", "Manual" };
                    break;
                // Communication family: the broad profile lists all five communication subtype
                // codes plus Manual. Each of the five subtype profiles that follow returns only
                // its own code.
                case "CommunicationSurvey":
                    surveyCodes = new[] { "CommDuct", "CommBuriedCable", "CommUrbanCable", "CommUnderwaterCable", "CommSubmarineCable", "Manual" };
                    break;
                // Single-code profiles carry no Manual entry. When their one code is missing from
                // the options, the method returns an empty list instead of falling back to Manual.
                case "CommunicationDuctSurvey":
                    surveyCodes = new[] { "CommDuct" };
                    break;
                case "CommunicationBuriedCableSurvey":
                    surveyCodes = new[] { "CommBuriedCable" };
                    break;
                case "CommunicationUrbanCableSurvey":
                    surveyCodes = new[] { "CommUrbanCable" };
                    break;
                case "CommunicationUnderwaterCableSurvey":
                    surveyCodes = new[] { "CommUnderwaterCable" };
                    break;
                case "CommunicationSubmarineCableSurvey":
                    surveyCodes = new[] { "CommSubmarineCable" };
                    break;
                // PowerSurvey takes a sample from the three power sub-profiles below: two
                // transmission codes, one thermal code and two substation codes. It is not their
                // union, so PowerTransmission330 and PowerTransmission110, for example, are
                // reachable only through PowerTransmissionSurvey.
                case "PowerSurvey":
                    surveyCodes = new[] { "PowerTransmission500", "PowerTransmission220", "PowerThermal300", "PowerSubstation220", "PowerSubstation35", "Manual" };
                    break;
                // Adds the 330 and 110 codes to the two transmission codes already in PowerSurvey,
                // with the four ordered by descending number.
                case "PowerTransmissionSurvey":
                    surveyCodes = new[] { "PowerTransmission500", "PowerTransmission330", "PowerTransmission220", "PowerTransmission110", "Manual" };
                    break;
                case "PowerThermalSurvey":
                    // Codes run from the largest number in their names down to the smallest. The
                    // lookup preserves array order, so this is also the order of the returned
                    // list.
                    surveyCodes = new[] { "PowerThermalAbove1000", "PowerThermal1000", "PowerThermal800", "PowerThermal600", "PowerThermal300", "PowerThermal200", "PowerThermal100", "Manual" };
                    break;
                case "PowerSubstationSurvey":
                    // Substation codes also descend by number. PowerSubstation220 and
                    // PowerSubstation35 are the two that PowerSurvey repeats.
                    surveyCodes = new[] { "PowerSubstation500", "PowerSubstation330", "PowerSubstation220", "PowerSubstation110", "PowerSubstation35", "Manual" };
                    break;
                // OceanSurvey takes one code from seven of the nine ocean sub-profiles below. The
                // subbottom and mud/geomagnetic profiles contribute none, so their codes are
                // reachable only through their own profiles.
                case "OceanSurvey":
                    surveyCodes = new[] { "OceanSideScan20", "OceanBottomSurfaceSample50", "OceanGeoDrill20D50", "OceanShoreTideMonth", "OceanOffshoreWaveMonth", "OceanCurrentThreeItemsIII", "OceanWaterChemistry", "Manual" };
                    break;
                case "OceanSideScanSurvey":
                    // The three side-scan codes differ only in the number at the end, ascending
                    // here. The 20 variant is the one shared with OceanSurvey.
                    surveyCodes = new[] { "OceanSideScan20", "OceanSideScan50", "OceanSideScan100", "Manual" };
                    break;
                case "OceanBottomSampleSurvey":
                    surveyCodes = new[] { "OceanBottomSurfaceSample50", "OceanBottomColumnSample50", "Manual" };
                    break;
                case "OceanGeoDrillSurvey":
                    surveyCodes = new[] { "OceanGeoDrill20D50", "OceanGeoDrillDeepD50", "Manual" };
                    break;
                case "OceanSubbottomSurvey":
                    surveyCodes = new[] { "OceanSubbottomShallow", "OceanSubbottomSingle", "Manual" };
                    break;
                case "OceanShoreObservationSurvey":
                    // The shore and offshore observation profiles both list tide, meteorology and
                    // wave codes. Their fourth entry differs: ThreeItems for shore, Current for
                    // offshore.
                    surveyCodes = new[] { "OceanShoreTideMonth", "OceanShoreMeteorologyMonth", "OceanShoreWaveMonth", "OceanShoreThreeItemsMonth", "Manual" };
                    break;
                case "OceanOffshoreObservationSurvey":
                    surveyCodes = new[] { "OceanOffshoreTideMonth", "OceanOffshoreMeteorologyMonth", "OceanOffshoreWaveMonth", "OceanOffshoreCurrentMonth", "Manual" };
                    break;
                case "OceanCurrentSurvey":
                    surveyCodes = new[] { "OceanCurrentFlowIII", "OceanCurrentTempSaltIII", "OceanCurrentSedimentIII", "OceanCurrentThreeItemsIII", "Manual" };
                    break;
                case "OceanWaterChemistrySurvey":
                    surveyCodes = new[] { "OceanWaterChemistry", "Manual" };
                    break;
                case "OceanMudGeomagneticSurvey":
                    surveyCodes = new[] { "OceanMudTemperature", "OceanGeomagnetic", "Manual" };
                    break;
                // Coal follows the communication pattern. The broad profile lists the four coal
                // codes with Manual, and each Coal...Survey profile below returns just its own
                // code with no Manual.
                case "CoalSurvey":
                    surveyCodes = new[] { "CoalGeneral12", "CoalGeneral15", "CoalGeneral18", "CoalComplex20", "Manual" };
                    break;
                case "CoalGeneral12Survey":
                    surveyCodes = new[] { "CoalGeneral12" };
                    break;
                case "CoalGeneral15Survey":
                    surveyCodes = new[] { "CoalGeneral15" };
                    break;
                case "CoalGeneral18Survey":
                    surveyCodes = new[] { "CoalGeneral18" };
                    break;
                case "CoalComplex20Survey":
                    surveyCodes = new[] { "CoalComplex20" };
                    break;
                case "WaterConservancySurvey":
                    surveyCodes = new[] { "WaterConservancyBase", "Manual" };
                    break;
                // GeneralSurvey mixes codes from several General families: mapping day,
                // topographic map, hydrology, meteorology, geophysics, geotechnics and
                // hydrogeology drilling. Each code is looked up on its own, so the same option
                // also appears under the narrower profiles that list it.
                case "GeneralSurvey":
                    surveyCodes = new[] { "GeneralSurveyMappingDay", "GeneralTopoMap500", "GeneralHydroRiverFlood", "GeneralMeteorologyCommon", "GeneralGeophysicalSeismicKnock", "GeneralGeotechBoreholeD100", "GeneralHydroGeoDrillingBase", "Manual" };
                    break;
                // GeneralSurveyMappingDay also appears in GeneralSurvey and EngineeringSurvey. It
                // resolves to the same option each time because the lookup uses the code alone.
                case "SurveyWorkDay":
                    surveyCodes = new[] { "GeneralSurveyMappingDay", "GeneralGeotechnicalRigDay", "GeneralHydrogeologyRigDay", "GeneralFieldPhotographyDay", "GeneralFixedPointSurveyDay", "Manual" };
                    break;
                case "EngineeringSurvey":
                    surveyCodes = new[] { "GeneralSurveyMappingDay", "GeneralControlGpsE", "GeneralTopoMap500", "GeneralTopoMap5000", "GeneralRiverSection2000", "GeneralUndergroundCable", "GeneralAerialCableSurvey", "Manual" };
                    break;
                // Has 19 entries: five triangulation, five traverse, five leveling and three GPS
                // codes, then Manual. The result follows the array exactly, so First comes after
                // Fourth in the triangulation and traverse groups. Nothing sorts the list, so
                // reordering this array reorders the result.
                case "EngineeringControlSurvey":
                    surveyCodes = new[] { "GeneralControlTriangulationSecond", "GeneralControlTriangulationThird", "GeneralControlTriangulationFourth", "GeneralControlTriangulationFirst", "GeneralControlTriangulationSecondClass", "GeneralControlTraverseSecond", "GeneralControlTraverseFourth", "GeneralControlTraverseFirst", "GeneralControlTraverseSecondClass", "GeneralControlTraverseRoot", "GeneralControlLevelingSecond", "GeneralControlLevelingThird", "GeneralControlLevelingFourth", "GeneralControlLevelingFifth", "GeneralControlLevelingRoot", "GeneralControlGpsC", "GeneralControlGpsD", "GeneralControlGpsE", "Manual" };
                    break;
                case "EngineeringTopoSurvey":
                    // Sixteen entries: six map scales, five digitize scales, then the four
                    // scale-change codes. Those four also make up EngineeringTopoScaleSurvey
                    // below, so both profiles return the same four options.
                    surveyCodes = new[] { "GeneralTopoMap200", "GeneralTopoMap500", "GeneralTopoMap1000", "GeneralTopoMap2000", "GeneralTopoMap5000", "GeneralTopoMap10000", "GeneralTopoDigitize500", "GeneralTopoDigitize1000", "GeneralTopoDigitize2000", "GeneralTopoDigitize5000", "GeneralTopoDigitize10000", "GeneralTopoScaleReduceHalf", "GeneralTopoScaleReduceTwoFifths", "GeneralTopoScaleEnlargeHalf", "GeneralTopoScaleEnlargeTwoFifths", "Manual" };
                    break;
                case "EngineeringTopoScaleSurvey":
                    surveyCodes = new[] { "GeneralTopoScaleReduceHalf", "GeneralTopoScaleReduceTwoFifths", "GeneralTopoScaleEnlargeHalf", "GeneralTopoScaleEnlargeTwoFifths", "Manual" };
                    break;
                case "EngineeringWaterSurvey":
                    surveyCodes = new[] { "GeneralWaterMap200", "GeneralWaterMap500", "GeneralWaterMap1000", "GeneralWaterMap2000", "GeneralWaterMap5000", "GeneralWaterMap10000", "Manual" };
                    break;
                case "EngineeringSectionSurvey":
                    // Two parallel series at the same five numbered scales, plain sections first
                    // and then river sections. GeneralRiverSection2000 is the only section code
                    // that EngineeringSurvey repeats.
                    surveyCodes = new[] { "GeneralSection200", "GeneralSection500", "GeneralSection1000", "GeneralSection2000", "GeneralSection5000", "GeneralRiverSection200", "GeneralRiverSection500", "GeneralRiverSection1000", "GeneralRiverSection2000", "GeneralRiverSection5000", "Manual" };
                    break;
                case "EngineeringPipelineSurvey":
                    surveyCodes = new[] { "GeneralUndergroundCable", "GeneralIndustrialPipeline", "GeneralWaterHeatingPipeline", "Manual" };
                    break;
                case "EngineeringAerialCableSurvey":
                    surveyCodes = new[] { "GeneralAerialCableSurvey", "Manual" };
                    break;
                case "EngineeringCaveSurvey":
                    surveyCodes = new[] { "GeneralCaveSurvey", "Manual" };
                    break;
                // The broad geotechnical profile takes one code each from mapping, drilling,
                // sampling, detection and monitoring. The detection and monitoring codes also
                // appear under GeotechnicalDetectionSurvey and GeotechnicalMonitoringSurvey.
                case "GeotechnicalSurvey":
                    surveyCodes = new[] { "GeneralGeotechMapping200", "GeneralGeotechBoreholeD100", "GeneralGeotechSampleThinHydraulicOver30", "GeneralGeotechDetectVerticalStatic20000", "GeneralGeotechMonitorBaselineHorizontalFirstSingleComplex", "Manual" };
                    break;
                case "GeotechnicalMappingSurvey":
                    // Mapping codes at eight ascending scales. Only the 200 variant also appears
                    // in GeotechnicalSurvey.
                    surveyCodes = new[] { "GeneralGeotechMapping200", "GeneralGeotechMapping500", "GeneralGeotechMapping1000", "GeneralGeotechMapping2000", "GeneralGeotechMapping5000", "GeneralGeotechMapping10000", "GeneralGeotechMapping25000", "GeneralGeotechMapping50000", "Manual" };
                    break;
                case "GeotechnicalDrillingSurvey":
                    // Borehole depth codes in ascending order. D100 is the one shared with
                    // GeotechnicalSurvey and GeneralSurvey.
                    surveyCodes = new[] { "GeneralGeotechBoreholeD10", "GeneralGeotechBoreholeD20", "GeneralGeotechBoreholeD30", "GeneralGeotechBoreholeD40", "GeneralGeotechBoreholeD50", "GeneralGeotechBoreholeD60", "GeneralGeotechBoreholeD80", "GeneralGeotechBoreholeD100", "Manual" };
                    break;
                case "GeotechnicalPitAditSurvey":
                    surveyCodes = new[] { "GeneralGeotechShaftD2", "GeneralGeotechShaftD5", "GeneralGeotechShaftD10", "GeneralGeotechShaftD20", "GeneralGeotechTrenchD2", "GeneralGeotechTrenchOver2", "GeneralGeotechAditL50", "GeneralGeotechAditL100", "GeneralGeotechAditL150", "GeneralGeotechAditL200", "GeneralGeotechAditL250", "GeneralGeotechAditL300", "Manual" };
                    break;
                case "GeotechnicalSamplingSurvey":
                    // Has 23 entries. Nine sampler types each come as a D30/Over30 pair, followed
                    // by four codes with no depth split, then Manual.
                    surveyCodes = new[] { "GeneralGeotechSampleThickHammerD30", "GeneralGeotechSampleThickHammerOver30", "GeneralGeotechSampleThickStaticD30", "GeneralGeotechSampleThickStaticOver30", "GeneralGeotechSampleThinOpenD30", "GeneralGeotechSampleThinOpenOver30", "GeneralGeotechSampleThinHydraulicD30", "GeneralGeotechSampleThinHydraulicOver30", "GeneralGeotechSampleThinFixedD30", "GeneralGeotechSampleThinFixedOver30", "GeneralGeotechSampleBundleD30", "GeneralGeotechSampleBundleOver30", "GeneralGeotechSampleLoessD30", "GeneralGeotechSampleLoessOver30", "GeneralGeotechSampleTripleTubeD30", "GeneralGeotechSampleTripleTubeOver30", "GeneralGeotechSampleShaftSoilD30", "GeneralGeotechSampleShaftSoilOver30", "GeneralGeotechSampleDisturbedSoil", "GeneralGeotechSampleRockCore", "GeneralGeotechSampleRockManual", "GeneralGeotechSampleWater", "Manual" };
                    break;
                case "GeotechnicalPenetrationSurvey":
                    // Has 24 entries. They are grouped by test type: three SPT, one light DPT,
                    // five heavy DPT, seven CPT and seven dilatometer codes, each group ascending
                    // by depth suffix.
                    surveyCodes = new[] { "GeneralGeotechSptD20", "GeneralGeotechSptD50", "GeneralGeotechSptOver50", "GeneralGeotechDptLightD10", "GeneralGeotechDptHeavyD10", "GeneralGeotechDptHeavyD20", "GeneralGeotechDptHeavyD30", "GeneralGeotechDptHeavyD40", "GeneralGeotechDptHeavyD50", "GeneralGeotechCptSingleD10", "GeneralGeotechCptSingleD20", "GeneralGeotechCptSingleD30", "GeneralGeotechCptSingleD40", "GeneralGeotechCptSingleD50", "GeneralGeotechCptSingleD60", "GeneralGeotechCptSingleD80", "GeneralGeotechDilatometerD10", "GeneralGeotechDilatometerD20", "GeneralGeotechDilatometerD30", "GeneralGeotechDilatometerD40", "GeneralGeotechDilatometerD50", "GeneralGeotechDilatometerD60", "GeneralGeotechDilatometerD80", "Manual" };
                    break;
                case "GeotechnicalInSituSurvey":
                    surveyCodes = new[] { "GeneralGeotechVaneShearD10", "GeneralGeotechVaneShearD20", "GeneralGeotechVaneShearD30", "GeneralGeotechVaneShearOver30", "GeneralGeotechPressuremeterPreD10Low", "GeneralGeotechPressuremeterPreD10High", "GeneralGeotechPressuremeterPreD20Low", "GeneralGeotechPressuremeterPreD20High", "GeneralGeotechPressuremeterPreOver20Low", "GeneralGeotechPressuremeterPreOver20High", "GeneralGeotechPressuremeterSelfD10Low", "GeneralGeotechPressuremeterSelfD10High", "GeneralGeotechPressuremeterSelfD20Low", "GeneralGeotechPressuremeterSelfD20High", "GeneralGeotechPressuremeterSelfOver20Low", "GeneralGeotechPressuremeterSelfOver20High", "GeneralGeotechPressuremeterSpiralLow", "GeneralGeotechPressuremeterSpiralHigh", "Manual" };
                    break;
                case "GeotechnicalLoadInjectionSurvey":
                    surveyCodes = new[] { "GeneralGeotechLoadPlate100AboveWater", "GeneralGeotechLoadPlate100BelowWater", "GeneralGeotechLoadPlate200AboveWater", "GeneralGeotechLoadPlate200BelowWater", "GeneralGeotechLoadPlate300AboveWater", "GeneralGeotechLoadPlate300BelowWater", "GeneralGeotechLoadPlate400AboveWater", "GeneralGeotechLoadPlate400BelowWater", "GeneralGeotechLoadPlate500AboveWater", "GeneralGeotechLoadPlate500BelowWater", "GeneralGeotechPressureWaterD20", "GeneralGeotechPressureWaterOver20", "GeneralGeotechInjectionBorehole", "GeneralGeotechInjectionShaft", "Manual" };
                    break;
                case "GeotechnicalRockInSituSurvey":
                    // At 28 entries this is the longest array in the switch. Twelve soil
                    // direct-shear codes cover three numbered variants, each with Low/High and
                    // Above/Below water. They are followed by six rock deformation codes, six
                    // soft/hard rock strength codes, three in-situ stress codes and Manual.
                    surveyCodes = new[] { "GeneralGeotechSoilDirectShear010LowAboveWater", "GeneralGeotechSoilDirectShear010LowBelowWater", "GeneralGeotechSoilDirectShear010HighAboveWater", "GeneralGeotechSoilDirectShear010HighBelowWater", "GeneralGeotechSoilDirectShear025LowAboveWater", "GeneralGeotechSoilDirectShear025LowBelowWater", "GeneralGeotechSoilDirectShear025HighAboveWater", "GeneralGeotechSoilDirectShear025HighBelowWater", "GeneralGeotechSoilDirectShear050LowAboveWater", "GeneralGeotechSoilDirectShear050LowBelowWater", "GeneralGeotechSoilDirectShear050HighAboveWater", "GeneralGeotechSoilDirectShear050HighBelowWater", "GeneralGeotechRockDeformationPlateSoft500", "GeneralGeotechRockDeformationPlateHard500", "GeneralGeotechRockDeformationPlateSoft1000", "GeneralGeotechRockDeformationPlateHard1000", "GeneralGeotechRockDeformationBoreholeSoft", "GeneralGeotechRockDeformationBoreholeHard", "GeneralGeotechRockStrengthStructureSoft", "GeneralGeotechRockStrengthStructureHard", "GeneralGeotechRockStrengthDirectSoft", "GeneralGeotechRockStrengthDirectHard", "GeneralGeotechRockStrengthConcreteSoft", "GeneralGeotechRockStrengthConcreteHard", "GeneralGeotechInSituStressTriaxial", "GeneralGeotechInSituStressBoreholeDeformation", "GeneralGeotechInSituStressWallStrain", "Manual" };
                    break;
                // A mixed profile whose six codes all also appear in GeotechnicalDetectionSurvey
                // or GeotechnicalMonitoringSurvey. Each of them resolves to the same option as it
                // does there.
                case "GeotechnicalTestingMonitoringSurvey":
                    surveyCodes = new[] { "GeneralGeotechDetectVerticalStatic500", "GeneralGeotechDetectLowStrain", "GeneralGeotechDetectConcreteRebound", "GeneralGeotechMonitorBaselineHorizontalFirstSingleSimple", "GeneralGeotechMonitorCrack", "GeneralGeotechMonitorStressStrainSensors4", "Manual" };
                    break;
                case "GeotechnicalDetectionSurvey":
                    // Has 26 entries covering vertical static, horizontal static, low strain, high
                    // strain, pile hole and concrete codes. Three of them overlap with
                    // GeotechnicalTestingMonitoringSurvey.
                    surveyCodes = new[] { "GeneralGeotechDetectVerticalStatic500", "GeneralGeotechDetectVerticalStatic1000", "GeneralGeotechDetectVerticalStatic3000", "GeneralGeotechDetectVerticalStatic5000", "GeneralGeotechDetectVerticalStatic10000", "GeneralGeotechDetectVerticalStatic15000", "GeneralGeotechDetectVerticalStatic20000", "GeneralGeotechDetectHorizontalStaticD500", "GeneralGeotechDetectHorizontalStaticD800", "GeneralGeotechDetectHorizontalStaticD1000", "GeneralGeotechDetectHorizontalStaticDOver1000", "GeneralGeotechDetectLowStrain", "GeneralGeotechDetectHighStrain1000", "GeneralGeotechDetectHighStrain3000", "GeneralGeotechDetectHighStrain5000", "GeneralGeotechDetectHighStrain10000", "GeneralGeotechDetectPileHoleD30", "GeneralGeotechDetectPileHoleD40", "GeneralGeotechDetectPileHoleD50", "GeneralGeotechDetectPileHoleD60", "GeneralGeotechDetectPileHoleOver60", "GeneralGeotechDetectConcreteRebound", "GeneralGeotechDetectConcreteUltrasonicRebound", "GeneralGeotechDetectConcreteUltrasonicDefect", "GeneralGeotechDetectConcretePipeUltrasonicD30", "Manual" };
                    break;
                case "GeotechnicalMonitoringSurvey":
                    // Has 16 entries. Crack, stress-strain and the simple horizontal baseline
                    // codes overlap with GeotechnicalTestingMonitoringSurvey, and the complex
                    // horizontal baseline code overlaps with GeotechnicalSurvey.
                    surveyCodes = new[] { "GeneralGeotechMonitorBaselineHorizontalFirstSingleSimple", "GeneralGeotechMonitorBaselineHorizontalFirstSingleComplex", "GeneralGeotechMonitorBaselineVerticalFirstSingleSimple", "GeneralGeotechMonitorBaselineVerticalFirstSingleComplex", "GeneralGeotechMonitorDeformationHorizontalFirstSingle", "GeneralGeotechMonitorDeformationHorizontalFirstDouble", "GeneralGeotechMonitorReboundSettlementD20Simple", "GeneralGeotechMonitorReboundSettlementD20Complex", "GeneralGeotechMonitorBuildingTiltH30Simple", "GeneralGeotechMonitorBuildingTiltH30Complex", "GeneralGeotechMonitorCrack", "GeneralGeotechMonitorDeepLateralD20Single", "GeneralGeotechMonitorDeepLateralD20Double", "GeneralGeotechMonitorStressStrainSensors4", "GeneralGeotechMonitorPoreWaterPressureSensors6", "Manual" };
                    break;
                // Takes codes from the mapping, simulation, drilling and well-treatment profiles.
                // The remote-survey, remote-interpretation and field-test profiles contribute
                // nothing here.
                case "HydrogeologySurvey":
                    surveyCodes = new[] { "GeneralHydroGeoMapping5000", "GeneralHydroGeo3DFlowQualityModel", "GeneralHydroGeoDrillingBase", "GeneralHydroGeoAcidWashingD2000", "GeneralHydroGeoOldWellBackfillOver100", "Manual" };
                    break;
                case "HydrogeologyMappingSurvey":
                    surveyCodes = new[] { "GeneralHydroGeoMapping5000", "GeneralHydroGeoMapping10000", "GeneralHydroGeoMapping25000", "GeneralHydroGeoMapping50000", "Manual" };
                    break;
                // The label HydrogeologySurveyRemoteSurvey must be matched exactly as written,
                // because the switch compares case-sensitively.
                case "HydrogeologySurveyRemoteSurvey":
                    surveyCodes = new[] { "GeneralHydroGeoSurveyRemote5000", "GeneralHydroGeoSurveyRemote10000", "GeneralHydroGeoSurveyRemote25000", "GeneralHydroGeoSurveyRemote50000", "Manual" };
                    break;
                case "HydrogeologySimulationSurvey":
                    surveyCodes = new[] { "GeneralHydroGeoElectricNetworkSimulation", "GeneralHydroGeo2DFlowQuantityModel", "GeneralHydroGeo2DFlowQualityModel", "GeneralHydroGeo3DFlowQuantityModel", "GeneralHydroGeo3DFlowQualityModel", "GeneralHydroGeoResourceManagementModel", "Manual" };
                    break;
                case "HydrogeologyRemoteInterpretationSurvey":
                    surveyCodes = new[] { "GeneralHydroGeoRemoteInterpretation5000", "GeneralHydroGeoRemoteInterpretation10000", "GeneralHydroGeoRemoteInterpretation25000", "GeneralHydroGeoRemoteInterpretation50000", "GeneralHydroGeoRemoteInterpretation100000", "GeneralHydroGeoRemoteInterpretation250000", "GeneralHydroGeoRemoteInterpretation500000", "Manual" };
                    break;
                case "HydrogeologyDrillingSurvey":
                    // Two-entry profiles such as this one keep Manual, unlike the single-code
                    // profiles. If the one real code is unresolved, the Manual option is still
                    // returned.
                    surveyCodes = new[] { "GeneralHydroGeoDrillingBase", "Manual" };
                    break;
                case "HydrogeologyFieldTestSurvey":
                    surveyCodes = new[] { "GeneralHydroGeoPumpingTest", "GeneralHydroGeoIsotopeSingleWell", "GeneralHydroGeoIsotopeMultiWell", "GeneralHydroGeoDispersionSingleWell", "GeneralHydroGeoDispersionMultiWell", "GeneralHydroGeoInfiltrationTest", "GeneralHydroGeoFlowVelocity", "GeneralHydroGeoConnectionTest", "GeneralHydroGeoObservationHole", "GeneralHydroGeoDynamicObservationL5", "GeneralHydroGeoDynamicObservationL10", "GeneralHydroGeoDynamicObservationOver10", "Manual" };
                    break;
                case "HydrogeologyWellTreatmentSurvey":
                    // Has 22 entries grouped by treatment method, each group ordered by its size
                    // or depth suffix. AcidWashingD2000 and OldWellBackfillOver100 are the two
                    // codes that reappear in HydrogeologySurvey.
                    surveyCodes = new[] { "GeneralHydroGeoMechanicalWellWashing", "GeneralHydroGeoCarbonDioxideWashingD300", "GeneralHydroGeoCarbonDioxideWashingOver300", "GeneralHydroGeoWireBrushWashingD100", "GeneralHydroGeoWireBrushWashingD200", "GeneralHydroGeoWireBrushWashingOver200", "GeneralHydroGeoWellCementingD200", "GeneralHydroGeoWellCementingD1000", "GeneralHydroGeoWellCementingD1500", "GeneralHydroGeoWellCementingOver1500", "GeneralHydroGeoAcidWashingD300", "GeneralHydroGeoAcidWashingD1000", "GeneralHydroGeoAcidWashingD2000", "GeneralHydroGeoAcidWashingDOver2000", "GeneralHydroGeoOldWellDesilting", "GeneralHydroGeoOldWellFilterRepair", "GeneralHydroGeoOldWellPumpReplacement", "GeneralHydroGeoOldWellPipeRepair", "GeneralHydroGeoOldWellBackfillD50", "GeneralHydroGeoOldWellBackfillD100", "GeneralHydroGeoOldWellBackfillOver100", "Manual" };
                    break;
                case "EngineeringHydrologySurvey":
                    // Lists the river, reservoir and estuary flood codes from the sub-profiles
                    // below. EstuaryWaterSource, EstuaryShoreEvolution and EstuaryDesignWave are
                    // left out, so they are reachable only through their own sub-profiles.
                    surveyCodes = new[] { "GeneralHydroRiverFlood", "GeneralHydroSmallCatchmentFlood", "GeneralHydroReservoirLakeFlood", "GeneralHydroPlainFloodDrainage", "GeneralHydroConstructionFlood", "GeneralHydroDamBreakFlood", "GeneralHydroEstuaryFlood", "GeneralHydroRiverWaterSource", "GeneralHydroReservoirWaterSource", "GeneralHydroRiverbedEvolution", "GeneralHydroNaturalScour", "GeneralHydroDesignWave", "GeneralHydroWaterTempIceSediment", "GeneralHydroWaveRose", "Manual" };
                    break;
                case "EngineeringHydrologyFloodSurvey":
                    surveyCodes = new[] { "GeneralHydroRiverFlood", "GeneralHydroSmallCatchmentFlood", "GeneralHydroReservoirLakeFlood", "GeneralHydroPlainFloodDrainage", "GeneralHydroConstructionFlood", "GeneralHydroDamBreakFlood", "GeneralHydroEstuaryFlood", "Manual" };
                    break;
                case "EngineeringHydrologyWaterSourceSurvey":
                    surveyCodes = new[] { "GeneralHydroRiverWaterSource", "GeneralHydroEstuaryWaterSource", "GeneralHydroReservoirWaterSource", "Manual" };
                    break;
                case "EngineeringHydrologyRiverbedScourSurvey":
                    surveyCodes = new[] { "GeneralHydroRiverbedEvolution", "GeneralHydroEstuaryShoreEvolution", "GeneralHydroNaturalScour", "Manual" };
                    break;
                case "EngineeringHydrologyWaveSurvey":
                    surveyCodes = new[] { "GeneralHydroDesignWave", "GeneralHydroEstuaryDesignWave", "GeneralHydroWaveRose", "Manual" };
                    break;
                case "EngineeringHydrologyWaterTempIceSedimentSurvey":
                    surveyCodes = new[] { "GeneralHydroWaterTempIceSediment", "Manual" };
                    break;
                case "EngineeringMeteorologySurvey":
                    // Six meteorology codes plus Manual. Each of the six Meteorology...Survey
                    // profiles below returns exactly one of these codes and no Manual, as in the
                    // communication and coal families.
                    surveyCodes = new[] { "GeneralMeteorologyCommon", "GeneralMeteorologyDesignWind", "GeneralMeteorologyCoolingTower", "GeneralMeteorologyAirCooling", "GeneralMeteorologyWindRose", "GeneralMeteorologyRainstormIntensity", "Manual" };
                    break;
                case "EngineeringMeteorologyCommonSurvey":
                    surveyCodes = new[] { "GeneralMeteorologyCommon" };
                    break;
                case "EngineeringMeteorologyDesignWindSurvey":
                    surveyCodes = new[] { "GeneralMeteorologyDesignWind" };
                    break;
                case "EngineeringMeteorologyCoolingTowerSurvey":
                    surveyCodes = new[] { "GeneralMeteorologyCoolingTower" };
                    break;
                case "EngineeringMeteorologyAirCoolingSurvey":
                    surveyCodes = new[] { "GeneralMeteorologyAirCooling" };
                    break;
                case "EngineeringMeteorologyWindRoseSurvey":
                    surveyCodes = new[] { "GeneralMeteorologyWindRose" };
                    break;
                case "EngineeringMeteorologyRainstormSurvey":
                    surveyCodes = new[] { "GeneralMeteorologyRainstormIntensity" };
                    break;
                case "HydroMeteorologySurvey":
                    // A cross-family profile combining four hydrology codes and three meteorology
                    // codes. Both GetOptions categories are searched the same way for every code,
                    // so the family prefix makes no difference to the lookup.
                    surveyCodes = new[] { "GeneralHydroRiverFlood", "GeneralHydroReservoirLakeFlood", "GeneralHydroRiverWaterSource", "GeneralHydroDesignWave", "GeneralMeteorologyCommon", "GeneralMeteorologyDesignWind", "GeneralMeteorologyRainstormIntensity", "Manual" };
                    break;
                case "GeophysicalSurvey":
                    // GeophysicalSurvey takes one code each from the shallow seismic, surface
                    // wave, electrical, radar and transient electromagnetic sub-profiles, plus the
                    // knock code, which also appears in GeneralSurvey.
                    surveyCodes = new[] { "GeneralGeophysicalSeismicKnock", "GeneralGeophysicalSeismicWaterCross", "GeneralGeophysicalSurfaceWaveD50", "GeneralGeophysicalElectricalSoundingL200", "GeneralGeophysicalRadarContinuousEngineering", "GeneralGeophysicalTransientElectromagnetic50", "Manual" };
                    break;
                case "GeophysicalShallowSeismicSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalSeismicKnock", "GeneralGeophysicalSeismicLandExplosive", "GeneralGeophysicalSeismicWaterDownstream", "GeneralGeophysicalSeismicWaterCross", "GeneralGeophysicalSeismicWaterOblique", "GeneralGeophysicalSeismicBottomCross", "Manual" };
                    break;
                case "GeophysicalSeismicImageSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalSeismicImagePoint", "GeneralGeophysicalSeismicImageContinuous", "GeneralGeophysicalSeismicImageWater", "Manual" };
                    break;
                case "GeophysicalSurfaceWaveSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalSurfaceWaveD10", "GeneralGeophysicalSurfaceWaveD20", "GeneralGeophysicalSurfaceWaveD30", "GeneralGeophysicalSurfaceWaveD50", "GeneralGeophysicalSurfaceWaveDOver50", "Manual" };
                    break;
                case "GeophysicalElectricalSurvey":
                    // Electrical sounding codes ascend from L100 to LOver800. L200 is the variant
                    // that GeophysicalSurvey repeats.
                    surveyCodes = new[] { "GeneralGeophysicalElectricalSoundingL100", "GeneralGeophysicalElectricalSoundingL200", "GeneralGeophysicalElectricalSoundingL400", "GeneralGeophysicalElectricalSoundingL600", "GeneralGeophysicalElectricalSoundingL800", "GeneralGeophysicalElectricalSoundingLOver800", "Manual" };
                    break;
                case "GeophysicalMagneticSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalMagneticL10", "GeneralGeophysicalMagneticL20", "GeneralGeophysicalMagneticL50", "GeneralGeophysicalMagneticLOver50", "GeneralGeophysicalMagnetotelluricD3000", "GeneralGeophysicalMagnetotelluricDOver3000", "Manual" };
                    break;
                case "GeophysicalNmrCtSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalNmrWaterD100", "GeneralGeophysicalNmrWaterDOver100", "GeneralGeophysicalCtElasticWave", "GeneralGeophysicalCtElectromagneticWave", "Manual" };
                    break;
                case "GeophysicalRadarSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalRadarPoint", "GeneralGeophysicalRadarContinuousEngineering", "GeneralGeophysicalRadarContinuousPavement", "Manual" };
                    break;
                case "GeophysicalTransientElectromagneticSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalTransientElectromagnetic10", "GeneralGeophysicalTransientElectromagnetic20", "GeneralGeophysicalTransientElectromagnetic50", "GeneralGeophysicalTransientElectromagnetic100", "GeneralGeophysicalTransientElectromagnetic200", "Manual" };
                    break;
                case "GeophysicalMicrogravitySurvey":
                    surveyCodes = new[] { "GeneralGeophysicalMicrogravityL5", "GeneralGeophysicalMicrogravityL20", "GeneralGeophysicalMicrogravityL50", "Manual" };
                    break;
                case "GeophysicalPipelineLeakSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalPipelineCable", "GeneralGeophysicalPipelineMetal", "GeneralGeophysicalPipelineNonMetal", "GeneralGeophysicalPipelineSewer", "GeneralGeophysicalPipelineBlind", "GeneralGeophysicalLeakWater", "GeneralGeophysicalLeakOilGas", "GeneralGeophysicalLeakCable", "GeneralGeophysicalCoatingIntegrity", "Manual" };
                    break;
                case "GeophysicalFoundationSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalFoundationVerticalFree", "GeneralGeophysicalFoundationHorizontalFree", "GeneralGeophysicalFoundationVerticalForced", "GeneralGeophysicalFoundationHorizontalForced", "GeneralGeophysicalFoundationTorsionForced", "Manual" };
                    break;
                case "GeophysicalLoggingSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalLoggingElectrical", "GeneralGeophysicalLoggingHydro", "GeneralGeophysicalLoggingTv", "GeneralGeophysicalLoggingPhoto", "GeneralGeophysicalLoggingInclination", "GeneralGeophysicalLoggingWallCore", "Manual" };
                    break;
                case "GeophysicalBoreholeWaveSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalBoreholeWaveSingle15", "GeneralGeophysicalBoreholeWaveCross15", "GeneralGeophysicalBoreholeWaveSingle30", "GeneralGeophysicalBoreholeWaveCross30", "GeneralGeophysicalBoreholeWaveSingle50", "GeneralGeophysicalBoreholeWaveCross50", "Manual" };
                    break;
                case "GeophysicalMicrotremorSurvey":
                    surveyCodes = new[] { "GeneralGeophysicalMicrotremorFrequencyGround", "GeneralGeophysicalMicrotremorFrequencyD20", "GeneralGeophysicalMicrotremorFrequencyD50", "GeneralGeophysicalMicrotremorFrequencyDOver50", "GeneralGeophysicalMicrotremorBothGround", "GeneralGeophysicalMicrotremorBothD20", "GeneralGeophysicalMicrotremorBothD50", "GeneralGeophysicalMicrotremorBothDOver50", "Manual" };
                    break;
                case "LaboratoryTestSurvey":
                    // Takes one code each from the soil basic, soil shear/triaxial, water quality,
                    // rock physical and rock chemical profiles below.
                    surveyCodes = new[] { "GeneralLabSoilCompactionHeavy", "GeneralLabSoilTriaxialCD", "GeneralLabWaterFull", "GeneralLabRockFreezeThaw", "GeneralLabRockChemSiO2", "Manual" };
                    break;
                case "LabSoilBasicSurvey":
                    surveyCodes = new[] { "GeneralLabSoilWaterContent", "GeneralLabSoilDensityRingKnife", "GeneralLabSoilDensityWaxSeal", "GeneralLabSoilSpecificGravity", "GeneralLabSoilRelativeDensity", "GeneralLabSoilCompactionLight", "GeneralLabSoilCompactionHeavy", "Manual" };
                    break;
                case "LabSoilParticleLimitSurvey":
                    surveyCodes = new[] { "GeneralLabSoilParticleSieveSandGravel", "GeneralLabSoilParticleSieveClay", "GeneralLabSoilParticleSieveCrushedStone", "GeneralLabSoilParticleHydrometer", "GeneralLabSoilParticlePipette", "GeneralLabSoilLiquidLimitDish", "GeneralLabSoilLiquidLimitCone", "GeneralLabSoilPlasticLimit", "GeneralLabSoilHumidification", "GeneralLabSoilCapillaryRise", "Manual" };
                    break;
                case "LabSoilPermeabilityConsolidationSurvey":
                    surveyCodes = new[] { "GeneralLabSoilPermeabilityClay", "GeneralLabSoilPermeabilitySand", "GeneralLabSoilConsolidationFast", "GeneralLabSoilConsolidationSlow", "GeneralLabSoilCompressionFast", "GeneralLabSoilCompressionSlow", "Manual" };
                    break;
                case "LabSoilShearTriaxialSurvey":
                    surveyCodes = new[] { "GeneralLabSoilTriaxialUU", "GeneralLabSoilTriaxialCU", "GeneralLabSoilTriaxialCup", "GeneralLabSoilTriaxialCD", "GeneralLabSoilUnconfinedStrain", "GeneralLabSoilUnconfinedSensitivity", "GeneralLabSoilDirectShearFast", "GeneralLabSoilDirectShearConsolidatedFast", "GeneralLabSoilDirectShearConsolidatedSlow", "GeneralLabSoilRepeatedDirectShear", "Manual" };
                    break;
                case "LabSoilSpecialSurvey":
                    surveyCodes = new[] { "GeneralLabSoilLoessCollapsibility", "GeneralLabSoilLoessSelfWeightCollapsibility", "GeneralLabSoilLoessInitialPressureSingle", "GeneralLabSoilLoessInitialPressureDouble", "GeneralLabSoilFreeSwelling", "GeneralLabSoilSwellingRate", "GeneralLabSoilSwellingForce", "GeneralLabSoilShrinkage", "GeneralLabSoilAtRestPressure", "GeneralLabSoilOrganicMatter", "Manual" };
                    break;
                case "LabSoilDynamicSurvey":
                    surveyCodes = new[] { "GeneralLabSoilDynamicStrengthOne", "GeneralLabSoilDynamicStrengthThree", "GeneralLabSoilDynamicModulusOne", "GeneralLabSoilDynamicModulusThree", "Manual" };
                    break;
                case "LabWaterQualitySurvey":
                    // The simple and full analyses come first, then single-substance or
                    // single-parameter codes. GeneralLabWaterFull is the one that
                    // LaboratoryTestSurvey repeats.
                    surveyCodes = new[] { "GeneralLabWaterSimple", "GeneralLabWaterFull", "GeneralLabWaterManganese", "GeneralLabWaterCopper", "GeneralLabWaterLead", "GeneralLabWaterZinc", "GeneralLabWaterCadmium", "GeneralLabWaterMercury", "GeneralLabWaterArsenic", "GeneralLabWaterFluorine", "GeneralLabWaterPhenol", "GeneralLabWaterSelenium", "GeneralLabWaterCyanide", "GeneralLabWaterIodide", "GeneralLabWaterConductivity", "Manual" };
                    break;
                case "LabRockSamplePreparationSurvey":
                    surveyCodes = new[] { "GeneralLabRockCutCore", "GeneralLabRockCut50Cube", "GeneralLabRockCut50Prism", "GeneralLabRockCut70Or100Cube", "GeneralLabRockManualCut50Cube", "GeneralLabRockMachineOpen", "GeneralLabRockMachinePolish", "GeneralLabRockThinSectionNoGlue", "GeneralLabRockThinSectionGlue", "Manual" };
                    break;
                case "LabRockPhysicalSurvey":
                    surveyCodes = new[] { "GeneralLabRockWaterContent", "GeneralLabRockParticleDensityBottle", "GeneralLabRockBulkDensityWater", "GeneralLabRockBulkDensityVolume", "GeneralLabRockBulkDensityWax", "GeneralLabRockWaterAbsorption", "GeneralLabRockSaturatedAbsorption", "GeneralLabRockUniaxialNatural", "GeneralLabRockUniaxialSaturated", "GeneralLabRockCompressionDry", "GeneralLabRockCompressionSaturated", "GeneralLabRockTriaxialStrength", "GeneralLabRockTensileStrength", "GeneralLabRockDirectShearBlockConcrete", "GeneralLabRockDirectShearStructuralPlane", "GeneralLabRockPointLoad", "GeneralLabRockFreezeThaw", "Manual" };
                    break;
                case "LabRockIdentificationSurvey":
                    surveyCodes = new[] { "GeneralLabRockThinSectionIdentification", "Manual" };
                    break;
                case "LabRockChemicalSurvey":
                    // The chemical codes start with loss on ignition and the oxide codes.
                    // GeneralLabRockChemSiO2 is the one shared with LaboratoryTestSurvey.
                    surveyCodes = new[] { "GeneralLabRockChemLossOnIgnition", "GeneralLabRockChemSiO2", "GeneralLabRockChemFe2O3", "GeneralLabRockChemAl2O3", "GeneralLabRockChemCaO", "GeneralLabRockChemMgO", "GeneralLabRockChemOrganicMatter", "GeneralLabRockChemMoisture", "GeneralLabRockChemEasySolubleSaltWeight", "GeneralLabRockChemEasySolubleSaltConductivity", "GeneralLabRockChemIonExchange", "Manual" };
                    break;
                // Any profile not named above, including null, gets only Manual. If Manual itself
                // has no option, the method returns an empty list.
                default:
                    surveyCodes = new[] { "Manual" };
                    break;
            }

            // The SurveyItemType entries are placed first. When a code exists in both categories,
            // FirstOrDefault below returns the SurveyItemType option. ToList materializes the
            // combined sequence once, so each code's search walks the same in-memory list instead
            // of re-enumerating the GetOptions results.
            List<SurveyDesignOption> options = GetOptions("SurveyItemType").Concat(GetOptions("RoadGrade")).ToList();
            // Runs a linear search per code, so the cost grows with codes times options. Matching
            // ignores case. Codes with no option map to null and are filtered out, and the
            // remaining options keep their array order. A code listed twice in an array would
            // yield the same option twice. Example: for the array RailwayLine, Manual with no
            // RailwayLine option, the result is just the Manual option.
            return surveyCodes.Select(code => options.FirstOrDefault(item => string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)))
                .Where(item => item != null).ToList();
        }
    }
}
