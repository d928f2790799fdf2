/*
 * Converts a document stream into an in-memory preview, maps it into a storage container and
 * writes the container to the preview storage it is given. It also renders a thumbnail of the
 * first page and returns the new container ID with the container's byte size. The conversion and
 * thumbnail steps are inherited from PreviewGeneratorBase, which also receives the converter
 * passed to the constructor. The public entry point only forwards to the Impl method, swapping the
 * order of the stream and path arguments. Any failure while storing or thumbnailing is logged and
 * rethrown, so callers see either a stored container or an exception.
 */
using System;
using System.Linq;
using System.IO;
using RallaRen.DocumentConversion;
using RallaRen.Library.PreviewStorageDAL.Business;
using ConversionResult = RallaRen.Longitude.Import.ConversionResult;
using DocumentContainer = RallaRen.Library.PreviewStorageDAL.Business.DocumentContainer;
using log4net;
using Unity;
using RequestParameters = RallaRen.DocumentConversion.RequestParameters;
using RallaRen.Library.DocumentPreviewGenerator.Lucene;
using RallaRen.Library.DocumentPreviewGenerator.Preprocessor;
using RallaRen.SmartPreviews.DAL.Repositories;
using Page = RallaRen.DocumentConversion.InMemoryOutput.Page;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    public class AdaptivPreviewGenerator : PreviewGeneratorBase
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AdaptivPreviewGenerator));

        /// <summary>
        /// Unity sets this property when it builds the instance. It reads and writes the
        /// _processorHelper field, which is declared in the base class.
        /// </summary>
        [Dependency]
        public PreprocessorHelper ProcessorHelper { get { return _processorHelper; } set { _processorHelper = value; } }

        public AdaptivPreviewGenerator(IConverterWrapper converter) : base(converter) { }

        public override ConversionResult GenerateDocumentPreview(string documentUri, Stream documentContent, string documentPath, IPreviewStorage previewStorage)
        {
            return GenerateDocumentPreviewImpl(documentUri, documentPath, documentContent, previewStorage);
        }

        public override ConversionResult GenerateDocumentPreviewImpl(string documentUri, string documentPath, Stream inputStream, IPreviewStorage previewStorage)
        {
            m_Log.Debug("[GenerateDocumentPreviewImpl] Method started.");

            var conversionResult = ConvertDocumentToPreviewFormat(inputStream, documentUri, documentPath);
            m_Log.Debug("[GenerateDocumentPreviewImpl] In-memory conversion result generated.");

            var container = DocumentContainerBuilder.CreateInstance(documentUri, conversionResult.Document);
            // Counts the bytes that are stored: the compressed page XML arrays plus the
            // document-level resource data. For example, pages of 100 and 200 bytes with one
            // 50-byte resource give 350. Resources attached to individual pages are not added.
            int containerSize = 0;

            foreach (PreviewStorageDAL.Business.Document doc in container.Documents)
            {
                containerSize += doc.Pages.Sum(a => a.PageXml.Length);
                containerSize += doc.Resources.Sum(a => a.Data.Length);
            }

            int documentContainerId;
            // Thumbnail generation shares this try block with the insert, so a thumbnail failure
            // is logged with the same "could not save" message and rethrown. The container
            // inserted just before it stays in storage.
            try
            {
                documentContainerId = previewStorage.InsertDocument(container);
                m_Log.Debug(string.Format("Preview was saved to database, documentContainerId = {0}", documentContainerId));

                GenerateThumbnailForFirstPage(previewStorage, conversionResult, container);
            }
            catch (Exception ex)
            {
                m_Log.Error(string.Format("Could not save preview to database: {0}", ex));
                throw;
            }

            // The ID is written onto the container only after both steps succeed, so the returned
            // Container carries its stored ID.
            container.DocumentContainerId = documentContainerId;
            return new ConversionResult(documentContainerId, containerSize) { DocumentProfile = conversionResult.DocumentProfile, Container = container };
        }
    }
}
