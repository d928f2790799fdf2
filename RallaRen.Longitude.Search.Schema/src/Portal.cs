/*
 * Returns two complete portal property URNs as literals, with no shared prefix field.
 */
namespace RallaRen.Longitude.Search.Schema
{
  // E.g. urn:schemas-microsoft-com:sharepoint:portal:*
  public class Portal
  {
    public static string AreaPathSchemaName
    {
      get
      {
        return "urn:schemas-microsoft-com:sharepoint:portal:area:Path";
      }
    }

    public static string IsDocumentSchemaName
    {
      get
      {
        // This URN spells schemas.microsoft.com with dots, while the area path uses hyphens.
        return "urn:schemas.microsoft.com:sharepoint:portal:isDocument";
      }
    }

  }
}
