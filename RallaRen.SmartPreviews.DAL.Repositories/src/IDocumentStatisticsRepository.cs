/*
 * Extends the generic repository for processed-document info with deletion by document URI,
 * per-server statistics and a date-ranged report query.
 */
using System;

using RallaRen.Library.Entities;

namespace RallaRen.SmartPreviews.DAL.Repositories
{
    public interface IDocumentStatisticsRepository: IRepository<ProcessedDocumentInfo>
    {
        void DeleteRecord(string documentUri);

        ProcessedDocumentsStatistics GetStatistics(string serverName);

        ProcessedDocumentsStatisticsForReport GetDataReaderForReport(DateTime startDate, DateTime endDate);
    }
}
