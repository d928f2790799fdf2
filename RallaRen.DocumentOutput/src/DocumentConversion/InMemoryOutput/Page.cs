/*
 * Holds one converted page in memory as XML, either as a plain string or deflate-compressed in a
 * stream, along with the resources it uses and the list of resource IDs it references. A page is
 * written into a zip archive as pageN.xml, plus a pageN.xml.ref that lists its referenced IDs.
 * MergeFlatPageContent combines two versions of the same page into a new page. CleanupResources
 * then checks that the page XML, the resources and the ID list agree, and drops unreferenced
 * images, font data and charts. Resource carries an ID, a type and raw bytes, and compares by ID,
 * type and a SHA-1 hash of the bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace RallaRen.DocumentConversion.InMemoryOutput
{
    public class Page
    {
        private bool m_isPreOCR;
        private int m_pageIndex;
        /// <summary>
        /// Fixed at construction: when true, PageXml reads only m_compressedPageStream and inflates
        /// it on every read.
        /// </summary>
        private readonly bool m_isCompressed;
        /// <summary>
        /// Null for pages built uncompressed. The compressed constructor keeps the caller's stream
        /// object itself, and the PageXml setter replaces it with a new MemoryStream.
        /// </summary>
        private Stream m_compressedPageStream;
        private string m_pageXml;
        private List<Resource> m_pageResources = new List<Resource>();
        /// <summary>
        /// IDs the page XML may refer to. AddResourceRef keeps this list free of duplicates, and
        /// CleanupResources checks it against PageResources.
        /// </summary>
        private List<string> m_pageResourcesRef = new List<string>();
        private PageStats _stats = PageStats.Empty;

        public Page(int pageIndex, string pageXml)
        {
            m_pageIndex = pageIndex;
            m_isCompressed = false;
            m_pageXml = pageXml;
        }

        public Page(int pageIndex, Stream stm, bool isCompressed)
        {
            m_pageIndex = pageIndex;
            if (isCompressed)
            {
                m_isCompressed = true;
                // Rewinds so later reads start at the first compressed byte, which means the
                // stream must be seekable.
                stm.Seek(0, SeekOrigin.Begin);
                m_compressedPageStream = stm;

            }
            else
            {
                m_isCompressed = false;
                // Reads from the stream's current position with no rewind, unlike the compressed
                // branch.
                var reader = new StreamReader(stm);
                m_pageXml = reader.ReadToEnd();
            }
        }

        public Page(int pageIndex, string pageXml, bool isPreOCR) : this(pageIndex, pageXml)
        {
            m_isPreOCR = isPreOCR;
        }

        public Page(int pageIndex, Stream stm, bool isCompressed, bool isPreOCR) : this(pageIndex, stm, isCompressed)
        {
            m_isPreOCR = isPreOCR;
        }

        public int PageIndex => m_pageIndex;

        public string PageXml
        {
            get
            {
                // Inflates the whole page on each call, so repeated reads of the XML repeat the
                // decompression.
                if (m_isCompressed)
                    return DecopressData();
                else
                    return m_pageXml;
            }
            set
            {
                m_pageXml = value;
                // m_pageXml is set as well, but for a compressed page the getter reads only the
                // newly compressed stream.
                if (m_isCompressed)
                    CompressData(m_pageXml);
            }
        }

        public void AddResource(Resource resource)
        {
            // List.Contains uses Resource.Equals, so a resource with the same ID, type and
            // identical bytes is skipped. FontData and Emfp resources never compare equal and are
            // always appended, even the same instance twice.
            if (m_pageResources.Contains(resource))
                return;

            m_pageResources.Add(resource);
        }

        public PageStats Stats
        {
            get => _stats;
            set => _stats = value;
        }

        public void AddResourceRef(string resourceRef)
        {
            if (m_pageResourcesRef.Contains(resourceRef))
                return;

            m_pageResourcesRef.Add(resourceRef);
        }

        private void CompressData(string data)
        {
            var compLvl = 1; // 1 is the lowest compression value but fastest compression time. 
            m_compressedPageStream = new MemoryStream();
            var outStm =
                new DeflaterOutputStream(m_compressedPageStream, new Deflater(compLvl));

            var settings = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment
            };
            // WriteRaw passes the XML through unchecked and unescaped. Fragment conformance lets
            // the writer accept content without a declaration or a single root.
            var writer = XmlWriter.Create(outStm, settings);
            writer.WriteRaw(data);
            writer.Flush();
            outStm.Flush();
            // Finish writes the final deflate block without closing m_compressedPageStream, which
            // is then rewound for the next read.
            outStm.Finish();
            m_compressedPageStream.Seek(0, SeekOrigin.Begin);
        }

        /// <summary>
        /// The stream is rewound first, so the reader starts at the beginning of the compressed
        /// data.
        /// </summary>
        public StreamReader GetPageStream()
        {
            return new StreamReader(new InflaterInputStream(GetCompressedPageStream(), new Inflater()));
        }

        private string DecopressData()
        {
            m_compressedPageStream.Seek(0, SeekOrigin.Begin);
            var reader = new StreamReader(new InflaterInputStream(m_compressedPageStream, new Inflater()));
            return reader.ReadToEnd();
        }

        public List<Resource> PageResources => m_pageResources;

        public List<string> PageResourcesRef => m_pageResourcesRef;

        public bool WasPostProcessed { get; set; }

        public void WriteToStream(ZipOutputStream outStm, string currentDirectoy)
        {
            // The entry name uses a one-based page number: directory "out" and index 0 give
            // "out/page1.xml".
            var pageFile = new ZipEntry(currentDirectoy + "/page" + (m_pageIndex + 1) + ".xml");
            pageFile.ExternalFileAttributes = 32;
            outStm.PutNextEntry(pageFile);
            var strPage = CreatePageFile();
            pageFile.Size = strPage.Length;
            outStm.Write(strPage, 0, strPage.Length);
            outStm.CloseEntry();
        }

        public void WriteResourcesToStream(ZipOutputStream outStm, string currentDirectoy)
        {
            // Same naming as WriteToStream with a .ref suffix, e.g. "out/page1.xml.ref".
            var resFile = new ZipEntry(currentDirectoy + "/page" + (m_pageIndex + 1) + ".xml.ref");
            resFile.ExternalFileAttributes = 32;
            outStm.PutNextEntry(resFile);

            var strPage = CreatePageResourcesRefFile();
            resFile.Size = strPage.Length;
            outStm.Write(strPage, 0, strPage.Length);
            outStm.CloseEntry();
        }

        private byte[] CreatePageFile()
        {
            // Goes through PageXml, so a compressed page is inflated here. StreamWriter encodes
            // the text as UTF-8 without a byte order mark.
            var data = PageXml;
            var ms = new MemoryStream();
            var sw = new StreamWriter(ms);
            sw.Write(data);
            sw.Flush();
            ms.Seek(0, SeekOrigin.Begin);
            var resultByte = new Byte[ms.Length];
            ms.Read(resultByte, 0, resultByte.Length);
            return resultByte;
        }

        private byte[] CreatePageResourcesRefFile()
        {
            // Writes one ID per line, each ended by "\n", then Document.EOF, all encoded as UTF-8.
            // With no IDs the file holds only Document.EOF.
            var sb = new System.Text.StringBuilder();
            foreach (var item in PageResourcesRef)
            {
                sb.Append(item + "\n");
            }

            sb.Append(Document.EOF);

            return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        }

        private Stream GetCompressedPageStream()
        {
            m_compressedPageStream.Seek(0, SeekOrigin.Begin);
            return m_compressedPageStream;
        }

        /// <summary>
        /// Builds a page from two versions of the same page. The result keeps the old page's index
        /// and root element, and its children are the new page's top-level nodes followed by the
        /// old page's remaining ones. For example, old children [A, drawing D] and new children [B]
        /// give [B, A]. The result is uncompressed and not marked pre-OCR.
        /// </summary>
        public static Page MergeFlatPageContent(Page newPage, Page oldPage)
        {
            var oldPageDoc = new XmlDocument();
            oldPageDoc.LoadXml(oldPage.PageXml);

            var newPageDoc = new XmlDocument();
            newPageDoc.LoadXml(newPage.PageXml);

            // remove images from the old page - eiter they are in new page or PPT text PREs
            oldPageDoc.RemoveNodeTypes("drawing");
            // graphic-state elements are dropped only when they have no children, so those that
            // still wrap content survive.
            oldPageDoc.RemoveNodeTypes("graphic-state", n => !n.HasChildNodes);

            // First pass: the new root gains copies of the old page's kept children, so it now
            // holds the new nodes followed by the old ones.
            if (newPageDoc.DocumentElement != null)
                foreach (XmlNode node in oldPageDoc.DocumentElement.ChildNodes)
                {
                    var importNode = newPageDoc.ImportNode(node, true);
                    newPageDoc.DocumentElement.AppendChild(importNode);
                }

            // Setting IsEmpty removes all of the old root's children while keeping its attributes.
            // The root is then refilled from the combined new root in that same order.
            if (oldPageDoc.DocumentElement != null)
            {
                oldPageDoc.DocumentElement.IsEmpty = true; // Removes the shape issue while highlighting PPT based on location of the first glyph in the shape (instead of PRE)
                foreach (XmlNode node in newPageDoc.DocumentElement.ChildNodes)
                {
                    var importNode = oldPageDoc.ImportNode(node, true);
                    oldPageDoc.DocumentElement.AppendChild(importNode);
                }
            }

            var resultPage = new Page(oldPage.PageIndex, oldPageDoc.OuterXml);
            // Resources from both pages are combined; a resource or ID already present is not
            // added again.
            resultPage.MergeResources(newPage);
            // The new page is merged first, so when both pages hold a resource with the same ID,
            // the new page's instance is kept.
            resultPage.MergeResources(oldPage);
            CleanupResources(resultPage);
            return resultPage;
        }

        /// <summary>
        /// Throws when the resources, the ID list and the XML disagree. It then removes
        /// unreferenced Image, FontData and Chart resources together with their IDs. FontReference,
        /// Hyperlink and Emfp resources stay even when nothing refers to them.
        /// </summary>
        private static void CleanupResources(Page page)
        {
            // These checks run first so that the later resFoundInPage[item.Id] lookup always finds
            // its key.
            if (page.PageResourcesRef.Count != page.PageResources.Count)
                throw new Exception("Page resource count != resource ref count");

            foreach (var item in page.PageResources)
                if (!page.PageResourcesRef.Contains(item.Id))
                    throw new Exception("Resource with id " + item.Id + " is not in PageResourcesRef");

            var resFoundInPage = new Dictionary<string, bool>();
            foreach (var item in page.PageResourcesRef)
            {
                if (resFoundInPage.ContainsKey(item))
                    throw new Exception("Duplicate ID in PageResourcesRef");

                resFoundInPage.Add(item, false);
            }

            var nsmgr = new XmlNamespaceManager(new NameTable());
            nsmgr.AddNamespace("fixed", GlobalConstants.FixedDocumentNamespace);

            var stm = new MemoryStream();
            var wrt = new StreamWriter(stm);
            wrt.Write(page.PageXml);
            wrt.Flush();
            stm.Seek(0, SeekOrigin.Begin);
            var doc = new XPathDocument(stm);
            // Every src, background-image, font, jbig2-global-data-src or href attribute anywhere
            // in the page is taken as a resource ID. These attributes are unprefixed, so the
            // registered namespace does not affect the match.
            var it = doc.CreateNavigator()
                .Select(
                    "//@src | //@background-image | //@font | //@jbig2-global-data-src | //@href",
                    nsmgr);
            while (it.MoveNext())
            {
                var resName = it.Current.Value;
                // Empty values are skipped. Any other value missing from the ID list throws.
                if (string.IsNullOrEmpty(resName)) continue;
                if (!page.PageResourcesRef.Contains(resName))
                    throw new Exception("Resource with ID " + resName + " is not in page refs!");
                resFoundInPage[resName] = true;
            }

            var unusedResources = new List<Resource>();
            foreach (var item in page.PageResources)
            {
                // Example: IDs [img1, font1, link1] with only img1 referenced. font1 is removed if
                // it is FontData, while link1 stays if it is a Hyperlink.
                if (resFoundInPage[item.Id]) continue;
                switch (item.Type)
                {
                    case ResourceType.Image:
                    case ResourceType.FontData:
                    case ResourceType.Chart:
                        // The collected instances are later matched by ReferenceEquals, because
                        // Resource.Equals returns false for FontData and could not find them.
                        unusedResources.Add(item);
                        break;
                }
            }

            // Create copies of resources that will be used - from the original xml.
            var resultResources = page.PageResources.Where(r => !unusedResources.Any(u => ReferenceEquals(u, r))).ToList();

            // Creates a copy of Ids for resources that will be used - from the original xml.
            var resultResourceIds = page.PageResourcesRef.Except(unusedResources.Select(r => r.Id)).ToList();

            // Removes all useless resources and resource references
            page.PageResources.Clear();
            page.PageResources.AddRange(resultResources);

            // The lists are cleared and refilled rather than replaced, since PageResources and
            // PageResourcesRef hand out these same List objects.
            page.PageResourcesRef.Clear();
            page.PageResourcesRef.AddRange(resultResourceIds);
        }

        /// <summary>
        /// Appends resources whose ID is not yet present, and resource IDs not yet listed.
        /// </summary>
        public void MergeResources(Page oldPage)
        {
            // Matches by Id only, not Resource.Equals. A resource whose ID is already present is
            // dropped even if its bytes differ, and FontData is deduplicated here too.
            foreach (var res in oldPage.PageResources)
                if (!m_pageResources.Any(r => r.Id == res.Id))
                    m_pageResources.Add(res);
            foreach (var resRef in oldPage.PageResourcesRef)
                AddResourceRef(resRef);
        }
    }

    /// <summary>
    /// ID and type are set once at construction, while the bytes can be replaced through SetValue.
    /// </summary>
    public class Resource
    {
        private string m_id;
        private ResourceType m_type;
        private byte[] m_bytes;

        public Resource(string id, ResourceType type, byte[] bytes)
        {
            m_id = id;
            m_type = type;
            m_bytes = bytes;
        }

        public string Id => m_id;

        public ResourceType Type => m_type;

        public byte[] Bytes => m_bytes;

        public void SetValue(Stream dataStream)
        {
            // Replaces the bytes with the stream's whole content from position 0, read with a
            // single Read call of Length bytes.
            dataStream.Seek(0, SeekOrigin.Begin);
            m_bytes = new byte[dataStream.Length];
            dataStream.Read(m_bytes, 0, m_bytes.Length);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var res = obj as Resource;
            if (res == null) return false;
            if (this.Id != res.Id) return false;
            if (this.Type != res.Type) return false;
            // FontData, and any type not listed here such as Emfp, never compare equal, even to
            // the same instance.
            switch (Type)
            {
                case ResourceType.FontData:
                    return false;
                case ResourceType.Image:
                case ResourceType.FontReference:
                case ResourceType.Chart:
                case ResourceType.Hyperlink:
                    return HashString(Bytes) == HashString(res.Bytes);
                default:
                    return false;
            }
        }

        public static string HashString(string source)
        {
            return HashString(System.Text.Encoding.UTF8.GetBytes(source));
        }

        /// <summary>
        /// Returns the Base64 text of the 20-byte SHA-1 digest, which is always 28 characters.
        /// Equals compares these strings.
        /// </summary>
        public static string HashString(byte[] srcBytes)
        {
            var csp = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            return Convert.ToBase64String(csp.ComputeHash(srcBytes));
        }
    }
}
