namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
	/// <summary>
	/// Interface Definition for User Profile Provider Factory
	/// </summary>
	public interface IUserProfileProviderFactory
    {
		/// <summary>
		/// Create an instance of an IUserProfileProvider
		/// </summary>
		IUserProfileProvider GetCurrentUserProfileProvider();
    }
}
