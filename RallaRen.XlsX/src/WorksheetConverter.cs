/*
 * Converts one worksheet into a section of output. ConvertAndWrite builds the sheet's resources
 * and converts its OLE objects, keeping them for OleObjConverterList. It then hands the sheet data
 * to a SheetDataConverter that converts and writes directly. The two ConvertAndWrite overloads
 * differ only in whether a spreadsheet info list is passed along. GetResources joins this sheet's
 * resources with the workbook's, found through the nearest WorkbookConverter ancestor, so children
 * with this sheet as an ancestor can reach both.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using OpenXml = DocumentFormat.OpenXml;
using OpenXmlSpreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace RallaRen
{
    internal class WorksheetConverter : XlsXObjectConverter
    {
        public WorksheetConverter(OpenXml.OpenXmlElement element)
            : base(element)
        {
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.Worksheet)
            {
                m_valid = false;
                return;
            }

            m_worksheet = (OpenXmlSpreadsheet.Worksheet)element;
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            xmlWriter.WriteStartElement("section");
            base.Write(xmlWriter);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// A new pair is built on each call; m_resources stays null until ConvertAndWrite sets it,
        /// so earlier calls get a pair without worksheet resources.
        /// </summary>
        public override XlsXResources GetResources()
        {
            var workbookConverter = this.GetParent<WorkbookConverter>();
            return new XlsXResources(m_resources, workbookConverter.WorkbookResources);
        }

        public override void ConvertAndWrite(XmlWriter xmlWriter, List<SpreadSheetInfo> spreadSheetInfoList)
        {
            if (!m_valid)
            {
                return;
            }

            // Resources are built before any child converter is created, because children reach
            // them through GetResources on this parent.
            m_resources = new WorksheetResources(m_worksheet);
            var sheetData = m_worksheet.GetFirstChild<OpenXmlSpreadsheet.SheetData>();
            var oleObjects = m_worksheet.GetFirstChild<OpenXmlSpreadsheet.OleObjects>();
            if (oleObjects != null && oleObjects.HasChildren)
            {
                Logger.Debug("OLE objects found");
                foreach (var element in oleObjects.Elements<OpenXmlSpreadsheet.OleObject>())
                {
                    var converter = new OleObjConverter(element);
                    // Parent is set before Convert so the OLE converter can reach this sheet's
                    // resources while converting.
                    converter.Parent = this;
                    converter.Convert();
                    m_oleObjects.Add(converter);
                }
            }

            // SheetData is null when the worksheet has no such element, and it is passed on as it
            // is.
            var sheetConverter = new SheetDataConverter(sheetData);
            sheetConverter.Parent = this;
            sheetConverter.ConvertAndWrite(xmlWriter, spreadSheetInfoList);
        }

        public override void ConvertAndWrite(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // Follows the same steps as the overload above, without the spreadsheet info list.
            m_resources = new WorksheetResources(m_worksheet);
            var sheetData = m_worksheet.GetFirstChild<OpenXmlSpreadsheet.SheetData>();
            var oleObjects = m_worksheet.GetFirstChild<OpenXmlSpreadsheet.OleObjects>();
            if (oleObjects != null && oleObjects.HasChildren)
            {
                Logger.Debug("OLE objects found");
                foreach (var element in oleObjects.Elements<OpenXmlSpreadsheet.OleObject>())
                {
                    var converter = new OleObjConverter(element);
                    converter.Parent = this;
                    converter.Convert();
                    m_oleObjects.Add(converter);
                }
            }

            var sheetConverter = new SheetDataConverter(sheetData);
            sheetConverter.Parent = this;
            sheetConverter.ConvertAndWrite(xmlWriter);
        }

        public List<OleObjConverter> OleObjConverterList
        {
            get { return m_oleObjects; }
        }

        public string SheetName
        {
            get { return m_sheetName; }
            set { m_sheetName = value; }
        }

        public string SheetId
        {
            get { return m_sheetId; }
            set { m_sheetId = value; }
        }

        private readonly OpenXmlSpreadsheet.Worksheet m_worksheet;
        private WorksheetResources m_resources;

        /// <summary>
        /// The sheet name and id stay empty strings until a caller sets them.
        /// </summary>
        private string m_sheetName = string.Empty;
        private string m_sheetId = string.Empty;

        /// <summary>
        /// Appended to by each ConvertAndWrite call and exposed through OleObjConverterList.
        /// </summary>
        private readonly List<OleObjConverter> m_oleObjects = new List<OleObjConverter>();
    }
}
