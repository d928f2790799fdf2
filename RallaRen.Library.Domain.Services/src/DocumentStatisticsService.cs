/*
 * Passes document statistics operations straight to the statistics repository: saving a processed
 * document's info, deleting a record by URI, and reading statistics for a server or a date range.
 * Nothing is cached.
 */
using System;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

using log4net;
using log4net.Core;

namespace RallaRen.Library.Domain.Services
{
    public class DocumentStatisticsService : IDocumentStatisticsService
    {
        private readonly IDocumentStatisticsRepository m_StatisticsRepository;

        public DocumentStatisticsService(IDocumentStatisticsRepository statisticsRepository)
        {
            m_StatisticsRepository = statisticsRepository;
        }

        public void Save(ProcessedDocumentInfo info)
        {
            m_StatisticsRepository.Save(info);
        }

        /// <summary>
        /// DeletePreviewService calls this for URLs that have no processed-document record, so
        /// their statistics are still removed.
        /// </summary>
        public void Delete(string documentUri)
        {
            m_StatisticsRepository.DeleteRecord(documentUri);
        }

        public ProcessedDocumentsStatistics GetProcessedDocumentsStatistics(string serverName)
        {
            return m_StatisticsRepository.GetStatistics(serverName);
        }

        public ProcessedDocumentsStatisticsForReport GetDataReaderForReport(DateTime startDate, DateTime endDate)
        {
            return m_StatisticsRepository.GetDataReaderForReport(startDate, endDate);
        }
    }
}
