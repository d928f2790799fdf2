/*
 * Defines an exception for Sharepoint database configuration failures; it derives from
 * ConfigurationException rather than ConfigurationSectionException, so handlers catching only the
 * latter miss it.
 */
using RallaRen.Longitude.Common;
using System;

namespace RallaRen.Longitude.Administration
{
    /// <summary>Signals that an Sharepoint database configuration error occurred.</summary>
    public class SharepointDatabaseConfigurationException : ConfigurationException
    {
        public SharepointDatabaseConfigurationException() : base() { }
        public SharepointDatabaseConfigurationException(string msg) : base(msg) { }
        /// <summary>
        /// Forwards the message and inner exception to the base constructor, keeping the underlying
        /// cause.
        /// </summary>
        public SharepointDatabaseConfigurationException(string msg, Exception innerException) : base(msg, innerException) { }
    }
}
