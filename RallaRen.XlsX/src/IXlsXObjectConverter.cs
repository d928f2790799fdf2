using System.Collections.Generic;
using System.Xml;
using DocumentFormat.OpenXml;

namespace RallaRen
{
    /// <summary>
    /// A node of the spreadsheet converter tree (workbook, worksheet, rows, cells...): converts its
    /// element and its children and writes them, and reaches the workbook's resources through its parents.
    /// </summary>
    interface IXlsXObjectConverter
    {
        IXlsXObjectConverter Parent { get; set; }

        OpenXmlElement OpenXmlElementBase { get; }

        List<IXlsXObjectConverter> Children { get; }

        T GetParent<T>() where T : XlsXObjectConverter;

        XlsXResources GetResources();

        void Convert();

        void Write(XmlWriter xmlWriter);

        void ConvertAndWrite(XmlWriter pen);

        void ConvertAndWrite(XmlWriter pen, List<SpreadSheetInfo> spreadSheetInfoList);
    }
}
