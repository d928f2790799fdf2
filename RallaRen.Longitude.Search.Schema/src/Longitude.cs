/*
 * Gives this product's own search property names. Each name is a local name appended to one
 * readonly namespace, and it is rebuilt by concatenation on each read, so callers use these
 * getters instead of writing the names out.
 */
namespace RallaRen.Longitude.Search.Schema
{
  /// <summary>
  /// Property names here are the product namespace followed by a local name, e.g. Namespace +
  /// "Popularity" gives "urn:schemas.rallaren.com:longitude:Popularity".
  /// </summary>
  public class Longitude
  {
    /// <summary>
    /// Because the prefix is readonly it cannot be reassigned after type initialization. Its
    /// trailing colon lets every local name join directly, with no separator.
    /// </summary>
    private static readonly string Namespace = "urn:schemas.rallaren.com:longitude:";

    public static string MostRelevantPageSchemaName
    {
      get
      {
        return Namespace + "MostRelevantPage";
      }
    }

    public static string MostRelevantPageSummarySchemaName
    {
      get
      {
        return Namespace + "MostRelevantPageSummary";
      }
    }

    public static string PageCountSchemaName
    {
      get
      {
        return Namespace + "PageCount";
      }
    }

    public static string RelevantPagesSchemaName
    {
      get
      {
        return Namespace + "RelevantPages";
      }
    }

    public static string PopularitySchemaName
    {
      get
      {
        return Namespace + "Popularity";
      }
    }

    public static string DownloadCountSchemaName
    {
      get
      {
        return Namespace + "DownloadCount";
      }
    }

    public static string PreviewCountSchemaName
    {
      get
      {
        return Namespace + "PreviewCount";
      }
    }

    public static string RelevantKeywordsSchemaName
    {
      get
      {
        return Namespace + "RelevantKeywords";
      }
    }

    public static string KeywordsSchemaName
    {
      get
      {
        return Namespace + "Keywords";
      }
    }

    public static string SearchResultTypeSchemaName
    {
      get
      {
        // Unlike the other local names, this one carries its own virtual: segment in lowercase,
        // giving the prefix followed by virtual:searchresulttype.
        return Namespace + "virtual:searchresulttype";
      }
    }


  }
}
