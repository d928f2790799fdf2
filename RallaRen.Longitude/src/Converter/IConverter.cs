/*
 * Contract for a converter that queues documents, raises FileProcessed for each one it handles,
 * and keeps success, failure and ignored counts. AddRange returns the documents it could not add
 * through failedDocs.
 */
using System;
using System.Collections.Generic;
using RallaRen.Longitude.Import;

namespace RallaRen.Longitude.Converter
{
    public delegate void FileProcessedEventHandler(object sender, FileProcessedEventArgs e);

    public interface IConverter
	{        
        event FileProcessedEventHandler FileProcessed;

        int PendingDocumentCount { get; }
        void Add(IFileDocument doc);
        void AddRange(IEnumerable<IFileDocument> doc, out List<IFileDocument> failedDocs, bool safeAdd);        
        void Stop(bool abort);
        bool IsProcessing { get; }        
        int TotalSuccess { get; }
        int TotalFailure { get; }
        int TotalIgnored { get; }
	}
}
