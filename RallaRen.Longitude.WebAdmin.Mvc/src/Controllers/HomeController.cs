/*
 * Runs the farm administration pages. It lists the configuration, user profile and preview cache
 * databases with per-database statistics, creates and deletes preview cache databases, starts and
 * stops the local import service, and streams an Excel statistics report. The injected services
 * read and write database records, and a DatabaseCreationHelper built from database scripts
 * creates and drops the physical preview databases. Session state passes a report error from the
 * failed download back to the report page and holds the latest report progress. Each database
 * section on the farm page is loaded in its own try block, so one failing section still leaves the
 * others shown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Web;
using System.Web.Mvc;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Administration.ReportGenerator;
using RallaRen.Longitude.WebAdmin.Mvc.Infrastructure;
using RallaRen.Longitude.WebAdmin.Mvc.Models;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.SmartPreviews.DAL.Repositories.Management;
using Microsoft.Data.SqlClient;

namespace RallaRen.Longitude.WebAdmin.Mvc.Controllers
{
    public class HomeController : Controller
    {
        #region Fields
        /// <summary>
        /// Generic text shown on the create page when creation throws; the exception detail goes
        /// only to the log.
        /// </summary>
        const string ErrorText = "Error has occured during creating database.";
        const string UserProfilesDBErrorTextFriendly = "User profiles database connection string cannot be received.";
        const string PreviewDBErrorTextFriendly = "Failed to connect to database";

        const string LongitudeStatisticsReportPromptSaveName = "LongitudeStatisticsReport.xlsx";
        const string CalendarDateFormat = "MM/dd/yyyy";

        /// <summary>
        /// Session keys. The error message key carries a report failure across the redirect to the
        /// report page, and the progress key holds the most recent progress event args.
        /// </summary>
        const string SessionVarProgressEventArgs = "ProgressEventArgs";
        const string SessionVarErrorMessage = "ErrorMessage";
        /// <summary>
        /// Key under which the result of creating a preview database is stored in Session. It is
        /// public, so code outside this controller can refer to the same key.
        /// </summary>
        public const string NewPreviewCacheDatabaseSessionKey = "NewPreviewCacheDatabaseSessionKey";

        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(HomeController));

        private readonly IPreviewDatabaseService m_PreviewDatabaseService;
        private readonly IAlternateMappingService m_AlternateMappingService;
        private readonly IFarmDatabasesService m_FarmDatabasesService;
        private readonly IDocumentStatisticsService m_DocumentStatisticsService;
        private readonly IPreviewStorageFactory _previewStorageFactory;
        private readonly IConfigurationSettingsRepository _configurationSettingsRepository;
        private readonly IStorageManagerFactory _previewStorageManagerFactory;
        /// <summary>
        /// Built from the fixed set of database scripts. In this controller it is used only to
        /// create and drop preview cache databases.
        /// </summary>
        private readonly DatabaseCreationHelper m_DatabaseHelper = new DatabaseCreationHelper(
              DatabaseScripts.CreateConfigurationDatabaseInstance,
              DatabaseScripts.CreateConfigurationDatabase,
              DatabaseScripts.CreateUserProfileDatabaseInstance,
              DatabaseScripts.CreateUserProfileDatabase,
              DatabaseScripts.CreatePreviewCacheDatabase,
              DatabaseScripts.DeleteConfigurationDatabase,
              DatabaseScripts.DeletePreviewCacheDatabase,
              DatabaseScripts.RegisterPreviewCacheDatabase,
              DatabaseScripts.RegisterUserProfilesDatabase);

        #endregion

        /// <summary>
        /// All data access comes from injected services and factories. The constructor only stores
        /// them.
        /// </summary>
        public HomeController(
            IPreviewDatabaseService previewDatabaseService,
            IAlternateMappingService alternateMappingService,
            IFarmDatabasesService farmDatabasesService,
            IDocumentStatisticsService documentStatisticsService,
            IPreviewStorageFactory previewStorageFactory,
            IConfigurationSettingsRepository configurationSettingsRepository,
            IStorageManagerFactory previewStorageManagerFactory)
        {
            m_PreviewDatabaseService = previewDatabaseService;
            m_AlternateMappingService = alternateMappingService;
            m_FarmDatabasesService = farmDatabasesService;
            m_DocumentStatisticsService = documentStatisticsService;
            _previewStorageFactory = previewStorageFactory;
            _configurationSettingsRepository = configurationSettingsRepository;
            _previewStorageManagerFactory = previewStorageManagerFactory;
        }

        /// <summary>
        /// Action, that mimics the sitemap default page reaction
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            // Sends the browser to the application root instead of rendering a view, so the action
            // itself returns no result.
            Response.Redirect("~");
            return null;
        }

        /// <summary>
        /// Manage databases in farm view
        /// </summary>
        /// <returns></returns>
        public ActionResult ManageDatabasesInFarm()
        {
            // Each part of the model starts as an empty object, so the view can still render a
            // section whose load fails below.
            FarmDatabasesViewModel databasesViewModel = new FarmDatabasesViewModel()
            {
                PreviewBases = new List<PreviewDatabaseViewModel>(),
                ConfigurationDatabase = new PreviewDatabase(),
                UserProfilesDatabase = new UserProfilesViewModel(),
                StorageType = _configurationSettingsRepository.GetStorageType()
            };
            // A concrete SQL Server factory is created here instead of using an injected one. It
            // turns the configuration and user profile connection strings into their displayable
            // form.
            var manager = new global::RallaRen.SmartPreviews.DAL.Repositories.SqlServer.Management.StorageManagerFactory();
            try
            {
                // The configuration database is not read from any service. It is built from the
                // connection string in the current server settings.
                databasesViewModel.ConfigurationDatabase = GetConfigurationDatabase();
                // The raw connection string is replaced with its displayable form, so the view
                // never receives the string that was actually used to connect.
                databasesViewModel.ConfigurationDatabase.ConnectionString =
                    manager.GetInstance(databasesViewModel.ConfigurationDatabase.ConnectionString).GetDisplayableConnectionString();
            }
            catch (Exception exc)
            {
                m_Log.Error("ManageDatabasesInFarm. GetConfigurationDatabases. Error.", exc);
                databasesViewModel.ConfigurationDbErrorMessage = exc.Message;
            }

            // A failure here fills both a detailed message and a fixed friendly message for the
            // user profiles section, but leaves the other two sections untouched.
            try
            {
                databasesViewModel.UserProfilesDatabase.UserProfilesDatabase = GetUserProfilesDatabase();
                databasesViewModel.UserProfilesDatabase.UserProfilesDatabase.ConnectionString =
                    manager.GetInstance(databasesViewModel.UserProfilesDatabase.UserProfilesDatabase.ConnectionString).GetDisplayableConnectionString();
            }
            catch (Exception exc)
            {
                m_Log.Error("ManageDatabasesInFarm. GetUserProfilesDatabase. Error.", exc);
                databasesViewModel.UserProfilesDatabase.ErrorMessage = exc.Message;
                databasesViewModel.UserProfilesDatabase.ErrorMessageUserFriendly = UserProfilesDBErrorTextFriendly;
            }

            try
            {
                // Loads every registered preview database. ExtendPreviewDatabases then adds counts
                // and sizes, and any exception from either call empties only the preview section.
                var previewDatabases = m_PreviewDatabaseService.GetAll();
                databasesViewModel.PreviewBases = ExtendPreviewDatabases(previewDatabases);
            }
            catch (Exception exc)
            {
                m_Log.Error("ManageDatabasesInFarm. GetPreviewDatabases. Error.", exc);
                databasesViewModel.PreviewDbErrorMessage = exc.Message;
            }
            ViewData.Model = databasesViewModel;
            return View();
        }

        /// <summary>
        /// Builds one view model per preview database, in input order. The statistics are read with
        /// the raw connection string before that string is overwritten for display, so the two
        /// steps must stay in this order.
        /// </summary>
        private List<PreviewDatabaseViewModel> ExtendPreviewDatabases(IEnumerable<PreviewDatabase> previewDatabases)
        {
            var extendedPreviewDatabases = new List<PreviewDatabaseViewModel>();
            foreach (var previewDatabase in previewDatabases)
            {
                var extendedModel = new PreviewDatabaseViewModel
                {
                    PreviewDatabase = previewDatabase
                };
                // A database that cannot be reached keeps its entry in the list, with both error
                // messages set and no counts. One unreachable database therefore does not hide the
                // others.
                try
                {
                    var manager = _previewStorageFactory.GetInstance(previewDatabase.ConnectionString);
                    extendedModel.PreviewsNumber = manager.GetPreviewsNumber();
                    extendedModel.DatabaseSize = manager.GetDatabaseSize();
                }
                catch (Exception exc)
                {
                    extendedModel.ErrorMessageFriendly = PreviewDBErrorTextFriendly;
                    extendedModel.ErrorMessage = exc.Message;
                    m_Log.Error($"ManageDatabasesInFarm. GetPreviewDatabaseInfo. Error.", exc);
                }

                // The displayable conversion runs outside the per-item try block, so an exception
                // here reaches the caller's catch for the whole preview section.
                var storageManager = _previewStorageManagerFactory.GetInstance(extendedModel.PreviewDatabase.ConnectionString);
                extendedModel.PreviewDatabase.ConnectionString = storageManager.GetDisplayableConnectionString();

                extendedPreviewDatabases.Add(extendedModel);
            }
            return extendedPreviewDatabases;
        }

        private PreviewDatabase GetConfigurationDatabase()
        {
            return new PreviewDatabase
            {
                ConnectionString = ServerSettings.Current.Database.ConnectionString
            };
        }

        private PreviewDatabase GetUserProfilesDatabase()
        {
            return m_FarmDatabasesService.GetUserProfilesDatabase();
        }

        /// <summary>
        /// Starts import service, and redirects user to ManageService.aspx page
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public ActionResult StartImportService()
        {
            try
            {
                // The app setting is read as seconds and converted to milliseconds. For example,
                // "5" gives 5000. A missing key yields 0, because Convert.ToInt32 returns 0 for a
                // null string.
                var taskStartDelay = Convert.ToInt32(ConfigurationManager.AppSettings["taskStartDelay"]) * 1000;
                // The start runs as a long-running task bound to the current raw URL, and the
                // browser is then sent to the service page.
                LongRunningTask.Instance.RunTask(new StartServiceTask(FarmManager.CurrentFarm.LocalImportServer, taskStartDelay), Request.RawUrl);
                Response.Redirect("ManageService.aspx");
            }
            catch (Exception exc)
            {
                m_Log.Error("StartImportService. Error.", exc);
                // Any failure is logged and then rethrown, so the caller sees the original
                // exception.
                throw;
            }
            return Json("Success.");
        }

        /// <summary>
        /// Stops import service
        /// </summary>
        /// <param name="removePendingDocuments">Set to true if pending items should be removed as well</param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult StopImportService(bool removePendingDocuments)
        {
            try
            {
                // Queues the stop as a long-running task. The flag is passed through to the task
                // to decide whether pending documents are also removed.
                LongRunningTask.Instance.RunTask(new StopServiceTask(FarmManager.CurrentFarm.LocalImportServer,
                    removePendingDocuments), Request.RawUrl);
            }
            catch (Exception exc)
            {
                m_Log.Error("StopImportService. Error.", exc);
                throw;
            }

            return Json("Success.");
        }

        [HttpGet]
        public ActionResult GetRemainingDocumentsCount()
        {
            var counter = new PendingFilesCounter();
            // AllowGet is needed because MVC refuses to return JSON to a GET request otherwise.
            return Json(counter.GetNumberOfPendingFiles(), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Deletes preview database
        /// </summary>
        /// <param name="database"></param>
        /// <returns></returns>
        [HttpPost]
        public JsonResult DeletePreviewDatabase(DeleteItemDescriptor database)
        {
            // An empty Error string in the JSON response means success. Otherwise the response
            // carries the exception message.
            string error = string.Empty;
            try
            {
                // The record is loaded first so that its connection string is still available
                // after the registration is deleted. It supplies both the catalog name for the log
                // and the target for the drop.
                var previewDatabase = m_PreviewDatabaseService.FindById(database.Id);
                var connectionStringBuilder = new SqlConnectionStringBuilder(previewDatabase.ConnectionString);
                m_Log.DebugFormat("Deleting {1} DB with id {0}", database.Id, connectionStringBuilder.InitialCatalog);
                // The registration is removed before the physical database is dropped. If the drop
                // then fails, the error is returned but the registration is already gone.
                m_PreviewDatabaseService.Delete(database.Id);

                m_DatabaseHelper.DeletePreviewDatabase(previewDatabase.ConnectionString);
            }
            catch (Exception exc)
            {
                error = exc.Message;
                m_Log.Error("Error while deleting a preview database. ", exc);
            }
            return Json(new { Error = error });

        }

        /// <summary>
        /// Fills the import rule editor with fixed sample values: a regex URI, MIME types and two
        /// preview databases with IDs 1 and 2. Nothing is read from storage.
        /// </summary>
        public ActionResult CreateImportRule()
        {
            return View(model: new ImportRuleViewModel()
            {
                Name = "Test rule",
                DocumentUri = "http://something.*\\.com",
                ComparisonType = ComparisonType.MatchRegex,
                ActionType = ActionType.SetPreviewDatabase,
                AllMIMETypes = new List<string>() { "text/XML", "image", "doc" },
                SelectedMIMETypes = new List<string>() { "text/XML", "image", "doc" },
                AllPreviewDatabases = new List<PreviewDatabaseViewModel>()
                    {
                        new PreviewDatabaseViewModel()
                            {
                                Name = "default",
                                PreviewDatabase = new PreviewDatabase() { ID = 1 }
                            },
                        new PreviewDatabaseViewModel()
                            {
                                Name = "New database",
                                PreviewDatabase = new PreviewDatabase() { ID = 2 }
                            }
                    },
                SelectedDatabase = new PreviewDatabaseViewModel()
                {
                    Name = "New database",
                    PreviewDatabase = new PreviewDatabase() { ID = 2 },
                },
            });
        }

        #region Preview database actions
        public ActionResult CreatePreviewDatabase()
        {
            return View(new CreatePreviewDatabaseViewModel());
        }

        /// <summary>
        /// The submit button's value selects the path. "Cancel" redirects, and "Create" validates
        /// and creates. An empty or unknown value is treated as a redisplay, for example after the
        /// connection string edit mode changes.
        /// </summary>
        [HttpPost]
        public ActionResult CreatePreviewDatabase(CreatePreviewDatabaseViewModel model, string submitButton, string returnUrl)
        {
            if (!string.IsNullOrWhiteSpace(submitButton))
            {
                // Only the fields of the active edit mode are validated. In full view the separate
                // server and database names are ignored, and otherwise the full connection string
                // is ignored.
                if (model.ConnectionStringViewModel.EditMode == ConnectionStringMode.FullView)
                {
                    ModelState.Remove("ConnectionStringViewModel.ServerName");
                    ModelState.Remove("ConnectionStringViewModel.DatabaseName");
                }
                else
                {
                    ModelState.Remove("ConnectionStringViewModel.ConnectionString");
                }

                if (submitButton.Equals("Cancel", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Only a local return URL is followed. Anything else falls back to the farm
                    // databases page.
                    return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : (ActionResult)RedirectToAction("ManageDatabasesInFarm", "Home");
                }

                if (submitButton.Equals("Create", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Validation runs after the ModelState entries of the inactive mode have been
                    // removed, so only the visible fields can block creation.
                    if (!ModelState.IsValid)
                    {
                        return View(model);
                    }

                    try
                    {
                        var previwCacheDbConnectionString = model.ConnectionStringViewModel.ConnectionString;

                        // The delegate passed to Create, when called, uses only the configuration
                        // connection string and content source name from its four arguments. It
                        // combines them with the connection string captured from the form to run
                        // the creation scripts.
                        Session[NewPreviewCacheDatabaseSessionKey] = m_PreviewDatabaseService.Create(
                            new PreviewDatabase { ConnectionString = previwCacheDbConnectionString },
                            (server, previewDatabase, configurationDbConnectionString, contentSourceName) =>
                            {
                                m_DatabaseHelper.CreatePreviewCacheDatabase(configurationDbConnectionString, previwCacheDbConnectionString, contentSourceName);
                            });

                        return Url.IsLocalUrl(returnUrl) ? Redirect(returnUrl) : (ActionResult)RedirectToAction("ManageDatabasesInFarm", "Home");
                    }
                    catch (Exception exc)
                    {

                        // The model is redisplayed with the generic error text, so the form keeps
                        // the user's input.
                        m_Log.Error(exc.Message, exc);
                        model.CreateDatabaseErrorText = ErrorText;
                        return View(model);
                    }
                }
            }

            // On a redisplay, validation errors are cleared so that switching modes does not show
            // errors for a form the user has not submitted. The EditModeChanged flag is also reset
            // for the next round.
            foreach (var keyValuePair in ModelState)
            {
                keyValuePair.Value.Errors.Clear();
            }
            model.ConnectionStringViewModel.EditModeChanged = false;
            return View(model);
        }

        #endregion

        #region LongitudeStatisticsReport

        /// <summary>
        /// Page for Excel generation
        /// </summary>
        /// <param name="errorState"> indicator that some error occurred </param>
        /// <returns>view result</returns>
        public ActionResult GenerateExcelStatisticsPage(int errorState = 0)
        {
            // Both dates default to today. A stored error message is shown only when errorState is
            // positive, which is how GenerateStatisticsReport redirects after a failure.
            ViewData.Model = new ReportGenerationViewModel()
            {
                StartDate = DateTime.Today,
                EndDate = DateTime.Today,
                Error = errorState > 0 ? Session[SessionVarErrorMessage]?.ToString() ?? string.Empty : string.Empty
            };

            // The message is cleared after it is read, so it appears once and not again on a later
            // plain visit.
            Session[SessionVarErrorMessage] = string.Empty;

            return View();
        }

        /// <summary>
        /// Generates statistics report
        /// </summary>
        /// <param name="startDate"> start date of report scope interval </param>
        /// <param name="endDate"> end date of report scope interval</param>
        /// <returns>file result</returns>
        [HttpGet]
        public ActionResult GenerateStatisticsReport(string startDate, string endDate)
        {
            try
            {
                // Both strings must match MM/dd/yyyy exactly, with a two-digit month first, then
                // the day and a four-digit year. A dash-separated date, a missing leading zero or
                // a null string throws, and the catch below turns that into a redirect.
                var sd = DateTime.ParseExact(startDate, CalendarDateFormat, CultureInfo.InvariantCulture);
                var ed = DateTime.ParseExact(endDate, CalendarDateFormat, CultureInfo.InvariantCulture);
                var reportGenerator = new StatisticsReportGenerator(m_DocumentStatisticsService, sd, ed);

                // The handler is attached before GenerateReport runs, so every progress event
                // raised during generation is stored in Session and logged.
                reportGenerator.OnProgress += reportGenerator_OnProgress;

                // GenerateReport runs inside the try block, so its failures also take the redirect
                // path instead of producing a partial file.
                return
                    File(
                        reportGenerator.GenerateReport(),
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", LongitudeStatisticsReportPromptSaveName);
            }
            catch (Exception exc)
            {
                m_Log.Error("An error occured while report generation.\n", exc);
                // The message is stored in Session because the redirect cannot carry it.
                // errorState=1 tells the report page to read it.
                Session[SessionVarErrorMessage] = exc.Message;
                return RedirectToAction("GenerateExcelStatisticsPage", "Home", new {errorState = 1});
            }
        }

        /// <summary>
        /// Event handler for report generation progress
        /// </summary>
        /// <param name="sender"> event sender </param>
        /// <param name="e"> report generation progress event args </param>
        void reportGenerator_OnProgress(object sender, ReportProgressEventArgs e)
        {
            // Stores the latest event args before GetReportProgress runs, because that method
            // reads its data back from Session, not from this parameter.
            Session[SessionVarProgressEventArgs] = e;
            GetReportProgress();
        }
        
        /// <summary>
        /// Logs current progress of report generation
        /// </summary>
        public void GetReportProgress()
        {
            // Reads the args that reportGenerator_OnProgress last stored and writes the percentage
            // and description to the debug log.
            var reportProgress = (ReportProgressEventArgs)Session[SessionVarProgressEventArgs];
            m_Log.Debug($"REPORT GENERATION PROGRESS:\n Completed = {reportProgress.ProgressPercent}/100 %; Description = {reportProgress.ProgressDescription}");
        }

        #endregion
    }
}
