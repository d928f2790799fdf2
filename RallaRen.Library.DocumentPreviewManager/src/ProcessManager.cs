/*
 * Keeps a fixed pool of converter processes running and within limits. The process object provider
 * builds the pool once, as a list of slots. StartWatching arms a one-shot timer whose callback
 * clears slots whose process exited, terminates processes over the memory limit or named by the
 * timeouts provider, then starts new processes in every empty slot and re-arms itself. The
 * callback, ChildProcesses and TerminateProcess(ProcessObject) share one lock, so slot state does
 * not change under a pass. StopWatching discards the timer, waits a few seconds and kills any
 * converters still left.
 */
using RallaRen.Library.DocumentPreviewManager.Interfaces;
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Import;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Timer = System.Timers.Timer;

namespace RallaRen.Library.DocumentPreviewManager
{
    /// <summary>
    /// Handles all logics about processes creation and termination
    /// </summary>
	public class ProcessManager : IProcessManager
	{
        /// <summary>
        /// Passed to every LogHelper call in this class.
        /// </summary>
        private readonly TraceSwitch m_ConverterTrace = new TraceSwitch("Process manager", "Log messages from Process Manager");
        /// <summary>
        /// Guards the slots in Processes. The C# lock is reentrant, so the timer callback can call
        /// TerminateProcess(ProcessObject), which takes the same lock, without deadlocking.
        /// </summary>
        private readonly object m_ProcessCollectionSyncRoot = new object();
        private readonly ITimeoutsProvider m_TimeoutsProvider;
        private readonly ProcessTerminator m_ProcessTerminator;
        /// <summary>
        /// True only while StopWatching runs. It stops TryRecreateProcesses from starting anything
        /// and tells the callback not to rebuild a discarded timer.
        /// </summary>
        private bool m_IsStopping;
        /// <summary>
        /// Fires once per start because AutoReset is false. The callback restarts it when a pass
        /// ends, so passes never overlap. It is null after StopWatching.
        /// </summary>
        private Timer m_CheckTimeoutTimer;
        /// <summary>
        /// One second in milliseconds, but the full constructor always replaces it with the refresh
        /// rate.
        /// </summary>
        private readonly double m_TimerPeriod = 1 * 1000.0;



        /// <summary>
        /// One ProcessObject per slot, and the list size is fixed at construction. A slot whose
        /// ProcessInstance is null is empty and gets filled on the next pass.
        /// </summary>
        private List<ProcessObject> Processes { get; set; }

        public delegate void ProcessCreatedHandler(object sender, ProcessEventArgs e);

        public event ProcessCreatedHandler ProcessCreated;
		public event ProcessTerminatedHandler ProcessTerminated;

        /// <summary>
        /// Subscribers hear of every status except ExportFinish, but the timeouts provider is told
        /// of every termination. Both the callback's exited-process step and the Exited handler
        /// attached in TerminateProcess(ProcessObject) call it.
        /// </summary>
        private void OnProcessTerminated(int pid, ProcessedFileStatus status)
        {
            if ((ProcessTerminated != null) && 
                // Documents that finished export are handled by time out instead.
                (status != ProcessedFileStatus.ExportFinish)) 
            { 
                ProcessTerminated(this, new ProcessEventArgs(pid));    
            }   
            m_TimeoutsProvider.ProcessTerminated(this, pid, status);
            
        }

        /// <summary>
        /// Starts equal to the pool size and drops by one on each StopCreating call. Each pass
        /// compares it with the number of occupied slots.
        /// </summary>
        public int TargetNumberOfProcesses { get; private set; }

        public string Executable { get; private set; }

        /// <summary>
        /// Any negative value turns the memory check in CheckMemory off, as with the -1 passed by
        /// the shortest constructor.
        /// </summary>
        public long MemoryUsageLimitBytes { get; private set; }

        #region constructors
		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="cpuUsage">Limits overall cpu usage by conversion processes.</param>
		/// <param name="refreshRate">Interval between processes watching.</param>
        /// <param name="timeoutsProvider">Proivider for document timeouts </param>
        /// <param name="processObjectProvider">Provider for process objects.</param>
        /// <param name="serverMode">Mode of preview generator server (in-house or remote machines).</param>
		public ProcessManager(float cpuUsage, TimeSpan refreshRate, ITimeoutsProvider timeoutsProvider, IProcessObjectProvider processObjectProvider, ImportServerMode serverMode)
            : this(
                cpuUsage, 
                refreshRate, 
                -1, 
                timeoutsProvider, 
                processObjectProvider,
                serverMode)
		{
            
		}

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="cpuUsage">Limits overall cpu usage by conversion processes.</param>
        /// <param name="refreshRate">Interval between processes watching.</param>
        /// <param name="memoryUsageLimitBytes">Limits maximal amount of memory, that can be used by each conversion process.</param>
        /// <param name="timeoutsProvider">Proivider for document timeouts </param>
        /// <param name="processObjectProvider">Provider for process objects.</param>
        /// <param name="serverMode">Mode of preview generator server (in-house or remote machines).</param>
        public ProcessManager(float cpuUsage, TimeSpan refreshRate, long memoryUsageLimitBytes, ITimeoutsProvider timeoutsProvider, IProcessObjectProvider processObjectProvider,
            ImportServerMode serverMode)
            : this(
                cpuUsage,
                Environment.ProcessorCount,
                refreshRate,
                memoryUsageLimitBytes,
                timeoutsProvider,
                processObjectProvider,
                serverMode
                )
        {
        }

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="cpuUsage">Limits overall cpu usage by conversion processes.</param>
		/// <param name="memoryUsageLimitBytes">
		/// Limits maximal amount of memory, that can be used by each conversion process.
		/// -1 = no limit.
		/// </param>
        /// <param name="processorsCount">Amount of processors used by conversion processes.</param>
		/// <param name="refreshRate">Interval between processes watching.</param>
        /// <param name="timeoutsProvider">Proivider for document timeouts </param>
        /// <param name="processObjectProvider">Provider for process objects.</param>
        /// <param name="serverMode">Mode of preview generator server (in-house or remote machines).</param>
		public ProcessManager(
            float cpuUsage, 
            int processorsCount,
            TimeSpan refreshRate, 
            long memoryUsageLimitBytes,
            ITimeoutsProvider timeoutsProvider,
            IProcessObjectProvider processObjectProvider,
            ImportServerMode serverMode)
		{
            // The provider picks the slot count and the priority of each slot from the processor
            // count, the cpu usage and the server mode. The size of the returned list becomes the
            // pool size.
            Processes = processObjectProvider.GetProcesses(processorsCount, cpuUsage, serverMode);

            LogHelper.WriteInfo(
                String.Format(
                    "Target processes number: {0} ({1} processes are normal priority, {2} processes are below normal priority)",
                    Processes.Count,
                    Processes.Count(p => p.Priority == ProcessPriorityClass.Normal),
                    Processes.Count(p => p.Priority == ProcessPriorityClass.BelowNormal)
                ),
                m_ConverterTrace
            );
			
            TargetNumberOfProcesses = Processes.Count;
            // For example, a refresh rate of 500 ms makes each pass start 500 ms after the
            // previous one ends, because the timer is re-armed only after a pass completes.
            m_TimerPeriod = refreshRate.TotalMilliseconds;
			MemoryUsageLimitBytes = memoryUsageLimitBytes;
            m_TimeoutsProvider = timeoutsProvider;
            m_ProcessTerminator = new ProcessTerminator(new string[0], Environment.UserDomainName + @"\" + Environment.UserName) // the owner as WMI names it; WMI (System.Management) is not on Mono
            {
                ConverterProcessName = processObjectProvider.ExecutableFileName,
            };
            // Runs before any slot is started, so no converter this instance owns can be among
            // those killed here.
            m_ProcessTerminator.KillConverters();

            LogHelper.WriteVerbose(String.Format("Memory limit is {0}", MemoryUsageLimitBytes), m_ConverterTrace);
        }
		#endregion

        /// <summary>
        /// Collection of converter processes.
        /// </summary>
		public ReadOnlyCollection<Process> ChildProcesses
		{
            // Logs the occupied and marked slots, then returns a snapshot taken under the lock.
            get
            {
                lock (m_ProcessCollectionSyncRoot)
                {
                    LogHelper.WriteVerbose
                    (
                        string.Format
                        (
                            "ChildProcesses found {0} not null processes. ({1}) ",
                            Processes.Count(p => p.ProcessInstance != null),
                            string.Join(",", Processes.Where(p => p.ProcessInstance != null).Select(p => p.ProcessInstance.Id))
                        ),
                        m_ConverterTrace
                    );

                    LogHelper.WriteVerbose
                    (
                        string.Format
                        (
                            "ChildProcesses found {0} Marked for termination processes. ({1}) ",
                            Processes.Count(p => p.MarkedForTermination),
                            string.Join(",", Processes.Where(p => p.MarkedForTermination).Select(p => p.ProcessInstance?.Id))
                        ),
                        m_ConverterTrace
                    );

                    // Leaves out empty slots and slots marked for termination. The list is built
                    // fresh, so later slot changes do not alter the returned collection.
                    return new ReadOnlyCollection<Process
                    >(Processes.Where(p => p.ProcessInstance != null && !p.MarkedForTermination).Select(p => p.ProcessInstance).ToList());
                }
            }
			
		}

		public bool IsRunning
		{
			get
			{
				// True when at least one slot holds a process that has not exited. It reads the
				// slots without taking the lock.
				return Processes.Count(p => p.ProcessInstance != null && !p.ProcessInstance.HasExited) > 0;
			}
		}

        /// <summary>
        /// Creates conversion processes, that are not currently running.
        /// </summary>
		private void TryRecreateProcesses()
		{
			// While StopWatching runs, no new process is started, so shutdown does not race
			// against refills.
			if (m_IsStopping)
			{
				return;
			}

			// Only empty slots are visited. This runs inside the callback's lock.
			foreach (ProcessObject process in Processes.Where(p => p.ProcessInstance == null))
			{
				try
				{
					// Process.Start can return null when no new process was started. The slot then
					// stays empty and is tried again on the next pass.
					process.ProcessInstance = Process.Start(process.GetStartInfo());

				    if (process.ProcessInstance != null)
				    {
				        process.ProcessInstance.PriorityClass = process.Priority;
				        // Needed for the Exited event to fire, which
				        // TerminateProcess(ProcessObject) relies on to report a kill.
				        process.ProcessInstance.EnableRaisingEvents = true;

				        LogHelper.WriteVerbose(
				            string.Format(
				                "PrevewGeneratorProcess started with next arguments: {0}",
				                process.GetStartInfo().Arguments),
				            m_ConverterTrace);

				    }
				}
				catch (FileNotFoundException)
				{
				    LogHelper.WriteError(string.Format("File '{0}' not found.", process.Executable), m_ConverterTrace);
					// The exception leaves the loop, so any later empty slots are skipped for this
					// pass. The callback's catch-all logs it, and the timer is re-armed so the
					// start is retried.
					throw;
				}

				if (process.ProcessInstance != null)
				{
				    LogHelper.WriteVerbose(
				        string.Format(
				            "Converter process created. ID = {0}",
				            process.ProcessInstance.Id),
				        m_ConverterTrace);

                    if (ProcessCreated != null)
                    {
                        // Reports the new pid after the priority and event settings are applied.
                        ProcessCreated(this, new ProcessEventArgs(process.ProcessInstance.Id));
                    }
				}
			}
		}

        /// <summary>
        /// Terminates specified conversion process.
        /// </summary>
        /// <param name="pid">Proccess Id.</param>
        /// <param name="reason">Proccess termination reason. </param>
        public bool TerminateProcess(int pid, ProcessedFileStatus reason)
        {
            // The slot is looked up without the lock. A pid not held by any slot gives false.
            var processObj = Processes.FirstOrDefault(p => p.ProcessInstance != null && p.ProcessInstance.Id == pid);

            return processObj != null && TerminateProcess(processObj, reason);
        }

        public void ClearMarkForTermination(int pid)
        {
            // Does nothing when no slot holds the pid.
            var processObj = Processes.FirstOrDefault(p => p.ProcessInstance != null && p.ProcessInstance.Id == pid);
            if (processObj != null)
            {
                processObj.MarkedForTermination = false;
            }
        }

        /// <summary>
        /// Terminates given conversion process.
        /// </summary>
        /// <param name="processObj">Process to be terminated.</param>
        /// <param name="reason">Process termination reason.</param>
        public bool TerminateProcess(ProcessObject processObj, ProcessedFileStatus reason)
        {
            int pid;
            lock (m_ProcessCollectionSyncRoot)
            {
                Process process = processObj.ProcessInstance;
                if (process != null)
                {
                    pid = process.Id;

                    // The handler is attached before the kill so that the kill is reported with
                    // the given reason. Because the slot is cleared just after, the callback's
                    // exited-process step never sees this process, so it is not reported a second
                    // time as ProcessFreed.
                    process.Exited += (sender, e) => OnProcessTerminated(pid, reason);
                    m_ProcessTerminator.KillTree(pid, string.Empty);
                    // Empties the slot so the next TryRecreateProcesses starts a replacement. The
                    // setter already clears the mark when given null.
                    processObj.ProcessInstance = null;
                    processObj.MarkedForTermination = false;

                    LogHelper.WriteVerbose(string.Format("Converter process terminated. ID = {0}", pid), m_ConverterTrace);
                    return true;
                }
            }

            // The slot was already empty, so nothing was killed or reported.
            return false;
        }

        
		#region process checker
		/// <summary>
		/// Starts process checker.
		/// </summary>
		public void StartWatching()
		{
			// The first call creates and wires the timer, and later calls only restart it.
			if (m_CheckTimeoutTimer == null)
			{
				m_CheckTimeoutTimer = new Timer(m_TimerPeriod)
				{
					AutoReset = false
				};

				m_CheckTimeoutTimer.Elapsed += CheckProcessesCallback;

				m_CheckTimeoutTimer.Start();
			}
			else
			{
				m_CheckTimeoutTimer.Start();
			}
		}

        /// <summary>
        /// The steps run in a fixed order: clear exited processes, enforce the memory limit,
        /// enforce timeouts, then refill. Slots emptied by the early steps are skipped by the later
        /// ones and refilled in the same pass.
        /// </summary>
        private void CheckProcessesCallback(Object sender, System.Timers.ElapsedEventArgs args)
        {

            lock (m_ProcessCollectionSyncRoot)
            {
                try
                {
                    // Runs at the start of every pass, before any slot is checked.
                    m_ProcessTerminator.KillFaultMessages();

                    // Recreate processes of PreviewGenerator that exited by some reason
                    int ctr = 0;
                    // The slot is cleared before the event is raised, so the memory and timeout
                    // steps below skip it. Its last pid is reported as ProcessFreed.
                    Processes
                        .Where(p => p.ProcessInstance != null && p.ProcessInstance.HasExited).ToList()
                        .ForEach(process =>
                        {
                            int prevProcessId = process.ProcessInstance.Id;
                            process.ProcessInstance = null;
                            process.MarkedForTermination = false;

                            LogHelper.WriteVerbose(
                                $"PM: Trying to mark process with Id = {prevProcessId} as closed. Process exited but not null.",
                                m_ConverterTrace);

                            OnProcessTerminated(prevProcessId, ProcessedFileStatus.ProcessFreed);
                            ctr++;
                        });

                    if (ctr > 0)
                    {
                        LogHelper.WriteVerbose($"PM: {ctr} exited processes were disposed.", m_ConverterTrace);
                    }

                    //   Processes should be closed, if they exceed a memory limit.     
                    ctr = 0;
                    List<ProcessObject> memoryLimitProcesses =
                          Processes
                              .Where(p => p.ProcessInstance != null && !CheckMemory(p.ProcessInstance)).ToList();
                    // Every slot over the limit is marked before any is killed, so ChildProcesses
                    // stops offering them right away.
                    memoryLimitProcesses.ForEach(process => { process.MarkedForTermination = true; });
                    memoryLimitProcesses
                        .ForEach(process =>
                        {
                            LogHelper.WriteVerbose(
                                $"PM: Trying to kill process with Id = {process.ProcessInstance.Id} because of high memory consumption.",
                                m_ConverterTrace);

                            TerminateProcess(process, ProcessedFileStatus.MemoryLimitExceeded);

                            ctr++;

                        });


                    if (ctr > 0)
                    {
                        LogHelper.WriteVerbose(
                            $"PM: {ctr} processes exceeded memory limit and were closed.",
                            m_ConverterTrace);
                    }

                    //   Processes should be closed, if timeout occured during documents conversion.
                    var totalTime = Stopwatch.StartNew();
                    ctr = 0;
                    // The provider may name pids that belong to no slot. Those are only logged and
                    // otherwise ignored.
                    List<int> timeoutProcesses = m_TimeoutsProvider.GetProcessesToTerminate();
                    if (timeoutProcesses.Count > 0)
                    {
                        LogHelper.WriteVerbose(
                            $"PM: {timeoutProcesses.Count} processes will be closed by timeout.",
                            m_ConverterTrace);
                        // Logged when none of the listed pids is held by a slot.
                        if (Processes.Count(p => p.ProcessInstance != null && timeoutProcesses.Contains(p.ProcessInstance.Id)) == 0)
                        {
                            LogHelper.WriteVerbose(
                                $"PM: {String.Join(",", timeoutProcesses)} processes returned by timeout but they are not in Processes!",
                                m_ConverterTrace);
                        }
                    }

                    List<ProcessObject> timeoutLimitedProcesses =
                        Processes
                            .Where(p => p.ProcessInstance != null && timeoutProcesses.Contains(p.ProcessInstance.Id)).ToList();

                    // Same mark-then-kill order as in the memory step.
                    timeoutLimitedProcesses.ForEach(process => process.MarkedForTermination = true);
                    timeoutLimitedProcesses
                        .ForEach(process =>
                        {

                            LogHelper.WriteVerbose(
                                $"PM: Trying to to kill process with Id = {process.ProcessInstance.Id} by timeout.",
                                m_ConverterTrace);
                            TerminateProcess(process, ProcessedFileStatus.ProcessTimedOut);

                            ctr++;
                        });

                    totalTime.Stop();
                    if (ctr > 0)
                    {
                        LogHelper.WriteVerbose(
                            $"PM: {ctr} processes were closed by timeout in {totalTime.ElapsedMilliseconds} ms",
                            m_ConverterTrace);
                            
                    }

                    //  At the end do verification and recreation of Processes
                    if (TargetNumberOfProcesses !=
                        Processes.Count(p => p.ProcessInstance != null))
                    {
                        // Logged only when the occupied count differs from the target. Argument
                        // {4} is the number of marked slots and {1} the number of processes that
                        // have exited but still occupy a slot.
                        LogHelper.WriteVerbose(
                            String
                                .Format(
                                    "PM: Processes rechecked. Found {0} nulls, {4} MarkedForTermination , {1}. Required amount: {2}. CurrentAmount: {3}",
                                    Processes.Count(p => p.ProcessInstance == null),
                                    Processes.Count(p => p.ProcessInstance != null && p.ProcessInstance.HasExited),
                                    TargetNumberOfProcesses,
                                    Processes.Count(p => p.ProcessInstance != null),
                                    Processes.Count(p => p.MarkedForTermination)),
                            m_ConverterTrace);
                    }

                    // Runs last, so slots emptied earlier in this pass are refilled before the
                    // timer is re-armed.
                    TryRecreateProcesses();
                }
                catch (Exception e)
                {
                    // Any failure is logged and swallowed, so the timer below is still re-armed.
                    LogHelper.WriteError(
                        string.Format(
                            "Error occured: {0}\n{1}",
                            e.Message, e),
                        m_ConverterTrace);
                }
            }

			// Re-arms outside the lock, so the next pass starts one period after this one ends.
			if (m_CheckTimeoutTimer != null)
			{
				m_CheckTimeoutTimer.Start();
			}
			else
			{
				// When the timer was discarded but no stop is in progress, a new timer is built.
				if (!m_IsStopping)
				{
					LogHelper.WriteVerbose("Processes check timer restored.", m_ConverterTrace);

					StartWatching();
				}
				else
				{
					LogHelper.WriteVerbose("Processes check failed. Worker was stopped.", m_ConverterTrace);
				}
			}
		}

        /// <summary>
        /// Determines, if process exceeds a memory usage limit
        /// </summary>
        /// <param name="process">Process to be checked.</param>
		private bool CheckMemory(Process process)
		{
			// For example, a limit of -1 means every process passes.
			if (MemoryUsageLimitBytes < 0)
			{
				return true;
			}
			try
			{
				// An exited process counts as within the limit, and the exited-process step deals
				// with it on a later pass.
				if (process.HasExited)
				{
					return true;
				}

				// Process caches its memory figures, so Refresh is needed to read current usage.
				process.Refresh();
				if (process.PrivateMemorySize64 > MemoryUsageLimitBytes)
				{
				    LogHelper.WriteVerbose(
				        string.Format(
				            "Process with pid {0} takes {1} bytes of memory when the limit is {2}",
				            process.Id, 
                            process.PrivateMemorySize64, 
                            MemoryUsageLimitBytes),
				        m_ConverterTrace);
				}

				// Usage equal to the limit passes. For example, with a limit of 1000 bytes, 1000
				// passes and 1001 fails.
				return process.PrivateMemorySize64 <= MemoryUsageLimitBytes;
			}
			catch(Exception e)
			{
                LogHelper.WriteVerbose("Process memory check failed. Exception details:" + e, m_ConverterTrace);
			}

			// When the memory cannot be read, the process is treated as within the limit, so a
			// failed read never triggers a kill.
			return true;
		}

        public void StopCreating()
        {
            // Each call lowers the target by one, with no lower bound.
            TargetNumberOfProcesses--;
        }

		public void StopWatching()
		{
            LogHelper.WriteVerbose("Stop watching request has been recieved.", m_ConverterTrace);
			// Set first, so a pass already running starts no new processes.
			m_IsStopping = true;

			if (m_CheckTimeoutTimer != null)
			{
				m_CheckTimeoutTimer.Stop();
				m_CheckTimeoutTimer.Close();
				m_CheckTimeoutTimer.Dispose();
				// Nulling the field lets the callback see that the timer was discarded.
				m_CheckTimeoutTimer = null;
			}

			int processesLeft = Processes.Count(p => p.ProcessInstance != null && !p.ProcessInstance.HasExited);
            LogHelper.WriteVerbose(
                String.Format(
                    "Processes check timer stopped. Need to terminate {0} processes. Waiting for normal termination", 
                    processesLeft), 
                m_ConverterTrace);

            var normalTerminationTimer = new Stopwatch();
            normalTerminationTimer.Start();

            // Recounts live processes for the full three seconds, whatever the count. The last
            // count decides whether converters are killed.
            while (normalTerminationTimer.Elapsed.TotalSeconds < 3)
            {
                processesLeft = Processes.Count(p => p.ProcessInstance != null && !p.ProcessInstance.HasExited);
            }

            normalTerminationTimer.Stop();

            if (processesLeft > 0)
            {
                LogHelper.WriteVerbose(
                    String.Format("Still need to terminate {0} processes. Killing processes..", processesLeft), m_ConverterTrace);
                // Kills the remaining converters through the terminator built in the constructor.
                m_ProcessTerminator.KillConverters();
            }

		    LogHelper.WriteVerbose("Conversion processes were terminated.", m_ConverterTrace);
			m_ProcessTerminator.KillFaultMessages();
            LogHelper.WriteVerbose("Fault messages processes were terminated.", m_ConverterTrace);

			// Cleared so that a later StartWatching can refill slots again.
			m_IsStopping = false;

			GC.Collect();
		}
		#endregion
	}

    /// <summary>
    /// Represents a process used for preview generation.
    /// </summary>
	public class ProcessObject
	{
        /// <summary>
        /// The running process for this slot, or null when the slot is empty.
        /// </summary>
        private Process _processInstance;

        public ProcessPriorityClass Priority { get; set; }

        public Process ProcessInstance
        {
            get
            {
                return _processInstance;
            }
            set
            {
                _processInstance = value;
                // Emptying a slot always clears its mark, so an empty slot is never left marked
                // for termination.
                if (_processInstance == null)
                {
                    MarkedForTermination = false;
                }
            }
        }

        public string Executable { get; private set; }

        public string Arguments { get; private set; }

        /// <summary>
        /// Set by the memory and timeout steps just before a kill, and cleared by
        /// ClearMarkForTermination or when the slot empties. ChildProcesses hides marked slots.
        /// </summary>
        public bool MarkedForTermination { get; set; }

        /// <summary>
        /// Starts the executable with no arguments.
        /// </summary>
        public ProcessObject(ProcessPriorityClass priority, string executable)
            : this(priority, executable, String.Empty)
        {

        }
		public ProcessObject(ProcessPriorityClass priority, string executable, string arguments)
		{
			Priority = priority;
			Executable = executable;
			Arguments = arguments;
			// Every slot starts empty, so the first watch pass starts all of them.
			ProcessInstance = null;
            MarkedForTermination = false;
		}
			
	    /// <summary>
	    /// For example, "converter" becomes "converter.exe", while "converter.sh" is used
	    /// unchanged.
	    /// </summary>
	    public ProcessStartInfo GetStartInfo()
	    {
			// A new start info is made on every call, so each start reuses the same executable and
			// arguments.
			// Windows adds the .exe of a name without extension; Mono does not.
			return new ProcessStartInfo(Path.HasExtension(Executable) ? Executable : Executable + ".exe", Arguments);
		}
	}
}
