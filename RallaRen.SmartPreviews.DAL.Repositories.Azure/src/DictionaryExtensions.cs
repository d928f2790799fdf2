using System;
using System.Collections.Generic;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure
{
    /// <summary>
    /// Contains extension methods for dictionary objects.
    /// </summary>
    internal static class DictionaryExtensions
    {
        /// <summary>
        /// Locks the dictionary to prevent concurrent modifications, then sees if the value exists
        /// for the specified key, and creates it if necessary using the specified value initializer.
        /// </summary>
        /// <typeparam name="TKey">The type of the key.</typeparam>
        /// <typeparam name="TValue">The type of the value.</typeparam>
        /// <param name="dictionary">The thread-safe dictionary in which to find the value.</param>
        /// <param name="key">The key whose value we want to retrieve.</param>
        /// <param name="dictionaryLock">The lock to use for preventing concurrent access when adding a new value.</param>
        /// <param name="valueInitializer">A delegate that will be executed once to insert a new value in the dictionary if one does not already exist.</param>
        /// <returns>The value from the dictionary, retrieved or appended as applicable.</returns>
        internal static TValue GetValue<TKey, TValue>(
            this IDictionary<TKey, TValue> dictionary, TKey key, object dictionaryLock, Func<TValue> valueInitializer)
        {
            TValue value;
            // The lookup without the lock serves keys that already exist, so those calls never
            // wait on the lock.
            if (dictionary.TryGetValue(key, out value))
            {
                return value;
            }
            lock (dictionaryLock)
            {
                // The key is checked again under the lock because another thread may have added it
                // after the first lookup. Without this check, Add would throw on the duplicate
                // key.
                if (dictionary.TryGetValue(key, out value))
                {
                    return value;
                }
                // The initializer runs under the lock, so it runs at most once per key among
                // callers that share the same lock object. If it throws, nothing is added.
                value = valueInitializer();
                dictionary.Add(key, value);
            }
            return value;
        }
    }
}
