using System;
using System.Globalization;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using RallaRen.Longitude.LogParsing;

namespace WebAdmin.Classes
{
    /// <summary>
    /// Builds view log links. These links launch "ShowLog.aspx".
    /// </summary>
    public class ViewLogLink
    {

        private const string ViewLogPage = "ShowLog.aspx?d={0}&type={1}";
        private const string WindowOpen = "javascript: window.open('{0}');";
        private const string DateParam = "d";
        private const string TypeParam = "type";
        private const string OnClick = "onclick";

        #region Linkets

        /// <summary>
        /// Sets link's onclick attribute to open log link on that date
        /// </summary>
        public static void SetOnClick(HtmlAnchor link, DateTime date, LogType logType)
        {
            // The link opens in a new window from onclick; its href is left as it is.
            link.Attributes[OnClick] = GetViewLogPageUrl(date, logType);
        }

        public static void SetOnClick(HyperLink link, DateTime date, LogType logType)
        {
            link.Attributes[OnClick] = GetViewLogPageUrl(date, logType);
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Builds a script that opens the "ShowLog.aspx" page for the given date and log type.
        /// </summary>
        public static string GetViewLogPageUrl(DateTime date, LogType logType)
        {
            // Date and type are inserted without URL encoding, so the invariant date format's
            // slashes, spaces and colons reach the query string as they are.
            string showLogUrl = string.Format(ViewLogPage, date.ToString(CultureInfo.InvariantCulture), logType);
            return string.Format(WindowOpen, showLogUrl);
        }

        public static DateTime GetLogDate(HttpRequest Request)
        {
            // Must use the same invariant culture as GetViewLogPageUrl or the date will not
            // round-trip.
            return Convert.ToDateTime(Request[DateParam], CultureInfo.InvariantCulture);
        }

        public static LogType GetLogType(HttpRequest Request)
        {
            string val = Request[TypeParam];
            if (val == null)
            {
                // A missing type defaults to the Longitude log; an unknown name makes Enum.Parse
                // throw.
                return LogType.Longitude;
            }
            return (LogType)Enum.Parse(typeof(LogType), val);
        }

        #endregion

    }
}
