using System.Web.Services.Protocols;

namespace RallaRen.Web.Services
{
	/// <summary>
	/// Base of the generated SOAP clients (SpsSearchWS); the clients use only what
	/// SoapHttpClientProtocol gives them (Url, Invoke, BeginInvoke, EndInvoke, Dispose).
	/// </summary>
	public class FixedSoapHttpClientProtocol : SoapHttpClientProtocol
	{
	}
}
