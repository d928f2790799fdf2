/*
 * Registers a farm-level SharePoint service proxy that produces and describes proxies for a single
 * service application type. Local finds the proxy in the local farm by its default name, which
 * also serves as its type name, and CreateProxy builds the application proxy once the requested
 * type is confirmed.
 */
using Microsoft.SharePoint.Administration;
using System;
using System.Runtime.InteropServices;

namespace RallaRen.LongitudePreviewServices.Common
{
	[Guid("C3E3C5DD-6152-4458-ABD6-C219995842F0")]
	[SupportedServiceApplication("366BD0D8-A3D4-4B9D-B26B-5003C96DD752", "1.0.0.0", typeof(LongitudePreviewServiceApplicationProxy))]
	public sealed class LongitudePreviewServiceProxy : SPIisWebServiceProxy, IServiceProxyAdministration
	{
		/// <summary>
		/// Parameterless constructor, which the persistence layer needs to rebuild stored
		/// instances.
		/// </summary>
		public LongitudePreviewServiceProxy()
		{
		}
		public LongitudePreviewServiceProxy(SPFarm farm)
			: this(DefaultName, farm)
		{
		}
		public LongitudePreviewServiceProxy(string name, SPFarm farm)
			: base(farm)
		{
			// Local looks the proxy up by this name, so a proxy created under any other name is
			// not found there.
			this.Name = name;
		}

		public static LongitudePreviewServiceProxy Local
		{
			get
			{
				return SPFarm.Local.ServiceProxies.GetValue<LongitudePreviewServiceProxy>(DefaultName);
			}
		}

		public static string DefaultName
		{
			get
			{
				return "Smart Previews Service Proxy";
			}
		}

		public override string TypeName
		{
			get
			{
				return DefaultName;
			}
		}
		public SPServiceApplicationProxy CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext)
		{
			// The comparison is exact type equality, so even a derived proxy type is rejected.
			if (serviceApplicationProxyType != typeof(LongitudePreviewServiceApplicationProxy))
				throw new NotSupportedException();
			return new LongitudePreviewServiceApplicationProxy(name, this, serviceApplicationUri);
		}

		public SPPersistedTypeDescription GetProxyTypeDescription(Type serviceApplicationProxyType)
		{
			// The requested type is not checked here; every type gets the same description.
			return new SPPersistedTypeDescription(LongitudePreviewServiceProxy.DefaultName, "Smart Previews Service Application.");
		}

		/// <summary>
		/// Lists the same single type that the attribute declares and that CreateProxy accepts.
		/// </summary>
		public Type[] GetProxyTypes()
		{
			return new Type[]
			{
				typeof(LongitudePreviewServiceApplicationProxy)
			};
		}
	}
}
