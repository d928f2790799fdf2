using System;
using log4net;
using log4net.Core;

namespace RallaRen.Longitude.LoggingUtils
{
    /// <summary>
    /// Writes a message at a fixed level at most once per period, so a condition that is hit on
    /// every pass of a loop does not flood the log. Messages within the period are dropped.
    /// </summary>
    public class TimerLogger
    {
        private static readonly ILog m_Logger = LogManager.GetLogger(typeof(TimerLogger));
        private readonly TimeSpan m_Period;
        private readonly Level m_Level;
        private readonly object m_SyncRoot = new object();
        private DateTime m_LastLogged = DateTime.MinValue;

        public TimerLogger(int periodSecs, Level level)
        {
            m_Period = TimeSpan.FromSeconds(periodSecs);
            m_Level = level;
        }

        public void Log(string message)
        {
            lock (m_SyncRoot)
            {
                var now = DateTime.UtcNow;
                if (now - m_LastLogged < m_Period)
                {
                    return;
                }
                m_LastLogged = now;
            }
            m_Logger.Logger.Log(typeof(TimerLogger), m_Level, message, null);
        }
    }
}
