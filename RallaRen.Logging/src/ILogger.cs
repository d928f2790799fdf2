using System;

namespace RallaRen.Logging
{
    /// <summary>
    /// A named logger. Messages are format strings: args (none included) are formatted in, so
    /// literal braces are written doubled.
    /// </summary>
    public interface ILogger
    {
        void Trace(string message, params object[] args);
        void Trace(string message, Exception ex);
        void Debug(string message, params object[] args);
        void Debug(string message, Exception ex);
        void Info(string message, params object[] args);
        void Info(string message, Exception ex);
        void Warn(string message, params object[] args);
        void Warn(string message, Exception ex);
        void Error(string message, params object[] args);
        void Error(string message, Exception ex);
        void Fatal(string message, params object[] args);
        void Fatal(string message, Exception ex);
    }
}
