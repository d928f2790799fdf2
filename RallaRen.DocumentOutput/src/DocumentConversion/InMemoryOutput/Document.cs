/*
 * Holds a converted document in memory as pages, a shared resource map, metadata and nested
 * attachment documents, and moves it between three forms: a zip layout, a single XML stream and
 * loose files on disk. LoadDocumentFromXap and WriteToStream use the same zip layout under one
 * folder: info.xml, resource.xml, metadata.xml, pageN.xml with optional pageN.xml.ref, and
 * attachmentN subfolders. Append, ReplacePage and MergePage bring in pages from another document
 * through the same steps. MergeResources renumbers the incoming resources, and UpdatePageResources
 * rewrites the page's references to the new ids. FinishDocumentBuilder processes images and then
 * binds resources to pages, removing any resource that no page references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading.Tasks;

namespace RallaRen.DocumentConversion.InMemoryOutput
{
    public class Document
    {
        /// <summary>
        /// Marker line that the loader skips when reading a page's .ref list of resource ids.
        /// </summary>
        internal static readonly string EOF = "EOF";
        /// <summary>
        /// Static, so it is shared by every Document; FinishDocumentBuilder uses it to guard the
        /// set of unused resource ids across parallel page workers.
        /// </summary>
        private static object _lock = new object();

        private string m_fileName = string.Empty;
        private List<Page> m_pages = new List<Page>();
        private MetadataMap m_metadata = new MetadataMap();
        private ResourceMap m_resources = new ResourceMap();
        private List<Document> m_attachments = new List<Document>();
        /// <summary>
        /// Clip, duplicate and size data per resource id, read by the image processing in
        /// FinishDocumentBuilder.
        /// </summary>
        public ImageResourcesInfo ImageResourceInfo = new ImageResourcesInfo();

        public Document()
        {
        }

        /// <summary>
        /// Goes through the FileName setter, so invalid characters are replaced at construction.
        /// </summary>
        public Document(string fileName)
        {
            FileName = fileName;
        }

        #region Public Methods

        /// <summary>
        /// Merge order matters: MergeResources must run before the pages are copied, because it
        /// returns the old-to-new id map that rewrites each page's references. A null document is
        /// ignored.
        /// </summary>
        public void Append(Document document)
        {
            if (document == null)
                return;

            MergeMetadata(document.Metadata);

            Dictionary<string, string> oldToNewIdMap = MergeResources(document.Resources);

            if (document.Attachments != null && document.Attachments.Count > 0)
                m_attachments.AddRange(document.Attachments);

            // UpdatePageResources gives each page the index m_pages.Count at that moment, so pages
            // added one by one get consecutive indices.
            foreach (Page oldPage in document.Pages)
                this.m_pages.Add(UpdatePageResources(oldToNewIdMap, oldPage));
        }

        /// <summary>
        /// Puts a copy of the source page into the target slot and copies the source's attachments.
        /// targetPageIndex must already be a valid index into Pages. A source index past the
        /// source's last page makes the call do nothing.
        /// </summary>
        public void ReplacePage(Document document, int sourcePageIndex, int targetPageIndex)
        {
            if (document == null || document.Pages.Count <= sourcePageIndex)
                return;

            Dictionary<string, string> oldToNewIdMap = MergeResources(document.Resources);

            document.Attachments.ForEach(a => m_attachments.Add(a));

            // The page is rewritten against the merged ids first, then rebuilt by PlaceAtIndex so
            // that it carries the target index instead of the count-based one.
            this.m_pages[targetPageIndex] = PlaceAtIndex(UpdatePageResources(oldToNewIdMap, document.Pages[sourcePageIndex]), targetPageIndex);
        }

        /// <summary>
        /// Wraps the caller's stream in a zip writer with light compression and writes the whole
        /// document under currentDirectory. Finish completes the archive but leaves the underlying
        /// stream open for the caller.
        /// </summary>
        public void WriteToStreamImpl(Stream _outStm, string currentDirectory)
        {
            ZipOutputStream outStm = new ZipOutputStream(_outStm);

            outStm.SetLevel(1); // 0 - store only to 9 - means best compression

            WriteToStream(outStm, currentDirectory);

            outStm.Flush();
            outStm.Finish();
        }

        /// <summary>
        /// Reads a zip whose root folder is "document"; the result is null if anything in the root
        /// document fails to load.
        /// </summary>
        public static Document LoadDocumentFromXap(string xapFileName)
        {
            using (FileStream fileStream = new FileStream(xapFileName, FileMode.Open, FileAccess.Read))
            {
                ZipInputStream zipInputStream = new ZipInputStream(fileStream);
                // Entries are read by name through the ZipFile; the ZipInputStream over the same
                // file stream is only passed along.
                ZipFile zipFile = new ZipFile(fileStream);

                return LoadDocumentFromXapRecImpl(zipInputStream, zipFile, "document");
            }
        }

        /// <summary>
        /// Loads one document folder and, recursively, its attachment folders. Any exception while
        /// reading makes this level return null, so a broken attachment is dropped while its parent
        /// still loads. A broken root gives a null result.
        /// </summary>
        static Document LoadDocumentFromXapRecImpl(ZipInputStream zipInputStream, ZipFile zipFile, String basePath)
        {
            try
            {
                Document loadedDocument = new Document();

                String fileName;
                int pageCount;
                int attachmentCount;

                ZipEntry ze = zipFile.GetEntry(basePath + "/info.xml");
                // info.xml supplies the file name and the page and attachment counts that drive
                // the loops below.
                ParseInfoXml(zipFile.GetInputStream(ze), out fileName, out pageCount, out attachmentCount);

                loadedDocument.FileName = fileName;

                ResourceMap resources;
                ze = zipFile.GetEntry(basePath + "/resource.xml");
                // resource.xml is required; metadata.xml below is optional and is skipped if its
                // entry is missing.
                ParseResourcesXml(zipFile.GetInputStream(ze), out resources);
                loadedDocument.m_resources = resources;

                MetadataMap metadataMap;
                ze = zipFile.GetEntry(basePath + "/metadata.xml");
                if (ze != null)
                {
                    ParseMetadataXml(zipFile.GetInputStream(ze), out metadataMap);
                    loadedDocument.m_metadata = metadataMap;
                }

                for (int page = 0; page < pageCount; page++)
                {
                    // Entry names are one-based while page indices are zero-based: page index 0 is
                    // read from page1.xml.
                    ze = zipFile.GetEntry(basePath + "/page" + (page + 1) + ".xml");
                    StreamReader sr = new StreamReader(zipFile.GetInputStream(ze));
                    string pageData = sr.ReadToEnd();

                    var p = new Page(page, pageData);

                    // A .ref file lists the page's resource ids one per line. Blank lines and the
                    // EOF marker are skipped, and every other id must exist in the loaded resource
                    // map.
                    ze = zipFile.GetEntry(basePath + "/page" + (page + 1) + ".xml.ref");
                    if (ze != null)
                    {

                        string[] resourcesRef = new StreamReader(zipFile.GetInputStream(ze)).ReadToEnd().Split('\n');
                        foreach (string resourceRef in resourcesRef)
                        {
                            if (!string.IsNullOrEmpty(resourceRef) &&
                                !resourceRef.Equals(EOF))
                            {
                                var r = loadedDocument.Resources[resourceRef];
                                p.AddResourceRef(r.Id);
                                p.AddResource(r);
                            }
                        }
                    }
                    else
                    {
                        // Without a .ref file, the page is bound to every resource of the
                        // document.
                        foreach (var resourceKey in loadedDocument.Resources.Keys)
                        {
                            var r = loadedDocument.Resources[resourceKey];
                            p.AddResourceRef(r.Id);
                            p.AddResource(r);
                        }
                    }

                    loadedDocument.Pages.Add(p);
                }

                for (int attachment = 0; attachment < attachmentCount; attachment++)
                {
                    // Attachments are nested folders under the parent path and load recursively; a
                    // failed attachment comes back as null and is not added.
                    Document loadedAttachment = LoadDocumentFromXapRecImpl(zipInputStream, zipFile, basePath + "/attachment" + (attachment + 1));
                    if (loadedAttachment != null)
                        loadedDocument.Attachments.Add(loadedAttachment);
                }

                return loadedDocument;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Reads the root element's "name" attribute and the "count" attributes of the pages and
        /// attachments children. A count that is missing or not a number is left at 0, and a
        /// missing name gives null.
        /// </summary>
        static void ParseInfoXml(Stream infoXmlZipStream, out string originalFileName, out int pageCount, out int attachmentCount)
        {
            originalFileName = null;
            pageCount = 0;
            attachmentCount = 0;

            XmlReader reader = XmlReader.Create(infoXmlZipStream);
            reader.MoveToContent();
            originalFileName = reader.GetAttribute("name");
            // Steps inside the root element; the loop then consumes one child per pass and stops
            // at the first node that is not an element, such as the root's end tag.
            reader.ReadStartElement();

            while (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.Name == "resources")
                {
                }
                else if (reader.Name == "pages")
                {
                    Int32.TryParse(reader.GetAttribute("count"), out pageCount);
                }
                else if (reader.Name == "attachments")
                {
                    Int32.TryParse(reader.GetAttribute("count"), out attachmentCount);
                }

                reader.ReadStartElement();
            }

            reader.Close();
        }

        /// <summary>
        /// Builds a resource per "resource" element from its id, its type (parsed as a ResourceType
        /// name) and its base64 data. An unknown type name or bad base64 throws, which the loader
        /// turns into a null document.
        /// </summary>
        static void ParseResourcesXml(Stream resourceXmlZipStream, out ResourceMap resourceMap)
        {
            resourceMap = new ResourceMap();
            XmlReader reader = XmlReader.Create(resourceXmlZipStream);
            reader.ReadStartElement();

            while (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.Name == "resource")
                {
                    string id = reader.GetAttribute("id");
                    string type = reader.GetAttribute("type");
                    string data = reader.GetAttribute("data");

                    var resourceType = (ResourceType)Enum.Parse(typeof(ResourceType), type);
                    Resource r = new Resource(id, resourceType, Convert.FromBase64String(data));
                    resourceMap.Add(id, r);
                }

                reader.ReadStartElement();
            }

            reader.Close();
        }

        /// <summary>
        /// Fills a map from "record" elements, keyed by their id attribute and holding the element
        /// text; other elements are stepped into, not read.
        /// </summary>
        static void ParseMetadataXml(Stream resourceXmlZipStream, out MetadataMap metadataMap)
        {            
            metadataMap = new MetadataMap();
            XmlReader reader = XmlReader.Create(resourceXmlZipStream);
            reader.ReadStartElement();

            while (reader.NodeType == XmlNodeType.Element)
            {
                if (reader.Name == "record")
                {
                    string key = reader.GetAttribute("id");
                    // Reads the record's text and moves past its end element.
                    var m = new Metadata(reader.ReadElementContentAsString());
                    metadataMap.Add(key, m);
                }
                else
                    reader.ReadStartElement();
            }

            reader.Close();
        }

        /// <summary>
        /// Caller is responsible for resetting outstream after it is done using
        /// Calling function may want to close outStream
        /// </summary>
        /// <param name="outStm"></param>
        /// <param name="currentDirectory"></param>
        public void WriteToStream(ZipOutputStream outStm, String currentDirectory)
        {
            // info.xml is written first; the loader reads it to learn how many pageN.xml entries
            // and attachmentN folders to look for.
            ZipEntry zeInfo = new ZipEntry(currentDirectory + "/info.xml");
            zeInfo.ExternalFileAttributes = 32;
            outStm.PutNextEntry(zeInfo);

            byte[] buffer;
            buffer = CreateInfoFile();

            zeInfo.Size = buffer.Length;
            outStm.Write(buffer, 0, buffer.Length);
            outStm.Flush();
            outStm.CloseEntry();

            m_resources.WriteToStream(outStm, currentDirectory);

            m_metadata.WriteToStream(outStm, currentDirectory);

            // Each page writes its own XML entry and then its resource entries; the
            // page-then-resources order is repeated per page.
            foreach (Page page in m_pages)
            {
                page.WriteToStream(outStm, currentDirectory);
                page.WriteResourcesToStream(outStm, currentDirectory);
            }

            for (int attachment = 0; attachment < m_attachments.Count; attachment++)
            {
                // Attachments nest recursively in folders numbered from 1, matching the names
                // LoadDocumentFromXapRecImpl looks for.
                m_attachments[attachment].WriteToStream(outStm, currentDirectory + "/attachment" + (attachment + 1));
            }
        }

        /// <summary>
        /// Writes the document as one XML document instead of a zip; the writer is disposed here,
        /// which may also close outStm depending on the writer settings.
        /// </summary>
        public void WriteToStream(Stream outStm)
        {
            using (XmlWriter pen = XmlWriter.Create(outStm))
            {
                pen.WriteStartDocument();
                WriteXml(pen);
                pen.WriteEndDocument();
            }
        }

        /// <summary>
        /// Emits the document element with the file name, the resource map, each page's stored XML
        /// copied raw with a newline after it, and the attachments nested recursively inside an
        /// "attachments" element. Metadata is not written in this form.
        /// </summary>
        private void WriteXml(XmlWriter pen)
        {
            pen.WriteStartElement("document", GlobalConstants.FixedDocumentNamespace);

            if (!string.IsNullOrEmpty(this.FileName))
                pen.WriteAttributeString("file-name", this.FileName);

            m_resources.WriteXml(pen);

            foreach (Page page in m_pages)
            {
                var pageXml = page.PageXml;
                pen.WriteRaw(pageXml);
                pen.WriteString(Environment.NewLine);
            }

            pen.WriteStartElement("attachments");
            foreach (Document attachment in m_attachments)
            {
                attachment.WriteXml(pen);
            }
            pen.WriteEndElement();

            pen.WriteEndElement();
        }

        /// <summary>
        /// Returns a copy of oldPage whose resource references are rewritten through oldToNewIds.
        /// Ids that are not in the map are kept as they are. The copy holds only the resources that
        /// exist in this document's map. The input page is not changed, because its XML is parsed
        /// into a fresh XmlDocument.
        /// </summary>
        public Page UpdatePageResources(Dictionary<string, string> oldToNewIds, Page oldPage)
        {
            if (oldPage == null)
                return null;

            Page newPage = null;

            var nsmngr = new XmlNamespaceManager(new NameTable());
            nsmngr.AddNamespace("fixed", GlobalConstants.FixedDocumentNamespace);
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(oldPage.PageXml);
            // The navigator from this selection is the base for the relative queries below, and
            // its OuterXml becomes the new page's XML.
            var pageNode = xmldoc.CreateNavigator().Select("fixed:page", nsmngr).Current;

            var newPageResourcesIds = new List<string>();
            string oldResourceRef = string.Empty;
            string newResourceRef = string.Empty;

            // Reference-carrying attributes are rewritten in four passes: image sources and any
            // background-image, drawing sources, text fonts, and any href.
            XPathNodeIterator imageResourceIter = pageNode.Select(".//fixed:img/@src | .//@background-image", nsmngr);

            UpdateNewResourceRefs(oldToNewIds, newPageResourcesIds, ref oldResourceRef, ref newResourceRef, imageResourceIter);

            imageResourceIter = pageNode.Select(".//fixed:drawing/@src", nsmngr);
            UpdateNewResourceRefs(oldToNewIds, newPageResourcesIds, ref oldResourceRef, ref newResourceRef, imageResourceIter);

            imageResourceIter = pageNode.Select(".//fixed:text/@font", nsmngr);
            UpdateNewResourceRefs(oldToNewIds, newPageResourcesIds, ref oldResourceRef, ref newResourceRef, imageResourceIter);

            imageResourceIter = pageNode.Select(".//@href", nsmngr);
            UpdateNewResourceRefs(oldToNewIds, newPageResourcesIds, ref oldResourceRef, ref newResourceRef, imageResourceIter);

            // Indexed as the next page of this document, which suits Append; ReplacePage
            // re-indexes it afterwards through PlaceAtIndex.
            newPage = new Page(m_pages.Count, pageNode.OuterXml);

            foreach (var oldResourceId in newPageResourcesIds)
            {
                if (this.m_resources.ContainsKey(oldResourceId))
                {
                    newPage.AddResourceRef(oldResourceId);
                    newPage.AddResource(this.m_resources[oldResourceId]);
                }
            }
            return newPage;

        }

        /// <summary>
        /// Sets each selected attribute to its mapped id and records each new id once. For example,
        /// with the map {"3" → "7"}, src="3" becomes src="7" and "7" is added; src="9" stays "9"
        /// and "9" is added. The ref parameters only carry the last values out.
        /// </summary>
        private static void UpdateNewResourceRefs(Dictionary<string, string> oldToNewIds, List<string> newPageResourcesIds, ref string oldResourceRef, ref string newResourceRef, XPathNodeIterator resourceIter)
        {
            while (resourceIter.MoveNext())
            {
                oldResourceRef = resourceIter.Current.InnerXml;
                newResourceRef = oldToNewIds.ContainsKey(oldResourceRef) ? oldToNewIds[oldResourceRef] : oldResourceRef;

                resourceIter.Current.InnerXml = newResourceRef;

                if (!(newPageResourcesIds.Contains(newResourceRef)))
                    newPageResourcesIds.Add(newResourceRef);
            }
        }


        /// <summary>
        /// Rebuilds the page with the given index, keeping only the references whose resource
        /// exists in this document; returns null for a null page.
        /// </summary>
        private Page PlaceAtIndex(Page page, int pageIndex)
        {
            if (page == null)
                return null;

            var placedPage = new Page(pageIndex, page.PageXml);
            foreach (var resourceRef in page.PageResourcesRef)
            {
                if (this.m_resources.ContainsKey(resourceRef))
                {
                    placedPage.AddResourceRef(resourceRef);
                    placedPage.AddResource(this.m_resources[resourceRef]);
                }
            }
            return placedPage;
        }

        /// <summary>
        /// Disposes the old image unless the step returned that same instance, so an image is never
        /// disposed while it is still in use. A null old image is ignored.
        /// </summary>
        private static void DisposeIfReplaced(System.Drawing.Image oldImage, System.Drawing.Image newImage)
        {
            if (oldImage != null && !ReferenceEquals(oldImage, newImage))
                oldImage.Dispose();
        }

        /// <summary>
        /// Copies the incoming resources into this map under new numeric ids placed above the
        /// current highest numeric key, and returns the old-to-new map. For example, if this
        /// document has keys "0"–"2" (max 2), the incoming "0" becomes "3" and "5" becomes "2+5+1"
        /// = "8". An incoming key that is already present with an equal resource is skipped and
        /// gets no map entry, so page references keep using it. Non-numeric incoming keys are
        /// neither added nor mapped.
        /// </summary>
        public Dictionary<string, string> MergeResources(ResourceMap resources)
        {
            Dictionary<string, string> oldToNewIdMap = new Dictionary<string, string>(10);

            //merge resources
            int maxNewResourceStringId = -1;

            foreach (var resourceKey in m_resources.Keys)
            {
                int parsedKey = -1;
                if (Int32.TryParse(resourceKey, out parsedKey))
                {
                    if (parsedKey > maxNewResourceStringId)
                        maxNewResourceStringId = parsedKey;
                }
            }

            foreach (var resourceKey in resources.Keys)
            {
                //add only if not already added.
                if (!m_resources.ContainsKey(resourceKey) || !m_resources[resourceKey].Equals(resources[resourceKey]))
                {
                    int resId = -1;
                    if (Int32.TryParse(resourceKey, out resId))
                    {
                        var newResourceKey = (maxNewResourceStringId + resId + 1).ToString();

                        //this map will be used to update the document generated from individual pages
                        oldToNewIdMap.Add(resourceKey.ToString(), newResourceKey);

                        m_resources.Add(newResourceKey, new Resource(newResourceKey, resources[resourceKey].Type, resources[resourceKey].Bytes));
                    }
                }
            }
            return oldToNewIdMap;
        }

        /// <summary>
        /// Adds each metadata entry whose key is absent or whose value is not equal to the existing
        /// one.
        /// </summary>
        public void MergeMetadata(MetadataMap metadataMap)
        {
            foreach (var resourceKey in metadataMap.Keys)
            {
                //add only if not already added.
                if (!m_metadata.ContainsKey(resourceKey) || !m_metadata[resourceKey].Equals(metadataMap[resourceKey]))
                {
                    this.m_metadata.Add(resourceKey, metadataMap[resourceKey]);
                }
            }
        }

        // see overload
        [Obsolete("Use ProcessAllImagesFromResource(SettingsScope ss) instead")]
        void ProcessAllImagesFromResource() { ProcessAllImagesFromResource(null); }

        /// <summary>
        /// First copies every resource once for each duplicate key that ImageResourceInfo lists for
        /// it, then runs image processing in parallel over the whole map. The keys are copied to a
        /// list before the loop because adding to a dictionary while enumerating it throws.
        /// </summary>
        void ProcessAllImagesFromResource(SettingsScope ss)
        {
            List<string> keysCopy = new List<string>(this.m_resources.Keys);
            foreach (var key in keysCopy)
            {
                Resource r = this.m_resources[key];
                var dupResources = this.ImageResourceInfo.GetDuplicatedResources(key);
                foreach (var duplicateKey in dupResources)
                    this.m_resources.Add(duplicateKey, new Resource(duplicateKey, r.Type, r.Bytes));
            }

            // Nothing is processed when ImageResourceInfo counts no images; each worker runs under
            // an invariant-culture scope.
            if (this.ImageResourceInfo.ImagesCount != 0)
            {
                Parallel.ForEach(m_resources.Values,
                    new ParallelOptions { MaxDegreeOfParallelism = ss.MaxDegreeOfParallelism },
                    res =>
                    {
                        using (new InvariantCultureScope())
                            ProcessImageFromResource(res, ss);
                    });
            }
        }

        /// <summary>
        /// Rewrites one image resource's bytes after it is resampled to square pixels, cropped and
        /// downsized as needed. Non-image resources and images that cannot be decoded are left
        /// unchanged. Any image created on the way is disposed by the end.
        /// </summary>
        void ProcessImageFromResource(Resource res, SettingsScope ss)
        {
            if (res.Type != ResourceType.Image)
                return;

            System.Drawing.Image image = null;

            try
            {
                try
                {
                    image = System.Drawing.Image.FromStream(new MemoryStream(res.Bytes));

                    int standardRes = 96;

                    // Images whose horizontal and vertical DPI differ by a ratio of 1.1 or more
                    // are resampled to 96 DPI on both axes. For example, a 1000×500 image at
                    // 96×192 DPI becomes 1000×250, since 500·96/192 = 250. A zero resolution skips
                    // this step.
                    if (((image.VerticalResolution * image.HorizontalResolution) != 0) &&
                        (((image.VerticalResolution / image.HorizontalResolution) >= 1.1) ||
                         ((image.HorizontalResolution / image.VerticalResolution) >= 1.1)))
                    {

                        int newHeight = (int)((image.Height * standardRes) / image.VerticalResolution);
                        int newWidth = (int)((image.Width * standardRes) / image.HorizontalResolution);

                        var outputImage = new System.Drawing.Bitmap(image, newWidth, newHeight);
                        outputImage.SetResolution(standardRes, standardRes);

                        image.Dispose();
                        image = outputImage;
                    }
                }
                catch (Exception ex)
                {
                    ErrorHandler.ReportError(ex);
                }

                // A decode failure is reported and leaves image null, so the resource keeps its
                // original bytes.
                if (image == null)
                    return;

                var resourceUsedToAddClipInfo = ImageResourceInfo.GetClip(res.Id);
                bool markedCropped = resourceUsedToAddClipInfo != System.Drawing.RectangleF.Empty;
                bool isLargeFile = res.Bytes.Length > ss.ImageDownSamplingThreshold;
                // The flag is true for JPEG and PNG images, whose original bytes may be kept
                // unchanged below.
                bool tryToPreserveVectorFormat = new[] { System.Drawing.Imaging.ImageFormat.Jpeg.Guid, System.Drawing.Imaging.ImageFormat.Png.Guid }.Contains(image.RawFormat.Guid);

                if (markedCropped)
                {
                    //we could also get this info form the resource
                    var imageInfoList = this.ImageResourceInfo.GetImageInfo(res.Id);
                    if (imageInfoList.Count > 0)
                    {
                        //first image info is logically at the top left corner and they are sorted accordingly.
                        var cropToSize = new System.Drawing.Size((int)imageInfoList[0].Width, (int)imageInfoList[0].Height);

                        //resize first
                        var resizedImage = ImageResizing.Resize(image, cropToSize);
                        if (resizedImage == null)
                            return;

                        //adjust and dispose
                        resourceUsedToAddClipInfo = ImageResourcesInfo.RescaleClip(cropToSize, resizedImage.Size, resourceUsedToAddClipInfo);
                        // A rescaled clip that is empty, or that starts at the origin and has the
                        // original image's size, no longer counts as a crop for the keep-original
                        // test below; the crop call still runs.
                        if (resourceUsedToAddClipInfo == System.Drawing.RectangleF.Empty ||
                            (resourceUsedToAddClipInfo.Top == 0 &&
                             resourceUsedToAddClipInfo.Left == 0 &&
                             resourceUsedToAddClipInfo.Width == image.Width &&
                             resourceUsedToAddClipInfo.Height == image.Height))
                        {
                            markedCropped = false;
                        }

                        var croppedImage = ImageCropping.Crop(resizedImage, resourceUsedToAddClipInfo);
                        // The resized and original images are disposed only when a later step
                        // replaced them, so the instance kept in image is never disposed early.
                        DisposeIfReplaced(resizedImage, croppedImage);
                        if (!ReferenceEquals(image, resizedImage))
                            DisposeIfReplaced(image, croppedImage);
                        image = croppedImage;
                    }
                    else
                    {
                        var croppedImage = ImageCropping.Crop(image, resourceUsedToAddClipInfo);
                        DisposeIfReplaced(image, croppedImage);
                        image = croppedImage;
                    }
                }

                // JPEG and PNG images that are neither large nor cropped keep their original
                // bytes, and any work done above is discarded.
                if (!markedCropped && !isLargeFile && tryToPreserveVectorFormat)
                {
                    return;

                    //JPEG and PNG images are still converted if too LARGE or CROPPED!
                }

                // Large files and WMF/EMF images are resized to the optimum size for the renderer.
                // If that size's width exceeds the upper bound's width, the upper bound from
                // ImageUtil is used instead.
                if (isLargeFile || image.RawFormat.Guid.Equals(System.Drawing.Imaging.ImageFormat.Wmf.Guid) ||
                    image.RawFormat.Guid.Equals(System.Drawing.Imaging.ImageFormat.Emf.Guid))
                {
                    //optimum supported size
                    var supportedSize = ImageResourceInfo.GetOptimumSize(res.Id, image.Size);

                    //upper bound
                    var ubSize = ImageUtil.GetNewImageSize(image, image.PixelFormat, ss);

                    //image was resized, now we need to resize as per renderer engine
                    var optimumImage = ImageResizing.Resize(image, supportedSize.Width > ubSize.Width ? ubSize : supportedSize);
                    DisposeIfReplaced(image, optimumImage);
                    image = optimumImage;
                }

                MemoryStream strmStream = new MemoryStream();

                ImageSaving.Save(image, strmStream);

                // The resource is updated only when saving produced some bytes.
                if (strmStream != null && strmStream.Length > 0)
                    res.SetValue(strmStream);
            }
            finally
            {
                if (image != null)
                    image.Dispose();
            }
        }

        /// <summary>
        /// Must run after pages and resources are complete. It processes images first, then binds
        /// each page to the resources it references. All resource ids start out unused and are
        /// removed from that set as pages reference them. Ids left over at the end, including image
        /// duplicates no page uses, are deleted from the map.
        /// </summary>
        public void FinishDocumentBuilder(SettingsScope ss)
        {
            ProcessAllImagesFromResource(ss);

            var unusedResourcesIds = this.m_resources.GetResourcesIds;

            Parallel.ForEach(m_pages, new ParallelOptions { MaxDegreeOfParallelism = ss.MaxDegreeOfParallelism },
                page =>
                {
                    using (new InvariantCultureScope())
                    {
                        foreach (var resourceRef in page.PageResourcesRef)
                        {
                            if (m_resources.ContainsKey(resourceRef))
                            {
                                page.AddResource(m_resources[resourceRef]);
                                // Pages run in parallel, so removal from the shared unused-id set
                                // is serialized by the static lock.
                                lock (_lock)
                                {
                                    if (unusedResourcesIds.Contains(resourceRef))
                                        unusedResourcesIds.Remove(resourceRef);
                                }
                            }
                        }
                    }
                });

            //clean up unused resources
            foreach (var id in unusedResourcesIds)
                m_resources.Remove(id);
        }

        /// <summary>
        /// Writes a fixed-document XML fragment for the resource into a memory stream and adds it
        /// under the given id. The stream is disposed on return, so AddResource must finish reading
        /// it within the call.
        /// </summary>
        public void AddNewResource(string id, ResourceType resourceType, string resourceName, Dictionary<string, string> attributes)
        {
            using (Stream ms = new MemoryStream())
            {
                UtilsOutput.WriteFixedDocumentXmlFragment(resourceName, attributes, ms);
                m_resources.AddResource(id, resourceType, ms);
            }
        }

        #endregion

        #region Public Properties

        public string FileName
        {
            get { return m_fileName; }
            // Replaces each character that is invalid in a file name or path with '_'. For
            // example, "a/b.txt" becomes "a_b.txt". A null value is stored as null.
            set
            {
                m_fileName = value;
                if (m_fileName == null)
                    return;

                string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                for (int i = 0; i < invalidChars.Length; i++)
                {
                    char c = invalidChars[i];
                    m_fileName = m_fileName.Replace(c, '_');
                }
            }
        }

        public List<Page> Pages
        {
            get { return m_pages; }
        }

        public MetadataMap Metadata
        {
            get { return m_metadata; }
        }

        public ResourceMap Resources
        {
            get { return m_resources; }
        }

        public List<Document> Attachments
        {
            get { return m_attachments; }
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Builds the info.xml bytes that ParseInfoXml reads back: the name, and the page and
        /// attachment counts with their entry-name formats. The resources and metadata elements are
        /// written for completeness, and the loader does not read their attributes.
        /// </summary>
        private Byte[] CreateInfoFile()
        {
            MemoryStream ms = new MemoryStream();
            XmlWriterSettings s = new XmlWriterSettings();
            s.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter pen = XmlWriter.Create(ms, s);

            pen.WriteStartElement("document-info", GlobalConstants.FixedDocumentNamespace);

            if (!string.IsNullOrEmpty(this.FileName))
                pen.WriteAttributeString("name", this.FileName);

            pen.WriteStartElement("resources");
            pen.WriteAttributeString("name", "resource.xml");
            pen.WriteEndElement();

            pen.WriteStartElement("pages");
            pen.WriteAttributeString("count", m_pages.Count.ToString());
            pen.WriteAttributeString("format", "page{0}.xml");
            pen.WriteEndElement();

            pen.WriteStartElement("attachments");
            pen.WriteAttributeString("count", m_attachments.Count.ToString());
            pen.WriteAttributeString("format", "attachment{0}");
            pen.WriteEndElement();

            pen.WriteStartElement("metadata");
            pen.WriteAttributeString("count", m_metadata.Count.ToString());
            pen.WriteAttributeString("format", "metadata.xml");
            pen.WriteEndElement();

            pen.WriteEndElement();

            pen.Flush();
            // The writer has been flushed into the memory stream, which is rewound so that its
            // full contents can be copied into the returned array.
            ms.Seek(0, SeekOrigin.Begin);
            byte[] buff = new byte[ms.Length];
            ms.Read(buff, 0, buff.Length);
            return buff;
        }

        /// <summary>
        /// Same preconditions as ReplacePage. The rewritten source page is merged into the existing
        /// target page by Page.MergeFlatPageContent instead of replacing it.
        /// </summary>
        public void MergePage(Document document, int sourcePageIndex, int targetPageIndex)
        {
            if (document == null || document.Pages.Count <= sourcePageIndex)
                return;

            Dictionary<string, string> oldToNewIdMap = MergeResources(document.Resources);
            m_attachments.AddRange(document.Attachments);

            var newPage = UpdatePageResources(oldToNewIdMap, document.Pages[sourcePageIndex]);
            this.m_pages[targetPageIndex] = Page.MergeFlatPageContent(newPage, this.m_pages[targetPageIndex]);
        }

        /// <summary>
        /// Writes each page as page{PageIndex+1}.xml and each resource as raw bytes into a
        /// "resources" subfolder. For example, key "3" with type Image and id "3" gives
        /// "Key_3-Image-ID_3.res". Folders are created as needed and existing files are
        /// overwritten.
        /// </summary>
        public void Save(string outDir)
        {
            if (!Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            foreach (var page in this.Pages)
                File.WriteAllText(Path.Combine(outDir, string.Format("page{0}.xml", page.PageIndex + 1)), page.PageXml);

            string resourcesDir = Path.Combine(outDir, "resources");

            if (!Directory.Exists(resourcesDir))
                Directory.CreateDirectory(resourcesDir);

            foreach (var res in this.Resources)
            {
                string resFileName = string.Format("Key_{0}-{1}-ID_{2}.res", res.Key, res.Value.Type, res.Value.Id);
                File.WriteAllBytes(Path.Combine(resourcesDir, resFileName), res.Value.Bytes);
            }
        }

        #endregion

    }
}
