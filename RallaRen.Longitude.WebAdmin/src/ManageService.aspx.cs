/*
 * Edits the local import server's service settings through child controls for URL mappings, rules,
 * CPU usage and OCR formats. It can leave mid-edit for the preview-database creation page and come
 * back with the form intact. When the rules control raises its CreatePreviewDatabaseRedirect
 * event, the page parks its view state in the session at save time and redirects. On the return
 * request the parked state makes DeterminePostBackMode replay the earlier form post, and
 * LoadPageStateFromPersistenceMedium hands the saved state back once. Every normal request stores
 * its post data in the session for that replay.
 */
using System;
using WebAdmin;
using RallaRen.Longitude.WebAdmin;
using System.Collections.Specialized;

using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Administration;

using log4net;

using WebAdmin.Controls;

public class ManageService : PageWithPreCondition
{
    private static readonly ILog m_Log = LogManager.GetLogger(typeof(ManageService));


    /// <summary>
    /// Set by the rules control's event during a request; checked when the page state is saved to
    /// decide whether to park it in the session and redirect.
    /// </summary>
    private bool m_SaveToSession;
    /// <summary>
    /// True when this request replays a post from the session, so the redirect event cannot start
    /// another save-and-redirect round.
    /// </summary>
    public bool m_RestoreFromSession;
    private const string ManageServicePageState = "ManageServicePageState";
    private const string ManageServiceDeterminePsotBackMode = "ManageServiceDeterminePsotBackMode";
    /// <summary>
    /// The returnUrl brings the browser back to this page after the preview database is created.
    /// </summary>
    private const string CreatePreviewDatabaseUrl= "~/Home/CreatePreviewDatabase?returnUrl=/ManageService.aspx";

    protected System.Web.UI.ScriptManager scriptManager;
    protected System.Web.UI.UpdatePanel UpdatePanel1;
    protected ServiceManagerControl serviceManagerControl;
    protected System.Web.UI.Timer Timer1;
    protected CpuUsageControl cpuUsageControl;
    protected UrlMappingControl ucUrlMapping;
    protected ManageOCRFormats ucOcrManager;
    protected RulesManagerControl rulesManager;
    protected System.Web.UI.WebControls.Button cancelButton;
    protected System.Web.UI.WebControls.Button okButton;


    protected void Page_Init(object sender, EventArgs e)
    {
        // Subscribed in Init so the handler is attached before any postback event from the rules
        // control is raised.
        rulesManager.CreatePreviewDatabaseRedirect += RulesManagerCreatePreviewDatabaseRedirect;
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        Title = "Service Management";
        ((MasterPage)Master).SubTitle = "Service management";
    }

    protected void OkButtonClick(object sender, EventArgs e)
    {
        if (IsValid)
        {
            var importServer = FarmManager.CurrentFarm.LocalImportServer;
            // Read before the controls save and again after, because any of the saves may change
            // the server mode.
            var oldMode = importServer.ServerMode;

            ucUrlMapping.UpdateMappings();
            rulesManager.UpdateRules();
            cpuUsageControl.UpdateCpuUsageValue();
            ucOcrManager.Save();

            var newMode = importServer.ServerMode;
            m_Log.DebugFormat("Server status {0}", Enum.GetName(typeof(ServerStatus), importServer.Status));
            // When the server is not running and the mode changed, the service is recycled and the
            // page stays put; otherwise the page reloads itself.
            if (importServer.Status != ServerStatus.Running && oldMode != newMode)
            {
                m_Log.DebugFormat("Config was changed: was {0} become {1}", Enum.GetName(typeof(ImportServerMode), oldMode), Enum.GetName(typeof(ImportServerMode), newMode));
                serviceManagerControl.RecycleService();
                return;
            }
            Response.Redirect("ManageService.aspx");
        }
    }

    protected void CancelButtonClick(object sender, EventArgs e)
    {
        rulesManager.Rules = null;
        Response.Redirect("Administration.aspx");
    }

    protected override PagePreCondition PreCondition
    {
        get
        {
            return new RequireFarmConnectionPreCondition(new RequireConfiguredFarmPreCondition(
                new LongRunningTaskPreCondition()));
        }
    }

    protected override NameValueCollection DeterminePostBackMode()
    {
        // A parked page state marks this request as the return trip, so the form values saved
        // earlier stand in for this request's own data.
        if (Session[ManageServicePageState] != null)
        {
            m_RestoreFromSession = true;
            return Session[ManageServiceDeterminePsotBackMode] as NameValueCollection;
        }

        var result = base.DeterminePostBackMode();
        // Saved on every normal request, since the event that triggers parking is raised later in
        // the same request.
        Session[ManageServiceDeterminePsotBackMode] = result;
        return result;
    }

    protected override void SavePageStateToPersistenceMedium(object state)
    {
        if (m_SaveToSession)
        {
            Session[ManageServicePageState] = state;
            // Redirect ends the response, so the base save below is skipped on this path.
            Response.Redirect(CreatePreviewDatabaseUrl);
        }
        else if(Session[ManageServicePageState] != null)
        {
            // If the state was parked but not loaded back during this request, the parked state is
            // written instead of the current one.
            state = Session[ManageServicePageState];
        }
        base.SavePageStateToPersistenceMedium(state);

    }

    protected override object LoadPageStateFromPersistenceMedium()
    {
        if (Session[ManageServicePageState] != null)
        {
            object state = Session[ManageServicePageState];
            // Cleared after one read, so later requests go back to normal post handling.
            Session[ManageServicePageState] = null;
            return state;
        }
        return base.LoadPageStateFromPersistenceMedium();
    }

    protected void RulesManagerCreatePreviewDatabaseRedirect(object sender, EventArgs e)
    {	
	    if (!m_RestoreFromSession)
	    {
		    m_SaveToSession = true;
	    }
    }
}
