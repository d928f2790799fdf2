using System;
using System.Collections.Generic;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.PreviewChecker.BLL.DataProviders;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using RallaRen.Longitude.PreviewChecker.BLL.Helpers;
using RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders;
using RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders;
using log4net;

namespace RallaRen.Longitude.PreviewChecker.BLL
{
    /// <summary>
    ///   Manager class to check status of a given document.
    /// </summary>
    public class DocumentSearchManager : IPreviewChecker
    {
        /// <summary>
        /// Logger instance.
        /// </summary>
        private readonly ILog m_Logger;

        /// <summary>
        /// Path to log folder with logs of FastProxy Service which are searched for references.
        /// </summary>
        private readonly string m_FastProxyServiceLogsPath;

        /// <summary>
        ///   Initializes a new instance of the <see cref="DocumentSearchManager" /> class.
        /// </summary>
        public DocumentSearchManager()
            : this(null)
        {
        }

        /// <summary>
        ///   Chain of reference finders which are searched in the order of registration.
        /// </summary>
        private readonly List<IReferenceFinder> m_ReferenceFinderChain = new List<IReferenceFinder>();

        /// <summary>
        /// Occurs when DocumentSearchManager wants to notify something.
        /// </summary>
        public event EventHandler<DocumentResultNotificationEventArgs> Message;

        /// <summary>
        ///   Occurs when testing is completed with result.
        /// </summary>
        public event EventHandler<DocumentResultNotificationEventArgs> ResultFound;

        /// <summary>
        ///   Initializes a new instance of the <see cref="DocumentSearchManager" /> class.
        /// </summary>
        public DocumentSearchManager(string fastProxyServiceLogsPath)
        {
            // Go find the config element in the calling executable's .config file.  
            log4net.Config.XmlConfigurator.Configure();
            // The logger is created before any finder is registered because
            // RegisterDefaultReferenceFinders reports its failures through it.
            m_Logger = LogManager.GetLogger(GetType());
            m_FastProxyServiceLogsPath = fastProxyServiceLogsPath;

            // Registration order is search order. A failure partway through leaves only the
            // finders registered before it in the chain, and the manager is still constructed.
            RegisterDefaultReferenceFinders();
        }

        /// <summary>
        /// Registers the reference finder.
        /// </summary>
        /// <param name="referenceFinder">The reference finder.</param>
        public void RegisterReferenceFinder(IReferenceFinder referenceFinder)
        {
            // The finder's messages are forwarded to this manager's Message event and logged. The
            // finder then keeps a reference to this manager for as long as it lives.
            referenceFinder.Message += ReferenceFound;

            // Finders run in the order they are added, so a finder added later runs after the
            // defaults and can be skipped when an earlier one settles the status.
            m_ReferenceFinderChain.Add(referenceFinder);
        }

        /// <summary>
        /// Returns the document status for the given document address.
        /// </summary>
        /// <param name="request">The <see cref="DocumentSearchRequest"/>.</param>
        /// <returns><see cref="DocumentSearchResult"/> instance which contains references  
        /// to document and the status of the document</returns>
        public DocumentSearchResult GetDocumentStatus(DocumentSearchRequest request)
        {
            // The result starts as NotFound unless DocumentSearchResult sets another default. The
            // loop below can only lower it.
            var status = new DocumentSearchResult(request.DocumentUri);
            var referenceRequest = new ReferenceSearchRequest(request.DocumentUri)
            {
                FindAllReferences = request.FindAllReferences
            };

            // the way this goes through the referenceFinder chain is quite tricky to understand. So:
            // - the Chain is walked until either the last is processed, but
            // - the chain processing is also terminated if:
            //      document status is not NotFound and the FindAllReferences Option is set to false
            foreach (var finder in m_ReferenceFinderChain)
            {
                // The same request object is passed to every finder, so FindAllReferences also
                // controls whether each finder stops after its first file that has hits.
                var references = finder.SearchReference(referenceRequest);
                // References from every finder that ran are kept, including ones that did not
                // change the status.
                status.References.AddRange(references);
                // Status comes only from this finder's own references, read from last to first,
                // not from everything gathered so far.
                DocumentStatus newStatus = DeriveDocumentStatus(references);

                // Only a smaller enum value replaces the current one. The order in which
                // DocumentStatus declares its members therefore decides which status wins when
                // finders disagree.
                if (status.Status > newStatus)
                {
                    // the logic currenty assumes that any new document status would be a more specific subset of the broader generalization which exists at the begining
                    // i.e. Document Status should be NotFound unless this routine validates otherwise.
                    
                    status.Status = newStatus;
                }

                // exit the loop as we found something in the logs
                if ((status.Status != DocumentStatus.NotFound) && (!(request.FindAllReferences)))
                {
                    // Without FindAllReferences, the first finder that gives any status other than
                    // NotFound ends the search. Later sources are never read, even if they would
                    // give a more specific status.
                    break;
                }
            }

            // let interested party know that we are done
            OnResultFound(new DocumentResultNotificationEventArgs(status));

            // ResultFound has already fired with this same instance, so a subscriber that changes
            // it also changes what is returned here.
            return status;
        }

        /// <summary>
        ///   Notifies subscribers of the <see cref = "Message" /> event.
        /// </summary>
        /// <param name = "args">The <see cref = "DocumentResultNotificationEventArgs" /> argument.</param>
        private void OnMessage(DocumentResultNotificationEventArgs args)
        {
            // The event field is read twice, so an unsubscribe on another thread between the check
            // and the call could leave it null.
            if (Message != null)
            {
                Message(this, args);
            }
        }

        /// <summary>
        ///   Notifies subscribers of the <see cref = "ResultFound" /> event.
        /// </summary>
        /// <param name = "args">The <see cref = "DocumentResultNotificationEventArgs" /> argument.</param>
        private void OnResultFound(DocumentResultNotificationEventArgs args)
        {
            // raise an event to let subscribers know we are done
            if (ResultFound != null)
            {
                // Subscribers run synchronously on the caller's thread before GetDocumentStatus
                // returns. An exception they throw propagates out of GetDocumentStatus.
                ResultFound(this, args);
            }
        }

        /// <summary>
        /// Registers default reference finders.
        /// </summary>
        private void RegisterDefaultReferenceFinders()
        {
            // Any failure in this block is logged and swallowed, so every later finder is left out
            // without notice to the caller.
            try
            {
                // Creates and registers database reference finders
                var urlMappingsContainer =
                    new AlternateUrlMappingsContainer(new SqlConfigurationConnectionStringProvider());

                // One mappings container is shared by all finders, so they all resolve alternate
                // URLs the same way.
                RegisterReferenceFinder(new DatabaseReferenceFinder(
                                            new DatabaseRecordsProvider(new SqlConfigurationConnectionStringProvider())
                                            , urlMappingsContainer));

                // Creates and registers conversion log reference finder
                RegisterReferenceFinder(new ConversionLogReferenceFinder(new ConversionLogProvider(),
                                                                         urlMappingsContainer));
                // Creates and registers temp folder reference finder
                RegisterReferenceFinder(new TempFolderReferenceFinder(
                                            new TempDirectoryLogProvider
                                            {
                                                Extension = ServerSettings.Current.ImportProcess.ImportMetadataFileExtension
                                            }, urlMappingsContainer));

                // Creates and registers MonitoringService reference finder
                try
                {
                    // This has its own try block, so a farm or index failure here skips only this
                    // finder and the FastProxy finder is still registered.
                    RegisterReferenceFinder(new MonitoringServiceReferenceFinder(
                                                new SpsMonitoringLogProvider(),
                                                FarmManager.CurrentFarm.GetIndexReader(),
                                                urlMappingsContainer));
                }
                catch (Exception ex)
                {
                    m_Logger.Error("Unable to register MonitoringServiceReferenceFinder", ex);
                }

                // Creates and registers FastProxyService reference finder
                // Uses path passed from command line if present. Otherwise takes path to FastProxyService.exe from system settings
                ILogProvider logProvider;
                // An empty string counts as no path, the same as null.
                if (string.IsNullOrEmpty(m_FastProxyServiceLogsPath))
                {
                    var fastProxyServicePath = FastProxyServiceHelper.GetFastProxyServiceFolder();
                    m_Logger.InfoFormat(
                        "No path for FastProxy Service logs was passed. Using system settings: {0}",
                        fastProxyServicePath);
                    logProvider = new FastProxyServiceLogProvider(fastProxyServicePath);
                }
                else
                {
                    m_Logger.InfoFormat(
                        "Path for FastProxy Service logs was passed: {0}. Using it",
                        m_FastProxyServiceLogsPath);
                    logProvider = new FastProxyServiceLogProvider(m_FastProxyServiceLogsPath);
                }

                // This is registered last, so without FindAllReferences it is searched only if
                // every earlier finder found nothing conclusive.
                RegisterReferenceFinder(new FastProxyServiceReferenceFinder(logProvider, urlMappingsContainer));
            }
            catch (Exception ex)
            {
                m_Logger.Error("Error while registering reference finders", ex);
            }
        }

        /// <summary>
        /// Handles Message event of the reference finder.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RallaRen.Longitude.PreviewChecker.BLL.Entities.ReferenceNotificationEventArgs"/> instance containing the event data.</param>
        private void ReferenceFound(object sender, ReferenceNotificationEventArgs e)
        {
            OnMessage(new DocumentResultNotificationEventArgs(e.Message));
            m_Logger.Info(e.Message);
        }

       

        /// <summary>
        /// Derives the document status from the list of references.
        /// </summary>
        /// <param name="references">The references.</param>
        /// <returns></returns>
        private static DocumentStatus DeriveDocumentStatus(List<DocumentReference> references)
        {
            // we have result in the list - need to learn status. search from the end
            for (int referenceIndex = references.Count - 1; referenceIndex >= 0; referenceIndex--)
            {
                // Scanning from the end means the last conclusive reference in the list decides
                // the status. Earlier ones are ignored.
                DocumentReference reference = references[referenceIndex];

                // we have info from PreviewCacheDatabase - if Status == success, then all is right
                if ((reference.Source == ReferenceSource.PreviewCacheDatabase) &&
                    (reference.Status == ReferenceStatus.Success))
                {
                    // A PreviewCacheDatabase reference only settles the status on Success. Any
                    // other status from that source falls through to the previous reference.
                    return DocumentStatus.PreviewAvailable;
                }

                // we have info from database
                if (reference.Source == ReferenceSource.ConfigurationDatabase)
                {
                    if (reference.Status == ReferenceStatus.Success)
                    {
                        return DocumentStatus.ProcessedWithSuccessNoPreview;
                    }
                    if (reference.Status == ReferenceStatus.Error)
                    {
                        return DocumentStatus.ProcessedWithError;
                    }
                }

                // For conversion logs, Info means a matching line with no success or failure
                // wording, and it still counts as processed.
                if (reference.Source == ReferenceSource.ConversionLog)
                {
                    if (reference.Status == ReferenceStatus.Success || reference.Status == ReferenceStatus.Info)
                    {
                        return DocumentStatus.ProcessedWithSuccessNoPreview;
                    }
                    if (reference.Status == ReferenceStatus.Error)
                    {
                        return DocumentStatus.ProcessedWithError;
                    }
                }

                // References from other sources, such as the monitoring service or FastProxy logs,
                // never match any branch here, so they cannot change the status.
                if ((reference.Source == ReferenceSource.TempFolder) &&
                    (reference.Status == ReferenceStatus.Success))
                {
                    return DocumentStatus.StayingInTempFolder;
                }

                // nothing conclusive in current reference, go to previous one
            }

            // This is also returned for an empty list.
            return DocumentStatus.NotFound;
        }
    }
}
