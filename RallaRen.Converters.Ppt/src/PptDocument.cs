/*
 * Opens a binary PowerPoint compound file and drives its conversion into the fixed-document XML.
 * The constructor reads the compound file and caches the master records, title masters and OLE
 * objects. Parse and Process each read the document container for the environment, slide text
 * list, page size and pictures, then build one PptSlide per slide record. Process is the streaming
 * path: it also gathers picture resources and builds a PptSlideKeeper for every master, then
 * writes each slide as soon as it is parsed. Parse instead keeps the slides for a later Write.
 * Picture lookups map 1-based picture ids to blip store entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using RallaRen.DocumentConversion;

namespace RallaRen
{
	/// <summary>
	/// List of attributes of Powerpoint Document
	/// </summary>
    internal class PptDocument : PptObject
    {
        #region Members
        PowerpointDocument m_powerpointDocument;

        static public int MasterCoordinates = 576;
        /// <summary>
        /// EMUs per pixel: 914400 EMUs per inch divided by 96 pixels per inch gives 9525.
        /// </summary>
        static public int EmuToPx = 9525;
        /// <summary>
        /// Approximates 96/72, the pixel size of one point at 96 dpi; for example, 12 pt becomes
        /// 15.96 px.
        /// </summary>
        static public double PtToPx = 1.33;

        private Size m_slideSize;
        private Size m_serverZoom;
        private List<PptSlide> m_slideList;
        private SlideListWithTextRecord m_slideListWithText;
        private List<MainMasterRecord> m_masterList;
        private List<SlideRecord> m_titleMasterList;
        private Dictionary<uint, SlideRecord> m_masterRecordsById;
        private Dictionary<Int32, ExOleEmbedContainer> m_oleObjects;
        /// <summary>
        /// Only Process fills this map, so it is null after Parse alone; PptSlideKeeper.GetMaster
        /// reads it.
        /// </summary>
        private Dictionary<uint, PptSlideKeeper> m_masterKeepersById;

        private PPEnvironment m_enviroment;
        private PptPictures m_pptPictures;
        private PptResources m_pptResources;
        #endregion

        #region Construction
        /// <summary>
        /// PptDocument constructer
        /// </summary>
        /// <param name="inputStream"> A <see cref="System.IO.Stream"/> representing the input binary document stream</param>
        public PptDocument(Stream inputStream)
        {
            // Reads the compound file structure of the input; PowerpointDocument then interprets
            // its streams.
            CompoundFileReader cmpReader = new CompoundFileReader(inputStream);
            m_powerpointDocument = new PowerpointDocument(cmpReader);

            //initilize pptx resources
            m_masterList = m_powerpointDocument.GetMasterRecords();
            // Keyed by master id; GetTop and the keeper map built in Process both look masters up
            // here.
            m_masterRecordsById = m_powerpointDocument.GetMasterRecordsById();
            m_titleMasterList = m_powerpointDocument.GetTitleMasterRecords();
            m_oleObjects = m_powerpointDocument.GetOleObjects();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Parses the ppt presentation, slides layout and components
        /// </summary>
        public override void Parse()
        {
            try
            {
                // Process repeats this setup itself, so neither entry point depends on the other
                // for these fields.
                DocumentContainerRecord documentContainer = m_powerpointDocument.documentRecord;
                DocumentAtomRecord documentAtom = documentContainer.GetChild<DocumentAtomRecord>();

                // The environment carries the shared font collection and the text master style
                // that paragraph and run formatting fall back to.
                m_enviroment = documentContainer.GetChild<PPEnvironment>();

                //extract shared string table from NotesContainerRecord
                m_slideListWithText = documentContainer.GetSlideListWithTextRecord();

                //extract page setup informations
                m_slideSize = documentAtom.SlideSize;
                m_serverZoom = documentAtom.ServerZoom;

                InternalFileReader pictureDataStream = m_powerpointDocument.GetPictureDataStream();
                // PictureBytes reads through m_pptPictures, so picture lookups only work once this
                // has been assigned.
                m_pptPictures = new PptPictures(pictureDataStream);

                //parse slides
                List<SlideRecord> slideList = m_powerpointDocument.GetSlideRecords();
                m_slideList = new List<PptSlide>(slideList.Count);
                foreach (SlideRecord slide in slideList)
                {
                    PptSlide pptSlide = new PptSlide(m_slideSize, slide, this);
                    
                    // Setting Parent before Parse lets the slide's GetParent lookups reach this
                    // document.
                    pptSlide.Parent = this;
                    pptSlide.Parse();
                    
                    m_slideList.Add(pptSlide);
                }
            }
            catch (ConversionException)
            {
                // ConversionException is rethrown unchanged with its original stack trace; any
                // other exception is wrapped in UnexpectedErrorException naming the parsing stage.
                throw;
            }
            catch (Exception ex)
            {
                throw new UnexpectedErrorException("Ppt document parsing", ex);
            }
        }

        /// <summary>
        /// Processes the document by parsing and writing each slide, then the picture resources
        /// </summary>
        /// <param name="xmlWriter">the <see cref="XmlWriter"/> receiving the output document</param>
        public void Process(XmlWriter xmlWriter)
        {
            try
            {
                DocumentContainerRecord documentContainer = m_powerpointDocument.documentRecord;
                DocumentAtomRecord documentAtom = documentContainer.GetChild<DocumentAtomRecord>();

                m_enviroment = documentContainer.GetChild<PPEnvironment>();

                //extract shared string table from NotesContainerRecord
                m_slideListWithText = documentContainer.GetSlideListWithTextRecord();

                //extract page setup informations
                m_slideSize = documentAtom.SlideSize;
                m_serverZoom = documentAtom.ServerZoom;

                InternalFileReader pictureDataStream = m_powerpointDocument.GetPictureDataStream();
                m_pptPictures = new PptPictures(pictureDataStream);

                m_pptResources = new PptResources();

                // Each picture resource from the picture stream is registered under its key, so
                // that m_pptResources.Write can emit them after the slides.
                Dictionary<long, PictureResource> foResources = m_pptPictures.GetPictureResources();

                foreach (var foResource in foResources.Keys)
                {
                    m_pptResources.AddPictureResource(foResource, foResources[foResource]);
                }

                // One keeper per master id is built before any slide is created, because
                // PptSlideKeeper.GetMaster resolves masters through this map. Each keeper renders
                // its master's drawing while it is constructed.
                m_masterKeepersById = new Dictionary<uint, PptSlideKeeper>(5);
                foreach (uint masterId in m_masterRecordsById.Keys)
                {
                    m_masterKeepersById.Add(masterId, new PptSlideKeeper(m_masterRecordsById[masterId], this));
                }

                // The whole output sits inside one document element in the fixed-document
                // namespace, with the slides first and then the resources as its children.
                xmlWriter.WriteStartElement("document", RallaRen.DocumentConversion.GlobalConstants.FixedDocumentNamespace);
                //write slides
                List<SlideRecord> slideList = m_powerpointDocument.GetSlideRecords();
                // Each slide is parsed and written immediately, so on this path slides are never
                // stored in m_slideList.
                foreach (SlideRecord slide in slideList)
                {
                    PptSlide pptSlide = new PptSlide(m_slideSize, slide, this);

                    pptSlide.Parent = this;
                    pptSlide.Parse();

                    pptSlide.Write(xmlWriter);
                }

                m_pptResources.Write(xmlWriter);

                xmlWriter.WriteEndElement();
                // Flushing pushes everything buffered to the underlying output before returning.
                xmlWriter.Flush();
            }
            catch (ConversionException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new UnexpectedErrorException("Ppt Document processing", ex);
            }
        }

        /// <summary>
        /// Writes the slides collected by Parse, so Parse must run first. Unlike Process, it emits
        /// a resources element holding only the default font resources, placed before the slides.
        /// </summary>
        public override void Write(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("document", RallaRen.DocumentConversion.GlobalConstants.FixedDocumentNamespace);
            xmlWriter.WriteStartElement("resources");
            xmlWriter.WriteRaw(RallaRen.LayoutEngine.ResourcesUtil.DEFAULT_FONT_RESOURCES);
            xmlWriter.WriteEndElement();
            foreach (PptSlide pptSLide in m_slideList)
            {
                pptSLide.Write(xmlWriter);
            }

            xmlWriter.WriteEndElement();
            xmlWriter.Flush();
        }

        #endregion

        public SlideListWithTextRecord SlideListWithText
        {
            get { return m_slideListWithText; }
        }

        /// <summary>
        /// Returns the image bytes for a 1-based picture id: id 1 reads the first BStoreContainer
        /// child. The entry's m_foDelay offset locates the blip in the picture stream. OfficeBlip
        /// data is returned as stored and MetaFileBlip data is decompressed; any other record, a
        /// missing blip or an id above the entry count gives null.
        /// </summary>
        public byte[] PictureBytes(uint pictureDataId)
        {
            // The blip store sits in the first child of the document's PPDrawingGroup.
            DrawingGroup drawingGroup = (DrawingGroup)m_powerpointDocument.DocumentContainer.GetChild<PPDrawingGroup>().Children[0];
            if (pictureDataId <= drawingGroup.GetChild<BStoreContainer>().Children.Count)
            {
                BlipStoreEntryRecord blipStoreEntry = (BlipStoreEntryRecord)drawingGroup.GetChild<BStoreContainer>().Children[(int)(pictureDataId - 1)];

                Record extractedStream = m_pptPictures.GetPicture(blipStoreEntry.m_foDelay);

                if (extractedStream != null)
                {
                    if (extractedStream is OfficeBlip)
                    {
                        return ((OfficeBlip)extractedStream).ImageBytes;
                    }

                    if (extractedStream is MetaFileBlip)
                    {
                        return ((MetaFileBlip)(extractedStream)).Decrompress();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same lookup as PictureBytes, but it returns the entry's offset into the picture stream,
        /// or -1 when the id exceeds the number of blip store entries.
        /// </summary>
        public Int64 PictureOffset(uint pictureDataId)
        {
            DrawingGroup drawingGroup = (DrawingGroup)m_powerpointDocument.DocumentContainer.GetChild<PPDrawingGroup>().Children[0];
            if (pictureDataId <= drawingGroup.GetChild<BStoreContainer>().Children.Count)
            {
                BlipStoreEntryRecord blipStoreEntry = (BlipStoreEntryRecord)drawingGroup.GetChild<BStoreContainer>().Children[(int)(pictureDataId - 1)];
                return blipStoreEntry.m_foDelay;
            }

            return -1;
        }

        /// <summary>
        /// Returns the master record named by the slide's MasterId, or null when the id is 0; an id
        /// missing from the map makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        public SlideRecord GetTop(SlideRecord slide)
        {
            if (slide.SlideAtomRecord.MasterId == 0)
            {
                return null;
            }

            return m_masterRecordsById[slide.SlideAtomRecord.MasterId];
        }

        #region Properties

        /// <summary>
        /// Null until Parse or Process has run.
        /// </summary>
        public PptPictures PptPictures
        {
            get { return m_pptPictures; }
        }

        /// <summary>
        /// Null until Process has run; Parse does not create resources.
        /// </summary>
        public PptResources PptResources
        {
            get { return m_pptResources; }
        }

        public PPEnvironment Environment
        {
            get { return m_enviroment; }
        }

        public List<MainMasterRecord> MainMasterRecordList
        {
            get { return m_masterList; }
        }

        public List<SlideRecord> TitleMasterRecordList
        {
            get { return m_titleMasterList; }
        }

        public Dictionary<uint, SlideRecord> MasterRecordsById
        {
            get { return m_masterRecordsById; }
        }

        public Dictionary<uint, PptSlideKeeper> MasterKeepersById
        {
            get { return m_masterKeepersById; }
        }

        public Dictionary<Int32, ExOleEmbedContainer> OleObjects
        {
            get { return m_oleObjects; }
        }

        public PowerpointDocument PowerpointDocument
        {
            get { return m_powerpointDocument; }
        }
        #endregion
    }
}
