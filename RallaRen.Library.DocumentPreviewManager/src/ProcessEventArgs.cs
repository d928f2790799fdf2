/*
 * Event data carrying a process id, and its name when the two-argument constructor is used.
 * Otherwise ProcessName stays null.
 */
using System;

namespace RallaRen.Library.DocumentPreviewManager
{
    public class ProcessEventArgs : EventArgs
    {
        // Properties 
        public int PID { get; set; }
        public string ProcessName { get; set; }

        // Constructors 
        public ProcessEventArgs(int pid)
        {
            this.PID = pid;
        }

        public ProcessEventArgs(int pid, string processName)
            : this(pid)
        {
            this.ProcessName = processName;
        }
    }
}
