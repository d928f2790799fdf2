/*
 * Orders shape-resource pairs by their style's ZIndex, lower first, and ignores the string key.
 * Equal z-indices compare as 0. Both values and their Style must be non-null.
 */
using System.Collections.Generic;

namespace RallaRen.VML
{
    class MyComparer2 : IComparer<KeyValuePair<string, VMLShapeResource>>
    {
        public int Compare(KeyValuePair<string, VMLShapeResource> k1, KeyValuePair<string, VMLShapeResource> k2)
        {
            if (k1.Value.Style.ZIndex > k2.Value.Style.ZIndex)
                return 1;
            else if (k1.Value.Style.ZIndex == k2.Value.Style.ZIndex)
                return 0;
            else
                return -1;
        }
    }
}
