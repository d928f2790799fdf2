/*
 * Gets preview storages by their own connection string, or by configuration connection string plus
 * document URI.
 */
using RallaRen.Library.PreviewStorageDAL.Business;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    public interface IPreviewStorageFactory
    {
        IPreviewStorage GetInstance(string previewStorageConnectionString);
        IPreviewStorage GetInstance(string configurationStorageConnectionString, string documentUri);
    }
}
