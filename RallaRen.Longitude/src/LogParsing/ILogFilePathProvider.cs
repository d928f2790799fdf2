/*
 * Maps a date to the path of that date's log file.
 */
using System;

namespace RallaRen.Longitude.LogParsing
{
    public interface ILogFilePathProvider
    {
        string GetLogFilePath(DateTime date);
    }
}
