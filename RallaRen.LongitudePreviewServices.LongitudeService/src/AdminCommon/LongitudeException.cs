using System;

namespace RallaRen.LongitudePreviewServices.LongitudeService.AdminCommon
{
    #region LongitudePreviwServiceAlreadyInstalledException
    /// <summary>
    /// Exception to notify that the Smart Previews service is already installed
    /// </summary>
    public class LongitudePreviwServiceAlreadyInstalledException : Exception
    {
        public LongitudePreviwServiceAlreadyInstalledException()
            : base()
        {

        }
        public LongitudePreviwServiceAlreadyInstalledException(string message)
            : base(message)
        {

        }
    }
    #endregion

 
    #region LongitudePreviewServiceUninstallFailedException
    /// <summary>
    /// Exception to notify that the Smart Previews service failed to uninstall
    /// </summary>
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
    #endregion

    #region LongitudePreviewServiceInstallFailedException
    /// <summary>
    /// Exception to notify that the Smart Previews service failed to install
    /// </summary>
    public class LongitudePreviewServiceInstallFailedException : Exception
    {
        public LongitudePreviewServiceInstallFailedException()
            : base()
        {

        }

        public LongitudePreviewServiceInstallFailedException(string message)
            : base(message)
        {

        }
    }
    #endregion
}
