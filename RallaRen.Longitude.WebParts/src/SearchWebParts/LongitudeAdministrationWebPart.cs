/*
 * Shows a SharePoint web part marked obsolete that renders only what the base WebPart renders,
 * with its chrome turned off. Every lifecycle override calls the base method. OnInit, OnLoad and
 * CreateChildControls log any exception and then rethrow it. OnLoad hides the part when
 * WebPartHidden is true. In this class WebPartHidden comes from AdminControlHidden, which returns
 * false for every user, so only a subclass that overrides WebPartHidden can hide the part.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using RallaRen.Longitude.WebParts.WebControls;
using RallaRen.Longitude.WebParts.WebPartUtils;
using System.ComponentModel.Design;
using RallaRen.Longitude.Logging.SharePoint;
using RallaRen.Longitude.Logging;
namespace RallaRen.Longitude.WebParts.SearchWebParts
{
    /// <summary>
    /// Provides a WebPart for allowing administrative control of the LongitudePreviewServices settings.
    /// </summary>
    #region Unsupported Step
    [XmlRoot(Namespace = "RallaRen.Longitude.WebParts.SearchWebParts.LongitudeAdministrationWebPart")]
    [ToolboxData("<{0}:LongitudeAdministrationWebPart runat=server></{0}:LongitudeAdministrationWebPart>")]
    [Obsolete("Database configuration settings for Longitude is moved to Longitude Preview Services Application, please use the same for configuring database settings", false)]
    [ComVisible(false)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    [SharePointPermission(SecurityAction.InheritanceDemand, ObjectModel = true)]
    [AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
    public class LongitudeAdministrationWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Static, so one logger is shared by all instances of this web part.
        /// </summary>
        private static readonly ILongitudeLog m_Log = new WFELogManager(LongitudeServiceType.WFE).GetLogger(typeof(LongitudeAdministrationWebPart));

        #region Internal Methods

        /// <summary>
        /// Reads the current web through SPContext, so it needs a SharePoint request context, yet
        /// it returns false whatever UserIsWebAdmin holds.
        /// </summary>
        private bool AdminControlHidden
        {
            get
            {
                bool isWebAdmin = SPContext.Current.Web.UserIsWebAdmin;
                return false;
            }
        }
        /// <summary>
        /// Virtual hook that OnLoad checks; a subclass can override it to hide the part under its
        /// own rule.
        /// </summary>
        protected virtual bool WebPartHidden
        {
            get
            {
                return AdminControlHidden;
            }
        }

        #endregion

        #region Overriden Webpart Methods

        /// <summary>
        /// Overrides the OnInit event for the LongitudeAdministrationWebPart.
        /// </summary>
        /// <param name="e">The arguments for the event.</param>
        #region Supported Step
        protected override void OnInit(EventArgs e)
        {
            try
            {
                base.OnInit(e);
                // Forces CreateChildControls to run during init, so ChromeType is already None
                // early in the page lifecycle.
                EnsureChildControls();
            }
            catch (Exception ex)
            {
                // The exception's ToString, including its stack trace, is added to the log
                // message.
                m_Log.Error("Error occured in OnInit method: " + ex);
                // A bare throw keeps the original stack trace and lets the page's own error
                // handling see the failure after it has been logged.
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Overrides the OnLoad event for the LongitudeAdministrationWebPart.
        /// </summary>
        /// <param name="e">The arguments for the event.</param>
        #region Supported Step
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                base.OnLoad(e);

                // Only sets Hidden to true; nothing here sets it back to false, so a part that is
                // already hidden stays hidden.
                if (WebPartHidden)
                {
                    Hidden = true;
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Error occured in OnLoad method: " + ex);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Overrides the CreateChildControls method and removes the WebPart chrome.
        /// </summary>
        #region Supported Step
        protected override void CreateChildControls()
        {
            try
            {
                base.CreateChildControls();
                // Set after the base call so that the title bar and border are turned off.
                ChromeType = System.Web.UI.WebControls.WebParts.PartChromeType.None;
            }
            catch (Exception ex)
            {
                m_Log.Error("Error occured while creating child controls: " + ex);
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Overrides the OnPreRender method for the LongitudeAdministrationWebPart.
        /// </summary>
        /// <param name="e">The arguments for the event.</param>
        #region Supported Step
        protected override void OnPreRender(EventArgs e)
        {
            // Kept as an override point; it only calls the base implementation.
            base.OnPreRender(e);
        }
        #endregion

        /// <summary>
        /// Overrides RenderWebPart to render the WebPart content.
        /// </summary>
        /// <param name="output">The HTML text writer to render the WebPart content to.</param>
        #region Supported Step
        protected override void RenderWebPart(HtmlTextWriter output)
        {
            // Renders nothing beyond the base web part output.
            base.RenderWebPart(output);
        }
        #endregion

        #endregion

    }
    #endregion
}
