/*
 * A serializable exception that adds no state beyond the base message and cause.
 */
using System;

namespace RallaRen.Longitude.Converter
{
    [Serializable]
	public class ConverterException : Exception
	{
		public ConverterException()
		{
		}

		public ConverterException(string msg)
			: base(msg)
		{
		}

		/// <summary>
		/// Keeps the underlying exception as InnerException for callers.
		/// </summary>
		public ConverterException(string msg, Exception innerException)
			: base(msg, innerException)
		{
		}
	}
}
