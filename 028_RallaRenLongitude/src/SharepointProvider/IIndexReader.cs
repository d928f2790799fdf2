using System.Data;
using System.Data.SqlClient;
using RallaRen.Longitude.Common.WebServicesAccessors;
using RallaRen.Longitude.BALayer.WebServices;
using RallaRen.Logging;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Common.Utility;

namespace RallaRen.Longitude.SharepointProvider
{
	public interface IIndexReader
	{
		/// <summary>
		/// Returns the documents for the given session ID.
		/// </summary>
		DataTable GetDocumentsBySessionID(int leastSessionID);

        bool DeleteMetadata(string documentUri);
	}
}
