/*
 * Declares a single operation that runs a given delegate with elevated privileges.
 */
using System;

namespace RallaRen.LongitudePreviewServices.PreviewService.Interfaces
{
	public interface ISecurityProvider
	{
		void RunWithElevatedPrivileges(Action method);
	}
}
