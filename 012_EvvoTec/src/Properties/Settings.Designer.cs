namespace EvvoTec.Properties {
    
    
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
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BuildingQuantityCalcConfig {
            get {
                return ((string)(this["BuildingQuantityCalcConfig"]));
            }
            set {
                this["BuildingQuantityCalcConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CalculationFormulaPaneConfig {
            get {
                return ((string)(this["CalculationFormulaPaneConfig"]));
            }
            set {
                this["CalculationFormulaPaneConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ChargeStandardConfig {
            get {
                return ((string)(this["ChargeStandardConfig"]));
            }
            set {
                this["ChargeStandardConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ConcreteMixLookupConfig {
            get {
                return ((string)(this["ConcreteMixLookupConfig"]));
            }
            set {
                this["ConcreteMixLookupConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string EngineeringModelPreferences {
            get {
                return ((string)(this["EngineeringModelPreferences"]));
            }
            set {
                this["EngineeringModelPreferences"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string KnowledgeReaderConfig {
            get {
                return ((string)(this["KnowledgeReaderConfig"]));
            }
            set {
                this["KnowledgeReaderConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MeasurementRuleBookCatalogConfig {
            get {
                return ((string)(this["MeasurementRuleBookCatalogConfig"]));
            }
            set {
                this["MeasurementRuleBookCatalogConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MeasurementRuleBookConfig {
            get {
                return ((string)(this["MeasurementRuleBookConfig"]));
            }
            set {
                this["MeasurementRuleBookConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string QuotaCatalogConfig {
            get {
                return ((string)(this["QuotaCatalogConfig"]));
            }
            set {
                this["QuotaCatalogConfig"] = value;
            }
        }
    }
}
