/*
 * Shows the local import service's status and processed-document statistics, and counts pending
 * files for the server and for the farm's transfer folders. Each count runs through a
 * PendingFilesCounterThreadWrapper that keeps its state in the ASP.NET Cache under a fixed key.
 * While a count is unfinished its timer is enabled; each tick builds a wrapper on the same key and
 * shows the result once it is complete. Start, stop and recycle queue a LongRunningTask and
 * redirect to ManageService.aspx.
 */
using System;
using RallaRen.Longitude.WebAdmin;
using System.Threading;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Longitude;
using RallaRen.Longitude.Administration;
using System.Collections.Generic;

namespace WebAdmin
{
    using System.Configuration;
    using System.Globalization;
    using System.Web.UI;
    using Unity;
    using WebAdmin.Classes;

    public partial class ServiceManagerControl : System.Web.UI.UserControl
    {
        #region Constants

        /// <summary>
        /// These keys link the wrappers made in Page_Load to the ones rebuilt in the timer
        /// handlers, so both sides of a count must use the same key.
        /// </summary>
        private const string ResultKeyServer = "ResultServer";
        private const string ResultKeyFarm = "ResultFarm";

        #endregion Constants

        #region Fields

        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(ServiceManagerControl));

        /// <summary>
        /// Read by RenderServiceStatus; Page_Load calls Update on it before any rendering.
        /// </summary>
        private readonly ImportStatusInfo m_Info = new ImportStatusInfo();
        /// <summary>
        /// With zero decimal digits the N format gives group separators and no fraction, so 1234.7
        /// becomes 1,235.
        /// </summary>
        private readonly NumberFormatInfo m_NumberFormatInfo = new NumberFormatInfo { NumberDecimalDigits = 0 };
        /// <summary>
        /// Set only by Page_Load's catch and left empty otherwise; the ErrorMessage property
        /// returns it.
        /// </summary>
        private string m_ErrorMessage = string.Empty;
        private PendingFilesCounterThreadWrapper m_PendingCounter;
        private PendingFilesCounterThreadWrapper m_TransferPendingCounter;
        private IDocumentStatisticsService m_DocumentStatisticsService;

        #endregion Fields


        #region Properties
        public string ErrorMessage
        {
            get { return m_ErrorMessage; }
        }

        /// <summary>
        /// Set through Unity property injection. RenderStatistics dereferences it, so the control
        /// has to be built up by the container before Page_Load.
        /// </summary>
        [Dependency]
        public IDocumentStatisticsService DocumentStatisticsService
        {
            set { this.m_DocumentStatisticsService = value; }
        }

        #endregion Properties

        #region Methods

        protected void Page_Load(object sender, EventArgs e)
        {
            // Page_Load runs on every request, including the timer postbacks, and it runs before
            // the tick handlers.
            try
            {

                m_PendingCounter = new PendingFilesCounterThreadWrapper(new PendingFilesCounter(), Cache, ResultKeyServer);
                m_Info.Update();
                // The farm counter needs the Sharepoint section. If reading it throws, the catch
                // shows the message and nothing below runs, including the status display.
                List<string> transferFolders = FarmManager.CurrentFarm.Sharepoint.SharedFolder;
                m_TransferPendingCounter = new PendingFilesCounterThreadWrapper(new PendingTransferFilesCounter(transferFolders), Cache, ResultKeyFarm);

                RenderServiceStatus();
                RenderStatistics();

                StartRenderingPendingCount();
            }
            catch (Exception exc)
            {
                m_Log.Error("ManageService. ServiceManagerControl. Error", exc);
                m_ErrorMessage = "An error occured:\n" + exc.Message;
                // Newlines become <br /> for the HTML label, while ErrorMessage keeps the raw
                // text.
                labelError.Text = ErrorMessage.Replace("\n", "<br />");
            }
        }

        private void RenderServiceStatus()
        {
            try
            {
                // Idle and Importing both display Running with the stop section, and Stopped shows
                // the start section.
                switch (m_Info.Status)
                {
                    case ServerStatus.Stopped:
                        RenderServiceStopped();
                        break;
                    case ServerStatus.Importing:
                        RenderServiceImporting();
                        break;
                    case ServerStatus.Idle:
                        RenderServiceIdle();
                        break;
                    default:
                        // Any other status throws to the catch below, which only logs it, so the
                        // label and both sections keep their markup state.
                        throw new ApplicationException("Unexpected server status received. Status = " + m_Info.Status);
                }
            }
            catch (Exception exc)
            {
                m_Log.Error("Page_Load. Error. ", exc);
            }
        }

        private void RenderServiceIdle()
        {
            serviceStatusLabel.Text = "Running";
            RenderStopServiceSection();
        }

        private void RenderServiceStopped()
        {
            serviceStatusLabel.Text = "Stopped";
            RenderStartServiceSection();
        }

        private void RenderServiceImporting()
        {
            serviceStatusLabel.Text = "Running";
            RenderStopServiceSection();
        }

        private void RenderStartServiceSection()
        {
            startServiceSection.Visible = true;
            stopServiceSection.Visible = false;
        }

        private void RenderStopServiceSection()
        {
            stopServiceSection.Visible = true;
            startServiceSection.Visible = false;
        }

        /// <summary>
        /// Count is called on each counter and Completed is checked right away. A finished count is
        /// shown at once with its timer off. An unfinished one shows the progress view and enables
        /// its timer, so the ticks poll it.
        /// </summary>
        private void StartRenderingPendingCount()
        {
            m_PendingCounter.Count();
            if (m_PendingCounter.Completed)
            {
                OnPendingCountCompleted(m_PendingCounter);
            }
            else
            {
                OnPendingCountStarting();
            }

            m_TransferPendingCounter.Count();
            if (m_TransferPendingCounter.Completed)
            {
                OnPendingTransferCountCompleted(m_TransferPendingCounter);
            }
            else
            {
                OnPendingTransferCountStarting();
            }
        }

        private void RenderStatistics()
        {
            // Statistics are requested by the name of the farm's local import server; each figure
            // comes as a server value and a farm value.
            var stats = this.m_DocumentStatisticsService.GetProcessedDocumentsStatistics(FarmManager.CurrentFarm.LocalImportServer.Name);

            this.labelTotalFilesCountServer.Text = stats.TotalFilesCountServer.ToString("N", m_NumberFormatInfo);
            this.labelTotalFilesCountFarm.Text = stats.TotalFilesCountFarm.ToString("N", m_NumberFormatInfo);
            this.labelSucceededServer.Text = stats.SucceededCountServer.ToString("N", m_NumberFormatInfo);
            this.labelSucceededFarm.Text = stats.SucceededCountFarm.ToString("N", m_NumberFormatInfo);
            this.labelFailedServer.Text = stats.FailedCountServer.ToString("N", m_NumberFormatInfo);
            this.labelFailedFarm.Text = stats.FailedCountFarm.ToString("N", m_NumberFormatInfo);
            this.labelDocsPerHrServer.Text = stats.FilesPerHourServer.ToString("N", m_NumberFormatInfo);
            this.labelDocsPerHrFarm.Text = stats.FilesPerHourFarm.ToString("N", m_NumberFormatInfo);
            this.labelMbPerHrServer.Text = stats.FilesizePerHourServer.ToString("N", m_NumberFormatInfo);
            this.labelMbPerHrFarm.Text = stats.FilesizePerHourFarm.ToString("N", m_NumberFormatInfo);
        }

        private void OnPendingCountStarting()
        {
            multiViewPendingFilesServer.SetActiveView(viewProgressServer);
            timerLoadingServer.Enabled = true;
        }

        private void OnPendingTransferCountStarting()
        {
            multiViewPendingFilesFarm.SetActiveView(viewProgressFarm);
            timerLoadingFarm.Enabled = true;
        }

        private void OnPendingCountCompleted(PendingFilesCounterThreadWrapper counter)
        {
            // Disabling the timer stops further ticks once the result is shown.
            timerLoadingServer.Enabled = false;
            labelPendingFilesServer.Text = counter.Result.ToString("N", m_NumberFormatInfo);
            multiViewPendingFilesServer.SetActiveView(viewCompleteServer);
        }

        private void OnPendingTransferCountCompleted(PendingFilesCounterThreadWrapper counter)
        {
            timerLoadingFarm.Enabled = false;
            labelPendingFilesFarm.Text = counter.Result.ToString("N", m_NumberFormatInfo);
            multiViewPendingFilesFarm.SetActiveView(viewCompleteFarm);
        }

        //1st timer
        protected void TimerProgressTickServer(object sender, EventArgs e)
        {
            // Built from the cache and key alone, without a counter. If the count is not complete
            // nothing changes, and the still-enabled timer ticks again.
            PendingFilesCounterThreadWrapper counter = new PendingFilesCounterThreadWrapper(Cache, ResultKeyServer);
            if (counter.Completed)
            {
                OnPendingCountCompleted(counter);
            }
        }

        //2nd timer
        protected void TimerProgressTickFarm(object sender, EventArgs e)
        {
            PendingFilesCounterThreadWrapper counter = new PendingFilesCounterThreadWrapper(Cache, ResultKeyFarm);
            if (counter.Completed)
            {
                OnPendingTransferCountCompleted(counter);
            }
        }

        /// <summary>
        /// Public entry point that runs the start click handler with a null sender.
        /// </summary>
        public void StartService()
        {
            startServiceLinkButton_Click(null, EventArgs.Empty);
        }

        protected void startServiceLinkButton_Click(object sender, EventArgs e)
        {
            StartingService();
        }

        public void StartingService()
        {
            try
            {
                // The configured value is multiplied by 1000 before it is passed on, so 5 becomes
                // 5000; a missing key converts to 0.
                int taskStartDelay = Convert.ToInt32(ConfigurationManager.AppSettings["taskStartDelay"]) * 1000;
                LongRunningTask.Instance.RunTask(new StartServiceTask(FarmManager.CurrentFarm.LocalImportServer, taskStartDelay), Request.RawUrl);
                // Response.Redirect ends the request with ThreadAbortException, which the empty
                // catch absorbs so that a successful start isn't logged as an error.
                Response.Redirect("ManageService.aspx");
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception exc)
            {
                m_Log.Error("StartingService. Error.", exc);
            }
        }

        public void RecycleService()
        {
            try
            {
                // Same delay handling and redirect pattern as StartingService.
                int taskStartDelay = Convert.ToInt32(ConfigurationManager.AppSettings["taskStartDelay"]) * 1000;
                LongRunningTask.Instance.RunTask(new RecycleServiceTask(FarmManager.CurrentFarm.LocalImportServer, taskStartDelay), Request.RawUrl);
                Response.Redirect("ManageService.aspx");
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception exc)
            {
                m_Log.Error("RecycleService. Error.", exc);
            }
        }

        protected void stopServiceLinkButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The checkbox state at the time of the click decides whether the stop task is
                // asked to remove pending documents.
                bool removePendingDocuments = removePendingDocumentsCheckBox.Checked;

                LongRunningTask.Instance.RunTask(new StopServiceTask(FarmManager.CurrentFarm.LocalImportServer, removePendingDocuments), Request.RawUrl);
                Response.Redirect("ManageService.aspx");
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception exc)
            {
                m_Log.Error("stopServiceLinkButton_Click. Error.", exc);
            }
        }
        #endregion Methods
    }
}
