/*
 * Checks the preview database settings and logs an error when they are not valid, without throwing
 * to the caller. CheckDatabaseStatus runs ValidateDatabaseSettings under elevated privileges with
 * the configured connection string. On failure it adds the application pool account name to the
 * result, so the logged message can name that account.
 */
using System;
using RallaRen.Longitude.Logging;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.LongitudePreviewServices.PreviewService.Interfaces;
using RallaRen.Longitude.Logging.SharePoint;
using Unity;
using Microsoft.SharePoint.Administration;
using RallaRen.LongitudePreviewServices.Search.DataAccess;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    public class DatabaseChecker :IDatabaseChecker
    {
        private readonly SharePointWrapper m_FrameworkWrapper = new SharePointWrapper();
        private static readonly ILongitudeLog m_Log = new ASLogManager().GetLogger(typeof(DatabaseChecker));
        private readonly IContentSourcePreviewMappingsRepository _contentSourcePreviewMappingsRepository;

        public DatabaseChecker(IContentSourcePreviewMappingsRepository contentSourcePreviewMappingsRepository)
        {
            _contentSourcePreviewMappingsRepository = contentSourcePreviewMappingsRepository;
        }

        public void CheckDatabaseStatus()
        {
            var result = new ValidateDatabaseInfo(ValidateDatabaseStatus.Valid); 
            m_FrameworkWrapper.RunWithElevatedPrivileges(() =>
            {
                result = ValidateDatabaseSettings.CheckDatabaseSettings(
                    _contentSourcePreviewMappingsRepository,
                    new ConfigurationConnectionStringProvider().GetConnectionString());
            });

            // Only a non-Valid status is reported. The account lookup runs here, after the check,
            // so it is skipped entirely when the database settings pass.
            if (result.Status != ValidateDatabaseStatus.Valid)
            {
                result.UserAccount = GetApplicationPoolAccountName();
                m_Log.Error(ValidateDatabaseSettings.GetErrorMessageFor(result));
            }
        }

        private string GetApplicationPoolAccountName()
        {
            // This text is returned when the elevated lookup throws. The exception is logged and
            // swallowed, so building the error message cannot fail because of it.
            var account = "Application pool running";
            try
            {
                m_FrameworkWrapper.RunWithElevatedPrivileges(() =>
                {
                    account = m_FrameworkWrapper.GetApplicationPoolAccountName();
                });
            }
            catch (Exception ex)
            {
                m_Log.Error(ex);
            }
            return account;
        }    
    }
}
