/*
 * Pre-renders the drawing of a slide or master record once and replays it, following the master
 * chain stored in the owning PptDocument. Construction runs a SlideDrawingConverter with text
 * boxes turned off and keeps its XML output as a string. WriteBackground and WriteDrawingData then
 * either delegate to the master keeper or write this record's own content. GetMaster resolves
 * MasterId through the document's MasterKeepersById map, so the chain only resolves once that map
 * is built.
 */
using System.Xml;
using System.IO;
using RallaRen.DocumentConversion;

namespace RallaRen
{
    class PptSlideKeeper : PptObject
    {
        string m_drawingData = string.Empty;

        SlideRecord m_slide;
        SlideDrawingConverter m_drawingConverter;

        public PptSlideKeeper(SlideRecord _slide, PptDocument _parent)
        {
            m_parent = _parent;
            m_slide = _slide;

            ExtractUsefullInfo();
        }

        public string DrawingData
        {
            get { return m_drawingData; }
        }

        public void WriteBackground(XmlWriter writer)
        {
            PptSlideKeeper masterSldKeeper = GetMaster();

            // When the slide follows the master background, only the master's background is
            // written; otherwise this record's own background is written.
            if (masterSldKeeper != null && m_slide.SlideAtomRecord.FollowMasterBackground == true)
            {
                masterSldKeeper.WriteBackground(writer);
                return;
            }

            m_drawingConverter.WriteBackground(writer, m_slide);
        }

        public void WriteDrawingData(XmlWriter writer)
        {
            PptSlideKeeper masterSldKeeper = GetMaster();

            // The master's shapes are written first and this record's drawing follows them. The
            // background works differently: there, following the master replaces the record's own
            // content.
            if (masterSldKeeper != null && m_slide.SlideAtomRecord.FollowMasterObject == true)
            {
                masterSldKeeper.WriteDrawingData(writer);
            }

            writer.WriteRaw(m_drawingData);
        }

        public uint MasterId
        {
            get { return m_slide.SlideAtomRecord.MasterId; }
        }

        public PptSlideKeeper GetMaster()
        {
            if (m_slide.SlideAtomRecord.MasterId == 0)
            {
                return null;
            }

            // A MasterId of 0 means no master; any other id must be present in the map, or the
            // indexer throws.
            return (m_parent as PptDocument).MasterKeepersById[m_slide.SlideAtomRecord.MasterId];
        }

        /// <summary>
        /// Walks the MasterId links up to the keeper that has no master and returns it; a keeper
        /// with no master is its own main master.
        /// </summary>
        public PptSlideKeeper GetMainMaster()
        {
            PptSlideKeeper parent = GetMaster();
            if (parent == null)
            {
                return this;
            }

            return parent.GetMainMaster();
        }

        public SlideRecord Slide
        {
            get { return m_slide; }
        }

        private void ExtractUsefullInfo()
        {
            //textbox extraction from masters will
            //may have odd side effects.
            m_drawingConverter = new SlideDrawingConverter(m_slide, m_parent);
            m_drawingConverter.WriteTextBoxes = false;
            m_drawingConverter.Parse();

            XmlWriterSettings writerSettings = new XmlWriterSettings();
            // Fragment conformance allows several top-level elements and no XML declaration.
            writerSettings.ConformanceLevel = ConformanceLevel.Fragment;
            MemoryStream drawingStream = new MemoryStream();
            XmlWriter xmlDrawingWriter = XmlWriter.Create(drawingStream, writerSettings);

            m_drawingConverter.Write(xmlDrawingWriter);
            // Flushing before the rewind puts all written XML into the memory stream before it is
            // read back.
            xmlDrawingWriter.Flush();

            drawingStream.Seek(0, System.IO.SeekOrigin.Begin);
            StreamReader drwaingDataReader = new StreamReader(drawingStream);

            m_drawingData = drwaingDataReader.ReadToEnd();
        }

        public override void Write(XmlWriter xmlWriter)
        {
        }

        public override void Parse()
        {
        }
    }
}
