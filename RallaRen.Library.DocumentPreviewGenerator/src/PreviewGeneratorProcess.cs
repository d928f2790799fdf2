using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using log4net;
using Microsoft.Practices.Unity.Configuration;
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.Library.DocumentPreviewManager.Data;
using RallaRen.Library.DocumentPreviewManager.Interfaces;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude.Converter;
using RallaRen.Longitude.Import;
using RallaRen.SmartPreviews.DAL.Repositories;
using Unity;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    /// <summary>
    /// The preview generator process that the document preview manager's ProcessManager starts
    /// (AdaptivPreviewGeneratorProcessObjectProvider): it asks the document queue manager for one
    /// document at a time, hands it to ConvertDocumentsWorker and reports the status, until the
    /// manager answers Terminate.
    /// </summary>
    public class PreviewGeneratorProcess
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(PreviewGeneratorProcess));
        private static readonly TimeSpan m_IdleWait = TimeSpan.FromSeconds(1);

        private readonly IDocumentQueueManager m_QueueManager;
        private readonly ConvertDocumentsWorker m_Worker;

        public PreviewGeneratorProcess(IDocumentQueueManager queueManager, ConvertDocumentsWorker worker)
        {
            m_QueueManager = queueManager;
            m_Worker = worker;
        }

        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            try
            {
                using (var container = GetContainer())
                using (var factory = new ChannelFactory<IDocumentQueueManager>("DocumentQueueManager"))
                {
                    new PreviewGeneratorProcess(factory.CreateChannel(), container.Resolve<ConvertDocumentsWorker>()).Run(Process.GetCurrentProcess().Id);
                }
                return 0;
            }
            catch (Exception ex)
            {
                m_Log.Error("Preview generator stopped", ex);
                return 1;
            }
        }

        /// <summary>
        /// The general registrations come from the configuration file; the storage-specific
        /// repositories and the configuration storage are picked through the configuration
        /// database.
        /// </summary>
        private static IUnityContainer GetContainer()
        {
            var container = new UnityContainer();
            var section = (UnityConfigurationSection)ConfigurationManager.GetSection(UnityConfigurationSection.SectionName);
            section.Configure(container);
            var settings = container.Resolve<IConfigurationSettingsRepository>();
            section.Configure(container, "Repositories." + settings.GetStorageType());
            container.RegisterInstance(ConfigurationStorageFactory.GetInstance(settings.GetConfigurationStorageConnectionString()));
            return container;
        }

        public void Run(int processId)
        {
            while (true)
            {
                var next = m_QueueManager.GetNextDocument(processId);
                if (next == null || next.Terminate)
                {
                    return;
                }
                if (next.Document == null)
                {
                    Thread.Sleep(m_IdleWait);
                    continue;
                }
                m_QueueManager.SetDocumentStatus(processId, new ProcessedFileDataContract { ProcessedFileEventArgs = ProcessDocument(next.Document) });
            }
        }

        /// <summary>
        /// Success when a preview was stored or the document was unchanged; Ignored when the
        /// worker skipped it; a failure gets the status its exception maps to.
        /// </summary>
        private FileProcessedEventArgs ProcessDocument(IFileDocument document)
        {
            var args = new FileProcessedEventArgs { FileDocument = document };
            var successes = m_Worker.TotalSuccess;
            try
            {
                args.Status = m_Worker.DoAction(document) || m_Worker.TotalSuccess > successes ? ProcessedFileStatus.Success : ProcessedFileStatus.Ignored;
            }
            catch (Exception ex)
            {
                args.Status = ConversionExceptionMapper.MapException(ex);
                args.ErrorMessage = ex.Message;
            }
            args.DocumentConversionResult = m_Worker.LastFileConversionResult;
            return args;
        }
    }
}
