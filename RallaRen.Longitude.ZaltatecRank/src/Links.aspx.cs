/*
 * Renders a NOINDEX HTML page of anchors built from key concept rows for the document id range
 * given in the query string. Rows are grouped by processed document id in the order they arrive,
 * with one anchor per run. Each anchor links to the first row's URL and uses each concept's text,
 * repeated by its rank, as anchor text.
 */
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using log4net;
using Unity;
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Text;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
namespace RallaRen.Longitude.ZaltatecRank
{
    public  partial  class Links : System.Web.UI.Page
    {
        private IKeyConceptsService m_KeyConceptsService;
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(Links));
        [Dependency]
        public IKeyConceptsService KeyConceptsService
        {
            set { m_KeyConceptsService = value; }
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                StringBuilder s;
                // The head stays in this builder, so it is written together with the first anchor,
                // or with the closing tag when there are no rows.
                List<KeyConceptDocumentUrl> links = GetLinks();
                s = new System.Text.StringBuilder("<html>");
                s.Append(" <head id=\"Head1\" runat=\"server\">");
                s.Append(" <META NAME=\"ROBOTS\" CONTENT=\"NOINDEX\">");
                s.Append(" </head>");
                if (links != null && links.Count > 0)
                {
                    int documentId = Convert.ToInt32(links[0].KeyConcept.ProcessedDocumentId);
                    s.Append("<a href = \"");
                    s.Append(HttpUtility.HtmlEncode(links[0].Url));
                    s.Append("\">");

                    // Runs are found by comparing with the previous id, so a document id that
                    // reappears after another one starts a second anchor. Example: rows (5, alpha,
                    // rank 2), (5, beta, 1), (7, gamma, 3) give one anchor reading alpha alpha
                    // beta and a second reading gamma gamma gamma.
                    foreach (var item in links)
                    {
                        int itemId = (Convert.ToInt32(item.KeyConcept.ProcessedDocumentId));
                        if (documentId == itemId)
                        {
                            // Insert with a count repeats the concept text, with a trailing space,
                            // ZaltatecRank times, so a concept of rank 3 shows up three times in the
                            // anchor text.
                            s.Insert(s.Length, HttpUtility.HtmlEncode(item.KeyConcept.Concept + " "), item.KeyConcept.ZaltatecRank);
                            
                        }
                        else
                        {
                            // The current anchor is closed and flushed before a new builder starts
                            // the next document's anchor.
                            s.Append("</a> <BR/>");
                            Response.Write(s.ToString());
                            s = new System.Text.StringBuilder("<a href = \"");
                            s.Append(HttpUtility.HtmlEncode(item.Url));
                            s.Append("\">");
                            s.Insert(s.Length, HttpUtility.HtmlEncode(item.KeyConcept.Concept + " "), item.KeyConcept.ZaltatecRank); 
                            documentId = itemId;
                        }
                    }
                    s.Append("</a>");
                }
                else
                {
                    m_Log.Info("No Results Returned for start item id = " + Request.QueryString["s"]);
                }
                s.Append("</html>");
                Response.Write(s.ToString());
            }
            catch (Exception ex)
            {
                m_Log.Error("Error.", ex);
            }
           
        }

        private List<KeyConceptDocumentUrl> GetLinks()
        {
            // Convert.ToInt32 turns a missing parameter into 0 and throws on non-numeric text,
            // which Page_Load catches and logs.
            int endProcessedDocumentId = Convert.ToInt32(Request.QueryString["e"]);
            int startProcessedDocumentId = Convert.ToInt32(Request.QueryString["s"]);
            // With no end id, only the start document's rows are fetched; this matches the last
            // start-only link from Default.
            if (endProcessedDocumentId == 0)
            {
                return m_KeyConceptsService.GetKeyConceptDocumentUrls(startProcessedDocumentId);
            }
            else
            {
                return m_KeyConceptsService.GetKeyConceptDocumentUrls(startProcessedDocumentId, endProcessedDocumentId);
            }
        }
    }
}
