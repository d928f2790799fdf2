/*
 * Builds the default WCF service host and configures it through SharePoint for claims
 * authentication before returning it.
 */
using RallaRen.LongitudePreviewServices.PreviewService;
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;

namespace RallaRen.LongitudePreviewServices.LongitudeService
{
	internal sealed class LongitudePreviewServiceApplicationFactory : ServiceHostFactory
	{
		public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
		{
			ServiceHostBase result = base.CreateServiceHost(constructorString, baseAddresses);
			Microsoft.SharePoint.SPServiceHostOperations.Configure(result, Microsoft.SharePoint.SPServiceAuthenticationMode.Claims);
			return result;
		}
	}
}
