/*
 * Checks that a Longitude database connection string is configured and that a SQL connection can
 * be opened with it. Validate looks first in the root web's property bag and then in the web
 * application's properties. Each value it finds is tested by CheckConnectionString, which opens a
 * connection under elevated privileges. The first value that opens gives success; otherwise the
 * result carries the configuration error message.
 */
using System;
using System.Linq;
using RallaRen.DocumentLibraryPlugin.RequirementsValidator;
using Microsoft.SharePoint;
using System.Data.SqlClient;
using Microsoft.SharePoint.Administration;

namespace RallaRen.DocumentLibraryPlugin.ConStrRequirementValidator
{
    public class ConStrRequirementValidator : IRequirementValidator
    {
        private const string LongitudeConnectionStringSettingName = "LongitudeDatabaseConnectionString";
        private const string LongitudeConnectionStringNotSetErrorMessage = @"Longitude does not appear to be configured properly. Please refer to the Longitude documentation for more details on how to configure this feature.";

        public ValidatorResult Validate()
        {
            SPWeb currentWeb = SPContext.Current.Site.RootWeb;

            // A root-web value that fails to open does not end the check; control falls through to
            // the web application setting.
            if (currentWeb.AllProperties.Contains(LongitudeConnectionStringSettingName))
            {
                string connectionString = currentWeb.AllProperties[LongitudeConnectionStringSettingName] as string;
                if(this.CheckConnectionString(connectionString))
                    return new ValidatorResult(true);
            }

            SPWebApplication webApp = SPContext.Current.Site.WebApplication;
            if (webApp.Properties.Contains(LongitudeConnectionStringSettingName))
            {
                string connectionString = webApp.Properties[LongitudeConnectionStringSettingName] as string;
                if (this.CheckConnectionString(connectionString))
                    return new ValidatorResult(true);
            }

            return new ValidatorResult(false, LongitudeConnectionStringNotSetErrorMessage);
        }

        /// <summary>
        /// Returns true only if a connection can actually be opened, and the using block disposes
        /// the connection afterwards.
        /// </summary>
        private bool CheckConnectionString(string connString)
        {
            bool result = false;
            SPSecurity.CodeToRunElevated codeToRun = null;
            try
            {
            // A malformed string makes the SqlConnection constructor throw ArgumentException,
            // which is caught below and reported as false.
            using (SqlConnection con = new SqlConnection(connString))
            {
                if (codeToRun == null)
                {
                    codeToRun = delegate()
                    {
                        try
                        {
                            // Any failure to open, such as an unreachable server or a rejected
                            // login, is swallowed and reported as false.
                            con.Open();
                            result = true;
                        }
                        catch
                        {
                            result = false;
                        }
                    };
                }
                // The delegate runs synchronously, so result is set before the connection is
                // disposed.
                SPSecurity.RunWithElevatedPrivileges(codeToRun);
            }
            }
            catch (ArgumentException)
            {
                result = false;
            }
            return result;
        }
    }
}
