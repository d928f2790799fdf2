/*
 * Exports a parsed document into an OpenXML package, leaving the package type, page elements and
 * per-object output to subclasses while holding the shared logic here. Export creates the package
 * and stores the resource map. For each page it parses the page XML into an object tree, asks the
 * subclass for a page element, and hands the tree this context so the tree can write itself.
 * Charts take a longer path: compressed chart XML from a resource is cleaned and fed to a new
 * chart part, and its cached series are copied into a workbook built from an embedded template,
 * which is attached to that chart part. Drawing helpers turn object attributes into positions,
 * sizes, colours, custom path geometry and DrawingML text runs, while the chart number, chart
 * table range and last seen text positions carry over from call to call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Drawing;

using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using X = DocumentFormat.OpenXml.Spreadsheet;
using CPr = DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Presentation;

using ZipLib=ICSharpCode.SharpZipLib;

namespace RallaRen.DocumentAssembly.Engine
{
    /// <summary>
    /// Chart, font and hyperlink lookups read m_Resources, and HandleLineBreak reads m_PageObject.
    /// Both must be set before those members run, as Export does.
    /// </summary>
    internal abstract class DocumentExportContext
    {
        /// <summary>
        /// Used by PixelsToPoints: 96 pixels make one inch, which is 72 points, so 96 px becomes 72
        /// pt and 48 px becomes 36 pt.
        /// </summary>
        private const int PIXEL_PER_INCH = 96;
        private const int POINTS_PER_INCH = 72;
        private const int DEGREES_PER_FD_UNIT = 65536;
        /// <summary>
        /// Written as the end-of-paragraph font size in AddText; DrawingML sizes are in hundredths
        /// of a point, so 1000 is 10 pt.
        /// </summary>
        protected const int DEFAULT_PPTX_FONT_SIZE = 1000;

        /// <summary>
        /// AddChart increments this before the chart data is read, so every drawing with a chart
        /// child takes a new number even when its data turns out missing. AddChartPartData uses it
        /// for the table id, the table names and the embedded workbook part id "sheetN". Export
        /// does not reset it.
        /// </summary>
        protected int m_ChartId = 0;
        /// <summary>
        /// Static, so a single value is shared by every context; Export sets it back to -1 at the
        /// start of each run.
        /// </summary>
        public static int m_LastIndexTextObject = -1;

        /// <summary>
        /// Chart table range state, filled by AddCell while one chart's cells are written. The
        /// first cell written becomes the left-up reference, and each written cell overwrites the
        /// right-down reference. m_ChartTableReference stays ":" until AddCell puts the table's
        /// first cell in front of the colon. AddChartPartData resets all three per chart and
        /// appends the last cell at the end, giving for example "A1:B4".
        /// </summary>
        protected string m_LeftUp_ChartTableReference = "";
        protected string m_RightDown_ChartTableReference = "";
        protected string m_ChartTableReference = ":";

        /// <summary>
        /// Tree of the page being written; Export replaces it for each page, and HandleLineBreak
        /// reads its "file-type" attribute.
        /// </summary>
        internal Objects.PageObject m_PageObject;

        /// <summary>
        /// Resource map given to Export; chart "src" keys, font keys and hyperlink "href" keys are
        /// all looked up in it.
        /// </summary>
        protected ResourceMap m_Resources;
        /// <summary>
        /// Number of DrawingML angle units per degree, used by AngleToOOFormat: 90 degrees becomes
        /// 5,400,000.
        /// </summary>
        protected static readonly int DEGREE = 60000;

        /// <summary>
        /// Line break state kept between HandleLineBreak calls: the text of the previous run and
        /// two y positions, where -1 means no text has been seen yet.
        /// </summary>
        private string m_LastTextString;
        private double m_LastTextY = -1;
        private double m_LastTextY2 = -1;

        protected bool m_GroupShape = false;

        /// <summary>
        /// Called from WritePropertiesDrawingML just before a click hyperlink with the same id is
        /// appended to a run, so the relationship must be registered under exactly relId.
        /// </summary>
        internal abstract void AddHyperlinkRel(string hyperlinkUrl, string relId);

        internal abstract void AddThumbnailImageInPage(string id, MemoryStream imageStream, double actualWidth, double actualHeight);

        internal abstract void AddEmbeddedObjectInPage(string embeddingId, string iconId, byte[] embeddingBytes);

        /// <summary>
        /// First call made by Export; the returned package is disposed when Export ends, after
        /// EndDocument.
        /// </summary>
        internal abstract OpenXmlPackage CreateDocument(Stream ooxmlStm, Document fixedDoc);
        internal abstract OpenXmlElement GetRootElement();

        internal abstract void EndDocument();
        /// <summary>
        /// Called after each page is written, with the snippet info passed to Export and the
        /// zero-based page index.
        /// </summary>
        internal abstract void EndPage(Dictionary<int, SnippetInfo> pages, int currentPageIndex);

        /// <summary>
        /// Called once per page. A non-null result becomes the parent for that page's content,
        /// while null keeps the previous parent, which at first is the root element.
        /// </summary>
        internal abstract OpenXmlElement AddPage();

        internal abstract void WriteResources();

        internal abstract OpenXmlElement Write(Objects.ImageObject img, OpenXmlElement parent);
        internal abstract OpenXmlElement Write(Objects.TableObject table, OpenXmlElement parent);
        internal abstract OpenXmlElement Write(Objects.TableRowObject table, OpenXmlElement parent);
        internal abstract OpenXmlElement Write(Objects.TableCellObject table, OpenXmlElement parent);
        internal abstract OpenXmlElement Write(Objects.TableGridObject table, OpenXmlElement parent);
        internal abstract OpenXmlElement Write(Objects.TableGridColObject table, OpenXmlElement parent);

        internal abstract OpenXmlElement Write(Objects.ParagraphObject para, OpenXmlElement parent);
        internal abstract OpenXmlElement Write(Objects.TextObject para, OpenXmlElement parent);

        internal abstract OpenXmlElement Write(Objects.ContainerObject container, OpenXmlElement parent);

        internal abstract OpenXmlElement Write(Objects.DrawingObject container, OpenXmlElement parent, DrawingData dd);

        /// <summary>
        /// Emits a line break in the given paragraph; used for lineBreak annotations and by
        /// HandleLineBreak when a text run moves to another line.
        /// </summary>
        internal abstract OpenXmlElement WriteBreak(OpenXmlElement parentParagraph);

        /// <summary>
        /// Called by HandleLineBreak when a text run is taken to start a new paragraph.
        /// </summary>
        internal abstract void CloseParagraph(Objects.TextObject textObj, OpenXmlElement parentParagraph);

        /// <summary>
        /// Places a chart whose part data already exists; AddChart calls it only after
        /// AddChartPartData succeeded.
        /// </summary>
        internal abstract void AddChartInCurrentPage(Objects.DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd);
        
        /// <summary>
        /// Optional hooks for the end of table parts and for page background, error and snippet
        /// text; they do nothing unless a subclass overrides them.
        /// </summary>
        internal virtual void EndTableCell(OpenXmlElement tc) {
        }

        internal virtual void EndTable(OpenXmlElement parent) {
        }

        internal virtual void EndTableRow(OpenXmlElement parent) {
        }

        internal virtual void AddBackground(Objects.PageObject page)
        {
        }

        internal virtual void AddMissingSnippetErrorMessage(string msg)
        {
        }

        internal virtual void AddSnippetInfo(string infoString)
        {
        }

        /// <summary>
        /// Creates the chart part that AddChartPartData fills with chart XML and then attaches the
        /// embedded workbook to; called once per chart whose XML parsed.
        /// </summary>
        internal abstract ChartPart AddChartPart();

        /// <summary>
        /// Acts only on drawings holding a ChartObject child; other drawings produce no output.
        /// When the chart data can't be built, a chart placeholder is written instead.
        /// </summary>
        internal void AddChart(Objects.DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {                              
            if (drawingObj.Children.FirstOrDefault(p => p is Objects.ChartObject) != null)
            {
                m_ChartId++;
                if (AddChartPartData(drawingObj))
                {
                    AddChartInCurrentPage(drawingObj, parent, dd);
                }
                else
                {
                    AddMissingElementPlaceholder(drawingObj, parent, dd, MissingElementType.Chart);
                }
            }
            
        }

        internal abstract void AddMissingElementPlaceholder(Objects.DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd, MissingElementType meType);

        /// <summary>
        /// Builds the chart part for a drawing from its "src" attribute. It returns false and
        /// writes nothing when there is no src, the key is not in the resource map, or the inflated
        /// XML won't parse. An invalid base64 string or corrupt compressed data is not caught here
        /// and throws to the caller. On success the part holds the chart XML plus an embedded
        /// workbook whose cells carry the chart's cached series data.
        /// </summary>
        internal bool AddChartPartData(Objects.DrawingObject drawingObj)
        {
            byte[] chartBytes = null;

            if (drawingObj.Attributes.ContainsKey("src"))
            {
                string srcKey = drawingObj.Attributes["src"];
                // An inline source is the six-character prefix "data:," followed by base64, so
                // "data:,eJx..." is decoded from "eJx...".
                if (srcKey.StartsWith("data:,"))
                {
                    chartBytes = Convert.FromBase64String(srcKey.Remove(0,6));
                }
                else
                {
                    if (!m_Resources.ContainsKey(srcKey))
                    {
                        return false;
                    }
                    chartBytes = m_Resources[drawingObj.Attributes["src"]].Bytes;
                }
            }

            if (chartBytes == null)
            {
                return false;
            }

            // The declaration is ASCII, so its character count equals the UTF-8 byte count used as
            // the write length below.
            string strDefaultDec = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";

            // The stream wraps a copy of the bytes rather than the array held by the resource map.
            MemoryStream inChartData = new MemoryStream((byte[]) chartBytes.Clone());
            MemoryStream readyChartData = new MemoryStream();
            readyChartData.Write(Encoding.UTF8.GetBytes(strDefaultDec), 0, strDefaultDec.Length);

            // The chart bytes are deflate data; the inflated text is read as one string and
            // written after the declaration.
            using (var infStream = new ZipLib.Zip.Compression.Streams.InflaterInputStream(inChartData))
            {
                string inflatedChartString = new StreamReader(infStream).ReadToEnd();
                byte[] inflatedChartBytes = Encoding.UTF8.GetBytes(inflatedChartString);
                readyChartData.Write(inflatedChartBytes, 0, inflatedChartBytes.Length);
            }

            XmlDocument xmlDoc = new XmlDocument();           

            try
            {
                // Writing left the stream at its end, so it must be rewound before the XML
                // document can read it.
                readyChartData.Seek(0, SeekOrigin.Begin);
                xmlDoc.Load(readyChartData);
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not parse chart bytes: " + ex.Message);
                return false;
            }

            const string cssChart = "http://schemas.openxmlformats.org/drawingml/2006/chart";
            const string cssMain = "http://schemas.openxmlformats.org/drawingml/2006/main";
            const string cssRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("c", cssChart);
            nsmgr.AddNamespace("r", cssRelationships);
            nsmgr.AddNamespace("a", cssMain);

            // The chart root; when it is absent, neither removal below happens.
            XmlElement chartSpaceNode = xmlDoc.SelectSingleNode("c:chartSpace", nsmgr) as XmlElement;
            // Remove from the chart data XMl the nodes 'chartSpace/externalData' and 'chartSpace/userShapes'.
            XmlElement externalData = xmlDoc.SelectSingleNode("c:chartSpace/c:externalData", nsmgr) as XmlElement;
            if (externalData != null && chartSpaceNode != null)
            {
                chartSpaceNode.RemoveChild(externalData);
            }
            XmlElement userShapes = xmlDoc.SelectSingleNode("c:chartSpace/c:userShapes", nsmgr) as XmlElement;
            if (userShapes != null && chartSpaceNode != null)
            {
                chartSpaceNode.RemoveChild(userShapes);
            }

            // Saved into a fresh stream and rewound so FeedData reads the whole cleaned XML.
            MemoryStream chartXmlStm = new MemoryStream();
            xmlDoc.Save(chartXmlStm);
            chartXmlStm.Seek(0, SeekOrigin.Begin);

            ChartPart chartPart = AddChartPart();
            chartPart.FeedData(chartXmlStm);

            // The template workbook is an embedded resource. It is copied into a MemoryStream so
            // the package can be opened for editing and later fed to the chart part.
            Stream excelTemplate = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RallaRen.DocumentAssembly.Engine.Resources.template.xlsx");
            Stream excelStream = new MemoryStream();
            CopyStream(excelStream, excelTemplate);

            excelTemplate.Close();

            SpreadsheetDocument excelDoc = SpreadsheetDocument.Open(excelStream, true);

            WorkbookPart workbookPart = excelDoc.WorkbookPart;
            // Series data goes into the last worksheet part of the template.
            WorksheetPart worksheetPart = workbookPart.WorksheetParts.ToArray().Last();
            X.SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<X.SheetData>();

            // Reset per chart so the table range only spans this chart's cells.
            m_LeftUp_ChartTableReference = "";
            m_RightDown_ChartTableReference = "";
            m_ChartTableReference = ":";

            // Matches series under any chart type element of the plot area, so all chart groups in
            // one plot area are handled alike.
            const string cssSeries = "c:chartSpace/c:chart/c:plotArea/c:*/c:ser";

            foreach (XmlElement seriesNode in xmlDoc.SelectNodes(cssSeries, nsmgr))
            {
                if (seriesNode.LocalName != "ser")
                {
                    continue;
                }

                // The series name comes from tx/strRef: its formula names the target cell and its
                // cached value gives the text.
                string headerFormula = string.Empty;
                string headerValue = string.Empty;

                XmlElement headerNode = seriesNode.SelectSingleNode("c:tx", nsmgr) as XmlElement;
                if (headerNode != null)
                {
                    const string cssHeaderFormula = "c:strRef/c:f/text()";
                    const string cssHeaderValue = "c:strRef/c:strCache/c:pt/c:v/text()";

                    XmlText headerFormulaNode = headerNode.SelectSingleNode(cssHeaderFormula, nsmgr) as XmlText;
                    if (headerFormulaNode != null)
                    {
                        headerFormula = headerFormulaNode.Value;
                    }

                    XmlText headerValueNode = headerNode.SelectSingleNode(cssHeaderValue, nsmgr) as XmlText;
                    if (headerValueNode != null)
                    {
                        headerValue = headerValueNode.Value;
                    }
                }

                string catFormula = string.Empty;
                string[] catValues = new string[] { };

                // Category values are taken from the first container found in this order: numRef
                // cache, strRef cache, numLit, strList. The formula comes from numRef, else
                // strRef. A literal has no formula, so its values are read but DecodeFormulaRange
                // later writes nothing for them.
                XmlElement categoryNode = seriesNode.SelectSingleNode("c:cat", nsmgr) as XmlElement;
                if (categoryNode != null)
                {
                    XmlElement catValuesNode = categoryNode.SelectSingleNode("c:numRef/c:numCache", nsmgr) as XmlElement;
                    if (catValuesNode == null)
                    {
                        catValuesNode = categoryNode.SelectSingleNode("c:strRef/c:strCache", nsmgr) as XmlElement;
                    }
                    if (catValuesNode == null)
                    {
                        catValuesNode = categoryNode.SelectSingleNode("c:numLit", nsmgr) as XmlElement;
                    }
                    if (catValuesNode == null)
                    {
                        catValuesNode = categoryNode.SelectSingleNode("c:strList", nsmgr) as XmlElement;
                    }

                    XmlText catFormulaNode = categoryNode.SelectSingleNode("c:numRef/c:f/text()", nsmgr) as XmlText;
                    if (catFormulaNode == null)
                    {
                        catFormulaNode = categoryNode.SelectSingleNode("c:strRef/c:f/text()", nsmgr) as XmlText;
                    }
                    if (catFormulaNode != null)
                    {
                        catFormula = catFormulaNode.Value;
                    }

                    if (catValuesNode != null)
                    {
                        // A pt without a value becomes an empty string.
                        catValues = ReadCachedPoints(catValuesNode, nsmgr, string.Empty);
                    }
                }


                string valueFormula = string.Empty;
                string[] valuesA = new string[] { };

                // Values come from the numRef cache, else from numLit; only numRef has a formula,
                // so literal values are not written to cells.
                XmlElement valueNode = seriesNode.SelectSingleNode("c:val", nsmgr) as XmlElement;
                if (valueNode != null)
                {
                    XmlElement numCacheValuesNode = valueNode.SelectSingleNode("c:numRef/c:numCache", nsmgr) as XmlElement;
                    if (numCacheValuesNode == null)
                    {
                        numCacheValuesNode = valueNode.SelectSingleNode("c:numLit", nsmgr) as XmlElement;
                    }

                    XmlText valueFormulaNode = valueNode.SelectSingleNode("c:numRef/c:f/text()", nsmgr) as XmlText;
                
                    if (valueFormulaNode != null)
                    {
                        valueFormula = valueFormulaNode.Value;
                    }


                    if (numCacheValuesNode != null)
                    {
                        // A pt without a value becomes "0".
                        valuesA = ReadCachedPoints(numCacheValuesNode, nsmgr, "0");
                    }
                }


                // The header goes in the cell its own formula names, and valuesA.Length is passed
                // as the span width for any rows AddCell creates. Categories and values are then
                // spread down the columns their formulas name.
                AddCell(workbookPart, sheetData, headerFormula, headerValue, X.CellValues.SharedString, valuesA.Length);
                DecodeFormulaRange(workbookPart, sheetData, catFormula, catValues, X.CellValues.SharedString);
                DecodeFormulaRange(workbookPart, sheetData, valueFormula, valuesA, X.CellValues.Number);
            }

            // Closes the range with the last cell written for the whole chart. Example: header
            // Sheet1!$B$1, categories Sheet1!$A$2:$A$4 and values Sheet1!$B$2:$B$4 give "A1:B4",
            // since the header also puts a "Column1" cell in A1.
            m_ChartTableReference += m_RightDown_ChartTableReference;

            // The template must hold a table definition part with relationship id "chartTable1".
            // It is linked from the worksheet and given a fresh table whose id and names come from
            // m_ChartId, so chart 3 gives "Table3".
            TableDefinitionPart tableDefinitionPart = (TableDefinitionPart)worksheetPart.GetPartById("chartTable1");
            X.TableParts tableParts = new X.TableParts() { Count = (UInt32Value)1U };
            X.TablePart tablePart = new X.TablePart();
            tablePart.Id = worksheetPart.GetIdOfPart(tableDefinitionPart);
            tableParts.Append(tablePart);
            worksheetPart.Worksheet.Append(tableParts);

            tableDefinitionPart.Table = new X.Table();
            tableDefinitionPart.Table.Id = (uint)m_ChartId;
            tableDefinitionPart.Table.Name = "Table" + m_ChartId.ToString();
            tableDefinitionPart.Table.DisplayName = "Table" + m_ChartId.ToString();
            tableDefinitionPart.Table.Reference = m_ChartTableReference;
            tableDefinitionPart.Table.TotalsRowShown = false;

            X.TableStyleInfo tableStyleInfo = new X.TableStyleInfo();
            tableStyleInfo.ShowFirstColumn = false;
            tableStyleInfo.ShowLastColumn = false;
            tableStyleInfo.ShowRowStripes = true;
            tableStyleInfo.ShowColumnStripes = true;
            tableDefinitionPart.Table.Append(tableStyleInfo);
            tableDefinitionPart.Table.Save();

            // Every worksheet and the workbook are saved and the package is disposed before its
            // stream is read, so the edits reach the bytes fed to the chart part.
            foreach (WorksheetPart sheetPart in excelDoc.WorkbookPart.WorksheetParts)
            {
                sheetPart.Worksheet.Save();
            }
            excelDoc.WorkbookPart.Workbook.Save();
            excelDoc.Dispose();

            // The workbook is attached to the chart part as an embedded package under the id
            // "sheet" plus the chart number. The stream is rewound first so the whole package is
            // copied.
            ExtendedPart embeddedWorkbookPart = chartPart.AddExtendedPart("http://schemas.openxmlformats.org/officeDocument/2006/relationships/package", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".xlsx", "sheet" + m_ChartId.ToString());
            excelStream.Seek(0, SeekOrigin.Begin);
            embeddedWorkbookPart.FeedData(excelStream);

            return true;
        }

        /// <summary>
        /// Writes one value per row for a column range formula. The formula is split on '$' and
        /// ':'; for "Sheet1!$A$2:$A$4" the parts are "Sheet1!", "A", "2", "", "A", "4", giving
        /// column A and rows 2 to 4. Rows past the end of values get "0", and surplus values are
        /// dropped. A single-cell formula such as "Sheet1!$A$2" has only three parts, so only row 2
        /// is written.
        /// </summary>
        private void DecodeFormulaRange(WorkbookPart workbookPart, X.SheetData sheetData, string formula, string[] values, X.CellValues dataType)
        {            
            // A series without a formula writes nothing, since the formula names the target
            // cells.
            if (string.IsNullOrEmpty(formula))
            {
                return;
            }

            string[] parts = formula.Split('$', ':');            
            string cellReferenceOriginal;            
            string firstLetter = parts[1];

            List<string> formulaLastValues = new List<string>();
            SeparateValues(formula, formulaLastValues);
            formulaLastValues.RemoveAll(IsEmpty);

            int firstNumber;            
            // When the third part is not a row number, as in "(Sheet1!$A$2,Sheet1!$A$4)" where it
            // is "2,Sheet1!", the start row and prefix come from the comma, '$' and '!' split
            // instead. Its non-empty pieces begin "(Sheet1", "A", "2".
            if (!int.TryParse(parts[2], out firstNumber))
            {
                SeparateValues(formula, formulaLastValues);
                formulaLastValues.RemoveAll(IsEmpty);
                firstNumber = int.Parse(formulaLastValues[2]);
                cellReferenceOriginal = formulaLastValues[0];
            }
            else
            {
                cellReferenceOriginal = parts[0];                
            }

            int lastNumber = firstNumber;
            
            // A range carries its end row in the sixth part; TryParse writes it into lastNumber.
            if (parts.Length >= 6 && !int.TryParse(parts[5], out lastNumber))
            {
                firstNumber = int.Parse(formulaLastValues[2]);
            }
            
            int b;            
            // Each reference is rebuilt as prefix + "$" + column + "$" + row, the shape AddCell
            // needs to find the column between the first and last '$'.
            for (b = firstNumber; b <= lastNumber; b++)
            {
                if (b - firstNumber < values.Length)
                {
                    AddCell(workbookPart, sheetData, cellReferenceOriginal + "$" + firstLetter + "$" + b, values[b - firstNumber], dataType, values.Length);
                }
                else
                {
                    AddCell(workbookPart, sheetData, cellReferenceOriginal + "$" + firstLetter + "$" + b, "0", dataType, values.Length);
                }
            }
        }

        /// <summary>
        /// Reads the points of a chart data cache or literal. ptCount sets the array size, or the
        /// number of pt elements when ptCount is absent. Each pt goes to the slot of its idx (its
        /// position when idx is missing); points with an index at or beyond that size are dropped.
        /// Slots with no matching pt element stay null, and a pt without a value gets noValue.
        /// </summary>
        private static string[] ReadCachedPoints(XmlElement cacheNode, XmlNamespaceManager nsmgr, string noValue)
        {
            int count = 0;
            XmlElement ptCountNode = cacheNode.SelectSingleNode("c:ptCount", nsmgr) as XmlElement;
            if (ptCountNode != null)
            {
                // With a ptCount whose val isn't a number, count stays 0, so the array is empty
                // and every point is dropped.
                int.TryParse(ptCountNode.Attributes["val"].Value, out count);
            }
            else
            {
                count = cacheNode.SelectNodes("c:pt", nsmgr).Count;
            }
            string[] values = new string[count];

            XmlNodeList pts = cacheNode.SelectNodes("c:pt", nsmgr);
            for (int i = 0; i < pts.Count; i++)
            {
                XmlText ptValue = pts[i].SelectSingleNode("c:v/text()", nsmgr) as XmlText;
                int ptIndex;
                // A pt whose idx is missing or not a number goes to its own position: with ptCount
                // 3, points at idx 0 and 2 give [v0, null, v2], and a third pt with no idx would
                // fill slot 2.
                if (!int.TryParse(((XmlElement)pts[i]).GetAttribute("idx"), out ptIndex))
                {
                    ptIndex = i;
                }
                if (ptIndex >= 0 && ptIndex < values.Length)
                {
                    values[ptIndex] = ptValue == null ? noValue : ptValue.Value;
                }
            }
            return values;
        }

        /// <summary>
        /// Predicate for RemoveAll, dropping null or empty pieces left by the splits.
        /// </summary>
        private static bool IsEmpty(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return true;
            }
            else
            {
                return false;
            }          
        }

        /// <summary>
        /// Appends pieces to valList without clearing it, splitting first on ',' and then each
        /// piece on '$' and '!'. "Sheet1!$A$2:$A$4" adds "Sheet1", "", "A", "2:", "A", "4".
        /// </summary>
        private static void SeparateValues(string formula, List<string> valList)
        {
            string[] segmented = formula.Split(',');
            foreach (string segs in segmented)
            {
                string[] nonMixed = segs.Split('$', '!');
                foreach (string namePart in nonMixed)
                {
                    valList.Add(namePart);
                }
            }            
        }

        /// <summary>
        /// Writes one cell at the column and row found after the first and last '$' of formula, so
        /// "Sheet1!$B$3" gives column "B" and row 3, and records that cell in the chart table
        /// range. An empty formula writes nothing. When the reference is already in the sheet the
        /// call stops, so the first value written to a cell wins.
        /// </summary>
        private void AddCell(WorkbookPart workbookPart, X.SheetData sheetData, string formula, string value, X.CellValues dataType, int rowSpanColumns)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return;
            }
            string cellNumber = formula.Substring(formula.LastIndexOf("$") + 1);
            string cellColumn = formula.Substring(formula.IndexOf("$") + 1, formula.LastIndexOf("$") - formula.IndexOf("$") - 1);            
            if (m_LeftUp_ChartTableReference == "") { m_LeftUp_ChartTableReference = cellColumn + cellNumber; }
            m_RightDown_ChartTableReference = cellColumn + cellNumber;            
            int elementsNum;
            X.Cell cell;

            // On a chart's first cell the table start is set one column to the left, where a
            // "Column1" label cell is added through a recursive call. That call finds the start
            // already set and does not recurse again. Only the last letter is moved back, so for
            // "B" the label lands in "A".
            if (m_ChartTableReference.StartsWith(":")) 
            {
                char charToWrk = cellColumn[cellColumn.Length - 1]; charToWrk--;
                if (charToWrk < 'A')
                {
                    // There is no column to the left, so the table starts at this cell.
                    m_ChartTableReference = cellColumn + cellNumber + m_ChartTableReference;
                }
                else
                {
                    m_ChartTableReference = charToWrk.ToString() + cellNumber + m_ChartTableReference;

                    AddCell(workbookPart, sheetData, "Sheet1!$" + charToWrk.ToString() + "$" + cellNumber.ToString(), "Column1", X.CellValues.SharedString, rowSpanColumns);
                }
            }
            
            // If the cell is already on the spreadsheet, stop and do not add it again.
            foreach (X.Row r in sheetData.ChildElements.Where(p => p is X.Row))
            {
                foreach (X.Cell celdaDel in r.ChildElements.Where(p => p is X.Cell))
                {
                    if ((string)celdaDel.CellReference == cellColumn + cellNumber) { return; }
                }
            }

            // Rows are appended until their count reaches the target row, numbered on from the
            // current count, each with spans "1:" plus rowSpanColumns. Rows are then picked by
            // position, so the sheet's rows must run 1 to n without gaps for row k to sit at
            // position k-1.
            elementsNum = sheetData.ChildElements.Where(p => p is X.Row).Count();
            for (int numRowDif = 1; numRowDif <= (Int32.Parse(cellNumber) - elementsNum); numRowDif++)
            {
                sheetData.Append(new X.Row() { RowIndex = (uint)(elementsNum + numRowDif), Spans = new ListValue<StringValue> { InnerText = "1:" + rowSpanColumns.ToString() } });
            }
            
            X.Row rowWrk = (X.Row)sheetData.ChildElements.Where(p => p is X.Row).ElementAt(Int32.Parse(cellNumber) - 1);

            cell = new X.Cell();
            rowWrk.Append(cell);

            cell.CellReference = cellColumn + cellNumber;
            cell.DataType = dataType;
            if (dataType == X.CellValues.Number)
            {
                cell.CellValue = new X.CellValue(value);
            }
            else if (dataType == X.CellValues.InlineString)
            {
                X.InlineString inline = new X.InlineString(new X.Text(value));
                cell.Append(inline);
            }
            else if (dataType == X.CellValues.SharedString)
            {
                // Shared strings are found by a linear scan over the first shared string table
                // part, reading each item's first child as its text, so every item must start with
                // a text element. A new value is appended and takes the old item count as its
                // index: with three items, a new string gets index 3.
                X.SharedStringTable sst = workbookPart.GetPartsOfType<SharedStringTablePart>().First().SharedStringTable;
                int posToSearch = -1;

                for (int i = 0; i < sst.ChildElements.Count; i++)
                {
                    // When the same text appears more than once, the index of the last match is
                    // used.
                    if (((X.Text)sst.ChildElements[i].ChildElements[0]).Text == value)
                    {
                        posToSearch = i;
                    }
                }

                if (posToSearch == -1)
                {
                    posToSearch = sst.ChildElements.Count;

                    sst.Append(new X.SharedStringItem(new X.Text(value)));
                    sst.Save();
                }

                cell.CellValue = new X.CellValue(posToSearch.ToString());
            }
        }

        /// <summary>
        /// Returns x, y, width, height and z-index in that order. Position comes from the nearest
        /// object that has both x and y, starting with the drawing itself and walking up through
        /// parents. Because that object always has both, the drawing's own x and y are used only
        /// when no such object exists. A missing z-index on it falls back to the drawing's own
        /// value and then to 0.
        /// </summary>
        private double[] GetDrawingDataImpl(Objects.DrawingObject drawingObj)
        {

            Objects.BaseObject drawingChild = drawingObj;
            while (drawingChild != null && (!drawingChild.Attributes.ContainsKey("x") || !drawingChild.Attributes.ContainsKey("y")))
            {
                drawingChild = drawingChild.Parent;
            }

            double xValue;
            double yValue;
            double zIndex;

            if (drawingChild == null)
            {
                xValue = drawingObj.Attributes.ContainsKey("x") ? Double.Parse(drawingObj.Attributes["x"]) : 0;
                yValue = drawingObj.Attributes.ContainsKey("y") ? Double.Parse(drawingObj.Attributes["y"]) : 0;
                zIndex = drawingObj.Attributes.ContainsKey("z-index") ? Double.Parse(drawingObj.Attributes["z-index"]) : 0;
            }
            else
            {
                if (!drawingChild.Attributes.ContainsKey("x") && drawingObj.Attributes.ContainsKey("x"))
                {
                    xValue = Double.Parse(drawingObj.Attributes["x"]);
                }
                else
                {
                    xValue = drawingChild.Attributes.ContainsKey("x") ? Double.Parse(drawingChild.Attributes["x"]) : 0;
                }
                if (!drawingChild.Attributes.ContainsKey("y") && drawingObj.Attributes.ContainsKey("y"))
                {
                    yValue = Double.Parse(drawingObj.Attributes["y"]);
                }
                else
                {
                    yValue = drawingChild.Attributes.ContainsKey("y") ? Double.Parse(drawingChild.Attributes["y"]) : 0; 
                }
                if (!drawingChild.Attributes.ContainsKey("z-index") && drawingObj.Attributes.ContainsKey("z-index"))
                {
                    zIndex = Double.Parse(drawingObj.Attributes["z-index"]);
                }
                else
                {
                    zIndex = drawingChild.Attributes.ContainsKey("z-index") ? Double.Parse(drawingChild.Attributes["z-index"]) : 0;
                }
            }

            // Width and height come from the drawing. Only when both are 0 or absent and the
            // drawing has children are they taken from its first child instead.
            double drwWidth = drawingObj.Attributes.ContainsKey("width") ? Double.Parse(drawingObj.Attributes["width"]) : 0;
            double drwHeight = drawingObj.Attributes.ContainsKey("height") ? Double.Parse(drawingObj.Attributes["height"]) : 0;


            if (drwWidth == 0 && drwHeight == 0 && drawingObj.Children.Count != 0)
            {
                Objects.BaseObject child = drawingObj.Children[0];
                drwWidth = child.Attributes.ContainsKey("width") ? Double.Parse(child.Attributes["width"]) : 0;
                drwHeight = child.Attributes.ContainsKey("height") ? Double.Parse(child.Attributes["height"]) : 0;
            }

            return new double[] { xValue, yValue, drwWidth, drwHeight, zIndex };
        }

        /// <summary>
        /// Width and height are raised to at least 1, and z-index is truncated to an int (2.7
        /// becomes 2). Inline drawings get the subclass inline adjustments; the others get page
        /// alignment from h-align and v-align.
        /// </summary>
        internal DrawingData GetDrawingData(Objects.DrawingObject drawingObj)
        {
            string fillColorString;
            string strokeColorString;
            double? strokeWeight;
            double rot;
            double[] drwDimensions = GetDrawingDataImpl(drawingObj, out rot, out fillColorString, out strokeColorString, out strokeWeight);
            double xValue = drwDimensions[0];
            double yValue = drwDimensions[1];
            double drwWidth = Math.Max(1, drwDimensions[2]);
            double drwHeight = Math.Max(1, drwDimensions[3]);
            int zIndex_s = (int)drwDimensions[4];

            if (IsInlineDrawing(drawingObj))
            {
                AdjustInlineElement(ref xValue, ref yValue);
                AvoidNestedTableOverlap(drawingObj, ref xValue);
            }
            else
            {
                AdjustHorizontalAlignment(drawingObj, ref xValue);
                AdjustVerticalAlignment(drawingObj, ref yValue);
            }

            return new DrawingData(xValue, yValue, zIndex_s, drwWidth, drwHeight, rot, fillColorString, strokeColorString, strokeWeight);
        }

        /// <summary>
        /// Moves x across the page width of the enclosing page object when h-align is "center" or
        /// "right". Any missing or unparseable input, or another alignment value, leaves x
        /// unchanged. Example: x 10, page-width 800, width 200 gives 10 + 400 - 100 = 310 for
        /// center and 10 + 800 - 200 = 610 for right. The drawing's own width attribute is required
        /// here, not the child fallback of GetDrawingDataImpl.
        /// </summary>
        private void AdjustHorizontalAlignment(Objects.DrawingObject drawingObj, ref double x)
        {
            if (!drawingObj.Attributes.ContainsKey("h-align"))
                return;

            if (!drawingObj.Attributes.ContainsKey("width"))
                return;

            Objects.PageObject pageObj = drawingObj.GetAncestor<Objects.PageObject>();
            if (pageObj == null)
                return;

            if (!pageObj.Attributes.ContainsKey("page-width"))
                return;

            double drawWidth;
            if (!Double.TryParse(drawingObj.Attributes["width"],out drawWidth))
                return;

            double pageWidth;
            if (!Double.TryParse(pageObj.Attributes["page-width"],out pageWidth))
                return;

            switch (drawingObj.Attributes["h-align"])
            {
                case "center":
                    x += pageWidth / 2.0;
                    x -= drawWidth / 2.0;
                    break;
                case "right":
                    x += pageWidth;
                    x -= drawWidth;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same rule vertically with "center" and "bottom": y 0, page-height 1000 and height 100
        /// give 450 for center and 900 for bottom.
        /// </summary>
        private void AdjustVerticalAlignment(Objects.DrawingObject drawingObj, ref double y)
        {
            if (!drawingObj.Attributes.ContainsKey("v-align"))
                return;

            if (!drawingObj.Attributes.ContainsKey("height"))
                return;

            Objects.PageObject pageObj = drawingObj.GetAncestor<Objects.PageObject>();
            if (pageObj == null)
                return;

            if (!pageObj.Attributes.ContainsKey("page-height"))
                return;

            double drawHeight;
            if (!Double.TryParse(drawingObj.Attributes["height"], out drawHeight))
                return;

            double pageHeight;
            if (!Double.TryParse(pageObj.Attributes["page-height"], out pageHeight))
                return;

            switch (drawingObj.Attributes["v-align"])
            {
                case "center":
                    y += pageHeight / 2.0;
                    y -= drawHeight / 2.0;
                    break;
                case "bottom":
                    y += pageHeight;
                    y -= drawHeight;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads rotation, fill colour, stroke colour and stroke weight, then delegates position
        /// and size to the overload without out parameters. Rotation is the raw "rot" value, 0 when
        /// absent.
        /// </summary>
        private double[] GetDrawingDataImpl(Objects.DrawingObject drawingObj, out double rot, out string fillColorString, out string strokeColorString, out double? strokeWeight)
        {

            rot = 0;

            fillColorString = null;
            strokeColorString = null;
            strokeWeight = null;

            if (drawingObj.Attributes.ContainsKey("rot"))
            {
                rot = Double.Parse(drawingObj.Attributes["rot"]);
            }

            Objects.ColorObject fillColorObj = null;
            Objects.ColorObject strokeColorObj = null;
            Objects.WeightObject strokeWeightObj = null;
            try
            {
                // Fill and stroke objects are searched only among the children of the drawing's
                // first child. A failure while reading them, such as a fill whose first child is
                // not a colour object, is reported through ErrorHandler, and whatever was set
                // before it is kept.
                if (drawingObj.Children.Count > 0)
                {
                    Objects.BaseObject firstChild = drawingObj.Children[0];
                    List<Objects.BaseObject> fillObj = new List<Objects.BaseObject>();
                    List<Objects.BaseObject> strokeObj = new List<Objects.BaseObject>();
                    foreach (Objects.BaseObject child in firstChild.Children)
                    {
                        if (child is Objects.FillObject)
                        {
                            fillObj.Add(child);
                        }
                        else if (child is Objects.StrokeObject)
                        {
                            strokeObj.Add(child);
                        }
                    }
                    if (fillObj.Count > 0)
                    {
                        if (fillObj[0] is Objects.FillObject)
                        {
                            fillColorObj = (Objects.ColorObject)fillObj[0].Children[0];
                        }
                        else
                        {
                            fillColorObj = (Objects.ColorObject)fillObj[0];
                        }
                    }
                    if (strokeObj.Count > 0)
                    {
                        strokeColorObj = (Objects.ColorObject)strokeObj[0].Children.FirstOrDefault(p => p is Objects.ColorObject);
                        strokeWeightObj = (Objects.WeightObject)strokeObj[0].Children.FirstOrDefault(p => p is Objects.WeightObject);
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorHandler.ReportError(new UnexpectedErrorException("Drawing fill and stroke parsing", exc));
            }

            // A colour is used only when its hex string has exactly six characters and its "a"
            // attribute, if present, is not "0"; "FF0000" with a="0" yields null.
            fillColorString = fillColorObj != null && fillColorObj.hexRGBcolor.Length == 6 && (!fillColorObj.Attributes.ContainsKey("a") || fillColorObj.Attributes["a"]!="0") ? fillColorObj.hexRGBcolor : null;
            strokeColorString = strokeColorObj != null && strokeColorObj.hexRGBcolor.Length == 6 && (!strokeColorObj.Attributes.ContainsKey("a") || strokeColorObj.Attributes["a"]!="0") ?  strokeColorObj.hexRGBcolor : null;
            // The weight is parsed outside the try block, so a missing or malformed "val" throws
            // to the caller instead of being reported.
            if (strokeWeightObj != null)
            {
                strokeWeight = Double.Parse(strokeWeightObj.Attributes["val"]);
            }

            return GetDrawingDataImpl(drawingObj);
        }

        /// <summary>
        /// Chooses a single output path. "vml-id" wins over "dml-id" when both are present, and a
        /// path child comes last; a drawing with none of them writes nothing.
        /// </summary>
        internal void AddShape(Objects.DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
            // Scenario : the shape has both the VML code and the DML code.
            if(drawingObj.Attributes.ContainsKey("vml-id"))
            {
                AddVmlShape(drawingObj, parent, dd);
                return;
            }
            else if(drawingObj.Attributes.ContainsKey("dml-id"))
            {
                AddDmlShape(drawingObj, parent, dd);
                return;
            }
            else if(drawingObj.Children.FirstOrDefault(p => p is Objects.PathObject) != null)
            {
                if (drawingObj.Children.FirstOrDefault(p => p is Objects.PathObject) != null)
                {
                    AddShapeUsingPath(drawingObj, parent, dd);
                }
            }
        }

        internal abstract void AddVmlShape(Objects.DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd);
        
        internal virtual void AddShapeUsingPath(Objects.DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd)
        {
        }

        internal abstract void AddDmlShape(Objects.DrawingObject drawingObj, OpenXmlElement parent, DrawingData dd);

        /// <summary>
        /// Writes every child as it is, with no bullet skipping; AddText uses this for text box
        /// paragraphs.
        /// </summary>
        internal void WriteParagraphChildInTextbox(A.Paragraph paragraph, Objects.ParagraphObject paraChild)
        {
            WriteParagraphChildInTextbox(paragraph, paraChild, false);
        }

        /// <summary>
        /// Appends one run per text child, styled by WritePropertiesDrawingML, and a DrawingML
        /// break per annotation child; other children are ignored. With skipBulletChar, a child
        /// marked list-bullet="true" (any case) is not written. When a text object follows it, a
        /// run of four spaces styled like that next text object takes its place.
        /// </summary>
        internal void WriteParagraphChildInTextbox(A.Paragraph paragraph, Objects.ParagraphObject paraChild, bool skipBulletChar)
        {
            int i = 0;
            while (i < paraChild.Children.Count)
            {
                Objects.BaseObject child = paraChild.Children[i];
                if (skipBulletChar && child.Attributes.ContainsKey("list-bullet") && child.Attributes["list-bullet"].Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (paraChild.Children.Count > i + 1  && paraChild.Children[i + 1] != null && paraChild.Children[i + 1] is Objects.TextObject)
                    {
                        A.Run spaceRun = new A.Run();
                        paragraph.Append(spaceRun);

                        A.RunProperties spacePr = new A.RunProperties();
                        spaceRun.Append(spacePr);

                        WritePropertiesDrawingML(paraChild.Children[i + 1] as Objects.TextObject, spacePr);

                        spaceRun.Append(new A.Text("    "));
                    }                   

                }
                else
                {
                    if (child is Objects.TextObject)
                    {
                        A.Run run = new A.Run();
                        paragraph.Append(run);

                        A.RunProperties runPr = new A.RunProperties();
                        run.Append(runPr);

                        WritePropertiesDrawingML(child as Objects.TextObject, runPr);

                        run.Append(new A.Text((child as Objects.TextObject).Text));
                    }

                    if (child is Objects.AnnotationObject)
                    {
                        OpenXmlElement pptbreak = new A.Break();
                        paragraph.Append(pptbreak);
                    }
                    
                }
                i++;
            }
        }

        /// <summary>
        /// Gathers the paragraphs of the first container under the drawing's first paragraph and
        /// writes them as a single DrawingML paragraph. Body properties and the list style are
        /// appended first, ahead of the paragraph.
        /// </summary>
        internal void AddText(Objects.DrawingObject drawingObj, A.TextBody txBody)
        {
            A.BodyProperties bodyPr = new A.BodyProperties();
            txBody.Append(bodyPr);

            txBody.Append(new A.ListStyle());

            string textData = string.Empty;
            Objects.ParagraphObject paraObj = null;
            Objects.ContainerObject tboxObj = null;
            // Any failure while collecting, such as a container child that is not a paragraph, is
            // ignored, keeping the text gathered before it.
            try
            {
                paraObj = (Objects.ParagraphObject)drawingObj.Children.FirstOrDefault(p => p is Objects.ParagraphObject);
                if (paraObj != null)
                {
                    tboxObj = (Objects.ContainerObject)paraObj.Children.FirstOrDefault(p => p is Objects.ContainerObject);
                    if (tboxObj != null)
                    {
                        // Each inner paragraph with a text-align copies it onto the outer
                        // paragraph object, so the last such paragraph sets the alignment of the
                        // whole text. This changes the source tree.
                        foreach (Objects.ParagraphObject innerPara in tboxObj.Children)
                        {
                            if (innerPara.Attributes.ContainsKey("text-align"))
                            {
                                paraObj.Attributes["text-align"] = innerPara.Attributes["text-align"];
                            }
                            foreach (Objects.BaseObject child in innerPara.Children)
                            {
                                if (child is Objects.TextObject)
                                {
                                    textData += (child as Objects.TextObject).Text;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // An empty text body still gets one empty paragraph. Text is only gathered when both
            // paraObj and tboxObj were found, so past this check neither is null.
            if (string.IsNullOrEmpty(textData))
            {
                txBody.Append(new A.Paragraph());
                return;
            }

            A.Paragraph paragraph = new A.Paragraph();
            txBody.Append(paragraph);

            A.ParagraphProperties paraPr = new A.ParagraphProperties();
            // A missing text-align means left; a value other than left, right or center leaves the
            // alignment unset.
            if (paraObj.Attributes.ContainsKey("text-align"))
            {
                string textAlign = paraObj.Attributes["text-align"];
                if (textAlign == "left")
                {
                    paraPr.Alignment = A.TextAlignmentTypeValues.Left;
                }
                else if (textAlign == "right")
                {
                    paraPr.Alignment = A.TextAlignmentTypeValues.Right;
                }
                else if (textAlign == "center")
                {
                    paraPr.Alignment = A.TextAlignmentTypeValues.Center;
                }
            }
            else
            {
                paraPr.Alignment = A.TextAlignmentTypeValues.Left;
            }
            paragraph.Append(paraPr);

            // Adds bullet or numbering settings after the alignment on the same paragraph
            // properties.
            HandleParagraphPropertiesForBullets(paraObj, paraPr);

            // Each paragraph is written one step late so that a "\n" run goes only between
            // paragraphs: P1, P2, P3 become P1, "\n", P2, "\n", P3.
            Objects.ParagraphObject lastPara = null;
            foreach (Objects.BaseObject child in tboxObj.Children)
            {
                Objects.ParagraphObject paraChild = (Objects.ParagraphObject)child;
                if (lastPara != null)
                {
                    WriteParagraphChildInTextbox(paragraph, lastPara);

                    A.Run breakRun = new A.Run();
                    paragraph.Append(breakRun);

                    A.RunProperties breakPr = new A.RunProperties();
                    breakRun.Append(breakPr);

                    breakRun.Append(new A.Text("\n"));
                }
                lastPara = paraChild;
            }
            if (lastPara != null)
            {
                WriteParagraphChildInTextbox(paragraph, lastPara);

                A.EndParagraphRunProperties endPara = new A.EndParagraphRunProperties();
                endPara.FontSize = DEFAULT_PPTX_FONT_SIZE;
                paragraph.Append(endPara);
            }

            // The anchor is parsed from "align" ignoring case, so "top" gives Top and "bottom"
            // gives Bottom; a value that names no member, such as "middle", leaves Center.
            if (tboxObj.Attributes.ContainsKey("align"))
            {
                bodyPr.Anchor = A.TextAnchoringTypeValues.Center;
                A.TextAnchoringTypeValues temp = A.TextAnchoringTypeValues.Center;
                try
                {
                    temp = (A.TextAnchoringTypeValues)Enum.Parse(typeof(A.TextAnchoringTypeValues), tboxObj.Attributes["align"], true);
                }
                catch (Exception)
                {
                }
                bodyPr.Anchor = temp;
            }
        }

        /// <summary>
        /// Builds shape style references. The line uses style 2 in accent1 shaded to 50 percent
        /// (50000 thousandths of a percent). Fill style 1 and effect style 0 use accent1, and the
        /// font uses the minor font in light1.
        /// </summary>
        protected static A.ShapeStyle BuildStyle()
        {
            A.ShapeStyle style = new A.ShapeStyle();

            A.LineReference lineStyle = new A.LineReference() { Index = (UInt32Value)2U };
            style.Append(lineStyle);

            A.SchemeColor phClr = new A.SchemeColor() { Val = A.SchemeColorValues.Accent1 };    
            A.Shade shade = new A.Shade() { Val = 50000 };
            phClr.Append(shade);

            lineStyle.Append(phClr);

            A.FillReference fillRef = new A.FillReference() { Index = (UInt32Value)1U };
            fillRef.Append(new A.SchemeColor() { Val = A.SchemeColorValues.Accent1 });
            style.Append(fillRef);

            A.EffectReference effectRef = new A.EffectReference() { Index = (UInt32Value)0U };
            effectRef.Append(new A.SchemeColor() { Val = A.SchemeColorValues.Accent1 });
            style.Append(effectRef);

            A.FontReference fontRef = new A.FontReference() { Index = A.FontCollectionIndexValues.Minor };
            fontRef.Append(new A.SchemeColor() { Val = A.SchemeColorValues.Light1 });
            style.Append(fontRef);

            return style;
        }

        /// <summary>
        /// Adds custom geometry with one path that holds every subpath of PathObj, converting pixel
        /// coordinates to EMUs. The rect uses the guide names l, t, r and b, so it spans the whole
        /// shape. prevX and prevY track the current point in pixels for degenerate lines, arc start
        /// angles and the fallback after a failed command.
        /// </summary>
        internal void AddCustomGeometryToShape(OpenXmlCompositeElement shapeProperties, Objects.PathObject PathObj)
        {
            // Geometry
            A.CustomGeometry customGeometry = new A.CustomGeometry();
            shapeProperties.Append(customGeometry);

            // Geometry - Guide
            A.Rectangle ClippingRectangle = new A.Rectangle() { Left = new StringValue("l"), Right = new StringValue("r"), Top = new StringValue("t"), Bottom = new StringValue("b") };
            customGeometry.Append(ClippingRectangle);

            // Geometry - PathList
            A.PathList pathList = new A.PathList();
            customGeometry.Append(pathList);
            A.Path path = new A.Path();
            pathList.Append(path);

            double prevX = 0, prevY = 0;
            foreach (Objects.SubPathObject child in PathObj.Children.FindAll(p => p is Objects.SubPathObject))
            {
                List<Objects.BaseObject> children = child.Children;
                for(int i=0; i<children.Count; i++)
                {
                    Objects.BaseObject shapeChild = children.ElementAt(i);
                    try
                    {
                        if(shapeChild is Objects.MoveToObject)
                        {
                            A.MoveTo moveTo = new A.MoveTo();
                            path.Append(moveTo);
                            moveTo.Append(new A.Point() { X = PixelsToEmus(double.Parse(shapeChild.Attributes["x"])).ToString(), Y = PixelsToEmus(double.Parse(shapeChild.Attributes["y"])).ToString() });
                            prevX = double.Parse(shapeChild.Attributes["x"]);
                            prevY = double.Parse(shapeChild.Attributes["y"]);

                            // A subpath holding only a move gets a one-pixel diagonal line so it
                            // has extent; stroke is then turned off for the whole path, not only
                            // this subpath.
                            if(children.Count==1)
                            {
                                A.LineTo l = new A.LineTo();
                                path.Append(l);
                                l.Append(new A.Point() { X = PixelsToEmus(prevX+1).ToString(), Y = PixelsToEmus(prevY+1).ToString() });
                                path.Stroke = false;
                            }
                        }
                        else if (shapeChild is Objects.LineToObject)
                        {
                            double x = double.Parse(shapeChild.Attributes["x2"]);
                            double y = double.Parse(shapeChild.Attributes["y2"]);

                            // A line to the current point is moved one pixel down: a line from
                            // (10,10) to (10,10) becomes a line to (10,11).
                            if (x == prevX && y == prevY)
                            {
                                y = y+1;
                            }
                            A.LineTo l = new A.LineTo();
                            path.Append(l);

                            int x_s = PixelsToEmus(x);
                            int y_s = PixelsToEmus(y);

                            l.Append(new A.Point() { X = x_s.ToString(), Y = y_s.ToString() });

                            prevX = x;
                            prevY = y;
                        }
                        else if (shapeChild is Objects.CurveToObject)
                        {
                            double cp1x = double.Parse(shapeChild.Attributes["cp1-x"]);
                            double cp1y = double.Parse(shapeChild.Attributes["cp1-y"]);
                            double cp2x = double.Parse(shapeChild.Attributes["cp2-x"]);
                            double cp2y = double.Parse(shapeChild.Attributes["cp2-y"]);
                            double cp3x = double.Parse(shapeChild.Attributes["x2"]);
                            double cp3y = double.Parse(shapeChild.Attributes["y2"]);

                            // A cubic curve takes its two control points and then its end point,
                            // and the end point becomes the current point.
                            A.CubicBezierCurveTo curve = new A.CubicBezierCurveTo();
                            path.Append(curve);
                            curve.Append(new A.Point() { X = PixelsToEmus(cp1x).ToString(), Y = PixelsToEmus(cp1y).ToString() });
                            curve.Append(new A.Point() { X = PixelsToEmus(cp2x).ToString(), Y = PixelsToEmus(cp2y).ToString() });
                            curve.Append(new A.Point() { X = PixelsToEmus(cp3x).ToString(), Y = PixelsToEmus(cp3y).ToString() });

                            prevX = cp3x;
                            prevY = cp3y;
                        }
                        else if (shapeChild is Objects.QuadBezToObject)
                        {
                            double endX = double.Parse(shapeChild.Attributes["x2"]);
                            double endY = double.Parse(shapeChild.Attributes["y2"]);

                            A.QuadraticBezierCurveTo curve = new A.QuadraticBezierCurveTo();
                            path.Append(curve);
                            if (shapeChild.Attributes.ContainsKey("cp1-x")) //If the control point included in the VML code, this is QuadBzTo.)
                            {
                                curve.Append(new A.Point() { X = PixelsToEmus(double.Parse(shapeChild.Attributes["cp1-x"])).ToString(), Y = PixelsToEmus(double.Parse(shapeChild.Attributes["cp1-y"])).ToString() });
                            }
                            else //If the control point is not present in the VML code then it must be a QuadSplineTo.)
                            {
                                curve.Append(new A.Point() { X = PixelsToEmus(double.Parse(shapeChild.Attributes["x1"])).ToString(), Y = PixelsToEmus(double.Parse(shapeChild.Attributes["y1"])).ToString() });
                            }
                            curve.Append(new A.Point() { X = PixelsToEmus(endX).ToString(), Y = PixelsToEmus(endY).ToString() });

                            prevX = endX;
                            prevY = endY;
                        }
                        else if (shapeChild is Objects.ArcToObject)
                        {
                            // The end point comes from "end-point" as "x,y". The bounding box "bb"
                            // is "x,y,width,height", and the radii are half its width and height.
                            // Example: bb "0,0,100,50" gives radii of 50 and 25 pixels (476250 and
                            // 238125 EMUs) around the centre (50,25).
                            float x3 = float.Parse(shapeChild.Attributes["end-point"].Split(',').First());
                            float y3 = float.Parse(shapeChild.Attributes["end-point"].Split(',').Last());

                            A.ArcTo ptArc = new A.ArcTo();

                            float pervRadX = float.Parse(shapeChild.Attributes["bb"].Split(',').ElementAt(2)) / 2;
                            float pervRadY = float.Parse(shapeChild.Attributes["bb"].Split(',').ElementAt(3)) / 2;

                            ptArc.WidthRadius = new StringValue(PixelsToEmus(pervRadX).ToString());
                            ptArc.HeightRadius = new StringValue(PixelsToEmus(pervRadY).ToString());

                            // The sweep is the absolute "angle-length" in 60000ths of a degree,
                            // negated when arc-dir is "CounterClockWise": 90 gives 5,400,000 or
                            // -5,400,000.
                            int osSwingAngle = AngleToOOFormat(Math.Abs(double.Parse(shapeChild.Attributes["angle-length"])));

                            if (shapeChild.Attributes["arc-dir"].Equals("CounterClockWise"))
                            {
                                osSwingAngle = -osSwingAngle;
                            }

                            ptArc.SwingAngle = new StringValue(osSwingAngle.ToString());

                            float x = float.Parse(shapeChild.Attributes["bb"].Split(',').ElementAt(0));
                            float y = float.Parse(shapeChild.Attributes["bb"].Split(',').ElementAt(1));

                            // The start angle is the direction from the box centre to the current
                            // point, moved into 0 to 360 degrees. With centre (50,25), a current
                            // point of (100,25) gives 0, and (50,0) gives -90, stored as 270.
                            PointF oPrimePt = new PointF(x+pervRadX, y+pervRadY);
                            float angle1 = (float)Math.Atan2(prevY - oPrimePt.Y, prevX - oPrimePt.X);
                            float angle2 = (float)Math.Atan2(y3 - oPrimePt.Y, x3 - oPrimePt.X);

                            float a1Deg = (float)RadianToDegree(angle1);
                            angle2 = (float)RadianToDegree(angle2);

                            float startAngle = a1Deg;
                            if (startAngle < 0) startAngle += 360;

                            ptArc.StartAngle = new StringValue(AngleToOOFormat(startAngle).ToString());
                            path.Append(ptArc);

                            prevX = x3;
                            prevY = y3;
                        }
                    }
                    catch (Exception)
                    {
                        // When a command's attributes can't be read, a line to the current point
                        // is added and the rest of this subpath is skipped; later subpaths are
                        // still processed.
                        A.LineTo l = new A.LineTo();
                        path.Append(l);
                        l.Append(new A.Point() { X = PixelsToEmus(prevX).ToString(), Y = PixelsToEmus(prevY).ToString() });
                        break;
                    }
                }

                // The subpath is closed when either the path or the subpath has is-closed exactly
                // "True", with case mattering.
                if ((PathObj.Attributes.ContainsKey("is-closed") && PathObj.Attributes["is-closed"].Equals("True")) ||
                    (child.Attributes.ContainsKey("is-closed") && child.Attributes["is-closed"].Equals("True")))
                    path.Append(new A.CloseShapePath());
            }
        }

        /// <summary>
        /// Returns the gap from ang1 back to ang2 in degrees, wrapping past 0: ang1 90 and ang2 30
        /// give 60, while ang1 30 and ang2 90 give 360 - 60 = 300.
        /// </summary>
        private float ComputeArcLength(float ang1, float ang2)
        {
            if (ang2 > ang1)
            {
                return (360 - (ang2 - ang1));
            }
            else
            {
                return (ang1 - ang2);
            }
        }

        internal abstract void AddPresetGeometryToShape(Objects.DrawingObject drawingObj, OpenXmlCompositeElement bsp);

        /// <summary>
        /// Degrees to radians: 180 gives π.
        /// </summary>
        private static double RegularDegreesToRad(double regularDegrees)
        {
            const double RAD = System.Math.PI;
            const double DEGREES_IN_HALF_CIRCLE = 180;
            return RAD * regularDegrees / DEGREES_IN_HALF_CIRCLE;
        }

        /// <summary>
        /// Radians to degrees: π gives 180; used for the arc start angle.
        /// </summary>
        public static double RadianToDegree(double angle)
        {
            return angle * (180.0 / Math.PI);
        }

        private static uint RegularDegreesToPptxDegress(double regularDegrees)
        {
            return RadiansToArcDegrees(RegularDegreesToRad(regularDegrees));
        }

        private static uint RadiansToArcDegrees(double rad)
        {
            return (uint)System.Math.Round(rad * DEGREE);
        }

        public static double PixelsToPoints(double pixels)
        {
            return pixels * POINTS_PER_INCH / PIXEL_PER_INCH;
        }

        public static int RadToFD(double rad)
        {
            return (int)rad * DEGREES_PER_FD_UNIT;
        }

        /// <summary>
        /// Degrees to the 60000-per-degree integer form, truncated: 45.5 gives 2,730,000.
        /// </summary>
        protected static int AngleToOOFormat(double angle)
        {
            return (int)(angle * DEGREE);
        }

        /// <summary>
        /// Points to twips at 20 per point: 12 gives 240, and fractions are truncated.
        /// </summary>
        protected static int PtToTwips(double px)
        {
            return (int)(20.0 * px);
        }

        /// <summary>
        /// Ratio to thousandths of a percent: 0.5 gives 50000 and 1 gives 100000.
        /// </summary>
        protected static Int32Value RatioToPercents(float ratio)
        {
            return new Int32Value((int)(ratio * 100000f));
        }

        /// <summary>
        /// Image relationship ids are the resource id with an "imgId" prefix, so "5" gives
        /// "imgId5".
        /// </summary>
        protected string OpenXmlImageId(string id)
        {
            return "imgId" + id;
        }

        private string OpenXmlPageId(int id)
        {
            return "pageId" + id.ToString();
        }

        private string OpenXmlPageEmbeddingId(int id)
        {
            return "pageEmbedId" + id.ToString();
        }

        private string OpenXmlEmbeddingIconId(string embeddingResId)
        {
            return string.Format("icon-{0}", embeddingResId);
        }

        /// <summary>
        /// EMU and pixel conversion at 9525 EMUs per pixel, which is 914400 EMUs per inch over 96
        /// pixels per inch. PixelsToEmus truncates, so 1.5 px gives 14287.
        /// </summary>
        protected double EmusToPixels(int emus)
        {
            return emus / 9525.0;
        }

        protected int PixelsToEmus(double pix)
        {
            return (int)(pix * 9525.0);
        }

        /// <summary>
        /// Sets the list level and appends exactly one bullet element on every path. "bulleted"
        /// gives a character bullet and "numbered" gives arabic-period numbering. Anything else
        /// gives no bullet, including a missing list-level. Convert.ToInt32 throws on a list-level
        /// that isn't an integer.
        /// </summary>
        internal static void HandleParagraphPropertiesForBullets(Objects.ParagraphObject paraObj, A.ParagraphProperties ppr)
        {
            if (paraObj.Attributes.ContainsKey("list-level"))
            {
                ppr.Level = Convert.ToInt32(paraObj.Attributes["list-level"]);
                if (paraObj.Attributes.ContainsKey("list-type"))
                {
                    if (paraObj.Attributes["list-type"] == "bulleted")
                    {
                        // The bullet character is the text of the object GetChild returns when it
                        // is flagged list-bullet="true"; otherwise it is "•".
                        Objects.TextObject bullText = paraObj.GetChild<Objects.TextObject>();
                        if (bullText != null && bullText.Attributes.ContainsKey("list-bullet") && bullText.Attributes["list-bullet"].Equals("true", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ppr.Append(new A.CharacterBullet() { Char = bullText.Text });
                        }
                        else
                        {
                            ppr.Append(new A.CharacterBullet() { Char = "•" });
                        }
                    }
                    else if (paraObj.Attributes["list-type"] == "numbered")
                    {
                        ppr.Append(new A.AutoNumberedBullet() { Type = A.TextAutoNumberSchemeValues.ArabicPeriod });
                    }
                    else
                    {
                        ppr.Append(new A.NoBullet());
                    }
                }
                else
                {
                    ppr.Append(new A.NoBullet());
                }
            }
            else
            {
                ppr.Append(new A.NoBullet());
            }
        }

        /// <summary>
        /// Every page, null ones included, gets a page element, a background call, its content and
        /// EndPage, in that order. Resources are set and written before the first page.
        /// </summary>
        public void Export(Document input, Stream outStm, Dictionary<int, SnippetInfo> snippetInfoCollection, Dictionary<int, byte[]> embeddings)
        {
            // No pending index of an earlier export may carry into this one.
            m_LastIndexTextObject = -1;
            // The package is disposed when this block ends, after EndDocument.
            using (OpenXmlPackage presentation = CreateDocument(outStm, input))
            {
                OpenXmlElement currentParent = GetRootElement();

                SetResources(input.Resources);
             
                WriteResources();

                for (int pageIndex = 0; pageIndex < input.Pages.Count; pageIndex++)
                {
                    Page p = input.Pages[pageIndex];

                    // A new parser over the resource map is created and disposed for each page.
                    using (XmlSAXParser parser = new XmlSAXParser(input.Resources))
                    {
                        if (p != null)
                        {
                            using (XmlReader reader = XmlReader.Create(new StringReader(p.PageXml)))
                            {
                                parser.Parse(reader);
                                m_PageObject = parser.PageObject;
                            }
                        }
                        else
                        {
                            m_PageObject = new Objects.PageObject(); // Will output blank page.
                        }

                        // A null page element keeps content under the previous parent, which at
                        // first is the root element.
                        OpenXmlElement newParent = AddPage();
                        if (newParent != null)
                        {
                            currentParent = newParent;
                        }

                        AddBackground(m_PageObject);

                        m_PageObject.Write(this, currentParent);

                        EndPage(snippetInfoCollection, pageIndex);
                    }
                }

                EndDocument();
            }
        }

        internal void SetResources(ResourceMap resMap)
        {
            m_Resources = resMap;
            
        }

        /// <summary>
        /// Only "lineBreak" annotations produce output, through WriteBreak; a missing type or any
        /// other type returns null. Breaks inside a drawing with "dml-id", or with a RectObject
        /// child, are skipped as well.
        /// </summary>
        internal OpenXmlElement Write(Objects.AnnotationObject annotation, OpenXmlElement parent)
        {
            string annotationType = null;
            annotation.Attributes.TryGetValue("type", out annotationType);
            if (annotationType == null)
            {
                return null;
            }

            if (annotationType == "lineBreak")
            {
                Objects.DrawingObject drawingAncestor = annotation.GetAncestor<Objects.DrawingObject>();
                if (drawingAncestor != null)
                {
                    if (drawingAncestor.Attributes.ContainsKey("dml-id") || drawingAncestor.Children.FirstOrDefault(p => p is Objects.RectObject) != null)
                    {
                        return null;
                    }
                }
                return WriteBreak(parent);
            }

            return null;
        }

        /// <summary>
        /// Works only on pages whose file-type is "pdf" and rebuilds line and paragraph breaks from
        /// text positions. The y is the last comma-separated field of "transform" and the font size
        /// is the last field of "font"; either stays 0 when it doesn't parse. Blank text returns
        /// before any state changes.
        /// </summary>
        internal void HandleLineBreak(Objects.TextObject textObj, OpenXmlElement parentParagraph)
        {
            if (!m_PageObject.Attributes.ContainsKey("file-type") || m_PageObject.Attributes["file-type"] != "pdf")
            {
                return;
            }

            double textY;
            double.TryParse(textObj.Attributes["transform"].Split(',').LastOrDefault().Trim(), out textY);
            double fontSize;
            double.TryParse(textObj.Attributes["font"].Split(',').LastOrDefault().Trim(), out fontSize);

            if (textObj.Text == null || textObj.Text.Trim() == "")
            {
                return;
            }

            bool paragraphClosed = false;
            // A run is on a lower line when the recorded y2 is set and smaller than its y. After a
            // run ending in ".", "?" or "!" the paragraph is closed and a break may still follow.
            // After a run shorter than 50 characters the paragraph is closed and no break is
            // written.
            bool onLowerLine = m_LastTextY2 != -1 && m_LastTextY2 < textY && m_LastTextString != null;
            if (onLowerLine && (m_LastTextString.EndsWith(".") || m_LastTextString.EndsWith("?") || m_LastTextString.EndsWith("!")))
            {
                CloseParagraph(textObj, parentParagraph);
            }
            else if (onLowerLine && m_LastTextString.Length < 50)
            {
                CloseParagraph(textObj, parentParagraph);
                paragraphClosed = true;
            }

            m_LastTextString = textObj.Text;
            // y2 follows the largest y seen, but resets when the new y is more than two font sizes
            // above it. With font size 10, a y2 of 100 is reset by y 70 (100 > 90) but kept at y
            // 95.
            if (textY > m_LastTextY2 || m_LastTextY2 > fontSize * 2 + textY || m_LastTextY2 == -1)
            {
                m_LastTextY2 = textY;
            }

            // A break is written when the y differs from the previous line. With font size 10 and
            // a last y of 100, y 112 or y 70 writes a break, while y 95 doesn't.
            if (!paragraphClosed && m_LastTextY != -1)
            {
                if (m_LastTextY < textY || m_LastTextY > fontSize * 2 + textY)
                {
                    WriteBreak(parentParagraph);
                }
            }

            // The last y is updated by the same rule as y2, so after y 95 it stays at 100.
            if (textY > m_LastTextY || m_LastTextY > fontSize * 2 + textY || m_LastTextY == -1)
            {
                m_LastTextY = textY;
            }
        }

        /// <summary>
        /// Copies in 4096-byte blocks from the source's current position until Read returns 0.
        /// Neither stream is rewound, so dest is left at its end.
        /// </summary>
        protected void CopyStream(Stream dest, Stream source)
        {
            byte[] buf = new byte[4096];
            int read;
            while ((read = source.Read(buf, 0, 4096)) > 0)
            {
                dest.Write(buf, 0, read);
            }
        }

        /// <summary>
        /// Layout hooks that do nothing unless a subclass overrides them.
        /// </summary>
        internal virtual void ConsumeLayoutSpace(Objects.BaseObject obj)
        {
        }

        internal virtual void ConsumeInlineLayoutSpace(double width)
        {
        }

        internal virtual void OnEndTopLevelObject(Objects.BaseObject obj)
        {
        }

        /// <summary>
        /// A drawing is inline when its "pos" is "inline" in any case, or when the subclass forces
        /// it; a missing pos counts as absolute.
        /// </summary>
        internal bool IsInlineDrawing(Objects.DrawingObject drawingObj)
        {
            return IsExplicitInlineDrawing(drawingObj) || IsForcedInlineDrawing(drawingObj);
        }

        internal bool IsExplicitInlineDrawing(Objects.DrawingObject drawingObj)
        {
            string drwPos = drawingObj.Attributes.ContainsKey("pos") ? drawingObj.Attributes["pos"] : "absolute";
            if (drwPos.Equals("inline", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The subclass rule is consulted only for drawings not already explicitly inline, so the
        /// two cases never overlap.
        /// </summary>
        internal bool IsForcedInlineDrawing(Objects.DrawingObject drawingObj)
        {
            if (IsExplicitInlineDrawing(drawingObj))
                return false;

            return IsForcedInlineDrawingImpl(drawingObj);
        }

        protected virtual bool IsForcedInlineDrawingImpl(Objects.DrawingObject drawingObj)
        {
            return false;
        }

        internal virtual void AdjustInlineElement(ref double x, ref double y)
        {
        }

        protected virtual void AvoidNestedTableOverlap(Objects.BaseObject obj, ref double x)
        {
        }

        /// <summary>
        /// True when any paragraph in the first container under the drawing's first paragraph holds
        /// a text object with non-empty text, the same path AddText reads. Each container child is
        /// cast to ParagraphObject here, so another child type throws.
        /// </summary>
        protected static bool IsTextbox(Objects.DrawingObject drawingObj)
        {
            bool isTextbox = false;
            Objects.ParagraphObject paraObj = (Objects.ParagraphObject)drawingObj.Children.FirstOrDefault(p => p is Objects.ParagraphObject);

            if (paraObj != null)
            {
                Objects.ContainerObject tboxObj = (Objects.ContainerObject)paraObj.Children.FirstOrDefault(p => p is Objects.ContainerObject);

                if (tboxObj != null)
                {
                    foreach (Objects.BaseObject child in tboxObj.Children)
                    {
                        foreach (Objects.BaseObject childValue in ((Objects.ParagraphObject)child).Children)
                        {
                            if (childValue is Objects.TextObject && !string.IsNullOrEmpty(((Objects.TextObject)childValue).Text))
                            {
                                isTextbox = true;
                                break;
                            }
                        }
                    }
                }
            }
            return isTextbox;
        }

        /// <summary>
        /// Searches the ancestors starting from the parent, so the element itself is never matched,
        /// and returns null when no ancestor has the type.
        /// </summary>
        internal TObjectType FirstParent<TObjectType>(Objects.BaseObject element) where TObjectType : Objects.BaseObject
        {
            Objects.BaseObject current = element.Parent;            
            while(current != null)
            {
                if (current is TObjectType)
                    return current as TObjectType;
                else if (current.Parent != null)
                    current = current.Parent;
                else
                    return default(TObjectType);
            }
            return default(TObjectType);
        }

        /// <summary>
        /// Searches descendants level by level, excluding the element itself, and returns true as
        /// soon as any level holds an object of the type.
        /// </summary>
        internal bool HasChild<TObjectType>(Objects.BaseObject element) where TObjectType : Objects.BaseObject
        {
            List<Objects.BaseObject> elementChilds = element.Children.ToList();
            while (elementChilds != null && elementChilds.Any())
            {
                if (elementChilds.FirstOrDefault(c => c is TObjectType) != null)
                    return true;

                List<List<Objects.BaseObject>> childChilds = elementChilds.Select(c => c.Children).ToList();
                elementChilds.Clear();

                foreach (var l in childChilds)
                    elementChilds.AddRange(l);
            }

            return false;
        }

        /// <summary>
        /// Sets size, colour, underline, bold, italic and hyperlink on a DrawingML run from the
        /// text object's attributes and the resources they name.
        /// </summary>
        internal void WritePropertiesDrawingML(Objects.TextObject textObj, A.RunProperties runProperties)
        {                       
            if (textObj.Attributes.ContainsKey("font-size"))
            {
                double fSize;
                double.TryParse(textObj.Attributes["font-size"], out fSize);
                double ratio = 0;
                // The scale is the larger length of the first two transform number pairs, so
                // "2,0,0,2,..." with font-size 12 gives round(2 * 12 * 100 / 1.33) = 1805. No
                // transform, or a zero scale, counts as 1. The transform needs at least four
                // comma-separated fields.
                if (textObj.Attributes.ContainsKey("transform"))
                {
                    string[] transObj = textObj.Attributes["transform"].Split(',');
                    double[] transNumbObj = new double[4];
                    for (int i = 0; i < 4; i++)
                    {
                        double.TryParse(transObj[i], out transNumbObj[i]);
                    }
                    double ratioX = Math.Sqrt(transNumbObj[0] * transNumbObj[0] + transNumbObj[1] * transNumbObj[1]);
                    double ratioY = Math.Sqrt(transNumbObj[2] * transNumbObj[2] + transNumbObj[3] * transNumbObj[3]);

                    ratio = Math.Max(ratioX, ratioY);
                }
                if (ratio == 0) {
                    ratio = 1;
                }
                ((A.TextCharacterPropertiesType)runProperties).FontSize = (int) Math.Round(ratio * fSize * 100 / 1.33); 
            }

            // A missing color counts as "auto"; ColorHelper turns it into an RGB hex string,
            // uppercased here, for a solid fill.
            String col = "auto";
            if (textObj.Attributes.ContainsKey("color"))
            {
                col = textObj.Attributes["color"];
            }

            String rgb = ColorHelper.GetGuaranteedRGBHexColorString(ColorHelper.ParseColorString(col)).ToUpper();

            runProperties.AppendChild(
                new A.SolidFill(
                    new A.RgbColorModelHex()
                        {
                            Val = rgb
                        }));

            // The underline value has its first letter uppercased and is parsed as an underline
            // type, so "double" gives Double; an empty or unknown value falls back to Single.
            if (textObj.Attributes.ContainsKey("underline"))
            {
                string uValue = textObj.Attributes["underline"];
                A.TextUnderlineValues uValueEnum = A.TextUnderlineValues.Single;
                try
                {
                    uValue = Char.ToUpper(uValue[0]) + uValue.Substring(1);
                    uValueEnum = (A.TextUnderlineValues)Enum.Parse(typeof(A.TextUnderlineValues), uValue);
                }
                catch (Exception)
                {}

                ((A.TextCharacterPropertiesType)runProperties).Underline = uValueEnum;
            }

            // The font key names a resource holding XML. It is wrapped in a root element, and its
            // font-resource element, in the fixed namespace or in none, is checked for font-weight
            // "bold" and font-style "italic". Both attributes must be present on that element.
            if (textObj.Attributes.ContainsKey("font"))
            {
                if(m_Resources.ContainsKey(textObj.Attributes["font"])) 
                { 
                   byte[] tempByte = m_Resources[textObj.Attributes["font"]].Bytes;
                   string theString = System.Text.Encoding.UTF8.GetString(tempByte);
                    XmlDocument xmlDoc = new XmlDocument();
                    XmlElement xmlRoot = xmlDoc.CreateElement("root");
                    xmlDoc.AppendChild(xmlRoot);
                    xmlRoot.InnerXml = theString;
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                    nsmgr.AddNamespace("fixed", GlobalConstants.FixedDocumentNamespace);
                    XmlNode fontNode = xmlRoot.SelectSingleNode("fixed:font-resource|font-resource", nsmgr);

                   if (fontNode.Attributes["font-weight"].Value == "bold")
                   {
                       ((A.TextCharacterPropertiesType)runProperties).Bold = true;
                   }
                   if (fontNode.Attributes["font-style"].Value == "italic")
                   {
                       ((A.TextCharacterPropertiesType)runProperties).Italic = true;
                   }
                }

            }

            // A hyperlink resource is read as XML after skipping its first three bytes. When its
            // target is absent or "external" and it has a val, a relationship named "hlink_" plus
            // the key is registered (key "res7" gives "hlink_res7"). A click hyperlink with that
            // id is then added to the run.
            if (textObj.Attributes.ContainsKey("href"))
            {
                if (m_Resources.ContainsKey(textObj.Attributes["href"]))
                { 
                    string chResKey = textObj.Attributes["href"];

                    byte[] resBytes = m_Resources[chResKey].Bytes;

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(Encoding.UTF8.GetString(resBytes, 3, resBytes.Length - 3));
                    XmlAttribute attribTarget = xmlDoc.DocumentElement.Attributes["target"];
                    if (attribTarget == null || attribTarget.Value == "external")
                    {
                        XmlAttribute attribVal = xmlDoc.DocumentElement.Attributes["val"];
                        if (attribVal != null)
                        {
                            string hlinkurl = attribVal.Value;
                            string relId = string.Format("hlink_{0}", chResKey);

                            AddHyperlinkRel(hlinkurl, relId);
                           
                            A.HyperlinkOnClick hcElement = new A.HyperlinkOnClick();
                            hcElement.Id = relId;
                            runProperties.Append(hcElement);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Optional hook for the end of a paragraph; it does nothing unless overridden.
        /// </summary>
        internal virtual void EndParagraph(OpenXmlElement parent)
        {
        }
    }
}
