// Stand-in for SharePoint's web part pages (Microsoft.SharePoint.WebPartPages) and security
// attributes (Microsoft.SharePoint.Security): a web part renders its content through RenderWebPart,
// tool parts edit the selected web part in a tool pane.
using System;
using System.Security;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage { None, Personal, Shared }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage)
        {
            Storage = storage;
        }

        public Storage Storage { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string friendlyName)
        {
            FriendlyName = friendlyName;
        }

        public string FriendlyName { get; }
    }

    /// <summary>A web part whose content is written by RenderWebPart (by default its child controls).</summary>
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>Where the web part's class resources are served: /_wpresources/{assembly}/{version}__{key token}.</summary>
        public string ClassResourcePath
        {
            get
            {
                var name = GetType().Assembly.GetName();
                string token = string.Concat(Array.ConvertAll(name.GetPublicKeyToken() ?? new byte[0], b => b.ToString("x2")));
                return "/_wpresources/" + name.Name + "/" + name.Version + "__" + token;
            }
        }

        /// <summary>Replaces _WPR_ (the class resource path) and _WPQ_ (the web part's id).</summary>
        protected string ReplaceTokens(string input) => input?.Replace("_WPR_", ClassResourcePath).Replace("_WPQ_", ID);

        public virtual ToolPart[] GetToolParts() => new ToolPart[] { new WebPartToolPart(), new CustomPropertyToolPart() };

        /// <summary>The zone draws the chrome; the web part itself writes only its content.</summary>
        protected override void Render(HtmlTextWriter writer) => RenderContents(writer);

        protected override void RenderContents(HtmlTextWriter writer)
        {
            EnsureChildControls();
            RenderWebPart(writer);
        }

        protected virtual void RenderWebPart(HtmlTextWriter output) => RenderChildren(output);
    }

    /// <summary>The pane that shows the tool parts of the selected web part.</summary>
    public class ToolPane : Panel
    {
        public System.Web.UI.WebControls.WebParts.WebPart SelectedWebPart { get; set; }
    }

    public class ToolPart : Panel
    {
        public string Title { get; set; }

        public ToolPane ParentToolPane { get; set; }

        public virtual void ApplyChanges() { }

        public virtual void SyncChanges() { }

        public virtual void CancelChanges() { }
    }

    public class WebPartToolPart : ToolPart { }

    public class CustomPropertyToolPart : ToolPart { }
}

namespace Microsoft.SharePoint.Security
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    [Serializable]
    public sealed class SharePointPermissionAttribute : CodeAccessSecurityAttribute
    {
        public SharePointPermissionAttribute(SecurityAction action) : base(action) { }

        public bool ObjectModel { get; set; }

        public bool Impersonate { get; set; }

        /// <summary>Full trust here: the permission grants everything.</summary>
        public override IPermission CreatePermission() => new SecurityPermission(PermissionState.Unrestricted);
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPWeb
    {
        /// <summary>The process runs as the farm account.</summary>
        public bool UserIsWebAdmin => true;
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class SPControl : Control
    {
        /// <summary>The site collection of the request: the current SharePoint context's.</summary>
        public static SPSite GetContextSite(System.Web.HttpContext context) => SPContext.Current.Site;
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPApplicationPool
    {
        public string Username { get; set; } = Environment.UserDomainName + "\\" + Environment.UserName;
    }

    public partial class SPWebApplication
    {
        public SPApplicationPool ApplicationPool { get; } = new SPApplicationPool();
    }
}
