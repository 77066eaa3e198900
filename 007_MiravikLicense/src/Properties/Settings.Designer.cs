namespace Miravik.License.Properties;

[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.11.0.0")]
internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

	private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

	public static Settings Default {
		get {
			return defaultInstance;
		}
	}

	[global::System.Configuration.ApplicationScopedSettingAttribute()]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Configuration.DefaultSettingValueAttribute("<database-password>")]
	[global::System.Configuration.SettingsDescriptionAttribute("用户登录和权限Sqlite数据库密码")]
	public string DatabasePassword {
		get {
			return ((string)(this["DatabasePassword"]));
		}
	}
}
