/*
 * Raised when opening a connection to the configuration database fails: the message inserts the
 * database name into the format string, and the failure is kept as the inner exception.
 */
using System;

namespace RallaRen.Library.ConfigurationStorageDAL.Exception
{
	[Serializable()]
	public class UnableToConnectConfigurationDBException : ConfigurationStorageException
	{
		private const string UNABLE_TO_CONNECT_CONFIGURATIONDB = "Unable to connect to Configuration Database - {0}";

		public UnableToConnectConfigurationDBException(string ConfigurationDBName, System.Exception ex) : 
			base(string.Format(UNABLE_TO_CONNECT_CONFIGURATIONDB, ConfigurationDBName), ex)
		{}
	}
}
