/*
 * Declares tracking of user actions, which exposes settable action data and logs each action.
 */
using RallaRen.DocumentPreview.WebServices.DTO;
using RallaRen.Longitude.WebServer.Common;
using System;

namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
	public interface IUserActionTracker
	{
		ActionData ActionData { get; set; }

		/// <summary>
		/// Returns an integer hash of the query for the given user.
		/// </summary>
		int CalculateUserQueryHash(Guid user);

		void LogUserAction(UserAction userAction);
	}
}
