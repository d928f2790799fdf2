/*
 * Rejects file items whose extension is missing or not in a configured list, matched
 * case-insensitively with the invariant culture. The list comes from a semicolon-separated string
 * or a sequence and is fixed after construction. An empty list is only logged, not thrown, and
 * then every item is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace RallaRen.CewsFileFilter.FileFilters
{
    /// <summary>
    /// Filters files by file extension
    /// </summary>
    public class FileExtensionFilter : IFileFilter
    {
        /// <summary>
        /// Splits on ';' with no trimming, so "pdf; doc" keeps " doc" with its leading space. An
        /// empty string yields one empty entry, which passes the count checks below. A null string
        /// throws before the chained constructor runs.
        /// </summary>
        public FileExtensionFilter(string includedExtensions)
            : this(includedExtensions.Split(';'))
        {
            m_Logger.DebugFormat("Extension filter: {0}", includedExtensions);
        }

        private readonly List<string> m_SupportedExtensions = new List<string>();

        protected internal FileExtensionFilter(IEnumerable<string> includedExtensions)
        {
            if (includedExtensions == null || includedExtensions.Count() == 0)
            {
                m_Logger.Fatal("Empty extensions list was provided!");
            }
            else
            {
                m_SupportedExtensions.AddRange(includedExtensions);
            }
            if (m_SupportedExtensions == null || m_SupportedExtensions.Count == 0)
            {
                m_Logger.Fatal("Extensions were not loaded! ");
            }
            else
            {
                m_Logger.InfoFormat("{0} extensions were loaded ", m_SupportedExtensions.Count);
            }

        }

        public FileFilterResult ApplyFilter(FileItem fileItem)
        {
            var finalResult = new FileFilterResult();
            finalResult.ProcessDocument = true;

            // An empty extension is rejected here before any lookup, so an empty entry in the list
            // never matches anything.
            if (string.IsNullOrEmpty(fileItem.Extension) ||
                !IsExtensionSupported(fileItem.Extension))
            {
                finalResult.Message.AppendLine(string.Format("File {2} containing document {0} with extension [{1}] which is not supported. File is discarded", fileItem.XmlFileName, fileItem.Extension, fileItem.Url));
                finalResult.ProcessDocument = false;
            }
            return finalResult;
        }

        private bool IsExtensionSupported(string extension)
        {
            return m_SupportedExtensions.Contains(extension, StringComparer.InvariantCultureIgnoreCase);
        }

        private static readonly ILog m_Logger = LogManager.GetLogger(typeof(FileExtensionFilter));
    }
}
