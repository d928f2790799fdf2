using Microsoft.Data.SqlClient;
using System.Data;

namespace RallaRen.Longitude.Storage.SqlServer
{
	/// <summary>
	/// Provides static method access to prepared commands for the document storage reader.
	/// </summary>
	internal class StorageReaderCommands
	{
        #region Constants
        
        private static readonly string GetDocumentCountSpName;
		#endregion


		#region Constructors

		static StorageReaderCommands()
		{
			// Unlike the other command classes, commands here are built fresh on each call rather
			// than cloned from a template.
			GetDocumentCountSpName = "sp_GetDocumentCount";
		}


		#endregion


		#region Methods

		public static SqlCommand GetDocumentCountCommand()
		{
			return new SqlCommand() { CommandType = CommandType.StoredProcedure, CommandText = GetDocumentCountSpName };
		}
		#endregion
	}
}
