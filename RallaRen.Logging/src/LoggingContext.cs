using System;
using System.Collections.Generic;

namespace RallaRen.Logging
{
    /// <summary>
    /// Contains additional environmental data which should be logged at any possible 
    /// occasion
    /// </summary>
    [Serializable]
    public class LoggingContext : MarshalByRefObject
    {
        private const string LoggingContextKeyName = "LoggingContext";

        /// <summary>
        /// Returns the current logging context.
        /// </summary>
        public static LoggingContext Current
        {
            get
            {
                // Logical call context data flows to child threads and async calls, so they see
                // the same instance.
                var loggingContext = (LoggingContext)System.Runtime.Remoting.Messaging.CallContext.LogicalGetData(LoggingContextKeyName);
                if (loggingContext == null)
                {
                    // Created lazily and stored, so later reads in this flow return this same
                    // object.
                    loggingContext = new LoggingContext();
                    System.Runtime.Remoting.Messaging.CallContext.LogicalSetData(LoggingContextKeyName, loggingContext);
                }

                return loggingContext;
            }
        }

        /// <summary>
        /// The log sniffer of this context.
        /// </summary>
        public LogSniffer LogSniffer { get; set; }

        /// <summary>
        /// Log event context - per execution context
        /// </summary>
        readonly Dictionary<string, object> m_EventContext = new Dictionary<string, object>();

        /// <summary>
        /// gets the Event Context dictionary.
        /// </summary>
        public Dictionary<string, object> EventContext
        {
            get
            {
                return m_EventContext;
            }
        }
    }
}
