/*
 * Defines an exception for a failed uninstall of the preview service, with an optional message and
 * no extra data.
 */
using System;

namespace RallaRen.LongitudePreviewServices.LongitudeService.AdminCommon
{
    public class LongitudePreviewServiceUninstallFailedException : Exception
    {
        public LongitudePreviewServiceUninstallFailedException()
            : base()
        {
        }

        public LongitudePreviewServiceUninstallFailedException(string message)
            : base(message)
        {
        }
    }
}
