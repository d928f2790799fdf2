using System;
using System.IO;
using System.Threading;
using RallaRen.DocumentConversion;
using RallaRen.Library.DocumentPreviewGenerator.Preprocessor;
using RallaRen.SmartPreviews.DAL.Repositories;
using RallaRen.Thumbnails.WPFRenderer;
using DocumentContainer = RallaRen.Library.PreviewStorageDAL.Business.DocumentContainer;
using PreviewResult = RallaRen.Longitude.Import.ConversionResult;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    /// <summary>
    /// Common part of the preview generators: opens the file, runs preprocessing and the
    /// conversion engine, and stores the first page's thumbnail.
    /// </summary>
    public abstract class PreviewGeneratorBase : IPreviewGenerator
    {
        private const int ThumbnailSize = 800;

        private readonly IConverterWrapper _converter;
        protected PreprocessorHelper _processorHelper;

        protected PreviewGeneratorBase(IConverterWrapper converter)
        {
            _converter = converter;
        }

        public PreviewResult GenerateDocumentPreview(string documentUri, string filePath, IPreviewStorage previewStorage)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(filePath)))
            {
                return GenerateDocumentPreview(documentUri, stream, filePath, previewStorage);
            }
        }

        public abstract PreviewResult GenerateDocumentPreview(string documentUri, Stream documentContent, string documentPath, IPreviewStorage previewStorage);

        public abstract PreviewResult GenerateDocumentPreviewImpl(string documentUri, string documentPath, Stream inputStream, IPreviewStorage previewStorage);

        /// <summary>
        /// The input format comes from the file name (or from the preprocessing plugin that
        /// rewrote the file), with that format's settings, as DocumentConverter does.
        /// </summary>
        protected ConversionResult ConvertDocumentToPreviewFormat(Stream inputStream, string documentUri, string documentPath)
        {
            var requestParameters = RequestParameters.FromPath(documentPath);
            using (var preprocessed = _processorHelper?.Preprocess(documentUri, documentPath, requestParameters))
            {
                var setting = requestParameters.InputFormat != InputFormat.Unknown
                    ? Settings.Default.Configuration.Get(requestParameters.InputFormat)
                    : Settings.Default.Configuration.GlobalSettings;
                requestParameters.SetSettingsScope(new SettingsScope(setting));
                return _converter.Convert(preprocessed ?? inputStream, requestParameters);
            }
        }

        /// <summary>
        /// Renders page 1 of the root document and stores it as that page's thumbnail. The
        /// renderer needs an STA thread.
        /// </summary>
        protected void GenerateThumbnailForFirstPage(IPreviewStorage previewStorage, ConversionResult conversionResult, DocumentContainer container)
        {
            if (conversionResult.Document.Pages.Count == 0)
            {
                return;
            }

            byte[] thumbnail = null;
            Exception renderException = null;
            var thread = new Thread(() =>
            {
                try
                {
                    using (var stream = new ThumbnailGenerator().MakeThumbnailFromPage(conversionResult.Document.Pages[0], ThumbnailSize, ThumbnailSize, (RallaRen.Silverlight.PageRenderingOptions)null, true))
                    {
                        thumbnail = stream.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    renderException = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // Mono has no WPF (PresentationFramework, PresentationCore, WindowsBase): the preview is then kept without this thumbnail.
            if (renderException is FileNotFoundException missingWpf && (missingWpf.FileName?.StartsWith("Presentation") == true || missingWpf.FileName?.StartsWith("WindowsBase") == true))
            {
                return;
            }
            if (renderException != null)
            {
                throw renderException;
            }

            previewStorage.SetPageThumbnail(container.Documents[0].DocumentContainerId, 1, 1, thumbnail);
        }
    }
}
