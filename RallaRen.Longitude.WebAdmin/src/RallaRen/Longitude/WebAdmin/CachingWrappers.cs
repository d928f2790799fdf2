/*
 * Two adapters over the ASP.NET Cache. ASPCacheWrapper maps a URL to its access URL, and
 * ASPLogSummaryCache keeps parsed log summaries keyed by file path. Lookups return null on a miss
 * or when the stored item has another type.
 */
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.LogParsing;
using RallaRen.Longitude.SharepointProvider;

using System;
using System.Web;
using System.Web.Caching;

namespace RallaRen.Longitude.WebAdmin
{
	/// <summary>
	/// Implementes the <see cref="IUrlMappingCache"/> interface on top of the ASP.NET <see cref="Cache"/>.
	/// </summary>
	/// <seealso cref="System.Web.Caching"/>
	public class ASPCacheWrapper : IUrlMappingCache
	{
		#region Dependent Components

		private Cache m_Cache;

		#endregion

		#region Construction

		public ASPCacheWrapper(Cache cache)
		{
			if (cache == null)
			{
				throw new ArgumentNullException("cache");
			}

			m_Cache = cache;
		}

		#endregion

		#region IUrlMappingCache Members

		public void Add(string url, string accessUrl)
		{
			if (url == null)
			{
				throw new ArgumentNullException("url");
			}

			if (accessUrl!= null)
			{
				// Uses a five-minute sliding expiry: each read extends the entry, and an unread
				// entry drops after five minutes. Insert overwrites an existing key, and a null
				// accessUrl is not stored at all.
				m_Cache.Insert(
					url,
					accessUrl,
					null,
					Cache.NoAbsoluteExpiration,
					new TimeSpan(0,5,0));
			}
		}
		
		public string GetAccessUrl(string url)
		{
			if (url == null)
			{
				throw new ArgumentNullException("url");
			}

			return m_Cache[url] as string;
		}

		#endregion
	}

	public class ASPLogSummaryCache : ILogSummaryCache
	{
		private Cache m_Cache;

		public ASPLogSummaryCache()
		{
			// Takes the cache from the current request, so this constructor needs an HttpContext.
			m_Cache = HttpContext.Current.Cache;
		}

		#region ILogSummaryCache Members

		public void AddLogSummary(string filePath, LogSummary logSummary)
		{
			if (filePath == null)
				throw new ArgumentNullException("filePath");

			if (logSummary == null)
				throw new ArgumentNullException("logSummary");

			// The CacheDependency on the file evicts the summary when the log file changes.
			// Cache.Add keeps an existing entry for the same path instead of replacing it.
			m_Cache.Add(
				filePath,
				logSummary,
				new CacheDependency(filePath),
				Cache.NoAbsoluteExpiration,
				Cache.NoSlidingExpiration,
				CacheItemPriority.Normal,
				null);
		}

		public LogSummary GetLogSummary(string filePath)
		{
			if (filePath == null)
				throw new ArgumentNullException("filePath");

			return m_Cache[filePath] as LogSummary;
		}

		#endregion
	}
}
