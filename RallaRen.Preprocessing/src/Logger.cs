using System;

namespace RallaRen.Preprocessing
{
	/// <summary>
	/// The host's log methods, handed to a plugin through ILoggingPlugin.InitializeLogging.
	/// </summary>
	public class Logger
	{
		public Action<string, Exception> Debug;
		public Action<string, Exception> Info;
		public Action<string, Exception> Error;
	}
}
