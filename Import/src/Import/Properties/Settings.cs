/*
 * Exposes read-only, application-scoped configuration values through one shared, synchronized
 * instance. Each property reads its value from the base settings store by key and casts it to the
 * declared type. If the config file leaves a value out, the value in its DefaultSettingValue
 * attribute is used.
 */
using System;
namespace Import.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        /// <summary>
        /// ApplicationSettingsBase.Synchronized wraps the instance so that threads can share it
        /// through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// The default "12:00:00" parses as a TimeSpan of 12 hours. ConfigureImporter passes this
        /// as the importer's FileAgeLimit except for one search service type, which gets 10 ms
        /// instead.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("12:00:00")]
        public global::System.TimeSpan FileAgeLimit {
            get {
                return ((global::System.TimeSpan)(this["FileAgeLimit"]));
            }
        }
        
        /// <summary>
        /// The value is in seconds. ConfigureImporter turns it into a TimeSpan with FromSeconds, so
        /// the default 300 becomes five minutes.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SettingsDescriptionAttribute("Timeout in seconds")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("300")]
        public int ConversionTimeout {
            get {
                return ((int)(this["ConversionTimeout"]));
            }
        }
        
        /// <summary>
        /// An empty value makes GetContainer apply the unnamed Unity container configuration. Any
        /// other value selects the container with that name.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UnityContainerName {
            get {
                return ((string)(this["UnityContainerName"]));
            }
        }
        
        /// <summary>
        /// Megabytes. ConfigureImporter multiplies this by 1024 twice as a long, so the default
        /// 1024 becomes 1,073,741,824 bytes.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1024")]
        public long MemoryUsageLimitMb {
            get {
                return ((long)(this["MemoryUsageLimitMb"]));
            }
        }
        
        /// <summary>
        /// Copied into FileDocumentFactory.ThreadsToCalculateMd5.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int NumberOfMD5Threads {
            get {
                return ((int)(this["NumberOfMD5Threads"]));
            }
        }
    }
}
