namespace Miravik.Excel.Properties {
    
    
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
        public string CommentConfig {
            get {
                return ((string)(this["CommentConfig"]));
            }
            set {
                this["CommentConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DataSortConfig {
            get {
                return ((string)(this["DataSortConfig"]));
            }
            set {
                this["DataSortConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RowColumnChangeConfig {
            get {
                return ((string)(this["RowColumnChangeConfig"]));
            }
            set {
                this["RowColumnChangeConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NumberTextGenerateConfig {
            get {
                return ((string)(this["NumberTextGenerateConfig"]));
            }
            set {
                this["NumberTextGenerateConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UnmergeContentJson {
            get {
                return ((string)(this["UnmergeContentJson"]));
            }
            set {
                this["UnmergeContentJson"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SolidifyWorksheetConfig {
            get {
                return ((string)(this["SolidifyWorksheetConfig"]));
            }
            set {
                this["SolidifyWorksheetConfig"] = value;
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
        public string CopyPasteManagerConfig {
            get {
                return ((string)(this["CopyPasteManagerConfig"]));
            }
            set {
                this["CopyPasteManagerConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BeautifulTable {
            get {
                return ((string)(this["BeautifulTable"]));
            }
            set {
                this["BeautifulTable"] = value;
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
        public string AutoOutlineConfig {
            get {
                return ((string)(this["AutoOutlineConfig"]));
            }
            set {
                this["AutoOutlineConfig"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string btnRoundingIncludeFormula {
            get {
                return ((string)(this["btnRoundingIncludeFormula"]));
            }
            set {
                this["btnRoundingIncludeFormula"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string btnRangeSortType {
            get {
                return ((string)(this["btnRangeSortType"]));
            }
            set {
                this["btnRangeSortType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string btnRangeSortRange {
            get {
                return ((string)(this["btnRangeSortRange"]));
            }
            set {
                this["btnRangeSortRange"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string btnRangeSortOrder {
            get {
                return ((string)(this["btnRangeSortOrder"]));
            }
            set {
                this["btnRangeSortOrder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string btnRangeSortColumn {
            get {
                return ((string)(this["btnRangeSortColumn"]));
            }
            set {
                this["btnRangeSortColumn"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public string btnAddSubMultDivisionOperandValue {
            get {
                return ((string)(this["btnAddSubMultDivisionOperandValue"]));
            }
            set {
                this["btnAddSubMultDivisionOperandValue"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool btnAddSubMultDivisionUseFormula {
            get {
                return ((bool)(this["btnAddSubMultDivisionUseFormula"]));
            }
            set {
                this["btnAddSubMultDivisionUseFormula"] = value;
            }
        }
    }
}
