/*
 * Builds Office document property names by appending local names to a namespace that ends in #.
 * Each result is therefore the prefix followed by a hash-separated local name.
 */
namespace RallaRen.Longitude.Search.Schema
{
  public class Office
  {
    private static string nspace = "urn:schemas-microsoft-com:office:office#";

    public static string AuthorSchemaName
    {
      get
      {
        return nspace + "Author";
      }
    }

    public static string LastAuthorSchemaName
    {
      get
      {
        return nspace + "LastAuthor";
      }
    }

    public static string PageNumberSchemaName
    {
      get
      {
        // The page number name maps to the local name ows_sliceNumber, so a caller that asks for
        // page number reads that property.
        return nspace + "ows_sliceNumber";
      }
    }

    public static string OWSImageWidthSchemaName
    {
      get
      {
        return nspace + "ows_ImageWidth";
      }
    }

    public static string OWSImageHeightSchemaName
    {
      get
      {
        return nspace + "ows_ImageHeight";
      }
    }

    public static string DocumentIdentifierSchemaName
    {
      get
      {
        return nspace + "DOCUMENT_IDENTIFIER";
      }
    }

    public static string SessionIdentifierSchemaName
    {
      get
      {
        return nspace + "SESSION_IDENTIFIER";
      }
    }



  }
}
