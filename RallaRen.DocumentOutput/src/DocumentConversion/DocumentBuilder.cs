/*
 * Builds an in-memory Document from a fixed-document XML stream. It finds the first document
 * element, decides whether page markup is stored deflated, and then walks pages, resources and
 * nested attachment documents. Each page is copied element by element, with src, background-image,
 * href and font values replaced by numeric ids drawn from m_numericIdMap. The ids each page uses
 * are recorded on that page. Resource elements are stored under the same ids. A cropped image that
 * reuses a source can get its own duplicated id through the document's ImageResourceInfo. The
 * public AddPage, AddResources and AddAttachments overloads feed single fragments into an existing
 * document and keep the builder's current id map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Drawing;
using System.Globalization;
using RallaRen.DocumentConversion.InMemoryOutput;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System.Security.Cryptography;

namespace RallaRen.DocumentConversion
{
	public class DocumentBuilder
	{
        /// <summary>
        /// Maps a resource key, an image src, or the hash of inline image data to its numeric id.
        /// ProcessDocumentNode replaces it with a fresh map for each document and attachment, so
        /// each document numbers its ids separately.
        /// </summary>
        private Dictionary<string, int> m_numericIdMap;
		/// <summary>
		/// Set for a whole document by CreateInMemoryDocument, or for each stream-based AddPage
		/// call. AddPage reads it to choose between deflated and plain-text page storage.
		/// </summary>
		private bool m_isCompressed;
		private XmlNamespaceManager m_nsManager;

		public DocumentBuilder ()
		{

			XmlNameTable nameTable = new NameTable();
			m_nsManager = new XmlNamespaceManager (nameTable);
			m_nsManager.AddNamespace ("fixed", GlobalConstants.FixedDocumentNamespace);
			m_numericIdMap = new Dictionary<string, int>(10);
		}

		/// <summary>
		/// Reads forward to the first element named document, in any namespace, and takes its
		/// file-name attribute, defaulting to empty. A stream with no such element yields an empty
		/// Document. The file name becomes request parameters whose scope and input format,
		/// together with the stream length, fix compression before the document subtree is
		/// processed.
		/// </summary>
		public RallaRen.DocumentConversion.InMemoryOutput.Document CreateInMemoryDocument (Stream inFixedDoc)
		{
			RallaRen.Logger.Debug ("Creating in-memory document");
			XmlReaderSettings xmlReaderSettings = new XmlReaderSettings ();
			XmlReader reader = XmlReader.Create (inFixedDoc, xmlReaderSettings);
			string documentName = string.Empty;
			while (!reader.EOF && (reader.NodeType != XmlNodeType.Element || reader.LocalName != "document")) {
				reader.Read ();
				if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "document") {
					documentName = (reader.GetAttribute ("file-name") == null ? string.Empty : reader.GetAttribute ("file-name"));
					break;
				}
			}

			if (reader.EOF) {
				return new RallaRen.DocumentConversion.InMemoryOutput.Document ();
			}

			//
			// the compress settings are set only for the current document
			//   attachment settings are applied to attachments
			//
			var rqp = RequestParameters.FromPath (documentName);

			m_isCompressed = InputFormatProvider.GetCompress_Setting (inFixedDoc.Length, rqp.SettingsScope, rqp.InputFormat);

		    // ReadSubtree limits processing to the document element and its descendants. The outer
		    // reader is closed only after that subtree has been consumed.
		    var result = ProcessDocumentNode (reader.ReadSubtree (), documentName, rqp.SettingsScope);
		    reader.Close ();
		    return result;
		}

        [Obsolete]
        private RallaRen.DocumentConversion.InMemoryOutput.Document ProcessDocumentNode(XmlReader xmlReader, string fileName)
        {
            return ProcessDocumentNode(xmlReader, fileName, null);
        }

        /// <summary>
        /// Starts a fresh id map, then scans the subtree for page, resources and attachments
        /// elements, matched case-insensitively. Each one gets its own subtree reader. Pages are
        /// numbered 0, 1, 2 in the order they are met. The initial Read lands on the subtree's root
        /// element, so the loop's first Read moves past it and the root itself is never dispatched.
        /// </summary>
        private RallaRen.DocumentConversion.InMemoryOutput.Document ProcessDocumentNode (XmlReader xmlReader, 
                                                                                          string fileName, 
                                                                                          SettingsScope ss = null)
		{
			int count = 0;
            this.m_numericIdMap = new Dictionary<string, int>(10);

			if (xmlReader.ReadState == ReadState.Initial) {
				xmlReader.Read ();
			}
			InMemoryOutput.Document document = new InMemoryOutput.Document (fileName);
			while (!xmlReader.EOF) {
				xmlReader.Read ();
				if (xmlReader.NodeType != XmlNodeType.Element) {
					continue;
				}
				switch (xmlReader.LocalName.ToLower()) {
				case "page":
                        AddPage(document, xmlReader.ReadSubtree(), count);
					count++;
					break;
				case "resources":
					AddResources (document, xmlReader.ReadSubtree ());
					break;
				case "attachments":
					AddAttachments (document, xmlReader.ReadSubtree (), ss);
					break;
				}
			}

            document.FinishDocumentBuilder(ss);
			return document;
		}

        [Obsolete]
        private void AddAttachments(Document doc, XmlReader xmlReader)
        {
            AddAttachments(doc, xmlReader, null);
        }

        /// <summary>
        /// Each document element found here is built into a separate Document by
        /// ProcessDocumentNode, with the same settings scope, and appended to doc.Attachments.
        /// m_isCompressed is not recomputed, so attachment pages are stored with the compression
        /// choice already in force.
        /// </summary>
        private void AddAttachments(Document doc, XmlReader xmlReader, SettingsScope ss)
        {
            while (!xmlReader.EOF)
            {
                xmlReader.Read();
                if (xmlReader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                else if(xmlReader.LocalName.ToLower() == "document")
                {
                    string fileName = (xmlReader.GetAttribute("file-name") == null ? string.Empty : xmlReader.GetAttribute("file-name"));
                    // The outer document's id map is restored afterwards, so outer pages or
                    // resources read after an attachments block keep using the outer map.
                    Dictionary<string, int> outerIdMap = this.m_numericIdMap;
                    Document attachment = ProcessDocumentNode(xmlReader.ReadSubtree(), fileName, ss);
                    this.m_numericIdMap = outerIdMap;
                    doc.Attachments.Add(attachment);
                }
            }
        }

		/// <summary>
		/// Add page to the current document node
		/// Parse images, replace key-based images with int-based
		/// </summary>
		private void AddPage (InMemoryOutput.Document doc, XmlReader xmlReader, int pageIdx)
		{
			List<RallaRen.DocumentConversion.InMemoryOutput.Resource> crtPageResources = new List<RallaRen.DocumentConversion.InMemoryOutput.Resource> ();
			List<int> crtPageResourcesIds = new List<int> ();

		    var writerSettings = new XmlWriterSettings
		    {
		        ConformanceLevel = ConformanceLevel.Fragment,
		    };
		    
			// Exactly one of outStream and outStringBuilder is filled, depending on
			// m_isCompressed, and the Page constructor chosen below must match it.
			Stream outStream = null;
			StringBuilder outStringBuilder = null;
			if (m_isCompressed) {
				outStream = new MemoryStream ();
				int compressLevel = 1;
				DeflaterOutputStream Dstream = new DeflaterOutputStream (outStream, new Deflater (compressLevel));
				using (XmlWriter writer = XmlWriter.Create (Dstream, writerSettings)) {
					AddResourceReferencesForPage (doc, xmlReader, writer, crtPageResourcesIds, crtPageResources, this.m_nsManager);
					writer.Flush ();
				}
                // Disposing the XmlWriter does not close Dstream, because CloseOutput defaults to
                // false. That keeps Finish possible, and Finish writes the remaining deflate data
                // into outStream.
                Dstream.Flush();
                Dstream.Finish();
			} else {
				outStringBuilder = new StringBuilder ();
				using (XmlWriter writer = XmlWriter.Create (outStringBuilder, writerSettings)) {
					AddResourceReferencesForPage (doc, xmlReader, writer, crtPageResourcesIds, crtPageResources, this.m_nsManager);
					writer.Flush ();
				}
			}

			InMemoryOutput.Page page = null;
			if (m_isCompressed) {
				page = new InMemoryOutput.Page (pageIdx, outStream, m_isCompressed);
			} else {
				page = new InMemoryOutput.Page (pageIdx, outStringBuilder.ToString ());
			}
			

			// Ids are added in the order the references were found, once per reference, so an id
			// used twice on the page appears twice in the list.
			foreach (int id in crtPageResourcesIds) {
				page.AddResourceRef (id.ToString());
			}

			doc.Pages.Add (page);
		}

		/// <summary>
		/// Every element in the subtree, including the wrapper element itself, is passed to
		/// AddResource with all of its attributes. An element without a key attribute is ignored
		/// there.
		/// </summary>
		private void AddResources (Document doc, XmlReader xmlReader)
		{
			while (!xmlReader.EOF) {
				xmlReader.Read ();
				if (xmlReader.NodeType != XmlNodeType.Element) {
					continue;
				}

				string resType = xmlReader.LocalName;
			    Dictionary<string, string> attributes = new Dictionary<string, string>();

				if (xmlReader.HasAttributes) {
					while (xmlReader.MoveToNextAttribute ()) {
						attributes [xmlReader.Name] = xmlReader.Value;
					}
				}

				AddResource (doc, resType, attributes);
			}
		}

		/// <summary>
		/// Reuses the id already mapped for the key, for example one assigned from an earlier page
		/// reference. Otherwise it assigns map count plus the document's duplicate count: with 3
		/// keys mapped and 1 duplicate, a new key gets 4. The id is reserved before the element
		/// name and src are checked, so a skipped element still consumes one.
		/// </summary>
		private void AddResource (Document doc, string elementName, Dictionary<string, string> attributes)
		{
			if (!attributes.ContainsKey ("key")) {
				return; //error, no resource key
			}

			string resKey = attributes ["key"];
			ResourceType resType;
			int numericKey = -1;
			if (m_numericIdMap.ContainsKey (resKey)) {
				numericKey = m_numericIdMap [resKey];
			} else {
				numericKey = m_numericIdMap.Values.Count + doc.ImageResourceInfo.DuplicatedResourcesCount;
				m_numericIdMap.Add (resKey, numericKey);
			}

			switch (elementName) {
			case "image-resource":
				{
					resType = ResourceType.Image;

					if (!attributes.ContainsKey ("src")) {
						return;
					}
					string strSrc = attributes ["src"];
					// Everything after the first comma of the data URI is Base64-decoded. A src
					// that ends at its first comma has no data and is skipped. With no comma at
					// all, IndexOf returns -1 and the whole string is decoded. Invalid Base64
					// throws FormatException, which is not caught here.
					int commaIdx = strSrc.IndexOf (',');
					if (commaIdx + 1 == strSrc.Length) {
						return;
					}

					byte[] resData = Convert.FromBase64String (strSrc.Substring (commaIdx + 1));
					doc.Resources.AddResource (numericKey.ToString(), resType, resData);
					break;
				}
			case "font-resource":
				{
					resType = ResourceType.FontReference;

					// The element name and attributes are written through UtilsOutput into a
					// memory stream, and that stream is stored. The stream is disposed right after
					// AddResource returns, so its content must be taken during that call.
					using (Stream outStream = new MemoryStream ()) {
						UtilsOutput.WriteFixedDocumentXmlFragment (elementName, attributes, outStream);
						doc.Resources.AddResource (numericKey.ToString(), resType, outStream);
					}
					break;
				}
			case "font-data-resource":
				{
					resType = ResourceType.FontData;

					if (!attributes.ContainsKey ("src")) {
						return;
					}

					byte[] resData = Convert.FromBase64String (attributes ["src"]);
					doc.Resources.AddResource (numericKey.ToString(), resType, resData);
					break;
				}
			case "chart-resource":
				{
					resType = ResourceType.Chart;

					if (!attributes.ContainsKey ("src")) {
						return;
					}

					string strSrc = attributes ["src"];
					int commaIdx = strSrc.IndexOf (',');
					if (commaIdx + 1 == strSrc.Length) {
						return;
					}
					byte[] resData = Convert.FromBase64String (strSrc.Substring (commaIdx + 1));
					doc.Resources.AddResource (numericKey.ToString (), resType, resData);
					break;
				}
			case "hyperlink-resource":
				{
					resType = ResourceType.Hyperlink;

					using (Stream outStream = new MemoryStream ()) {
						UtilsOutput.WriteFixedDocumentXmlFragment (elementName, attributes, outStream);
						doc.Resources.AddResource (numericKey.ToString (), resType, outStream);
					}
					break;
				}
			default:
				{
					return;
				}
			}
		}

		/// <summary>
		/// Maps an element's src, or its background-image when there is no src, to a numeric id and
		/// records that id for the page. Inline "data:," sources are decoded, stored as resources
		/// and keyed by the SHA-1 hash of their Base64 text, so identical inline images share one
		/// id. Any other source is only mapped by its text. fileType is the caller's variable
		/// passed by ref, so a file-type seen on one element of a page still applies to later
		/// elements that have none.
		/// </summary>
		private void AddSrcBasedResource (Document doc, XmlWriter writer, string element, Dictionary<string, string> attributes, ref List<RallaRen.DocumentConversion.InMemoryOutput.Resource> crtPageResources, ref List<int> crtPageResourcesIds, ResourceType resType, ref string fileType)
		{
			int numericKey = -1;
			int width = 0;
			int height = 0;
			Rectangle clip = default(Rectangle);
			if (attributes.ContainsKey ("file-type")) {
				fileType = attributes ["file-type"];
			}
			string src = string.Empty;
			if (attributes.ContainsKey ("background-image")) {
				src = attributes ["background-image"];
			}
			if (attributes.ContainsKey ("src")) {
				src = attributes ["src"];
			}

			if (string.IsNullOrEmpty (src)) {
				return;
			}

			// For a pdf source no size or clip is read. The clip stays Rectangle.Empty and no
			// image info is recorded below.
			if(fileType != "pdf")
				LoadImageAttributes (attributes, out width, out height, out clip);

			if (src.StartsWith ("data:,")) { //data-based image
				int commaIdx = src.IndexOf (",");
				if (commaIdx + 1 <= src.Length) {
					src = src.Substring (commaIdx + 1);
				}

				if (!string.IsNullOrEmpty(src)) {
					byte[] binData = Convert.FromBase64String (src);
					// The hash is looked up in the same map as resource keys and src strings.
					string hashKey = HashString(src);
					if (this.m_numericIdMap.ContainsKey (hashKey)) {
						numericKey = this.m_numericIdMap [hashKey];
					} else {
						numericKey = this.m_numericIdMap.Values.Count + doc.ImageResourceInfo.DuplicatedResourcesCount;
						this.m_numericIdMap.Add (hashKey, numericKey);
					}

					doc.Resources.AddResource (numericKey.ToString(), resType, binData);
				}
			} else {
				if (m_numericIdMap.ContainsKey (src)) {
					numericKey = m_numericIdMap [src];
				} else {
					numericKey = m_numericIdMap.Values.Count + doc.ImageResourceInfo.DuplicatedResourcesCount;
					m_numericIdMap.Add (src, numericKey);
				}
			}

			// A cropped image whose id already has recorded info may need its own copy. A
			// duplicate already made with the same crop reason is reused. Otherwise, if the first
			// recorded clip equals this one, the original id is kept. Any other crop gets a new
			// duplicated id. Example: id 2, seen first with clip 0,0,50,50 and then with clip
			// 10,10,40,40, gets a new id with reason "Crop:10,10,50,50".
			if (clip != Rectangle.Empty) { //need to add this attribute to the Image resource in the doc
				string resId = numericKey.ToString ();
				if (doc.ImageResourceInfo.ContainResource (resId)) {
					int duplicatedNumericKey = -1;
					string duplicatedResId = string.Empty;
					string duplicationReason = string.Format ("Crop:{0},{1},{2},{3}", clip.Left, clip.Top, clip.Right, clip.Bottom);
					string resIDForDuplication = doc.ImageResourceInfo.GetDuplicatedResource (resId, duplicationReason);
					if (!string.IsNullOrEmpty (resIDForDuplication) && int.TryParse (resIDForDuplication, out duplicatedNumericKey)) {
						duplicatedResId = duplicatedNumericKey.ToString ();
					} else {
						//duplicate resource
						if (doc.ImageResourceInfo.GetClip (resId) == clip) {
							//second location for the same Image found
							duplicatedNumericKey = numericKey;
							duplicatedResId = resId;
						} else {

							// Registering the duplicate raises DuplicatedResourcesCount. The next
							// id computed as map count plus duplicate count therefore skips past
							// this one, even though the duplicate is never put in the map.
							duplicatedNumericKey = m_numericIdMap.Values.Count + doc.ImageResourceInfo.DuplicatedResourcesCount;
							duplicatedResId = duplicatedNumericKey.ToString ();
							doc.ImageResourceInfo.DuplicateResource (resId, duplicatedResId, duplicationReason);
						}
					}
					numericKey = duplicatedNumericKey;
					resId = duplicatedResId;

					// The element's width and height become the clip size, while the recorded
					// image info keeps the full image size together with the clip.
					SetImageAttributes (attributes, (float)clip.Width, (float)clip.Height, clip, duplicatedResId);
					doc.ImageResourceInfo.Add (duplicatedResId, width, height, clip);
				} else { // first time Image info was found - no need of resource duplication
					SetImageAttributes (attributes, (float)clip.Width, (float)clip.Height, clip, resId);

					if(fileType != "pdf")
					doc.ImageResourceInfo.Add (resId, width, height, clip);
				}
			} else if(fileType != "pdf") {
				doc.ImageResourceInfo.Add (numericKey.ToString (), width, height, clip);

			}
				
		   // A non-negative id is added to the page's id list and written into whichever of src
		   // and background-image are present, both getting the same value.
		   if (numericKey != -1) {
				crtPageResourcesIds.Add (numericKey);

				src = numericKey.ToString ();
			}

			if (attributes.ContainsKey ("src")) {
				attributes ["src"] = src;
			}

			if (attributes.ContainsKey ("background-image")) {
				attributes ["background-image"] = src;
			}
		}

		/// <summary>
		/// Recomputes compression from this stream's length, with SVG as the input format, and
		/// appends the page with an index equal to the current page count. The id map is not reset,
		/// so ids continue from earlier pages and resources added through this builder.
		/// </summary>
		public void AddPage(Document doc, Stream pageStm, SettingsScope ss)
		{
			m_isCompressed = InputFormatProvider.GetCompress_Setting(pageStm.Length, ss, InputFormat.SVG);

			pageStm.Seek (0, SeekOrigin.Begin);
			XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
			xmlReaderSettings.ConformanceLevel = ConformanceLevel.Fragment;
			using (XmlReader reader = XmlReader.Create(pageStm))
			{
				this.AddPage(doc, reader, doc.Pages.Count);
			}
		}

        [Obsolete]
        public void AddPage(Document doc, Stream pageStm)
        {
            m_isCompressed = InputFormatProvider.GetCompress_Setting(pageStm.Length, InputFormat.SVG);

            pageStm.Seek(0, SeekOrigin.Begin);
            XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
            xmlReaderSettings.ConformanceLevel = ConformanceLevel.Fragment;
            using (XmlReader reader = XmlReader.Create(pageStm))
            {
                this.AddPage(doc, reader, doc.Pages.Count);
            }
        }

        public void AddResources(Document doc, Stream resourcesStm)
		{
			resourcesStm.Seek (0, SeekOrigin.Begin);
			XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
			xmlReaderSettings.ConformanceLevel = ConformanceLevel.Fragment;
			using (XmlReader reader = XmlReader.Create(resourcesStm))
			{
				this.AddResources(doc, reader);
			}
		}

        public void AddAttachments(Document doc, Stream attachmentsStream, SettingsScope ss)
        {
            attachmentsStream.Seek(0, SeekOrigin.Begin);
            XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
            xmlReaderSettings.ConformanceLevel = ConformanceLevel.Fragment;
            using (XmlReader reader = XmlReader.Create(attachmentsStream))
            {
                this.AddAttachments(doc, reader, ss);
            }
        }

		/// <summary>
		/// Copies the page subtree node by node to the writer. Elements go through OnStartElement
		/// for id rewriting. An empty element is closed at once, because no EndElement follows it.
		/// Text, significant whitespace and CDATA are copied. Comments, processing instructions and
		/// insignificant whitespace are dropped.
		/// </summary>
		private void AddResourceReferencesForPage (Document doc, XmlReader reader, XmlWriter writer, List<int> crtPageResourcesIds, List<RallaRen.DocumentConversion.InMemoryOutput.Resource> crtPageResources, XmlNamespaceManager m_nsManager)
		{
            string crtFontFamilyName = string.Empty;
			while (!reader.EOF) {
				reader.Read ();
				XmlNodeType nType = reader.NodeType;
				switch (nType) {
				case XmlNodeType.Element:
					{
						bool isEmpty = reader.IsEmptyElement;
						string name = reader.LocalName;
						Dictionary<string, string> attributes = new Dictionary<string, string> ();
						if (reader.HasAttributes) {
							while (reader.MoveToNextAttribute ()) {
                                attributes [reader.Name] = reader.Value;
							}
						}
						OnStartElement (doc, name, attributes, writer, crtPageResourcesIds, crtPageResources, ref crtFontFamilyName);
						if (isEmpty) {
							OnEndElement (name, writer);
						}
						break;
					}
				case XmlNodeType.EndElement:
					{
						OnEndElement (reader.Name, writer);
						break;
					}
				case XmlNodeType.Text:
				case XmlNodeType.SignificantWhitespace:
					{
						OnText (reader.Value, writer);
						break;
					}
				case XmlNodeType.CDATA:
					{
						OnCDATA (reader.Value, writer);
						break;
					}
				case XmlNodeType.Attribute:
					break;
				}
			}
		}

        /// <summary>
        /// An img or page element has its image source mapped, and a drawing has its source mapped
        /// as a chart and then its href mapped. A text element has its font and href mapped through
        /// GetOptimizedId. The element is then written: page goes into the fixed-document
        /// namespace, an xmlns attribute is dropped, and xml:space is written in the xml namespace.
        /// </summary>
        private void OnStartElement (Document doc, string localName, Dictionary<string, string> attributes, XmlWriter writer, List<int> crtPageResourcesIds, List<RallaRen.DocumentConversion.InMemoryOutput.Resource> crtPageResources, ref string fileType)
        {
            switch (localName)
            {
                case "img":
                    AddSrcBasedResource(doc, writer, localName, attributes, ref crtPageResources, ref crtPageResourcesIds, ResourceType.Image, ref fileType);
                    break;
                case "page":
                    AddSrcBasedResource(doc, writer, localName, attributes, ref crtPageResources, ref crtPageResourcesIds, ResourceType.Image, ref fileType);
                    break;
                case "drawing":
                    // The duplicate count is read after the src handling, which may add
                    // duplicates; the href id is then based on the updated count.
                    this.AddSrcBasedResource(doc, writer, localName, attributes, ref crtPageResources, ref crtPageResourcesIds, ResourceType.Chart, ref fileType);
                    int duplicatedImageResources = doc.ImageResourceInfo.DuplicatedResourcesCount;
                    string attributeName = "href";
                    UpdateResourceIdAndReference(attributes, crtPageResourcesIds, duplicatedImageResources, attributeName);
                    break;
                case "text":
                duplicatedImageResources = doc.ImageResourceInfo.DuplicatedResourcesCount;
                    attributeName = "font";
                    UpdateResourceIdAndReference(attributes, crtPageResourcesIds, duplicatedImageResources, attributeName);
                    attributeName = "href";
                    UpdateResourceIdAndReference(attributes, crtPageResourcesIds, duplicatedImageResources, attributeName);
                    break;
            }
            {
                if (localName == "page")
                    writer.WriteStartElement(localName, GlobalConstants.FixedDocumentNamespace);
                else
                    writer.WriteStartElement(localName);
                if (attributes.ContainsKey("xmlns"))
                {
                    attributes.Remove("xmlns");
                }
                if(attributes.ContainsKey("xml:space"))
                {
                    writer.WriteAttributeString("xml", "space", "", attributes["xml:space"]);
                    attributes.Remove("xml:space");
                }
                foreach (KeyValuePair<string, string> attribute in attributes)
                {
                    writer.WriteAttributeString(attribute.Key, attribute.Value);
                }
            }
        }

        /// <summary>
        /// A missing or empty attribute makes GetOptimizedId return -1, leaving the attributes and
        /// the page id list unchanged. Otherwise the value is replaced by its numeric id, and that
        /// id is recorded for the page.
        /// </summary>
        private void UpdateResourceIdAndReference(Dictionary<string, string> attributes, List<int> crtPageResourcesIds, int duplicatedImageResources, string attributeName)
        {
            string resourceKey = string.Empty;
            if (attributes.ContainsKey(attributeName))
                resourceKey = attributes[attributeName];

            int value = GetOptimizedId(resourceKey, duplicatedImageResources);
            if (value != -1)
            {
                attributes[attributeName] = value.ToString();
                crtPageResourcesIds.Add(value);
            }
   }

        /// <summary>
        /// Uses the same numbering as AddResource. Example: with ids 0 to 3 mapped and 1 duplicate,
        /// a font "F1" seen first on a page gets 5, and a later resource element whose key is "F1"
        /// reuses 5.
        /// </summary>
        private int GetOptimizedId(string resourceKey, int duplicatedImageResources)
        {
            int numericKey = -1;
            if (!string.IsNullOrEmpty(resourceKey))
            {
                if (this.m_numericIdMap.ContainsKey(resourceKey))
                {
                    numericKey = this.m_numericIdMap[resourceKey];
                }
                else
                {
                    numericKey = this.m_numericIdMap.Values.Count + duplicatedImageResources;
                    this.m_numericIdMap.Add(resourceKey, numericKey);
                }
            }
            return numericKey;
        }

        private void OnCDATA (string p, XmlWriter writer)
		{
			writer.WriteCData (p);
		}

		private void OnText (string p, XmlWriter writer)
		{
			writer.WriteString (p);
		}

		private void OnEndElement (string localName, XmlWriter writer)
		{
			writer.WriteEndElement ();
		}

		/// <summary>
		/// Returns the Base64 form of the SHA-1 digest of the UTF-8 bytes, a 28-character string.
		/// Here it serves as a map key for inline images.
		/// </summary>
		public static string HashString(string source)
		{
			UTF8Encoding encoding = new UTF8Encoding();
			byte[] dataBlock = encoding.GetBytes(source);
			SHA1CryptoServiceProvider provider = new SHA1CryptoServiceProvider();
			byte[] byteStr = provider.ComputeHash(dataBlock);
			return Convert.ToBase64String(byteStr);
		}

		/// <summary>
		/// page-width and page-height take precedence over width and height. Values are parsed in
		/// invariant culture and then truncated, so "1,200.9" gives 1200, and a missing or
		/// unparsable value gives 0.
		/// </summary>
		private void LoadImageAttributes (Dictionary<string, string> attributes, out int width, out int height, out Rectangle clip)
		{
			float fWidth = 0F;
			float fHeight = 0F;

			clip = Rectangle.Empty;

			string strWidth = string.Empty;
			if (attributes.ContainsKey ("width")) {
				strWidth = attributes ["width"];
			}

			if (attributes.ContainsKey ("page-width")) {
				strWidth = attributes ["page-width"];
			}

			float.TryParse (strWidth, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fWidth);
			width = (int)fWidth;

			string strHeight = string.Empty;
			if (attributes.ContainsKey ("height")) {
				strHeight = attributes ["height"];
			}

			if (attributes.ContainsKey ("page-height")) {
				strHeight = attributes ["page-height"];
			}

			float.TryParse (strHeight, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fHeight);
			height = (int)fHeight;

			string strClip = string.Empty;
			if (attributes.ContainsKey ("clip")) {
				strClip = attributes ["clip"];
			}

			if (!string.IsNullOrEmpty(strClip)) {
				clip = ImageResourcesInfo.ParseClip (strClip);
			}
		}

		/// <summary>
		/// With a non-empty clip, the existing x and y are shifted by the clip's left and top, and
		/// a missing x or y counts as 0: x 5 with a clip starting at 20 becomes 25. The src is set
		/// to the given id, width and height to the passed size, and the clip attribute is removed.
		/// </summary>
		private void SetImageAttributes (Dictionary<string, string> attributes, float width, float height, RectangleF clip, string id)
		{
			float clipX = 0F;
			float clipY = 0F;

			float x = 0F;
			float y = 0F;

			if (clip != RectangleF.Empty) {
				if (attributes.ContainsKey ("x")) {
					float.TryParse (attributes ["x"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out x);
				} else {
					attributes.Add ("x", "0");
				}

				if (attributes.ContainsKey ("y")) {
					float.TryParse (attributes ["y"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out y);
				} else {
					attributes.Add ("y", "0");
				}

				clipX = clip.Left;
				clipY = clip.Top;
			}

			if (attributes.ContainsKey ("src")) {
				attributes ["src"] = id;
			} else {
				attributes.Add ("src", id);
			}

			if (attributes.ContainsKey ("width")) {
				attributes ["width"] = width.ToString ();
			} else {
				attributes.Add ("width", width.ToString ());
			}

			if (attributes.ContainsKey ("height")) {
				attributes ["height"] = height.ToString ();
			} else {
				attributes.Add ("height", height.ToString ());
			}

			if (attributes.ContainsKey ("clip")) {
				attributes.Remove ("clip");
			}

			if (attributes.ContainsKey ("x")) {
				attributes ["x"] = (x + clipX).ToString ();
			} else {
				attributes.Add ("x", (x + clipX).ToString ());
			}

			if (attributes.ContainsKey ("y")) {
				attributes ["y"] = (y + clipY).ToString ();
			} else {
				attributes.Add ("y", (y + clipY).ToString ());
			}
		}
	}
}
