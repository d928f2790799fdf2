/*
 * Grants everything: every user is an admin and a group member, and no page needs authorization.
 */
namespace RallaRen.SmartPreviews.WebAdmin
{
	public class NoAuthSecurityManager : ISecurityManager
	{
		public bool CurrentUserIsLongitudeAdmin()
		{
			return true;
		}

		public bool IsCurrentUserMemberOf(string group)
		{
			return true;
		}

		public bool RequestedPageNeedsAuthorization()
		{
			return false;
		}
	}
}
