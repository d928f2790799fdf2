/*
 * Contract for turning non-enhanced source items into an array of SharePoint items.
 */
using RallaRen.LongitudePreviewServices.Search.Data;
using System.Collections.Generic;

namespace RallaRen.LongitudePreviewServices.Search
{
    public interface ILongitudeSearch
    {
        SharePointItem[] GetSharePointItems(List<NonEnhancedItem> sourceItems);
    }
}
