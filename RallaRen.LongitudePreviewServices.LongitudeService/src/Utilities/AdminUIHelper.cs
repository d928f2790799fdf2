using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.AccessControl;

namespace RallaRen.LongitudePreviewServices.LongitudeService.Utilities
{
    /// <summary>
    /// This class defines the helper methods related to the application settings UI.
    /// </summary>
    static class AdminUIHelper
    {
        /// <summary>       
        /// This method gets the service application with the given application identifier.
        /// </summary>
        /// <param name="applicationID">
        /// The identifier of the application.
        /// </param>
        /// <returns>
        /// The service application.
        /// </returns>
        public static LongitudePreviewServiceApplication GetServiceApplication(Guid applicationID)
        {
            LongitudePreviewService previewService = LongitudePreviewService.Local;

            // Local is null when the service is not installed on the farm.
            if (previewService == null)
            {
                throw new InvalidOperationException("Smart Previews Service is not installed");
            }

            // Callers such as HasUserReadPermissionForCurrentPage(Guid) pass the result on
            // directly, and a null there counts as no access.
            return previewService.Applications.GetValue<LongitudePreviewServiceApplication>(applicationID);
        }

        /// <summary>
        /// This method checks whether the user have the right to access this page.
        /// </summary>
        /// <param name="serviceApplication">The service application to edit its settings.</param>
        /// <returns>
        /// True if the user has right otherwise it returns false.
        /// </returns>
        public static bool HasUserReadPermissionForCurrentPage(LongitudePreviewServiceApplication serviceApplication)
        {
            // A missing application always denies access.
            if (serviceApplication == null)
            {
                return false;
            }

            // Farm administrators pass outright. Anyone else needs at least one of these four
            // rights on this application, so a holder of Write or FullControl passes without Read.
            if (!SPFarm.Local.CurrentUserIsAdministrator()
                && !serviceApplication.CheckCentralAdministrationRights(SPCentralAdministrationRights.Read)
                && !serviceApplication.CheckCentralAdministrationRights(SPCentralAdministrationRights.Write)
                && !serviceApplication.CheckCentralAdministrationRights(SPCentralAdministrationRights.ChangePermissions)
                && !serviceApplication.CheckCentralAdministrationRights(SPCentralAdministrationRights.FullControl))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks whether the user may access the service application with the given identifier.
        /// </summary>
        /// <param name="serviceApplicationID">The identifier of the service application.</param>
        /// <returns>True if the user has right otherwise false.</returns>
        public static bool HasUserReadPermissionForCurrentPage(Guid serviceApplicationID)
        {
            return AdminUIHelper.HasUserReadPermissionForCurrentPage(AdminUIHelper.GetServiceApplication(serviceApplicationID));
        }
    }
}
