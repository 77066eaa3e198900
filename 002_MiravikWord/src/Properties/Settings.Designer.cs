namespace Miravik.Word.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.13.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("cost_report")]
        public string AutoFormatSelectedTemplate {
            get {
                return ((string)(this["AutoFormatSelectedTemplate"]));
            }
            set {
                this["AutoFormatSelectedTemplate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AutoFormatSettings {
            get {
                return ((string)(this["AutoFormatSettings"]));
            }
            set {
                this["AutoFormatSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AutoFormatUserTemplatesPath {
            get {
                return ((string)(this["AutoFormatUserTemplatesPath"]));
            }
            set {
                this["AutoFormatUserTemplatesPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BatchTextReplaceConfig {
            get {
                return ((string)(this["BatchTextReplaceConfig"]));
            }
            set {
                this["BatchTextReplaceConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CommonConversionFonts {
            get {
                return ((string)(this["CommonConversionFonts"]));
            }
            set {
                this["CommonConversionFonts"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ConvertNumbersToWanUnitConfig {
            get {
                return ((string)(this["ConvertNumbersToWanUnitConfig"]));
            }
            set {
                this["ConvertNumbersToWanUnitConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ConvertNumbersToWanUnitCustomFactor {
            get {
                return ((string)(this["ConvertNumbersToWanUnitCustomFactor"]));
            }
            set {
                this["ConvertNumbersToWanUnitCustomFactor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DefaultVoiceEngine {
            get {
                return ((string)(this["DefaultVoiceEngine"]));
            }
            set {
                this["DefaultVoiceEngine"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("150")]
        public float DPI {
            get {
                return ((float)(this["DPI"]));
            }
            set {
                this["DPI"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ExportImageConfig {
            get {
                return ((string)(this["ExportImageConfig"]));
            }
            set {
                this["ExportImageConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ExportPdfConfig {
            get {
                return ((string)(this["ExportPdfConfig"]));
            }
            set {
                this["ExportPdfConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ExpressionEvaluator {
            get {
                return ((string)(this["ExpressionEvaluator"]));
            }
            set {
                this["ExpressionEvaluator"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Data/DefaultOfficialDocumentLayoutSettings.json")]
        public string LastOfficialDocSettingsPath {
            get {
                return ((string)(this["LastOfficialDocSettingsPath"]));
            }
            set {
                this["LastOfficialDocSettingsPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("255,0,0")]
        public string NumberHighlightColor {
            get {
                return ((string)(this["NumberHighlightColor"]));
            }
            set {
                this["NumberHighlightColor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool NumberHighlightIncludeHeadings {
            get {
                return ((bool)(this["NumberHighlightIncludeHeadings"]));
            }
            set {
                this["NumberHighlightIncludeHeadings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ParagraphIndentConfig {
            get {
                return ((string)(this["ParagraphIndentConfig"]));
            }
            set {
                this["ParagraphIndentConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PercentageConverter {
            get {
                return ((string)(this["PercentageConverter"]));
            }
            set {
                this["PercentageConverter"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RMBConverterConfig {
            get {
                return ((string)(this["RMBConverterConfig"]));
            }
            set {
                this["RMBConverterConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RecentMiravikSymbols {
            get {
                return ((string)(this["RecentMiravikSymbols"]));
            }
            set {
                this["RecentMiravikSymbols"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SealPath {
            get {
                return ((string)(this["SealPath"]));
            }
            set {
                this["SealPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SegmentBySequenceConfig {
            get {
                return ((string)(this["SegmentBySequenceConfig"]));
            }
            set {
                this["SegmentBySequenceConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SequenceRenumberingConfig {
            get {
                return ((string)(this["SequenceRenumberingConfig"]));
            }
            set {
                this["SequenceRenumberingConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TableCalcConfig {
            get {
                return ((string)(this["TableCalcConfig"]));
            }
            set {
                this["TableCalcConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TableExportConfig {
            get {
                return ((string)(this["TableExportConfig"]));
            }
            set {
                this["TableExportConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TableNumberConfig {
            get {
                return ((string)(this["TableNumberConfig"]));
            }
            set {
                this["TableNumberConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ThreeLineTableConfig {
            get {
                return ((string)(this["ThreeLineTableConfig"]));
            }
            set {
                this["ThreeLineTableConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int btnConvertNumbersToWanUnit_decimal {
            get {
                return ((int)(this["btnConvertNumbersToWanUnit_decimal"]));
            }
            set {
                this["btnConvertNumbersToWanUnit_decimal"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool btnConvertNumbersToWanUnit_thousands {
            get {
                return ((bool)(this["btnConvertNumbersToWanUnit_thousands"]));
            }
            set {
                this["btnConvertNumbersToWanUnit_thousands"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("方正小标宋简体")]
        public string 公文标题FontName {
            get {
                return ((string)(this["公文标题FontName"]));
            }
            set {
                this["公文标题FontName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("22")]
        public float 公文标题FontSize {
            get {
                return ((float)(this["公文标题FontSize"]));
            }
            set {
                this["公文标题FontSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("黑体, 16pt")]
        public global::System.Drawing.Font 一级标题 {
            get {
                return ((global::System.Drawing.Font)(this["一级标题"]));
            }
            set {
                this["一级标题"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("楷体_GB2312, 16pt")]
        public global::System.Drawing.Font 二级标题 {
            get {
                return ((global::System.Drawing.Font)(this["二级标题"]));
            }
            set {
                this["二级标题"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("仿宋_GB2312, 16pt, style=Bold")]
        public global::System.Drawing.Font 三级标题 {
            get {
                return ((global::System.Drawing.Font)(this["三级标题"]));
            }
            set {
                this["三级标题"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("仿宋_GB2312, 16pt")]
        public global::System.Drawing.Font 四级标题 {
            get {
                return ((global::System.Drawing.Font)(this["四级标题"]));
            }
            set {
                this["四级标题"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("仿宋_GB2312, 16pt")]
        public global::System.Drawing.Font 正文 {
            get {
                return ((global::System.Drawing.Font)(this["正文"]));
            }
            set {
                this["正文"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("方正小标宋简体, 26pt")]
        public global::System.Drawing.Font 版头 {
            get {
                return ((global::System.Drawing.Font)(this["版头"]));
            }
            set {
                this["版头"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("仿宋_GB2312, 14pt")]
        public global::System.Drawing.Font 版记 {
            get {
                return ((global::System.Drawing.Font)(this["版记"]));
            }
            set {
                this["版记"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("楷体_GB2312, 16pt")]
        public global::System.Drawing.Font 签发人姓名 {
            get {
                return ((global::System.Drawing.Font)(this["签发人姓名"]));
            }
            set {
                this["签发人姓名"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("宋体, 14pt")]
        public global::System.Drawing.Font 页码 {
            get {
                return ((global::System.Drawing.Font)(this["页码"]));
            }
            set {
                this["页码"] = value;
            }
        }
    }
}
