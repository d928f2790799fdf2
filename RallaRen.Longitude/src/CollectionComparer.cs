/*
 * Compares two collections element by element in enumeration order, so the same items in a
 * different order count as unequal; a null collection on either side gives false.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.Longitude
{
    /// <summary>
    /// Class that defines equality between collections of items
    /// </summary>
    public class CollectionComparer
    {
        public static bool AreEqual<T>(ICollection<T> c1, ICollection<T> c2)
        {
            if ((c1 == null) || (c2 == null))
                return false;

            if (c1.Count != c2.Count)
                return false;

            IEnumerator<T> e1 = c1.GetEnumerator();

            IEnumerator<T> e2 = c2.GetEnumerator();

            // Because the counts matched above, e2 runs out at the same time as e1, so its
            // MoveNext result does not need checking.
            while (e1.MoveNext())
            {
                e2.MoveNext();

                if (!e1.Current.Equals(e2.Current))
                    return false;
            }

            return true;
        }
    }
}
