/*
 * Carries the outcome of an import run, an ImportStatus and an optional exception, to
 * ImportComplete subscribers.
 */
using System;

namespace RallaRen.Longitude.Import
{
	/// <summary>
	/// Implements the EventArgs class specifically used for onImportComplete notification.
	/// </summary>
	public class ImportEventArgs : EventArgs
	{
        private ImportStatus m_Status;
        private Exception m_Exception;

		/// <summary>
		/// The single-argument form passes a null exception, as used when every pending file has
		/// finished normally.
		/// </summary>
		public ImportEventArgs(ImportStatus status) : this(status, null)
		{
		}

        public ImportEventArgs(ImportStatus status, Exception exception)
		{
			m_Status = status;
		    m_Exception = exception;
		}

		public ImportStatus Status
		{
			get { return m_Status; }
		}

		public Exception Exception
		{
			get { return m_Exception; }
		}
	}
}
