/*
 * Shows import log summaries by date. The first load lists the latest log dates. Every postback
 * reads the selected date, fills the imported, failed and duration figures, and sets up the
 * view-log link for that date. A failure in either step shows an error label and is logged.
 */
using System;
using RallaRen.Longitude.WebAdmin;
using System.Configuration;
using System.Globalization;

namespace WebAdmin
{
    using RallaRen.Longitude.LogParsing;
    using WebAdmin.Classes;

    public partial class LogManagerControl : System.Web.UI.UserControl
    {
        private const string CannotProcessSelectedLogDateMessage = "Cannot process selected log date.";
        private const string CannotDiscoverLogDatesMessage = "Cannot discover log files.";

        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(LogManagerControl));

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                PopulateLogDatesListBox();
                logDatesListBox.Focus();
            }
            else
            {
                // Every postback processes the selection. If no item is selected, SelectedItem is
                // null, the catch runs and the processing error is shown.
                ProcessSelectedLogDate();
            }
        }

        private void PopulateLogDatesListBox()
        {
            try
            {
                // A missing maxImportLogsCount setting converts to 0, since Convert.ToInt32
                // returns 0 for null.
                int maxImportLogsCount = Convert.ToInt32(ConfigurationManager.AppSettings["maxImportLogsCount"]);
                logDatesListBox.DataSource = LogManagementFactory.ImportLogFileProvider.GetLatestLogDates(maxImportLogsCount);

                // Dates use the short date pattern of the browser's first preferred language. A
                // missing Accept-Language header, or a tag that CreateSpecificCulture rejects,
                // throws into the catch below.
                string shortDatePattern = CultureInfo.CreateSpecificCulture(Request.UserLanguages[0]).DateTimeFormat.ShortDatePattern;
                // For en-US the short pattern is M/d/yyyy, which gives the format {0:M/d/yyyy}.
                logDatesListBox.DataTextFormatString = "{0:" + shortDatePattern + "}";
                logDatesListBox.DataBind();
            }
            catch (Exception exc)
            {
                DisplayErrorMessage(CannotDiscoverLogDatesMessage);
                m_Log.Error("PopulateLogDatesListBox. Error.", exc);
            }
        }

        private void ProcessSelectedLogDate()
        {
            try
            {
                // The item value is parsed with the current culture, so it must be in a form that
                // culture can read.
                DateTime selectedDate = Convert.ToDateTime(logDatesListBox.SelectedItem.Value, CultureInfo.CurrentCulture);
                DisplaySummary(selectedDate);
                RenderViewLogLink(selectedDate);
            }
            catch (Exception exc)
            {
                DisplayErrorMessage(CannotProcessSelectedLogDateMessage);
                m_Log.Error("ProcessSelectedLogDate. Error.", exc);
            }
        }

        private void DisplaySummary(DateTime selectedDate)
        {
            LogSummary summary = LogSummaryCalculator.GetLogSummary(selectedDate, LogManagementFactory.ImportLogFileProvider, LogManagementFactory.ImportLogSummaryCache);
            importedDocsCountLabel.Text = summary.ImportedDocsCount.ToString();
            failedDocsCountLabel.Text = summary.FailedDocsCount.ToString();
            conversionDurationLabel.Text = summary.ConversionDuration.ToString();
        }

        private void RenderViewLogLink(DateTime selectedDate)
        {
            viewLogLink.Visible = true;
            // Reached only after the date has been parsed and summarised, because an exception in
            // either step skips this call.
            ViewLogLink.SetOnClick(viewLogLink, selectedDate, LogType.Import);
        }

        private void DisplayErrorMessage(string messageText)
        {
            errorDisplayLabel.Visible = true;
            errorDisplayLabel.Text = messageText;
        }
    }
}
