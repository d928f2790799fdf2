/*
 * Because the SQL storage constructor is internal, this is how outside callers obtain an
 * IConfigurationStorage.
 */
namespace RallaRen.Library.ConfigurationStorageDAL
{
	public class ConfigurationStorageFactory
	{
		public static IConfigurationStorage GetInstance(string connectionString)
		{
			return new SQLConfigurationStorage(connectionString);
		}
	}
}
