/*
 * Rebuilds the Unity container held in the application state and installs an MVC controller
 * factory over it. The common configuration is applied only while the current controller factory
 * is not a UnityControllerFactory. Because every call ends by installing one, later calls add only
 * the storage-specific container. That container is named "Repositories." plus the stored storage
 * type, and it is skipped while the configuration connection string is empty.
 */
using System.Web;
using System.Web.Mvc;
using RallaRen.SmartPreviews.DAL.Repositories;
using log4net;
using Unity;
using Microsoft.Practices.Unity.Configuration;
using Unity.Integration.Web;
using WebAdmin;

namespace RallaRen.SmartPreviews.WebAdmin.Classes
{
	public static class UnityHelper
	{
		public static void RefreshContainers()
		{
			// Needs an active request, since it takes the application state from
			// HttpContext.Current.
			RefreshContainers(HttpContext.Current.Application);
		}

		public static void RefreshContainers(HttpApplicationState httpApplication)
		{
			var logger = LogManager.GetLogger(typeof(UnityHelper));
			logger.Debug("RefreshContainers method started.");

			//get reference to actual containers
			var container = httpApplication.GetContainer();

			//load container section from configuration
			var unitySection = (UnityConfigurationSection)System.Configuration.ConfigurationManager.GetSection("unity");

			// for the first configuration we need to configure common container:
			if (!(ControllerBuilder.Current.GetControllerFactory() is UnityControllerFactory))
			{
				logger.Debug("Configuring common unity container.");
				unitySection.Configure(container);
			}
			else
			{
				logger.Debug("Detected that common unity container is already configured.");
			}

			//create new storage specific container
			var configurationRepository = container.Resolve<IConfigurationSettingsRepository>();

			if (string.IsNullOrEmpty(configurationRepository.GetConfigurationStorageConnectionString()))
			{
				logger.Debug(string.Format("Skipping initialization of storage specific Unity container since configuration database is not initialized yet."));
			}
			else
			{
				var newContainerName = "Repositories." + configurationRepository.GetStorageType();

				logger.Debug($"Configuring storage specific unity container '{newContainerName}'.");

				unitySection.Configure(container, newContainerName);
			}

			//set the controlled factory and replace existing
			ControllerBuilder.Current.SetControllerFactory(new UnityControllerFactory(container));
		}
	}
}
