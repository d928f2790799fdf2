using System.Collections.Generic;
using System.ServiceModel;
using RallaRen.Library.DocumentPreviewManager.Data;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Import;

namespace RallaRen.Library.DocumentPreviewManager.Interfaces
{
    [ServiceContract]
    public interface IDocumentQueueManager
    {
        /// <summary>
        /// Provides preview service with the next document that need to be proccessed
        /// </summary>
        /// <returns>Document entity that need to be proccessed. If there is no documents NULL returned</returns>
        [OperationContract]
        FileDocumentDataContract GetNextDocument( int processID );

        /// <summary>
        /// Reports the result for the document last handed to this process id.
        /// </summary>
        [OperationContract]
        void SetDocumentStatus( int processID, ProcessedFileDataContract status );
    }

    /// <summary>
    /// Produces the set of worker processes to run for the given processor count, CPU usage and
    /// server mode.
    /// </summary>
    public interface IProcessObjectProvider
    {
        List<ProcessObject> GetProcesses( int processorsCount, float cpuUsage, ImportServerMode serverMode );

		string ExecutableFileName { get; }
    }


	/// <summary>
	/// Supplies the pids whose work has timed out and receives notice once each one is terminated,
	/// along with its final status.
	/// </summary>
	public interface ITimeoutsProvider
	{
		List<int> GetProcessesToTerminate();
		void ProcessTerminated( object sender, int pid, ProcessedFileStatus status );
	}
}
