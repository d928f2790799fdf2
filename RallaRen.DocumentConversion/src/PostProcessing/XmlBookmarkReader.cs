/*
 * Wraps a source XmlReader and copies each node it reads, with its attributes, into a list. While
 * any bookmark is set, every copied node stays in the list. Returning to a bookmark moves the
 * position back in that list, so later Read calls replay the stored nodes before reading from the
 * source again. Once no bookmarks are left, the next node read from the source empties the list,
 * so only the current node is kept. All properties and attribute moves are answered from the copy
 * of the current node, not from the source.
 */
using System.Collections.Generic;
using System.Xml;

namespace RallaRen.DocumentConversion.PostProcessing
{
    /// <summary>
    /// Forward-only reader over another reader that can mark the current node with a named
    /// bookmark, read ahead, and return to the mark. Nodes read while a bookmark is set are kept
    /// so they can be read again.
    /// </summary>
    internal class XmlBookmarkReader : XmlReader
    {
        /// <summary>
        /// One attribute's names and value, copied while its element was current in the source.
        /// </summary>
        private class Attr
        {
            public string Name, LocalName, Prefix, NamespaceURI, Value;
        }

        /// <summary>
        /// A full copy of one node, so it can be replayed after the source has moved past it.
        /// </summary>
        private class Node
        {
            public XmlNodeType NodeType;
            public string Name, LocalName, Prefix, NamespaceURI, Value, BaseURI;
            public int Depth;
            public bool IsEmptyElement;
            public List<Attr> Attributes = new List<Attr>();
        }

        /// <summary>
        /// Owned by this reader and disposed with it.
        /// </summary>
        private readonly XmlReader m_Reader;
        /// <summary>
        /// Only bookmarks keep more than one entry here.
        /// </summary>
        private readonly List<Node> m_Nodes = new List<Node>();
        /// <summary>
        /// Bookmark name to index in m_Nodes. Setting an existing name again overwrites its index.
        /// </summary>
        private readonly Dictionary<string, int> m_Bookmarks = new Dictionary<string, int>();
        /// <summary>
        /// -1 before the first Read, which ReadState reports as Initial.
        /// </summary>
        private int m_Index = -1;
        /// <summary>
        /// -1 while positioned on the element itself rather than on one of its attributes.
        /// </summary>
        private int m_Attribute = -1;
        private bool m_Eof;

        public XmlBookmarkReader(XmlReader reader)
        {
            m_Reader = reader;
        }

        public void SetBookmark(string name)
        {
            m_Bookmarks[name] = m_Index;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name. The bookmarked node becomes current
        /// again, and the end-of-file flag is cleared so reading can resume.
        /// </summary>
        public void ReturnToAndRemoveBookmark(string name)
        {
            m_Index = m_Bookmarks[name];
            m_Bookmarks.Remove(name);
            m_Attribute = -1;
            m_Eof = false;
        }

        public override bool Read()
        {
            m_Attribute = -1;
            // Replays a stored node before anything new is read from the source.
            if (m_Index + 1 < m_Nodes.Count)
            {
                m_Index++;
                return true;
            }
            if (m_Eof || !m_Reader.Read())
            {
                m_Eof = true;
                return false;
            }
            // Without bookmarks only the current node needs keeping.
            if (m_Bookmarks.Count == 0)
            {
                m_Nodes.Clear();
            }
            // For example, read A as [A], set bookmark b at 0, then read B and C to get [A,B,C].
            // Returning to b makes A current, and the next two reads replay B and C. Reading D
            // from the source then finds no bookmarks, so the list becomes [D].
            m_Nodes.Add(Snapshot(m_Reader));
            m_Index = m_Nodes.Count - 1;
            return true;
        }

        private static Node Snapshot(XmlReader r)
        {
            var node = new Node
            {
                NodeType = r.NodeType, Name = r.Name, LocalName = r.LocalName, Prefix = r.Prefix,
                NamespaceURI = r.NamespaceURI, Value = r.Value, BaseURI = r.BaseURI, Depth = r.Depth,
                IsEmptyElement = r.IsEmptyElement
            };
            if (r.MoveToFirstAttribute())
            {
                do
                {
                    node.Attributes.Add(new Attr { Name = r.Name, LocalName = r.LocalName, Prefix = r.Prefix, NamespaceURI = r.NamespaceURI, Value = r.Value });
                } while (r.MoveToNextAttribute());
                // Puts the source back on the element so that its next Read continues after it.
                r.MoveToElement();
            }
            return node;
        }

        /// <summary>
        /// Null before the first Read and after the end, which makes the properties below return
        /// empty values.
        /// </summary>
        private Node Current { get { return m_Index >= 0 && m_Index < m_Nodes.Count && !m_Eof ? m_Nodes[m_Index] : null; } }
        private Attr CurrentAttribute { get { return m_Attribute >= 0 ? Current.Attributes[m_Attribute] : null; } }

        public override XmlNodeType NodeType { get { return Current == null ? XmlNodeType.None : m_Attribute >= 0 ? XmlNodeType.Attribute : Current.NodeType; } }
        public override string Name { get { return Current == null ? "" : m_Attribute >= 0 ? CurrentAttribute.Name : Current.Name; } }
        public override string LocalName { get { return Current == null ? "" : m_Attribute >= 0 ? CurrentAttribute.LocalName : Current.LocalName; } }
        public override string Prefix { get { return Current == null ? "" : m_Attribute >= 0 ? CurrentAttribute.Prefix : Current.Prefix; } }
        public override string NamespaceURI { get { return Current == null ? "" : m_Attribute >= 0 ? CurrentAttribute.NamespaceURI : Current.NamespaceURI; } }
        public override string Value { get { return Current == null ? "" : m_Attribute >= 0 ? CurrentAttribute.Value : Current.Value; } }
        /// <summary>
        /// Matches XmlReader, where an attribute sits one level below its element.
        /// </summary>
        public override int Depth { get { return Current == null ? 0 : Current.Depth + (m_Attribute >= 0 ? 1 : 0); } }
        public override string BaseURI { get { return Current == null ? "" : Current.BaseURI; } }
        public override bool IsEmptyElement { get { return Current != null && m_Attribute < 0 && Current.IsEmptyElement; } }
        /// <summary>
        /// The element's count, even while positioned on one of its attributes.
        /// </summary>
        public override int AttributeCount { get { return Current == null ? 0 : Current.Attributes.Count; } }
        public override bool EOF { get { return m_Eof; } }
        public override ReadState ReadState { get { return m_Eof ? ReadState.EndOfFile : m_Index < 0 ? ReadState.Initial : ReadState.Interactive; } }
        public override XmlNameTable NameTable { get { return m_Reader.NameTable; } }

        public override string GetAttribute(int i) { return Current.Attributes[i].Value; }

        public override string GetAttribute(string name)
        {
            var attr = Current == null ? null : Current.Attributes.Find(a => a.Name == name);
            return attr == null ? null : attr.Value;
        }

        public override string GetAttribute(string localName, string namespaceURI)
        {
            // A null namespace is matched as the empty namespace.
            var attr = Current == null ? null : Current.Attributes.Find(a => a.LocalName == localName && a.NamespaceURI == (namespaceURI ?? ""));
            return attr == null ? null : attr.Value;
        }

        public override bool MoveToAttribute(string name)
        {
            int i = Current == null ? -1 : Current.Attributes.FindIndex(a => a.Name == name);
            if (i >= 0) m_Attribute = i;
            return i >= 0;
        }

        public override bool MoveToAttribute(string localName, string namespaceURI)
        {
            int i = Current == null ? -1 : Current.Attributes.FindIndex(a => a.LocalName == localName && a.NamespaceURI == (namespaceURI ?? ""));
            if (i >= 0) m_Attribute = i;
            return i >= 0;
        }

        public override bool MoveToFirstAttribute()
        {
            if (AttributeCount == 0) return false;
            m_Attribute = 0;
            return true;
        }

        public override bool MoveToNextAttribute()
        {
            if (m_Attribute + 1 >= AttributeCount) return false;
            m_Attribute++;
            return true;
        }

        public override bool MoveToElement()
        {
            bool moved = m_Attribute >= 0;
            m_Attribute = -1;
            return moved;
        }

        public override string LookupNamespace(string prefix) { return m_Reader.LookupNamespace(prefix); }
        /// <summary>
        /// Attribute values are available only through Value, with no text nodes to step into.
        /// </summary>
        public override bool ReadAttributeValue() { return false; }
        public override void ResolveEntity() { }

        protected override void Dispose(bool disposing)
        {
            if (disposing) m_Reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
