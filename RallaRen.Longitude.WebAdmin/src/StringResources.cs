using System;
using System.Collections;



public class StringResources 
{
  /// <summary>
  /// Linked server specification error which displays an instruction on what to do
  /// when the linked server specification is missing.
  /// </summary>
  public const string NoLinkedServerSpecifiedId = "LinkedServerError";

  private StringResources()
  {
    //Intentionally left blank
  }

  private static Hashtable StringLookups
  {
    get
    {
      // The lock makes the table get built only once under concurrent requests. Every read takes
      // the lock, even after the table exists.
      lock(s_ClassLock)
      {
        if (s_StringLookups == null)
        {
          s_StringLookups = BuildTable();
        }

        return s_StringLookups;
      }
    }
  }

  /// <summary>
  /// Creates the case-insensitive string lookup table
  /// </summary>
  private static Hashtable BuildTable()
  {
    // Keys are matched ignoring case, so "linkedservererror" finds the same entry as
    // NoLinkedServerSpecifiedId.
    return new Hashtable(StringComparer.InvariantCultureIgnoreCase)
    {
      //Page specific messages
      { NoLinkedServerSpecifiedId, 
        "A valid linked server is required to be specified since the Longitude " +
        "database is stored on a different server than the SSP ones. " +
        "Please refer to the setup document for instructions on how to create the linked server"
      }
    };
  }


  //Static accessors
  /// <summary>
  /// Gets the string associated with the key
  /// </summary>
  /// <param name="id">The string identifier</param>
  public static string GetString(string id)
  {
    // An unknown id returns an empty string rather than throwing. A null id throws from
    // Hashtable.ContainsKey.
    if (StringLookups.ContainsKey(id))
    {
      return (string)(StringLookups[id]);
    }

    //No known error message associated with this string id or key
    return (string.Empty);
  }


  private static object s_ClassLock = new object();
  private static Hashtable s_StringLookups = null;
}
