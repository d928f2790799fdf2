using SmartPreviewAppWeb.Authorization;
using SmartPreviewAppWeb.Logging;
using SmartPreviewAppWeb.Utilities;
using System;
using Microsoft.SharePoint.Client.EventReceivers;

namespace SmartPreviewAppWeb
{
    public class AppEventReceiver : IRemoteEventService
    {
		/// Handles app events that occur after the app is installed or upgraded, or when app is being uninstalled. 
		/// This class is used to provision(create/update) essential objects Resut Type/Managed properties etc., via tenant CSOM
        public SPRemoteEventResult ProcessEvent(SPRemoteEventProperties properties)
        {
            SPRemoteEventResult result = new SPRemoteEventResult();

			// useAppWeb: false targets the host web; the context can be null, in which case
			// nothing is provisioned and an empty result is returned.
			using (var clientContext = TokenHelper.CreateAppEventClientContext(properties, useAppWeb: false))
			{
				if (clientContext != null)
				{
					//SPRemoteEventType.AppInstalled
					if (properties.EventType == SPRemoteEventType.AppInstalled)
					{
						//Glancce default web -Root
						clientContext.Load(clientContext.Web);
						// Loads the root web before provisioning, so the helpers work against a
						// context that has already executed one query.
						clientContext.ExecuteQuery();

                        // Provision DisplayTemplate to default SharePoint Online "Display Templates" library
                        ProvisioningHelper.DeployDisplayTemplates("Display Templates", clientContext, DisplayTemplatesType.Search);

                        //Provision ResultType and Managed properties
                        //SPO-CSOM ResultType Creation only supports for Tenant, not for the site collection.
                        //Managed properties, the site collection admin can use SharePoint Search REST API
                        ProvisioningHelper.CreateResultType(clientContext);
                    }
				}
			}

			// An empty result means the event is not cancelled, even when provisioning was
			// skipped.
			return result;
        }

        /// <summary>
        /// One-way events are ignored; all provisioning happens in ProcessEvent.
        /// </summary>
        public void ProcessOneWayEvent(SPRemoteEventProperties properties)
        {
        }
    }
}
