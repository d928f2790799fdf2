using System;

namespace RallaRen.Preprocessing.Utils
{
	/// <summary>
	/// Error handling
	/// </summary>
	public class ErrorUtility
	{
		/// <summary>
		/// Makes safer executions
		/// </summary>
		/// <param name="method">Action to execute safely</param>
		/// <param name="exceptionContainer">Exception object if any</param>
		public static void HandleException(Action method, out Exception exceptionContainer)
		{
			// Cleared first, so a field reused across calls holds null after a successful run
			// rather than an earlier error.
			exceptionContainer = null;
			try { method.Invoke(); }
			catch (Exception ex) { exceptionContainer = ex; }
		}
	}
}
