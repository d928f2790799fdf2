/*
 * Stores and returns log summaries keyed by log file path.
 */
namespace RallaRen.Longitude.LogParsing
{
    public interface ILogSummaryCache
    {
        void AddLogSummary(string filePath, LogSummary logSummary);
        LogSummary GetLogSummary(string filePath);
    }
}
