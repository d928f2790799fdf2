using System;
using System.Data.SqlClient;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Security;

using RallaRen.Longitude.Administration;
 
namespace RallaRen.Longitude.Administration
{
	/// <summary>
	/// Describes how the import server was started and whether it is connected to the import
	/// services.
	/// </summary>
	public enum ImportServerMode
	{
		/// <summary>
		/// There is no connections to SvgImportService or TexisImportService.
		/// The Import Server was started manually from the Server Console 
		/// and no configuration was found.
		/// </summary>        
		OfflineMode,
		/// <summary>
		/// There are connections to SvgImportService or TexisImportService.
		/// </summary>
		OnlineMode,
		/// <summary>
		/// There are both, a conection to the service and a server running 
		/// manually from the Server Console.
		/// </summary>
		CombinedMode,
		/// <summary>
		/// The names the web administration uses for the same three modes.
		/// </summary>
		Offline = OfflineMode,
		Online = OnlineMode,
		Both = CombinedMode,
		/// <summary>
		/// The modes the preview generator process planner (RallaRen.Library.DocumentPreviewManager) reads: no generator processes,
		/// half the process budget, or none started at all.
		/// </summary>
		Production,
		CacheGeneration,
		Disabled
	}
}
