/*
 * Every callback here is the same one-line pattern: it hands HandleSurveyDesignFee2002ButtonClick
 * a lambda that calls SurveyDesignFeeCalculation.ShowForm with an entry key. The key is the method
 * name without the leading btn and the trailing Fee2002Calculation_Click; for example,
 * btnLabSoilBasicSurveyFee2002Calculation_Click gives LabSoilBasicSurvey. Keep that pairing when
 * adding an entry. The lambda is only created here, so ShowForm runs only when the wrapper invokes
 * it.
 */
using MelraTec.Component;
using Microsoft.Office.Core;

namespace EvvoTec
{
    public partial class RibbonUI
    {
        // 勘察设计费（2002版）中其余勘察入口的按钮回调：名字取自 SurveyDesignFeeCalculation 的入口表（收藏“我的功能”也按此名调用），
        // 与 RibbonUI.3.cs、RibbonUI.4.cs 中的回调相同，经 HandleSurveyDesignFee2002ButtonClick 打开对应入口。

        /// <summary>工程水文水温冰情泥沙费（2002版）</summary>
        public void btnEngineeringHydrologyWaterTempIceSedimentSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key EngineeringHydrologyWaterTempIceSedimentSurvey; nothing here checks the key, so
            // an unknown key would reach ShowForm unchanged.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringHydrologyWaterTempIceSedimentSurvey"));
        }

        /// <summary>工程水文设计波浪费（2002版）</summary>
        public void btnEngineeringHydrologyWaveSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key EngineeringHydrologyWaveSurvey, sibling of the entry above under the same
            // EngineeringHydrology prefix.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringHydrologyWaveSurvey"));
        }

        /// <summary>空气冷却气象参数费（2002版）</summary>
        public void btnEngineeringMeteorologyAirCoolingSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key EngineeringMeteorologyAirCoolingSurvey; the EngineeringMeteorology prefix groups
            // this with the six meteorology callbacks that follow.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringMeteorologyAirCoolingSurvey"));
        }

        /// <summary>常用气象项目费（2002版）</summary>
        public void btnEngineeringMeteorologyCommonSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key EngineeringMeteorologyCommonSurvey; the control argument goes only to the
            // wrapper, never to ShowForm.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringMeteorologyCommonSurvey"));
        }

        /// <summary>冷却塔气象参数费（2002版）</summary>
        public void btnEngineeringMeteorologyCoolingTowerSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key EngineeringMeteorologyCoolingTowerSurvey, a separate key from the AirCooling one
            // despite the similar name.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringMeteorologyCoolingTowerSurvey"));
        }

        /// <summary>设计风速费（2002版）</summary>
        public void btnEngineeringMeteorologyDesignWindSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key EngineeringMeteorologyDesignWindSurvey; the string literal is the only link
            // between this button and its form.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringMeteorologyDesignWindSurvey"));
        }

        /// <summary>设计暴雨强度费（2002版）</summary>
        public void btnEngineeringMeteorologyRainstormSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key EngineeringMeteorologyRainstormSurvey, passed as a literal on each click.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringMeteorologyRainstormSurvey"));
        }

        /// <summary>工程气象费（2002版）</summary>
        public void btnEngineeringMeteorologySurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key EngineeringMeteorologySurvey, the parent meteorology entry: the shared prefix
            // plus Survey alone.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringMeteorologySurvey"));
        }

        /// <summary>风向风速玫瑰图费（2002版）</summary>
        public void btnEngineeringMeteorologyWindRoseSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key EngineeringMeteorologyWindRoseSurvey, the last of the seven
            // EngineeringMeteorology keys in this file.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("EngineeringMeteorologyWindRoseSurvey"));
        }

        /// <summary>工程物探钻孔波速测试费（2002版）</summary>
        public void btnGeophysicalBoreholeWaveSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalBoreholeWaveSurvey; the Geophysical prefix groups this with fourteen
            // more entries below.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalBoreholeWaveSurvey"));
        }

        /// <summary>工程物探电测深费（2002版）</summary>
        public void btnGeophysicalElectricalSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalElectricalSurvey; the wrapper and form call match its neighbours, and
            // only the literal differs.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalElectricalSurvey"));
        }

        /// <summary>工程物探地基刚度测试费（2002版）</summary>
        public void btnGeophysicalFoundationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalFoundationSurvey, for the foundation stiffness entry.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalFoundationSurvey"));
        }

        /// <summary>工程物探测井费（2002版）</summary>
        public void btnGeophysicalLoggingSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalLoggingSurvey; ShowForm is called statically, so nothing here keeps a
            // reference to the form it opens.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalLoggingSurvey"));
        }

        /// <summary>工程物探磁法及大地电磁费（2002版）</summary>
        public void btnGeophysicalMagneticSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalMagneticSurvey, one key covering both methods named in the summary.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalMagneticSurvey"));
        }

        /// <summary>工程物探微重力勘探费（2002版）</summary>
        public void btnGeophysicalMicrogravitySurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalMicrogravitySurvey, passed unchanged to ShowForm.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalMicrogravitySurvey"));
        }

        /// <summary>工程物探场地微振动测试费（2002版）</summary>
        public void btnGeophysicalMicrotremorSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalMicrotremorSurvey; it and Microgravity differ only after Micro, so
            // check the literal when copying.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalMicrotremorSurvey"));
        }

        /// <summary>工程物探核磁共振及层析成像费（2002版）</summary>
        public void btnGeophysicalNmrCtSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalNmrCtSurvey keeps NmrCt exactly as it appears in the method name.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalNmrCtSurvey"));
        }

        /// <summary>工程物探管线漏点及防腐层探测费（2002版）</summary>
        public void btnGeophysicalPipelineLeakSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalPipelineLeakSurvey, for the pipeline leak and coating entry.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalPipelineLeakSurvey"));
        }

        /// <summary>工程物探地质雷达费（2002版）</summary>
        public void btnGeophysicalRadarSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalRadarSurvey, the shortest geophysical sub-entry key.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalRadarSurvey"));
        }

        /// <summary>工程物探地震映像费（2002版）</summary>
        public void btnGeophysicalSeismicImageSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalSeismicImageSurvey, a different key from
            // GeophysicalShallowSeismicSurvey below.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalSeismicImageSurvey"));
        }

        /// <summary>工程物探浅层地震费（2002版）</summary>
        public void btnGeophysicalShallowSeismicSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalShallowSeismicSurvey, for the shallow seismic entry.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalShallowSeismicSurvey"));
        }

        /// <summary>工程物探面波勘探费（2002版）</summary>
        public void btnGeophysicalSurfaceWaveSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalSurfaceWaveSurvey, for the surface-wave entry.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalSurfaceWaveSurvey"));
        }

        /// <summary>工程物探费（2002版）</summary>
        public void btnGeophysicalSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalSurvey, the parent geophysical entry: the prefix plus Survey with no
            // sub-type.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalSurvey"));
        }

        /// <summary>工程物探瞬变电磁费（2002版）</summary>
        public void btnGeophysicalTransientElectromagneticSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key GeophysicalTransientElectromagneticSurvey, the last of the fifteen Geophysical
            // keys.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("GeophysicalTransientElectromagneticSurvey"));
        }

        /// <summary>工程水文气象费（2002版）</summary>
        public void btnHydroMeteorologySurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key HydroMeteorologySurvey; this uses the Hydro prefix rather than
            // EngineeringHydrology, matching its own method name.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("HydroMeteorologySurvey"));
        }

        /// <summary>室内岩石化学分析费（2002版）</summary>
        public void btnLabRockChemicalSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabRockChemicalSurvey; the LabRock prefix groups the four rock laboratory
            // entries.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabRockChemicalSurvey"));
        }

        /// <summary>室内岩石薄片鉴定费（2002版）</summary>
        public void btnLabRockIdentificationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabRockIdentificationSurvey, for thin-section identification.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabRockIdentificationSurvey"));
        }

        /// <summary>室内岩石物理力学试验费（2002版）</summary>
        public void btnLabRockPhysicalSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabRockPhysicalSurvey, for the physical and mechanical rock tests.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabRockPhysicalSurvey"));
        }

        /// <summary>室内岩样加工费（2002版）</summary>
        public void btnLabRockSamplePreparationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabRockSamplePreparationSurvey, the last of the four LabRock keys.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabRockSamplePreparationSurvey"));
        }

        /// <summary>室内土工常规试验费（2002版）</summary>
        public void btnLabSoilBasicSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabSoilBasicSurvey; the LabSoil prefix groups the six soil laboratory entries.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabSoilBasicSurvey"));
        }

        /// <summary>室内土工动三轴试验费（2002版）</summary>
        public void btnLabSoilDynamicSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabSoilDynamicSurvey, for the dynamic triaxial tests.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabSoilDynamicSurvey"));
        }

        /// <summary>室内土工颗粒界限含水试验费（2002版）</summary>
        public void btnLabSoilParticleLimitSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabSoilParticleLimitSurvey, for the particle, limit and moisture tests.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabSoilParticleLimitSurvey"));
        }

        /// <summary>室内土工渗透固结压缩试验费（2002版）</summary>
        public void btnLabSoilPermeabilityConsolidationSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabSoilPermeabilityConsolidationSurvey, the longest LabSoil key; keep it in step
            // with its method name.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabSoilPermeabilityConsolidationSurvey"));
        }

        /// <summary>室内土工剪切三轴无侧限试验费（2002版）</summary>
        public void btnLabSoilShearTriaxialSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabSoilShearTriaxialSurvey, for the shear, triaxial and unconfined tests.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabSoilShearTriaxialSurvey"));
        }

        /// <summary>室内土工特殊性质试验费（2002版）</summary>
        public void btnLabSoilSpecialSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabSoilSpecialSurvey, the last of the six LabSoil keys.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabSoilSpecialSurvey"));
        }

        /// <summary>室内水质分析费（2002版）</summary>
        public void btnLabWaterQualitySurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LabWaterQualitySurvey, the only Lab key for water rather than rock or soil.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LabWaterQualitySurvey"));
        }

        /// <summary>室内试验费（2002版）</summary>
        public void btnLaboratoryTestSurveyFee2002Calculation_Click(IRibbonControl control)
        {
            // Key LaboratoryTestSurvey, the parent laboratory entry; it spells out Laboratory
            // instead of the Lab prefix its sub-entries use.
            HandleSurveyDesignFee2002ButtonClick(control, () => SurveyDesignFeeCalculation.ShowForm("LaboratoryTestSurvey"));
        }
    }
}
