namespace MelraTec.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.8.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MetrologicalRulesDoubleClickMode {
            get {
                return ((string)(this["MetrologicalRulesDoubleClickMode"]));
            }
            set {
                this["MetrologicalRulesDoubleClickMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        [global::System.Configuration.SettingsDescription("类型")]
        public int btnBOQFormat_style {
            get {
                return ((int)(this["btnBOQFormat_style"]));
            }
            set {
                this["btnBOQFormat_style"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("N")]
        [global::System.Configuration.SettingsDescription("第几列，用字母表示")]
        public string btnBOQFormat_Clomn {
            get {
                return ((string)(this["btnBOQFormat_Clomn"]));
            }
            set {
                this["btnBOQFormat_Clomn"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ConstructionLoanInterestConfig {
            get {
                return ((string)(this["ConstructionLoanInterestConfig"]));
            }
            set {
                this["ConstructionLoanInterestConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SpiralRebarLengthCalculationConfig {
            get {
                return ((string)(this["SpiralRebarLengthCalculationConfig"]));
            }
            set {
                this["SpiralRebarLengthCalculationConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string HighwayTooneBoqFormatterConfig {
            get {
                return ((string)(this["HighwayTooneBoqFormatterConfig"]));
            }
            set {
                this["HighwayTooneBoqFormatterConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsDescription("清单整理参数：JSON格式字符串，包含style(输出方式:1-5)、column(手动指定列字母)")]
        public string BOQFormatConfig {
            get {
                return ((string)(this["BOQFormatConfig"]));
            }
            set {
                this["BOQFormatConfig"] = value;
            }
        }
    }
}
