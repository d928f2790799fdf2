/*
 * Runs the whole batch update once, logging start, finish and total elapsed milliseconds. Any
 * exception is logged together with a hint to restart from the StartRow of the last logged fetch,
 * and the console then waits for a key before closing.
 */
using System;
using System.Diagnostics;
using RallaRen.PreviewCacheUpdater.Logging;

namespace RallaRen.PreviewCacheUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                ExceptionManager.LogInfo("Started RallaRen.PreviewCacheUpdater");

                BatchExecutor.ExecuteInBatches();

                ExceptionManager.LogInfo("Finished RallaRen.PreviewCacheUpdater");
                ExceptionManager.LogInfo($"RallaRen.PreviewCacheUpdater took {stopwatch.ElapsedMilliseconds} miliseconds");
            }
            catch (Exception ex)
            {
                ExceptionManager.LogError(ex.ToString());
                ExceptionManager.LogInfo("The program crashed. You can restart the program using the StartRow where the last execution stopped. Search the logs for the last line similar with: \"Fetching 100 document URIs from ProcessedDocuments table starting with row 1\"");
            }

            Console.WriteLine("Press any key to close this window...");
            // This is reached on success and on failure alike, so the window stays open until a
            // key is pressed.
            Console.ReadKey();
        }
    }
}
