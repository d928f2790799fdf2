using System;
using System.Xml;


namespace RallaRen
{
    /// <summary>
    /// Interface to classes that are corresponding to Drawing Object types in the XLS file.
    /// </summary>
    interface IXlsDrawingObject
    {
        XlsObjectAnchor Anchor { get; set;}

        IXlsDrawingObject Parent { get; set;}

        void Parse(XlsDocument xlsDocument, XlsSheet xlsSheet);

        void Write(XmlWriter xmlWriter, XlsDocument xlsDocument, XlsSheet xlsSheet, double xDelay, double yDelay);

    }

    /// <summary>
    /// Values are the raw subtype codes stored in the file.
    /// </summary>
    enum ChartSubtype : byte
    {
        PieOfPie = 0x1,
        /// <summary>
        /// Bar of Pie or Pie of Bar
        /// </summary>
        BarOfPie = 0x2
    }

    /// <summary>
    /// Interface to classes that are corresponding to Drawing Object types in the XLS file.
    /// </summary>
    internal interface IDrawingObject
    {
        /// <summary>
        /// The overload that takes offsets receives the x and y positions already computed for the
        /// anchor's starting column and row.
        /// </summary>
        void Write(XmlWriter xmlWriter, XlsDocument xlsDocument, XlsSheet xlsSheet);

        void Write(System.Xml.XmlWriter xmlWriter, XlsDocument xlsDocument, XlsSheet xlsSheet, double xDelay, double yDelay);

        void Parse(ShapeContainer shapeContainer, XlsDocument xlsDocument, XlsSheet xlsSheet);

        XlsObjectAnchor Anchor { get; set; }

        IDrawingObject Parent { get; set; }

    }
}
