/*
 * Adds a preview service application to the local SharePoint farm from PowerShell. It resolves an
 * IIS application pool, has the installer create the application (with a proxy unless
 * SkipProxyCreation is set), then writes a preview URL and a SQL connection string onto it and
 * saves it with Update. The connection string is built from the database parameters. Creation
 * failures are caught and written to the host instead of thrown, so PowerShell records no error
 * for them. Only a missing farm ends the command with a terminating error.
 */
using System;
using System.Management.Automation;
using RallaRen.LongitudePreviewServices.LongitudeService.Admin;
using RallaRen.LongitudePreviewServices.LongitudeService.AdminCommon;
using Microsoft.Data.SqlClient;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using System.Reflection;
using System.Collections;

namespace RallaRen.LongitudePreviewServices.LongitudeService.PowerShell
{
    [Cmdlet(VerbsCommon.Add, "LongitudePreviewServiceApplication", SupportsShouldProcess = true)]
    public class CmdletAddLongitudePreviewServiceApplication : CmdletLongitudePreviewBase
    {
        [Parameter(Mandatory = true, Position = 1)]
        [ValidateNotNullOrEmpty]
        public string Name;

        [Parameter(Mandatory = true, Position = 2)]
        [ValidateNotNullOrEmpty]
        public SPIisWebServiceApplicationPoolPipeBind ApplicationPool;

        [Parameter(Mandatory = true, Position = 4)]
        [ValidateNotNullOrEmpty]
        public string DatabaseName;

        [Parameter(Mandatory = true, Position = 3)]
        [ValidateNotNullOrEmpty]
        public string DatabaseServer;

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public bool DatabaseIntegratedSecurity;

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string PreviewServiceUrl;

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public bool SkipProxyCreation;

        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public bool RemoveExisting;
        
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string DatabaseUserName;
        
        [Parameter(Mandatory = false)]
        [ValidateNotNullOrEmpty]
        public string DatabaseUserPassword;
        
        /// <summary>
        /// Returning true asks the SPCmdlet base to demand farm administrator rights before
        /// InternalProcessRecord runs.
        /// </summary>
        protected override bool RequireUserFarmAdmin()
        {
            return true;
        }

        protected override void InternalProcessRecord()
        {
            var farm = SPFarm.Local;
            // Nothing below can work without a local farm, so processing ends here with a
            // terminating error.
            if (farm == null)
            {
                ThrowTerminatingError(new InvalidOperationException("SharePoint farm not found."), ErrorCategory.ResourceUnavailable, this);
                SkipProcessCurrentRecord();
            }


            SPIisWebServiceApplicationPool applicationPool;
            // With no pool bound, the farm's default web services pool is located by reflection,
            // and that lookup can return null.
            if (ApplicationPool == null)
            {
                // Workaround of a SharePoint 2013 PowerShell bug:
                // SPIisWebServiceApplicationPoolPipeBind cannot be created correctly.
                applicationPool = CreateApplicationPool(farm);
            }
            else
            {
                applicationPool = ApplicationPool.Read();
            }

            // Both pool paths can give null: Read may find nothing, or no pool may be named
            // "SharePoint Web Services Default". Then an error is printed and nothing is created.
            if (applicationPool == null)
            {
                WriteHost("Error: Invalid ApplicationPool", ConsoleColor.Red);
                return;
            }
            
            // An omitted or empty Name falls back to the fixed display name, which is used both in
            // messages and for the new application.
            var serviceAppName = string.IsNullOrEmpty(Name) ? "Smart Previews Service Application" : Name;
                
            // Create the Service and Proxy together
            if (!SkipProxyCreation)
            {
                try
                {
                    WriteHost(string.Format("Creating the Smart Previews Service Application named '{0}' and an attached Smart Previews Service Application Proxy...", serviceAppName), ConsoleColor.Yellow);
                    // RemoveExisting is passed through unchanged, so the installer decides what
                    // happens to an existing application with the same name.
                    var app = LongitudePreviewServiceInstaller.CreateLongitudePreviewServiceApplicationAndProxy(applicationPool, serviceAppName, RemoveExisting, true);
                    // A null result is turned into an exception so it reaches the same catch as
                    // any other failure and points the user to the logs.
                    if (app == null)
                    {
                        throw new Exception("See the Smart Previews Service Application logs for details.");
                    }

                    // Settings are written before Update, so one persist call covers both values.
                    SetRemainingParameters(app);
                    // Persists the settings just written. The argument true is passed to Update
                    // here, as on the path without a proxy.
                    app.Update(true);
                    
                    WriteHost("Smart Previews Service Application and an attached Smart Previews Service Application Proxy were created successfully.", ConsoleColor.Green);
                }
                catch (Exception exc)
                {
                    // Every exception ends here, including one from Update, so the application may
                    // already exist even when this message is shown.
                    WriteHost("Could not create Smart Previews Service Application and an attached Smart Previews Service Application Proxy: " + exc.Message, ConsoleColor.Red);
                }
            }
            else // Create the Service
            {
                try
                {
                    WriteHost(string.Format("Creating the Smart Previews Service Application named '{0}'...", serviceAppName), ConsoleColor.Yellow);
                    // This path creates only the application; any proxy has to be created
                    // separately afterwards.
                    var app = LongitudePreviewServiceInstaller.CreateLongitudePreviewServiceApplication(applicationPool, serviceAppName, RemoveExisting);
                    if (app == null)
                    {
                        throw new Exception("See the Smart Previews Service Application logs for details.");
                    }

                    SetRemainingParameters(app);
                    app.Update(true);
                    
                    WriteHost("Smart Previews Service Application was created successfully.", ConsoleColor.Green);
                }
                catch (Exception exc)
                {
                    WriteHost("Could not create Smart Previews Service Application: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Looks up the farm's "SharePoint Web Services" settings object by name, farm id and type.
        /// It then builds the pool collection through a non-public constructor and walks it for the
        /// default pool. It returns null if any step finds nothing.
        /// </summary>
        private SPIisWebServiceApplicationPool CreateApplicationPool(SPFarm farm)
        {
            Assembly sharePoint = Assembly.Load("Microsoft.SharePoint, Version=14.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
            var settingsType = sharePoint.GetType("Microsoft.SharePoint.Administration.SPIisWebServiceSettings");
            var spIisWsSettings = farm.GetObject("SharePoint Web Services", farm.Id, settingsType);
            if (spIisWsSettings != null)
            {
                var spIisWsAppPools = sharePoint.GetType("Microsoft.SharePoint.Administration.SPIisWebServiceApplicationPoolCollection");
                // Matches a non-public instance constructor whose only parameter is the settings
                // type; if none exists, the method falls through to null.
                var constructor = spIisWsAppPools.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { settingsType }, null);
                if (constructor != null)
                {
                    object appPoolCollection = constructor.Invoke(new[] { spIisWsSettings });
                    if (appPoolCollection != null)
                    {
                        var appPoolType = sharePoint.GetType("Microsoft.SharePoint.Administration.SPIisWebServiceApplicationPool");
                        var enumerator = ((IEnumerable)appPoolCollection).GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            SPIisWebServiceApplicationPool appPool = (SPIisWebServiceApplicationPool)enumerator.Current;
                            // The name comparison is exact and case-sensitive, and the first match
                            // is returned.
                            if (appPool.Name == "SharePoint Web Services Default")
                            {
                                return appPool;
                            }
                        }
                    }
                }
            }

            return null;

        }


        /// <summary>
        /// PreviewServiceUrl is stored as given, so omitting the parameter passes null to
        /// UpdateSettingInternal.
        /// </summary>
        private void SetRemainingParameters(LongitudePreviewServiceApplication serviceApplication)
        {
            serviceApplication.UpdateSettingInternal("PreviewServiceUrl", PreviewServiceUrl);
          
            string connString = BuildConnectionString();
            serviceApplication.UpdateSettingInternal("DatabaseConnectionString", connString);
        }
        
        /// <summary>
        /// Both branches set the server and catalog, and a non-empty DatabaseUserName adds UserID
        /// and Password. IntegratedSecurity is set from the switch either way. For example, user
        /// "svc" combined with -DatabaseIntegratedSecurity gives a string holding both the
        /// credentials and Integrated Security=True.
        /// </summary>
        private string BuildConnectionString()
        {
            var builder = new SqlConnectionStringBuilder();

            builder.IntegratedSecurity = DatabaseIntegratedSecurity;
            // Tells the client to accept the server's certificate without validating its chain
            // when the connection is encrypted.
            builder.TrustServerCertificate = true;

            if (string.IsNullOrEmpty(DatabaseUserName))
            {
                builder.DataSource = DatabaseServer;
                builder.InitialCatalog = DatabaseName;
            }
            else
            {
                builder.DataSource = DatabaseServer;
                builder.InitialCatalog = DatabaseName;
                builder.UserID = DatabaseUserName;
                builder.Password = DatabaseUserPassword;
            }

            return builder.ConnectionString;
        }
    }
}
