/*
 * Compares two URI strings for equality, ignoring surrounding white space and letter case.
 */
using System;

namespace RallaRen.Longitude.Search.Schema
{
  public class UriComparer
  {
    private UriComparer() { }

    /// <summary>
    /// A null argument throws before any trimming. For example, " DAV:Href" and "dav:href" compare
    /// equal.
    /// </summary>
    public static bool Equal(string uriA, string uriB)
    {
      if (uriA == null)
      {
        throw new ArgumentNullException("uriA");
      }
      if (uriB == null)
      {
        throw new ArgumentNullException("uriB");
      }
      return (0 == String.Compare(uriA.Trim(), uriB.Trim(), true, System.Globalization.CultureInfo.InvariantCulture));
    }
  }
}
