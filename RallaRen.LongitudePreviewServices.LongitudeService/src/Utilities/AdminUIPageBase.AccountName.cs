namespace RallaRen.LongitudePreviewServices.LongitudeService.Utilities
{
    public abstract partial class AdminUIPageBase
    {
        /// <summary>
        /// The account the chosen application pool runs as; each page (create, manage) says where
        /// its pool comes from.
        /// </summary>
        protected abstract string GetApplicationPoolAccountName();
    }
}
