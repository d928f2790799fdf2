/*
 * Adapts a log4net ILog to the ILongitudeLog interface. Object-message overloads pass straight
 * through. Method-name overloads build the text "methodName: message" and log it at the same
 * log4net level. IsDebugEnabled mirrors the wrapped logger, so callers can skip building expensive
 * debug text.
 */
using System;
using RallaRen.Longitude.Logging;
using log4net;
using log4net.Config;
using log4net.Core;

namespace RallaRen.SmartPreviews.Logging
{
    internal class SmartPreviewsLogger : ILongitudeLog
    {
        private readonly ILog _logger;

        /// <summary>
        /// The wrapped logger is stored as given, and every logging call below forwards to it.
        /// </summary>
        public SmartPreviewsLogger(ILog logger)
        {
            _logger = logger;
        }

        public bool IsDebugEnabled
        {
            get { return _logger.IsDebugEnabled; }
        }

        /// <summary>
        /// Keys and values passed here are discarded and never appear in the log output.
        /// </summary>
        public void AddToContext(string key, object o)
        {
            // Do nothing
        }

        public void Debug(object message)
        {
            _logger.Debug(message);
        }

        public void Debug(object message, Exception e)
        {
            _logger.Debug(message, e);
        }

        public void Debug(string methodName, string message)
        {
            _logger.Debug(MethodAndMessage(methodName, message));
        }

        public void Debug(string methodName, string message, Exception e)
        {
            _logger.Debug(MethodAndMessage(methodName, message), e);
        }

        public void Error(object message)
        {
            _logger.Error(message);
        }

        public void Error(object message, Exception e)
        {
            _logger.Error(message, e);
        }

        public void Error(string methodName, string message)
        {
            _logger.Error(MethodAndMessage(methodName, message));
        }

        public void Error(string methodName, string message, Exception e)
        {
            _logger.Error(MethodAndMessage(methodName, message), e);
        }

        public void Info(object message)
        {
            _logger.Info(message);
        }

        public void Info(object message, Exception e)
        {
            _logger.Info(message, e);
        }

        public void Info(string methodName, string message)
        {
             _logger.Info(MethodAndMessage(methodName, message));
        }

        public void Info(string methodName, string message, Exception e)
        {
            _logger.Info(MethodAndMessage(methodName, message), e);
        }

        /// <summary>
        /// E.g. ("Load", "done") gives "Load: done"; a null part concatenates as an empty string.
        /// </summary>
        private string MethodAndMessage(string methodName, string message)
        {
            return methodName + ": " + message;
        }
    }
}
