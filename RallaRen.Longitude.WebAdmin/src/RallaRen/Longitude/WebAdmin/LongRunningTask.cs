using System;
using System.Web;
using System.Threading;

namespace RallaRen.Longitude.WebAdmin
{
	/// <summary>
	/// Represents a manager, needed for execution of long-running operations (which are performed asynchronously)
	/// For managing the task allocates a new thread, and allows you to examine stat-s of the long-running operation:
	/// the result of the operation, task progress (current action), elapsed and remaining time.
	/// </summary>
	public class LongRunningTask
	{
		#region Static Fields

		/// <summary>
		/// A single instance shared by the whole application, so only one long-running task runs at
		/// a time across all users.
		/// </summary>
		private static  readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(LongRunningTask));
        private static LongRunningTask m_Instance = null;
		private static object m_TaskLock = new object();
        #endregion

		#region Private Members
        
		private bool m_IsRunning;
		private string m_OriginatorUrl;
		private bool m_LastErrorProcessed;
		private Exception m_LastError;

        /// <summary>
        /// Starts true, so the precondition passes before any task has ever run.
        /// </summary>
        private bool m_LastTaskSuccess = true;

		#endregion

		#region Construction

		/// <summary>
		/// Represents a private constructor for singleton.
		/// </summary>
		private LongRunningTask()
		{
		}

		#endregion

		#region Singleton part

		/// <summary>
		/// Represents a singleton.
		/// </summary>
		public static LongRunningTask Instance
		{
			get
			{
				// The lock makes first-time creation happen once even when requests arrive
				// concurrently.
				lock (m_TaskLock)
				{
					if (m_Instance == null)
					{
						m_Instance = new LongRunningTask();
					}
				}

                return m_Instance;
			}
		}
 
        #endregion

		#region Public Properties
		/// <summary>
		/// Gets a value indicating whether task is current runnimg or not.
		/// </summary>
		/// <value>Task state</value>
		public bool IsRunning
		{
			get { return m_IsRunning; }
		}

		/// <summary>
		/// Gets a message, indicating the current action that is being performed.
		/// Can be used to get the current progress status of the task.
		/// </summary>
		/// <value>Message, describing the current action</value>
		public string CurrentActionMessage
		{
			get; set;
		}

		public string ProgressMessage
		{
			get; set;
		}
		public string EstimatedTimeMessage
		{
			get; set;
		}

		/// <summary>
		/// Represents an URL, from whom the task was started.
		/// If the url is defined, user will be redirected to that url, when the task is over.
		/// </summary>
		/// <value>Url of a web page</value>
		public string OriginatorUrl
		{
			get { return m_OriginatorUrl; }
		}

		public bool LastTaskSuccess
		{
			get { return m_LastTaskSuccess; }
		}

		/// <summary>
		/// Gets a value indicating wheter result of the last error has been processed or not.
		/// </summary>
		/// <value><b>true</b> if the task is not running and the result is already processed; otherwise, <b>false</b>.</value>
		public bool LastErrorProcessed
		{
			get { return m_LastErrorProcessed; }
		}

        public Exception LastError
        {
            get
            {
                // Reading the error also marks it processed. This side effect is what clears the
                // "failure not processed" state checked by LongRunningTaskPreCondition.
                lock (this)
                {
                    if (!m_IsRunning)
                    {
                        m_LastErrorProcessed = true;
                        return m_LastError;
                    }
                    else
                    {
                        throw new InvalidOperationException("The task is running. Cannot retrieve error state.");
                    }
                }
            }
        }

		#endregion

		#region Public Methods

		/// <summary>
		/// Runs the <b>task</b>, doing all required checks and preparations in advance.
		/// <b>task</b> is being run in a separate thread, created by the <b>LongRunningTask</b> manager.
		/// </summary>
		/// <param name="task">Task to run</param>
		/// <param name="originatorUrl">Originator URL (page, that starts a task)</param>
		public void RunTask(IBusinessTransaction task, string originatorUrl)
		{
			// The flag is set under the lock, so two concurrent calls cannot both start a thread.
			// The second call throws.
			lock (this)
			{
				if (!m_IsRunning)
				{
					m_IsRunning = true;
					// Resets the previous result before starting, so stale errors and messages
					// from an earlier task are not shown.
					m_LastError = null;
					m_LastErrorProcessed = false;
					m_OriginatorUrl = originatorUrl;
					ProgressMessage = string.Empty;
					EstimatedTimeMessage = string.Empty;
					CurrentActionMessage = string.Empty;

					Thread thread = new Thread(DoTask);
					thread.Start(task);
				}
				else
				{
					throw new InvalidOperationException("The task is already running.");
				}
			}
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// The main task method - executing the <b>task</b>, hadles all errors which are occurred.
		/// This is the entry point for the new thread.
		/// If the any error occurre, calls task <see cref="IBusinessTransaction.Rollback"/> method.
		/// In all cases updates the internal variables <b>m_IsRunning</b> and <b>m_LastError</b>
		/// </summary>
		/// <param name="task">Task to do</param>
		private void DoTask(object task)
		{
			// Runs on the background thread. Exceptions are caught so they never escape the
			// thread, and m_IsRunning is always cleared in the finally block.
			IBusinessTransaction businessTask = (IBusinessTransaction)task;

			try
			{
				businessTask.Start();
				
                m_LastTaskSuccess = true;
			}
			catch(Exception ex)
			{
				m_Log.Error("DoTask exception. Will call Rollback()", ex);

				// Rollback runs before the error is published, so pages see the failure only after
				// rollback has returned.
				businessTask.Rollback();

				m_LastError = ex;

                m_LastTaskSuccess = false;
			}
			finally
			{
				m_IsRunning = false;
			}
		}

		#endregion
    }
}
