/*
 * Counts nesting depth for a recursive algorithm: callers raise the count on entry and lower it on
 * every exit so the depth stays accurate. Reaching the abort threshold throws. Reaching the log
 * threshold, or forcing logging, makes LogSubmortemDebug write debug messages.
 */
using System;

namespace RallaRen.LayoutEngine
{
    class NestedCallsGuard
    {
        private readonly int _nestedCallsAbortThreshold;
        private readonly int _nestedCallsLogThreshold;
        private bool _forceSubmortemLogging;
                
        public NestedCallsGuard(int nestedCallsAbortThreshold, int nestedCallsLogThreshold)
        {
            _nestedCallsAbortThreshold = nestedCallsAbortThreshold;
            _nestedCallsLogThreshold = nestedCallsLogThreshold;
        }

        public int NestedCallsDepth { get; private set; }

        public void IncreaseNestedCallsCount()
        {
            NestedCallsDepth++;
            // The depth is raised before the check, so with an abort threshold of 100 the 100th
            // nested call throws and the depth stays at 100.
            if (NestedCallsDepth >= _nestedCallsAbortThreshold)
            {
                throw new InvalidOperationException("The algorithm entered an endless loop and is aborted");
            }
        }

        public void DecreaseNestedCallsCount()
        {
            NestedCallsDepth--;
        }
                
        public void ForceSubmortemLogging()
        {
            _forceSubmortemLogging = true;
        }

        public bool IsInSubmortemLoggingMode
        {
            get
            {
                return (NestedCallsDepth >= _nestedCallsLogThreshold || _forceSubmortemLogging);
            }
        }

        public void LogSubmortemDebug(string message, params object[] args)
        {
            // The message is formatted only in logging mode, so string.Format costs nothing
            // otherwise.
            if (IsInSubmortemLoggingMode)
                Logger.Debug(string.Format(message, args));
        }
    }
}
