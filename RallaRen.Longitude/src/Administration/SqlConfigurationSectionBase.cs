/*
 * Base for configuration sections that load from and save to a database connection.
 */
using System.Data.Common;

namespace RallaRen.Longitude.Administration
{
	public abstract class SqlConfigurationSectionBase : ConfigurationSectionBase
	{
		public abstract void Load(DbConnection conn);
		public abstract void Save(DbConnection conn);
	}
}
