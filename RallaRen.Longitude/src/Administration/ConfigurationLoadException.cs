/*
 * Exception that always carries the same fixed message and keeps the configuration file path given
 * to either constructor, readable through ConfigurationFilePath. The second constructor also keeps
 * the causing exception as its inner exception.
 */
using System;

namespace RallaRen.Longitude.Administration
{
    public class ConfigurationLoadException : ConfigurationException
    {
        private const string ErrorMessage = "Cannot load configuration file.";
        private string m_ConfigurationFilePath;

        public ConfigurationLoadException(string configFilePath)
            : base(ErrorMessage)
        {
            m_ConfigurationFilePath = configFilePath;
        }

        public ConfigurationLoadException(string configFilePath, Exception innerException)
            : base(ErrorMessage, innerException)
        {
            m_ConfigurationFilePath = configFilePath;
        }

        public string ConfigurationFilePath
        {
            get { return m_ConfigurationFilePath; }
        }
    }
}
