/*
 * Contract for loading processed-document records with a finder's query, the preview databases,
 * and the document containers that those records refer to.
 */
using System.Collections.Generic;
using RallaRen.Longitude.PreviewChecker.BLL.Entities;
using RallaRen.Longitude.PreviewChecker.BLL.ReferenceFinders.DatabaseReferenceFinders;

namespace RallaRen.Longitude.PreviewChecker.BLL.DataProviders
{
    public interface IDatabaseRecordsProvider
    {
        List<ProcessedDocumentDbRecord> GetProcessedDocuments(FindPerformer findPerformer, ReferenceSearchRequest request);
        List<PreviewDatabase> GetPreviewDatabases();
        List<DocumentContainer> GetDocumentContainers(IEnumerable<ProcessedDocumentDbRecord> records);
    }
}
