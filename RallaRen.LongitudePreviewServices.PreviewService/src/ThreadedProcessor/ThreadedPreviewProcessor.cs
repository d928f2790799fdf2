using System;
using System.Collections.Generic;
using System.Threading;

namespace RallaRen.Longitude.ThreadedProcessor
{
    /// <summary>How much of the machine queued preview generation may use: a thread multiplier.</summary>
    public enum UsageLevel
    {
        Low = 1,
        Normal = 2,
        High = 4
    }

    /// <summary>A batch of search results whose previews are to be generated in the background.</summary>
    public class QueuedGenerationData<T>
    {
        public string ServiceUrl { get; set; }
        public int ThreadMultiplier { get; set; }
        public Dictionary<string, T> ResultItems { get; set; }
    }

    /// <summary>
    /// Runs queued work items on background threads, one process-wide processor per item type; at
    /// most processor count times the usage level run at once, the rest wait.
    /// </summary>
    public class ThreadedPreviewProcessor<T>
    {
        private static readonly ThreadedPreviewProcessor<T> m_Instance = new ThreadedPreviewProcessor<T>();
        private readonly object m_Sync = new object();
        private int m_Running;

        public ThreadedPreviewProcessor<T> Instance
        {
            get { return m_Instance; }
        }

        public UsageLevel ProcessorUsageLevel { get; set; } = UsageLevel.Normal;

        public void Process(T data, Action<T> handler)
        {
            var thread = new Thread(() =>
            {
                lock (m_Sync)
                {
                    while (m_Running >= Environment.ProcessorCount * Math.Max(1, (int)ProcessorUsageLevel))
                        Monitor.Wait(m_Sync);
                    m_Running++;
                }
                try
                {
                    handler(data);
                }
                finally
                {
                    lock (m_Sync)
                    {
                        m_Running--;
                        Monitor.PulseAll(m_Sync);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
