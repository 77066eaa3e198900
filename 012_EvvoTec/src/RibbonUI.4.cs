/*
 * Routes clicks on Office ribbon buttons to the survey and design fee calculations. Each public
 * callback hands its IRibbonControl and a deferred call to SurveyDesignFeeCalculation.ShowForm,
 * carrying one fixed key string, to the shared HandleSurveyDesignFee2002ButtonClick helper. The
 * handlers hold no state and differ only in that key, so which calculation opens depends on which
 * method the ribbon invokes, not on anything read from the control. Because ShowForm is wrapped in
 * a lambda, nothing opens while the handler itself runs; ShowForm executes only if and when the
 * helper invokes the delegate.
 */
using Miravik.Common;
using MelraTec.Component;
using Miravik.License;
using Miravik.Mix;
using Microsoft.Office.Core;
using System.Windows.Forms;

namespace EvvoTec
{
    public partial class RibbonUI : IRibbonExtensibility
    {
        #region 2002㹤̷ѰťƼ¼

        /// <summary>
        /// Office finds a ribbon onAction callback by its method name and calls it with the clicked
        /// IRibbonControl. This method must therefore stay public, keep a single IRibbonControl
        /// parameter and keep the name the ribbon markup uses. Renaming it breaks the button's
        /// binding even though nothing in this file refers to the name.
        /// </summary>
        public void btnHighwayUrbanRoadDesignFee2002Calculation_Click(IRibbonControl control)
        {
            // The control goes to the helper untouched, and the handler never reads its Id or Tag.
            // The key HighwayUrbanRoadDesign is the only per-button data and reaches ShowForm
            // exactly as written. Changing the key changes what ShowForm receives; renaming the
            // method does not.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HighwayUrbanRoadDesign"));
        }

        /// <summary>
        /// Each click builds a fresh delegate that captures nothing but a string literal. No
        /// handler state outlives the call, and two clicks on the same button yield two independent
        /// delegates for the helper.
        /// </summary>
        public void btnWaterTransportDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("WaterTransportDesign"));
        }

        public void btnCivilAirportDesignFee2002Calculation_Click(IRibbonControl control)
        {
            // Every handler repeats the same shape. Adding a calculation means a new public method
            // with the IRibbonControl signature, a matching ribbon entry, and a key string not
            // used by any other handler here.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CivilAirportDesign"));
        }

        public void btnAirportFieldDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("AirportFieldDesign"));
        }

        public void btnAirportAirTrafficLightDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("AirportAirTrafficLightDesign"));
        }

        public void btnCablewayDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CablewayDesign"));
        }

        /// <summary>
        /// The railway handlers share the Railway prefix only by convention. Each passes its own
        /// complete literal, such as RailwayNonElectricLineDesign, and this file never splits or
        /// parses a key.
        /// </summary>
        public void btnRailwayDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("RailwayDesign"));
        }

        public void btnRailwayNonElectricLineDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("RailwayNonElectricLineDesign"));
        }

        public void btnRailwayElectrificationDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("RailwayElectrificationDesign"));
        }

        public void btnRailwayCommunicationSignalDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("RailwayCommunicationSignalDesign"));
        }

        public void btnRailwayHubBridgeTunnelDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("RailwayHubBridgeTunnelDesign"));
        }

        public void btnBuildingMunicipalSurveyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            // The method name contains SurveyDesign, but the key passed is
            // BuildingMunicipalDesign. Keys are hand-written literals, not derived from method
            // names, so the two can differ without changing which form opens. To find the handler
            // for a given key, search for the literal, not the method name.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("BuildingMunicipalDesign"));
        }

        public void btnBuildingCivilDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("BuildingCivilDesign"));
        }

        public void btnCivilDefenseDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CivilDefenseDesign"));
        }

        public void btnMunicipalUtilityDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("MunicipalUtilityDesign"));
        }

        public void btnLandscapeDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LandscapeDesign"));
        }

        public void btnBuildingTelecomDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("BuildingTelecomDesign"));
        }

        public void btnBroadcastTechnologyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("BroadcastTechnologyDesign"));
        }

        public void btnPostalTechnologyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("PostalTechnologyDesign"));
        }

        public void btnAgricultureForestrySurveyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            // The same divergence occurs here: the method name reads AgricultureForestrySurvey,
            // yet ShowForm receives AgricultureForestryDesign.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("AgricultureForestryDesign"));
        }

        public void btnAgricultureDevelopmentDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("AgricultureDevelopmentDesign"));
        }

        public void btnAgricultureEcologyDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("AgricultureEcologyDesign"));
        }

        /// <summary>
        /// The forestry keys from here to ForestryTransportStorageDesign follow the Forestry
        /// prefix. A typo in any of them still compiles, because the key is an ordinary string, so
        /// a misspelling only shows up when ShowForm is given it at run time.
        /// </summary>
        public void btnForestrySeedFirePestDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("ForestrySeedFirePestDesign"));
        }

        public void btnForestryAfforestationDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("ForestryAfforestationDesign"));
        }

        public void btnForestryParkReserveDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("ForestryParkReserveDesign"));
        }

        public void btnForestryTransportStorageDesignFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("ForestryTransportStorageDesign"));
        }

        /// <summary>
        /// Keys from this handler onward end in Survey rather than Design. They still go through
        /// the same helper and the same single-string ShowForm call, so the split between design
        /// and survey exists only inside the key text.
        /// </summary>
        public void btnRailwaySurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("RailwaySurvey"));
        }

        public void btnLongPipelineSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LongPipelineSurvey"));
        }

        public void btnCommunicationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // The communication group runs from CommunicationSurvey to
            // CommunicationSubmarineCableSurvey. Each cable or duct variant is its own key, not a
            // parameter added to CommunicationSurvey.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CommunicationSurvey"));
        }

        public void btnCommunicationDuctSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CommunicationDuctSurvey"));
        }

        public void btnCommunicationBuriedCableSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CommunicationBuriedCableSurvey"));
        }

        public void btnCommunicationUrbanCableSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CommunicationUrbanCableSurvey"));
        }

        public void btnCommunicationUnderwaterCableSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CommunicationUnderwaterCableSurvey"));
        }

        public void btnCommunicationSubmarineCableSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CommunicationSubmarineCableSurvey"));
        }

        /// <summary>
        /// Power keys follow the same pattern: PowerSurvey plus one separate key for each of
        /// transmission, thermal and substation, each with its own ribbon callback.
        /// </summary>
        public void btnPowerSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("PowerSurvey"));
        }

        public void btnPowerTransmissionSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("PowerTransmissionSurvey"));
        }

        public void btnPowerThermalSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("PowerThermalSurvey"));
        }

        public void btnPowerSubstationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("PowerSubstationSurvey"));
        }

        /// <summary>
        /// The ocean group is the longest run of related keys in this file, from OceanSurvey to
        /// OceanMudGeomagneticSurvey. Each still needs its own method, because the ribbon binds one
        /// callback name per button.
        /// </summary>
        public void btnOceanSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanSurvey"));
        }

        public void btnOceanSideScanSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanSideScanSurvey"));
        }

        public void btnOceanBottomSampleSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanBottomSampleSurvey"));
        }

        public void btnOceanGeoDrillSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanGeoDrillSurvey"));
        }

        public void btnOceanSubbottomSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanSubbottomSurvey"));
        }

        public void btnOceanShoreObservationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanShoreObservationSurvey"));
        }

        public void btnOceanOffshoreObservationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanOffshoreObservationSurvey"));
        }

        public void btnOceanCurrentSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanCurrentSurvey"));
        }

        public void btnOceanWaterChemistrySurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanWaterChemistrySurvey"));
        }

        public void btnOceanMudGeomagneticSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("OceanMudGeomagneticSurvey"));
        }

        public void btnCoalSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CoalSurvey"));
        }

        /// <summary>
        /// The digits in CoalGeneral12Survey, CoalGeneral15Survey, CoalGeneral18Survey and
        /// CoalComplex20Survey are part of the key string and are passed as text. Nothing in this
        /// file parses or calculates with them.
        /// </summary>
        public void btnCoalGeneral12SurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CoalGeneral12Survey"));
        }

        public void btnCoalGeneral15SurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CoalGeneral15Survey"));
        }

        public void btnCoalGeneral18SurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CoalGeneral18Survey"));
        }

        public void btnCoalComplex20SurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("CoalComplex20Survey"));
        }

        public void btnWaterConservancySurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("WaterConservancySurvey"));
        }

        /// <summary>
        /// GeneralSurvey is a key in its own right, not a fallback. No handler here substitutes it
        /// when another key is missing.
        /// </summary>
        public void btnGeneralSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeneralSurvey"));
        }

        public void btnSurveyWorkDayFee2002Calculation_Click(IRibbonControl control)
        {
            // SurveyWorkDay is the only key in this file that ends in neither Design nor Survey. A
            // check on the key's suffix would place it in neither group.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("SurveyWorkDay"));
        }

        public void btnEngineeringSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // The engineering survey group runs from EngineeringSurvey to EngineeringCaveSurvey.
            // The keys follow the Engineering prefix, but EngineeringHydrology keys further down
            // form a separate group with the same prefix, so a prefix alone does not identify one
            // group.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringSurvey"));
        }

        public void btnEngineeringControlSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringControlSurvey"));
        }

        public void btnEngineeringTopoSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringTopoSurvey"));
        }

        public void btnEngineeringTopoScaleSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // EngineeringTopoScaleSurvey and EngineeringTopoSurvey share a prefix but are distinct
            // literals. Each maps to its own ribbon button, and neither is derived from the other.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringTopoScaleSurvey"));
        }

        public void btnEngineeringWaterSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringWaterSurvey"));
        }

        public void btnEngineeringSectionSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringSectionSurvey"));
        }

        public void btnEngineeringPipelineSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringPipelineSurvey"));
        }

        public void btnEngineeringAerialCableSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringAerialCableSurvey"));
        }

        public void btnEngineeringCaveSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringCaveSurvey"));
        }

        public void btnGeotechnicalSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // The geotechnical group runs from GeotechnicalSurvey to GeotechnicalMonitoringSurvey.
            // GeotechnicalTestingMonitoringSurvey and GeotechnicalMonitoringSurvey are separate
            // keys on separate buttons despite the overlap in their names.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalSurvey"));
        }

        public void btnGeotechnicalMappingSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalMappingSurvey"));
        }

        public void btnGeotechnicalDrillingSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalDrillingSurvey"));
        }

        public void btnGeotechnicalPitAditSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalPitAditSurvey"));
        }

        public void btnGeotechnicalSamplingSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalSamplingSurvey"));
        }

        public void btnGeotechnicalPenetrationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalPenetrationSurvey"));
        }

        public void btnGeotechnicalInSituSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalInSituSurvey"));
        }

        public void btnGeotechnicalLoadInjectionSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalLoadInjectionSurvey"));
        }

        /// <summary>
        /// GeotechnicalRockInSituSurvey and GeotechnicalInSituSurvey differ only by the word Rock.
        /// A copy-paste slip between them would still compile and would quietly open the other
        /// calculation, so compare the literal with the method name when editing.
        /// </summary>
        public void btnGeotechnicalRockInSituSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalRockInSituSurvey"));
        }

        public void btnGeotechnicalTestingMonitoringSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalTestingMonitoringSurvey"));
        }

        public void btnGeotechnicalDetectionSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalDetectionSurvey"));
        }

        public void btnGeotechnicalMonitoringSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeotechnicalMonitoringSurvey"));
        }

        public void btnHydrogeologySurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // The hydrogeology group runs from HydrogeologySurvey to
            // HydrogeologyWellTreatmentSurvey, with one handler per key as elsewhere.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HydrogeologySurvey"));
        }

        public void btnHydrogeologyMappingSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HydrogeologyMappingSurvey"));
        }

        public void btnHydrogeologySurveyRemoteSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // The key HydrogeologySurveyRemoteSurvey contains Survey twice and is passed exactly
            // as written. Renaming it here alone would change what ShowForm receives, so any
            // change has to match on both sides of the call.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HydrogeologySurveyRemoteSurvey"));
        }

        public void btnHydrogeologySimulationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HydrogeologySimulationSurvey"));
        }

        public void btnHydrogeologyRemoteInterpretationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // HydrogeologyRemoteInterpretationSurvey is a different key from
            // HydrogeologySurveyRemoteSurvey above. Both mention Remote, so check the full
            // literal, not a fragment, when tracing which button opens which calculation.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HydrogeologyRemoteInterpretationSurvey"));
        }

        public void btnHydrogeologyDrillingSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HydrogeologyDrillingSurvey"));
        }

        public void btnHydrogeologyFieldTestSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HydrogeologyFieldTestSurvey"));
        }

        public void btnHydrogeologyWellTreatmentSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HydrogeologyWellTreatmentSurvey"));
        }

        public void btnEngineeringHydrologySurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // The engineering hydrology keys start with EngineeringHydrology. A lookup that
            // matched only the Engineering prefix would also catch the engineering survey keys
            // above.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringHydrologySurvey"));
        }

        public void btnEngineeringHydrologyFloodSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringHydrologyFloodSurvey"));
        }

        public void btnEngineeringHydrologyWaterSourceSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringHydrologyWaterSourceSurvey"));
        }

        public void btnEngineeringHydrologyRiverbedScourSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // This is the last handler in the group. Every key in this file is distinct, so each
            // button opens its own calculation, and a new handler should keep that by not reusing
            // an existing key.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringHydrologyRiverbedScourSurvey"));
        }

        #endregion
    }
}
