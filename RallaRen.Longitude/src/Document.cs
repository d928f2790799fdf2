/*
 * Holds a document's session number, GUID, URL and MD5 hash, plus optional collection details.
 * When CollectionUrl is set, the document counts as a collection member: its display URL gets the
 * original file name added, and its identity string gets the file name and the hex hash added.
 * GetDocumentType maps a file extension to a DocumentType by its first three letters.
 */
using System;
using System.IO;
using RallaRen.Longitude.Import.HashCalculation;

namespace RallaRen.Longitude
{
    /// <summary>
    /// Document class, defines a document staged by the ContentIngestor
    /// </summary>
    public class Document : IStoredDocument
    {
        protected string m_OriginalExtension;		
        protected const int HashLength = 16;
        protected byte[] md5Hash;
        protected int sessionID;
        protected Guid documentID;
        protected string documentUrl;
        protected string m_displayUrl;
        protected string m_OriginalFileName;
        protected string m_CollectionUrl;
        protected Guid[] m_RelatedLongitudeIdentifiers;
        protected long m_CollectionSessionId;

        protected Document() { }

        /// <summary>
        /// Copies every field from source. The hash bytes are copied into a new array, so changing
        /// one document's hash leaves the other untouched, while RelatedLongitudeIdentifiers stays
        /// a shared array reference.
        /// </summary>
        protected Document(Document source)
        {
            m_OriginalExtension = source.m_OriginalExtension;
            sessionID = source.sessionID;
            documentID = source.documentID;
            documentUrl = source.documentUrl;
            m_OriginalFileName = source.OriginalFileName;
            m_CollectionUrl = source.CollectionUrl;
            m_displayUrl = source.m_displayUrl;
            m_RelatedLongitudeIdentifiers = source.RelatedLongitudeIdentifiers;
            m_CollectionSessionId = source.CollectionSessionId;

            if (source.MD5Hash != null)
            {
                md5Hash = new byte[source.md5Hash.Length];
                Array.Copy(source.md5Hash, md5Hash, md5Hash.Length);
            }
        }

        public string OriginalExtension
        {
            get { return m_OriginalExtension; }
        }

        public string OriginalFileName
        {
            get { return m_OriginalFileName; }
        }

        public string CollectionUrl
        {
            get { return m_CollectionUrl; }
        }
  
        public Guid[] RelatedLongitudeIdentifiers
        {
            get { return m_RelatedLongitudeIdentifiers; }
        }

        public long CollectionSessionId
        {
            get { return m_CollectionSessionId; }
        }

        /// <summary>
        /// docID must be GUID text that the Guid constructor accepts; otherwise that constructor
        /// throws before the other constructor runs.
        /// </summary>
        public Document(int sessID, string docID, byte[] hash, string docUrl) : this(sessID, new Guid(docID), hash, docUrl)
        {
        }

        public Document(int sessID, Guid docID, byte[] hash, string docUrl)
        {
            documentUrl = docUrl;
            documentID = docID;
            sessionID = sessID;
            md5Hash = hash;
        }

        public int SessionID
        {
            get { return sessionID; }
        }


        public Guid DocumentIdentifier
        {
            get { return documentID; }
        }


        public virtual byte[] MD5Hash
        {
            get { return md5Hash; }
        }

        public string DocumentUrl
        {
            get { return documentUrl; }
			set
			{
				if (value == null || value.Length == 0)
				{
					throw new ArgumentException("The documentUrl cannot be null or empty");
				}
				documentUrl = value;
			}
        }

        /// <summary>
        /// Falls back to documentUrl when no display URL is stored, then appends the original file
        /// name in parentheses for collection members; e.g. URL "a/b.zip" with OriginalFileName
        /// "x.doc" gives "a/b.zip(x.doc)".
        /// </summary>
        public string DisplayUrl
        {
            get
            {
                string displayUrl = m_displayUrl;

                if (string.IsNullOrEmpty(displayUrl))
                {
                    displayUrl = documentUrl;
                }

                if (CollectionUrl != null)
                {
                    displayUrl += string.Format("({0})", OriginalFileName);
                }

                return displayUrl;
            }
            // A null or empty value stores the current documentUrl instead, so later changes to
            // DocumentUrl do not affect the stored display URL.
            set
            {
                m_displayUrl = value;

                if (string.IsNullOrEmpty(m_displayUrl))
                {
                    m_displayUrl = documentUrl;
                }
            }
        }

        public virtual DocumentType Type
        {
            get { return DocumentType.Unknown; }
        }

        /// <summary>
        /// Returns the lower-cased URL alone, or for collection members URL#name#hexhash; e.g.
        /// "A/b.zip", "X.doc" and hash bytes AB CD give "a/b.zip#x.doc#abcd". Two items in one
        /// container therefore differ by name and content.
        /// </summary>
        public string GetDocumentIdentity()
        {
            string id = DocumentUrl;

            if (CollectionUrl != null)
            {
                string hashString = Md5HashCalculator.ToHexString(MD5Hash);
                id = id + string.Format("#{0}#{1}", OriginalFileName, hashString);
            }
            
            return id.ToLower();
        }

        public static DocumentType GetDocumentType(string filePath)
        {
            DocumentType docType = DocumentType.Unknown;

            // The extension is lower-cased and its dot removed, then only its first three
            // characters are matched, so ".docx" maps to MSWord and ".html" is caught by "htm".
            // Math.Min keeps Substring in range for short extensions; a file with no extension
            // gives "" and stays Unknown.
            string extension = Path.GetExtension(filePath).ToLower().TrimStart('.');
            switch (extension.Substring(0, Math.Min(3, extension.Length)))
            {
                case "doc":
                    docType = DocumentType.MSWord;
                    break;
                case "ppt":
                    docType = DocumentType.MSPowerPoint;
                    break;
                case "xls":
                    docType = DocumentType.MSExcel;
                    break;
                case "pdf":
                    docType = DocumentType.PDF;
                    break;
                case "txt":
                    docType = DocumentType.Text;
                    break;
                case "htm":
                case "html":
                    docType = DocumentType.HTML;
                    break;
                case "tif":
                case "tiff":
                    docType = DocumentType.TIFF;
                    break;
            }
            return docType;
        }

	}
}
