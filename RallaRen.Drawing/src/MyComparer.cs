/*
 * Orders string-keyed drawing elements by ascending ZIndex and ignores the keys. It compares
 * instead of subtracting, so long values cannot overflow an int result.
 */
namespace RallaRen
{
	using System.Collections.Generic;

	 internal class MyComparer: IComparer<KeyValuePair<string, DrawingElementBase>>
        {

            public int Compare(KeyValuePair<string, DrawingElementBase> k1, KeyValuePair<string, DrawingElementBase> k2)
            {
                if (k1.Value.ZIndex > k2.Value.ZIndex)
                    return 1;
                else if (k1.Value.ZIndex == k2.Value.ZIndex)
                    return 0;
                else
                    return -1;
            }
        }
}
