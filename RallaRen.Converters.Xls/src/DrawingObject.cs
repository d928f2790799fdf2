/*
 * Base class for every drawing object on a sheet. Raw bytes of its drawing records are collected
 * through AddData, and later the matching parsed record is attached through AddDrawingRecord.
 * Subclasses override Parse to read an anchor and Write to emit output; the base versions do
 * nothing. ExtractAnchor turns the shape's anchor record into sheet coordinates and registers the
 * covered cells with the sheet.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace RallaRen
{
    internal abstract class DrawingObject : IXlsDrawingObject
    {
        protected OBJ m_obj;
        protected Record m_drawingRecord;
        protected IXlsDrawingObject m_parent;

        protected XlsObjectAnchor m_anchor;

        protected List<byte> m_data = new List<byte>(5);

        public DrawingObject(OBJ obj)
        {
            m_obj = obj;
        }

        public void AddData(byte[] bytes)
        {
            m_data.AddRange(bytes);
        }

        public void AddDrawingRecord(Record record)
        {
            m_drawingRecord = record;
        }

        #region IXlsDrawingObject Members

        public List<byte> Data { get { return m_data; } }
        public ObjectType Type 
        { 
            get 
            {
                // Objects made without an OBJ, such as the root group built by
                // DrawingObjectsConverter, report ftUnknown.
                if (m_obj == null) return ObjectType.ftUnknown;

                return m_obj.GetObjectType; 
            }
        }
        public virtual XlsObjectAnchor Anchor { get { return m_anchor; } set { m_anchor = value; } }
        public virtual IXlsDrawingObject Parent { get { return m_parent; } set { m_parent = value; } }

        public virtual void Parse(XlsDocument xlsDocument, XlsSheet xlsSheet)
        {
        }

        public virtual void Write(XmlWriter xmlWriter, XlsDocument xlsDocument, XlsSheet xlsSheet, double xDelay, double yDelay)
        {
        }

        #endregion

        protected void ExtractAnchor(XlsSheet xlsSheet, ShapeContainer shapeContainer)
        {
            if (shapeContainer == null) return;

            ChildAnchorRecord childAnchorRecord = shapeContainer.GetChild<ChildAnchorRecord>();
            ClientAnchorRecord clientAnchorRecord = shapeContainer.GetChild<ClientAnchorRecord>();

            if (childAnchorRecord == null && clientAnchorRecord == null) return;

            if (clientAnchorRecord != null)
            {
                // When both records exist, the child anchor assigned below overwrites this client
                // anchor.
                this.m_anchor = new XlsObjectAnchor(clientAnchorRecord, xlsSheet.CustomColWidths, xlsSheet.CustomRowHeights);
            }

            if (childAnchorRecord != null)
            {
                this.m_anchor = new XlsObjectAnchor(childAnchorRecord, xlsSheet.CustomColWidths, xlsSheet.CustomRowHeights);
            }

            if (m_anchor == null)
                return;

            // A cell range is registered only when none of the four bounds is -1.
            if (m_anchor.ColL != -1 && m_anchor.ColR != -1 && m_anchor.RwT != -1 && m_anchor.RwB != -1)
            {
                xlsSheet.AddDrawingRef(new REF(m_anchor.RwT, m_anchor.RwB, m_anchor.ColL, m_anchor.ColR)); //add ref
            }
        }
    }
}
