using System;
using System.Security.Cryptography;

namespace RallaRen.CewsFileFilter
{
    /// <summary>
    /// Represents object ready to be used by CEWS indexer
    /// </summary>
    [Serializable]
    public class FileItem
    {
        private byte[] m_Md5Hash;

        #region Public properties

        /// <summary>
        /// File contents
        /// </summary>
        public byte[] Data
        {
            get;
            set;
        }

        /// <summary>
        /// File url for the indexer
        /// </summary>
        public string Url
        {
            get;
            set;
        }

        /// <summary>
        /// Source document MIME type
        /// </summary>
        public string MIMEType
        {
            get;
            set;
        }

        /// <summary>
        /// Source document extension
        /// </summary>
        public string Extension
        {
            get;
            set;
        }

        /// <summary>
        /// Last modification time of the document
        /// </summary>
        public DateTime? LastModifiedTime
        {
            get;
            set;
        }

        /// <summary>
        /// Preview status value
        /// </summary>
        public int PreviewStatusValue
        {
            get;
            set;
        }

        /// <summary>
        /// Content type of the file
        /// </summary>
        public string ContentType
        {
            get;
            set;
        }

        /// <summary>
        /// Content class of the file
        /// </summary>
        public string ContentClass
        {
            get;
            set;
        }

        /// <summary>
        /// Source metadata file name
        /// </summary>
        public string XmlFileName
        {
            get;
            set;
        }

        /// <summary>
        /// MD5 hash of the file, it's lazy because may not be used at all
        /// </summary>
        public byte[] MD5Hash
        {
            get 
            {
                // A null hash is the trigger for computing, so when Data is null the getter
                // returns null and tries again on every call.
                if (m_Md5Hash == null)
                {
                    GenerateMd5Hash();
                }
                return m_Md5Hash;
            }
            set
            {
                // A hash set here is returned as is and is not checked against Data; changing Data
                // later does not refresh it.
                m_Md5Hash = value;
            }
        }

        /// <summary>
        /// Generates MD5 hash from file contents
        /// </summary>
        public void GenerateMd5Hash()
        {
            // With no Data the method does nothing and leaves any earlier hash in place.
            if (Data != null)
            {
                try
                {
                    // The provider is IDisposable but is not disposed here, and a new one is made
                    // on every call.
                    var md5 = new MD5CryptoServiceProvider();
                    m_Md5Hash = md5.ComputeHash(Data);
                }
                catch (Exception ex)
                {
                    // Out of memory is the only case that forces a collection before the exception
                    // is rethrown unchanged.
                    if (ex is OutOfMemoryException)
                    {
                        //Free memory, otherwise block other threads
                        GC.Collect();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// True if item has extension
        /// </summary>
        public bool HasExtension
        {
            get
            {
                // Null and empty both count as no extension.
                return !String.IsNullOrEmpty(Extension);
            }
        }

        /// <summary>
        /// True if item has MIME type
        /// </summary>
        public bool HasMimeType
        {
            get
            {
                return !String.IsNullOrEmpty(MIMEType);
            }
        }

        /// <summary>
        /// True if item is document
        /// </summary>
        public bool? IsDocument { get; set; }

        #endregion
    }
}
