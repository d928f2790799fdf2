/*
 * Hands out ILongitudeLog instances that wrap log4net loggers looked up by name or by type, so
 * callers work through ILongitudeLog rather than log4net.
 */
using RallaRen.Longitude.Logging;
using log4net;

namespace RallaRen.SmartPreviews.Logging
{
    public class SmartPreviewsLogManager : ILogManager
    {
        public ILongitudeLog GetLogger(string name)
        {
            return new SmartPreviewsLogger(log4net.LogManager.GetLogger(name));
        }

        public ILongitudeLog GetLogger(System.Type type)
        {
            return new SmartPreviewsLogger(log4net.LogManager.GetLogger(type));
        }

    }
}
