using System.Collections.Generic;

namespace RallaRen.Silverlight
{
    /// <summary>
    /// One node of a page's XML kept in a list (XmlSAXParser.ParseXml): a start or end tag with
    /// its attributes, or a text node.
    /// </summary>
    public class FixedXmlElement
    {
        public enum Type { Start, End, Text }

        public FixedXmlElement(Type elementType, string localName, Dictionary<string, string> attributes)
            : this(elementType, localName, null, attributes)
        {
        }

        public FixedXmlElement(Type elementType, string localName, string text, Dictionary<string, string> attributes)
        {
            ElementType = elementType;
            LocalName = localName;
            Text = text;
            Attributes = attributes ?? new Dictionary<string, string>();
        }

        public Type ElementType { get; private set; }
        public string LocalName { get; private set; }
        public string Text { get; private set; }
        public Dictionary<string, string> Attributes { get; private set; }

        public bool IsStartElement { get { return ElementType == Type.Start; } }

        public bool EndOf(string localName)
        {
            return ElementType == Type.End && LocalName == localName;
        }
    }

    /// <summary>
    /// What the parser learns about a page while reading it.
    /// </summary>
    public class FixedDocumentPageInfo
    {
        public DocumentConversion.InputFormat InputFormat { get; set; }
        public int TotalElementCount { get; set; }
        public bool MaxElementNumberReached { get; set; }
        public bool UseMinWidth { get; set; }
        public bool UseMinHeight { get; set; }
        public bool HasZIndex { get; set; }
        public bool HasClipPaths { get; set; }
        public bool IsPreOCR { get; set; }
    }

    /// <summary>
    /// Thrown when a page holds more elements than XmlSAXParser.MaximumNumberOfElements; carries the
    /// elements read so far when the parser was listing them.
    /// </summary>
    public class MaxElementsReachedException : System.Exception
    {
        public MaxElementsReachedException()
            : base("The page has too many elements to render.")
        {
        }

        public MaxElementsReachedException(List<FixedXmlElement> elements)
            : this()
        {
            Elements = elements;
        }

        public List<FixedXmlElement> Elements { get; private set; }
    }
}
