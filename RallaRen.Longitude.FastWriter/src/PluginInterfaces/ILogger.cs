using System;

namespace RallaRen.LongitudeCews.PluginInterfaces
{
    /// <summary>
    /// The logger a sink plugin writes to.
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);

        void Log(Exception e);
    }
}
