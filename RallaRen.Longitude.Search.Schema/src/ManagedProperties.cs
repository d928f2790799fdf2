/*
 * Returns bare managed property names as fixed literals with no namespace prefix. They are for
 * properties addressed by short name rather than by a URN.
 */
namespace RallaRen.Longitude.Search.Schema
{
  public class ManagedProperties
  {
    public static string UrlSchemaName
    {
      get
      {
        // The returned name is accessUrl, camel-cased and different from the property's name,
        // unlike the other values here.
        return "accessUrl";
      }
    }

    public static string LongitudeIdentifierSchemaName
    {
      get
      {
        return "LongitudeIdentifier";
      }
    }

    public static string FileExtensionSchemaName
    {
      get
      {
        return "FileExtension";
      }
    }

    public static string SessionIdentifierSchemaName
    {
      get
      {
        return "SessionIdentifier";
      }
    }

    public static string LongitudeMimeTypeSchemaName
    {
      get
      {
        return "LngMimeType";
      }
    }


  }

}
