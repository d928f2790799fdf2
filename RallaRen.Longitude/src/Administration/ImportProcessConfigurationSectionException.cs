/*
 * Defines an exception for import process configuration failures; deriving from
 * ConfigurationSectionException lets handlers catching that base type also catch it.
 */
using RallaRen.Longitude.Common;
using System;

namespace RallaRen.Longitude.Administration
{
    /// <summary>Signals that an import process configuration error occurred.</summary>
    public class ImportProcessConfigurationSectionException : ConfigurationSectionException
    {
        public ImportProcessConfigurationSectionException() : base() { }
        public ImportProcessConfigurationSectionException(string msg) : base(msg) { }
        /// <summary>
        /// Passes the message and causing exception to the base constructor so the original failure
        /// stays attached.
        /// </summary>
        public ImportProcessConfigurationSectionException(string msg, Exception e) : base(msg, e) { }
    }
}
