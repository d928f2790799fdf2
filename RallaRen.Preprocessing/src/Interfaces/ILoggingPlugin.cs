namespace RallaRen.Preprocessing.Interfaces
{
	/// <summary>
	/// A plugin that writes to the host's log.
	/// </summary>
	public interface ILoggingPlugin
	{
		void InitializeLogging(Logger logger);
	}
}
