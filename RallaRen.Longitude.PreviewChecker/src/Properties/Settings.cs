namespace RallaRen.Longitude.PreviewChecker.Properties {
    
    /// <summary>
    /// The application's settings (applicationSettings section of its .config file).
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Folder of the FAST proxy service's logs; empty means the service's own folder.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FastProxyLogsPath {
            get {
                return ((string)(this["FastProxyLogsPath"]));
            }
        }
    }
}
