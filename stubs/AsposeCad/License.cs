// Stand-in for Aspose.CAD's License (a paid product): no licence is ever accepted here, so
// SetLicense always refuses.
using System;

namespace Aspose.CAD
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Licence '" + licenseName + "' is not valid: Aspose.CAD is not available.");
        }
    }
}
