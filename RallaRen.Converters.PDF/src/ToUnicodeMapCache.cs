/*
 * Keeps up to 25 parsed ToUnicode maps keyed by object and generation number and evicts the least
 * recently used one when full: GetMap moves a key to the end of m_oldestMaps, and AddMap removes
 * from its front.
 */
using System.Collections;
using System.Collections.Generic;
using System;

namespace RallaRen
{

	internal class ToUnicodeMapCache
	{
		private const int m_maxNumberOfMaps = 25;

		public bool ContainsMap(int objNo,int genNo)
		{
			// Packs both numbers into one long with the object number in the high 32 bits, so
			// object 5, generation 0 gives 0x500000000.
			long key = objNo;
			key <<= 32;
			key += genNo;
			return m_toUnicodeMaps.ContainsKey(key);
		}

		public ToUnicodeMap GetMap(int objNo, int genNo)
		{
			long key = objNo;
			key <<= 32;
			key += genNo;
			lock (_lock)
			{
				if (m_oldestMaps.Contains(key))
				{
					m_oldestMaps.Remove(key);
				}
				m_oldestMaps.Add(key);
			}
			return (ToUnicodeMap)m_toUnicodeMaps[key];
		}

		public void AddMap(int objNo, int genNo,ToUnicodeMap toUnicodeMap)
		{
			lock (_lock)
			{
				if (ContainsMap(objNo,genNo))
				{
					return;
				}
				if (m_toUnicodeMaps.Count >= m_maxNumberOfMaps)
				{
					m_toUnicodeMaps.Remove(m_oldestMaps[0]);
					m_oldestMaps.RemoveAt(0);
				}
				long key = objNo;
				key <<= 32;
				key += genNo;
				m_toUnicodeMaps.Add(key, toUnicodeMap);
				m_oldestMaps.Add(key);
			}
		}

		object _lock = new object();
		Hashtable m_toUnicodeMaps = new Hashtable();
		List<long> m_oldestMaps = new List<long>();
	}
}
