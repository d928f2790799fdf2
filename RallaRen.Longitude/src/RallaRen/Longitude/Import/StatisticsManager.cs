/*
 * Turns the outcome of one processed file into a ProcessedDocumentInfo record and hands it to the
 * statistics service. Excluded, ignored and snippet documents produce no record. Any error while
 * building or saving the record is logged as a warning instead of reaching the caller.
 */
using System.Diagnostics;
using System;
using RallaRen.Longitude.Administration;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;

namespace RallaRen.Longitude.Import
{
    public class StatisticsManager
    {
        private readonly IDocumentStatisticsService m_StatisticsService;
        private readonly TraceSwitch m_TraceLevel;

        public StatisticsManager(IDocumentStatisticsService statisticsService)
        {
            m_StatisticsService = statisticsService;
            // The switch's level comes from the switch named StatisticsManager in the application
            // configuration, and it gates the verbose and warning messages below.
            m_TraceLevel = new TraceSwitch("StatisticsManager", "Log messages from StatisticsManager");
        }        

        public void SaveStatistics(Converter.FileProcessedEventArgs args, bool wasSavedInFailureStorage)
        {            
            // don't save statistics about excluded files  
            if (args.Status != ProcessedFileStatus.Excluded && args.Status != ProcessedFileStatus.Ignored)
            {
                try
                {
                    // exclude snippet documents from statistics                   
                    if (args.FileDocument.DocumentUrl.StartsWith("snippet://"))
                    {
                        LogHelper.WriteVerbose(string.Format("Document '{0}' is excluded from statistics generation because it represents a snippet.", args.FileDocument.DocumentUrl), m_TraceLevel);

                        return;
                    }

                    ProcessedDocumentInfo info = new ProcessedDocumentInfo();

                    info.WasSavedInFailureStorage = wasSavedInFailureStorage;
                    info.FileSize = (int)args.FileDocument.FileSize;
                    info.DocumentUri = args.FileDocument.DocumentUrl;
                    info.FileExtension = args.FileDocument.OriginalExtension;
                    info.FileStatus = args.Status;
                    info.FailureMessage = args.ErrorMessage;
                    info.ServerName = FarmManager.CurrentFarm.LocalImportServer.Name;
                    info.HasAttachments = args.FileDocument.HasAttachments;
                    info.OcrPerformed = args.FileDocument.BeOCRed;
                    info.ProcessedOnline = args.ProcessedOnline;

                    // Without a conversion result, TimeTaken and PreviewSize keep whatever
                    // defaults ProcessedDocumentInfo gives them.
                    if (args.DocumentConversionResult != null)
                    {
                        info.TimeTaken = args.DocumentConversionResult.TimeSpent;
                        info.PreviewSize = args.DocumentConversionResult.PreviewSize;
                    }

                    m_StatisticsService.Save(info);
                }
                catch (Exception ex)
                {
                    // FileDocument is checked for null here because a null document would itself
                    // have thrown inside the try block. The exception is swallowed, so
                    // SaveStatistics returns normally even when saving fails.
                    LogHelper.WriteWarning(string.Format("Cannot save statistics for the document {0}. Error message: {1}", args.FileDocument != null ? args.FileDocument.DocumentUrl : null, ex.Message), ex.ToString(), m_TraceLevel);
                }
            }
        }        
    }
}
