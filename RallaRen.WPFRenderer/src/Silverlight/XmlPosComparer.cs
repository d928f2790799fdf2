/*
 * Orders pairs first by key and then, for equal keys, by the start column of the element's XML
 * position; equal keys with equal columns give 0.
 */
using System.Collections.Generic;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Compare Xml positions.
    /// </summary>
    internal class XmlPosComparer : System.Collections.Generic.IComparer<KeyValuePair<long, UIElementObject>>
    {
        public int Compare(KeyValuePair<long, UIElementObject> k1, KeyValuePair<long, UIElementObject> k2)
        {            
            // Example: keys 4 and 4 with start columns 10 and 2 give 1, so the first sorts after;
            // a smaller key gives -1 whatever the columns.
            if (k1.Key > k2.Key)
            {
                return 1;
            }
            else if (k1.Key == k2.Key && k1.Value.XmlPosition.Start.LinePosition > k2.Value.XmlPosition.Start.LinePosition)
            {
                return 1;
            }
            else if (k1.Key == k2.Key && k1.Value.XmlPosition.Start.LinePosition == k2.Value.XmlPosition.Start.LinePosition)
            {
                return 0;
            }
            else
            {
                return -1;
            }

        }

    }
}
