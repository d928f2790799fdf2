/*
 * Reads a zip stream into a tree of ZipFolder nodes keyed by archive-relative path, holding each
 * non-empty file's bytes in memory as a ZipFile. WriteToDocument then produces a main index page
 * and appends every entry that converts as an attachment. The index page comes from a configured
 * XSLT stylesheet applied to an XML listing of the tree (GetXmlString, GetHtmlString, then HTML to
 * flow document). Without a usable stylesheet, GetFirstPage writes a flow document table directly
 * instead. All rendering reads the m_folders state filled by the constructor, where the root
 * folder is stored under the empty key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.LayoutEngine;
using System.Collections.Generic;
using Document = RallaRen.DocumentConversion.InMemoryOutput.Document;

using System.Xml.Xsl;
using System.Xml;
using System.Xml.XPath;
using ICSharpCode.SharpZipLib.Zip;

namespace RallaRen
{
    class ZipDocument
    {
        /// <summary>
        /// Maps each folder's archive-relative path, without leading or trailing slash, to its
        /// node; the root uses the empty key and every other folder is also linked into its
        /// parent's Folders list.
        /// </summary>
        Dictionary<string, ZipFolder> m_folders;

        public Dictionary<string, ZipFolder> Files
        {
            get { return m_folders; }
            set { m_folders = value; }
        }
        /// <summary>
        /// Reads entries one after another from the stream. For each entry it creates any missing
        /// ancestor folders; for a file it then reads all the decompressed bytes and stores them
        /// under the file's folder. Any exception other than a ConversionException is rethrown as
        /// UnsupportedFormatException carrying the original message.
        /// </summary>
        public ZipDocument(Stream inStream, SourceDocumentProfile profile)
        {
            m_folders = new Dictionary<string, ZipFolder>();
            byte[] data = new byte[4096];
            ZipInputStream zipInputStream = new ZipInputStream(inStream);
            try
            {
                // The root must exist before the loop, because top-level entries are linked to it
                // and their files are added under the empty key.
                m_folders.Add("", new ZipFolder(""));
                ZipEntry theEntry;

                while ((theEntry = zipInputStream.GetNextEntry()) != null)
                {
                    string path = theEntry.Name;
                    if (theEntry.IsDirectory)
                    {
                        // Directory entry names end with a slash, so dropping the last character
                        // turns "docs/img/" into "docs/img".
                        path = path.Substring(0, path.Length - 1);
                    }
                    if (theEntry.IsFile)
                    {
                        // For a file only its folder path matters here: "docs/img/a.png" becomes
                        // "docs/img", and a top-level "a.txt" becomes empty. GetDirectoryName may
                        // return backslash separators, so they are turned back into slashes to
                        // match the dictionary keys.
                        path = Path.GetDirectoryName(path).Replace('\\', '/');
                    }
                    
                    List<string> pathItems = new List<string>();
                    // Collects the folder and all its ancestors, deepest first: "docs/img" yields
                    // "docs/img" then "docs", stopping when GetDirectoryName reaches the empty
                    // string.
                    while (path != "")
                    {

                        pathItems.Add(path);
                        path = Path.GetDirectoryName(path).Replace('\\', '/');
                    }
                    // Reversing puts ancestors first, so each folder's parent is already in the
                    // dictionary when the folder is linked to it.
                    pathItems.Reverse();
                    String parent = "";
                    foreach(String item in pathItems)
                    {
                        if(!m_folders.Keys.Contains(item))
                        {
                            m_folders.Add(item, new ZipFolder(item));
                            m_folders[parent].Folders.Add(m_folders[item]);
                        }
                        // After the loop, parent holds the entry's own folder, or the empty key
                        // for top-level entries, which is where a file is stored below.
                        parent = item;
                    }

                    if (theEntry.IsFile)
                    {
                        // Each file starts with an empty buffer that grows as chunks are read.
                        data = new byte[0];
                        int chunkSize = 4096;
                        int n = 0;
                        do {
                            // After the first chunk, the chunk size equals the bytes collected so
                            // far, so requests roughly double: 4096, then 4096, then 8192, then
                            // 16384, if each read fills its chunk.
                            if(data.Length != 0)
                            {
                                chunkSize = data.Length;
                            }
                            byte[] dataChunk =  new byte[chunkSize];
                            // Read returns 0 at the end of the current entry, which ends the loop;
                            // a short read appends only the bytes actually returned.
                            n = zipInputStream.Read(dataChunk, 0, dataChunk.Length);
                            if(n > 0)
                            {
                                Array.Resize(ref data, data.Length + n);
                                Array.Copy(dataChunk, 0, data, data.Length - n, n);
                            }
                        } while (n > 0);
                        
                        // Entries that decompress to zero bytes are left out of the tree and do
                        // not mark the profile as having attachments.
                        if (data.Length !=0 )
                        {
                            // The profile may be null, as when ZipFile.ConvertToFixedDocument
                            // passes null for a nested conversion.
                            if (profile != null)
                            {
                                profile.HasAttachments = true;
                            }

                            // The file keeps its own MemoryStream over the collected bytes,
                            // positioned at the start, together with the entry's header metadata.
                            ZipFile zipFile = new ZipFile(new MemoryStream(data), Path.GetFileName(theEntry.Name),
                           theEntry.Size, theEntry.DateTime, theEntry.CompressedSize);

                            m_folders[parent].Files.Add(zipFile);
                        }
                    }
                }
            }
            catch(ConversionException)
            {
                // A ConversionException passes through unchanged, keeping its type; only other
                // failures are reported as a malformed archive.
                throw;
            }
            catch (Exception ex)
            {
                throw new UnsupportedFormatException("Not a proper Zip file: " + ex.Message);
            }
        }


        byte[] ProcessEntry(byte[] data, ZipInputStream inputStream, ZipEntry theEntry)
        {
            if (theEntry.IsFile)
            {
                data = new byte[theEntry.Size];
                if (inputStream.Read(data, 0, data.Length) > 0)
                {
                    MemoryStream stream = new MemoryStream(data);
                    String fullpath = theEntry.Name;
                    if (!fullpath.Contains("/"))
                    {
                        fullpath = "/" + fullpath;
                    }
                    string parent = Path.GetDirectoryName(fullpath);
                    if (m_folders.ContainsKey(parent))
                    {
                        ZipFile zipFile = new ZipFile(stream, Path.GetFileName(theEntry.Name),
                           theEntry.Size, theEntry.DateTime, theEntry.CompressedSize);
                        
                        m_folders[parent].Add(zipFile);
                    }

                }
            }
            else if (theEntry.IsDirectory)
            {
                string parent = Path.GetDirectoryName(theEntry.Name);
                ZipFolder zipFolder = new ZipFolder(theEntry.Name);
                m_folders.Add(parent, zipFolder);
            }
            return data;
        }


        /// <summary>
        /// Builds the index page first, then converts each stored file in every folder and adds the
        /// results as attachments. A file whose conversion returns null, because its format is not
        /// convertible or conversion failed, is left out.
        /// </summary>
        public Document WriteToDocument(RequestParameters rp)
        {
            Document mainDoc = WriteMainDocument(rp);
            foreach (ZipFolder folder in m_folders.Values)
            {
                for (int i = 0; i < folder.FilesCount; i++)
                {

                    ZipFile file = folder[i];

                    var attachmentDocument = WriteAttachment(file, rp);
                    if (attachmentDocument != null)
                    {
                        mainDoc.Attachments.Add(attachmentDocument);
                    }
                }
            }

            return mainDoc;
        }



        //==================================================================================
        public Document WriteAttachment(ZipFile file, RequestParameters rp)
        {

            // Null comes back when ZipFile declines or fails the conversion; otherwise the
            // attachment is named after the entry's file name without its folder path.
            Document attachment = file.ConvertToFixedDocument(rp);

            if (attachment == null) return null;

            attachment.FileName = file.Name;

            return attachment;
        }

        //==================================================================================
        //==================================================================================
        public String GetXmlString()
        {

            // Wraps the recursive listing of the root folder, stored under the empty key, in the
            // archive element; GetHtmlString applies the stylesheet to this XML.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<archive format=\"zip\" xmlns=\"http://schemas.rallaren.com/Longitude/Structured/ArchiveDocument/v1.0\">" +
                        WriteRootTree(m_folders[""]) +
                    "</archive>";
        }
        /// <summary>
        /// Loads the stylesheet from the given file path, then transforms the archive XML into a
        /// string; the transform gets no arguments, so the stylesheet sees only the listing.
        /// </summary>
        public String GetHtmlString(String xslFile)
        {
            // Create the XslTransform and load the stylesheet.
            XslCompiledTransform xsl = new XslCompiledTransform();
            using (StreamReader reader = new StreamReader(xslFile))
            {
                xsl.Load(XmlReader.Create(reader));
            }

            //Load the source document into an XpathDocument.
            XPathDocument doc = new XPathDocument(StreamFromString(GetXmlString()));

            StringWriter result = new StringWriter();
            xsl.Transform(doc, null, result);

            return result.ToString();
        }

        //==================================================================================
        public static Stream StreamFromString(string str)
        {

            // Encodes the string with StreamWriter's default encoding; Close flushes the encoded
            // bytes into mem before its buffer is read.
            MemoryStream mem = new MemoryStream();
            StreamWriter writer = new StreamWriter(mem);
            writer.Write(str);
            writer.Close();
            byte[] tbuf = mem.GetBuffer();
            // drop the zero bytes, including the unused tail of the buffer
            return new MemoryStream(tbuf.Where(p => p != 0).ToArray());
        }

        //==================================================================================
        public static String StringFromStream(MemoryStream stm)
        {
            // Decodes the whole underlying buffer of stm from its start, independent of the
            // stream's current position.
            return new StreamReader(new MemoryStream(stm.GetBuffer())).ReadToEnd();
        }

        //==================================================================================
        public Document GetFirstPage(RequestParameters rp)
        {
            // Writes the built-in index page as flow document XML into memory and converts it with
            // word-processing options; WriteMainDocument uses it when no usable stylesheet is
            // configured.
            Stream flowDocumentRepresentation = new MemoryStream();

            XmlWriter flowDocumentWriter = XmlWriter.Create(flowDocumentRepresentation);
            flowDocumentWriter.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);

            // resources
            flowDocumentWriter.WriteStartElement("resources");
            // The shared default font resources are inserted as raw markup, so they are written
            // without escaping.
            flowDocumentWriter.WriteRaw(ResourcesUtil.DEFAULT_FONT_RESOURCES);
            flowDocumentWriter.WriteEndElement();

            flowDocumentWriter.WriteStartElement("section");

            flowDocumentWriter.WriteStartElement("para");
            flowDocumentWriter.WriteAttributeString("margin-bottom", "12");
            flowDocumentWriter.WriteAttributeString("border-bottom-width", "0.1");
            flowDocumentWriter.WriteAttributeString("border-bottom-color", "000000");
            flowDocumentWriter.WriteStartElement("text");
            flowDocumentWriter.WriteAttributeString("font-weight", "bold");
            flowDocumentWriter.WriteAttributeString("font-size", "20");
            // The heading shows only the file name of the input path, for example "Index of
            // docs.zip" for an input path ending in "docs.zip".
            flowDocumentWriter.WriteString(String.Format("Index of {0}", Path.GetFileName(rp.InputFileName)));
            flowDocumentWriter.WriteEndElement();
            flowDocumentWriter.WriteEndElement();

            // Table
            WriteTableFirstPage(flowDocumentWriter);

            // Two empty paragraphs, which carry no text element, act as vertical space before the
            // closing line.
            WriteTextInFlowDocument("", flowDocumentWriter, false, false, "left");
            WriteTextInFlowDocument("", flowDocumentWriter, false, false, "left");
            flowDocumentWriter.WriteStartElement("para");
            flowDocumentWriter.WriteStartElement("text");
            flowDocumentWriter.WriteAttributeString("font-size", "12");
            flowDocumentWriter.WriteString(String.Format("Index of {0}", Path.GetFileName(rp.InputFileName)));
            flowDocumentWriter.WriteEndElement();
            flowDocumentWriter.WriteEndElement();

            // done
            flowDocumentWriter.WriteEndElement();
            // Together with the previous call this closes the section and the document root. Flush
            // then pushes the buffered XML into the stream, and the seek rewinds it so the
            // processor reads from the beginning.
            flowDocumentWriter.WriteEndElement();
            flowDocumentWriter.Flush();
            flowDocumentRepresentation.Seek(0, SeekOrigin.Begin);

            FlowDocumentProcessor flowDocumentProcessor = new FlowDocumentProcessor();
            return
            flowDocumentProcessor.Convert2FixedDocument(flowDocumentRepresentation, FlowDocumentProcessor.PredefinedProcessingOptions.WordProcessing);
        }


        //==================================================================================
        private Document WriteMainDocument(RequestParameters rp)
        {
            // Falls back to the built-in table page when the stylesheet setting is empty or names
            // a file that does not exist.
            if (string.IsNullOrEmpty(rp.SettingsScope.ArchiveStylesheet) ||
                !File.Exists(rp.SettingsScope.ArchiveStylesheet))
            {
                return GetFirstPage(rp);
            }
            
            Stream flowDocStm = new MemoryStream();

            // The archive XML is transformed to HTML by the stylesheet, re-encoded as a stream,
            // then converted to a flow document written into flowDocStm, resolving against the
            // request's base URI.
            HtmlToFlowDocument.ConvertToFlowDocument(StreamFromString(GetHtmlString(rp.SettingsScope.ArchiveStylesheet)), flowDocStm, rp.BaseUri);

            // Rewinds the stream the HTML conversion wrote into, so the processor reads it from
            // the start.
            flowDocStm.Seek(0, SeekOrigin.Begin);
            FlowDocumentProcessor flowDocumentProcessor = new FlowDocumentProcessor();
            return
            flowDocumentProcessor.Convert2FixedDocument(flowDocStm, FlowDocumentProcessor.PredefinedProcessingOptions.Html);
        }

        /// <summary>
        /// Writes a folder's files first, then each subfolder as a row followed by its contents one
        /// level deeper, giving a depth-first listing indented three spaces per level.
        /// </summary>
        private void WriteAllTableRowsRecursive(XmlWriter flowDocumentWriter, ZipFolder rootFolder,  int level)
        {
            foreach (ZipFile zipfile in rootFolder.Files)
            {

                XmlWriter flowDocumentWriterBlock = flowDocumentWriter;
                string column1String = GetIndentString(level) + zipfile.Name;
                // Sizes use integer division, so 1500 bytes shows as "1 KB" and anything under
                // 1024 bytes as "0 KB".
                string column2String = (zipfile.Size / 1024).ToString() + " KB";
                string column3String = zipfile.DateTime.ToUniversalTime().ToString();
                WriteTableRowFirstPage(flowDocumentWriterBlock, column1String, column2String, column3String, false, true);
            }

            foreach(ZipFolder folder in rootFolder.Folders)
            {
                // The folder row shows the last path segment ("/docs/img" gives "img") and the
                // total uncompressed size of everything beneath it; its date cell stays empty.
                WriteTableRowFirstPage(flowDocumentWriter, GetIndentString(level) + folder.DisplayName.Split('/').LastOrDefault(), (folder.FilesSize / 1024).ToString() + " KB", "", false, true);
                WriteAllTableRowsRecursive(flowDocumentWriter, folder, level + 1);
            }

        }

        //==================================================================================
        private void WriteTableFirstPage(XmlWriter flowDocumentWriter)
        {
            // Three columns of widths 400, 100 and 150 hold name, size and date; the header row is
            // bold and uncolored, while data rows are blue in the name column.
            flowDocumentWriter.WriteStartElement("table");

            flowDocumentWriter.WriteStartElement("table-column");
            flowDocumentWriter.WriteAttributeString("width", "400");
            flowDocumentWriter.WriteEndElement();

            flowDocumentWriter.WriteStartElement("table-column");

            flowDocumentWriter.WriteAttributeString("width", Convert.ToString(100));
            flowDocumentWriter.WriteEndElement();

            flowDocumentWriter.WriteStartElement("table-column");

            flowDocumentWriter.WriteAttributeString("width", Convert.ToString(150));
            flowDocumentWriter.WriteEndElement();


            flowDocumentWriter.WriteStartElement("table-body");
            WriteTableRowFirstPage(flowDocumentWriter, "Name", "Size", "Last Modified", true, false);
            // Starts from the first dictionary value; the constructor inserts the root folder
            // before any other.
            WriteAllTableRowsRecursive(flowDocumentWriter, m_folders.Values.FirstOrDefault(), 0);

            flowDocumentWriter.WriteEndElement();

            flowDocumentWriter.WriteEndElement();
        }

        //==================================================================================
        static private void WriteTableRowFirstPage(XmlWriter flowDocumentWriter, string column1, string column2, string column3, bool bold, bool colored)
        {
            // Only the first cell may be blue; bold applies to all three cells, which are aligned
            // left, right and center.
            flowDocumentWriter.WriteStartElement("table-row");

            WriteTableCellFirstPage(flowDocumentWriter, column1, bold, colored, "left");
            WriteTableCellFirstPage(flowDocumentWriter, column2, bold, false, "right");
            WriteTableCellFirstPage(flowDocumentWriter, column3, bold, false, "center");
            flowDocumentWriter.WriteEndElement();
        }

        //==================================================================================
        static private void WriteTableCellFirstPage(XmlWriter flowDocumentWriter, string colum, bool bold, bool colored, string align)
        {
            // The cell's align attribute is fixed to top; the horizontal alignment goes to the
            // paragraph inside instead.
            flowDocumentWriter.WriteStartElement("table-cell");
            flowDocumentWriter.WriteAttributeString("wrap", "true");
            flowDocumentWriter.WriteAttributeString("align", "top");

            WriteTextInFlowDocument(colum, flowDocumentWriter, bold, colored, align);
            flowDocumentWriter.WriteEndElement();
        }
        //
        //==================================================================================
        public static string WriteRootTree(ZipFolder rootFolder)
        {
            // Builds one folder's XML as a string: a dir element with its last name segment,
            // slash-prefixed full path, and recursive uncompressed and packed sizes. Its files
            // follow, then its subfolders nested inside it. For the root, name is empty and
            // full-name is "/".
            string result = "";
            // write folder container for the current branch
            string folder = "<dir name=\"" + SecurityElement.Escape(rootFolder.Name.Split('/').Last()) + "\" full-name=\"/" + SecurityElement.Escape(rootFolder.Name) + "\" "
                + "size=\"" + rootFolder.FilesSize.ToString() + "\" packed-size=\"" + rootFolder.FilesCompressedSize.ToString() + "\">";
            result += folder;
            // write all files of the current branch
            foreach (ZipFile zipFile in rootFolder.Files)
            {
                // SecurityElement.Escape replaces XML special characters, so quotes or angle
                // brackets in names cannot end the attribute or element. A file a.txt in folder
                // docs gets full-name "docs/a.txt", and in the root "/a.txt". The modified time is
                // converted to UTC, formatted with the current culture and suffixed with " UTC".
                string file = "<file name=\"" + SecurityElement.Escape(zipFile.Name) + "\" full-name=\"" + SecurityElement.Escape(rootFolder.Name) + "/" + SecurityElement.Escape(zipFile.Name)
                    + "\" size=\"" + zipFile.Size.ToString()
+ "\" modified=\"" + zipFile.DateTime.ToUniversalTime().ToString() + " UTC" + "\" packed-size=\"" + zipFile.CompressedSize.ToString() + "\"/>";
                result += file;
            }

            // dig into all child branches of the current 
            foreach (ZipFolder zipFolder in rootFolder.Folders)
            {
                // recursively call this same method from within itself
                result += WriteRootTree(zipFolder);
            }
            result += "</dir>";
            return result;
        }
        /// <summary>
        /// Returns three spaces per level: 2 gives six spaces, and 0 gives an empty string.
        /// </summary>
        public static string GetIndentString(int count)
        {
            string str = "";
            for (int i = 0; i < count; i++)
            {
                str += "   ";
            }
            return str;
        }

        /// <summary>
        /// Always writes a paragraph with the given text-align; the text element appears only for
        /// non-empty text, so an empty string gives an empty spacer paragraph. Text must not be
        /// null, since its Length is read. Colored text is blue (0000FF).
        /// </summary>
        public static void WriteTextInFlowDocument(string text, XmlWriter xmlWriter, bool bold, bool colored, string align)
        {
            xmlWriter.WriteStartElement("para");
            xmlWriter.WriteAttributeString("text-align", align);

            if (text.Length > 0)
            {
                xmlWriter.WriteStartElement("text");

                if (bold)
                {
                    xmlWriter.WriteAttributeString("font-weight", "bold");
                }

                if (colored)
                {
                    xmlWriter.WriteAttributeString("color", "0000FF");
                }

                xmlWriter.WriteString(text);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }
    }
}
