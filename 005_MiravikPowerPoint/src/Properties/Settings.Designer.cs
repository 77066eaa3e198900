namespace Miravik.PowerPoint.Properties {
    
    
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
        public string ChartBuilder {
            get {
                return ((string)(this["ChartBuilder"]));
            }
            set {
                this["ChartBuilder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ColorApertureConfig {
            get {
                return ((string)(this["ColorApertureConfig"]));
            }
            set {
                this["ColorApertureConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CombineMotionConfig {
            get {
                return ((string)(this["CombineMotionConfig"]));
            }
            set {
                this["CombineMotionConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DesignTemplate {
            get {
                return ((string)(this["DesignTemplate"]));
            }
            set {
                this["DesignTemplate"] = value;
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
        public string FontColorConfig {
            get {
                return ((string)(this["FontColorConfig"]));
            }
            set {
                this["FontColorConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string GradientOverlay {
            get {
                return ((string)(this["GradientOverlay"]));
            }
            set {
                this["GradientOverlay"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string GradientOverlayConfig {
            get {
                return ((string)(this["GradientOverlayConfig"]));
            }
            set {
                this["GradientOverlayConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ImageCropSidebar {
            get {
                return ((string)(this["ImageCropSidebar"]));
            }
            set {
                this["ImageCropSidebar"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InsertShapeConfig {
            get {
                return ((string)(this["InsertShapeConfig"]));
            }
            set {
                this["InsertShapeConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MatchColorsConfig {
            get {
                return ((string)(this["MatchColorsConfig"]));
            }
            set {
                this["MatchColorsConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MergeSlidesConfig {
            get {
                return ((string)(this["MergeSlidesConfig"]));
            }
            set {
                this["MergeSlidesConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MotionPresetsConfig {
            get {
                return ((string)(this["MotionPresetsConfig"]));
            }
            set {
                this["MotionPresetsConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PicturesSFXConfig {
            get {
                return ((string)(this["PicturesSFXConfig"]));
            }
            set {
                this["PicturesSFXConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SpecialSelectConfig {
            get {
                return ((string)(this["SpecialSelectConfig"]));
            }
            set {
                this["SpecialSelectConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TextAdjustConfig {
            get {
                return ((string)(this["TextAdjustConfig"]));
            }
            set {
                this["TextAdjustConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TextStyleLibraryConfig {
            get {
                return ((string)(this["TextStyleLibraryConfig"]));
            }
            set {
                this["TextStyleLibraryConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TurnPicturesConfig {
            get {
                return ((string)(this["TurnPicturesConfig"]));
            }
            set {
                this["TurnPicturesConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string VertexToolsConfig {
            get {
                return ((string)(this["VertexToolsConfig"]));
            }
            set {
                this["VertexToolsConfig"] = value;
            }
        }
    }
}
