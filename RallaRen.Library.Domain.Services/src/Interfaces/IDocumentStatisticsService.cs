/*
 * Contract for saving, deleting and querying processed-document statistics, either per server or
 * for a report date range.
 */
using System;
using RallaRen.Library.Entities;

namespace RallaRen.Library.Domain.Services.Interfaces
{
    public interface IDocumentStatisticsService
    {
        void Save(ProcessedDocumentInfo info);

        void Delete(string documentUri);

        ProcessedDocumentsStatistics GetProcessedDocumentsStatistics(string serverName);

        ProcessedDocumentsStatisticsForReport GetDataReaderForReport(DateTime startDate, DateTime endDate);
    }
}
