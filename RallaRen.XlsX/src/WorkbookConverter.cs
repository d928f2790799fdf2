/*
 * Drives conversion of a whole workbook. It first builds WorkbookResources from the workbook part
 * and fills two hyperlink maps from every sheet's cell and drawing hyperlinks. It then walks the
 * Sheets list, skips sheets marked hidden, finds each sheet's WorksheetPart by relationship id,
 * and adds a child converter for it tagged with the sheet's name and id. Convert collects all
 * worksheet children and converts them together through the base class for a later Write. The
 * ConvertAndWrite overloads instead convert and write one sheet at a time and clear the children
 * after each, so a failure on one sheet is caught and the next sheet still runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

using OpenXmlSpreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace RallaRen
{
    internal class WorkbookConverter : XlsXObjectConverter
    {
        /// <summary>
        /// Stays null when the constructed element is not a Workbook.
        /// </summary>
        private OpenXmlSpreadsheet.Workbook m_workbook = null;
        private WorkbookResources m_resources = null;
        /// <summary>
        /// Suffixes appended to a hyperlink target to form its value, as in "Sheet2!A1|internal";
        /// the text before the first '|' is later cut back out as the target.
        /// </summary>
        private const string INTERNAL_KEY_PART = "|internal";
        private const string EXTERNAL_KEY_PART = "|external";

        /// <summary>
        /// Any element other than a Workbook marks the converter invalid, and all later calls
        /// return at once.
        /// </summary>
        public WorkbookConverter(OpenXmlElement element)
            : base(element)
        {
            if (XlsXUtil.GetElementType(element) != OpenXmlElementType.Workbook)
            {
                m_valid = false;
                return;
            }

            m_workbook = (OpenXmlSpreadsheet.Workbook)element;
        }

        public override void Convert()
        {
            if (!m_valid)
            {
                return;
            }


            // Resources and hyperlink maps are built before any child converter is added.
            m_resources = new WorkbookResources(m_workbook.WorkbookPart);

            UpdateResourcesWithHyperlinks();

            foreach (OpenXmlElement openXmlElement in m_workbook.GetFirstChild<OpenXmlSpreadsheet.Sheets>())
            {
                OpenXmlSpreadsheet.Sheet sheet = (OpenXmlSpreadsheet.Sheet)openXmlElement;
                // Only sheets whose State is "hidden" are skipped here; the hyperlink pass above
                // still reads them.
                if ((sheet.State) != "hidden")
                {
                    foreach (IdPartPair idPartPair in m_workbook.WorkbookPart.Parts)
                    {
                        // A sheet's Id is a relationship id, and the matching part must also be a
                        // WorksheetPart.
                        if (!idPartPair.RelationshipId.Equals(sheet.Id) || !idPartPair.OpenXmlPart.GetType().Equals(typeof(WorksheetPart)))
                            continue;

                        WorksheetPart worksheetPart = (WorksheetPart)idPartPair.OpenXmlPart;

                        // The Beginning of Recursion
                        AddChildren(worksheetPart.Worksheet);
                        // Must follow AddChildren directly, because it tags whichever child is
                        // last in the list.
                        SetSheetIdAndName(sheet);
                    }
                }
            }
            // Converts all collected worksheet children in one pass after the loop.
            base.Convert();
        }

        public override void Write(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            base.Write(xmlWriter);
        }

        public override void ConvertAndWrite(XmlWriter xmlWriter)
        {
            if (!m_valid)
            {
                return;
            }

            // Resources are rebuilt on every call.
            m_resources = new WorkbookResources(m_workbook.WorkbookPart);
            UpdateResourcesWithHyperlinks();
            foreach (OpenXmlElement openXmlElement in m_workbook.GetFirstChild<OpenXmlSpreadsheet.Sheets>())
            {
                OpenXmlSpreadsheet.Sheet sheet = (OpenXmlSpreadsheet.Sheet)openXmlElement;
                if ((sheet.State) != "hidden")
                {
                    foreach (IdPartPair idPartPair in m_workbook.WorkbookPart.Parts)
                    {
                        if (!idPartPair.RelationshipId.Equals(sheet.Id) || !idPartPair.OpenXmlPart.GetType().Equals(typeof(WorksheetPart)))
                            continue;

                        WorksheetPart worksheetPart = (WorksheetPart)idPartPair.OpenXmlPart;

                        try
                        {
                            // The Beginning of Recursion
                            AddChildren(worksheetPart.Worksheet);
                            SetSheetIdAndName(sheet);
                            // The last child should be WorksheetConverter object.
                            m_children.Last().ConvertAndWrite(xmlWriter);
                            // Clearing after each sheet holds only one worksheet converter at a
                            // time and makes Last() refer to the next sheet's converter.
                            m_children.RemoveRange(0, m_children.Count);
                        }catch
                        {
                            // Any failure for this sheet, including an empty child list, is logged
                            // with an empty debug message, and RemoveRange is skipped for it.
                            Logger.Debug("");
                        }
                    }
                }
            }
        }

        public override void ConvertAndWrite(XmlWriter xmlWriter,List<SpreadSheetInfo> spreadSheetInfoList)
        {
            if (!m_valid)
            {
                return;
            }

            m_resources = new WorkbookResources(m_workbook.WorkbookPart);
            UpdateResourcesWithHyperlinks();
            foreach (OpenXmlElement openXmlElement in m_workbook.GetFirstChild<OpenXmlSpreadsheet.Sheets>())
            {
                OpenXmlSpreadsheet.Sheet sheet = (OpenXmlSpreadsheet.Sheet)openXmlElement;
                if ((sheet.State) != "hidden")
                {
                    foreach (IdPartPair idPartPair in m_workbook.WorkbookPart.Parts)
                    {
                        if (!idPartPair.RelationshipId.Equals(sheet.Id) || !idPartPair.OpenXmlPart.GetType().Equals(typeof(WorksheetPart)))
                            continue;

                        WorksheetPart worksheetPart = (WorksheetPart)idPartPair.OpenXmlPart;

                        try
                        {
                            // The Beginning of Recursion
                            AddChildren(worksheetPart.Worksheet);
                            SetSheetIdAndName(sheet);
                            // The last child should be WorksheetConverter object.
                            m_children.Last().ConvertAndWrite(xmlWriter, spreadSheetInfoList);
                            m_children.RemoveRange(0, m_children.Count);
                        }
                        catch (Exception e)
                        {
                            // Same per-sheet flow as the other overload, but failures are reported
                            // through ErrorHandler before the loop moves on.
                            ErrorHandler.ReportError(new UnexpectedErrorException("XLSX ConvertAndWrite method", e));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Visits every sheet, hidden ones included, and each matching WorksheetPart; an exception
        /// for one part is reported, the entries added before it are kept, and the remaining parts
        /// continue.
        /// </summary>
        private void UpdateResourcesWithHyperlinks()
        {
            OpenXmlSpreadsheet.Sheets sheets = m_workbook.GetFirstChild<OpenXmlSpreadsheet.Sheets>();
            foreach (OpenXmlElement item in sheets)
            {
                OpenXmlSpreadsheet.Sheet sheet = (OpenXmlSpreadsheet.Sheet)item;
                foreach (IdPartPair idPartPair in m_workbook.WorkbookPart.Parts)
                {
                    if (!idPartPair.RelationshipId.Equals(sheet.Id) || !idPartPair.OpenXmlPart.GetType().Equals(typeof(WorksheetPart)))
                        continue;

                    try
                    {
                        WorksheetPart worksheetPart = (WorksheetPart)idPartPair.OpenXmlPart;
                        AddHyperlinksToResources(sheet, worksheetPart);
                    }
                    catch (Exception e)
                    {
                        ErrorHandler.ReportError(new UnexpectedErrorException("XLSX ConvertAndWrite method, parsing the hyperlink resources ", e));
                    }
                }
            }
        }

        /// <summary>
        /// Relies on m_children being non-empty, since Last() throws on an empty list.
        /// </summary>
        private void SetSheetIdAndName(OpenXmlSpreadsheet.Sheet sheet)
        {
            if (m_children.Last() is WorksheetConverter)
            {
                (m_children.Last() as WorksheetConverter).SheetName = sheet.Name;
                (m_children.Last() as WorksheetConverter).SheetId= sheet.SheetId;
            }
        }
        #region HYPERLINK RESOURCES
        private void AddHyperlinksToResources(OpenXmlSpreadsheet.Sheet sheet, WorksheetPart worksheetPart)
        {
            // The sheet id comes from the worksheet part's URI, not from the Sheet element; a null
            // or empty id skips all hyperlinks of that sheet.
            string sheetId = XlsXUtil.GetSheetIdFromUri(worksheetPart.Uri.OriginalString);
            if (string.IsNullOrEmpty(sheetId))
            {
                return;
            }
            AppendHyperlinksResourcesForWorksheet(sheetId, worksheetPart.Worksheet);
            AppendHyperlinksResourcesForDrawings(sheetId, worksheetPart);

        }

        private void AppendHyperlinksResourcesForDrawings(string sheetId, WorksheetPart worksheetPart)
        {
            if (worksheetPart == null || worksheetPart.DrawingsPart == null)
            {
                return;
            }
             IEnumerable<HyperlinkRelationship> drawingHyperlinkCollection = worksheetPart.DrawingsPart.HyperlinkRelationships;
            if (null != drawingHyperlinkCollection)
            {
                foreach (var drawingHyperlink in drawingHyperlinkCollection)
                {
                    string keyValue = MakeHyperlinkKey(drawingHyperlink);
                    if (!string.IsNullOrEmpty(keyValue))
                    {
                        // Drawing links have no cell reference, so they are keyed by "sheetId!"
                        // plus the relationship id; the reverse map keeps the first location
                        // recorded for each target.
                        m_resources.HyperlinkResources.Add(sheetId + "!" + drawingHyperlink.Id, keyValue.ToString());
                        // For "Sheet2!A1|internal" this gives "Sheet2!A1".
                        string key = keyValue.Substring(0, keyValue.IndexOf('|'));
                        if (!m_resources.ReverseHyperlinkResources.ContainsKey(key))
                            m_resources.ReverseHyperlinkResources.Add(key, (sheetId + "!" + drawingHyperlink.Id));

                    }
                }
            }
        }

        private void AppendHyperlinksResourcesForWorksheet(string sheetId, OpenXmlSpreadsheet.Worksheet worksheet)
        {

            if (worksheet == null)
            {
                return;
            }

            // Only the first Hyperlinks element of the worksheet is read.
            OpenXmlElement element = worksheet.ChildElements.FirstOrDefault(p => p is OpenXmlSpreadsheet.Hyperlinks);
            if (element == null)
                return;
            foreach (var child in element)
            {

                OpenXmlSpreadsheet.Hyperlink hyperlink = child as OpenXmlSpreadsheet.Hyperlink;
                // A hyperlink without a cell reference cannot be keyed, so it is skipped.
                if (hyperlink.Reference == null)
                {
                    continue;
                }
                string keyValue = string.Empty;
                // A relationship Id takes precedence and resolves through the worksheet part's
                // hyperlink relationships; Location is used only when no Id is set. An Id with no
                // matching relationship yields an empty value, and the hyperlink is skipped.
                if (!string.IsNullOrEmpty(hyperlink.Id))
                {
                    HyperlinkRelationship hyperlinkRelationship = worksheet.WorksheetPart.HyperlinkRelationships.FirstOrDefault(p => p.Id == hyperlink.Id);
                    keyValue = MakeHyperlinkKey(hyperlinkRelationship);
                }
                else if (!string.IsNullOrEmpty(hyperlink.Location))
                {
                    keyValue = MakeHyperlinkKey(hyperlink);
                }
                if (!string.IsNullOrEmpty(keyValue))
                {
                    // For sheet id s and reference B4 the key is "s!B4"; when two hyperlinks share
                    // a reference, the first one wins.
                    string key = sheetId + "!" + hyperlink.Reference;
                    if (!m_resources.HyperlinkResources.ContainsKey(key))
                        m_resources.HyperlinkResources.Add(key, keyValue.ToString());
                    string kv = keyValue.Substring(0, keyValue.IndexOf('|'));

                    if (!m_resources.ReverseHyperlinkResources.ContainsKey(kv))
                        m_resources.ReverseHyperlinkResources.Add(kv, (sheetId + "!" + hyperlink.Reference.ToString()));
                }


            }
        }

        /// <summary>
        /// Location may be a defined name; an exact match on the whole string swaps in the name's
        /// value before sanitizing, and the result is always marked internal.
        /// </summary>
        private string MakeHyperlinkKey(OpenXmlSpreadsheet.Hyperlink hyperlink)
        {
            string cellRef = hyperlink.Location;
            StringBuilder sb = new StringBuilder();

            if (m_resources.DefinedNames.ContainsKey(cellRef))
            {
                cellRef = m_resources.DefinedNames[cellRef];
            }
            cellRef = XlsXUtil.SanitizeHyperlinkRef(cellRef);
            sb.Append(cellRef);

            sb.Append(INTERNAL_KEY_PART);
            return sb.ToString();
        }

        /// <summary>
        /// A null relationship gives an empty string, which callers treat as no hyperlink;
        /// otherwise the suffix follows the relationship's IsExternal flag.
        /// </summary>
        private string MakeHyperlinkKey(HyperlinkRelationship relationship)
        {
            StringBuilder sb = new StringBuilder();
            if (relationship != null)
            {
                string s = GetHyperlinkUri(relationship);
                s = XlsXUtil.SanitizeHyperlinkRef(s);
                sb.Append(s);
                if (relationship.IsExternal)
                {
                    sb.Append(EXTERNAL_KEY_PART);
                }
                else
                {
                    sb.Append(INTERNAL_KEY_PART);
                }

            }
            return sb.ToString();
        }

        /// <summary>
        /// Absolute URIs use AbsoluteUri, the escaped canonical form from System.Uri, while
        /// relative ones keep the text as written; a missing Uri yields an empty string.
        /// </summary>
        private string GetHyperlinkUri(HyperlinkRelationship hyperlinkRelationship)
        {
            StringBuilder sb = new StringBuilder();

            if (hyperlinkRelationship.Uri == null)
            {
                return string.Empty;
            }

            if (hyperlinkRelationship.Uri.IsAbsoluteUri)
            {
                sb.Append(hyperlinkRelationship.Uri.AbsoluteUri);
            }
            else
            {
                sb.Append(hyperlinkRelationship.Uri.OriginalString);
            }
            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// Null until Convert or a ConvertAndWrite overload has run on a valid converter.
        /// </summary>
        public WorkbookResources WorkbookResources
        {
            get
            {
                return m_resources;
            }
        }
    }
}
