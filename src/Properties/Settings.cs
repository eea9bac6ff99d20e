namespace CrashCatcher.Properties {
	// the application settings, in the form the settings designer gives them; a host program
	// overrides EndpointURI in the applicationSettings section of its own .exe.config
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
		private static Settings defaultInstance = ( (Settings)( global::System.Configuration.ApplicationSettingsBase.Synchronized( new Settings() ) ) );

		public static Settings Default {
			get {
				return defaultInstance;
			}
		}

		[global::System.Configuration.ApplicationScopedSettingAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute( "http://localhost:8080/" )]
		public string EndpointURI {
			get {
				return ( (string)( this["EndpointURI"] ) );
			}
		}
	}
}
