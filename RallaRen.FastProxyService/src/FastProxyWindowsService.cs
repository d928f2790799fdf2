/*
 * Runs a Windows service that, on start, builds a Unity container from the "unity" configuration
 * section, assembles a FastFileProcessor from the resolved services, and starts it. On stop, it
 * stops that processor. The container is created once per start and disposed right after the
 * processor's Start call returns. If startup throws, the error is logged as fatal and the service
 * stops itself.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using RallaRen.Library.DAL.Configuration;
using RallaRen.Library.DAL.Repositories;
using RallaRen.Library.DAL.Repositories.Interfaces;
using RallaRen.Library.Domain.Services;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Library.ImportRules;
using RallaRen.FastProxyService.FileFilters;
using RallaRen.CewsFileFilter.FileFilters;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using RallaRen.FastProxyService.FileMonitor;
using RallaRen.FastProxyService.Router;
using RallaRen.FastProxyService.Router.Interfaces;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.Longitude.Administration;

namespace RallaRen.FastProxyService
{
  internal class FastProxyWindowsService : ServiceBase
  {
    /// <summary>
    /// Assigned only after InitFastFileProcessor returns. It stays null if startup fails earlier,
    /// which is why OnStop checks it.
    /// </summary>
    private FastFileProcessor m_FastFileProcessor;
    private IContainer components;

    public FastProxyWindowsService()
    {
      InitializeComponent();
    }

    protected static IUnityContainer GetContainer()
    {
      m_Logger.Debug("GetContainer called.");
      IUnityContainer container = new UnityContainer();

      // The default container configuration is always applied. The storage-specific named
      // container is added only once a configuration connection string exists.
      var section = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
      section.Configure(container);

      var configSettingsRepository = container.Resolve<IConfigurationSettingsRepository>();
      if (string.IsNullOrEmpty(configSettingsRepository.GetConfigurationStorageConnectionString()))
      {
        m_Logger.Debug(string.Format("Skipping initialization of storage specific Unity container since configuration database is not initialized yet."));
      }
      else
      {
        // The key is built from the storage type's ToString. For example, a storage type printed
        // as "X" selects the container named "Repositories.X".
        string configKey = "Repositories." + configSettingsRepository.GetStorageType().ToString();
        m_Logger.Debug(string.Format("Configuring storage specific unity container '{0}'.", configKey));
        section.Configure(container, configKey);
      }

      m_Logger.Debug("GetContainer completed.");
      return container;
    }

    protected override void OnStart(string[] args)
    {
      try
      {
        m_Logger.Debug("Service application received Start signal");
        base.OnStart(args);
        // Blocks the start call for ten seconds before any configuration is read or resolved.
        Thread.Sleep(10000);

        IUnityContainer container = GetContainer();
        m_FastFileProcessor = InitFastFileProcessor(container);
        m_FastFileProcessor.Start();
        // Disposed only after Start, so nothing can be resolved from this container later.
        container.Dispose();

        m_Logger.Info("Service application started.");
      }
      catch (Exception ex)
      {
        m_Logger.Fatal("Fatal exception during service startup. The service will be stopped.", ex);
        // Stop runs OnStop, where the processor may still be null if the failure came before its
        // assignment.
        Stop();
      }
    }

    protected override void OnStop()
    {
      try
      {
        m_Logger.Debug("Service application received Stop signal");
        if (m_FastFileProcessor != null)
        {
          m_FastFileProcessor.Stop();
        }
        base.OnStop();
        m_Logger.Info("Service application stopped.");
      }
      catch (Exception ex)
      {
        m_Logger.Fatal("Fatal exception during service stopping", ex);
      }
    }

    /// <summary>
    /// The same repository, preview service and document service instances are passed to several
    /// consumers. The static rule set must be assigned before the RuleProcessor is built.
    /// </summary>
    private FastFileProcessor InitFastFileProcessor(IUnityContainer container)
    {
      IProcessedDocumentsRepository processedDocumentsRepository = container.Resolve<IProcessedDocumentsRepository>();
      IPreviewDatabaseService previewService = container.Resolve<IPreviewDatabaseService>();
      IDocumentService docService = container.Resolve<IDocumentService>();
      var deletePreviewService = new DeletePreviewService(processedDocumentsRepository,
                                              container.Resolve<IReviewService>(),
                                              previewService,
                                              container.Resolve<IPreviewStorageFactory>(),
                                              container.Resolve<IDocumentStatisticsService>(),
                                              docService);

      IExternalRuleSetService externalRuleSetService = container.Resolve<IExternalRuleSetService>();
      // Built directly rather than resolved, and always given the SQL configuration connection
      // string provider, whatever storage type the container uses.
      var filterSettingsService = new FilterSettingsService(new FilterSettingsRepository(new SqlConfigurationConnectionStringProvider()));
      RuleProcessor.ConversionRuleSet = externalRuleSetService.GetRuleSet(new RuleSetInfo{Name="RuleSet1", MajorVersion = 1, MinorVersion = 0});
      RuleProcessor ruleProcessor = new RuleProcessor(container.Resolve<IImportRuleService>(),
                                                      previewService,
                                                      processedDocumentsRepository,
                                                      deletePreviewService,
                                                      filterSettingsService);
      // The factory starts with no filters. Filters are registered in order: the import-rules
      // filter first, then the file-content filter.
      var fileFilterFactory = new FileFilterFactory(new IFileFilter[0]);
      fileFilterFactory.RegisterFilter(new ImportRulesFilter(ruleProcessor, processedDocumentsRepository));
      fileFilterFactory.RegisterFilter(new FileContentFilter(docService));
      // Unity's ResolveAll returns the named IRouterRule registrations, and the router receives
      // them as an array.
      var outputRouter = new FastOutputRouter(container.ResolveAll<IRouterRule>().ToArray());
      return new FastFileProcessor(fileFilterFactory, deletePreviewService, outputRouter);
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // components is released only on explicit disposal, not during finalization.
      if (disposing && (components != null))
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      this.ServiceName = "FastProxyWindowsService";
    }

    /// <summary>
    /// The logger is named after the Program type rather than this class.
    /// </summary>
    private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(typeof(Program));
  }
}
