/*
 * Contract for fetching the requested properties of many document paths in one call, returned as
 * nested string-keyed dictionaries.
 */
using System.Collections.Generic;

namespace SmartPreview.Common
{
    public interface IMetadataProvider
    {
        Dictionary<string, Dictionary<string, object>> GetMetadataBatch(string[] documentPaths, string[] requestedProperties);
    }
}
