/*
 * Turns per-file, per-run and per-page HTML preview figures into "Name:value" fields and writes
 * them through log4net. Each public method builds its field array and passes it to
 * LogInfoAdoNetFields. That method puts each field into the log4net MDC under its name, then logs
 * all fields joined by '|' to the caller's logger and to the shared DocumentConverter logger. The
 * static constructor sets up the loggers once, configuring log4net from
 * Settings.Default.LoggerConfigurationFile, so that path must be set before this class is first
 * used.
 */
namespace RallaRen.DocumentConversion
{
    using System;
    using System.Text;
    using log4net;
    using System.IO;


    /// <summary>
    /// The statistics of the conversion. Some of them or all of them will be saved to the output log file.
    /// </summary>
    public class StatisticsManager
    {
        private static ILog m_logProcessedFiles;
        private static ILog m_logTotals;
        private static ILog m_logFileAppender;
        private static ILog m_logHtmlPreviewPerformanceAppender;

        static StatisticsManager()
        {

            // This runs once, on first use of the class. Settings.Default also loads the engine
            // and font mapping files if they are not loaded yet. ConfigureAndWatch reloads log4net
            // when the file changes. The path is read only here, so later changes to
            // LoggerConfigurationFile do not affect logging.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(RallaRen.DocumentConversion.Settings.Default.LoggerConfigurationFile));
            m_logProcessedFiles = LogManager.GetLogger("DocumentConverterProcessedFiles");
            m_logTotals = LogManager.GetLogger("DocumentConverterTotals");
            m_logFileAppender = LogManager.GetLogger("DocumentConverter");
            m_logHtmlPreviewPerformanceAppender = LogManager.GetLogger("HtmlPerformance");
        }

        /// <summary>
        /// Log processed file related info in analysis database
        /// </summary>
        public static void LogInfoAdoNetProcessedFiles(DateTime LogTime, string InputFile, string InputFileExtension,
            double InputFileSize, bool Converted, int WorkTime, int CleanConversionTime, double DocumentPackageSize, string ErrorMessage, string RunTitle, int resCount, int pageCount, int attCount, int preOcrCount, int jbig2count, long resXmlSize, long attSize, long dllSize, DateTime createdTime, DateTime lastWriteTime)
        {
            // A zero input size is logged as -1: InputFileSize 0 gives "InputFileSize:-1", while
            // 2048 gives "InputFileSize:2048". All three times are converted to UTC before being
            // formatted.
            LogInfoAdoNetFields(m_logProcessedFiles,
                new string[] 
                    {  "LogTime:" +  LogTime.ToUniversalTime().ToString(),
                        "InputFile:" + InputFile,
                        "InputFileExtension:" + InputFileExtension,
                        "InputFileSize:" + ((InputFileSize == 0) ? -1 : InputFileSize).ToString(),
                        "Converted:" + Converted.ToString(),
                        "WorkTime:" + WorkTime.ToString(),
                        "CleanConversionTime:" + CleanConversionTime.ToString(),
                        "DocumentPackageSize:" + DocumentPackageSize.ToString(),
                        "ErrorMessage:" + ErrorMessage,
                        "RunTitle:" + RunTitle,
                        "ResourceCount:" + resCount.ToString(),
                        "PageCount:" + pageCount.ToString(),
                        "AttachmentCount:" + attCount.ToString(),
                        "PreOcrCount:" + preOcrCount.ToString(),
                        "jbig2Count:" + jbig2count.ToString(),
                        "ResourceXmlSize:" + resXmlSize.ToString(),
                        "AttachmentsSize:" + attSize.ToString(),
                        "DllsSize:" + dllSize.ToString(),
                        "CreationTime:" + createdTime.ToUniversalTime().ToString(),
                        "LastWriteTime:" + lastWriteTime.ToUniversalTime().ToString()
                    });

        }

        /// <summary>
        /// Log conversion total related info in analysis database
        /// </summary>
        public static void LogInfoAdoNetTotals(int ReferenceXAPPackageSize, int TotalConversionTime, int TotalFilesProcessed,
            int TotalFilesSucceeded, int TotalFilesFailed, int PeakMemory, string RunTitle)
        {

            // A zero TotalFilesProcessed is written as -1, the same way a zero input size is in
            // the per-file record.
            LogInfoAdoNetFields(m_logTotals,
                new string[] 
                    {
                        "ReferenceXAPPackageSize:" + ReferenceXAPPackageSize.ToString(),
                        "TotalConversionTime:" + TotalConversionTime.ToString(),
                        "TotalFilesProcessed:" + ((TotalFilesProcessed == 0) ? (-1) : (TotalFilesProcessed)).ToString(),
                        "TotalFilesSucceeded:" + TotalFilesSucceeded.ToString(),
                        "TotalFilesFailed:" + TotalFilesFailed.ToString(),
                        "PeakMemory:" + PeakMemory.ToString(),
                        "RunTitle:" + RunTitle
                    });
        }

        public static void LogInfoAdoNetHtmlPreviewPerformance(HtmlPerformancePoint htmlPerfPoint, FixedPagePerformancePoint fixedPagePerfPoint)
        {
            // Sizes and times arrive as doubles and are rounded up to whole numbers, so a page
            // size of 1024.2 is logged as 1025. LoggingDate is the current UTC time, not a value
            // taken from either performance point.
            LogInfoAdoNetFields(m_logHtmlPreviewPerformanceAppender,
                new string[]
                    {
                        "FileName:" + fixedPagePerfPoint.FileName,
                        "PageNumber:" + fixedPagePerfPoint.PageNumber.ToString(),
                        "FixedPageSize:" + ((int)Math.Ceiling(fixedPagePerfPoint.FixedPageSize)).ToString(),
                        "FixedPageCompressedSize:" + ((int)Math.Ceiling(fixedPagePerfPoint.FixedPageCompressedSize)).ToString(),
                        "FixedPageResourcesCount:" + fixedPagePerfPoint.FixedPageResourcesCount.ToString(),
                        "FixedPageResourcesSize:" + ((int)Math.Ceiling(fixedPagePerfPoint.FixedPageResourcesSize)).ToString(),
                        "FixedPageDrawingsCount:" + fixedPagePerfPoint.FixedPageDrawingsCount.ToString(),
                        "HtmlPageSize:" + ((int)Math.Ceiling(htmlPerfPoint.PageSize)).ToString(),
                        "HtmlPageCompressedSize:" + ((int)Math.Ceiling(htmlPerfPoint.PageCompressedSize)).ToString(),
                        "HtmlPageResourcesCount:" + htmlPerfPoint.PageResourceCount.ToString(),
                        "HtmlPageResourcesSize:" + ((int)Math.Ceiling(htmlPerfPoint.PageResourceSize)).ToString(),
                        "HtmlPageConversionTime:" +((int)Math.Ceiling(htmlPerfPoint.PageConversionTime)).ToString(),
                        "LoggingDate:" + DateTime.Now.ToUniversalTime().ToString()
                    });
        }

        private static void LogInfoAdoNetFields(ILog log, string[] fields)
        {
            // Milestone and ComputerName are set on every call so they go with each record,
            // whatever layout reads them.
            log4net.MDC.Set("Milestone", GlobalConstants.MilestoneVersion);
            log4net.MDC.Set("ComputerName", System.Environment.MachineName);
            StringBuilder sb = new StringBuilder();

            foreach (string field in fields)
            {
                // The key is everything before the first ':' and the value is everything after it.
                // Values that contain colons therefore stay whole: "LogTime:10:05:00" gives key
                // LogTime and value "10:05:00". Every field passed in must contain a colon.
                log4net.MDC.Set(field.Substring(0, field.IndexOf(':')), field.Substring(field.IndexOf(':') + 1));
                sb.Append("|" + field);
            }

            if (log != null)
            {
                // Each field was prefixed with '|', and Substring(1) drops the leading one, so
                // fields A:1 and B:2 are logged as "A:1|B:2".
                log.Info(sb.ToString().Substring(1));
            }

            // The same line also goes to the general DocumentConverter logger, so each record
            // appears there as well as in its own logger.
            if (m_logFileAppender != null)
            {
                m_logFileAppender.Info(sb.ToString().Substring(1));
            }
        }
    }
}
