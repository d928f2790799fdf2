using System;
using System.Collections.Generic;
using System.Threading;

namespace RallaRen.Longitude.Administration
{
    /// <summary>
    /// Converts a share of the CPUs into a list of worker thread priorities.
    /// </summary>
    public static class ThreadManager
    {
        /// <summary>
        /// Returns Processors Count in the machine
        /// </summary>
        public static Int32 GetProcessorsCount()
        {
            return Environment.ProcessorCount;
        }
        /// <summary>
        /// Returns Number of Threads -> Priority
        /// The priority is passed as the parameter when the import Starts
        /// </summary>
        public static List<ThreadObject> GetThreads(Int32 processorsCount, Single cpuUsage)
        {
            List<ThreadObject> threadObjectList = new List<ThreadObject>();

            Single threadCountSingle = (Single)(processorsCount * cpuUsage);
            // number of normal threads
            Int32 threadCountInt = (Int32)(Math.Truncate(threadCountSingle));

            // number of "special" threads
            Single threadCountSingleFrac = threadCountSingle - (Int32)threadCountSingle;

            for (Int32 i = 0; i < threadCountInt; i++)
            {
                threadObjectList.Add(new ThreadObject(ThreadPriority.Normal));
            }

            if (threadCountSingleFrac >= 0.9f && threadCountSingleFrac < 1f)
            {
                threadObjectList.Add(new ThreadObject(ThreadPriority.Normal));
            }
            if (threadCountSingleFrac >= 0.5f && threadCountSingleFrac < 0.9f)
            {
                threadObjectList.Add(new ThreadObject(ThreadPriority.BelowNormal));
            }
            if (threadCountSingleFrac > 0f && threadCountSingleFrac < 0.5f)
            {
                threadObjectList.Add(new ThreadObject(ThreadPriority.Lowest));
            }

            // if count is 0, always use Lowest Priority
            if (threadObjectList.Count == 0)
            {
                threadObjectList.Add(new ThreadObject(ThreadPriority.Lowest));
            }

            return threadObjectList;
        }

    }
}
