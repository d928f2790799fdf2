namespace RallaRen.Library.DAL.Configuration
{
    /// <summary>
    /// Supplies the SQL Server connection string a repository works against.
    /// </summary>
    public interface ISqlConnectionStringProvider
    {
        string GetConnectionString();
    }
}
