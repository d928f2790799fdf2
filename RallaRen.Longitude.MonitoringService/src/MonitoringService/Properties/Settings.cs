/*
 * Gives the monitoring service read-only access to its application-scoped settings through one
 * shared instance. Each property reads its own key from the ApplicationSettingsBase indexer and
 * casts the value to the property's declared type. When the config file has no entry for a key,
 * the string in the DefaultSettingValue attribute is converted and used instead.
 */
namespace RallaRen.Longitude.MonitoringService.Properties {
    
    /// <summary>
    /// The service's application settings (applicationSettings section of its .config file).
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized. The
        /// static initializer creates it once per AppDomain.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                // Every caller gets this same wrapped instance, so all of them see the values that
                // were loaded once.
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application-scoped settings have no setter, so these values can change only through the
        /// config file. The base class loads them lazily on first access.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Normal")]
        public string Mode {
            get {
                // The indexer key must match the property name exactly. If the property is renamed
                // and the key is not, reading it throws a settings-property-not-found error.
                return ((string)(this["Mode"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string IncomingFolderV3 {
            // The default is an empty string, not null, so callers get "" when the setting is not
            // configured.
            get {
                return ((string)(this["IncomingFolderV3"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FileTypeToExcludeV3 {
            get {
                return ((string)(this["FileTypeToExcludeV3"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int IncomingFolderSizeMb {
            get {
                // The default "0" is converted to int by the settings provider before this cast
                // unboxes it.
                return ((int)(this["IncomingFolderSizeMb"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int SpaceUnAvailableWaitSecs {
            get {
                return ((int)(this["SpaceUnAvailableWaitSecs"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("95")]
        public int PercentFreeSpaceCheck {
            get {
                // The default "95" becomes the int 95.
                return ((int)(this["PercentFreeSpaceCheck"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:10:00")]
        public global::System.TimeSpan SessionLifetime {
            get {
                // The default "00:10:00" is parsed with TimeSpan syntax as ten minutes.
                return ((global::System.TimeSpan)(this["SessionLifetime"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int MaxSessionDocAmount {
            get {
                return ((int)(this["MaxSessionDocAmount"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public long MinFreeSpace {
            get {
                // The cast is to long because the declared property type is long, so a boxed value
                // of another type would not unbox here.
                return ((long)(this["MinFreeSpace"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:05")]
        public global::System.TimeSpan FileCheckTimeout {
            get {
                // The default "00:00:05" parses as five seconds, and the AccessCheckTimeout
                // default below, "00:01:00", parses as one minute.
                return ((global::System.TimeSpan)(this["FileCheckTimeout"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:01:00")]
        public global::System.TimeSpan AccessCheckTimeout {
            get {
                return ((global::System.TimeSpan)(this["AccessCheckTimeout"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public int MaxQueueSize {
            get {
                return ((int)(this["MaxQueueSize"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int NumberOfWorkerThreads {
            get {
                return ((int)(this["NumberOfWorkerThreads"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Debug {
            get {
                // The default "False" parses as the bool false.
                return ((bool)(this["Debug"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int ConnectionCheckingInterval {
            get {
                // The default "5" becomes the int 5, like the other int settings.
                return ((int)(this["ConnectionCheckingInterval"]));
            }
        }
    }
}
