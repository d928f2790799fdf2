/*
 * Handles a lost database connection. Each load repeats the configuration check and redirects to
 * the restored page if it succeeds. Otherwise it shows the configured server, the database, the
 * process account and the error text. Retry reloads this page to repeat the check. Reset queues a
 * background task that removes the database settings and then sends the user to the administration
 * page.
 */
using System;
using RallaRen.Longitude.WebAdmin;
using System.Security.Principal;
using RallaRen.Longitude.Administration;

namespace WebAdmin
{
    public partial class DatabaseError : System.Web.UI.Page
    {
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(DatabaseError));

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = "Database Error";
            ((MasterPage)Master).SubTitle = "Longitude Database Error";

            // Response.Redirect ends the request by raising ThreadAbortException; the empty catch
            // keeps that from reaching the general handler, which would fill in the error details
            // instead.
            try
            {
                ServerSettings.Current.EnsureConfiguration();
                Response.Redirect("ConnectionRestored.aspx");
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception exc)
            {
                serverNameLabel.Text = ServerSettings.Current.Database.ServerName;
                databaseNameLabel.Text = ServerSettings.Current.Database.Name;
                accountNameLabel.Text = WindowsIdentity.GetCurrent().Name;

                // Shows the inner exception's message when there is one, and otherwise the outer
                // message.
                errorMessageLabel.Text = (exc.InnerException ?? exc).Message;
                m_Log.Error("Page_Load. Exception.", exc);
            }
        }

        protected void retryConnectionButton_Click(object sender, EventArgs e)
        {
            // A fresh GET of this page, not a postback, so Page_Load runs the configuration check
            // again.
            Response.Redirect("DatabaseError.aspx");
        }

        protected void resetSettingsButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The redirect after RunTask also raises ThreadAbortException, so the first catch
                // runs on the normal path as well.
                LongRunningTask.Instance.RunTask(new Classes.RemoveDbSettingsTask(), "Administration.aspx");
                Response.Redirect("Administration.aspx");
            }
            catch (System.Threading.ThreadAbortException exc)
            {
                m_Log.Error("Leave farm thread aborted.", exc);
            }
            catch (Exception exc)
            {
                m_Log.Error("Reset settings button click. Exception.", exc);
            }
        }
    }
}
