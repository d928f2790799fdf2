/*
 * Parameterless exception type whose only information is the type itself.
 */
using System;

namespace RallaRen.Longitude.Storage.SqlServer
{
	[Serializable]
	class MaxRetryExceededException:Exception
	{
		public MaxRetryExceededException()
		{
			
		}
	}
}
