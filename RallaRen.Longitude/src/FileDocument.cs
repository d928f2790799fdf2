using System;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using RallaRen.Longitude.Administration;
using System.Security.Cryptography;

namespace RallaRen.Longitude
{
	/// <summary>
	/// A document that is associated with a file.
	/// </summary>
	[DataContract]
	public class FileDocument : BaseFileDocument
	{
		/// <summary>
		/// The folder is derived from FilePath on every read, so it follows the file after Move or
		/// Transfer updates the path.
		/// </summary>
		public override string Directory
		{
			get
			{
				return Path.GetDirectoryName(FilePath);				
			}
		}

        /// <summary>
        /// Creates an instance of a FileDocument.
        /// </summary>
        /// <param name="longitudeId">The Longitude identifier of the document. This identifier must be able to uniquely identify a document, and it must be consistent between document updates.</param>
        /// <param name="dUrl">The URL of the document. This URL is used for document retrieval, so it must be valid if users are to be able to retrieve the document from search results. This means normal Longitude document security is applied to this document - users will only be able to access it if they satisfy the access control defined for the file type. A FileDocument often wraps a file on disk, and in this case the document URL is a &quot;file://&quot; URL, which only supports anonymous access (file store access control lists are always ignored). Longitude supports a number of other URL types that support native security, which means that the underlying store's security is used to determine whether to serve a document. To define your own URL type, derive from IdocumentAccessor.</param>
        /// <param name="fPath">The physical path to the file</param>
        /// <param name="fName">The file name of the document. For portability, the file name should have no formatting applied to it - just the name and extension (e.g. &quot;Document.pdf&quot; or &quot;Document&quot; if there is no extension).</param>
        /// <param name="contentSourceName">The name of the content source that this document was fetched from.</param>
        /// <param name="lastModifiedDateTime">The last modified date and time of the document.</param>
        /// <param name="sessionId">The identifier of the connector session that formed this document.</param>
        /// <param name="contentType">The document's content type.</param>
        /// <param name="md5Hash">The MD5 hash of the content of the document.</param>
        /// <param name="contentClass">The MSExchange content class of the document.</param>
        public FileDocument(Guid longitudeId, string dUrl, string fPath, string fName, string contentSourceName,
                            DateTime lastModifiedDateTime, int sessionId, string contentType,
							byte[] md5Hash, string contentClass)
            : base(longitudeId, dUrl, fPath, fName, contentSourceName, lastModifiedDateTime, sessionId, contentType, contentClass)
        {
			// Every constructor reads the metadata extension from the current server settings, so
			// a settings change affects only documents created afterwards.
			MetadataFileExtension = ServerSettings.Current.ImportProcess.ImportMetadataFileExtension;
            m_MD5Hash = md5Hash;
        }

		/// <summary>
		/// Creates an instance of a FileDocument.
		/// </summary>
		/// <param name="longitudeId">The Longitude identifier of the document. This identifier must be able to uniquely identify a document, and it must be consistent between document updates.</param>
		/// <param name="dUrl">The URL of the document. This URL is used for document retrieval, so it must be valid if users are to be able to retrieve the document from search results. This means normal Longitude document security is applied to this document - users will only be able to access it if they satisfy the access control defined for the file type. A FileDocument often wraps a file on disk, and in this case the document URL is a &quot;file://&quot; URL, which only supports anonymous access (file store access control lists are always ignored). Longitude supports a number of other URL types that support native security, which means that the underlying store's security is used to determine whether to serve a document. To define your own URL type, derive from IdocumentAccessor.</param>
		/// <param name="fPath">The physical path to the file</param>
		/// <param name="fName">The file name of the document. For portability, the file name should have no formatting applied to it - just the name and extension (e.g. &quot;Document.pdf&quot; or &quot;Document&quot; if there is no extension).</param>
		/// <param name="contentSourceName">The name of the content source that this document was fetched from.</param>
		/// <param name="lastModifiedDateTime">The last modified date and time of the document.</param>
		/// <param name="sessionId">The identifier of the connector session that formed this document.</param>
		/// <param name="contentType">The document's content type.</param>
		/// <param name="contentClass">The MSExchange content class of the document.</param>
        public FileDocument(Guid longitudeId, string dUrl, string fPath, string fName, string contentSourceName,
                            DateTime lastModifiedDateTime, int sessionId, string contentType, string contentClass)
            : base(longitudeId, dUrl, fPath, fName, contentSourceName, lastModifiedDateTime, sessionId, contentType, contentClass)
        {
			MetadataFileExtension = ServerSettings.Current.ImportProcess.ImportMetadataFileExtension;
        }

        /// <summary>
        /// Initializes a partial FileDocument - the file path is supplied, but the LonigtudeId and content source will be populated from the companion metadata file.
        /// </summary>
        /// <param name="fPath">The physical path to the file</param>
        public FileDocument(string fPath)
            : base(fPath)
        {
			MetadataFileExtension = ServerSettings.Current.ImportProcess.ImportMetadataFileExtension;
        }

        /// <summary>
        /// Initializes an empty file document. </summary>
        public FileDocument()
        {
			MetadataFileExtension = ServerSettings.Current.ImportProcess.ImportMetadataFileExtension;
        }

        protected override void GetFileLastModifiedDateTime()
        {
            LastModifiedDateTime = File.GetLastWriteTime(FilePath);
        }

        protected override void GetFileName()
        {
            FileName = Path.GetFileName(FilePath);
        }

        protected sealed override bool CheckFileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Deletes the content file first and then its metadata file; a missing content file throws
        /// before anything is removed, while a missing metadata file is silently skipped.
        /// </summary>
        public override void Delete()
        {
            if (!File.Exists(FilePath))
                throw new FileNotFoundException(String.Format("Unable to delete the file '{0}'",FilePath), FilePath);
            File.Delete(FilePath);
			string metaFilename = GetMetadataFilename();
			if (File.Exists(metaFilename))
			{	
				File.Delete(metaFilename);
			}
        }

        /// <summary>
        /// An empty file is removed from disk before the exception is thrown, so callers that catch
        /// it must not expect the file to still exist.
        /// </summary>
        public override void EnsureFileIsNotEmpty()
        {
            FileInfo info = new FileInfo(FilePath);

            if (info.Length == 0)
            {
                File.Delete(FilePath);
                throw new Exception(String.Format("File {0} deleted because it is empty", FilePath));
            }
        }

        /// <summary>
        /// Renames the file to the temporary-folder name in the target directory and writes a fresh
        /// metadata file there instead of moving the old one.
        /// </summary>
        public override string Move(string targetDirectory)
        {
            //See if the target directory exists
            if (!System.IO.Directory.Exists(targetDirectory))
                throw new DirectoryNotFoundException("Cannot find the target directory");

			string moveToPath = Path.Combine(targetDirectory, CalculateFileNameForTempFolder());
            // The metadata path is computed before the move, while FilePath still points at the
            // source.
            string moveMetaTo = GetMetadataFilename(targetDirectory, moveToPath);
			File.Move(FilePath, moveToPath);
			// FilePath must be updated before SaveProperties so the written metadata records the
			// new location.
			FilePath = moveToPath;

			SaveProperties(moveMetaTo);
			return moveMetaTo;
        }

        /// <summary>
        /// Unlike Move, this keeps the original file name and carries the existing metadata file
        /// along, writing a new one only when none exists.
        /// </summary>
        public override void Transfer(string targetDirectory)
        {
            string moveToPath = Path.Combine(targetDirectory, Path.GetFileName(FilePath));

            //See if the target directory exists
			if (!System.IO.Directory.Exists(targetDirectory))
				throw new DirectoryNotFoundException("Cannot find the target directory '" + targetDirectory + "'");
            //See if source file exists
            if (!File.Exists(FilePath))
                throw new FileNotFoundException("Cannot find source file: '" + FilePath + "'");
            // The metadata name is taken from the source location before FilePath changes, so it
            // still finds the companion file beside the original.
            string metaFile = GetMetadataFilename();

            File.Move(FilePath, moveToPath);
            FilePath = moveToPath;

			// If the metadata move fails here, the content file has already moved and FilePath
			// already points to the target.
			if (File.Exists(metaFile))
			{
			    File.Move(metaFile, Path.Combine(targetDirectory, Path.GetFileName(metaFile)));
			}
			else
			{
				metaFile = Path.Combine(targetDirectory, Path.GetFileName(metaFile));
				SaveProperties(metaFile);
			}
        }

		public override string GetContentAsAString()
		{
            return File.ReadAllText(FilePath);
		}

        protected override void GetFileSize()
        {
            FileSize = new System.IO.FileInfo(FilePath).Length;
        }


        public override void Save()
		{
			string filename = GetMetadataFilename();
            SaveProperties(filename);
		}

		/// <summary>
		/// Overwrites any existing file at filePath. The element order here is the layout the
		/// metadata reader expects, so keep it in step when adding fields.
		/// </summary>
		private void SaveProperties(string filePath)
		{
			// Write the XML file
			using ( XmlTextWriter xmlWriter = new XmlTextWriter(filePath, System.Text.Encoding.UTF8))
			{
				xmlWriter.WriteStartDocument(true);
				xmlWriter.WriteStartElement("Document");
				// The "B" format writes the Guid in braces, for example
				// {00000000-0000-0000-0000-000000000000}.
				xmlWriter.WriteElementString(LongitudeIdentifierNodeName, DocumentIdentifier.ToString("B"));
				xmlWriter.WriteElementString(DocumentUrlNodeName, DocumentUrl);
				xmlWriter.WriteElementString(FilePathNodeName, FilePath);
                xmlWriter.WriteElementString(SessionIdNodeName, SessionID.ToString());
                // Uses the current culture's date format, so the text depends on the machine's
                // regional settings.
                xmlWriter.WriteElementString(LastModifiedDateTimeNodeName, System.Convert.ToString(LastModifiedDateTime));
				xmlWriter.WriteElementString(ContentSourceNameNodeName, ContentSource);
				xmlWriter.WriteElementString(ContentTypeNodeName, ContentType);
				xmlWriter.WriteElementString(ContentClassNodeName, ContentClass);

				xmlWriter.WriteStartElement(HashNodeName);
				// WriteBinHex writes two hex characters per byte, so a 16-byte MD5 hash becomes 32
				// characters; a null hash throws on its Length.
				xmlWriter.WriteBinHex(MD5Hash, 0, MD5Hash.Length);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteEndDocument();
			}
		}

        /// <summary>
        /// Any failure, including a missing file, is logged as a warning and rethrown as
        /// InvalidOperationException without the original as inner exception.
        /// </summary>
        protected override byte[] GenerateMD5Hash(string fileName)
        {
            byte[] fileHash;
            try
            {
                MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider();
                // Opened read-only with FileShare.Read so other readers may keep the file open
                // while it is hashed.
                using (FileStream file = new FileStream(fileName, FileMode.Open,
                                                        FileAccess.Read,
                                                        FileShare.Read, 4096, true))
                {
                    fileHash = MD5.ComputeHash(file);
                }
            }
            catch (Exception ex)
            {
                String exMessage = String.Format("Exception during making hash in FileDocument.GenerateMD5Hash for {0} file ", fileName);
                LogHelper.WriteWarning(ex.Message, exMessage, m_FileDocumentTrace);
                // An out-of-memory failure forces a collection before rethrowing, to free buffers
                // from the failed hash.
                if (ex is OutOfMemoryException)
                    GC.Collect();
                throw new InvalidOperationException(exMessage);
            }

            return fileHash;
        }

    }
}
