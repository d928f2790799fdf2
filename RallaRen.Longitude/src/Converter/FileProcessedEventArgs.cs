/*
 * Event data for one processed file: the document, its status, timeout and error message,
 * conversion result, and whether it was processed online.
 */
using RallaRen.Library.Entities.Enums;
using RallaRen.Longitude.Import;
using System;

namespace RallaRen.Longitude.Converter
{
	public class FileProcessedEventArgs : EventArgs
	{
		public IFileDocument FileDocument { get; set; }
		public bool IsTimeout { get; set; }
        public string ErrorMessage { get; set; }
        public ProcessedFileStatus Status { get; set; }
		public global::RallaRen.Longitude.Import.ConversionResult DocumentConversionResult { get; set; }		
        public bool ProcessedOnline { get; set; }
	}
}
