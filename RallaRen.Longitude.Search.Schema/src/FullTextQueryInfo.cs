/*
 * Builds full-text query result property names by appending a local name to one private static
 * namespace prefix. Each getter does the concatenation again on every read.
 */
namespace RallaRen.Longitude.Search.Schema
{
  public class FullTextQueryInfo
  {
    /// <summary>
    /// The prefix ends in a colon, so a local name is joined with no separator; "rank" yields the
    /// prefix followed by rank.
    /// </summary>
    private static string nspace = "urn:schemas.microsoft.com:fulltextqueryinfo:";

    public static string DisplayTitleSchemaName
    {
      get
      {
        return nspace + "displaytitle";
      }
    }

    public static string RankSchemaName
    {
      get
      {
        return nspace + "rank";
      }
    }

    public static string DescriptionSchemaName
    {
      get
      {
        return nspace + "description";
      }
    }

    public static string SourceGroupSchemaName
    {
      get
      {
        return nspace + "sourcegroup";
      }
    }

    public static string SiteNameSchemaName
    {
      get
      {
        return nspace + "sitename";
      }
    }


  }
}
