/*
 * Declares a serializable, COM-hidden application exception for configuration storage errors,
 * carrying a message and optionally the underlying cause.
 */
using System;
using System.Data.Common;

namespace RallaRen.Library.ConfigurationStorageDAL.Exception
{
    [Serializable]
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ConfigurationStorageException : System.ApplicationException
    {
        public ConfigurationStorageException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// System.Exception is fully qualified because inside this namespace the bare name
        /// Exception resolves to the namespace instead of the type.
        /// </summary>
        public ConfigurationStorageException(string message, System.Exception ex)
            : base(message, ex)
        {
        }
    }
}
