/*
 * Sends every request straight to Administration.aspx.
 */
using System;
namespace WebAdmin
{
    public partial class _Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Redirect("Administration.aspx");
        }
    }
}
