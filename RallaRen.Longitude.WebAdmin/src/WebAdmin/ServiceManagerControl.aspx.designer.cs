using System.Threading;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Longitude;
using RallaRen.Longitude.Administration;

namespace WebAdmin {
    public partial class ServiceManagerControl : System.Web.UI.UserControl {
        
        /// <summary>
        /// Wraps the start and stop controls so status changes post back asynchronously.
        /// </summary>
        protected global::System.Web.UI.UpdatePanel serviceControllerUpdatePanel;
        
        protected global::System.Web.UI.WebControls.Label labelError;
        
        protected global::System.Web.UI.WebControls.Label serviceStatusLabel;
        
        protected global::System.Web.UI.WebControls.Label labelTotalFilesCountServer;
        
        protected global::System.Web.UI.WebControls.Label labelTotalFilesCountFarm;
        
        protected global::System.Web.UI.WebControls.Label labelSucceededServer;
        
        protected global::System.Web.UI.WebControls.Label labelSucceededFarm;
        
        protected global::System.Web.UI.WebControls.Label labelFailedServer;
        
        protected global::System.Web.UI.WebControls.Label labelFailedFarm;
        
        protected global::System.Web.UI.WebControls.Label labelDocsPerHrServer;
        
        protected global::System.Web.UI.WebControls.Label labelMbPerHrServer;
        
        protected global::System.Web.UI.WebControls.Label labelDocsPerHrFarm;
        
        protected global::System.Web.UI.WebControls.Label labelMbPerHrFarm;
        
        protected global::System.Web.UI.UpdatePanel updatePanelPendingFilesServer;
        
        protected global::System.Web.UI.WebControls.MultiView multiViewPendingFilesServer;
        
        protected global::System.Web.UI.WebControls.View viewProgressServer;
        
        protected global::System.Web.UI.WebControls.Image imageLoadingServer;
        
        /// <summary>
        /// Enabled only while the server count is in progress; each tick calls
        /// TimerProgressTickServer.
        /// </summary>
        protected global::System.Web.UI.Timer timerLoadingServer;
        
        protected global::System.Web.UI.WebControls.View viewCompleteServer;
        
        protected global::System.Web.UI.WebControls.Label labelPendingFilesServer;
        
        protected global::System.Web.UI.UpdatePanel updatePanelPendingFilesFarm;
        
        protected global::System.Web.UI.WebControls.MultiView multiViewPendingFilesFarm;
        
        protected global::System.Web.UI.WebControls.View viewProgressFarm;
        
        protected global::System.Web.UI.WebControls.Image imageLoadingFarm;
        
        /// <summary>
        /// Farm counterpart of timerLoadingServer, driving TimerProgressTickFarm.
        /// </summary>
        protected global::System.Web.UI.Timer timerLoadingFarm;
        
        protected global::System.Web.UI.WebControls.View viewCompleteFarm;
        
        protected global::System.Web.UI.WebControls.Label labelPendingFilesFarm;
        
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl startServiceSection;
        
        protected global::System.Web.UI.WebControls.LinkButton startServiceLinkButton;
        
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl stopServiceSection;
        
        protected global::System.Web.UI.WebControls.LinkButton stopServiceLinkButton;
        
        /// <summary>
        /// Its value is passed to StopServiceTask when the stop link is clicked.
        /// </summary>
        protected global::System.Web.UI.WebControls.CheckBox removePendingDocumentsCheckBox;
        
        protected global::System.Web.UI.UpdateProgress statusChangeUpdateProgress;
    }
}
