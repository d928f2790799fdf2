using System.ServiceProcess;

namespace RallaRen.Utils.Services
{
	/// <summary>
	/// Controls a Windows service by name (status, start, stop, wait); ImportServer uses it for
	/// the monitoring and generation services.
	/// </summary>
	public class ServiceControllerEx : ServiceController
	{
		public ServiceControllerEx(string serviceName) : base(serviceName)
		{
		}
	}
}
