/*
 * Sizes the pool of preview-generator worker processes from processor count × CPU-usage share. It
 * uses the same whole-part and fraction rule as the adaptive provider, but passes no arguments.
 * The mode check is different: it returns an empty list only in Production mode. It halves the
 * count in CacheGeneration mode.
 */
using System.Collections.Generic;
using System.Diagnostics;
using RallaRen.Library.DocumentPreviewManager.Interfaces;
using RallaRen.Longitude.Administration;

namespace RallaRen.Library.DocumentPreviewManager
{
    /// <summary>
    ///     Returns specific list of processes for Preview Generator Service as a type of executables and context parameters.
    /// </summary>
    public class PreviewGeneratorProcessObjectProvider : IProcessObjectProvider
    {
        public const string PreviewGeneratorExecutableFileName = "PreviewGeneratorV5";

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

            // Every mode except Production, including Disabled, produces processes.
            if (serverMode != ImportServerMode.Production)
            {
                // For example, 8 processors × 0.5 in CacheGeneration gives 8 × 0.5 / 2 = 2.0. That
                // means two Normal processes and no fractional one. The same values in any other
                // non-Production mode give four.
                var numberOfProcesses = processorsCount*cpuUsage/(serverMode == ImportServerMode.CacheGeneration ? 2 : 1);

                var wholeNumberOfProcesses = (int) System.Math.Truncate(numberOfProcesses);

                float fraction = numberOfProcesses - (int) numberOfProcesses;
                for (int i = 0; i < wholeNumberOfProcesses; i++)
                {
                    processObjects.Add(new ProcessObject(ProcessPriorityClass.Normal, PreviewGeneratorExecutableFileName));
                }

                // A fraction of 0.9 or more adds a Normal process. Any smaller positive fraction
                // adds a BelowNormal one.
                if (fraction >= .9F && fraction < 1F)
                {
                    processObjects.Add(new ProcessObject(ProcessPriorityClass.Normal, PreviewGeneratorExecutableFileName));
                }
                else if (fraction > 0 && fraction < .9F)
                {
                    processObjects.Add(new ProcessObject(ProcessPriorityClass.BelowNormal, PreviewGeneratorExecutableFileName));
                }

                // Ensures one BelowNormal process when the product is below one or negative.
                if (processObjects.Count == 0)
                {
                    processObjects.Add(new ProcessObject(ProcessPriorityClass.BelowNormal, PreviewGeneratorExecutableFileName));
                }
            }
            return processObjects;
        }

        public string ExecutableFileName
        {
            get { return PreviewGeneratorExecutableFileName; }
        }

        #endregion
    }
}
