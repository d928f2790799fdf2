/*
 * Gives each resource key a small integer index and records, for each page id, which resource
 * indices that page uses. Index lookups use one static lock, while each page list is guarded by
 * its own lock object, created on demand in Locks.
 */
using RallaRen.DocumentConversion.InMemoryOutput;
using System.Collections.Generic;
using System.Collections.Concurrent;


namespace RallaRen
{
    /// <summary>
    /// Handles all resources (images, PDF, HTML attachments etc.) while packing a document
    /// </summary>
    public class ResourcesHandler
    {
        public ResourcesHandler(Document _doc)
        {
            m_resourcesKeyMap = new Dictionary<string, int>();
            m_pageResourceIds = new ConcurrentDictionary<int, List<int>>();
            m_locks = new ConcurrentDictionary<int, object>();
        }

        /// <summary>
        /// Static, so key lookups on every ResourcesHandler instance wait on this one object,
        /// although each instance has its own map.
        /// </summary>
        private static object _lock = new object();

        public int GetOrCreateResourceKey(string key)
        {
            lock (_lock)
            {
                if (m_resourcesKeyMap.ContainsKey(key))
                    return m_resourcesKeyMap[key];

                // Indices follow first-insertion order: the first new key gets 0 and the next gets
                // 1. A repeated key returns its existing index, while GetResourceKey returns -1
                // instead of adding.
                int idx = m_resourcesKeyMap.Count;
                m_resourcesKeyMap.Add(key, idx);
                return idx;
            }
        }

        public int GetResourceKey(string key)
        {
            lock (_lock)
            {
                if (m_resourcesKeyMap.ContainsKey(key))
                    return m_resourcesKeyMap[key];
                return -1;
            }
        }

        public ConcurrentDictionary<int, object> Locks
        {
            get { return m_locks; }
        }

        public ConcurrentDictionary<int, List<int>> PageResourceIds
        {
            get { return m_pageResourceIds; }
        }

        /// <summary>
        /// The page's list must already be in PageResourceIds, because the indexer throws
        /// KeyNotFoundException otherwise. If two threads race, TryAdd keeps the first lock object,
        /// so both lock the same one.
        /// </summary>
        public void PageResourceIds_Add(int pageId, int resourceId)
        {
            if (!Locks.ContainsKey(pageId))
                Locks.TryAdd(pageId, new object());
            lock (Locks[pageId])
            {
                m_pageResourceIds[pageId].Add(resourceId);
            }
        }

        protected System.Collections.Generic.Dictionary<string, int> m_resourcesKeyMap;
        private ConcurrentDictionary<int, List<int>> m_pageResourceIds;
        private ConcurrentDictionary<int, object> m_locks;
    }
}
