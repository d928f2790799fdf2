/*
 * Extends the generic rule repository with a per-preview-database rule count.
 */
using RallaRen.Library.Entities;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    public interface IRulesRepository: IRepository<Rule>
    {
        /// <summary>
        /// Counts rules for the preview database with this id.
        /// </summary>
        int GetRulesCountForPreviewDatabase(int previewDatabaseId);
    }
}
