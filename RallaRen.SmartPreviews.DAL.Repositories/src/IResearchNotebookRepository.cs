using System;
using System.Collections.Generic;

using RallaRen.Library.Entities;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    /// <summary>
    /// ResearchNotebookStore used for storing user research notebook.
    /// </summary>
    public interface IResearchNotebookRepository: IRepository<NotebookPage>
    {
        /// <summary>
        /// Gets user notebook content.
        /// </summary>
        List<NotebookPage> GetUserNotebook(Guid userId, string searchTag);

        /// <summary>
        /// Adds notebook page to user notebook.
        /// </summary>
        void AddNotebookPage(NotebookPage page);

        /// <summary>
        /// Deletes notebook page.
        /// </summary>
        void DeleteNotebookPage(NotebookPage page);

        /// <summary>
        /// Changes order in user notebook.
        /// </summary>
        void ChangeOrder(List<NotebookPage> pages);

        /// <summary>
        /// Clears all pages of the user's notebook.
        /// </summary>
        void CleanNotebook(Guid userId);

        /// <summary>
        /// Returns the user's pages as a list for export to Excel.
        /// </summary>
        List<NotebookPage> GetDataForExportToExcel(Guid userId);

        /// <summary>
        /// Maps a user name to the Guid the other notebook members take.
        /// </summary>
        Guid GetUserId(string username);

        /// <summary>
        /// Reports whether user profile fallback mode is enabled.
        /// </summary>
        bool IsUserProfileFallbackModeEnabled();

        /// <summary>
        /// Tags are listed per user, and GetUserNotebook can filter by one of them.
        /// </summary>
        List<ResearchNotebookTagInfo> GetAvailableTags(Guid userId);
    }
}
