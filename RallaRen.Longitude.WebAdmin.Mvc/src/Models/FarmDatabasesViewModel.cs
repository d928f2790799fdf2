using System.Collections.Generic;
using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Longitude.WebAdmin.Mvc.Models
{
    /// <summary>
    /// The databases of the farm as the ManageDatabasesInFarm view shows them, with the error of each
    /// part that could not be read.
    /// </summary>
    public class FarmDatabasesViewModel
    {
        public PreviewDatabase ConfigurationDatabase { get; set; }
        public string ConfigurationDbErrorMessage { get; set; }
        public UserProfilesViewModel UserProfilesDatabase { get; set; }
        public List<PreviewDatabaseViewModel> PreviewBases { get; set; }
        public string PreviewDbErrorMessage { get; set; }
        public StorageType StorageType { get; set; }
    }

    public class UserProfilesViewModel
    {
        public PreviewDatabase UserProfilesDatabase { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorMessageUserFriendly { get; set; }
    }

    public class PreviewDatabaseViewModel
    {
        public string Name { get; set; }
        public PreviewDatabase PreviewDatabase { get; set; }
        public int PreviewsNumber { get; set; }
        public string DatabaseSize { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorMessageFriendly { get; set; }
    }

    /// <summary>The item a delete request names.</summary>
    public class DeleteItemDescriptor
    {
        public int Id { get; set; }
    }
}
