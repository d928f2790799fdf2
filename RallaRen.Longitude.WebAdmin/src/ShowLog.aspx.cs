/*
 * Displays a single log file as plain text. OnLoad picks the log by the date and type the request
 * carries and opens a reader, OnPreRender writes its whole content HTML-encoded inside a pre
 * block, and OnUnload closes the reader. A missing file ends the response with 404 and any other
 * failure with 500.
 */
using RallaRen.Longitude.LogParsing;
using RallaRen.Longitude.WebAdmin;

using log4net;

using System;
using System.IO;

using WebAdmin.Classes;

public class ShowLog : System.Web.UI.Page
{
    private LogReader m_LogReader;
    private static readonly ILog m_Log = LogManager.GetLogger(typeof(ShowLog));

    protected System.Web.UI.HtmlControls.HtmlForm ShowLogForm;
    protected System.Web.UI.WebControls.PlaceHolder logContentPlaceHolder;

    protected void Page_Load(object sender, EventArgs e)
    {
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            DateTime logDate = ViewLogLink.GetLogDate(Request);
            m_LogReader = LogManagementFactory.GetLogReader(logDate, ViewLogLink.GetLogType(Request));
        }
        catch (FileNotFoundException ex)
        {
            m_Log.Error("Requested log file not found.", ex);
            SendHttpError(404);
        }
        catch (Exception ex)
        {
            m_Log.Error("Error displaying log file.", ex);
            SendHttpError(500);
        }
    }

    protected override void OnPreRender(EventArgs e)
    {
        base.OnPreRender(e);
        if (m_LogReader != null)
        {
            // Encoding keeps markup inside log lines from being rendered as HTML.
            var content = new System.Web.UI.LiteralControl("<pre>\n" + Server.HtmlEncode(m_LogReader.ReadToEnd()) + "\n</pre>");
            logContentPlaceHolder.Controls.Add(content);
        }
    }
    protected override void OnUnload(EventArgs e)
    {
        // Close failures are only logged, so base.OnUnload still runs.
        try
        {
            if (m_LogReader != null)
            {
                m_LogReader.Close();
            }
        }
        catch (Exception ex)
        {
            m_Log.Error("Error unloading page.", ex);
        }

        base.OnUnload(e);
    }
    private void SendHttpError(int errorCode)
    {
        this.Response.Clear();
        this.Response.StatusCode = errorCode;
        // Response.End aborts the rest of the request, so OnPreRender does not run and the reader
        // stays null.
        this.Response.End();
    }
}
