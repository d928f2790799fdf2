/*
 * Hands out IPreview objects by document id, creating each LongitudePreview once and keeping it in
 * a static, lock-guarded dictionary so later requests reuse it. A static Unity container, built
 * once from the application's "unity" configuration section, supplies the logger and the preview
 * service client when a preview is created. If creation fails, the error is logged to the resolved
 * logger, or to the event log when no logger exists yet, and the caller receives null.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using RallaRen.Longitude.Logging;
using RallaRen.LongitudePreviewServices.LongitudeServiceClientInterface;
using RallaRen.PreviewConsumption.Common;
using Unity;
using Microsoft.Practices.Unity.Configuration;

namespace RallaRen.Longitude.PreviewProvider
{
    public class LongitudePreviewProvider : IPreviewProvider
    {
        /// <summary>
        /// Built during type initialization. If reading the configuration fails, an empty container
        /// is still returned, so the later Resolve calls throw and are handled in
        /// GetPreviewForDocument's catch.
        /// </summary>
        private static readonly IUnityContainer m_UnityContainer = GetUnityContainer();
        /// <summary>
        /// Replaced on every uncached request, and null until the first logger is resolved.
        /// </summary>
        private static ILongitudeLog m_Log;
        /// <summary>
        /// Keyed by document id alone, so every later request for an id gets back the preview built
        /// with the docIndex of the first request for that id.
        /// </summary>
        private static Dictionary<string, LongitudePreview> m_LongitudePreviewCache = new Dictionary<string, LongitudePreview>();
        private static readonly object m_lock = new object();

        /// <summary>
        /// Returns the cached preview for documentId, creating and caching one on the first
        /// request; returns null when creation fails.
        /// </summary>
        public IPreview GetPreviewForDocument(string documentId, int docIndex)
        {
            // Checked under the lock, as the cache is written by other threads; the check is
            // repeated inside the lock before adding.
            bool cached;
            lock (m_lock)
            {
                cached = m_LongitudePreviewCache.ContainsKey(documentId);
            }
            // Two threads can both find no entry and both build a preview; the second check below
            // keeps whichever was added first and drops the other.
            if (!cached)
            {
                try
                {
                    m_Log = m_UnityContainer.Resolve<ILogManager>().GetLogger("LongitudePreviewProvider");
                    m_Log.Debug($"{nameof(LongitudePreviewProvider)} get preview for document: {"Resolving ILongitudePreviewProviderServiceClient"}");
                    var longitudeServiceClient = m_UnityContainer.Resolve<ILongitudePreviewServiceClient>();

                    m_Log.Info($"Generating {nameof(LongitudePreview)} for document: {documentId} ");
                    var preview = new LongitudePreview(documentId, docIndex, m_Log)
                    {
                        LongitudeServiceClient = longitudeServiceClient
                    };

                    lock (m_lock)
                    {
                        if (!m_LongitudePreviewCache.ContainsKey(documentId))
                        {
                            m_LongitudePreviewCache.Add(documentId, preview);
                            m_Log.Info($"Added {nameof(LongitudePreview)} "
                                       + $"to cache dictionary for document: {documentId}");
                        }
                        else
                        {
                            m_Log.Info(
                                $"{nameof(LongitudePreview)} is already in the cache dictionary for document: {documentId}");
                        }
                    }
                }
                catch (Exception e)
                {
                    var exception = CorrelatedException.Get(e);
                    if (m_Log != null)
                    {
                        // An InvalidOperationException is reported as a Unity resolution failure;
                        // any other exception is reported as a general creation failure.
                        if (e is System.InvalidOperationException)
                        {
                            m_Log.Error($"There was an error resolving the unity instantiation", exception);
                        }
                        else
                        {
                            m_Log.Error($"Error while instantiating preview", exception);
                        }
                    }
                    else
                    {
                        // Without a logger, the message, inner exception and stack trace are
                        // written to the event log as one error entry.
                        var innerExceptionText = exception.InnerException != null
                            ? exception.InnerException + Environment.NewLine
                            : string.Empty;
                        CorrelatedException.LogEvent(
                            exception.Message + Environment.NewLine + innerExceptionText +
                            exception.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                    }

                    return null;
                }
            }

            lock (m_lock)
            {
                // The entry exists here: it was either found earlier or added above, by this
                // thread or another.
                return m_LongitudePreviewCache[documentId];
            }
        }
                


        /// <summary>
        /// Loads the "unity" configuration section into a new container. Errors are reported and
        /// not rethrown, so bad configuration does not fail type initialization.
        /// </summary>
        private static IUnityContainer GetUnityContainer()
        {
            var unityContainer = new UnityContainer();

            try
            {
                var unityConfiguration = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
                unityConfiguration.Configure(unityContainer);
            }
            catch (Exception e)
            {
                var exception = CorrelatedException.Get(e);
                // During type initialization m_Log has not been assigned yet, so this path writes
                // to the event log.
                if (m_Log != null)
                {
                    m_Log.Error($"{nameof(LongitudePreviewProvider)} encountered an error when retrieving the Unity configuration", exception);
                }
                else
                {
                    var innerExceptionText = exception.InnerException != null ? exception.InnerException + Environment.NewLine : string.Empty;
                    CorrelatedException.LogEvent(exception.Message + Environment.NewLine + innerExceptionText + exception.StackTrace, EventLogEntryType.Error);
                }
            }

            return unityContainer;
        }
    }
}
