/*
 * Implements IResourceCache without storing anything. Each lookup reports a miss: an empty
 * dictionary, a null time or null bytes.
 */
using RallaRen.PreviewConsumption.Common;
using System;
using System.Collections.Generic;

namespace SmartPreviewService.Caching
{

    public class ResourceCache : IResourceCache
    {
        /// <summary>
        /// Discards the bytes, so a later TryGetResource for the same key still returns null.
        /// </summary>
        public void CacheResource(string documentKey, string resourceName, byte[] resourceBytes)
        {
        }

        public Dictionary<string, byte[]> GetExistingResources(string documentKey)
        {
            return new Dictionary<string, byte[]>();
        }

        public DateTime? GetLastModifiedTime(string documentKey, string resourceName)
        {
            return null;
        }

        public byte[] TryGetResource(string documentKey, string resourceName)
        {
            return null;
        }
    }
}
