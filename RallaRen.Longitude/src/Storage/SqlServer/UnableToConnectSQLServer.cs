using System;
using System.Data.Common;

namespace RallaRen.Longitude.Storage.SqlServer
{
	/// <summary>
	/// Exception that indicates that SQL server is not availible,
	/// so connection is not possible. Mostly indicates that SQL service is down
	/// </summary>
	[Serializable]
	public class UnableToConnectSQLServer : DbException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="UnableToConnectSQLServer"/> class.
		/// </summary>
		public UnableToConnectSQLServer()
		{			
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UnableToConnectSQLServer"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="ex">The exception.</param>
		public UnableToConnectSQLServer(string message, Exception ex) : base(message, ex)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="UnableToConnectSQLServer"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		public UnableToConnectSQLServer(string message) : base(message)
		{
		}
	}
}
