/*
 * Implements the graphic-frame child steps for an OLE object with empty bodies, so converting,
 * positioning and writing produce no output.
 */
using System;
using System.Drawing;
using System.Xml;
using DocumentFormat.OpenXml.Vml.Office;

namespace RallaRen
{
    internal class DocXOleObjectConverter : GraphicFrameChildren
    {
        public DocXOleObjectConverter(OleObject oleObj)
        {
        }

        public override void Convert()
        {
        }

        public override void SetCoordinates(RectangleF bb)
        {
        }

        public override void Write(XmlWriter xmlWriter)
        {
        }
    }
}
