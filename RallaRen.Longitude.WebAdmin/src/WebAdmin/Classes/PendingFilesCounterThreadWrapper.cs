using System;
using System.Threading;
using System.Web.Caching;
using RallaRen.Longitude.Administration;

namespace WebAdmin.Classes
{
    /// <summary>
    /// Counts pending files in a thread. Uses Web Cache to safely store the result.
    /// </summary>
    public class PendingFilesCounterThreadWrapper
    {

        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(PendingFilesCounterThreadWrapper));

        #region Consts

        /// <summary>
        /// Represents the case when the counting result is empty
        /// </summary>
        private const int NoResult = -1;
        
        /// <summary>
        /// How long the pending count is cached
        /// </summary>
        private const int CacheExpirationMins = 2;

        #endregion

        #region Data Members

        /// <summary>
        /// Counts the pending files
        /// </summary>
        private readonly PendingFilesCounter m_Counter;

        /// <summary>
        /// Key to store and read the counting result from
        /// </summary>
        private readonly string m_ResultKey;
        
        /// <summary>
        /// Web application cache
        /// </summary>
        private readonly Cache m_Cache;
        
        #endregion

        #region Constructors

        public PendingFilesCounterThreadWrapper(PendingFilesCounter counter, Cache cache, string resultKey)
            : this(cache, resultKey)
        {
            m_Counter = counter;
        }

        /// <summary>
        /// A wrapper built without a counter can only read a cached result; calling Count on it
        /// faults the worker thread, and the error is logged.
        /// </summary>
        public PendingFilesCounterThreadWrapper(Cache cache, string resultKey)
        {
            m_Cache = cache;
            m_ResultKey = resultKey;
        }

        #endregion

        /// <summary>
        /// Perform counting in a separate thread
        /// </summary>
        public void Count()
        {
            // A cached result is reused until it expires, and then a new count is started.
            if (Completed)
            {
                return;
            }
            // Nothing prevents several threads from counting at once if Count is called again
            // before the first finishes.
            Thread thread = new Thread(CountCore);
            thread.Start();
        }

        /// <summary>
        /// Number of pendig files counted, -1 stands for no result
        /// </summary>
        public int Result
        {
            get
            {
                // A value missing or expired from the cache reads as NoResult.
                int? result = m_Cache[m_ResultKey] as int?;
                if (result == null)
                {
                    return NoResult;
                }
                return (int)result;
            }
            private set
            {
                CacheResult(value, CacheExpirationMins);
            }
        }

        public bool Completed
        {
            get { return (Result != NoResult); }
        }

        private void CountCore()
        {
            try
            {
                Result = m_Counter.GetNumberOfPendingFiles();
            }
            catch (Exception ex)
            {
                // Errors are only logged; Result stays NoResult, so a later Count retries.
                m_Log.Warn("Error during counting pending files", ex);
            }
        }

        private void CacheResult(int resultValue, int expirationMinutes)
        {
            var expirationTime = DateTime.Now.AddMinutes(expirationMinutes);
            // Cache.Add keeps an existing entry, so a concurrent second result does not replace
            // the first.
            m_Cache.Add(m_ResultKey, resultValue, null, expirationTime, Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
        }

    }

}
