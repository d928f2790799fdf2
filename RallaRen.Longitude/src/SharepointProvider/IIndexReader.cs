/*
 * Contract for reading indexed documents by least session ID into a table, and for deleting a
 * document's metadata.
 */
using System.Data;
using System.Data.SqlClient;
using RallaRen.Logging;
using RallaRen.Longitude.Administration;

namespace RallaRen.Longitude.SharepointProvider
{
	public interface IIndexReader
	{
		DataTable GetDocumentsBySessionID(int leastSessionID);

        bool DeleteMetadata(string documentUri);
	}
}
