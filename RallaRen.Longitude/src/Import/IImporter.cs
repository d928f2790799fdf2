/*
 * Contract for an importer built from a converter, process manager, index reader, and separate
 * providers for main and resubmitted files. It imports file lists, resumes, resubmits failed
 * files, and stops or aborts. Completion is signalled through ImportComplete.
 */
using System;
using RallaRen.Longitude.Converter;
using RallaRen.Longitude.SharepointProvider;

namespace RallaRen.Longitude.Import
{
    public delegate void ImportCompleteEventHandler(object sender, ImportEventArgs e);

    public interface IImporter
	{
        void Abort();

        IConverter Converter { get; set; }

        IProcessManager ProcessManager { get; set; }

        IProcessingFilesProvider MainProcessingFilesProvider { get; set; }

        IProcessingFilesProvider ResubmitProcessingFilesProvider { get; set; }

        int Import(string[] files);

        event ImportCompleteEventHandler ImportComplete;

        IIndexReader IndexReader { set; }

        int PendingDocumentsCount { get; }

        string ProcessingDirectory { get; set; }

        void ResumeImport();

        void ResubmitFailed();

        void Stop();
	}
}
