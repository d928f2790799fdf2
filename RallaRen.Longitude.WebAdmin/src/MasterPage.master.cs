/*
 * Supplies the shared admin layout. On every load it reads the license from the configuration
 * database and turns it into the LicenseMessage and LicenseTextColor values, and it sets a default
 * subtitle. It also exposes the subtitle label and the farm connection state to content pages.
 */
using RallaRen.Longitude.Administration;
using log4net;
using System;
using System.IO;
using LicenseUtils;
using System.Security.Cryptography.X509Certificates;
public class MasterPage : System.Web.UI.MasterPage
{
    private static readonly ILog m_Log = LogManager.GetLogger(typeof(MasterPage));

    protected System.Web.UI.HtmlControls.HtmlImage ServerFarmSubMenuDown;
    protected System.Web.UI.HtmlControls.HtmlImage ServerFarmSubMenuUp;
    protected System.Web.UI.HtmlControls.HtmlImage ServerSubMenuDown;
    protected System.Web.UI.HtmlControls.HtmlImage ServerSubMenuUp;
    protected System.Web.UI.WebControls.Label pageSubTitleLabel;
    protected System.Web.UI.WebControls.ContentPlaceHolder InfoMsgPlaceHolder;
    protected System.Web.UI.WebControls.ContentPlaceHolder MainPanePlaceHolder;

    /// <summary>
    /// Empty until SetCaptions runs.
    /// </summary>
    public string LicenseTextColor { get; set; } = "";
    public string LicenseMessage { get; set; } = "";

    protected void Page_Load(object sender, EventArgs e)
    {
        SetCaptions();
    }

    private void SetCaptions()
    {
        string mapPath = this.Server.MapPath(".");
        
        string text = DatabaseCreationHelper.GetLicense(ServerSettings.Current.Database.ConnectionString);
        // An empty license stops here with a red message, so the default subtitle below is not
        // applied on this path.
        if (text.Length == 0)
        {
            LicenseTextColor = "red";
            LicenseMessage = "License is empty";
            return;
        }
        string fileName = this.Server.MapPath("~/App_Data/license.json");
        // The license text is written to App_Data/license.json for
        // LicenseManager.MakeLicenseMessage, which is given the page's folder path, and the file
        // is deleted once the message is built.
        System.IO.File.WriteAllText(fileName, text);
        
        
        var message = LicenseManager.MakeLicenseMessage(mapPath);
        // Item1 is the message text and Item2 the color name.
        string licenseText = message.Item1;
        string color = message.Item2;
        System.IO.File.Delete(fileName);

        // This sets a default subtitle only when none was set earlier. Content pages set their own subtitle in their
        // Page_Load.
        if (string.IsNullOrEmpty(SubTitle))
            SubTitle = "Database Management";
        LicenseMessage = licenseText;
        LicenseTextColor = color;
    }

    public string SubTitle
    {
        get { return pageSubTitleLabel.Text; }
        set { pageSubTitleLabel.Text = value; }
    }

    public bool IsFarmConnected
    {
        get { return FarmManager.IsConnected; }
    }
}
