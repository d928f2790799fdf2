/*
 * Accepts a file item only when its MIME type appears in an XML MIME-type table, then sets the
 * item's extension to the one the table gives for that type. The public constructor reads the
 * table from a file path and also stores a semicolon-separated extension list. If the table can't
 * be loaded, the failure is only logged, and every item is later rejected as having no MIME type.
 * The item is changed in place, so any filter that runs after this one in FileFilterFactory sees
 * the replaced extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RallaRen.CewsFileFilter.MIMETypes;
using log4net;

namespace RallaRen.CewsFileFilter.FileFilters
{
    public class MimeTypeFilter : IFileFilter
    {
        private readonly MIMETypeExtensionPairCollection m_SupportedMIMETypes;
        /// <summary>
        /// Reads the file first. A missing file gives an empty string, which the next constructor
        /// logs as fatal instead of throwing.
        /// </summary>
        public MimeTypeFilter(string mimesXmlPath, string includedExtensions)
            : this(ReadMIMETypes(mimesXmlPath), includedExtensions.Split(';'))
        {
        }

        private readonly List<string> m_SupportedExtensions = new List<string>();

        protected internal MimeTypeFilter(string includedMIMETypes, IEnumerable<string> includedExtensions)
        {
            if (!string.IsNullOrEmpty(includedMIMETypes))
            {
                // Malformed XML makes XmlSerializer throw InvalidOperationException, which escapes
                // the constructor.
                m_SupportedMIMETypes = MIMETypeExtensionPairCollection.Deserialize(includedMIMETypes);
            }
            else
            {
                m_Logger.Fatal("Empty MIME types list was provided!");
            }

            if (m_SupportedMIMETypes == null)
            {
                m_Logger.Fatal("MIME types were not loaded! ");
            }
            else
            {
                m_Logger.InfoFormat("{0} MIME types were loaded ", m_SupportedMIMETypes.MIMETypes.Count);
            }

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
            // A null table also lands in the else branch, so when no table is loaded every item is
            // rejected with the "no MIMEType" message.
            if (!String.IsNullOrEmpty(fileItem.MIMEType) && m_SupportedMIMETypes != null)
            {
                if (!IsMIMETypeSupported(fileItem.MIMEType))
                {
                    finalResult.Message.AppendLine(String.Format("File {2} containing document {0} with MIME type [{1}] which is not supported. File is discarded", fileItem.XmlFileName, fileItem.MIMEType, fileItem.Url));
                    finalResult.ProcessDocument = false;
                    return finalResult;
                }
                var extension = GetMIMETypeExtension(fileItem.MIMEType);
                // After this step the item's extension always equals the table's. For example, an
                // item with extension "htm" whose type maps to "html" leaves as "html".
                if (String.IsNullOrEmpty(fileItem.Extension) || fileItem.Extension != extension)
                {
                    fileItem.Extension = extension;
                }
            }
            else
            {
                finalResult.Message.AppendLine(String.Format("File {1} containing document {0} has no MIMEType", fileItem.XmlFileName, fileItem.Url));
                finalResult.ProcessDocument = false;
            }
            return finalResult;
        }

        private bool IsMIMETypeSupported(string mime)
        {
            return m_SupportedMIMETypes.HasMIMEType(mime);
        }

        private string GetMIMETypeExtension(string mime)
        {
            // Compares names case-insensitively using the invariant culture.
            Func<MIMETypeExtensionPair, bool> filter = (MIMETypeExtensionPair m) => string.Compare(m.Name, mime, StringComparison.InvariantCultureIgnoreCase) == 0;
            try
            {
                return m_SupportedMIMETypes.MIMETypes.Single(filter).Extension;
            }
            catch (InvalidOperationException)
            {
                // Single throws when more than one entry has this name, and in that case the first
                // matching entry's extension is used.
                return m_SupportedMIMETypes.MIMETypes.Where(filter).First().Extension;
            }
        }

        private bool IsExtensionSupported(string extension)
        {
            return m_SupportedExtensions.Contains(extension, StringComparer.InvariantCultureIgnoreCase);
        }

        private static string ReadMIMETypes(string path)
        {
            string result = String.Empty;
            m_Logger.InfoFormat("Current directory: {0}", Directory.GetCurrentDirectory());
            if (!string.IsNullOrEmpty(path))
            {
                // A relative path is resolved against the directory of the executing assembly, not
                // the current directory, which is only logged.
                if (!Path.IsPathRooted(path))
                {
                    string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    m_Logger.DebugFormat("Path is relative. Current exe directory: {0}", exeDir);
                    path = Path.Combine(exeDir, path);
                }

                m_Logger.DebugFormat("Trying to read '{0}' file", path);

                if (File.Exists(path))
                {
                    result = File.ReadAllText(path);
                    m_Logger.DebugFormat("Loaded mimeTypes content:\n{0}", result);
                }
                else
                {
                    m_Logger.ErrorFormat("MIME types file '{0}' was not found!", path);
                }
            }
            else
            {
                m_Logger.Warn("MIME types filename is not provided ('MIMETypesFile' setting). Please check the configuration file.");
            }
            return result;
        }

        private static readonly ILog m_Logger = LogManager.GetLogger(typeof(MimeTypeFilter));
    }
}
