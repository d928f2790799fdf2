/*
 * Supplies fixed WebDAV property names as static read-only properties. Each getter returns the
 * same literal in the DAV: namespace, so callers never have to spell out the text themselves.
 */
using System;

namespace RallaRen.Longitude.Search.Schema
{
  public class Dav
  {
    public static string HrefSchemaName
    {
      get
      {
        return "DAV:href";
      }
    }

    public static String DisplayNameSchemaName
    {
      get
      {
        return "DAV:displayname";
      }
    }

    /// <summary>
    /// The value is the property name getlastmodified, with its get prefix, and not a call to a
    /// getter.
    /// </summary>
    public static string GetLastModifiedSchemaName
    {
      get
      {
        return "DAV:getlastmodified";
      }
    }

    public static string GetContentLengthSchemaName
    {
      get
      {
        return "DAV:getcontentlength";
      }
    }

    public static string GetContentTypeSchemaName
    {
      get
      {
        return "DAV:getcontenttype";
      }
    }

    public static string ContentClassSchemaName
    {
      get
      {
        return "DAV:contentclass";
      }
    }

    public static string CreationDateSchemaName
    {
      get
      {
        return "DAV:creationdate";
      }
    }
  }
}
