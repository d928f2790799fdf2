/*
 * Works out how many preview-generator worker processes to start and at what priority. The count
 * comes from the processor count multiplied by the CPU-usage share. When /debug is on the command
 * line, a single Normal-priority process with "passive /debug" is returned. When the server mode
 * is Disabled, the list is empty. In every other case, each process gets the "passive" argument
 * and the list holds at least one entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RallaRen.Library.DocumentPreviewManager.Interfaces;
using RallaRen.Longitude.Administration;

namespace RallaRen.Library.DocumentPreviewManager
{
    /// <summary>
    ///     Returns specific list of processes for Preview Generator Service as a type of executables and context parameters.
    /// </summary>
    public class AdaptivPreviewGeneratorProcessObjectProvider : IProcessObjectProvider
    {
        public const string PreviewGeneratorExecutableFileName = "ZaltatecCachePreviewGenerator";

        /// <summary>
        /// Set once in the constructor. When it is true, GetProcesses skips the sizing logic
        /// entirely.
        /// </summary>
        private readonly bool _isDebugMode;
        public AdaptivPreviewGeneratorProcessObjectProvider()
        {
            try
            {
                // The argument match ignores case, so "/DEBUG" also counts. If reading the command
                // line throws, the exception is swallowed and the flag stays false.
                _isDebugMode = Environment.GetCommandLineArgs().Any(c => string.Equals(c, "/debug", StringComparison.InvariantCultureIgnoreCase));
            }
            catch { } // ignore failures        
        }

        #region IProcessObjectProvider Members

        /// <summary>
        ///     Returns the process objects for the running Preview Generator Service instances.
        /// </summary>
        /// <param name="processorsCount">The processors count.</param>
        /// <param name="cpuUsage">The CPU usage.</param>
        /// <param name="serverMode">The server mode.</param>
        public List<ProcessObject> GetProcesses(int processorsCount, float cpuUsage, ImportServerMode serverMode)
        {
            var processObjects = new List<ProcessObject>();

            if (serverMode != ImportServerMode.Disabled)
            {

                if (_isDebugMode)
                {
                    processObjects.Add(new ProcessObject(ProcessPriorityClass.Normal, PreviewGeneratorExecutableFileName, "passive /debug"));
                    return processObjects;
                }

                
                // The whole part of this product gives that many Normal-priority processes. For
                // example, 4 processors × 0.6 = 2.4 gives two Normal processes plus one extra for
                // the fraction.
                var numberOfProcesses = processorsCount * cpuUsage;
                var wholeNumberOfProcesses = (int)Math.Truncate(numberOfProcesses);

                // This is the fractional part of the product, for example 0.4 for 2.4. For a
                // negative product it is negative, and neither branch below matches.
                float fraction = numberOfProcesses - (int)numberOfProcesses;

                for (int i = 0; i < wholeNumberOfProcesses; i++)
                {
                    processObjects.Add(new ProcessObject(ProcessPriorityClass.Normal, PreviewGeneratorExecutableFileName, "passive"));
                }

                // A fraction of 0.9 or more rounds up to a full Normal process. For example, 4 ×
                // 0.74 = 2.96 yields three Normal processes, while 2.4 yields two Normal and one
                // BelowNormal.
                if (fraction >= .9F && fraction < 1F)
                {
                    processObjects.Add(new ProcessObject(ProcessPriorityClass.Normal, PreviewGeneratorExecutableFileName,"passive"));
                }
                else if (fraction > 0 && fraction < .9F)
                {
                    processObjects.Add(new ProcessObject(ProcessPriorityClass.BelowNormal, PreviewGeneratorExecutableFileName,"passive"));
                }

                // A product below one (for example 1 × 0 or 1 × 0.5 rounding to nothing whole)
                // would otherwise leave the list empty. This guarantees one BelowNormal process
                // whenever the mode is not Disabled.
                if (processObjects.Count == 0)
                {
                    processObjects.Add(new ProcessObject(ProcessPriorityClass.BelowNormal, PreviewGeneratorExecutableFileName, "passive"));
                }
            }

            return processObjects;
        }

        public string ExecutableFileName => PreviewGeneratorExecutableFileName;

        #endregion
    }
}
