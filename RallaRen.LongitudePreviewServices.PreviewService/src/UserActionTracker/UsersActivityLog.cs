using System;
using System.Collections;
using System.Collections.Generic;
using RallaRen.Longitude.WebServer.Common;

namespace RallaRen.LongitudePreviewServices.PreviewService.UserActionTracker
{
    /// <summary>
    /// Users activity log that keeps track of all user activites and responds to the query whether container contains the particular log entry.
    /// </summary>
    public class UsersActivityLog
    {
        /// <summary>
        /// Entry lifetime
        /// </summary>
        public TimeSpan LogEntryTimeOut = new TimeSpan(2, 0, 0);

        /// <summary>
        /// Interval between log cleanups
        /// </summary>
        public TimeSpan CleanLogTimeOut = new TimeSpan(1, 0, 0);
        
        #region Constructors
        
        /// <summary>
        /// Default constructor
        /// </summary>
        public UsersActivityLog()
        {
        }
        
        #endregion

        #region Private Fields

        /// <summary>
        /// Collection of log entries
        /// </summary>
        private ArrayList m_UsersActivityLog = new ArrayList();

        /// <summary>
        /// Last Clean Time
        /// </summary>
        private DateTime m_LastCleanTime = DateTime.Now;

        #endregion

        #region Public Methods

        /// <summary> Create a clean status event to swipe for expired entries in tracking system</summary>
        /// <param name="time">Time we are cleaning the system</param>
        private void CleanLog(DateTime time)
        {
            //We are assuming that the earliest entries are on the top of the stack (since entries are added only to the end)
            int ind = -1;            
            // Entries are appended in time order, so the scan stops at the first entry that is
            // still within LogEntryTimeOut.
            for (int i = 0; i < m_UsersActivityLog.Count; i++)
            {
                LogEntry entry = (LogEntry)m_UsersActivityLog[i];
                if (time - entry.CreateTime <= LogEntryTimeOut)
                {
                    break;
                }
                // ind is the last expired index. For example, if entries 0 and 1 are expired and
                // entry 2 is not, ind is 1 and two entries are removed.
                ind = i;
            }
            // When nothing has expired, ind stays at -1 and zero entries are removed.
            m_UsersActivityLog.RemoveRange(0, ind+1);
        }

        /// <summary>
        /// Check for the existance of the entry but does not add anything if it does not
        /// </summary>
        /// <param name="documentID">Document ID</param>
        /// <param name="transactionID">Transaction ID</param>
        /// <param name="action">User Action</param>
        public bool ContainsEntry(Guid documentID, string transactionID, UserAction action)
        {
            DateTime logTime = DateTime.Now;
            // Cleanup runs at most once per CleanLogTimeOut and only when a lookup happens.
            // Entries can therefore outlive LogEntryTimeOut by up to the cleanup interval.
            if ((logTime - m_LastCleanTime) > CleanLogTimeOut)
            {
                CleanLog(logTime);
                m_LastCleanTime = logTime;
            }

            // Linear scan; entries that have expired but not yet been cleaned still count as
            // present.
            foreach (LogEntry entry in m_UsersActivityLog)
            {
                if (entry.DocumentID == documentID && entry.TransactionID == transactionID && entry.Action == action)
                {
                    return true;
                }
            }
            
            return false;
        }
      
        /// <summary>
        /// Adds user action to the log entry in tracking system
        /// </summary>
        /// <param name="documentID">Document ID</param>
        /// <param name="transactionID">Transaction ID</param>
        /// <param name="action">User action s</param>
        /// <param name="concepts">Search concepts</param>      
        public void AddEntry(Guid documentID, string transactionID, UserAction action, List<string> concepts)
        {
            // Appending keeps time order, which CleanLog relies on. Duplicates are not checked
            // here, so callers should use ContainsEntry first.
            m_UsersActivityLog.Add(new LogEntry(documentID, transactionID, action));
        }

        #endregion
    }
}
