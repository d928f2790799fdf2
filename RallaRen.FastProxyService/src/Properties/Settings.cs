/*
 * Gives the service its application-scoped settings as typed, read-only properties, all read
 * through one shared instance reached by Default. Each getter looks its value up by name in the
 * base class indexer and casts it to the property's type. A value absent from the config file
 * falls back to the string in the DefaultSettingValue attribute, which the settings base converts
 * to that type.
 */
namespace RallaRen.FastProxyService.Properties {
    
    /// <summary>
    /// The service's application settings (applicationSettings section of its .config file).
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the single instance so that reads from several threads go through the
        /// settings base one at a time; every caller gets this same wrapped object.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application-scoped settings have only a getter, so code cannot change them at run time,
        /// only the config file can.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int CheckConnectionIntervalInSeconds {
            get {
                // The indexer returns object, so this cast unboxes the value the settings base has
                // already converted to int.
                return ((int)(this["CheckConnectionIntervalInSeconds"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("%LocalLow%\\FastProxy\\Incoming")]
        public string FastIncomingFolder {
            get {
                // The lookup key must match the property name exactly, or the indexer finds no
                // such setting.
                return ((string)(this["FastIncomingFolder"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("%LocalLow%\\FastProxy\\Output")]
        public string FastOutputFolder {
            get {
                return ((string)(this["FastOutputFolder"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int PollingPeriod {
            get {
                return ((int)(this["PollingPeriod"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int NumberOfThreads {
            get {
                return ((int)(this["NumberOfThreads"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10000")]
        public int MaximumQueueLength {
            // The default string "10000" is converted to an int before this getter unboxes it.
            get {
                return ((int)(this["MaximumQueueLength"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public int PreviewMarkedForDeleteLimit {
            get {
                return ((int)(this["PreviewMarkedForDeleteLimit"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LogInputXml {
            // The default "False" parses to false, so leaving the setting out of the config file
            // gives false.
            get {
                return ((bool)(this["LogInputXml"]));
            }
        }
    }
}
