/*
 * Rewrites page XML by streaming it node by node from a reader to a writer, with a chain of
 * handlers that vote on each node. For each node read, every handler gets a snapshot of the node
 * and the shared writer, so it can write its own output before the node is copied. A node is
 * copied only if no handler asks to skip it, and any attributes a handler names are left out.
 * Handlers can look ahead to the next sibling element by bookmarking the shared reader and
 * returning to the bookmark before the main loop reads on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace RallaRen.DocumentConversion.PostProcessing
{
    internal class PagePostProcessor
    {
        /// <summary>
        /// Handlers are called in array order for every node, which matters when several write to
        /// the shared writer.
        /// </summary>
        private readonly PostProcesingHandler[] m_PostProcessingHandlers;

        public PagePostProcessor(PostProcesingHandler[] postProcessingHandlers)
        {
            m_PostProcessingHandlers = postProcessingHandlers;
        }

        public string ProcessXml(string pageXml)
        {
            var resultText = new StringBuilder();
            
            using (var sr = new StringReader(pageXml))
            using (var reader = new XmlBookmarkReader(XmlReader.Create(sr)))
            {
                var settings = new XmlWriterSettings
                {
                    OmitXmlDeclaration = true,
                    NewLineHandling = NewLineHandling.Replace
                };

                using (var writer = XmlWriter.Create(resultText, settings))
                {
                    while (reader.Read())
                    {
                        // One snapshot per node is shared by all handlers, so each sees the same
                        // name and attributes even if another moves the reader.
                        var data = new XmlNodeData(reader);
                        var results = new List<XmlNodeProcessingResult>();
                        
                        foreach (var handler in m_PostProcessingHandlers)
                        {
                            // Every handler is called even after an earlier one has voted to skip,
                            // so all handlers observe every node.
                            results.Add(handler.OnRead(reader, data, writer));
                        }

                        // A single skip vote drops the node, and an empty handler array copies
                        // every node. Skipping is shallow: dropping an element's start tag does
                        // not drop its children or end tag, which come later as separate nodes.
                        if (results.All(x => !x.SkipNode))
                        {
                            var skipAttributes = results.SelectMany(x => x.SkipAttributes).ToArray();
                            WriteShallowNode(writer, reader, skipAttributes);
                        }
                    }
                }
            }

            return resultText.ToString();
        }

        /// <summary>
        /// Copies only the current node, not its subtree; a start tag stays open until its
        /// EndElement node arrives in a later loop pass.
        /// </summary>
        private static void WriteShallowNode(XmlWriter writer, XmlReader reader, string[] skipAttributes)
        {
            if (reader == null) throw new System.ArgumentNullException("reader");
            if (writer == null) throw new System.ArgumentNullException("writer");

            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    while (reader.MoveToNextAttribute())
                    {
                        // Matching uses the qualified name, so a handler must list "xml:lang"
                        // rather than "lang".
                        if (!skipAttributes.Any(x => x == reader.Name))
                        {
                            if (reader.Name.Contains(":"))
                            {
                                // For example, "xml:space" becomes prefix "xml" and local name
                                // "space".
                                var parts = reader.Name.Split(':');
                                writer.WriteAttributeString(parts[0], parts[1], "", reader.Value);
                            }
                            else
                            {
                                writer.WriteAttributeString(reader.Name, reader.Value);
                            }
                        }
                    }
                    // Moves back from the attributes to the element so IsEmptyElement and the next
                    // Read act on the element itself.
                    reader.MoveToElement();

                    // Self-closing elements produce no EndElement node, so they must be closed
                    // here.
                    if (reader.IsEmptyElement)
                        writer.WriteEndElement();
                    break;
                case XmlNodeType.Text:
                    writer.WriteString(reader.Value);
                    break;
                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    writer.WriteWhitespace(reader.Value);
                    break;
                case XmlNodeType.CDATA:
                    writer.WriteCData(reader.Value);
                    break;
                case XmlNodeType.EntityReference:
                    writer.WriteEntityRef(reader.Name);
                    break;
                case XmlNodeType.ProcessingInstruction:
                // The reader names a declaration "xml", so it is written as a processing
                // instruction with that name.
                case XmlNodeType.XmlDeclaration:
                    writer.WriteProcessingInstruction(reader.Name, reader.Value);
                    break;
                case XmlNodeType.DocumentType:
                    writer.WriteDocType(
                        reader.Name,
                        reader.GetAttribute("PUBLIC"),
                        reader.GetAttribute("SYSTEM"),
                        reader.Value
                        );
                    break;
                case XmlNodeType.Comment:
                    writer.WriteComment(reader.Value);
                    break;
                case XmlNodeType.EndElement:
                    // The full form keeps "<a></a>" in the input as two tags instead of collapsing
                    // it to "<a />".
                    writer.WriteFullEndElement();
                    break;
                // Node types not listed, such as EndEntity, are not written.
                default:
                    break;
            }
        }
    }
    
    internal abstract class PostProcesingHandler
    {
        /// <summary>
        /// Set on every public OnRead call, so PeekNextSiblingElement works only while a node is
        /// being handled.
        /// </summary>
        private XmlBookmarkReader m_Reader;

        public XmlNodeProcessingResult OnRead(
            XmlBookmarkReader reader,
            XmlNodeData readerState,
            XmlWriter writer)
        {
            m_Reader = reader;
            return OnRead(readerState, writer);
        }

        protected abstract XmlNodeProcessingResult OnRead(XmlNodeData xmlReader, XmlWriter xmlWriter);

        /// <summary>
        /// Example: on &lt;a/&gt; in &lt;p&gt;&lt;a/&gt;text&lt;b/&gt;&lt;/p&gt;, the scan skips
        /// the text and returns b's snapshot, while on &lt;b/&gt; it reaches &lt;/p&gt; at a lower
        /// depth and returns null.
        /// </summary>
        protected XmlNodeData PeekNextSiblingElement()
        {
            m_Reader.SetBookmark("current");
            var depth = m_Reader.Depth;
            var didRead = false;

            // Children sit deeper and are passed over, as are end tags at the same depth, which
            // are not elements.
            do
            {
                m_Reader.Read();
                didRead = m_Reader.NodeType == XmlNodeType.Element && m_Reader.Depth == depth;
            } while (!didRead && m_Reader.Depth >= depth);

            XmlNodeData siblingNode = null;

            if (didRead)
            {
                siblingNode = new XmlNodeData(m_Reader);
            }

            // Moves the reader back to the node being handled so the main loop goes on from there.
            m_Reader.ReturnToAndRemoveBookmark("current");

            return siblingNode;
        }
    }

    internal class XmlNodeProcessingResult
    {
        public XmlNodeProcessingResult()
        {
            SkipAttributes = new System.Collections.Generic.List<string>();
        }

        public bool SkipNode { get; set; }

        public System.Collections.Generic.List<string> SkipAttributes { get; set; }
    }

    /// <summary>
    /// Values are copied when the object is built, so they stay valid after the reader moves on.
    /// </summary>
    internal class XmlNodeData
    {
        public XmlNodeData(XmlReader reader)
        {
            NodeType = reader.NodeType;
            LocalName = reader.LocalName;
            Attributes = new System.Collections.Generic.Dictionary<string, string>();
            // Keys are qualified names such as "xml:lang", the same form SkipAttributes is matched
            // against.
            if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.HasAttributes)
            {
                if (reader.MoveToFirstAttribute())
                    Attributes.Add(reader.Name, reader.Value);
                while (reader.MoveToNextAttribute())
                {
                    Attributes.Add(reader.Name, reader.Value);
                }
                // Leaves the reader on the element, as the caller had it.
                reader.MoveToElement();
            }
        }

        public XmlNodeType NodeType { get; private set; }
        
        public string LocalName { get; private set; }

        public System.Collections.Generic.Dictionary<string, string> Attributes { get; private set; }

        /// <summary>
        /// A missing attribute gives null rather than an exception.
        /// </summary>
        public string GetAttribute(string name)
        {
            if (Attributes.ContainsKey(name))
                return Attributes[name];
            return null;
        }
    }

}
