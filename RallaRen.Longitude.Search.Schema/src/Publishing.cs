/*
 * Holds one compile-time constant, made by joining a private const prefix with Category.
 */
namespace RallaRen.Longitude.Search.Schema
{
  public sealed class Publishing
  {
    private const string m_Prefix = "urn:schemas-microsoft-com:publishing:";
    public const string CategorySchemaName = m_Prefix + "Category";
  }
}
