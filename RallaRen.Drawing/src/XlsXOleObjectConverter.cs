using System;
using System.Drawing;
using System.Xml;
using DocumentFormat.OpenXml.Spreadsheet;

namespace RallaRen
{
    /// <summary>
    /// Implements the graphic-frame child steps for a spreadsheet OLE object with empty bodies, so
    /// converting, positioning and writing produce no output.
    /// </summary>
    internal class XlsXOleObjectConverter : GraphicFrameChildren
    {
        public XlsXOleObjectConverter(OleObject oleObj)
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
