using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Diagnostics;
using RallaRen.Longitude;

namespace RallaRen.Library.DocumentPreviewManager
{
	public delegate void ProcessTerminatedHandler( object sender, ProcessEventArgs e );

	public class ProcessTerminator
	{
		/// <summary>
		/// Shared by all instances and the static helpers as the switch handed to every LogHelper
		/// call.
		/// </summary>
		private static readonly TraceSwitch m_Trace = new TraceSwitch( "ProcessTerminator", "Log messages from ProcessTerminator" );

		/// <summary>
		/// Appended to names in the constructor so they match the WMI Name column. KillTree strips
		/// it again, because Process.ProcessName has no extension.
		/// </summary>
		private const string ExeSuffix = ".exe";
		public const string Dw20ProcessName = "dw20";
		public const string WerFaultProcessName = "WerFault";
		public const string DefaultConverterProcessName = "PreviewGeneratorV5";
		public const string OCRTessnetx86 = "OCRTessnet2_32";
		public const string OCRTessnetx64 = "OCRTessnet2_64";

		private readonly string m_OwnerName;
		/// <summary>
		/// After the constructor, every entry ends in .exe.
		/// </summary>
		private readonly List<string> m_ProcessesNames;

		/// <summary>
		/// Raised in TerminateProcesses before each kill, with the PID and the .exe name; handlers
		/// run synchronously on the calling thread.
		/// </summary>
		public event ProcessTerminatedHandler ProcessTermination;

		public ProcessTerminator() : this( new List<string>() )
		{			
		}

		public ProcessTerminator( string processName ) : this( new List<string>( 1 ) { processName } )
		{
		}

		/// <summary>
		/// The default owner is the account of the current process, looked up by a WMI query at
		/// construction.
		/// </summary>
		public ProcessTerminator( IEnumerable<string> processesNames ) : this( processesNames, GetCurrentProcessOwner( String.Empty ) )
		{
		}

        /// <summary>
        /// Name without extension that KillConverters searches for and that KillProcessSafe lets
        /// through, so changing it changes both.
        /// </summary>
        public string ConverterProcessName { get; set; }

		public ProcessTerminator( IEnumerable<string> processesNames, string ownerName )
		{
			m_OwnerName = ownerName;
			m_ProcessesNames = new List<string>();

			ConverterProcessName = DefaultConverterProcessName;

			foreach( var processName in processesNames )
			{
				// Example: PreviewGeneratorV5 becomes PreviewGeneratorV5.exe, and a.exe stays as
				// it is. EndsWith here is case-sensitive, so A.EXE becomes A.EXE.exe.
				m_ProcessesNames.Add( processName.EndsWith( ExeSuffix ) ? processName : processName + ExeSuffix );
			}
		}

		public void TerminateProcesses()
		{
			foreach( var processName in m_ProcessesNames )
			{
				// A ProcessTerminationException passes through unchanged, and any other exception
				// is wrapped with the process name. Either one ends the loop, so later names are
				// not searched.
				try
				{
					// The name is escaped before it goes inside the double-quoted WQL literal.
					var query = string.Concat( "Select * from Win32_Process Where Name = \"", EscapeWqlString( processName ), "\"" );
					var moSearcher = new ManagementObjectSearcher( query );
					
					foreach( ManagementObject managementObject in moSearcher.Get() )
					{
						var ownerParts = new[] { String.Empty, String.Empty };
						if( Convert.ToInt32( managementObject.InvokeMethod( "GetOwner", ownerParts ) ) == 0 && 
							( ownerParts[ 1 ] + @"\" + ownerParts[ 0 ] ).Equals( m_OwnerName, StringComparison.InvariantCultureIgnoreCase ) )
						{
							// Handlers run before the kill, so the process may still be alive
							// while they run.
							OnProcessTermination( new ProcessEventArgs( Convert.ToInt32( managementObject[ "ProcessId" ] ), processName ) );
							// With no name filter, every descendant that passes the name guard is
							// killed, then the process itself.
							KillTree( Convert.ToInt32( managementObject[ "ProcessId" ] ) );
						}
					}
				}
				catch( ProcessTerminationException ) { throw; }
				catch( Exception e )
				{
					throw new ProcessTerminationException( string.Format( "Error while getting information about process '{0}'", processName ), e );
				}
			}
		}

		/// <summary>
		/// Kills one process by PID through the name guard. GetProcessById throws ArgumentException
		/// when no such process is running; that is logged as already ended and not rethrown. Other
		/// failures are logged and rethrown as ProcessTerminationException carrying the PID.
		/// </summary>
		public void KillProcess( int pid )
		{
			try
			{
                var process = System.Diagnostics.Process.GetProcessById(pid);
				if( !process.HasExited )
				{
					LogHelper.WriteVerbose( String.Format("Trying to kill process {0} with PID {1}", process.ProcessName, process.Id), m_Trace );
					KillProcessSafe( process );
					LogHelper.WriteVerbose( String.Format( "Process with PID {0} was killed", pid ), m_Trace );
				}
			}
			catch( ArgumentException )
			{
				LogHelper.WriteVerbose( String.Format( "Process with PID {0} has been already terminated", pid ), m_Trace );
			}
			catch( Exception e )
			{
                LogHelper.WriteError(String.Format("Error while termination process with pid {0}", pid), e.Message, m_Trace);
				throw new ProcessTerminationException( String.Format( "Error while termination process with pid {0}", pid ), e, pid );
			}
		}

		private static string GetCurrentProcessOwner( string processName )
		{
			var currentProcessId = Process.GetCurrentProcess().Id;

			var moSearcher = new ManagementObjectSearcher( "Select * From Win32_Process Where ProcessID = " + currentProcessId + 
				( string.IsNullOrEmpty( processName ) ? String.Empty : " And Name='" + EscapeWqlString( processName ) + "'" ) );

			foreach( ManagementObject managementObject in moSearcher.Get( ) )
			{
				var ownerParts = new[] { String.Empty, String.Empty };
				if( Convert.ToInt32( managementObject.InvokeMethod( "GetOwner", ownerParts ) ) == 0 )
				{
					return ownerParts[ 1 ] + @"\" + ownerParts[ 0 ];
				}
			}

			return String.Empty;
		}

		private static string EscapeWqlString( string value )
		{
			// Backslashes are doubled first, so the backslashes added before quotes are not
			// doubled again. Example: a'b becomes a\'b, and C:\x becomes C:\\x.
			return value.Replace( @"\", @"\\" ).Replace( "\"", "\\\"" ).Replace( "'", "\\'" );
		}

		/// <summary>
		/// Kills the parent of the given process before the process itself. If the process is
		/// already gone, the query finds nothing and only the direct KillProcess call runs, which
		/// logs it as already ended.
		/// </summary>
		private void KillProcessWithParent( int processId )
		{			
			var moSearcher = new ManagementObjectSearcher( string.Format( "Select * From Win32_Process Where ProcessID = {0}", processId ) );

			foreach( ManagementObject managementObject in moSearcher.Get( ) )
			{
					KillProcess( Convert.ToInt32( managementObject[ "ParentProcessId" ] ) );
			}
			KillProcess( processId );
		}

		private void OnProcessTermination( ProcessEventArgs eventArgs )
		{
			// Skips raising when no handler is attached.
			if( ProcessTermination != null )
			{
				ProcessTermination( this, eventArgs );
			}
		}

		/// <summary>
		/// dw20 processes are ended together with their parents and WerFault processes alone; both
		/// still go through the name guard in KillProcessSafe.
		/// </summary>
		public void KillFaultMessages()
		{
			Process.GetProcessesByName( Dw20ProcessName ).ToList().ForEach( p => KillProcessWithParent( p.Id ) );
			Process.GetProcessesByName( WerFaultProcessName ).ToList().ForEach( KillProcessSafe );
		}

		public void KillTree(int processToKillId)
		{
			// An empty name makes every descendant a kill candidate.
			KillTree( processToKillId, String.Empty );
		}

		public void KillConverters()
		{
			// Matches on ProcessName, which has no extension, so ConverterProcessName must be set
			// without .exe.
			Process.GetProcessesByName( ConverterProcessName ).ToList().ForEach( KillProcessSafe );
		}

		public void KillTree( int processToKillId, string processName)
		{
			// Example: OCRTessnet2_32.exe is cut to OCRTessnet2_32 so it can be compared with
			// Process.ProcessName.
			var processNameWithoutExe = !String.IsNullOrEmpty( processName ) && processName.EndsWith( ExeSuffix ) ? 
				processName.Substring( 0, processName.Length - ExeSuffix.Length ) : 
				processName;

			KillAllProcessesSpawnedBy( processToKillId, processNameWithoutExe );

			// The root is killed after its descendants. If it has already exited, GetProcessById
			// throws ArgumentException, which is logged as a warning.
			try
			{
				KillProcessSafe( Process.GetProcessById( processToKillId ) );
			}
			catch( ArgumentException e )
			{
				LogHelper.WriteWarning(String.Format("Exception: {0}", e.Message), m_Trace);
			}
		}

		/// <summary>
		/// Depth-first, so each child's subtree is handled before the child itself. The name filter
		/// applies only to the kill and not to the recursion, so descendants of non-matching
		/// processes are still searched.
		/// </summary>
		private void KillAllProcessesSpawnedBy( int parentProcessId, string processName = "" )
		{
			LogHelper.WriteVerbose("Finding processes spawned by process with Id [" + parentProcessId + "]", m_Trace );
			var mos = new ManagementObjectSearcher( "SELECT * FROM Win32_Process WHERE ParentProcessId=" + parentProcessId );
			var moCollection = mos.Get();

			if( moCollection.Count > 0 )
			{
				LogHelper.WriteVerbose( "Killing [" + moCollection.Count + "] processes spawned by process with Id [" + parentProcessId + "]", m_Trace );
				foreach (ManagementObject mo in moCollection)
				{
					var childProcessId = Convert.ToInt32( mo[ "ProcessId" ] );

					// Skipping the current PID, together with its subtree, keeps the caller from
					// killing itself when it is a descendant of the target.
					if( childProcessId == Process.GetCurrentProcess().Id )
					{
						continue;
					}

					KillAllProcessesSpawnedBy( childProcessId, processName );

					Process childProcess;
					try
					{
						// A child may exit between the WMI query and this lookup; such a child is
						// skipped.
						childProcess = Process.GetProcessById( childProcessId );
					}
					catch( ArgumentException e )
					{
						LogHelper.WriteVerbose( String.Format( "Child process with Id [{0}] has already exited: {1}", childProcessId, e.Message ), m_Trace );
						continue;
					}
					// Ordinal, case-sensitive comparison: with the name OCRTessnet2_32, a child
					// named ocrtessnet2_32 is not killed.
					if( string.IsNullOrWhiteSpace( processName ) || 
						( !string.IsNullOrWhiteSpace( processName ) && childProcess.ProcessName.Equals( processName ) ) )
					{
						LogHelper.WriteVerbose( "Killing child process [" + childProcess.ProcessName + "] with Id [" + childProcessId + "]", m_Trace );
						KillProcessSafe( childProcess );
					}
				}
			}
		}

		/// <summary>
		/// Kills only processes named ConverterProcessName or one of the two OCR names; for any
		/// other name it logs a full process dump and leaves the process running. Exceptions raised
		/// in the try are logged as warnings and not rethrown.
		/// </summary>
		private void KillProcessSafe( Process process )
		{
			try
			{
				if (process.ProcessName != ConverterProcessName && process.ProcessName != OCRTessnetx86 && process.ProcessName != OCRTessnetx64)
				{
					LogHelper.WriteErrorImmediate("Try to kill invalid process (name = " + process.ProcessName + ") eliminated. Skipping kill command", m_Trace);
					LogHelper.WriteErrorImmediate(GetProcessesDump(), m_Trace);

					return;
				}

				if (!process.HasExited)
				{
					process.Kill();
				}
			}

			catch( Exception e )
			{
				LogHelper.WriteWarning( "Exception occured while tried to kill process (name = " + process.ProcessName + "). Exception details: " + e, m_Trace );
			}
		}

		private static string GetProcessesDump()
		{
			// Lists the name, PID and parent PID of every process, one per line, for the log
			// written when the guard refuses a kill.
			var sb = new StringBuilder( "****** Processes dump *******" );
			var mos = new ManagementObjectSearcher( string.Format( "Select * From Win32_Process" ) );
			var moCollection = mos.Get();
			using( var enumerator = moCollection.GetEnumerator() )
			{
				while( enumerator.MoveNext() )
				{
					 sb.AppendLine( string.Format( "Process name='{0}', id='{1}', parentId='{2}'", 
						 							  enumerator.Current[ "Name" ], 
													  enumerator.Current[ "ProcessId" ],
													  enumerator.Current[ "ParentProcessId" ] ) );
				}
			}

			moCollection.Dispose();
			mos.Dispose();

			return sb.ToString();
		}

		/// <summary>
		/// Throws ArgumentException when WMI finds no process with that PID; GetChildProcessIds
		/// catches this for processes that exit during its scan. With several matches it logs a
		/// warning and reads the first.
		/// </summary>
		public static int GetParentProcessId( int processId )
		{
			var moSearcher = new ManagementObjectSearcher( string.Format( "Select * From Win32_Process Where ProcessID = {0}", processId ) );
			var moCollection = moSearcher.Get();

			if (moCollection.Count > 1 )
			{
				LogHelper.WriteWarning( String.Format( "Found more than one process for the PID = {0} but only first will returned.", processId ), m_Trace );
			}
			else if( moCollection.Count == 0 )
			{
				throw new ArgumentException( string.Format( "Trying to find parent: process with id={0} was not found!", processId ), "processId" );
			}

			int parentProcessId;
			using( var enumerator = moCollection.GetEnumerator() )
			{
				enumerator.MoveNext();
				parentProcessId = Convert.ToInt32( enumerator.Current[ "ParentProcessId" ] );
			}
			moCollection.Dispose();
			moSearcher.Dispose();

			return parentProcessId;
		}

		/// <summary>
		/// Finds descendants by comparing each process's parent PID with the wanted one, optionally
		/// only among processes named processName, given without extension. With a name, a matching
		/// grandchild under a child with a different name is not found. When deep is above 12, it
		/// returns an empty array. Example: parent 100 with child 200 and grandchild 300 gives
		/// [200, 300].
		/// </summary>
		public static int[] GetChildProcessIds( int parentProcessId, string processName, List<int> alreadyEnumerated, int deep )
		{
			var processIds = new List<int>();
			
			var processes = string.IsNullOrEmpty( processName ) ? 
				Process.GetProcesses() : 
				Process.GetProcessesByName( processName );

			LogHelper.WriteVerbose( string.Format( "Collecting child processes recursively. Deepness = {0}", deep ), m_Trace );
			
			if( deep > 12 )
			{
				LogHelper.WriteVerbose( string.Format( "Warning: deepness is too big, Returning." ), m_Trace );
				return processIds.ToArray();
			}

			foreach( var process in processes )
			{
				var id = process.Id;
				try
				{
					// GetParentProcessId runs one WMI query per scanned process, so each level
					// costs a query for every running process, or for every process with that
					// name.
					if( parentProcessId == GetParentProcessId( id ) && !alreadyEnumerated.Contains( id ) )
					{
						processIds.Add( id );
						// Records the new ID before recursing, so deeper levels and later siblings
						// skip it and each PID is returned at most once.
						alreadyEnumerated.AddRange( processIds );
						processIds.AddRange( GetChildProcessIds( id, processName, alreadyEnumerated, deep + 1 ) );
					}
				}
				catch( ArgumentException ex )
				{
					LogHelper.WriteVerbose( string.Format( "Exception during process terminating: {0}", ex.Message ), m_Trace );
				}
				finally
				{
					// Each Process object from the scan is disposed, whether or not it matched.
					process.Dispose( );
				}
			}

			return processIds.ToArray();
		}
	}
}
