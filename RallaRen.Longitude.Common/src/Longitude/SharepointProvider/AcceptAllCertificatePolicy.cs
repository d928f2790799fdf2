/*
 * Implements the ICertificatePolicy check: it returns true only when the reported certificate
 * problem code is 0, so a server certificate with any flagged problem is refused.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace RallaRen.Longitude.SharepointProvider
{
    ///<Remarks> Helper class for custom certification validation </Remarks>
    class AcceptAllCertificatePolicy : ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            return certificateProblem == 0;
        }
    }

}
