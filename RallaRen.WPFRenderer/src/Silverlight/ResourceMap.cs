using System.Collections.Generic;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// Resource index by key.
    /// </summary>
    public class ResourceMap : Dictionary<string, Resource>
    {
        /// <summary>
        /// Merges the current map with a new map removing any duplicates.
        /// </summary>
        /// <param name="map">A new map.</param>
        public void Merge(ResourceMap map)
        {
            // Keys already present keep their existing resource; on a duplicate key the incoming
            // entry is dropped, so the first map merged wins.
            foreach (string key in map.Keys)
            {
                if (!ContainsKey(key))
                    this.Add(key, map[key]);
            }
        }
    }
}
