/*
 * Holds the import process settings: the source directory, an optional temporary directory and an
 * optional metadata file extension, kept in the shared configuration items and written as XML.
 * Setters and Validate check the values, and the getters supply defaults for the two optional
 * ones. Serialize drops the optional ones that were never set, so the defaults are not persisted
 * as configured values.
 */
namespace RallaRen.Longitude.Administration
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    /// <summary>
    /// Represents import process settings.
    /// </summary>
    [XmlRoot("ImportProcess")]
    public class ImportProcessConfigurationSection : XmlConfigurationSectionBase
    {
        public const string SectionName = "ImportProcess";

        private const string ImportSourceDirectoryElement = "ImportSourceDirectory";
        private const string ImportTemporaryDirectoryElement = "ImportTemporaryDirectory";
        private const string InvalidImportProcessConfiguration = "The Import process configuration settings are invalid";
        private const string ImportMetadataFileExtensionElement = "ImportMetadataFileExtension";
        
        private const string DEFAULT_METADATAFILE_EXTENSION = "lmf";

        public ImportProcessConfigurationSection()
        {
        }

        #region Properties

        /// <summary>
        /// Gets or sets the import source directory.
        /// </summary>
        /// <value>The import source directory.</value>
        public string ImportSourceDirectory
        {
            get { return (string)m_ConfigurationItems[ImportSourceDirectoryElement]; }
            set
            {
                ValidateDirectory(value);
                m_ConfigurationItems[ImportSourceDirectoryElement] = value;
            }
        }
        
        /// <summary>
        /// Gets the import metadata file extension.
        /// </summary>
        /// <value>The media extension.</value>
        public string ImportMetadataFileExtension
        {
            get 
            {
                // Null and empty both fall back to "lmf"; the stored item itself is left
                // untouched.
                return !string.IsNullOrEmpty((string)m_ConfigurationItems[ImportMetadataFileExtensionElement]) ? (string)m_ConfigurationItems[ImportMetadataFileExtensionElement] : DEFAULT_METADATAFILE_EXTENSION;
            }
            // An empty or null value is stored as "lmf", so a set value is never empty.
            set { m_ConfigurationItems[ImportMetadataFileExtensionElement] = ValidateRequiredValue(value, false, DEFAULT_METADATAFILE_EXTENSION); }
        }

        /// <summary>
        /// Gets the import temporary directory.
        /// </summary>
        /// <value>The import temporary directory.</value>
        public string ImportTemporaryDirectory
        {
            get
            {
                string tempDirectory = (string)m_ConfigurationItems[ImportTemporaryDirectoryElement];
                // Only null selects the system temp path; an empty string is returned as it is.
                if (tempDirectory == null)
                {
                    tempDirectory = Path.GetTempPath();
                }

                return tempDirectory;
            }

            set
            {
                ValidateDirectory(value);
                m_ConfigurationItems[ImportTemporaryDirectoryElement] = value;
            }
        }

        #endregion Properties

        internal override void Serialize(XmlTextWriter writer)
        {
            // The getters of these two return defaults when nothing is stored, so without the
            // overrides the serializer would write the temp path or "lmf" as if they had been
            // configured.
            string[] ignoredValues = new[] { ImportTemporaryDirectoryElement, ImportMetadataFileExtensionElement };
            var attOverrides = new XmlAttributeOverrides();
            foreach (string ignoredValue in ignoredValues)
            {
                // Each element is excluded only while its stored item is null; once it is set,
                // including by Validate, it is written.
                if (m_ConfigurationItems[ignoredValue] == null)
                {
                    var atts = new XmlAttributes();
                    atts.XmlIgnore = true;
                    attOverrides.Add(this.GetType(), ignoredValue, atts);
                }
            }

            this.Serialize(writer, attOverrides);
        }

        /// <summary>
        /// Validates the configuration.
        /// </summary>
        public override void Validate()
        {
            ValidateDirectory(ImportSourceDirectory);
            // When no temp directory is stored, this checks the system temp path returned by the
            // getter.
            ValidateDirectory(ImportTemporaryDirectory);
            // Writes the extension back through the setter, so after Validate the item is never
            // null and Serialize includes it.
            ImportMetadataFileExtension = ValidateRequiredValue(ImportMetadataFileExtension, false, DEFAULT_METADATAFILE_EXTENSION);
        }
        /// <summary>
        /// Validates the string value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="throwException">if set to <c>true</c> [throw exception].</param>
        /// <returns></returns>
        public string ValidateRequiredValue(string value, bool throwException, string fallbackValue)
        {
            // Example: ("", false, "lmf") returns "lmf", ("", true, "lmf") throws, and ("xml",
            // true, "") returns "xml".
            if (string.IsNullOrEmpty(value))
            {
                if (throwException || string.IsNullOrEmpty(fallbackValue))
                    throw new ArgumentNullException(ImportMetadataFileExtensionElement);

                value = fallbackValue;                
            }
            return value;
        }
        /// <summary>
        /// Creates the exception.
        /// </summary>
        /// <param name="e">The e.</param>
        /// <returns></returns>
        internal override ConfigurationException CreateException(Exception e)
        {
            return new ImportProcessConfigurationSectionException(InvalidImportProcessConfiguration, e);
        }
    }
}
