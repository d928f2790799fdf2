/*
 * Loads the import server's settings into one lazily created, shared instance. The install
 * directory comes from a machine registry key, and the configuration file under it is read and
 * checked against an embedded XSD schema. Each element directly under the root Configuration
 * element is matched by name to a section type, created, filled from its own XML, and stored by
 * name. The Database and ImportProcess properties read those stored sections. Save writes every
 * stored section back under a new root element, and Connect and Disconnect change the Database
 * section and save at once.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Reflection;
using Microsoft.Win32;
using System.Security;
using System.Text;
using RallaRen.Library.DAL.Interface;

namespace RallaRen.Longitude.Administration
{
	public sealed class ServerSettings
	{
		/// <summary>
		/// Opened first; the Wow6432Node path below is tried only when this key is absent.
		/// </summary>
		public const string ProductRegistryKey = @"Software\Rennetec RallaRen\Smart Previews Import Server";
		public const string ProductRegistryKey64bit = @"Software\Wow6432Node\Rennetec RallaRen\Smart Previews Import Server";
		const string ProductKeyInstallValue = "Install";

		/// <summary>
		/// Guards the null check and creation in Current so two first callers do not both load the
		/// file.
		/// </summary>
		static object m_CurrentLock = new object();
		static ServerSettings m_Current = null; 

		const string ProductRegistryKeyNotFound = "Registry key not found";
		const string ProductRegistryKeyCorrupted = "Registry is corrupted";
		const string ConfigurationFileNotFound = @"The configuration file ""{0}"" does not exist";
		const string SectionName = "Configuration";

		const string ConfigurationFileName = "Configuration.xml";

		const string InvalidConfigurationSchema = "Invalid configuration file";

		/// <summary>
		/// Section objects keyed by their element name; filled while reading the file and written
		/// back by Serialize.
		/// </summary>
		private Hashtable m_Sections = new Hashtable();

		const string LogFolderName = "Log";

		const string ConfFolderName = "Conf";

		private string m_InstallDirectory;

		/// <summary>
		/// Only element names listed here are accepted under the root; any other name makes reading
		/// the file fail.
		/// </summary>
		private Hashtable m_SectionNamesToSectionTypes = new Hashtable();

		private ServerSettings()
        {            
			m_SectionNamesToSectionTypes["Database"] = typeof(DatabaseConfigurationSection);
			m_SectionNamesToSectionTypes["ImportProcess"] = typeof(ImportProcessConfigurationSection);
		}

		/// <summary>
		/// The first access reads the registry and the file. If loading throws, m_Current stays
		/// null, so the next access tries again.
		/// </summary>
		public static ServerSettings Current
		{
			get
			{
				lock (m_CurrentLock)
				{
					if (m_Current == null)
					{
						m_Current = LoadServerSettings();
					}
				}
				return m_Current;
			}
		}

        /// <summary>
        /// Database is checked before ImportProcess, so a database problem is reported first.
        /// </summary>
        public void EnsureConfiguration()
        {
            Database.Validate();
            ImportProcess.Validate();
        }

		/// <summary>
		/// The next read of Current then reloads from the registry and disk.
		/// </summary>
		public static void Reset()
		{
			m_Current = null;
		}

		private static ServerSettings LoadServerSettings()
		{
			string installDir = ServerSettings.GetInstallDirectory();
			ServerSettings current = new ServerSettings();
			current.Load(installDir);
			return current;
		}

		/// <summary>
		/// Skips the registry and uses the given directory, replacing any instance already cached
		/// in Current.
		/// </summary>
		internal static void LoadServerSettings(string installDirectory)
		{
			ServerSettings current = new ServerSettings();
			current.Load(installDirectory);
			m_Current = current;

		}

		/// <summary>
		/// A missing file raises FileNotFoundException before any parsing. ConfigurationException
		/// passes through unchanged, and every other failure is wrapped with the file path.
		/// </summary>
		private void Load(string installDir)
		{
			m_InstallDirectory = installDir;
			string fileName = GetConfigurationFilePath(installDir);

			if (!File.Exists(fileName))
			{
				throw new FileNotFoundException(String.Format(ConfigurationFileNotFound, fileName));
			}

			try
			{
				DeserializeConfiguration(fileName);
			}
			catch (Exception e)
			{
				if (e is ConfigurationException)
				{
					throw;
				}
				else
				{
					throw new ConfigurationLoadException(ConfigurationFilePath, e);
				}
			}
		}

		public void Save()
		{
			Save(ConfigurationFilePath);
		}

		/// <summary>
		/// FileMode.Create truncates an existing file, and FileShare.None keeps other handles off
		/// it while the sections are written.
		/// </summary>
		internal void Save(string filePath)
		{
			using (FileStream output = File.Open(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			{
				Serialize(output);
			}
		}

		/// <summary>
		/// Locking the instance keeps the connection string change and its save together against a
		/// concurrent Disconnect.
		/// </summary>
		internal void Connect(string farmDbConnectionString)
		{
			lock (this)
			{
				Database.ConnectionString = farmDbConnectionString;
				Save();
			}
		}

		public void Disconnect()
		{
			lock (this)
			{
				Database.RemoveConnectionString();
				Save();
			}
		}

		/// <summary>
		/// A missing key or a missing Install value gives a ConfigurationException. Any other
		/// failure, such as a value that is not a string, is wrapped as a corrupted registry. The
		/// key is closed on every path.
		/// </summary>
		private static string GetInstallDirectory()
		{
			RegistryKey productRegKey = null;
			try
			{
				productRegKey = Registry.LocalMachine.OpenSubKey(ProductRegistryKey);
				if (productRegKey == null)
				{
					productRegKey = Registry.LocalMachine.OpenSubKey(ProductRegistryKey64bit);
					if (productRegKey == null)
					{
						throw new ConfigurationException(ProductRegistryKeyNotFound); 
					}
				}
                string directoryValue = (string)productRegKey.GetValue(ProductKeyInstallValue);
                if (directoryValue == null)
                {
                    throw new ConfigurationException(ProductRegistryKeyCorrupted); 
                }
                
                return directoryValue;
            }
			catch (Exception e)
			{
				if (e is ConfigurationException)
				{
					throw;
				}
				else
				{
					throw new ConfigurationException(ProductRegistryKeyCorrupted, e);
				}
			}
			finally
			{
				if (productRegKey != null)
				{
					productRegKey.Close();
					productRegKey = null;
				}
			}
		}

		/// <summary>
		/// For example, "C:\App" gives "C:\App\Conf\Configuration.xml", which is the same path
		/// ConfigurationFilePath builds from InstallDirectory.
		/// </summary>
		public static string GetConfigurationFilePath(string installDir)
		{
			return Path.Combine(Path.Combine(installDir, ConfFolderName), ConfigurationFileName);
		}

		/// <summary>
		/// Throwing from the handler stops reading at the first schema violation instead of
		/// collecting warnings.
		/// </summary>
		private void validatingReader_ValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs e)
		{
			throw new ConfigurationLoadException(ConfigurationFilePath, e.Exception);
		}

		/// <summary>
		/// The schema is read from the assembly's embedded resource. The same handler reports
		/// errors in the schema itself.
		/// </summary>
		private XmlReaderSettings GetDeserializationSettings()
		{
			XmlSchema schema;
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.ValidationType = ValidationType.Schema;
			ValidationEventHandler validator = new ValidationEventHandler(this.validatingReader_ValidationEventHandler);

			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(XmlConfigurationSectionBase.SchemaResourceName))
			{
				schema = XmlSchema.Read(stream, validator);
			}
			settings.Schemas.Add(schema);
			return settings;
		}

		/// <summary>
		/// The first element must be the Configuration root. Every later element is read whole with
		/// ReadOuterXml, so its nested elements are never seen here as sections of their own.
		/// </summary>
		private void DeserializeConfiguration(Stream stream)
		{
			XmlReader reader = XmlReader.Create(stream, GetDeserializationSettings());
			bool foundRootElement = false;
			bool readNext = true;
			// Read is skipped whenever readNext is false, so the node that ReadOuterXml left the
			// reader on is examined instead of passed over.
			while (!readNext || reader.Read())
			{
				readNext = true;
				if (reader.NodeType == XmlNodeType.Element)
				{
					if (!foundRootElement)
					{
						if (SectionName != reader.Name)
						{
							throw new ArgumentException(InvalidConfigurationSchema);
						}
						foundRootElement = true;
					}
					else
					{
						string name = reader.Name;
						string xml = reader.ReadOuterXml();
						// ReadOuterXml already moved to the node after the section.
						readNext = false;

						if (m_SectionNamesToSectionTypes[name] != null)
						{
							// A fresh section object is made for each element. If the same name
							// appears twice, the later one replaces the earlier in m_Sections.
							ConfigurationSectionBase section = (ConfigurationSectionBase)Activator.CreateInstance((Type)m_SectionNamesToSectionTypes[name]);

							try
							{

								((XmlConfigurationSectionBase)section).Deserialize(xml);
								m_Sections[name] = section;
							}
							catch (Exception e)
							{
								throw section.CreateException(e);
							}

						}
						else
						{
							throw new ArgumentException(InvalidConfigurationSchema);
						}
					}
				}
			}
		}
		private void DeserializeConfiguration(string fileName)
		{
			using (FileStream reader = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				DeserializeConfiguration(reader);
			}
		}

		/// <summary>
		/// Writes the root with the configuration namespace as default plus xsd and xsi prefixes.
		/// The sections follow in Hashtable enumeration order, which is not defined.
		/// </summary>
		private void Serialize(Stream outputStream)
		{
			XmlTextWriter writer = new XmlTextWriter(outputStream, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			writer.Indentation = 1;
			writer.IndentChar = '\t';
			writer.WriteStartDocument();
			writer.WriteStartElement(SectionName);
			writer.WriteAttributeString("xmlns", null, XmlConfigurationSectionBase.ConfigurationXmlNamespace);
			writer.WriteAttributeString("xmlns:xsd", null, XmlConfigurationSectionBase.XsdNamespace);
			writer.WriteAttributeString("xmlns:xsi", null, XmlConfigurationSectionBase.XsiNamespace);
			foreach (ConfigurationSectionBase section in m_Sections.Values)
			{
				((XmlConfigurationSectionBase)section).Serialize(writer);
			}
			writer.WriteEndElement();
			writer.WriteEndDocument();
			// Pushes buffered output into the stream before the caller's using block closes it.
			writer.Flush();
		}

		#region properties
		/// <summary>
		/// Returns null when the file had no ImportProcess element.
		/// </summary>
		public ImportProcessConfigurationSection ImportProcess
		{
			get
			{
                return (ImportProcessConfigurationSection)m_Sections["ImportProcess"];
			}
		}

		/// <summary>
		/// Whatever section is assigned here is what the next Save writes.
		/// </summary>
		public DatabaseConfigurationSection Database
		{
			get
			{
                return (DatabaseConfigurationSection)m_Sections["Database"];
			}
			set
			{
                m_Sections["Database"] = value;
			}

		}

		public string InstallDirectory
		{
			get { return m_InstallDirectory; }
		}

		/// <summary>
		/// For example, "C:\App" gives "C:\App\Log".
		/// </summary>
		public string LogDirectory
		{
			get
			{
				return Path.Combine(InstallDirectory, LogFolderName);
			}
		}

		public string ConfigurationDirectory
		{
			get
			{
				return Path.Combine(InstallDirectory, ConfFolderName);
			}
		}

		public string ConfigurationFilePath
		{
			get {return Path.Combine(ConfigurationDirectory, ConfigurationFileName);}
		}


		#endregion
	}
}
