/*
 * Walks InnerException links to the last one, returning the argument itself when it has no inner
 * exception; the argument must not be null.
 */
using System;

namespace RallaRen.Longitude.Converter
{
	public static class ConverterExceptionManager
	{
		public static Exception GetTheInnerMostException(Exception exception)
		{
			Exception innerException = exception;
			while (innerException.InnerException != null)
			{
				innerException = innerException.InnerException;
			}
			return innerException;
		}
	}
}
