/*
 * Reads the picture descriptor that a character run points to in the data stream and turns it into
 * a VML picture inside the Open XML document. Each constructor walks the run's property modifiers
 * and calls ParsePic for every picture-location modifier, which fills the size, scale, crop,
 * shape-container and image fields; later matches overwrite earlier ones. CreatePicture then works
 * from those fields: copyPicture adds an image part holding the blip bytes, and GetStyle builds
 * the shape style from the scale, goal size and shape properties. ParsePic's ref position is where
 * a recovery scan starts when the stored offset does not lead to a valid header, and it moves past
 * each fully parsed picture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using R = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Vml;

namespace RallaRen
{
    /// <summary>
    /// Only m_mm, m_xExt and m_yExt feed the size calculation in ParsePic; m_hMf is read and kept
    /// as is.
    /// </summary>
    public struct MetafilePictureData
    {
        // see ms-doc s 6.13.6.2
        public short m_mm;      // Specifies the unit in which the metafile was mapped in the WMF file.
        public short m_xExt;    // X size of the metafile representation;  must be interpreted according to MM_MM_ANISOTROPIC
        public short m_yExt;    // Y size of the metafile representation;
        public short m_hMf;     // Not used for current version
    }

    internal enum ShapeType
    {
        Unknown, Picture, WordArt, Shape, TextBox, OleObject
    }

    internal class PictureConverter
    {
        /// <summary>
        /// Goal width and height in twips; both keep -1 until ParsePic reads an extended header.
        /// </summary>
        private short m_dxaGoal = -1;
        private short m_dyaGoal = -1;
        /// <summary>
        /// Horizontal and vertical scale in thousandths as read from the header, so 1000 leaves the
        /// goal size unchanged and 500 halves it.
        /// </summary>
        private ushort m_mx;
        private ushort m_my;

        /// <summary>
        /// Image size in pixels computed by ParsePic, whereas GetStyle derives points from the same
        /// goal and scale values.
        /// </summary>
        public float m_width;
        public float m_height;
        private MetafilePictureData m_mfpf;
        private byte[] m_picBytes;  // can be null
        private MainDocumentPart m_document;
        /// <summary>
        /// Assigned only after m_shapeContainer has been set, so whenever this is non-null a shape
        /// container is present as well, which GetStyle relies on.
        /// </summary>
        private BlipStoreEntryRecord m_blipStoreEntry;
        private ShapeContainer m_shapeContainer;

        /// <summary>
        /// Crop offsets read from the header; GetStyle does not use them and takes its crop values
        /// from the shape properties instead.
        /// </summary>
        public short dxaCropLeft;
        public short dyaCropTop;
        public short dxaCropRight;
        public short dyaCropBottom;


        /// <summary>
        /// Uses a local fallback position of zero, so any recovery scan starts at the beginning of
        /// the data stream.
        /// </summary>
        public PictureConverter(InternalFileStream dataStream, int picFcPosInText, List<CharacterPropertyExceptions> chpxList, MainDocumentPart mainDocumentPart)
        {
            long swasten = 0;
            m_document = mainDocumentPart;
            foreach (var chpx in chpxList)
            {
                foreach (var chpxEntry in chpx.m_grpprl)
                {
                    if (chpxEntry.OpCode == SinglePropertyModifier.OperationCode.sprmCPicLocation)
                    {
                        // The first four argument bytes of the modifier are the offset of the
                        // picture descriptor in the data stream.
                        int fcPic = BitConverter.ToInt32(chpxEntry.Arguments, 0);
                        ParsePic(dataStream, fcPic,ref swasten);
                    }
                }
            }

        }
        /// <summary>
        /// Shares pos with the caller, so after a successful parse the next picture's recovery scan
        /// starts where this one ended.
        /// </summary>
        public PictureConverter(InternalFileStream dataStream, int picFcPosInText, List<CharacterPropertyExceptions> chpxList, MainDocumentPart mainDocumentPart,ref Int64 pos)
        {
            
            
            m_document = mainDocumentPart;
            foreach (var chpx in chpxList)
            {
                foreach (var chpxEntry in chpx.m_grpprl)
                {
                    if (chpxEntry.OpCode == SinglePropertyModifier.OperationCode.sprmCPicLocation)
                    {
                        int fcPic = BitConverter.ToInt32(chpxEntry.Arguments, 0);
                        ParsePic(dataStream, fcPic,ref pos);
                    }
                }
            }

        }

        /// <summary>
        /// An offset at or past the end of the stream is ignored and leaves every field unchanged.
        /// </summary>
        public void ParsePic(InternalFileStream stream, int fc, ref Int64 position)
        {
            if (fc >= stream.Length)
                return;
            try
            {
                stream.Seek(fc, SeekOrigin.Begin);
                InternalFileReader mySource = new InternalFileReader(stream);


                // lcb is the descriptor's total length counted from fc; it bounds the later check
                // for an image record.
                int lcb = mySource.ReadInt32();


                // Pic structure: see ms-doc - p.187
                ushort cbheader = mySource.ReadUInt16();   // should be 0x44 = 68
                // When the header size at fc is wrong, the loop scans from the fallback position
                // for a 0x44 word, and it accepts a header only if its mm field is one of the two
                // expected values; otherwise the position just after that mm field becomes the new
                // fallback and scanning resumes.
                while (true)
                {
                    if (cbheader != 0x44)
                    {
                        Logger.Debug("Invalid sprmCPicLocation in datastream. Using Fallback");
                        stream.Seek(position, SeekOrigin.Begin);
                        mySource = new InternalFileReader(stream);
                        // Steps in two-byte words from the fallback position and stops with fewer
                        // than two bytes left.
                        while (cbheader != 0x44 && stream.Position < stream.Length - 2)
                        {
                            cbheader = mySource.ReadUInt16();
                        }
                    }
                    // Arriving here without 0x44 means the scan reached the end of the stream, and
                    // the method returns without parsing anything.
                    if (cbheader == 0x44)   
                    {
                        // parse metafile struct
                        m_mfpf = new MetafilePictureData();     // reset
                        m_mfpf.m_mm = mySource.ReadInt16();    // Specifies unit in which metafile was mapped
                        // check that mm field is expected Values
                        if (m_mfpf.m_mm == 0x64 || m_mfpf.m_mm == 0x66)
                            break;
                        else
                        {
                            // Clearing cbheader forces the next pass into the recovery scan, which
                            // then starts just after the rejected mm field.
                            cbheader = 0;
                            position = stream.Position;
                        }
                    } else
                        return;
                }
                m_mfpf.m_xExt = mySource.ReadInt16();       // calc by some convention below
                m_mfpf.m_yExt = mySource.ReadInt16();       // calc by some convention below
                m_mfpf.m_hMf = mySource.ReadInt16();        // reserved field
                // Size, crop and shape data are parsed only when mm is above 98; otherwise just
                // the metafile fields are read and position is not updated.
                if (m_mfpf.m_mm > 98)
                {
                    mySource.ReadBytes(14);            // skip unused fields

                    // parse extended (newer version) Pic picture info
                    m_dxaGoal = mySource.ReadInt16();  // width [twips] 
                    m_dyaGoal = mySource.ReadInt16();   // height [twips] 

                    // ratio * 1000
                    m_mx = mySource.ReadUInt16();
                    m_my = mySource.ReadUInt16();

                    // compute image size
                    if (m_mfpf.m_mm == 99)
                    {
                        // ignore m_dxaGoal in case of MM_ISOTROPIC
                        m_width = m_mfpf.m_xExt;
                        m_height = m_mfpf.m_yExt;
                    }
                    else
                    {
                        // Worked example: dxaGoal 1440 twips with mx 500 gives PxSize(1440) = 96
                        // px, times 0.5 = 48 px.
                        m_width = TwipConverter.PxSize(m_dxaGoal) * (m_mx / 1000.0f);
                        m_height = TwipConverter.PxSize(m_dyaGoal) * (m_my / 1000.0f);
                    }

                    dxaCropLeft = mySource.ReadInt16();      // cropping left
                    dyaCropTop = mySource.ReadInt16();       // cropping top
                    dxaCropRight = mySource.ReadInt16();     // cropping right
                    dyaCropBottom = mySource.ReadInt16();    // cropping bottom

                    mySource.ReadInt16();  // brcl / internal

                    mySource.ReadBytes(4);  // brcLeft
                    mySource.ReadBytes(4);  // brcTop
                    mySource.ReadBytes(4);  // brcRight
                    mySource.ReadBytes(4);  // brcBottom

                    mySource.ReadInt16(); // dxaOrigin/internal
                    mySource.ReadInt16(); // dyaOrigin/internal
                    mySource.ReadInt16(); // cProps/internal (variable length, array of O)
                    // The shape records must start with a shape container; otherwise parsing stops
                    // with no image data and with position left unchanged.
                    Record spFirst = OfficeRecordManager.ParseRecord(mySource);
                    if (spFirst.GetType() != typeof(ShapeContainer))
                        return;
                    m_shapeContainer = (ShapeContainer)spFirst;             // first record is a shape container
                    // after shape container, we have arrayPrb - fill if necessary
                    // pIdentifier ushort, non data ushort, prb arrayPrb
                    long currentStreamPosition = mySource.BaseStream.Position;
                    // A second record is read only while the reader is still within the lcb bytes
                    // counted from fc and not at the end of the stream.
                    if (currentStreamPosition <= fc + lcb && currentStreamPosition != mySource.BaseStream.Length)
                    {
                        // Either a bare blip supplies the image bytes directly, or a blip store
                        // entry is kept for copyPicture and its embedded blip supplies them.
                        Record bse = OfficeRecordManager.ParseRecord(mySource);
                        var bseType = bse.GetType();
                        if (bseType == typeof(OfficeBlip))
                        {
                            // parse bitmap   --> BLIP
                            m_picBytes = ((OfficeBlip)bse).ImageBytes;
                        }
                        if (bseType == typeof(BlipStoreEntryRecord))
                        {
                            m_blipStoreEntry = (BlipStoreEntryRecord)bse;
                            Record blip = m_blipStoreEntry.m_blip;
                            if (blip.GetType() == typeof(OfficeBlip))
                            {
                                m_picBytes = ((OfficeBlip)blip).ImageBytes;
                            }
                        }
                    }
                    // Hands the end of this descriptor back to the caller as the next fallback
                    // start.
                    position = stream.Position;
                }
            }
            catch
            {
                // Any parse failure is logged and swallowed, so the fields keep whatever was read
                // before the failure and callers see a partial or empty picture.
                Logger.Debug("Error when parsing pic location");
            }
        }

        /// <summary>
        /// Returns null when no blip bytes were found.
        /// </summary>
        public byte[] GetPictureBytes()
        {
            return m_picBytes;
        }

        /// <summary>
        /// Inline placement: x and y are passed as zero and GetStyle does not apply them.
        /// </summary>
        public Picture GetPicture()
        {
            return CreatePicture(true, 0.0, 0.0);
        }

        /// <summary>
        /// Floating placement: for a non-shape picture GetStyle divides x and y by 20 for margins,
        /// while for a shape x and y go into the style directly as points.
        /// </summary>
        public Picture GetPicture(double x, double y)
        {
            return CreatePicture(false, x, y);
        }

        /// <summary>
        /// Prefers an image part built from the blip store entry. Without one, a shape is emitted
        /// with an empty relationship id only if the container has a pib property; otherwise the
        /// Picture is returned empty.
        /// </summary>
        private Picture CreatePicture(bool isInline, double x, double y)
        {
            Picture picNew = new Picture();
            ImagePart ip = copyPicture(this.m_blipStoreEntry);
            if (ip != null)
            {
                picNew.Append(GetStyle(isInline, m_document.GetIdOfPart(ip), x, y));
            }
            else if (m_shapeContainer != null)
            {
                var listProperties = m_shapeContainer.ExtractProperties();
                foreach (var op in listProperties)
                {
                    if (op.pid == ShapePropertyId.pib)    // shape ==> picture
                    {
                        picNew.Append(GetStyle(isInline, "", x, y));
                        break;
                    }
                }
            }
            return picNew;
        }

        /// <summary>
        /// Width and height are goal size times scale in twips, divided by 20 for points: for
        /// example, dxaGoal 2880 with mx 1000 gives 2880 / 20 = 144pt.
        /// </summary>
        protected DocumentFormat.OpenXml.Vml.Shape GetStyle(bool isInline, string ShapeID,
                                                    double x, double y)
        {
            DocumentFormat.OpenXml.Vml.Shape shape = new DocumentFormat.OpenXml.Vml.Shape();
            // Picture does not support size .. embedding an image in a shape conatiner will resize and crop the image
            ImageData imData = new ImageData();

            // Requires m_shapeContainer; both paths in CreatePicture reach here only when a
            // container is present.
            var props = m_shapeContainer.ExtractProperties();
            StringBuilder styleString = new StringBuilder();
            double ratioX = m_mx / (1000.0);
            double ratioY = m_my / (1000.0);
            double w = m_dxaGoal * ratioX;
            double h = m_dyaGoal * ratioY;
            string wS = Convert.ToString(w / (20.0), CultureInfo.GetCultureInfo("en-US"));
            string hS = Convert.ToString(h / (20.0), CultureInfo.GetCultureInfo("en-US"));
            styleString.Append("width:").Append(wS).Append("pt;");
            styleString.Append("height:").Append(hS).Append("pt;");

            bool isOverlap = false;
            bool isPositionPageMargin = false;
            bool isPositionPageRight = false;

            // A pib property marks the picture as a shape, posrelv values 1 and 2 select the two
            // absolute placements, and crop properties are copied as integers with an f suffix.
            foreach (var op in props)
            {
                switch (op.pid)
                {
                    case ShapePropertyId.pib:
                        isOverlap = true;
                        break;
                    case ShapePropertyId.posrelv:
                        if (op.op == 1)
                        {
                            isPositionPageMargin = true;
                        }
                        else if (op.op == 2)
                        {
                            isPositionPageRight = true;
                        }
                        break;
                    case ShapePropertyId.cropFromBottom:
                        imData.CropBottom = ((int)op.op) + "f";
                        break;
                    case ShapePropertyId.cropFromLeft:
                        imData.CropLeft = ((int)op.op) + "f";
                        break;
                    case ShapePropertyId.cropFromRight:
                        imData.CropRight = ((int)op.op) + "f";
                        break;
                    case ShapePropertyId.cropFromTop:
                        imData.CropTop = ((int)op.op) + "f";
                        break;
                }
            }
            if (isOverlap)    //  PIC is a shape
            {
                styleString.Append("x:" + Convert.ToString(x, CultureInfo.InvariantCulture) + "pt;");
                styleString.Append("y:" + Convert.ToString(y, CultureInfo.InvariantCulture) + "pt;");
                // center-x and center-y are half the width and height in points, since w / 40
                // equals (w / 20) / 2; with w = 2880 this gives 72pt.
                styleString.Append("center-x:" + Convert.ToString(w / 40.0, CultureInfo.InvariantCulture) + "pt;");
                styleString.Append("center-y:" + Convert.ToString(h / 40.0, CultureInfo.InvariantCulture) + "pt;");
                if (isPositionPageMargin)
                {
                    styleString.Append("pos:absolute;");
                    // With dxaGoal 2880 and mx 1000, margin-left is 216 - 2880 / 40 = 144pt;
                    // margin-top converts y from twips by dividing by 20.
                    styleString.Append("margin-left:" + Convert.ToString(216.0 - m_mx / 1000.0 * m_dxaGoal / 40.0, CultureInfo.InvariantCulture) + "pt;");
                    styleString.Append("margin-top:" + Convert.ToString(y / 20.0, CultureInfo.InvariantCulture) + "pt;");
                }
                else if (isPositionPageRight)
                {
                    styleString.Append("pos:absolute;");
                    // Subtracts the full width in points rather than half of it: with the same
                    // values, 422 - 144 = 278pt.
                    styleString.Append("margin-left:" + Convert.ToString(422.0 - m_mx / 1000.0 * m_dxaGoal / 20.0, CultureInfo.InvariantCulture) + "pt;");
                    styleString.Append("margin-top:" + Convert.ToString(y / 20.0, CultureInfo.InvariantCulture) + "pt;");
                }
                else
                {
                    styleString.Append("pos:inline;");
                }
            }
            else if (!isInline)   //PICT
            {
                // Non-shape pictures placed at coordinates are positioned absolutely, with x and y
                // divided by 20 to give points.
                styleString.Append("pos:absolute;");
                styleString.Append("margin-left:" + Convert.ToString(x / 20.0, CultureInfo.InvariantCulture) + "pt;");
                styleString.Append("margin-top:" + Convert.ToString(y / 20.0, CultureInfo.InvariantCulture) + "pt;");
            }
            else
            {
                styleString.Append("pos:inline;");
            }
            // Shapes built from the same container object get the same id.
            shape.Id = m_shapeContainer.GetHashCode().ToString();
            shape.Style = styleString.ToString();

            imData.RelationshipId = ShapeID;
            imData.Title = "";

            shape.Append(imData);

            return shape;
        }

        /// <summary>
        /// X and Y expose the raw scale factors in thousandths, not positions.
        /// </summary>
        public ushort X
        {
            get { return m_mx; }
        }

        public ushort Y
        {
            get { return m_my; }
        }

        /// <summary>
        /// Each call adds a new image part to the main document part. It returns null when there is
        /// no blip store entry, when the blip is neither a bitmap nor a metafile blip, or when the
        /// blip type is unsupported or not listed.
        /// </summary>
        protected ImagePart copyPicture(BlipStoreEntryRecord bse)
        {
            ImagePart ip = null;
            if (bse != null)
            {
                if (bse.m_blip != null && bse.m_blip.GetType() != typeof(OfficeBlip) &&
                    bse.m_blip.GetType() != typeof(MetaFileBlip))
                {
                    ErrorHandler.ReportError(new Exception("Invalid Picture"));
                    return null;
                }
                switch (bse.m_btWin32)
                {
                    // Enhanced metafile
                    case BlipStoreEntryRecord.BlipType.msoblipEMF:
                        ip = m_document.AddImagePart(ImagePartType.Emf);
                        break;
                    // Winmetafile
                    case BlipStoreEntryRecord.BlipType.msoblipWMF:
                        ip = m_document.AddImagePart(ImagePartType.Wmf);
                        break;
                    // JPEG
                    case BlipStoreEntryRecord.BlipType.msoblipJPEG:
                    case BlipStoreEntryRecord.BlipType.msoblipCMYKJPEG:
                        ip = m_document.AddImagePart(ImagePartType.Jpeg);
                        break;
                    // PNG
                    case BlipStoreEntryRecord.BlipType.msoblipPNG:
                        ip = m_document.AddImagePart(ImagePartType.Png);
                        break;
                    // Tiff
                    case BlipStoreEntryRecord.BlipType.msoblipTIFF:
                        ip = m_document.AddImagePart(ImagePartType.Tiff);
                        break;
                    // Macintosh PICT and DIB - cannot be supported
                    case BlipStoreEntryRecord.BlipType.msoblipERROR:
                    case BlipStoreEntryRecord.BlipType.msoblipUNKNOWN:
                    case BlipStoreEntryRecord.BlipType.msoblipPICT:
                    case BlipStoreEntryRecord.BlipType.msoblipDIB:
                    case BlipStoreEntryRecord.BlipType.msoblipClientData:
                    case BlipStoreEntryRecord.BlipType.msoblipLastClient:
                        ErrorHandler.ReportError(new Exception("Invalid Picture"));
                        return null;
                }

                // Blip types not named in the switch leave ip null and produce no part.
                if (ip == null)
                    return null;

                Stream stream = ip.GetStream();
                // With no blip, the part is still added but left empty.
                if (bse.m_blip != null)
                {
                    switch (bse.m_btWin32)
                    {
                        case BlipStoreEntryRecord.BlipType.msoblipEMF:
                        case BlipStoreEntryRecord.BlipType.msoblipWMF:
                            MetaFileBlip mfBlip = (MetaFileBlip)bse.m_blip;
                            // Metafile data goes through Decrompress before it is written, while
                            // bitmap blips are copied byte for byte.
                            byte[] metaArray = mfBlip.Decrompress();
                            stream.Write(metaArray, 0, metaArray.Length);
                            break;
                        case BlipStoreEntryRecord.BlipType.msoblipJPEG:
                        case BlipStoreEntryRecord.BlipType.msoblipPNG:
                        case BlipStoreEntryRecord.BlipType.msoblipTIFF:
                        case BlipStoreEntryRecord.BlipType.msoblipCMYKJPEG:
                            OfficeBlip o = (OfficeBlip)bse.m_blip;
                            stream.Write(o.ImageBytes, 0, o.ImageBytes.Length);
                            break;
                    }
                }
            }

            return ip;
        }
    }
}
