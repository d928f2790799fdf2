using Unity;
using Microsoft.Practices.Unity.Configuration;
using System.Configuration;

namespace RallaRen.LongitudePreviewServices.DocumentPreview
{
    /// <summary>
    /// Used to build Unity container from the "unity" configuration section.
    /// </summary>
    internal static class UnityHelper
    {
        /// <summary>
        /// Get Unity container.
        /// </summary>
        public static IUnityContainer GetUnityContainer()
        {
            // Every call builds and configures a new container; nothing is cached.
            IUnityContainer container = new UnityContainer();

            // If the config has no "unity" section, section is null and Configure throws.
            var section = (UnityConfigurationSection)ConfigurationManager.GetSection("unity");
            section.Configure(container);
            return container;
        }
    }
}
