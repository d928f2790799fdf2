/*
 * Serializable wrapper that holds one cached value of any type in its Value property.
 */
using System;

namespace SmartPreviewAppWeb.Caching
{
    [Serializable]
    public class CacheObject<TCachedObjectType>
    {
        public TCachedObjectType Value { get; set; }

        public CacheObject(TCachedObjectType value)
        {
            Value = value;
        }
    }
}
