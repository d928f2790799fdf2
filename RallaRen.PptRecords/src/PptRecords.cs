using System;
using System.Collections.Generic;
using System.Drawing;
using RallaRen.OfficeBinaryRecords;

namespace RallaRen
{
    /// <summary>DocumentContainer: the presentation's document-wide records.</summary>
    [OfficeRecord(0x03E8)]
    public class DocumentContainerRecord : Record
    {
        /// <summary>The slide list of the slides (instance 0).</summary>
        public SlideListWithTextRecord GetSlideListWithTextRecord()
        {
            return GetChildren<SlideListWithTextRecord>().Find(l => l.Instance == 0);
        }
    }

    /// <summary>DocumentAtom: the slide size in master units and the zoom of the presentation.</summary>
    [OfficeRecord(0x03E9)]
    public class DocumentAtomRecord : Record
    {
        public Size SlideSize { get; private set; }

        /// <summary>The numerator and denominator of the zoom.</summary>
        public Size ServerZoom { get; private set; }

        protected override void Parse()
        {
            if (Bytes.Length < 24)
                return;
            SlideSize = new Size(BitConverter.ToInt32(Bytes, 0), BitConverter.ToInt32(Bytes, 4));
            ServerZoom = new Size(BitConverter.ToInt32(Bytes, 16), BitConverter.ToInt32(Bytes, 20));
        }
    }

    /// <summary>SlideListWithTextContainer: the slides (instance 0), masters (1) or notes (2).</summary>
    [OfficeRecord(0x0FF0)]
    public class SlideListWithTextRecord : Record
    {
        /// <summary>
        /// The texts listed after a slide's SlidePersistAtom, up to the next one: each starts
        /// with a TextHeaderAtom.
        /// </summary>
        public List<OutlineTextContainer> GetOutlineTextContainers(SlidePersistAtom persistAtom)
        {
            int start = Children.IndexOf(persistAtom);
            if (start < 0)
                return null;
            List<OutlineTextContainer> texts = new List<OutlineTextContainer>();
            for (int i = start + 1; i < Children.Count && !(Children[i] is SlidePersistAtom); i++)
            {
                if (Children[i] is TextHeaderAtom)
                    texts.Add(new OutlineTextContainer { TextHeader = (TextHeaderAtom)Children[i] });
                else if (texts.Count > 0 && Children[i] is TextAtomRecord)
                    texts[texts.Count - 1].TextAtom = (TextAtomRecord)Children[i];
                else if (texts.Count > 0 && Children[i] is StyleTextPropAtom)
                    texts[texts.Count - 1].TextStyle = (StyleTextPropAtom)Children[i];
            }
            return texts;
        }
    }

    /// <summary>SlidePersistAtom: the persist id and slide id of one slide of a slide list.</summary>
    [OfficeRecord(0x03F3)]
    public class SlidePersistAtom : Record
    {
        public uint PersistIdRef { get; private set; }

        public uint SlideId { get; private set; }

        protected override void Parse()
        {
            if (Bytes.Length < 16)
                return;
            PersistIdRef = BitConverter.ToUInt32(Bytes, 0);
            SlideId = BitConverter.ToUInt32(Bytes, 12);
        }
    }

    /// <summary>SlideContainer: a slide, or a title master.</summary>
    [OfficeRecord(0x03EE)]
    public class SlideRecord : Record
    {
        /// <summary>The entry of the slide list that names this slide.</summary>
        internal SlidePersistAtom PersistAtom { get; set; }

        public SlidePersistAtom GetPersistAtomRecord()
        {
            return PersistAtom;
        }

        public SlideAtomRecord SlideAtomRecord
        {
            get { return GetChild<SlideAtomRecord>(); }
        }

        /// <summary>The background shape: the shape container directly in the slide's drawing.</summary>
        public ShapeContainer BackgroundShape
        {
            get
            {
                PPDrawing drawing = GetChild<PPDrawing>();
                DrawingGroupContainer container = drawing == null ? null : drawing.GetChild<DrawingGroupContainer>();
                return container == null ? null : container.GetChild<ShapeContainer>();
            }
        }
    }

    /// <summary>MainMasterContainer: a main master, read like a slide.</summary>
    [OfficeRecord(0x03F8)]
    public class MainMasterRecord : SlideRecord
    {
    }

    /// <summary>SlideAtom: the master of a slide and what it takes from it.</summary>
    [OfficeRecord(0x03EF)]
    public class SlideAtomRecord : Record
    {
        public uint MasterId { get; private set; }
        public bool FollowMasterObject { get; private set; }
        public bool FollowMasterBackground { get; private set; }

        protected override void Parse()
        {
            if (Bytes.Length < 22)
                return;
            MasterId = BitConverter.ToUInt32(Bytes, 12);
            ushort flags = BitConverter.ToUInt16(Bytes, 20);
            FollowMasterObject = (flags & 0x1) != 0;
            FollowMasterBackground = (flags & 0x4) != 0;
        }
    }

    /// <summary>DrawingContainer: the OfficeArt drawing of a slide.</summary>
    [OfficeRecord(0x040C)]
    public class PPDrawing : Record
    {
    }

    /// <summary>DrawingGroupContainer: the OfficeArt drawing group of the presentation.</summary>
    [OfficeRecord(0x040B)]
    public class PPDrawingGroup : Record
    {
    }

    /// <summary>ExObjListContainer: the external objects of the presentation.</summary>
    [OfficeRecord(0x0409)]
    public class ExObjListRecord : Record
    {
    }

    /// <summary>ExOleEmbedContainer: an embedded OLE object.</summary>
    [OfficeRecord(0x0FCC)]
    public class ExOleEmbedContainer : Record
    {
    }
}
