using RallaRen.Library.Entities;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    public interface IRulesRepository: IRepository<Rule>
    {
        /// <summary>
        /// The parameter is named contentSourceId even though the method names a preview database.
        /// </summary>
        int GetRulesCountForPreviewDatabase(int contentSourceId);
    }
}
