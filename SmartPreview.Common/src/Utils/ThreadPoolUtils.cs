using System;
using System.Configuration;
using System.Threading;

namespace SmartPreview.Common.Utils
{
    /// <summary>
    /// Raises the thread pool minimums from the MinWorkerThreads / MinCompletionPortThreads app
    /// settings at application start; absent settings keep the current values.
    /// </summary>
    public static class ThreadPoolUtils
    {
        public static void CustomizeThreads(Action<string> log)
        {
            int worker, completion;
            ThreadPool.GetMinThreads(out worker, out completion);
            int value;
            if (int.TryParse(ConfigurationManager.AppSettings["MinWorkerThreads"], out value)) worker = value;
            if (int.TryParse(ConfigurationManager.AppSettings["MinCompletionPortThreads"], out value)) completion = value;
            var set = ThreadPool.SetMinThreads(worker, completion);
            log($"ThreadPool min threads: worker={worker}, completion port={completion}, applied={set}");
        }
    }
}
