/*
 * Base exception for configuration storage failures; it derives from ApplicationException and can
 * wrap the underlying exception as its inner cause.
 */
using System;

namespace RallaRen.Library.ConfigurationStorageDAL.Exception
{
	[Serializable()]
	public class ConfigurationStorageException : System.ApplicationException
	{
		public ConfigurationStorageException(string message) : base(message)
		{}

		public ConfigurationStorageException(string message, System.Exception ex) : base(message, ex)
		{}
	}
}
