using System;
using System.Runtime.Serialization;

namespace RallaRen.LongitudePreviewServices.Common.Contracts
{
	/// <summary>
	/// The fault detail the service application sends for a failed operation: the exception's
	/// message and type.
	/// </summary>
	[DataContract]
	public class LongitudePreviewServiceFault
	{
		public LongitudePreviewServiceFault(Exception e)
		{
			Message = e.Message;
			ExceptionType = e.GetType().FullName;
		}

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public string ExceptionType { get; set; }
	}
}
