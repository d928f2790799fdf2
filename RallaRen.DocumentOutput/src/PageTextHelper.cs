/*
 * Loads the embedded 'GetTextFromXml.xslt' resource once, in the static constructor, into a
 * compiled XSL transform that every caller shares through XslTransform. The resource is looked up
 * relative to the namespace of ResourcesNamespaceLocator. If it cannot be loaded, the static
 * constructor throws and the class becomes unusable.
 */
using System.Reflection;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace RallaRen
{
    public static class PageTextHelper
    {
        static readonly XslCompiledTransform m_xslTransform;

        static PageTextHelper()
        {
            //Initialize the XSL for xml->text
            m_xslTransform = new XslCompiledTransform();
            using (Stream templateStream = System.Reflection.Assembly.GetExecutingAssembly().
                    GetManifestResourceStream(typeof(RallaRen.DocumentConversion.Output.Resources.ResourcesNamespaceLocator), "GetTextFromXml.xslt"))
            {
                m_xslTransform.Load(XmlReader.Create(templateStream));
            }
        }
        public static XslCompiledTransform XslTransform
        {
            get { return m_xslTransform; }
        }
    }
}
