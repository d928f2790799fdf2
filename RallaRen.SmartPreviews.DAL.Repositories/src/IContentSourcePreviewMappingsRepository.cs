/*
 * Declares a single query for content source preview mappings, whose entity type comes from the
 * configuration storage business library.
 */
using System.Collections.Generic;

using RallaRen.Library.ConfigurationStorageDAL.Business;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    /// <summary>
    /// Repository for ContentSourcePreviewMapping object. 
    /// </summary>
    public interface IContentSourcePreviewMappingsRepository
    {
        IEnumerable<ContentSourcePreviewMapping> GetContentSourcePreviewMappings();
    }
}
