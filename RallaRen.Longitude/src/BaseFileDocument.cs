using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using RallaRen.Longitude.Administration;
using RallaRen.Longitude.Import;

namespace RallaRen.Longitude
{
    /// <summary>
    /// Provides an abstraction to file path, since not all file systems
    /// support direct access
    /// </summary>
    [DataContract]
    public abstract class BaseFileDocument : IFileDocument
    {
        #region Fields

        public const string LongitudeIdentifierNodeName = "LongitudeIdentifier";
        public const string DocumentUrlNodeName = "DocumentUrl";
        public const string FilePathNodeName = "FilePath";
        public const string HashNodeName = "Hash"; 
        public const string SessionIdNodeName = "SessionId";
        public const string LastModifiedDateTimeNodeName = "LastModifiedDateTime";
        public const string ContentTypeNodeName = "ContentType";
        public const string ContentClassNodeName = "ContentClass";  
        public const string ContentSourceNameNodeName = "ContentSource";
       
        /// <summary>
        /// A one-byte marker meaning that hashing failed; callers compare against this instance and
        /// should not write to it.
        /// </summary>
        public static readonly byte[] HashWasNotGenerated = new byte[1];
        
        [DataMember] protected byte[] m_MD5Hash;
        [DataMember] protected string m_DocumentUrl;
        [DataMember] protected Guid m_DocumentID;
        
        /// <summary>
        /// The switch named "FileDocument" is read from application configuration and controls the
        /// warnings written during hashing.
        /// </summary>
        protected readonly TraceSwitch m_FileDocumentTrace = new TraceSwitch("FileDocument", "Trace work with documents");
        #endregion

        #region Properties

        /// <summary>
        /// A path for document on the local file system
        /// Example: \\file_server\folder\{049DC01C-2DBC-4D48-BAD8-68D4AA1149D3}\bid.pdf
        /// </summary>
        [DataMember]
        public string FilePath { get; protected internal set; }


        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// Content type in format "type/subtype".
        /// </summary>
        [DataMember]
        public string ContentType { get; set; }

        /// <summary>
        /// Item class, like "Document.Report". Source manages these classes.
        /// </summary>
        [DataMember]
        public string ContentClass { get; set; }

        /// <summary>
        /// File size in bytes
        /// </summary>
        [DataMember]
        public long FileSize { get; protected set; }

        /// <summary>
        /// For containers - true if the container has attachments
        /// </summary>
        [DataMember]
        public bool? HasAttachments { get; set; }

        /// <summary>
        /// For containers - true if the attachments were OCR'ed
        /// </summary>
        [DataMember]
        public bool? BeOCRed { get; set; }

        public string DocumentUrl
        {
            get { return m_DocumentUrl;}
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("The documentUrl cannot be null or empty");
                }
                m_DocumentUrl = value;
            }
        }

        public Guid DocumentIdentifier
        {
            get { return m_DocumentID; }
        }

        /// <summary>
        /// The last modified time of this document found by the connector.
        /// </summary>
        [DataMember]
        public DateTime LastModifiedDateTime { get; set; }

        /// <summary>
        /// The name of the content source that indexed the document (BCS, E-mail, etc)
        /// </summary>
        [DataMember]
        public string ContentSource { get; set; }

        /// <summary>
        /// Get the display name and metadata file name for this file document
        /// </summary>
        public virtual string DisplayName 
        {
            get { return FilePath; }
        }

        /// <summary>
        /// Initially created session ID
        /// </summary>
        [DataMember]
        public int SessionID { get; protected set; }

        /// <summary>
        /// An original file extension. MS SharePoint creates different files, then converts themto PDF and finally TIFF.
        /// This property is a help to indicate original document type.
        /// </summary>
        [DataMember]
        public string OriginalExtension { get; protected set; }

        /// <summary>
        /// Returns a MD5 hash (16 bytes) of the file content
        /// </summary>
        public byte[] MD5Hash
        {
            get
            {
                // The hash is computed lazily on first read and may do file I/O then; after a
                // failure this returns HashWasNotGenerated, not null.
                if (m_MD5Hash == null)
                {
                    PreComputeMD5Hash();
                }

                return m_MD5Hash;
            }
        }

        /// <summary>
        /// An extension for metadata file
        /// </summary>
        public string MetadataFileExtension { get; set; }

        #endregion

        #region Public/Protected methods

        /// <summary>
        /// We precompute MD5 hash as we don't want to keep in memory the whole content
        /// </summary>
        public void PreComputeMD5Hash()
        {
            if (m_MD5Hash == null)
            {
                try
                {
                    m_MD5Hash = GenerateMD5Hash(FilePath);
                }
                catch (Exception exp)
                {
                    // After an OutOfMemoryException, memory is reclaimed and the hash retried
                    // once; a second failure is only logged.
                    if (exp is OutOfMemoryException)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        try
                        {
                            m_MD5Hash = GenerateMD5Hash(FilePath);
                        }
                        catch (Exception exp2)
                        {
                            string message = string.Format("Exception during making hash in FileDocument.GenerateMD5Hash for {0} file ", FilePath); ;
                            LogHelper.WriteWarning(exp2.Message, message, m_FileDocumentTrace);
                        }
                    }
                    else
                    {
                        string message = string.Format("Exception during making hash in FileDocument.GenerateMD5Hash for {0} file ", FilePath);
                        LogHelper.WriteWarning(exp.Message, message, m_FileDocumentTrace);
                    }
                }
                finally
                {
                    //Set md5hash to zero array to avoid double GenerateMD5Hash call 
                    if (m_MD5Hash == null)
                        m_MD5Hash = HashWasNotGenerated;
                }
            }
        }

        /// <summary>
        /// Calls the path constructor first, which parses SessionID and the id from the file name;
        /// the explicit arguments then override those values.
        /// </summary>
        protected BaseFileDocument(Guid longitudeId, string dUrl, string fPath, string fName, string contentSourceName,
                                  DateTime lastModifiedDateTime, int sessionId, string contentType, string contentClass)
            : this(fPath)
        {
            m_DocumentUrl = dUrl;

            FilePath = fPath;

            SessionID = sessionId;

            LastModifiedDateTime = lastModifiedDateTime;

            ContentSource = contentSourceName;

            ContentType = contentType;

            ContentClass = contentClass;

            m_DocumentID = longitudeId;

            FileName = fName;
        }

        /// <summary>
        /// CheckFileExists, ParseFileName and the Get* hooks run inside the constructor, so derived
        /// overrides execute before the derived constructor body.
        /// </summary>
        protected BaseFileDocument(string fPath)
            : this()
        {
            if (!CheckFileExists(fPath))
            {
                throw new FileNotFoundException("Unable to find the file specified", fPath);
            }

            OriginalExtension = Path.GetExtension(fPath);
            FilePath = fPath;
            
            int sessionId;
            Guid longitudeId;
            string fileName;
            // Throws FormatException unless the name has the form "session-{guid}-name".
            ParseFileName(fPath, out sessionId, out longitudeId, out fileName);

            SessionID = sessionId;
            m_DocumentID = longitudeId;

            GetFileLastModifiedDateTime();
            GetFileName();
            GetFileSize();
        }

        protected BaseFileDocument()
        {
        }

        /// <summary>
        /// Equality and hash code use DocumentUrl only, so two documents with the same URL are
        /// equal; GetHashCode throws if the URL is null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is BaseFileDocument)
            {
                return Equals((BaseFileDocument) obj);
            }
            return base.Equals(obj);
        }

        /// <summary>
        /// Throws NullReferenceException when other is null.
        /// </summary>
        public bool Equals(BaseFileDocument other)
        {
            return other.DocumentUrl == DocumentUrl;
        }

        public override int GetHashCode()
        {
            return DocumentUrl.GetHashCode();
        }

        public static void ParseFileName(string fileName, out int sessionID, out Guid documentID, out string originalFileName)
        {
            // IgnorePatternWhitespace removes the spaces and the tab inside the pattern, so names
            // look like "12-{guid}-report.pdf"; the match is not anchored.
            GroupCollection attrGroups = Regex.Match(Path.GetFileName(fileName), @"(?<SessID>\d+)-(?<DocID>\{	[\d\w]{8}-[\d\w]{4}-[\d\w]{4}-[\d\w]{4}-[\d\w]{12} \})-(?<FileName>.*)",
                                        RegexOptions.IgnorePatternWhitespace).Groups;
            if ((attrGroups["SessID"] != null) || (attrGroups["DocID"] != null))
            {
                if (attrGroups["SessID"].Success && attrGroups["DocID"].Success)
                {
                    // int.Parse throws OverflowException for a session number longer than an int
                    // can hold.
                    sessionID = int.Parse(attrGroups["SessID"].ToString());
                    try
                    {
                        documentID = new Guid(attrGroups["DocID"].ToString());
                    }
                    catch (FormatException exp)
                    {
                        throw new FormatException("Unable to extract the DocumentID", exp);
                    }
                    originalFileName = attrGroups["FileName"].Value;
                    return;
                }
            }
            throw new FormatException("Unable to extract the Session ID and/or Document ID from fileName");
        }

        /// <summary>
        /// This uses the same pattern as ParseFileName but does not check that the GUID text or
        /// session number will parse.
        /// </summary>
        public static bool IsFileToProcess(string fileName)
        {
            GroupCollection attrGroups = Regex.Match(Path.GetFileName(fileName), @"(?<SessID>\d+)-(?<DocID>\{	[\d\w]{8}-[\d\w]{4}-[\d\w]{4}-[\d\w]{4}-[\d\w]{12} \})-(?<FileName>.*)",
                                        RegexOptions.IgnorePatternWhitespace).Groups;
            if ((attrGroups["SessID"] != null) || (attrGroups["DocID"] != null))
            {
                if (attrGroups["SessID"].Success && attrGroups["DocID"].Success)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Delete the file governed by this FileDocument
        /// </summary>
        public virtual void Delete()
        {
            throw new NotImplementedException("Delete method is not implemented in the BaseFileDocument class");
        }

        public virtual void EnsureFileIsNotEmpty()
        {
            throw new NotImplementedException("EnsureFileIsNotEmpty method is not implemented in the BaseFileDocument class");
        }

        /// <summary>
        /// Move the file governed by this FileDocument to the given directory
        /// </summary>
        public virtual string Move(string targetDirectory)
        {
            throw new NotImplementedException("Move method is not implemented in the BaseFileDocument class");
        }

        public virtual void Transfer(string targetDirectory)
        {
            throw new NotImplementedException("Transfer method is not implemented in the BaseFileDocument class");
        }

        /// <summary>
        /// Return the quarantine directory for the given scope 
        /// </summary>
        public abstract string Directory { get; }

        /// <summary>
        /// Once of the derived class needs to provide a specific implementation of this method that
        /// performs the file existence initialization depending on where the file resides
        /// </summary>
        protected virtual bool CheckFileExists(string path)
        {
            throw new NotImplementedException("CheckFileExists method is not implemented");
        }

        /// <summary>
        /// Produces names such as "0012-{GUID}-1.pdf"; these parse back through ParseFileName with
        /// the original name "1.pdf".
        /// </summary>
        protected string CalculateFileNameForTempFolder()
        {
            return String.Format("{0}-{1}-1{2}", SessionID.ToString("0000"), "{" + DocumentIdentifier.ToString().ToUpper() + "}",
                                 OriginalExtension);
        }

        protected string GetMetadataFilename()
        {
            return GetMetadataFilename(Directory, DisplayName);
        }

        /// <summary>
        /// Keeps only the base name, so "a.pdf" becomes "a.xml" when the extension is "xml"; the
        /// configured default applies when MetadataFileExtension is empty.
        /// </summary>
        protected string GetMetadataFilename(string directory, string filename)
        {
            string metadataFileExtension = string.IsNullOrEmpty(MetadataFileExtension) ? 
                ServerSettings.Current.ImportProcess.ImportMetadataFileExtension :
                MetadataFileExtension;

            return Path.Combine(directory, string.Format("{0}.{1}",
                Path.GetFileNameWithoutExtension(filename),
                metadataFileExtension));
        }

        protected virtual void GetFileLastModifiedDateTime()
        {
            throw new NotImplementedException("GetFileLastModifiedDateTime is not implemented in the base class");
        }

        protected virtual void GetFileName()
        {
            throw new NotImplementedException("GetFileName is not implemented in the base class");
        }

        /// <summary>
        /// Like IFilter getter but not streaming - grab all the characters out in the string.
        /// Warning: this is really only intended for small text documents - it introduces
        ///          some high memory pressure for large content such as attachments.
        /// </summary>
        /// <returns>A string of all the content that could be pulled out of the file</returns>
        public virtual string GetContentAsAString()
        {
            return String.Empty;
        }

        protected virtual void GetFileSize()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Save the file
        /// </summary>
        public virtual void Save()
        {
            throw new NotImplementedException("Save method is not implemented in the BaseFileDocument class");
        }

        #endregion

        #region Private Methods

        protected virtual byte[] GenerateMD5Hash(string fileName)
        {
            throw new NotImplementedException("GenerateMD5Hash method is not implemented in the BaseFileDocument class");
        }

        protected string ByteArrayToHexa(byte[] arrInput)
        {
            int i;
            // The capacity is only an initial size; each byte adds two uppercase hex characters.
            StringBuilder sOutput = new StringBuilder(arrInput.Length);
            for (i = 0; i < arrInput.Length; i++)
            {
                sOutput.Append(arrInput[i].ToString("X2"));
            }
            return sOutput.ToString();
        }

        #endregion
    }
}
