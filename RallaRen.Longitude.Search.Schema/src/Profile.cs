/*
 * Builds user profile property names from one portal profile namespace plus a local name, with one
 * static getter per field.
 */
namespace RallaRen.Longitude.Search.Schema
{
  public class Profile
  {
    private static string nspace = "urn:schemas-microsoft-com:sharepoint:portal:profile:";

    public static string UserNameSchemaName
    {
      get
      {
        return nspace + "UserName";
      }
    }

    /// <summary>
    /// This member lacks the SchemaName suffix its siblings have, but it builds its name the same
    /// way: the prefix plus PreferredName.
    /// </summary>
    public static string PreferredName
    {
      get
      {
        return nspace + "PreferredName";
      }
    }

    public static string FirstNameSchemaName
    {
      get
      {
        return nspace + "FirstName";
      }
    }

    public static string LastNameSchemaName
    {
      get
      {
        return nspace + "LastName";
      }
    }

    public static string WorkEmailSchemaName
    {
      get
      {
        return nspace + "WorkEmail";
      }
    }

    public static string WorkPhoneSchemaName
    {
      get
      {
        return nspace + "WorkPhone";
      }
    }



  }
}
