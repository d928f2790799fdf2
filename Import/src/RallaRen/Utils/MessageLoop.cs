using System;

namespace RallaRen.Utils
{
    /// <summary>
    /// Tells a console process that it was asked to close (WM_CLOSE on Windows; Ctrl+C/SIGINT on a
    /// console), so that it can stop its work gracefully instead of being killed.
    /// </summary>
    public static class MessageLoop
    {
        private static EventHandler s_ApplicationExit;

        public static event EventHandler ApplicationExit
        {
            add
            {
                if (s_ApplicationExit == null)
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; s_ApplicationExit?.Invoke(null, EventArgs.Empty); };
                s_ApplicationExit += value;
            }
            remove { s_ApplicationExit -= value; }
        }
    }
}
