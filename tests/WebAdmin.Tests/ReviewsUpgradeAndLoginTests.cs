/*
 * Further SiteTests cases that share its host process, cookies, temporary install folder and form
 * helpers. One finds reviews and deletes one on ManageReviews.aspx. Another runs the upgrade and
 * farm connection checks on a site in a folder whose path holds a dot. A third creates databases
 * under a SQL login with a wrong and then a right password. Each test starts the administration
 * site first. A Post with a null path posts again to the page the previous Post returned, so the
 * order of calls within a test matters.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using RallaRen.Library.DAL.Repositories;
using RallaRen.Library.DAL.Repositories.Configuration;
using RallaRen.Library.Entities;
using Tests.Shared;
using Xunit;

namespace WebAdmin.Tests
{
    /// <summary>Review management, the upgrade check and SQL logins, on the site and databases that SiteTests makes.</summary>
    public partial class SiteTests
    {
        [Fact]
        public void ManageReviewsShowsEveryMatchAndDeletesTheCheckedReview()
        {
            Start(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin"));
            CreateDatabases("Reviews");
            // Reads and writes the profiles database directly; CreateDatabases("Reviews") named it
            // ReviewsProfiles.
            var reviews = new DocumentReviewRepository(new SimpleConnectionStringProvider(m_Sql.ConnectionString("ReviewsProfiles")));
            // Two reviews on two documents share the search term, so a search lists both.
            foreach (int id in new[] { 1, 2 })
                reviews.PublishReview(new DocumentReview { DocumentID = id, UserID = Guid.NewGuid(), DocumentUri = "http://docs/" + id + ".docx",
                    Author = "tester", Rating = 4, ReviewTitle = "Review " + id, ReviewText = "budget figures " + id });

            // A search with neither a URL nor a query field.
            Assert.Contains("Please specify either a URL or a term to search", Post("ManageReviews.aspx", "btnSearch=Search").Item3);
            string page = Post("ManageReviews.aspx", "tbQuery=budget", "btnSearch=Search").Item3;
            Assert.Contains("budget figures 1", page);
            Assert.Contains("budget figures 2", page);

            // The reviews are grouped by document: the first group is http://docs/1.docx.
            page = Post(null, "tbQuery=budget", "ctrlReviews$rpItems$ctl00$gvReviews$ctl02$chDelete=on", "ctrlReviews$btnDelete=Delete").Item3;
            // The checkbox in the post above is row ctl02 of group ctl00: the first data row of
            // the first grid, ctl01 being its header row. Only the first document's review should
            // go.
            Assert.Empty(reviews.GetReviewsByDocumentUri("http://docs/1.docx"));
            Assert.Single(reviews.GetReviewsByDocumentUri("http://docs/2.docx"));
            Assert.DoesNotContain("budget figures 1", page);
        }

        [Fact]
        public void UpgradePageOpensAfterTheDatabasesWereCreatedAndFindsTheNewDatabaseCurrent()
        {
            // The site in a folder whose path holds a dot.
            string site = Directory.CreateDirectory(Path.Combine(m_Dir, "Smart.Previews")).FullName;
            // Repo ends in a slash. The quotes keep each path a single argument.
            Run("ln", "-s '" + Repo + "RallaRen.Longitude.WebAdmin' '" + site + "/RallaRen.Longitude.WebAdmin'");
            Start(Path.Combine(site, "RallaRen.Longitude.WebAdmin"));
            CreateDatabases("Upgrade");

            // The page opens at all from a folder whose path holds a dot.
            Assert.Equal(HttpStatusCode.OK, Get("UpgradeDatabase.aspx").Item1);
            // UpgradeConfig is the configuration database that CreateDatabases("Upgrade") just
            // created, so it is at the current version.
            Assert.Contains("Upgrade is not required", Post("UpgradeDatabase.aspx", "serverNameTextBox=" + m_Sql.DataSource,
                "databaseNameTextBox=UpgradeConfig", "btnCheckStatus=Check").Item3);
            Assert.Contains("Database does not exist", Post("UpgradeDatabase.aspx", "serverNameTextBox=" + m_Sql.DataSource,
                "databaseNameTextBox=Missing", "btnCheckStatus=Check").Item3);
            Get("FarmConnection.aspx");   // its first visit reports the creation task, without OK
            Assert.Contains("Database does not exist", Post("FarmConnection.aspx", "serverNameTextBox=" + m_Sql.DataSource,
                "databaseNameTextBox=Missing", "okButton=OK").Item3);
        }

        [Fact]
        public void ConfigurationDatabasePageCreatesTheDatabasesOnlyWithTheSqlLoginsPassword()
        {
            Start(Path.Combine(Repo, "RallaRen.Longitude.WebAdmin"));

            // With the wrong password, the creation task fails.
            CreateDatabasesAs(SqlServerStandIn.SqlLogin, "wrong");
            string page = "";
            // Polls up to 60 times, 500 ms apart, for about 30 seconds. WaitForTask cannot be used
            // here because it fails the test as soon as the task fails.
            for (int i = 0; i < 60 && !page.Contains("Long-running task failed"); i++, Thread.Sleep(500))
                page = Get("TaskIsRunning.aspx").Item3;
            Assert.Contains("Long-running task failed", page);
            // The failed task leaves the connection string empty.
            Assert.Contains("<Database><ConnectionString /></Database>", File.ReadAllText(Path.Combine(m_Dir, "Install/Conf/Configuration.xml")));

            CreateDatabasesAs(SqlServerStandIn.SqlLogin, SqlServerStandIn.SqlPassword);
            WaitForTask();
            // After success, the saved connection string still logs in as the SQL login.
            Assert.Contains("User ID=" + SqlServerStandIn.SqlLogin + ";", File.ReadAllText(Path.Combine(m_Dir, "Install/Conf/Configuration.xml")));
        }

        /// <summary>The configuration database page's advanced mode, with connection strings that log in as a SQL login.</summary>
        private void CreateDatabasesAs(string login, string password)
        {
            // Only __EVENTTARGET is posted, without the prefix, so the page switches to advanced
            // mode. The next Post, with a null path, fills the form that this one returned.
            Post("ConfigurationDatabase.aspx", "__EVENTTARGET=" + m_Field + "btnAdvancedSettings");
            // Each database name is appended after Initial Catalog=, so all three strings share
            // the server and login.
            string server = "Data Source=" + m_Sql.DataSource + ";User ID=" + login + ";Password=" + password + ";Initial Catalog=";
            // The redirect to Administration.aspx shows the page accepted the input and started
            // the creation task.
            Assert.Equal("/Administration.aspx", Post(null, "txtConnConfigurationDBId=" + server + "SqlConfig",
                "txtConnCachePreviewDBId=" + server + "SqlPreviews", "txtConnUserProfileDBId=" + server + "SqlProfiles", "createDatabases=Create").Item2);
        }
    }
}
