/*
 * Writes a bare HTML page, marked NOINDEX for robots, whose anchors each link to Links.aspx with a
 * range of processed document ids from the key concepts service. Consecutive ids are paired as
 * start and end, and the last id gets a start-only link.
 */
using RallaRen.Library.Domain.Services.Interfaces;
using log4net;
using Unity;
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace RallaRen.Longitude.ZaltatecRank
{
    public   partial  class Default : System.Web.UI.Page
    {
        private IKeyConceptsService m_KeyConceptsService;
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(Default));

        /// <summary>
        /// Write-only setter filled by Unity property injection; Page_Load reads the field it sets.
        /// </summary>
        [Dependency]
        public IKeyConceptsService KeyConceptsService
        {
            set { m_KeyConceptsService = value; }
        }
       

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                System.Collections.Generic.List<int> processedDocumentIds = m_KeyConceptsService.GetProcessedDocumentIds();
                System.Text.StringBuilder s;
                s = new System.Text.StringBuilder("<html>");
                s.Append(" <head id=\"Head1\" runat=\"server\">");
                s.Append(" <META NAME=\"ROBOTS\" CONTENT=\"NOINDEX\">");
                s.Append(" </head>");
                Response.Write(s.ToString());
                // Example: ids [4, 9, 15] give links s=4&e=9, then s=9&e=15, then s=15; a single
                // id gives only s=id.
                if (processedDocumentIds != null && processedDocumentIds.Count > 0)
                {
                    int x = 0;
                    // Stops one short of the end so x + 1 stays in range, and leaves x at the last
                    // index for the closing link.
                    for (x = 0; x < (processedDocumentIds.Count - 1); x++)
                    {
                        s = new System.Text.StringBuilder("<a href = \"Links.aspx?s=");
                        s.Append(processedDocumentIds[x]);
                        s.Append("&e=");
                        s.Append(processedDocumentIds[x + 1]);
                        s.Append("\">.</a> <BR/>");
                        Response.Write(s.ToString());

                    }

                    s = new System.Text.StringBuilder("<a href = \"Links.aspx?s=");
                    s.Append(processedDocumentIds[x]);
                    s.Append("\">.</a>");
                    s.Append("</html>");
                    Response.Write(s.ToString());
                }
                else
                {
                    m_Log.Info("No results returned from key Concept Table whose Zaltatec Rank is greater than 0");
                    Response.Write("</html>");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the client may get a partial page with the head
                // already written.
                m_Log.Error("Error.", ex);
            }
        }
    }
}
