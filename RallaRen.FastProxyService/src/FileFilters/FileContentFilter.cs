/*
 * Decides whether a crawled file needs processing by asking the document service about its URL,
 * MD5 hash and last-modified time, then turning the answer into a filter result with an
 * explanatory message.
 */
using RallaRen.CewsFileFilter;
using RallaRen.CewsFileFilter.FileFilters;
using System;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities.Enums;

namespace RallaRen.FastProxyService.FileFilters
{
    public class FileContentFilter : IFileFilter
    {
        private readonly IDocumentService m_DocumentService;

        public FileContentFilter(IDocumentService documentService)
        {
            this.m_DocumentService = documentService;
        }

        public FileFilterResult ApplyFilter(FileItem fileItem)
        {
            // When the file has no last-modified time, the current time is passed to the service
            // instead.
            var result = new FileFilterResult();

            //Check if given document should be processed
            DocumentResult documentResult = m_DocumentService.CheckIfDocumentShouldBeProcessed(fileItem.Url, fileItem.MD5Hash, fileItem.LastModifiedTime.HasValue ? fileItem.LastModifiedTime.Value : DateTime.Now, string.Empty);

            // Only OutDatedFile and AlreadyCrawled reject the file; any other result keeps the
            // default ProcessDocument of true.
            if (documentResult == DocumentResult.OutDatedFile)
            {
                result.Message.AppendLine(string.Format("File {0} is an out dated document and hence ignored.", fileItem.Url));
                result.ProcessDocument = false;
            }

            //Check wheather the crawled document hasn't been crawled along with its changes
            if (documentResult == DocumentResult.AlreadyCrawled)
            {
                result.Message.AppendLine(string.Format("File {0} has not been modified since last crawl and hence ignored.", fileItem.Url));
                result.ProcessDocument = false;
            }

            //Check wheather we need to update the document processing status
            if (documentResult == DocumentResult.CrawlAgain)
            {
                result.ProcessDocument = true;
            }

            return result;
        }
    }
}
