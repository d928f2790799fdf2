/*
 * Declares deletion by numeric id and listing of preview database entities.
 */
using System.Collections.Generic;

using RallaRen.Library.Entities;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    public interface IPreviewDatabasesRepository
    {
        void Delete(int id);
        List<PreviewDatabase> GetAll();
    }
}
