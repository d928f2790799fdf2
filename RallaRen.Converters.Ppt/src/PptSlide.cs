/*
 * Converts one slide record into a page element sized from the slide size, holding background and
 * drawings. Parse must run before Write, because Parse creates the SlideDrawingConverter that both
 * writing methods use. The slide's master is looked up in the owning PptDocument by the slide
 * atom's MasterId; when it is found, the FollowMasterBackground and FollowMasterObject flags
 * decide whether the master's background replaces the slide's own and whether the master's
 * drawings are written before the slide's.
 */
using System;
using System.Xml;
using System.Drawing;

namespace RallaRen
{
    internal class PptSlide : PptObject
    {
        #region Members

        private SlideRecord m_slide;
        private PptDocument m_pptDocument;
        private SizeF m_size;
        private MasterSlideHandler m_masterSlideHandler;
        private SlideDrawingConverter m_slideDrawingConverter;
        
        #endregion
        #region Contructors

        /// <summary>
        /// Sets only the parent; the other constructors chain here and then also set the slide
        /// record, the document and the MasterSlideHandler.
        /// </summary>
        public PptSlide(PptDocument _parent)
        {
            m_parent = _parent;
        }

        public PptSlide(SlideRecord slide, PptDocument pptDocument) : this(pptDocument)
        {
            m_slide = slide;
            m_pptDocument = pptDocument;
            m_masterSlideHandler = new MasterSlideHandler(this);
        }

        public PptSlide(Size size, SlideRecord slide, PptDocument pptDocument)
            : this(slide, pptDocument)
        {
			// Each side is divided by PptDocument.MasterCoordinates and multiplied by 96, so a
			// width equal to MasterCoordinates becomes 96.
			m_size = new SizeF((float)size.Width / (float)PptDocument.MasterCoordinates * 96f, (float)size.Height / (float)PptDocument.MasterCoordinates * 96f);
        }

        #endregion
        #region Methods
       
       #region Overriden Methods

        public override void Parse()
        {
            m_slideDrawingConverter = new SlideDrawingConverter(m_slide, this);
            m_slideDrawingConverter.WriteTextBoxes = true;
            m_slideDrawingConverter.Parse();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("page");
            xmlWriter.WriteAttributeString("file-type", "ppt");
            xmlWriter.WriteAttributeString("page-width", Convert.ToString(m_size.Width));
            xmlWriter.WriteAttributeString("page-height", Convert.ToString(m_size.Height));
			xmlWriter.WriteAttributeString("text-retrieval-strategy", "fast");

            // The background is written before the drawings, so the drawings follow it inside the
            // page element.
            WriteBackground(xmlWriter);            
            WriteDrawings(xmlWriter, true);

            xmlWriter.WriteEndElement();
        }

        #endregion

        #region Public Methods
            
            public void WriteBackground(XmlWriter writer)
            {
                PptSlideKeeper pptMaster = GetMaster();
                
                // Without a master, the slide's own background is written even when
                // FollowMasterBackground is set.
                if ((pptMaster != null) && (m_slide.SlideAtomRecord.FollowMasterBackground))
                {
                    pptMaster.WriteBackground(writer);
                }
                else
                {
                    m_slideDrawingConverter.WriteBackground(writer, m_slide);
                }
            }

            public void WriteDrawings(XmlWriter writer, bool writeTextBoxes)
            {
                PptSlideKeeper pptMaster = GetMaster();       
                
                if ((pptMaster != null) && (m_slide.SlideAtomRecord.FollowMasterObject))
                {
                    pptMaster.WriteDrawingData(writer);
                }

                // WriteTextBoxes is set on every call and overrides the value Parse set, so the
                // latest call's flag decides.
                m_slideDrawingConverter.WriteTextBoxes = writeTextBoxes;
                m_slideDrawingConverter.Write(writer);
            }

            public PptSlideKeeper GetMaster()
            {
                // Returns null when the MasterId has no keeper in the document's
                // MasterKeepersById.
                if (m_pptDocument.MasterKeepersById.ContainsKey(m_slide.SlideAtomRecord.MasterId))
                {
                    return m_pptDocument.MasterKeepersById[m_slide.SlideAtomRecord.MasterId];
                }
                else 
                {
                    return null;
                }
            }

            public PptSlideKeeper GetMainMaster()
            {
                // Null when the slide has no master; otherwise the keeper's own GetMainMaster
                // decides the result.
                PptSlideKeeper mainMaster = GetMaster();

                if (mainMaster == null)
                {
                    return null;
                }

                return mainMaster.GetMainMaster();
            }
        #endregion //Public Methods

        #endregion //Methods
        #region Accessors

        public SlideRecord SlideReference
        {
            get{ return m_slide; }
        }

        public PptDocument PptDocument 
        {
            get{ return m_pptDocument; }
        }

        public MasterSlideHandler MasterSlideHandler
        {
            get { return m_masterSlideHandler; }
        }
       #endregion
    }
}
