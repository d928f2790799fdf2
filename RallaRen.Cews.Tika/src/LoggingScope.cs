/*
 * Times a named block: the constructor logs BEGIN and starts a stopwatch, and Dispose logs END
 * with elapsed milliseconds, both through TikaCewsContext.Logger, so it suits a using statement.
 */
using RallaRen.Logging;
using System;
using System.Diagnostics;

namespace RallaRen.Cews.Tika
{
    public class LoggingScope : IDisposable
    {
        System.Diagnostics.Stopwatch stopwatch = new Stopwatch();
        string name;

        public LoggingScope(string name)
        {
            this.name = name;
            TikaCewsContext.Logger.Info($"BEGIN - {name}");
            stopwatch.Start();
        }

        public void Dispose()
        {
            stopwatch.Stop();
            TikaCewsContext.Logger.Info($"END - {name} - {stopwatch.ElapsedMilliseconds} ms");
        }
    }
}
