using System;
using System.Linq;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;

namespace RallaRen
{
	using SolidFill=DocumentFormat.OpenXml.Drawing.SolidFill;
	using Paragraph=DocumentFormat.OpenXml.Drawing.Paragraph;
	/// <summary>
	/// Converts one DrawingML paragraph into a "para" element; an invalid element makes Convert and
	/// Write do nothing.
	/// </summary>
	class ParagraphConverter : PptXObjectConverter
	{
		private Paragraph m_paragraph;
		private PptXParagraphProperties m_paragraphProperties;
		/// <summary>
		/// List level from the paragraph's own properties; 0 means no level attribute is written,
		/// and the same value selects layout and list style levels.
		/// </summary>
		private UInt16 m_paragraphLevel = 0;
		private int m_orderNumber;
		/// <summary>
		/// Set when the paragraph had no usable children and a placeholder run was added;
		/// suppresses the bullet on write.
		/// </summary>
		bool m_empty = false;

		public ParagraphConverter(OpenXmlElement element, IPptXObjectConverter parent) : base(element,parent)
		{			
			// Any non-paragraph element leaves the converter invalid rather than throwing.
			if (OpenXmlUtil.GetElementType(element)!=OpenXmlElementType.Paragraph)
			{
				m_valid = false;
				return;
			}

			m_paragraph = (Paragraph)element; //OK to cast, as validated above

			ParagraphProperties pProps = m_paragraph.GetFirstChild<DocumentFormat.OpenXml.Drawing.ParagraphProperties>();
			
			if ( (pProps != null) && (pProps.Level != null))
			{
				m_paragraphLevel = (UInt16)pProps.Level;
			}
        }
        
        public override void Convert()
        {
            if (!m_valid) return;

            // Properties must exist before children are added, because child runs read them
            // through this converter during their own conversion.
            m_paragraphProperties = new PptXParagraphProperties(this);
            ExtractProperties();

            foreach (OpenXmlElement child in m_paragraph.Elements())
            {
                // Avoid adding the End of paragraph elements as children. 
                // These cause issues for the renderer in that all the last para properties in a text frame are merged (white space)
                if (child is DocumentFormat.OpenXml.Drawing.EndParagraphRunProperties)
                    continue;

                // Paragraph properties were already merged in ExtractProperties, so they are not
                // converted again as a child.
                if (child is DocumentFormat.OpenXml.Drawing.ParagraphProperties)
                    continue;

                AddChildren(child);
            }
            
            // A paragraph with only end-of-paragraph or properties children still gets one empty
            // run, so its height and end run formatting survive in the output.
            if (m_children.Count == 0)
            {
				m_empty = true;
                //Blank Paragraph
                RunConverter rc = new RunConverter(new DocumentFormat.OpenXml.Drawing.Run(), this);
                
                // Try to extract end paragraph run properties.
                rc.EndParagraphRunProperties = m_paragraph.GetFirstChild<DocumentFormat.OpenXml.Drawing.EndParagraphRunProperties>();
                
                AddChildren(rc);
            }

            base.Convert();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid) return;

            xmlWriter.WriteStartElement("para");

            // Level 0 is the default and is left implicit.
            if (m_paragraphLevel != 0)
            {
                xmlWriter.WriteAttributeString("list-level",m_paragraphLevel.ToString());
            }
            
            m_paragraphProperties.WriteProperties(xmlWriter);

			// Empty paragraphs get no bullet, so blank lines in a list are not numbered or marked.
			if (!m_empty) m_paragraphProperties.WriteBullet(xmlWriter);

            base.Write(xmlWriter);
            
            xmlWriter.WriteEndElement();
        }

        public void SendTextStyle(FontReference fontRef)
        {
            // A clone is kept so later changes to the stored reference never touch the source
            // document tree.
            m_fontReference = (DocumentFormat.OpenXml.Drawing.FontReference)fontRef.Clone();
        }

        /// <summary>
        /// Property to retrieve a copy of the font theme color.
        /// </summary>
        public SolidFill SolidFillReference
        {
            get
            {
                // Returns null when no font reference was sent or it carries no scheme color.
                SchemeColor sc = m_fontReference?.SchemeColor;

                if (sc == null)
                    return null;

                return new SolidFill() { SchemeColor = (SchemeColor)sc.Clone() };
            }
        }

        public PptXParagraphProperties ParagraphProperties
        {
            get
            {
                return m_paragraphProperties;
            }
        }

        public int OrderNumber
        {
            get { return m_orderNumber;}
            set { m_orderNumber = value;}
        }

        /// <summary>
        /// Function to extract paragraph properties from layout and content nodes.
        /// </summary>
        public void ExtractProperties()
        {
            // Order is lowest priority first: slide layout, then the shape's list style, then the
            // paragraph's own properties, each overriding the one before.
            TextBodyConverter parentTextBody = GetParent<TextBodyConverter>();

            // Add Properties from SlideLayout
            parentTextBody.SlideLayoutHandler.ExtractProperties(m_paragraphProperties, m_paragraphLevel);

            // Add Properties from ShapeLayout
            ListStyle lStyle = OpenXmlUtil.GetFirstElementFromEnum(parentTextBody.OpenXmlElement.Descendants<ListStyle>());
            OpenXmlUtil.UpdateParagraphPropertiesFromListStyle(m_paragraphProperties, m_paragraphLevel, lStyle);
            m_paragraphProperties.UpdateProperties(m_paragraph.GetFirstChild<DocumentFormat.OpenXml.Drawing.ParagraphProperties>());
        }

        /// <summary>
        /// Function to extract run properties from layout and content nodes.
        /// </summary>
        /// <param name="runProperties">Run to update properties.</param>
        public void ExtractProperties(PptXRunProperties runProperties)
        {
            TextBodyConverter parentTextBody = GetParent<TextBodyConverter>();

            // Add Properties from SlideLayout
            parentTextBody.SlideLayoutHandler.ExtractProperties(runProperties, m_paragraphLevel);
            // The shape's font color is applied after the layout but before the list style, so the
            // list style can still override it.
            runProperties.UpdateSolidFillFromShape(this.SolidFillReference);

			// Add Properties from ShapeLayout
			ListStyle lStyle = OpenXmlUtil.GetFirstElementFromEnum(parentTextBody.OpenXmlElement.Descendants<ListStyle>());
			OpenXmlUtil.UpdateRunPropertiesFromListStyle(runProperties, m_paragraphLevel, lStyle);
        }
    }    
}
