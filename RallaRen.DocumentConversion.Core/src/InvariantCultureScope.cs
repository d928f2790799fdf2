using System;
using System.Globalization;
using System.Threading;

namespace RallaRen.DocumentConversion
{
	/// <summary>
	/// Sets the invariant culture on the current thread until disposed, then puts back the
	/// cultures it found.
	/// </summary>
	public sealed class InvariantCultureScope : IDisposable
	{
		private readonly CultureInfo _culture;
		private readonly CultureInfo _uiCulture;

		public InvariantCultureScope()
		{
			_culture = Thread.CurrentThread.CurrentCulture;
			_uiCulture = Thread.CurrentThread.CurrentUICulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
		}

		public void Dispose()
		{
			Thread.CurrentThread.CurrentCulture = _culture;
			Thread.CurrentThread.CurrentUICulture = _uiCulture;
		}
	}
}
