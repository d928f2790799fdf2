using Microsoft.SharePoint.Administration;
using System;
using System.Runtime.InteropServices;

namespace RallaRen.LongitudePreviewServices.Common
{
	/// <summary>
	/// The farm's proxy of one Smart Previews service application, reached at the application's
	/// endpoint address; created by LongitudePreviewServiceProxy.CreateProxy and the installer.
	/// </summary>
	[Guid("5D1B3F0E-6A2C-4B7D-9E1F-3C8A2B4D6E70")]
	public sealed class LongitudePreviewServiceApplicationProxy : SPIisWebServiceApplicationProxy
	{
		/// <summary>
		/// Parameterless constructor used when the farm reloads this persisted object; keep it.
		/// </summary>
		public LongitudePreviewServiceApplicationProxy()
		{
		}

		public LongitudePreviewServiceApplicationProxy(string name, LongitudePreviewServiceProxy serviceProxy, Uri serviceEndpointUri)
			: base(name, serviceProxy, serviceEndpointUri)
		{
		}

		public override string TypeName
		{
			get
			{
				return "Smart Previews Service Application Proxy";
			}
		}
	}
}
