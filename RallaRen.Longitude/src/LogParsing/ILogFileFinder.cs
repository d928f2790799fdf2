/*
 * Returns up to maxCount of the most recent dates that have log files.
 */
using System;
using System.Collections.Generic;

namespace RallaRen.Longitude.LogParsing
{
    public interface ILogFileFinder
    {
        List<DateTime> GetLatestLogDates(int maxCount);
    }
}
