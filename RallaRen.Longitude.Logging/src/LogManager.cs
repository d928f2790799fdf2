using System;

namespace RallaRen.Longitude.Logging
{
    /// <summary>
    /// Log manager over log4net. The category is put in front of every logger name
    /// ("category.name"), so one log4net configuration can route each category apart.
    /// </summary>
    public abstract class LogManager : ILogManager
    {
        private readonly string m_Category;

        protected LogManager(string category)
        {
            m_Category = category;
        }

        public ILongitudeLog GetLogger(string name)
        {
            return new Log4NetLog(log4net.LogManager.GetLogger(m_Category + "." + name));
        }

        public ILongitudeLog GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        /// <summary>
        /// Logger named after the caller's type.
        /// </summary>
        public ILongitudeLog GetLogger(object caller)
        {
            return GetLogger(caller.GetType());
        }

        private class Log4NetLog : ILongitudeLog
        {
            private readonly log4net.ILog m_Log;

            public Log4NetLog(log4net.ILog log)
            {
                m_Log = log;
            }

            public bool IsDebugEnabled => m_Log.IsDebugEnabled;

            /// <summary>
            /// The value goes to log4net's thread context, so layouts can print it as %property{key}.
            /// </summary>
            public void AddToContext(string key, object o) => log4net.ThreadContext.Properties[key] = o;

            public void Debug(object message) => m_Log.Debug(message);
            public void Debug(object message, Exception e) => m_Log.Debug(message, e);
            public void Debug(string methodName, string message) => m_Log.Debug(methodName + ": " + message);
            public void Debug(string methodName, string message, Exception e) => m_Log.Debug(methodName + ": " + message, e);

            public void Error(object message) => m_Log.Error(message);
            public void Error(object message, Exception e) => m_Log.Error(message, e);
            public void Error(string methodName, string message) => m_Log.Error(methodName + ": " + message);
            public void Error(string methodName, string message, Exception e) => m_Log.Error(methodName + ": " + message, e);

            public void Info(object message) => m_Log.Info(message);
            public void Info(object message, Exception e) => m_Log.Info(message, e);
            public void Info(string methodName, string message) => m_Log.Info(methodName + ": " + message);
            public void Info(string methodName, string message, Exception e) => m_Log.Info(methodName + ": " + message, e);
        }
    }
}
