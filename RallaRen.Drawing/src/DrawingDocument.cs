/*
 * Holds the root OpenXML element of a drawing and the host content handler, and at construction
 * asks DrawingElementFactory to wrap that root in a DrawingElementBase chosen by the host's
 * document type. Subclasses implement Convert and Draw on top of that wrapped element. IsValid
 * reports whether the factory produced one.
 */
namespace RallaRen
{
	using System;
	using System.Xml;
	using DocumentFormat.OpenXml;
	using DocumentFormat.OpenXml.Wordprocessing;
	using DocumentFormat.OpenXml.Drawing;


	internal abstract class DrawingDocument
	{
		#region Data Members

		///	<summary>
		///	Root element for drawings
		///	</summary>
		protected OpenXmlElement m_drawingRootElement;

        /// <summary>
        /// The host of the application
        /// </summary>
        protected IHostDocumentContentHandler m_foreignContentHandler;
       
        protected DrawingElementBase m_drawingElementBase;

		#endregion Data Members

		#region Constructors
        public DrawingDocument(OpenXmlElement _drawingElement,
                               IHostDocumentContentHandler _foreignContentHandler)
		{
			m_drawingRootElement = _drawingElement;
            m_foreignContentHandler = _foreignContentHandler;

            // Built only here: setting DrawingRootElement later does not rebuild this element. It
            // may be null, which IsValid reports.
            m_drawingElementBase = DrawingElementFactory.CreateDrawingElement(m_drawingRootElement, m_foreignContentHandler);
		}
		#endregion Constructors	

        #region Public Methods

        public abstract void Convert();

        public abstract void Draw(XmlWriter pen);

		#endregion Public Methods

		#region Properties

		///	<summary>
		///	Gets or sets the value of the DocumentRootElement property.
		///	</summary>
		public OpenXmlElement DrawingRootElement
		{
			get
			{
				return m_drawingRootElement;
			}
			set
			{
				m_drawingRootElement = value;
			}
		}

        public DrawingElementBase DrawingElementBase
        {
            get
            {
                return m_drawingElementBase;
            }
        }
		#endregion Properties

        /// <summary>
        /// Checks if this DrawingDocument is valid or not
        /// </summary>
        public virtual bool IsValid
        {
            get
            {
                // Null when the factory matched neither the host's document type nor the type of
                // the root element.
                if (m_drawingElementBase != null)
                    return true;
                return false;
            }

        }
    }
}
