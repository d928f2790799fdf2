using System;
using System.IO;
using System.Xml.Serialization;

namespace RallaRen.DocumentConversion
{
    /// <summary>
    /// Reads conversion engine configuration section and font mapping given config files. 
    /// </summary>
    public sealed class Settings
    {
        private const string FontMappingXml = "FontMapping.xml";
        private const string FontMappingCfg = "FontMapping.config";
        private const string ConvEngineXml = "ConversionEngine.xml";
        private const string ConvEngineCfg = "ConversionEngine.config";
        private const string LoggerConfigurationFileCfg = "logger.config";

        /// <summary>
        /// Volatile so the unlocked first check in Default sees a fully published instance from
        /// another thread.
        /// </summary>
        private static volatile Settings instance = null;
        private static Object sync = new Object();
        private FontMapping _fontMapping;
        private Configuration _configuration;

        private string loggerConfigurationFileField;

        private Settings()
        {
            this.loggerConfigurationFileField = LoggerConfigurationFileCfg;
        }

        /// <summary>
        /// Gets default conversion engine configuration based on executable.configuration file
        /// </summary>
        public static Settings Default
        {
            get
            {
                // Re-enters the lock whenever either section is still null, so a file that failed
                // to load is retried on every access.
                if ((instance == null) || (instance._configuration == null) ||
                    (instance._fontMapping == null))
                {
                    lock (sync)
                    {
                        // Second check inside the lock keeps two threads from each creating an
                        // instance.
                        if (instance == null)
                        {
                            instance = new Settings();
                        }

                        if (instance._configuration == null)
                        {
                            instance.LoadConfiguration();
                        }                                          

                        if (instance._fontMapping == null)
                        {
                            instance.LoadFontMapping();
                        }
                    }
                }
                return instance; 
            }
        }

        /// <summary>
        /// Font mapping configuration file 
        /// </summary>
        private static string FontMappingFile
        {
            get {
                // The .xml file wins when both exist; paths are relative to the process working
                // directory.
                return File.Exists(FontMappingXml) ? FontMappingXml : FontMappingCfg; 
            }
        }

        /// <summary>
        /// Conversion Engine Configuration file section.
        /// </summary>
        private static string ConversionEngineFile
        {
            get
            {
                return File.Exists(ConvEngineXml) ? ConvEngineXml : ConvEngineCfg;
            }
        }
        
        /// <summary>
        /// Gets the FontMapping stored in default configuration file. 
        /// </summary>
        public FontMapping FontMapping
        {
            get
            {
                return this._fontMapping;
            }
        }


        /// <summary>
        /// Any failure is swallowed and leaves _fontMapping null, so the FontMapping property can
        /// return null and Default will try loading again.
        /// </summary>
        private void LoadFontMapping()
        {
            try
            {
                using (FileStream stream = File.OpenRead(FontMappingFile))
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(FontMapping));

                    _fontMapping = (FontMapping)deserializer.Deserialize(stream);
                }
                Console.WriteLine("Loaded font mapping from file: {0}", Path.GetFullPath(FontMappingFile));
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Loads font mapping from the provided stream 
        /// </summary>
        /// <param name="fontMappingStream">Input stream containing the configuration section 
        /// for font mapping.</param>
        public void LoadFontMapping(Stream fontMappingStream)
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(FontMapping));

            // Replaces any mapping already loaded; deserialization errors propagate to the caller,
            // unlike the file-based load.
            this._fontMapping = (FontMapping)deserializer.Deserialize(fontMappingStream);
        }

        /// <summary>
        /// Gets the conversion engine parameters.
        /// </summary>
        public Configuration Configuration
        {
            get
            {
                return this._configuration;
            }
        }

        /// <summary>
        /// Any failure is swallowed and leaves _configuration null; Configuration then returns null
        /// until a later load succeeds.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                using (FileStream stream = File.OpenRead(ConversionEngineFile))
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(Configuration));

                    _configuration = (Configuration)deserializer.Deserialize(stream);
                }
                Console.WriteLine("Loaded configuration file: {0}", Path.GetFullPath(ConversionEngineFile));

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the conversion engine parameters from input file 
        /// </summary>
        /// <param name="file">File containing the configuration values</param>
        internal void LoadConfiguration(string file)
        {
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(Configuration));

                    _configuration = (Configuration)deserializer.Deserialize(stream);
                }
                Console.WriteLine("Loaded configuration file: {0}", Path.GetFullPath(file));

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the conversion engine parameters from input stream.
        /// </summary>
        /// <param name="engineStream">Stream containing the configuration section for
        /// conversion engine parameters.</param>
        public void LoadConfiguration(Stream engineStream)
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(Configuration));

            // Replaces the current configuration; deserialization errors propagate to the caller.
            this._configuration = (Configuration)deserializer.Deserialize(engineStream);
        }

        /// <summary>
        /// Gets or sets the log4net configuration file path
        /// </summary>
        public string LoggerConfigurationFile
        {
            get
            {
                return this.loggerConfigurationFileField;
            }

            set
            {
                if (value != this.loggerConfigurationFileField)
                {
                    this.loggerConfigurationFileField = value;
                }
            }
        }

 
    }
}
