using System;
using System.Net;
using System.Threading;
using RallaRen.Longitude.Logging;

namespace RallaRen.SmartPreviews.DAL.Repositories.Azure.Utils
{
    /// <summary>
    /// Based on [Is Your Configuration Optimal?](https://docs.microsoft.com/en-us/dotnet/azure/configuration)
    /// This guide outlines how to configure optical performance for .NET Azure SDK
    /// </summary>
    internal static class AzureSdkInitializer
    {
        /// <summary>
        /// Process-wide. Settings are applied once, using the log manager of the first repository
        /// constructed.
        /// </summary>
        private static bool _isInitialized = false;
        private static readonly object _syncRoot = new object();

        public static void Ensure(ILogManager logManager)
        {
            // The flag is set only after Initialize returns, so an exception lets the next caller
            // try again.
            if (!_isInitialized)
            {
                lock (_syncRoot)
                {
                    if (!_isInitialized)
                    {
                        Initialize(logManager);
                        _isInitialized = true;
                    }
                }
            }
        }

        /// <summary>
        /// NOTE: Ideally those values should be configured per environment.
        /// </summary>
        private static void Initialize(ILogManager logManager)
        {
            //Increase the number of worker threads the .NET Threadpool will manage for our app.
            //default minimum = number of cores

            ILongitudeLog log = logManager.GetLogger(typeof(AzureSdkInitializer));
            // The current values are read and logged so the change can be compared against them.
            ThreadPool.GetMinThreads(out int workerThreads, out int portThreads);
            log.Debug(nameof(Initialize),
                $"Current values: ThreadPool.MinWorkerThreads={workerThreads}, ThreadPool.MinCompletionPortThreads={portThreads}, ServicePointManager.DefaultConnectionLimit={ServicePointManager.DefaultConnectionLimit}.");

            ThreadPool.GetMaxThreads(out workerThreads, out portThreads);
            // Raising the minimum to half the maximum lets the pool start that many threads at
            // once instead of growing slowly; with a maximum of 1000 worker threads the minimum
            // becomes 500. The connection limit below scales with cores: 8 processors give 96
            // connections.
            ThreadPool.SetMinThreads(workerThreads / 2, portThreads / 2);

            // Set the default maximum concurrent connections per server hosting all Storage services.
            ServicePointManager.DefaultConnectionLimit = 12 * Environment.ProcessorCount;

            ThreadPool.GetMinThreads(out workerThreads, out portThreads);
            log.Debug(nameof(Initialize),
                $"New values: ThreadPool.MinWorkerThreads={workerThreads}, ThreadPool.MinCompletionPortThreads={portThreads}, ServicePointManager.DefaultConnectionLimit={ServicePointManager.DefaultConnectionLimit}.");
        }
    }
}
