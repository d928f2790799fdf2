using System;

namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
	/// <summary>
	/// Interface definition for class that retrieve properties of the current authenticated user
	/// </summary>
	public interface IUserProfileProvider
    {
		/// <summary>
		/// Get the current authenticated user Id
		/// </summary>
		Guid GetUserId();

		/// <summary>
		/// Get the current user display name
		/// </summary>
		string GetUserDisplayName();
	}
}
