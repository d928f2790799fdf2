/*
 * Builds an ILocalImportServerCreator from the URL of the current request, so it needs an
 * HttpContext.
 */
using System.Web;
using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.WebAdmin
{
	/// <summary>
	/// Servicing for server web URL detection, which mandatory for <see cref="ILocalImportServerCreator"/> implementation
	/// </summary>
	public class LocalImportServerCreatorHelper
	{
		#region Construction

		private LocalImportServerCreatorHelper()
		{
		}

		#endregion

		#region Other Members

		public static ILocalImportServerCreator Creator
		{
			get
			{
				return new LocalImportServerCreator(GetWebAppPath());
			}
		}

        private static string GetWebAppPath()
		{
            string fullUrl = HttpContext.Current.Request.Url.ToString();
			int lastSlashPosition = fullUrl.LastIndexOf("/");
            return fullUrl.Substring(0, lastSlashPosition + 1);
		}

		#endregion
	}
}
