/*
 * Checks two log helpers: CorrelatedException, which wraps an exception with a correlation ID
 * message, and TimerLogger, which limits repeated log calls to one per period. Logged events are
 * captured through a log4net MemoryAppender.
 */
using System;
using System.Runtime.InteropServices;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using RallaRen.Longitude.Logging;
using RallaRen.Longitude.LoggingUtils;
using Xunit;

namespace LongitudeLogging.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void CorrelatedExceptionDropsHResultTextAndKeepsOriginal()
        {
            var original = new COMException("Access denied. (Exception from HRESULT: 0x80070005 (E_ACCESSDENIED))");
            var e = CorrelatedException.Get(original);

            Assert.StartsWith("Correlation ID ", e.Message);
            // The HRESULT text in parentheses is dropped from the message, and the original
            // exception stays reachable as InnerException.
            Assert.EndsWith(": Access denied.", e.Message);
            Assert.Same(original, e.InnerException);
        }

        [Fact]
        public void TimerLoggerWritesOncePerPeriod()
        {
            var appender = new MemoryAppender();
            BasicConfigurator.Configure(appender);
            var logger = new TimerLogger(60, Level.Error);

            logger.Log("disk full");
            logger.Log("disk full");

            var events = appender.GetEvents();
            Assert.Single(events);
            Assert.Equal(Level.Error, events[0].Level);
        }
    }
}
