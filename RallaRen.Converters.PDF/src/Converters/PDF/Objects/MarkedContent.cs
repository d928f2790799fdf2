#region

using System;
using RallaRen.Converters.PDF.Objects;

#endregion

namespace RallaRen.Converters.PDF.Objects
{
  internal class MarkedContent
  {
    public MarkedContent()
    {
        PropertyList = new System.Collections.Generic.Dictionary<string, object>();
    }

    /// <summary>
    /// The tag of the marked content
    /// </summary>
    public string Tag { get; set; }

    /// <summary>
    /// The property list of the content.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object> PropertyList { get; set; }

    /// <summary>
    /// The logical content id of this content.
    /// </summary>
    public int Mcid
    {
        get
        {
            var mcid = -1;
            // Keys keep their leading '/'. -1 means no MCID; a non-numeric value makes Convert
            // throw.
            if (PropertyList.ContainsKey("/MCID"))
            {
                mcid = System.Convert.ToInt32(PropertyList["/MCID"]);
            }

            return mcid;
        }
    }

    /// <summary>
    /// The logical parent of the content.
    /// </summary>
    public PDFObject LogicalParent { get; set; }
  }
}
