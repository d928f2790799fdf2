/*
 * Collects a document's resources by ID in a dictionary, keeping the first resource added for each
 * ID. It serializes them as one resources element whose children carry each resource's ID, type
 * name and Base64 data. The XML goes out either as a string or as a resource.xml entry in a zip
 * archive, and reading it back is not supported. ResourceType lists the kinds of resource that
 * pages and this map handle.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;


namespace RallaRen.DocumentConversion.InMemoryOutput
{
    /// <summary>
    /// Numbered from 1. WriteXml writes the member name, not the number.
    /// </summary>
    public enum ResourceType
    {
        Image = 1,
        FontData,
        FontReference,
        Chart,
        Hyperlink,
        Emfp
    }

    public class ResourceMap : Dictionary<string, Resource>, IXmlSerializable
    {
        /// <summary>
        /// Static, so one lock is shared by every map instance. Only AddResource takes it.
        /// </summary>
        private static  object _lock = new object();


        public XmlSchema GetSchema()
        {
            // Null, as IXmlSerializable expects from types that provide no schema.
            return null;
        }


        public void ReadXml(XmlReader reader)
        {
            throw new NotSupportedException("Reading a resource map from XML is not supported.");
        }


        public void WriteXml(XmlWriter pen)
        {
            // Resources appear in the dictionary's enumeration order. Each is an empty element
            // with id, type (the enum name, such as "Image") and data (the Base64 bytes).
            pen.WriteStartElement("resources", GlobalConstants.FixedDocumentNamespace);

            foreach (var resource in Values)
            {
                pen.WriteStartElement("resource");
                pen.WriteAttributeString("id", resource.Id);
                pen.WriteAttributeString("type", resource.Type.ToString());
                pen.WriteAttributeString("data", Convert.ToBase64String(resource.Bytes));
                pen.WriteEndElement();
            }
            pen.WriteEndElement();
        }


        public void WriteToStream(ZipOutputStream outStm, string currentDirectory)
        {
            var resFile = new ZipEntry(currentDirectory + "/resource.xml");
            resFile.ExternalFileAttributes = 32;
            outStm.PutNextEntry(resFile);
            var resInfo = CreateResourceFile();
            resFile.Size = resInfo.Length;
            outStm.Write(resInfo, 0, resInfo.Length);
            outStm.Flush();
            outStm.CloseEntry();
        }


        public void AddResource(Resource resource)
        {
            lock (_lock)
            {
                if (resource == null)
                {
                    // This condition occurs when we have problems converting text, causing most of the input to be left out of output.

                    RallaRen.ErrorHandler.ReportError(new NullReferenceException("Cannot add a null resource to the resource map."));
                    return;
                }

                // Duplicate IDs are ignored, so the first resource added under an ID wins and its
                // bytes are never replaced here.
                if (this.ContainsKey(resource.Id))
                    return;

                this.Add(resource.Id, resource);
            }
        }

        public void AddResource(string resourceId, ResourceType resourceType, byte[] resourceBytes)
        {

            AddResource(new Resource(resourceId, resourceType, resourceBytes));
        }


        public void AddResource(string resourceId, ResourceType resourceType, Stream resourceStream)
        {
            // Rewinds first, so length is the full stream length and the whole stream is copied.
            // The bytes come from a single Read call.
            resourceStream.Seek(0, SeekOrigin.Begin);
            var length = (int)(resourceStream.Length - resourceStream.Position);
            var bytes = new byte[length];
            resourceStream.Read(bytes, 0, length);
            AddResource(resourceId, resourceType, bytes);
        }

        public void RemoveResource(string resourceId)
        {
            if (this.ContainsKey(resourceId))
            {
                this.Remove(resourceId);
            }
        }

        /// <summary>
        /// Builds a new list from Keys on each access, so callers may change it without affecting
        /// the map.
        /// </summary>
        public List<string> GetResourcesIds
        {
            get
            {
                var res = new List<string>();
                foreach (var item in Keys)
                {
                    res.Add(item);
                }

                return res;
            }
        }


        /// <summary>
        /// Produces the same XML as CreateResourceFile, returned as text rather than bytes.
        /// Fragment conformance means no XML declaration is written.
        /// </summary>
        public string GetResourcesXml()
        {
            var stm = new MemoryStream();
            var settings = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment
            };
            var writer = XmlWriter.Create(stm, settings);
            WriteXml(writer);
            writer.Flush();
            stm.Seek(0, SeekOrigin.Begin);
            return new StreamReader(stm).ReadToEnd();
        }


        private byte[] CreateResourceFile()
        {
            var stm = new MemoryStream();
            var settings = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment
            };
            var writer = XmlWriter.Create(stm, settings);
            WriteXml(writer);
            writer.Flush();
            stm.Seek(0, SeekOrigin.Begin);
            var resultByte = new Byte[stm.Length];
            stm.Read(resultByte, 0, resultByte.Length);
            return resultByte;
        }
    }
}
