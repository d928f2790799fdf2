/*
 * SOAP web service that controls this server's local import server. Each web method forwards its
 * call to FarmManager.CurrentFarm or to its LocalImportServer. Debug log entries bracket each
 * call.
 */
using System.Diagnostics;
using System.Web;
using System.Web.Services;


using log4net;
using RallaRen.Longitude.Administration;

/// <summary>
/// This web service controls the local import server instance for this Longitude server.
/// </summary>
[WebService(Namespace = "http://webservices.example/ImportServerControlWebServiceV5")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class ImportServerControlWebService : System.Web.Services.WebService
{
    public ImportServerControlWebService()
    {
    }


    /// <summary>
    /// removePendingFiles is passed through unchanged; the import server decides what happens to
    /// pending files.
    /// </summary>
    [WebMethod]
    public void Stop(bool removePendingFiles)
    {
        m_Log.Debug("Stop. Enter.");
        FarmManager.CurrentFarm.LocalImportServer.Stop(removePendingFiles);
        m_Log.Debug("Stop. Exit.");
    }


    [WebMethod]
    public void Start()
    {
        m_Log.Debug("Start. Enter.");
        FarmManager.CurrentFarm.LocalImportServer.Start();
        m_Log.Debug("Start. Exit.");
    }


    [WebMethod]
    public void StartWithDelay(int msecDelay)
    {
        m_Log.Debug("StartWithDelay. Enter.");
        FarmManager.CurrentFarm.LocalImportServer.StartWithDelay(msecDelay);
        m_Log.Debug("StartWithDelay. Exit.");
    }


    [WebMethod]
    public void Recycle()
    {
        m_Log.Debug("Recycle. Enter");
        FarmManager.CurrentFarm.LocalImportServer.Recycle();
        m_Log.Debug("Recycle. Exit");
    }        

    [WebMethod]
    public ServerStatus GetStatus()
    {
        m_Log.Debug("GetStatus. Enter.");
        // Only an Enter entry is logged, since the status is returned straight from the import
        // server.
        return FarmManager.CurrentFarm.LocalImportServer.Status;
    }


    [WebMethod]
    public void ReloadFarmSettings(int excludedServerOrderNo)
    {
        m_Log.Debug("ReloadFarmSettings. Enter.");
        // The order number is passed unchanged to the farm's settings reload.
        FarmManager.CurrentFarm.ReloadSettings(excludedServerOrderNo);
        m_Log.Debug("ReloadFarmSettings. Exit.");
    }


    private static readonly ILog m_Log = LogManager.GetLogger(typeof(ImportServerControlWebService));
}
