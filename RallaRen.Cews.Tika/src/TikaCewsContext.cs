/*
 * Lazily creates one logger named for TikaCews. When an HTTP context exists, logging is first
 * reconfigured from Logger.config and a Logs folder mapped under the web application.
 */
using System.Web;

using RallaRen.Logging;

namespace RallaRen.Cews.Tika
{
	public class TikaCewsContext
	{
		private static ILogger logger;
		public static ILogger Logger
		{
			get
			{
				if (logger == null)
				{
					if (HttpContext.Current != null)
						LogManager.Reconfigure(HttpContext.Current.Server.MapPath("Logger.config"), HttpContext.Current.Server.MapPath("Logs"));

					logger = LogManager.GetLogger(typeof(TikaCews));
				}
				return logger;
			}
		}
	}
}
