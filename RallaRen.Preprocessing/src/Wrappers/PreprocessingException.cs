/*
 * Records which preprocessing plugin failed, along with a message and inner exception; every
 * constructor chains into the name-based one, which stores the name in Plugin.
 */
using RallaRen.Preprocessing.Interfaces;
using System;

namespace RallaRen.Preprocessing.Wrappers
{
    public class PreprocessingException : Exception
    {
        public string Plugin { get; set; }

        public PreprocessingException(string pluginName, string message, Exception innerException) :
            base(message, innerException)
        {
            this.Plugin = pluginName;
        }

        public PreprocessingException(IPreprocessingPlugin pluginInstance, string message) :
            this(pluginInstance, message, null)
        {
        }

        /// <summary>
        /// Takes the name from the instance's PluginName, so a null instance fails before the base
        /// constructor runs.
        /// </summary>
        public PreprocessingException(IPreprocessingPlugin pluginInstance, string message, Exception innerException) :
            this(pluginInstance.PluginName, message, innerException)
        {
        }

        /// <summary>
        /// The message is set to string.Empty rather than being left unset.
        /// </summary>
        public PreprocessingException(IPreprocessingPlugin pluginInstance, Exception innerException) :
            this(pluginInstance.PluginName, string.Empty, innerException)
        {
        }

        public PreprocessingException(string pluginName, Exception innerException) :
            this(pluginName, string.Empty, innerException)
        {
        }
    }
}
