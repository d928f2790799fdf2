/*
 * A string-keyed dictionary of metadata values that writes itself as a "metadata" element with one
 * "record" child per entry. It can also store that element as the metadata.xml zip entry, which
 * Document.ParseMetadataXml reads back. XML deserialization through ReadXml is not supported.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;

namespace RallaRen.DocumentConversion.InMemoryOutput
{
    public class MetadataMap : Dictionary<string, Metadata>, IXmlSerializable
    {
        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            throw new System.NotSupportedException();
        }

        public void WriteXml(XmlWriter pen)
        {
            pen.WriteStartElement("metadata", GlobalConstants.FixedDocumentNamespace);

            foreach (KeyValuePair<string, Metadata> kvp in this)
            {
                pen.WriteStartElement("record");
                pen.WriteAttributeString("id", kvp.Key);
                // A null value is written as empty text, so the record still appears.
                pen.WriteString(kvp.Value.Value ?? string.Empty);
                pen.WriteEndElement();
            }

            pen.WriteEndElement();
        }

        #endregion

        /// <summary>
        /// Returns null for a missing key, so callers cannot tell a missing key from a stored null.
        /// </summary>
        public string GetValue(string key)
        {
            if (this.ContainsKey(key))
                return this[key].Value;
            return null;
        }

        /// <summary>
        /// An empty or null value deletes the key instead of storing it; otherwise the entry is
        /// replaced or added with a new Metadata object.
        /// </summary>
        public void SetValue(string key, string value)
        {
            if (string.IsNullOrEmpty(value))
                Remove(key);
            else
            {
                Metadata m = new Metadata(value);
                if (ContainsKey(key))
                    this[key] = m;
                else
                    this.Add(key, m);
            }
        }

        /// <summary>
        /// Writes the map into the zip as metadata.xml under currentDirectory, closing the entry
        /// afterwards.
        /// </summary>
        public void WriteToStream(ZipOutputStream outStm, string currentDirectory)
        {
            ZipEntry zeInfo = new ZipEntry(currentDirectory + "/metadata.xml");
            zeInfo.ExternalFileAttributes = 32;
            outStm.PutNextEntry(zeInfo);
            byte[] buffer = CreateMetadataFile();

            zeInfo.Size = buffer.Length;
            outStm.Write(buffer, 0, buffer.Length);

            outStm.Flush();
            outStm.CloseEntry();
        }

        private byte[] CreateMetadataFile()
        {
            MemoryStream ms = new MemoryStream();
            XmlWriterSettings s = new XmlWriterSettings();
            s.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter pen = XmlWriter.Create(ms, s);
            WriteXml(pen);

            pen.Flush();
            ms.Seek(0, SeekOrigin.Begin);
            byte[] buff = new byte[ms.Length];
            ms.Read(buff, 0, buff.Length);
            return buff;
        }
    }
}
