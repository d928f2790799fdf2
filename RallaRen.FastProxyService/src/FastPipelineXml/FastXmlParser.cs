using RallaRen.CewsFileFilter;
using System;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace RallaRen.FastProxyService.FastPipelineXml
{
    /// <summary>
    /// Provides methods to extract file data from Microsoft FAST pipeline
    /// external XML files.
    /// </summary>
    public class FastXmlParser
    {
        /// <summary>
        /// Creates a property that matches the file URL
        /// </summary>
        /// <returns>The URL property</returns>
        private static Property CreateUrlProperty()
        {
            Property result = new();
            // The Url, Data, MIME and preview status properties each map to a single crawled
            // property, so a missing entry in the export leaves the value null with no fallback.
            result.AddCrawledPropertyMapping(StandardPropertySet, "url");
            return result;
        }

        /// <summary>
        /// Creates a property that matches the file data
        /// </summary>
        /// <returns>The Data property</returns>
        private static Property CreateDataProperty()
        {
            Property result = new();
            result.AddCrawledPropertyMapping(StandardPropertySet, "data");
            return result;
        }

        /// <summary>
        /// Creates a property that matches the file MIME type
        /// </summary>
        /// <returns>The MIME-Type property</returns>
        private static Property CreateMIMEProperty()
        {
            Property result = new();
            result.AddCrawledPropertyMapping(MimePropertySet, "mime");
            return result;
        }

        /// <summary>
        /// Get PreviewStatusValue property
        /// </summary>
        /// <returns>PreviewStatusValue property</returns>
        private static Property PreviewStatusValueProperty()
        {
            Property result = new();
            // Only the mapping carried by this one property set is read; if the export omits it,
            // ReadActionType reports -1 rather than a default status.
            result.AddCrawledPropertyMapping(PreviewStatusValueFastMappedPropertySet, "PreviewStatusValue");
            return result;
        }

        /// <summary>
        /// Creates a property that matches the file extension
        /// </summary>
        /// <returns>The Extension property</returns>
        private static Property CreateExtensionProperty()
        {
            Property result = new();
            // Several mappings are registered for the same value; which one wins when more than
            // one is present depends on Property.GetValue, so keep the order as listed.
            result.AddCrawledPropertyMapping(ConnectorPropertySet, "escbase_fileextension");
            result.AddCrawledPropertyMapping(BasicPropertySet, "FileExtension");
            result.AddCrawledPropertyMapping(OwsPropertySet, "ows_File_x0020_Type");
            result.AddCrawledPropertyMapping(OwsPropertySet, "ows_FileType");
            return result;
        }

        /// <summary>
        /// Creates a property that contains the last modification date of the file
        /// </summary>
        /// <returns>The Write property</returns>
        private static Property CreateWriteProperty()
        {
            Property result = new();
            // Mappings can be numeric property identifiers or string names; the numbers identify
            // the property within its set and must match what the pipeline writes.
            result.AddCrawledPropertyMapping(OfficePropertySet, 13);
            result.AddCrawledPropertyMapping(BasicForWritePropertySet, 14);
            result.AddCrawledPropertyMapping(BasicPropertySet, 16);
            result.AddCrawledPropertyMapping(OwsPropertySet, "ows_Modified");
            result.AddCrawledPropertyMapping(OutsideInPropertySet, "last_save_date");
            result.AddCrawledPropertyMapping(OutsideInPropertySet, "revision_date");
            result.AddCrawledPropertyMapping(EnterpriseCrawlerPropertySet, "rss.pubdate");
            result.AddCrawledPropertyMapping(EnterpriseCrawlerPropertySet, "http_lastmodified");
            result.AddCrawledPropertyMapping(LotusNotesPropertySet, "lastmodified");
            result.AddCrawledPropertyMapping(NotesPropertySet, "lastaccessed");
            // The crawl time is listed last, so it is only an option when none of the actual
            // modification or save dates are present.
            result.AddCrawledPropertyMapping(OutsideInPropertySet, "DateTime");
            result.AddCrawledPropertyMapping(EnterpriseCrawlerPropertySet, "crawltime");
            return result;
        }

        /// <summary>
        /// Creates a property that maps to content type
        /// </summary>
        /// <returns>Property that maps to content type</returns>
        private static Property CreateContentTypeProperty()
        {
            Property result = new();
            result.AddCrawledPropertyMapping(OwsPropertySet, "ows_ContentType");
            return result;
        }

        /// <summary>
        /// Creates a property that map to content class
        /// </summary>
        /// <returns>Property that may to content class</returns>
        private static Property CreateContentClassProperty()
        {
            Property result = new();
            // Three property sets share the same "DAV:contentclass" name, so the GUID is what
            // tells them apart.
            result.AddCrawledPropertyMapping(Sharepoint1ForContentClassPropertySet, "DAV:contentclass");
            result.AddCrawledPropertyMapping(Sharepoint2ForContentClassPropertySet, "DAV:contentclass");
            result.AddCrawledPropertyMapping(BasicForContentClassPropertySet, "DAV:contentclass");
            // The two mail mappings differ only in the case of "class"; both spellings are kept as
            // separate names.
            result.AddCrawledPropertyMapping(Mail1ForContentClassPropertySet, "Content-Class");
            result.AddCrawledPropertyMapping(Mail2ForContentClassPropertySet, "Content-class");
            return result;
        }

        /// <summary>
        /// PropertySet of standard well-known properties
        /// </summary>
        private static readonly Guid StandardPropertySet =
            new("11280615-f653-448f-8ed8-2915008789f2");

        /// <summary>
        /// PropertySet of file properties from the OWS protocol that is supported by SharePoint
        /// </summary>
        private static readonly Guid OwsPropertySet
            = new("00130329-0000-0130-c000-000000131346");

        /// <summary>
        /// PropertySet of properties from the basic Oclass
        /// </summary>
        private static readonly Guid BasicPropertySet = new("0b63e343-9ccc-11d0-bcdb-00805fccce04");

        /// <summary>
        /// PropertySet of properties from the FAST Query Language (FQL) properties
        /// </summary>
        private static readonly Guid ConnectorPropertySet = new("2014d5e9-5dcb-43d0-bcc8-090d134a29f2");

        /// <summary>
        /// PropertySet of MIME properties
        /// </summary>
        private static readonly Guid MimePropertySet = new("7262a2f9-30d0-488f-a34a-126584180f74");

        /// <summary>
        /// PropertySet of file access/write properties that are set by Office applications
        /// </summary>
        private static readonly Guid OfficePropertySet = new("f29f85e0-4ff9-1068-ab91-08002b27b3d9");

        /// <summary>
        /// PropertySet of file access properties that are stored in the Basic property schema
        /// </summary>
        private static readonly Guid BasicForWritePropertySet = new("b725f130-47ef-101a-a5f1-02608c9eebac");

        /// <summary>
        /// PropertySet of properties from Microsoft Outside In content your
        /// engine(Microsoft Windows Desktopsearch) and Exchange
        /// </summary>
        private static readonly Guid OutsideInPropertySet = new("0f451d82-37a2-4831-a5d7-e5d57c3ad793");

        /// <summary>
        /// PropertySet of access properties from the web crawler of the Microsoft Search product
        /// </summary>
        private static readonly Guid EnterpriseCrawlerPropertySet = new("63e90878-0292-490d-8b7c-f3905a8b65fd");

        /// <summary>
        /// PropertySet of definitions of Lotus Notes properties
        /// </summary>
        private static readonly Guid LotusNotesPropertySet = new("274716fd-5f36-42e2-a168-c2ef6faa3044");

        /// <summary>
        /// PropertySet of definitions of Domino properties
        /// </summary>
        private static readonly Guid NotesPropertySet = new("a373e438-7a87-11d3-b1c1-00c04f68155c");

        /// <summary>
        /// PropertySet of definitions of SharePoint s access and write properties
        /// </summary>
        private static readonly Guid Sharepoint1ForContentClassPropertySet
            = new("00140329-0000-0140-c000-000000141446");

        /// <summary>
        /// PropertySet of definitions of SharePoint s access and write properties
        /// </summary>
        private static readonly Guid Sharepoint2ForContentClassPropertySet
            = new("00020329-0000-0000-c000-000000000046");

        /// <summary>
        ///  PropertySet of definitions of Microsoft Windows desktopsearch access and write properties
        /// </summary>
        private static readonly Guid BasicForContentClassPropertySet = BasicPropertySet;

        /// <summary>
        ///  PropertySet properties for message application
        /// </summary>
        private static readonly Guid Mail1ForContentClassPropertySet
            = new("00020386-0000-0000-c000-000000000046");

        /// <summary>
        ///  PropertySet properties for Outlook email addresses
        /// </summary>
        private static readonly Guid Mail2ForContentClassPropertySet
            = new("aa568eec-e0e5-11cf-8fda-00aa00a14f93");

        /// <summary>
        /// The preview status is read from this set alone; changing the GUID stops every file from
        /// yielding a status.
        /// </summary>
        private static readonly Guid PreviewStatusValueFastMappedPropertySet =
            new("64ae120f-487d-445a-8d5a-5258f99cb970");

        /// <summary>
        /// The URL property
        /// </summary>
        private static readonly Property m_UrlProperty = CreateUrlProperty();

        /// <summary>
        /// The Data property
        /// </summary>
        private static readonly Property m_DataProperty = CreateDataProperty();

        /// <summary>
        /// The file extension property
        /// </summary>
        private static readonly Property m_ExtensionProperty = CreateExtensionProperty();

        /// <summary>
        /// Get the preview status
        /// </summary>
        private static readonly Property m_PreviewStatusValue = PreviewStatusValueProperty();

        /// <summary>
        /// The MIME-type data property
        /// </summary>
        private static readonly Property m_MIMETypeProperty = CreateMIMEProperty();

        /// <summary>
        /// Gets a property that contains the last write time of a file
        /// </summary>
        private static readonly Property m_WriteProperty = CreateWriteProperty();

        /// <summary>
        /// Gets a property that contains the content type of a file
        /// </summary>
        private static readonly Property m_ContentTypeProperty = CreateContentTypeProperty();

        /// <summary>
        /// Gets a property that contains the content class of a file
        /// </summary>
        private static readonly Property m_ContentClassProperty = CreateContentClassProperty();

        /// <summary>
        /// Reads the last modification date of the file contained in the data, if available.
        /// </summary>
        /// <param name="doc">The XML document containing the file data</param>
        /// <returns>The date of last modification (UTC), if any; otherwise <see langword="null"/></returns>
        private static DateTime? ReadLastModificationTimeProperty(XDocument doc)
        {
            // The raw string is kept so that a failed parse can be retried on part of it.
            var value = m_WriteProperty.GetValue(doc);
            var result = ConvertToDateTime(value);
            // The retry only runs when a value was present but unparsable; a missing value returns
            // null straight away.
            if (!result.HasValue && value is not null)
            {
                /*      *
                 * The value doesn't match the expected format, so try splitting on a 
                 * paragraph separator, and see if the first part will be interpreted
                 * correctly.
                 *      */
                result = ConvertToDateTime(value.Split('\u2029')[0]);
            }
            return result;
        }

        /// <summary>
        /// Converts a string containing a date/time (in US format, 
        /// in UTC) to a DateTime instance.
        /// </summary>
        /// <param name="value">The value to be converted to a DateTime instance</param>
        /// <returns>The last modification time, if it could be determined; otherwise <see langword="null"/>.</returns>
        private static DateTime? ConvertToDateTime(string? value)
        {
            if (value is not null)
            {
                /*      *
                 * Replace commas by periods, because the comma seems to
                 * confuse the DateTime parser in certain web server configurations. Note that
                 * there is a number after the at least one comma, expressing fractions of seconds
                 * or something -- that throws the parsing code off its stride.
                 * Terrible kludge.
                 *      */

                value = value.Replace(',', '.');
                // Parsing is culture-invariant, so the server locale does not change how dates are
                // read; AssumeUniversal treats a value with no zone as UTC.
                if (DateTime.TryParse(value, CultureInfo.InvariantCulture, 
                    DateTimeStyles.AllowLeadingWhite | 
                    DateTimeStyles.AllowTrailingWhite | 
                    DateTimeStyles.AllowInnerWhite | 
                    DateTimeStyles.AssumeUniversal, out DateTime result))
                {
                    // TryParse with AssumeUniversal returns local time, so converting back keeps
                    // the documented UTC result; a value with an explicit offset is normalised
                    // too.
                    return result.ToUniversalTime();
                }
            }
            // Null input and unparsable text both end here, so the caller cannot tell them apart.
            return null;
        }

        /// <summary>
        /// Interprets the Data property of the given XML document, if available, and
        /// returns its value as a byte array.
        /// </summary>
        /// <param name="doc">The XML document containing the file information</param>
        /// <returns>The data of the file in a byte array, if available; otherwise <see langword="null"/>.</returns>
        private static byte[] ReadDataProperty(XDocument doc)
        {
            var encodedValue = m_DataProperty.GetValue(doc);
            if (encodedValue is not null)
            {
                // Malformed base64 throws FormatException, which propagates out of ExtractFileItem
                // and fails the whole file.
                return Convert.FromBase64String(encodedValue);
            }
            // A missing Data property yields null, not an empty array, so callers must check for
            // null before reading its length.
            return null;
        }

        /// <summary>
        /// Reads the PreviewStatusValue from XDocument
        /// </summary>
        /// <param name="doc">The XML document containing the file information</param>
        /// <returns>The action type, or -1 if not available</returns>
        private static int ReadActionType(XDocument doc)
        {
            var encodedValue = m_PreviewStatusValue.GetValue(doc);
            if (encodedValue is not null)
            {
                // A non-numeric status throws FormatException and aborts extraction, unlike a
                // missing status, which gives -1.
                return int.Parse(encodedValue);
            }
            // -1 stands for "no status present" and is therefore different from every
            // DeletePreviewAction flag, all of which are positive.
            return -1;
        }

        /// <summary>
        /// Extracts file data from the specified external XML file generated from a Microsoft FAST pipeline
        /// </summary>
        /// <param name="fileStream">
        /// The file stream of the external XML file that was previously generated
        /// by Microsoft FAST document pipeline</param>
        /// <returns>An instance of <see cref="FileItem"/></returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="fileStream"/> is <see langword="null"/>.</exception>
        public static FileItem ExtractFileItem(Stream fileStream)
        {
            // The stream is neither closed nor rewound here; it stays open and is owned by the
            // caller. A null stream throws ArgumentNullException from the StreamReader.
            var document = XDocument.Load(new StreamReader(fileStream));
            // Every field is read from the same document; string fields whose mappings are all
            // absent stay null.
            FileItem result = new()
            {
                Url = m_UrlProperty.GetValue(document),
                MIMEType = m_MIMETypeProperty.GetValue(document),
                Extension = m_ExtensionProperty.GetValue(document),
                PreviewStatusValue = ReadActionType(document),
                LastModifiedTime =
                    ReadLastModificationTimeProperty(document),
                Data = ReadDataProperty(document),
                ContentType = m_ContentTypeProperty.GetValue(document),
                ContentClass = m_ContentClassProperty.GetValue(document)
            };
            return result;
        }
    }
}
