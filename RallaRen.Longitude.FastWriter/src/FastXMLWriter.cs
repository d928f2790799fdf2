/*
 * Turns the properties and raw bytes handed over by an indexer plugin into one XML file per
 * Persist call. Persist expands the %LocalLow% token in PreviewRepository and creates that folder.
 * It then has AddAllManagedProperties build an ordered FastMappedProperties list: the URL chosen
 * through UrlProperties, the file bytes as a base64-encoding stream, a file extension, and
 * whichever of MIME type, last-modified time, preview status, content type and content class are
 * present. Each mapping becomes a CrawledProperty element under a Document root. Log,
 * PreviewRepository and UrlProperties must be set first, because each is used without a null
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Office.Server.Search.ContentProcessingEnrichment.PropertyTypes;
using RallaRen.LongitudeCews.PluginInterfaces;

namespace RallaRen.Longitude.FastWriter
{
    /// <summary>
    /// XML Writer
    /// </summary>
    /// <remarks>
    /// Writes properties and file stream from indexer plugin.  Writes it to xml file format and maps properties to FAST crawled properties.
    /// </remarks>
    public class FastXmlWriter : ISerializeToSink
    {
        private bool overwriteExistingPreviewData;
        private string previewRepository;
        /// <summary>
        /// Candidate property names for the document URL, in priority order;
        /// AddAllManagedProperties takes the first one that any property matches.
        /// </summary>
        private string[] urlProperties;
        /// <summary>
        /// Counted in characters, not bytes: Persist reads each stream mapping through a
        /// StreamReader into a char buffer of this length.
        /// </summary>
        private const int streamBufferSize = 4096;
        /// <summary>
        /// Each property-set Guid below is written verbatim, via Guid.ToString, as the propertySet
        /// attribute of a CrawledProperty element.
        /// </summary>
        private static readonly Guid StandardFastMappedPropertySet = Guid.Parse("11280615-f653-448f-8ed8-2915008789f2");
        private static readonly Guid OwsFastMappedPropertySet = Guid.Parse("00130329-0000-0130-c000-000000131346");
        private static readonly Guid BasicFastMappedPropertySet = Guid.Parse("0b63e343-9ccc-11d0-bcdb-00805fccce04");
        private static readonly Guid ConnectorFastMappedPropertySet = Guid.Parse("2014d5e9-5dcb-43d0-bcc8-090d134a29f2");
        private static readonly Guid MimeFastMappedPropertySet = Guid.Parse("7262a2f9-30d0-488f-a34a-126584180f74");
        private static readonly Guid OfficeFastMappedPropertySet = Guid.Parse("f29f85e0-4ff9-1068-ab91-08002b27b3d9");
        private static readonly Guid BasicForWriteFastMappedPropertySet = Guid.Parse("b725f130-47ef-101a-a5f1-02608c9eebac");
        private static readonly Guid OutsideInFastMappedPropertySet = Guid.Parse("0f451d82-37a2-4831-a5d7-e5d57c3ad793");
        private static readonly Guid EnterpriseCrawlerFastMappedPropertySet = Guid.Parse("63e90878-0292-490d-8b7c-f3905a8b65fd");
        private static readonly Guid LotusNotesFastMappedPropertySet = Guid.Parse("274716fd-5f36-42e2-a168-c2ef6faa3044");
        private static readonly Guid NotesFastMappedPropertySet = Guid.Parse("a373e438-7a87-11d3-b1c1-00c04f68155c");
        private static readonly Guid Sharepoint1ForContentClassFastMappedPropertySet = Guid.Parse("00140329-0000-0140-c000-000000141446");
        private static readonly Guid Sharepoint2ForContentClassFastMappedPropertySet = Guid.Parse("00020329-0000-0000-c000-000000000046");
        /// <summary>
        /// Alias of BasicFastMappedPropertySet, so both fields hold the same Guid.
        /// </summary>
        private static readonly Guid BasicForContentClassFastMappedPropertySet = BasicFastMappedPropertySet;
        private static readonly Guid Mail1ForContentClassFastMappedPropertySet = Guid.Parse("00020386-0000-0000-c000-000000000046");
        private static readonly Guid Mail2ForContentClassFastMappedPropertySet = Guid.Parse("aa568eec-e0e5-11cf-8fda-00aa00a14f93");
        private static readonly Guid PreviewStatusValueFastMappedPropertySet = Guid.Parse("64ae120f-487d-445a-8d5a-5258f99cb970");
        /// <summary>
        /// These names must stay lowercase: the lookups lowercase only the incoming property name
        /// before comparing it with these values.
        /// </summary>
        private static readonly string MimeType = "mimetype";
        private static readonly string FileExtension = "fileextension";
        private static readonly string LastModifiedTime = "lastmodifiedtime";
        private static readonly string PreviewStatusValue = "previewstatusvalue";
        private static readonly string ContentType = "contenttype";
        private static readonly string ContentClass = "contentclass";
        private static readonly string FileType = "filetype";

        /// <summary>
        /// Each Create helper appends one mapping to result. Its set, name and var type become the
        /// attributes of one CrawledProperty element, so the call order in AddAllManagedProperties
        /// fixes the element order in the file.
        /// </summary>
        private static void CreateUrlFastMappedProperty(string value, FastMappedProperties result)
        {
            result.AddCrawledPropertyMapping(
                FastXmlWriter.StandardFastMappedPropertySet,
                "url",
                value,
                31);
        }

        /// <summary>
        /// The only helper that stores a Stream rather than a string, so Persist copies this value
        /// in chunks instead of writing it in one call.
        /// </summary>
        private static void CreateDataFastMappedProperty(Stream value, FastMappedProperties result)
        {
            result.AddCrawledPropertyMapping(
                FastXmlWriter.StandardFastMappedPropertySet,
                "data",
                value,
                31);
        }

        private static void CreateMIMEFastMappedProperty(string value, FastMappedProperties result)
        {
            result.AddCrawledPropertyMapping(
                FastXmlWriter.MimeFastMappedPropertySet,
                "mime",
                value,
                31);
        }

        private static void CreateExtensionFastMappedProperty(string value, FastMappedProperties result)
        {
            result.AddCrawledPropertyMapping(
                FastXmlWriter.BasicFastMappedPropertySet,
                "FileExtension",
                value,
                31);
        }
        private static void CreateWriteFastMappedProperty(string value, FastMappedProperties result)
        {
            result.AddCrawledPropertyMapping(
                FastXmlWriter.LotusNotesFastMappedPropertySet,
                "lastmodified",
                value,
                64);
        }

        /// <summary>
        /// A null value adds nothing, so the element is simply left out of the file.
        /// </summary>
        private static void CreatePreviewStatusValueMappedProperty(string value, FastMappedProperties result)
        {
            if (value != null)
            {
                result.AddCrawledPropertyMapping(
                    FastXmlWriter.PreviewStatusValueFastMappedPropertySet,
                    "PreviewStatusValue",
                    value,
                    3);
            }
        }

        /// <summary>
        /// Takes the raw object and converts it with ToString only when it is non-null; a null
        /// ObjectValue therefore leaves no ows_ContentType element.
        /// </summary>
        private static void CreateContentTypeFastMappedProperty(object value, FastMappedProperties result)
        {
            if (value != null)
            {
                result.AddCrawledPropertyMapping(
                       FastXmlWriter.OwsFastMappedPropertySet,
                       "ows_ContentType",
                       value.ToString(),
                       31);
            }
        }

        private static void CreateContentClassFastMappedProperty(object value, FastMappedProperties result)
        {
            if (value != null)
            {
                result.AddCrawledPropertyMapping(
                       FastXmlWriter.Mail1ForContentClassFastMappedPropertySet,
                       "Content-Class",
                       value.ToString(),
                       31);
            }
        }

        /// <summary>
        /// Not checked for null before use: Persist and AddAllManagedProperties call Log.Debug
        /// directly.
        /// </summary>
        private ILogger _log;
        public ILogger Log {
            get {
                return _log;
            }
            set {
                _log = value;
            }
        }
        /// <summary>
        /// Adds all associated FAST crawled and managed properties
        /// </summary>
        /// <param name="props">The list of FAST properties</param>
        /// <param name="urlProperties">Locations of URL property</param>
        /// <param name="rawData">raw byte data of file</param>
        /// <returns>collection of FAST associated crawled and managed properties</returns>
        private FastMappedProperties AddAllManagedProperties(IEnumerable<AbstractProperty> props, string[] urlProperties, byte[] rawData)
        {
            //copy all props to temp list
            var managedProperties = new List<AbstractProperty>(props);

            // Mappings are appended in a fixed order: url, data, FileExtension, then the optional
            // mime, lastmodified, PreviewStatusValue, ows_ContentType and Content-Class.
            var result = new FastMappedProperties();
            //check all valid locations where URL might reside
            var correctUrlProperty = string.Empty;
            // Matching trims the candidate and compares both sides in lowercase. For example, with
            // UrlProperties {" Path", "Url"} and props holding both Url and path, "path" wins
            // because it comes first. At least one candidate must match, since the URL property
            // found below is dereferenced without a check.
            foreach (var urlProperty in urlProperties)
            {
                if (managedProperties.Any(p => p.Name.ToLower() == urlProperty.Trim().ToLower()))
                {
                    correctUrlProperty = urlProperty.Trim().ToLower();
                    break;
                }
            }

            //URL -- use this for URL property
            var foundProperty = managedProperties.Find(property => property.Name.ToLower() == correctUrlProperty);
            // The same URL value is used again further down when the file extension has to be
            // derived from it.
            Log.Debug(string.Format("URL: {0}", foundProperty.ObjectValue.ToString()));
            FastXmlWriter.CreateUrlFastMappedProperty(foundProperty.ObjectValue.ToString(), result);

            //DATA
            FastXmlWriter.CreateDataFastMappedProperty(
                  new CryptoStream(
                      new MemoryStream(rawData),
                      new ToBase64Transform(),
                      CryptoStreamMode.Read),
                  result);

            //FileExtension
            var fileExt = managedProperties.Find(property => property.Name.ToLower() == FileExtension);
            // The extension comes from fileextension if present, else from filetype, else from the
            // URL path.
            var fileTypeProperty = managedProperties.Find(property => property.Name.ToLower() == FileType);
            if (fileExt == null)
            {
                if (fileTypeProperty != null)
                {
                    Log.Debug(string.Format("Extracting '{0}' FileExtension from FileType.", fileTypeProperty.ObjectValue.ToString()));
                    FastXmlWriter.CreateExtensionFastMappedProperty(fileTypeProperty.ObjectValue.ToString(), result);
                }
                else
                {
                    Log.Debug(string.Format("Extracting '{0} FileExtension from URL.", System.IO.Path.GetExtension(new Uri(foundProperty.ObjectValue.ToString()).AbsolutePath).Trim('.')));
                    FastXmlWriter.CreateExtensionFastMappedProperty(System.IO.Path.GetExtension(new Uri(foundProperty.ObjectValue.ToString()).AbsolutePath).Trim('.'), result);
                }
            }
            else
            {
                Log.Debug(string.Format("FileExtension: {0}", fileExt.ObjectValue.ToString()));
                FastXmlWriter.CreateExtensionFastMappedProperty(fileExt.ObjectValue.ToString(), result);
            }
            //MIME properties
            foundProperty = managedProperties.Find(property => property.Name.ToLower() == MimeType);
            if (foundProperty != null)
            {
                Log.Debug(string.Format("MimeType : {0}", foundProperty.ObjectValue.ToString()));
                FastXmlWriter.CreateMIMEFastMappedProperty(foundProperty.ObjectValue.ToString(), result);
            }
            //FileDateWrite
            foundProperty = managedProperties.Find(property => property.Name.ToLower() == LastModifiedTime);
            if (foundProperty != null)
            {
                Log.Debug(string.Format("LastModifiedTime : {0}", foundProperty.ObjectValue.ToString()));
                // Looks up the property a second time rather than reusing foundProperty; both
                // lookups use the same predicate, so they return the same first match.
                FastXmlWriter.CreateWriteFastMappedProperty(
                    managedProperties.Find(
                        property => property.Name.ToLower() == LastModifiedTime).ObjectValue.ToString(),
                    result);
            }
            //PreviewStatus
            foundProperty = managedProperties.Find(property => property.Name.ToLower() == PreviewStatusValue);
            if (foundProperty != null)
            {
                FastXmlWriter.CreatePreviewStatusValueMappedProperty(
                    managedProperties.Find(
                        property => property.Name.ToLower() == PreviewStatusValue).ObjectValue.ToString(),
                    result);
            }
            //ContentType
            foundProperty = managedProperties.Find(property => property.Name.ToLower() == ContentType);
            // Unlike the cases above, the raw ObjectValue is passed on, and the helper itself
            // skips a null value.
            if (foundProperty != null)
            {
                FastXmlWriter.CreateContentTypeFastMappedProperty(foundProperty.ObjectValue, result);
            }
            //ContentClass
            foundProperty = managedProperties.Find(property => property.Name.ToLower() == ContentClass);
            if (foundProperty != null)
            {
                FastXmlWriter.CreateContentClassFastMappedProperty(foundProperty.ObjectValue, result);
            }
            return result;
        }
        /// <summary>
        /// Writes properties and file content to XML file
        /// </summary>
        /// <param name="props">List of FAST properties from File Indexer plugin</param>
        /// <param name="rawData">raw byte data of file</param>
        public void Persist(IEnumerable<AbstractProperty> props, byte[] rawData)
        {
            // A fresh Guid name gives every call its own .in file, so repeated calls never write
            // to the same file.
            var fileName = Guid.NewGuid().ToString() + ".in";
            // Expands %LocalLow% only; other environment tokens in the template are left as they
            // are.
            var writePath = CalculateLocalLowFolder(PreviewRepository);
            Log.Debug(string.Format("Persisting file information as {0}\\{1}", writePath, fileName));

            if (!Directory.Exists(writePath))
            {
                Directory.CreateDirectory(writePath);
            }
            // The mappings are built before the XML file is opened, so a failure here, such as no
            // matching URL property, creates no file.
            var result = AddAllManagedProperties(props, UrlProperties, rawData);

            XmlTextWriter xmlWriter = null;

            try
            {
                // XmlTextWriter creates or truncates the target file and writes UTF-8.
                xmlWriter = new XmlTextWriter(Path.Combine(writePath, fileName), Encoding.UTF8);
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("Document");

                //options
                foreach (FastMappedProperties.FastMappedPropertyInfo mapping in result.Mappings)
                {
                    xmlWriter.WriteStartElement("CrawledProperty");

                    // Every mapping added here uses a name; the id-based FastMappedPropertyInfo
                    // constructor is never used on this path.
                    xmlWriter.WriteAttributeString("propertyName", mapping.PropertyName);
                    xmlWriter.WriteAttributeString("varType", mapping.PropertyVarType.ToString());
                    xmlWriter.WriteAttributeString("propertySet", mapping.PropertySet.ToString());

                    // String mappings are written in one call; the data mapping holds a stream and
                    // goes through the chunked branch.
                    if (mapping.PropertyValueStream == null)
                    {
                        xmlWriter.WriteString(mapping.PropertyValue);
                    }
                    else
                    {
                        // The outer using disposes the CryptoStream and the MemoryStream under it
                        // once read, so each result can be persisted only once.
                        using (mapping.PropertyValueStream)
                        {
                            using (var streamRdr = new StreamReader(mapping.PropertyValueStream))
                            {
                                char[] buffer = null;
                                // Peek returns -1 once the base64 stream is exhausted. Each pass
                                // allocates a new zeroed buffer, so when Read fills fewer than
                                // 4096 chars the unused tail stays '\0' and Trim('\0') removes it.
                                // For example, 3,075 input bytes give 4,100 base64 chars: one full
                                // chunk, then 4 chars followed by 4,092 nulls.
                                while (streamRdr.Peek() >= 0)
                                {
                                    buffer = new char[streamBufferSize];
                                    streamRdr.Read(buffer, 0, buffer.Length);
                                    xmlWriter.WriteValue(new string(buffer).Trim('\0'));
                                }
                            }
                        }
                    }
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();

            }
            catch (Exception e)
            {
                // The exception is logged here and then rethrown to the caller; the finally block
                // still closes the writer, so a partly written file may remain in the folder.
                Log.Log(e);
                throw e;

            }
            finally
            {
                if (xmlWriter != null)
                {
                    // Closing flushes buffered output to disk; before this the file may be
                    // incomplete.
                    xmlWriter.Close();
                }
                xmlWriter = null;
            }

            Log.Debug(string.Format("Persisted file to {0}\\{1}", PreviewRepository, fileName));


        }

        private const string LocalLowRelativePath = "LocalLow";

        /// <summary>
        /// LocalApplicationData normally ends in AppData\Local. Its parent directory joined with
        /// LocalLow gives the sibling AppData\LocalLow, which replaces the %LocalLow% token. For
        /// example, a template of %LocalLow%\Preview becomes ...\AppData\LocalLow\Preview.
        /// </summary>
        private static string CalculateLocalLowFolder(string template)
        {
            var targetPath = Path.Combine(
                                    Path.GetDirectoryName(
                                            Environment.GetFolderPath(
                                                    Environment.SpecialFolder.LocalApplicationData
                                                    )
                                            ),
                                    LocalLowRelativePath
                                    );
            return template.Replace("%LocalLow%", targetPath);
        }

        public bool OverwriteExistingPreviewData
        {
            get {
                return this.overwriteExistingPreviewData;
            }

            set {
                this.overwriteExistingPreviewData = value;
            }
        }

        public string PreviewRepository
        {
            get {
                return this.previewRepository;
            }

            set {
                // Trailing backslashes are removed, so C:\Repo\ is stored as C:\Repo and the
                // "{0}\\{1}" log messages show a single separator. Assigning null throws, because
                // TrimEnd is called on the value.
                this.previewRepository = value.TrimEnd('\\');
            }
        }


        /// <summary>
        /// The array is stored as given, not copied, so later changes to its elements affect the
        /// next Persist call.
        /// </summary>
        public string[] UrlProperties
        {
            get {
                return this.urlProperties;
            }

            set {
                this.urlProperties = value;
            }
        }

    }
}
