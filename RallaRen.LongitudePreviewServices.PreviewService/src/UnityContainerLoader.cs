/*
 * Builds a Unity container from the "unity" configuration section and exposes the resolved
 * services as properties. The constructor applies the default container element and resolves only
 * the log manager and ConfigurationSettings. LoadContainer then adds a named container element and
 * two code registrations, resolves the remaining services into fields, and disposes the container.
 * Until LoadContainer runs, the other properties return null.
 */
namespace RallaRen.LongitudePreviewServices.PreviewService
{
    using System;
    using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
    using RallaRen.Longitude.Common.FileDownload;
    using RallaRen.Library.DAL.Configuration;
    using Unity;
    using Unity.Injection;
    using Unity.Resolution;
    using Microsoft.Practices.Unity.Configuration;
    using RallaRen.SmartPreviews.DAL.Repositories;
    using RallaRen.Longitude.Logging;
    using System.Configuration;
    using CommonInterfaces;
    using RallaRen.LongitudePreviewServices.LongitudeFetcherInterface;
    using RallaRen.SmartPreviews.DAL.Repositories.SqlServer;
    using RallaRen.Library.DAL.Repositories;
    using RallaRen.Library.ConfigurationStorageDAL;
    using RallaRen.Library.Domain.Services;
    using RallaRen.Library.DAL.Repositories.Interfaces;

    using IDeletePreviewService = RallaRen.Library.Domain.Services.Interfaces.IDeletePreviewService;

    /// <summary>
    /// Lazy load container with configuration
    /// </summary>
    public class UnityContainerLoader : IUnityContainerLoader
    {
        #region Private Variables

        /// <summary>
        /// Kept so that LoadContainer can apply a named container element from the same section the
        /// constructor used.
        /// </summary>
        private readonly UnityConfigurationSection _configurationSection;
        private readonly IUnityContainer m_UnityContainer;
        //Container properties
        private ISecurityProvider m_SecurityProvider;
        /// <summary>
        /// Apart from m_LogManager, which the constructor sets, none of these fields is assigned
        /// before LoadContainer runs.
        /// </summary>
        private IExtendedLoggingProvider m_ExtendedLoggingProvider;
        private IFrameworkWrapper m_FrameworkWrapper;
        private IPropertyMetadataProviderFactory m_PropertyMetadataProviderFactory;
        private IUserProfileProviderFactory m_UserProfileProviderFactory;
        private IUserProfileProvider m_UserProfilesManager;
        private IDatabaseChecker m_DatabaseChecker;
        private IDownloadProxy m_DownloadProxy;
        private IConfigurationManager m_ConfigurationManager;
        private ILogManager m_LogManager;
        private ISqlConnectionStringProvider m_ConfigurationConnectionStringProvider;
        private IPreviewStatusHelper m_PreviewStatusHelper;
        private IFetcherManager m_FetcherManager;
        #endregion

        #region Public Properties
        public ISecurityProvider SecurityProvider { get { return m_SecurityProvider; } }
        public IExtendedLoggingProvider ExtendedLoggingProvider { get { return m_ExtendedLoggingProvider; } }
        public IFrameworkWrapper FrameworkWrapper { get { return m_FrameworkWrapper; } }
        public IPropertyMetadataProviderFactory PropertyMetadataProviderFactory { get { return m_PropertyMetadataProviderFactory; } }

        public IUserProfileProviderFactory UserProfileProviderFactory { get { return m_UserProfileProviderFactory; } }
        public IDatabaseChecker DatabaseChecker { get { return m_DatabaseChecker; } }
        public IDownloadProxy DownloadProxy { get { return m_DownloadProxy; } }
        public IConfigurationManager ConfigurationManager { get { return m_ConfigurationManager; } }
        public ILogManager LogManager { get { return m_LogManager; } }
        /// <summary>
        /// DeletePreviewService, ProcessedDocumentsRepository and PreviewsRepositoryFactory are
        /// assigned in LoadContainer; ConfigurationSettings is assigned in the constructor.
        /// </summary>
        public IDeletePreviewService DeletePreviewService { get; private set; }
        public IConfigurationSettingsRepository ConfigurationSettings { get; private set; }
        public ISqlConnectionStringProvider ConfigurationConnectionStringProvider { get { return m_ConfigurationConnectionStringProvider; } }
        public IProcessedDocumentsRepository ProcessedDocumentsRepository { get; private set; }
        public IPreviewStorageFactory PreviewsRepositoryFactory { get; private set; }
        public IPreviewStatusHelper PreviewStatusHelper { get { return m_PreviewStatusHelper; } }
        public IFetcherManager FetcherManager { get { return m_FetcherManager; } }
        #endregion

        #region Constructors
        public UnityContainerLoader()
        {
            // The name is fully qualified because the ConfigurationManager property of this class
            // would otherwise be found first. A missing section gives null, and the Configure call
            // in GetUnityContainer then fails.
            _configurationSection = (UnityConfigurationSection)System.Configuration.ConfigurationManager.GetSection("unity");
            //create empty container
            m_UnityContainer = GetUnityContainer();

            //initialize default container properties
            InitializeDefaultProperties();

        }

        /// <summary>
        /// Works like the default constructor, but reads the section from a supplied Configuration,
        /// such as one opened from a file other than the application's own.
        /// </summary>
        public UnityContainerLoader(System.Configuration.Configuration config)
        {
            //set configuration
            _configurationSection = (UnityConfigurationSection)config.GetSection("unity");

            //create empty container
            m_UnityContainer = GetUnityContainer();

            //initialize default container properties
            InitializeDefaultProperties();
        }

        #endregion

        #region  Public Methods

        /// <summary>
        /// Name of the Unity container. This Unity container contains a basic configuration with some dummy and most critical Longitude 
        /// related services that all other services depend upon.
        /// </summary>
        public static class ContainerNames
        {
            /// <summary>
            /// These are container element names from the configuration, and either can be passed
            /// to LoadContainer.
            /// </summary>
            public const string SqlServerRepositories = "Repositories.SqlServer";
            public const string AzureRepositories = "Repositories.AzureStorage";
        }


        public void LoadContainer(string containerName)
        {
            m_LogManager.GetLogger(typeof (UnityContainerLoader)).Debug(string.Format("Loading container with name '{0}'.",containerName));
            _configurationSection.Configure(m_UnityContainer, containerName);
            // This must run before the container is disposed below. After that, the properties
            // hold the only references this class keeps to the resolved services.
            InitializeConfigurableProperties();

            //no need to keep container in memory - we resolved all properties
            m_UnityContainer.Dispose();
        }
        #endregion

        #region  Private Methods

        private IUnityContainer GetUnityContainer()
        {
            var container = new UnityContainer();
            // Configure without a name applies the section's default (unnamed) container element.
            _configurationSection.Configure(container);
            return container;
        }

        private void InitializeDefaultProperties()
        {
            // The log manager is resolved first so that later failures in this method can be
            // logged. A null manager or logger stops construction with an exception.
            m_LogManager = m_UnityContainer.Resolve<ILogManager>();
            if (m_LogManager == null)
                throw new Exception("Log manager was not loaded!");
            var logger = m_LogManager.GetLogger(typeof(UnityContainerLoader));
            if (logger == null)
                throw new Exception("Logging was not loaded!");
            logger.Debug("Logging loaded");

            try
            {
                // On failure the exception is logged and rethrown with its stack intact, so
                // construction fails.
                ConfigurationSettings = m_UnityContainer.Resolve<IConfigurationSettingsRepository>();
            }
            catch (Exception ex)
            {
                logger.Error("Resolution failed", ex);
                throw;
            }
            logger.Debug("Unity initialization of default properties completed.");

        }

        private void InitializeConfigurableProperties()
        {
            var logger = m_LogManager.GetLogger(typeof (UnityContainerLoader));
            // ResearchNotebookRepository is registered under this name only. Its constructor gets
            // the ISqlConnectionStringProvider registered as
            // "UserProfileConnectionStringProvider", so the configuration must supply that named
            // registration.
            m_UnityContainer.RegisterType<IResearchNotebookRepository, ResearchNotebookRepository>(
                                                        "ResearchNotebookRepository",
                                                        new InjectionConstructor(
                                                        new ResolvedParameter(typeof(ISqlConnectionStringProvider), "UserProfileConnectionStringProvider")));
            // This unnamed registration is made in code after the configuration was applied, so it
            // replaces any default IReviewRepository mapping from that configuration. It uses the
            // same named connection string provider.
            m_UnityContainer.RegisterType<IReviewRepository, DocumentReviewRepository>(
                                                        new InjectionConstructor(
                                                        new ResolvedParameter(typeof(ISqlConnectionStringProvider), "UserProfileConnectionStringProvider")));
            // The security provider is resolved before the elevated block below, which runs
            // through it.
            m_SecurityProvider = m_UnityContainer.Resolve<ISecurityProvider>();
            m_ExtendedLoggingProvider = m_UnityContainer.Resolve<IExtendedLoggingProvider>();
            m_FrameworkWrapper = m_UnityContainer.Resolve<IFrameworkWrapper>();
            m_PropertyMetadataProviderFactory = m_UnityContainer.Resolve<IPropertyMetadataProviderFactory>();
            m_DatabaseChecker = m_UnityContainer.Resolve<IDatabaseChecker>();
            m_DownloadProxy = m_UnityContainer.Resolve<IDownloadProxy>();
            // This is resolved here because DeletePreviewService below needs its
            // LongitudeDatabaseConnectionString.
            m_ConfigurationManager = m_UnityContainer.Resolve<IConfigurationManager>();
            // This is the unnamed ISqlConnectionStringProvider registration, distinct from the
            // named one that the two repositories above use.
            m_ConfigurationConnectionStringProvider = m_UnityContainer.Resolve<ISqlConnectionStringProvider>();
            m_FetcherManager = m_UnityContainer.Resolve<IFetcherManager>();

            // The factory is resolved inside RunWithElevatedPrivileges. The DependencyOverride
            // makes each IResearchNotebookRepository dependency in its object graph receive the
            // one named instance resolved here.
            m_SecurityProvider.RunWithElevatedPrivileges(() =>
                                                             {
                                                                 m_UserProfileProviderFactory = m_UnityContainer.Resolve<IUserProfileProviderFactory>(
                                                                     new DependencyOverride(typeof (IResearchNotebookRepository), m_UnityContainer.Resolve<IResearchNotebookRepository>("ResearchNotebookRepository")));

                                                             });
            // IConfigurationStorage is not taken from the container. ConfigurationStorageFactory
            // builds it from the database connection string, and it is injected through an
            // override.
            DeletePreviewService =
                m_UnityContainer.Resolve<IDeletePreviewService>(
                    new DependencyOverride(typeof (IConfigurationStorage), ConfigurationStorageFactory.GetInstance(m_ConfigurationManager.LongitudeDatabaseConnectionString)));

            ProcessedDocumentsRepository = m_UnityContainer.Resolve<IProcessedDocumentsRepository>();
            // Logs the concrete type the configuration mapped, or "<null>" if resolution returned
            // nothing.
            logger.Debug(string.Format("IProcessedDocumentsRepository was mapped to '{0}'.", (ProcessedDocumentsRepository == null ? "<null>" : ProcessedDocumentsRepository.GetType().FullName)));
            PreviewsRepositoryFactory = m_UnityContainer.Resolve<IPreviewStorageFactory>();
            m_PreviewStatusHelper = m_UnityContainer.Resolve<IPreviewStatusHelper>();
            // This is called last, once the resolutions above are done, because Initialize
            // receives this loader itself.
            m_PreviewStatusHelper.Initialize(this);
        }
        #endregion
    }
}
