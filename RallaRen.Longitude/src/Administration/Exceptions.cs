/*
 * Declares the exceptions raised for configuration and settings failures, each with the usual
 * three constructors that pass the message and any inner exception to the base. The configuration
 * ones form a chain (general, section, database section), so a handler can catch at whichever
 * level it needs.
 */
using System;


namespace RallaRen.Longitude.Administration{

	[Serializable]
	public class ConfigurationException : ApplicationException 
	{
    public ConfigurationException()
    {
    }
		public ConfigurationException(string errorMessage) : base(errorMessage){}

    public ConfigurationException(string errorMessage, Exception innerException): base(errorMessage, innerException){}
	}


	/// <summary>
	/// Derives from ConfigurationException, so a catch for that type also receives this one and its
	/// database subclass.
	/// </summary>
	public class ConfigurationSectionException : ConfigurationException 
	{
    public ConfigurationSectionException()
    {
    }
		public ConfigurationSectionException(string msg) : base(msg){}
    public ConfigurationSectionException(string msg, Exception e) : base(msg, e) { }
	}

	public class DatabaseConfigurationSectionException : ConfigurationSectionException 
	{
    public DatabaseConfigurationSectionException()
    {
    }
		public DatabaseConfigurationSectionException(string msg) : base(msg){}
    public DatabaseConfigurationSectionException(string msg, Exception e) : base(msg, e) { }
	}


  /// <summary>
  /// thrown when the Longitude service can't save down the settings in the web.config
  /// </summary>
  [Serializable]
  public class CannotSaveFarmSettingsException : ApplicationException
	{
    /// <summary>
    /// Derives straight from ApplicationException, so a handler for ConfigurationException does not
    /// catch it.
    /// </summary>
    public CannotSaveFarmSettingsException()
    {
    }
    public CannotSaveFarmSettingsException(string msg) : base(msg){}
  public CannotSaveFarmSettingsException(string msg, Exception innerException) : base(msg, innerException) { }
	}


}
