using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Diagnostics.Contracts;

namespace RallaRen.LayoutEngine
{
    /// <summary>
    /// Forward-only walk over the XML, one element at a time. The reader position is shared state,
    /// so the order of the Move and Get calls decides what each call sees.
    /// </summary>
    class XmlObjectIterator
    {
        XmlReader m_reader;
        CurrentElementInfo m_currentElementInfo;

        public XmlObjectIterator(Stream documentStream)
        {
            var xmlReaderSettings = new XmlReaderSettings() { ConformanceLevel = ConformanceLevel.Document };
            m_reader = XmlReader.Create(documentStream, xmlReaderSettings);
            m_currentElementInfo = new CurrentElementInfo();
            // Leaves the reader on the root element, with its empty flag recorded for
            // MoveToFirstChild.
            MoveTorFirstElement();
        }

        public bool MoveToNextElement()
        {
            int currentDepth = m_reader.Depth;

            // Upon instance creation, the XmlIterator reader is in XmlNodeType.Element state, 
            // we have to call GetCurrent(). So the MoveToNextElement() will
            // 1. go beyond the last child of current element, get the type of the XmlNodeType.
            // 2. return to the parent node of current element; not the first child. For example, 
            // given a current element "para", children of "para" are "text" and "image", there 
            // may be more than one. Suppose the current XmlIterator is pointing at the first "text"
            // child and thus its depth is ( current (para) depth + 1 ). When MoveToNextElement() is
            // called, 1. we will skip all the children of "text" and encounter the end of current
            // element: "para", now the node type become XmlNodeType.EndElement but we want the 
            // XmlNodeType.Element; 2. the depth is still the same and we move to the next element.
            // Note: this logic should only be performed when the XmlIterator was instantiated.

            if (m_reader.NodeType != XmlNodeType.Element && m_reader.NodeType != XmlNodeType.EndElement)
                currentDepth = m_reader.Depth - 1;

            do
            {
                m_reader.Read();

                switch (m_reader.NodeType)
                {
                    // Elements deeper than the target depth are descendants of the current element
                    // and are skipped.
                    case XmlNodeType.Element:
                        if (m_reader.Depth == currentDepth)
                        {
                            m_currentElementInfo.Empty = m_reader.IsEmptyElement;
                            return true; // have next sibling
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // the depth of current sibling becomes less than the given depth, so it does not
                        // have more siblings.
                        if (m_reader.Depth < currentDepth)
                            return false;
                        break;
                    case XmlNodeType.None:
                        return false;
                }
            }
            while (m_reader.Depth != -1);
            return false; // does not have more element
        }

        public bool MoveToFirstChild()
        {
            // A self-closing element has no children to read, and reading on would move past its
            // end.
            if (m_currentElementInfo.Empty)
                return false; // the current element has no children.

            int currentDepth = m_reader.Depth;

            // Upon instance creation, the XmlIterator reader is in XmlNodeType.Element state, 
            // we have to call GetCurrent(). So the MoveToNextElement() will
            // 1. go beyond the last child of current element, get the type of the XmlNodeType.
            // 2. return to the parent node of current element; not the first child. For example, 
            // given a current element "para", children of "para" are "text" and "image", there 
            // may be more than one. Suppose the current XmlIterator is pointing at the first "text"
            // child and thus its depth is ( current (para) depth + 1 ). When MoveToNextElement() is
            // called, 1. we will skip all the children of "text" and encounter the end of current
            // element: "para", now the node type become XmlNodeType.EndElement but we want the 
            // XmlNodeType.Element; 2. the depth is still the same and we move to the next element.
            // Note: this logic should only be performed when the XmlIterator was instantiated.

            if (m_reader.NodeType != XmlNodeType.Element)
                currentDepth = m_reader.Depth - 1;

            do
            {
                m_reader.Read();

                switch (m_reader.NodeType)
                {
                    case XmlNodeType.Element:
                        if (m_reader.Depth == currentDepth + 1) // found first child.
                        {
                            m_currentElementInfo.Empty = m_reader.IsEmptyElement;
                            return true;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Reaching the parent's end tag means there is no child element, only text
                        // or nothing.
                        if (m_reader.Depth == currentDepth)
                            return false;
                        break;
                    case XmlNodeType.None:
                        return false;
                }
            }
            while (m_reader.Depth != -1);
            return false;
        }

        public XmlObject GetCurrent(bool getChildren)
        {
            if (getChildren)
            {
                return GetCurrentElementComplete(false);
            }
            else
            {
                return GetCurrentElement();
            }
        }

        /// <summary>
        /// Gathers the current element's children under an Empty root, and never returns null.
        /// </summary>
        public XmlObject GetChildren()
        {
            return GetCurrentElementComplete(true) ?? new Empty();
        }

        /// <summary>
        /// Concatenates the outer XML of every child. ReadOuterXml moves to the next sibling, so
        /// the loop ends once the depth changes. The result is empty when there are no children.
        /// </summary>
        public string ReadCurrentElementInnerXml()
        {
            if (!MoveToFirstChild())
                return "";
            int depth = m_reader.Depth;
            string returnVal = "";

            while (m_reader.Depth == depth)
            {
                returnVal += m_reader.ReadOuterXml();
            }

            return returnVal;
        }

        private XmlObject GetCurrentElement()
        {
            string localName = m_reader.LocalName;
            Dictionary<string, string> attributes = new Dictionary<string, string>(10);

            if (m_reader.HasAttributes)
            {
                while (m_reader.MoveToNextAttribute())
                {
                    // Attribute names are kept with their prefix. A duplicate name makes Add
                    // throw.
                    attributes.Add(m_reader.Name, m_reader.Value);
                }
            }

            return XmlObjectFactory.GetXmlObject(localName, attributes);
        }

        /// <summary>
        /// Builds the subtree of the current element with a stack. It returns when the end tag of
        /// the root is popped, so the reader ends on that end tag.
        /// </summary>
        private XmlObject GetCurrentElementComplete(bool emptyRoot)
        {
            Stack<XmlObject> stack = new Stack<XmlObject>();

            // Creates an empty root
            if (emptyRoot)
            {
                stack.Push(new Empty());
            }
            else
            {
                stack.Push(GetCurrentElement());
            }

            // For a self-closing root there are no children and no end tag, so it returns at once.
            if (m_currentElementInfo.Empty)
                return stack.Pop();

            while (true)
            {
                m_reader.Read();

                switch (m_reader.NodeType)
                {
                    case XmlNodeType.Element:
                        bool isEmptyElement = m_reader.IsEmptyElement;
                        XmlObject xmlObject = GetCurrentElement();
                        // Elements that the factory does not know produce null. They are dropped,
                        // and their text goes to the nearest known ancestor on the stack.
                        if (xmlObject != null)
                        {
                            xmlObject.Parent = stack.Peek();
                            stack.Peek().AddChild(xmlObject);

                            if (!isEmptyElement)
                                stack.Push(xmlObject);
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Only the end tags of known elements pop, mirroring the pushes above. The
                        // factory is called here only to test whether the name is known.
                        if (XmlObjectFactory.GetXmlObject(m_reader.LocalName, new Dictionary<string, string>(10)) != null)
                        {
                            if (stack.Count == 1)
                                return stack.Pop(); // The stack is emptied, return the XmlObject
                            else
                                stack.Pop();
                        }
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        string text = m_reader.Value;
                        if (stack.Count != 0)
                        {
                            // Text is kept only under Text, DrawingObject or Empty nodes. Text
                            // under any other type is dropped.
                            XmlObject peeked = stack.Peek();

                            if (peeked.GetType() == typeof(Text))
                            {
                                ((Text)peeked).AddTextContent(text);
                            }
                            else if (peeked.GetType() == typeof(DrawingObject))
                            {
                                ((DrawingObject)peeked).Data += text;
                            }
                            else if (peeked.GetType() == typeof(Empty))
                            {
                                ((Empty)peeked).Data += text;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Skips the XML declaration, comments and whitespace before the root element.
        /// </summary>
        private void MoveTorFirstElement()
        {
            while (m_reader.NodeType != XmlNodeType.Element)
            {
                m_reader.Read();
            }

            m_currentElementInfo.Empty = m_reader.IsEmptyElement;
        }
    }

    class CurrentElementInfo
    {
        public bool Empty;
    }
}
