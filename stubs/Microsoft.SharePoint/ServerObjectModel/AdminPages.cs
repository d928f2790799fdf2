// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll): the controls and base
// pages of Central Administration and the _layouts pages, as plain ASP.NET controls.
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.WebControls
{
    public class InputFormTextBox : TextBox { }

    /// <summary>A password box that can stand for a saved password without showing it.</summary>
    public class PasswordTextBox : TextBox
    {
        public PasswordTextBox()
        {
            TextMode = TextBoxMode.Password;
        }

        public bool EditingPreviouslySavedPassword { get; set; }

        /// <summary>True unless a saved password is being edited and nothing was typed.</summary>
        public bool PasswordWasChanged => !EditingPreviouslySavedPassword || !string.IsNullOrEmpty(Text);

        public string Password => Text;
    }

    public class InputFormCustomValidator : CustomValidator { }

    public class InputFormRequiredFieldValidator : RequiredFieldValidator { }

    public class SPLinkButton : LinkButton { }

    public class SPGridView : GridView { }

    public class CssRegistration : Control
    {
        public string Name { get; set; }
    }

    public class FormDigest : Control { }

    /// <summary>The master page of the dialogs (_layouts/dialog.master): its OK button, which posts back through __doPostBack.</summary>
    public class DialogMaster : MasterPage
    {
        /// <summary>Set from dialog.master's markup.</summary>
        public Button OkButton;
    }

    /// <summary>A section of a form: its controls, in an element that carries the section's client id.</summary>
    [ParseChildren(false)]
    public class InputFormSection : UserControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            base.Render(writer);
            writer.RenderEndTag();
        }
    }

    /// <summary>Creates a new application pool with the name typed in its box, or holds the one selected.</summary>
    public class IisWebServiceApplicationPoolSection : UserControl
    {
        private readonly TextBox m_Name = new TextBox { ID = "Name" };

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Controls.Add(m_Name);
        }

        public string NewApplicationPoolName
        {
            get => m_Name.Text;
            set => m_Name.Text = value;
        }

        private SPIisWebServiceApplicationPool m_SelectedApplicationPool;

        /// <summary>The selected existing pool, kept across postbacks by its id (a pool of one of the farm's applications).</summary>
        public SPIisWebServiceApplicationPool SelectedApplicationPool
        {
            get
            {
                if (m_SelectedApplicationPool == null && ViewState["SelectedApplicationPool"] is string id)
                    m_SelectedApplicationPool = SPFarm.Local.Stored<SPIisWebServiceApplication>().Select(a => a.ApplicationPool)
                        .FirstOrDefault(p => p != null && p.Id.ToString() == id);
                return m_SelectedApplicationPool;
            }
            private set => m_SelectedApplicationPool = value;
        }

        public SPIisWebServiceApplicationPool GetOrCreateApplicationPool()
        {
            if (SelectedApplicationPool == null && !string.IsNullOrEmpty(NewApplicationPoolName))
                SelectedApplicationPool = new SPIisWebServiceApplicationPool(NewApplicationPoolName);
            return SelectedApplicationPool;
        }

        public void SetSelectedApplicationPool(SPIisWebServiceApplicationPool applicationPool)
        {
            SelectedApplicationPool = applicationPool;
            ViewState["SelectedApplicationPool"] = applicationPool?.Id.ToString();
        }
    }

    /// <summary>Shows a wait page while a long operation runs; here the operation just runs.</summary>
    public sealed class SPLongOperation : IDisposable
    {
        private readonly Page m_Page;

        public SPLongOperation(Page page)
        {
            m_Page = page;
        }

        public void Begin() { }

        public void End(string strRedirectPage) => m_Page.Response.Redirect(strRedirectPage, false);

        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint.ApplicationPages
{
    /// <summary>The base page of the Central Administration pages.</summary>
    public class GlobalAdminPageBase : WebControls.LayoutsPageBase
    {
        protected virtual bool AccessibleByDelegatedAdminGroup => false;

        protected void RedirectToErrorPage(string message) => throw new SPException(message);

        protected void RedirectOnOK() => Response.Redirect("/_admin/ServiceApplications.aspx", false);
    }
}

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }

        public SPException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class SPDuplicateObjectException : SPException
    {
        public SPDuplicateObjectException(string message) : base(message) { }
    }
}
