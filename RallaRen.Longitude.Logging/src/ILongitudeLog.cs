/*
 * Contract of the loggers handed out by ILogManager, at three levels, each with or without an
 * exception; the log4net implementation writes the methodName overloads as "methodName: message".
 */
using System;

namespace RallaRen.Longitude.Logging
{
    /// <summary>
    /// Logger used across Longitude; the methodName overloads prefix the message with the method name.
    /// </summary>
    public interface ILongitudeLog
    {
        bool IsDebugEnabled { get; }

        /// <summary>
        /// The log4net implementation stores the value per thread, so it appears on later events of
        /// the same thread.
        /// </summary>
        void AddToContext(string key, object o);

        void Debug(object message);
        void Debug(object message, Exception e);
        void Debug(string methodName, string message);
        void Debug(string methodName, string message, Exception e);

        void Error(object message);
        void Error(object message, Exception e);
        void Error(string methodName, string message);
        void Error(string methodName, string message, Exception e);

        void Info(object message);
        void Info(object message, Exception e);
        void Info(string methodName, string message);
        void Info(string methodName, string message, Exception e);
    }
}
