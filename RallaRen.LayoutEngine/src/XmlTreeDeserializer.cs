/*
 * Builds a tree of XmlObject instances from an XML stream in one forward pass. Load turns each
 * start tag, end tag and text node into a call to OnStartElement, OnEndElement or OnText. A stack
 * holds the open objects, so each new object becomes a child of the one on top. Elements for which
 * XmlObjectFactory returns null get no object and are never pushed: their children attach to the
 * nearest enclosing known element, and their end tag pops nothing. GetRoot stays null until a
 * known element has been read.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Collections;

namespace RallaRen.LayoutEngine
{
    class XmlTreeDeserializer
    {
        /// <summary>
        /// Open objects, innermost on top. Pops stay correct only because end tags arrive in
        /// reverse order of their start tags.
        /// </summary>
        Stack<XmlObject> stackXmlObject = new Stack<XmlObject>();
        XmlObject xmlRoot;

        public void Load(Stream xmlStream)
        {
            XmlReader xmlReader = XmlReader.Create(xmlStream);

            while (!xmlReader.EOF)
            {
                xmlReader.Read();

                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        // IsEmptyElement is read before the attribute loop because
                        // MoveToNextAttribute moves the reader onto attribute nodes, where
                        // IsEmptyElement is false.
                        bool isEmptyElement = xmlReader.IsEmptyElement;

                        string localName = xmlReader.LocalName;
                        Dictionary<string, string> attributes = new Dictionary<string, string>(10);

                        if (xmlReader.HasAttributes)
                        {
                            while (xmlReader.MoveToNextAttribute())
                            {
                                attributes.Add(xmlReader.Name, xmlReader.Value);
                            }
                        }

                        OnStartElement(localName, attributes);

                        // A self-closing tag produces no EndElement node, so its end is raised
                        // here to keep pushes and pops balanced.
                        if (isEmptyElement)
                            OnEndElement(localName);

                        break;
                    case XmlNodeType.EndElement:
                        // LocalName is used here, as for start tags, so prefixed element
                        // names match the factory names.
                        string elementName = xmlReader.LocalName;

                        OnEndElement(elementName);
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        string elementText = xmlReader.Value;

                        OnText(elementText);
                        break;
                }
            }
        }

        void OnStartElement(string elementName, Dictionary<string, string> elementAttributes)
        {
            XmlObject xmlObject = XmlObjectFactory.GetXmlObject(elementName, elementAttributes);

            if (stackXmlObject.Count == 0) // root element
            {
                if (xmlObject != null)
                {
                    stackXmlObject.Push(xmlObject);
                    // The first known element has no parent. Its children get it as their Parent
                    // through the branch below.
                    xmlObject.Parent = null;
                }
            }
            else
            {
                if (xmlObject != null)
                {
                    XmlObject top = stackXmlObject.Peek();

                    xmlObject.Parent = top;
                    top.AddChild(xmlObject);
                    stackXmlObject.Push(xmlObject);
                }
            }

            // xmlRoot follows whichever object sits alone on the stack, normally the object for
            // the outermost known element.
            if (stackXmlObject.Count == 1)
                xmlRoot = stackXmlObject.Peek();
        }

        void OnEndElement(string elementName)
        {
            // The factory is called again with no attributes only to tell known names from unknown
            // ones. The pop matches the push in OnStartElement only if the factory's answer
            // depends on the name alone.
            if (XmlObjectFactory.GetXmlObject(elementName, new Dictionary<string, string>(10)) != null)
                stackXmlObject.Pop();
        }

        void OnText(string elementText)
        {
            if (stackXmlObject.Count != 0)
            {
                XmlObject peeked = stackXmlObject.Peek();

                // Text is kept only when the top object is exactly a Text or a DrawingObject;
                // subclasses do not match this exact-type test. Adjacent text and CDATA pieces are
                // appended in order, and text under any other element is dropped.
                if (peeked.GetType() == typeof(Text))
                {
                    ((Text)peeked).AddTextContent(elementText);
                }
                else if (peeked.GetType() == typeof(DrawingObject))
                {
                    ((DrawingObject)peeked).Data += elementText;
                }
            }
        }

        public XmlObject GetRoot()
        {
            return xmlRoot;
        }
    }
}
