/*
 * Represents one text run: Parse layers formatting inherited through the slide's
 * MasterSlideHandler under the run's own CharacterRun, and Write emits the text as run elements.
 * The run must sit in a paragraph object whose parent is a PptTextBoxObject, since Parse reads the
 * paragraph's Level and the text box's TextType.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    internal class PptRunObject : PptObject
    {
        #region Private Members

        private PptRunProperties m_runProperties;
        private CharacterRun     m_characterRun;
        private String           m_text;

        #endregion // Private Members
        #region Constructors

        public PptRunObject()
        {
            m_runProperties        = new PptRunProperties();
            m_runProperties.Parent = this;
        }

        #endregion
        #region Overriden Methods

        public override void Parse()
        {
            PptSlide pptSlide = GetParent<PptSlide>();
            if (pptSlide != null)
            {
                // Master-derived properties are filled in before the CharacterRun update below, so
                // that update is applied on top of them.
                pptSlide.MasterSlideHandler.ExtractProperties( m_runProperties, GetParent<PptParagraphObject>().Level, ( (PptTextBoxObject)m_parent.Parent ).TextType );
            }

            if ( m_characterRun != null )
            {
                // The run's color counts only when it is a valid theme color or an RGB color;
                // otherwise the overload with false is called.
                if ( ( m_characterRun.Color != null ) &&
                    ( ( m_characterRun.Color.IsValidThemeColor ) || ( m_characterRun.Color.IsRGBColor ) ) )
                {
                    m_runProperties.UpdateProperties( m_characterRun );
                }
                else
                {
                    m_runProperties.UpdateProperties( m_characterRun, false );
                }
            }
        }
        
        public override void Write(XmlWriter xmlWriter)
        {
			string[] lines = m_text.Split('\u000B');
			for (int i = 0; i < lines.Length; i++)
			{
				xmlWriter.WriteStartElement("run");
				
				xmlWriter.WriteStartElement("text");
				xmlWriter.WriteAttributeString("xml","space", "", "preserve");
				
				m_runProperties.Write(xmlWriter);
				// Empty segments still get a space so each run keeps a text node; any other
				// segment is cut at its first null character.
				if (String.IsNullOrEmpty(lines[i]) || lines[i] == "\0")
				{
					xmlWriter.WriteString(" ");
				}
				else
				{
					int nullIndx = -1;
					if ((nullIndx = lines[i].IndexOf('\0')) != -1)
					{
						lines[i] = lines[i].Remove(nullIndx);
					}
					
					xmlWriter.WriteString(Utils.Sanitize(lines[i], InputFormat.ppt, Utils.SanitizeType.PreprocessText));
				}
								

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();
				
				if (i < lines.Length - 1)
				{
					xmlWriter.WriteStartElement("break");
					xmlWriter.WriteEndElement();
				}
			}
        }

        #endregion // Overriden Methods
        #region Public Properties

        public PptRunProperties PptRunProperties
        {
            get { return m_runProperties; }
            set { m_runProperties = value; }
        }

        public CharacterRun CharacterRun
        {
            get { return m_characterRun; }
            set { m_characterRun = value; }
        }

        public String Text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        #endregion // Public Properties
    }
}
