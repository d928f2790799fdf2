/*
 * Event data carrying a single string postback argument.
 */
using System;

namespace RallaRen.Longitude.WebAdmin
{
	public class PostBackEventArgs : EventArgs
	{
		public string EventArgument { get; set; }
	}
}
