using System;

namespace RallaRen.Library.DAL.Repositories.Configuration
{
    /// <summary>
    /// Event args to show info about sql batch being executed
    /// </summary>
    public class ScriptIsRunEventArgs : EventArgs
    {
        /// <summary>
        /// Current order number of the Sql batch.
        /// </summary>
        public int CurrentOperationOrderNumber { get; set; }
        /// <summary>
        /// Overall sql batches number
        /// </summary>
        public int OverallOperationsNumber { get; set; } 

        /// <summary>
        /// Ctro
        /// </summary>
        /// <param name="currentOperationOrderNumber">Current order number of the Sql batch</param>
        /// <param name="overallOperationsNumber">Overall sql batches number</param>
        public ScriptIsRunEventArgs(int currentOperationOrderNumber, int overallOperationsNumber)
        {
            // The numbers are 1-based. Current runs from 1 up to Overall.
            CurrentOperationOrderNumber = currentOperationOrderNumber;
            OverallOperationsNumber = overallOperationsNumber;
        }
    }
}
