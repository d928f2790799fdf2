/*
 * Turns an element name and its attribute map into a new layout node, reading a few attributes
 * into typed fields and passing the map on to Properties or to node constructors. Both the
 * streaming iterator and the one-pass deserializer call GetXmlObject for each start tag. They call
 * it again with an empty map on each end tag, only to test whether the name is known, so a case
 * that throws on an empty map would break reading at that end tag. ParseTransformAttribute
 * separately turns a transform string into a GDI+ Matrix.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

namespace RallaRen.LayoutEngine
{
    /// <summary>
    /// Holds no state: each call builds a fresh node that the caller then owns and attaches.
    /// </summary>
    static class XmlObjectFactory
    {
        /// <summary>
        /// Maps an element name to a new node, or returns null for names that are not part of the
        /// layout vocabulary. The callers rely on that null.
        /// </summary>
        public static XmlObject GetXmlObject(string elementName, Dictionary<string, string> elementAttributes)
        {
            // Exclude any namespace attributes from the list
            elementAttributes = elementAttributes.Where(x => !x.Key.StartsWith("xmlns")).ToDictionary(x => x.Key, x => x.Value);
            // Names are matched exactly and case-sensitively, so "Para" falls to the default and
            // yields null. Callers pass the reader's LocalName, so a namespace prefix never
            // reaches this switch.
            switch (elementName)
            {
                case "document":
                    // Convert.ToBoolean accepts "true" or "false" in any letter case, but "1" or
                    // "yes" throws a FormatException.
                    bool suppressPageBreaks = false;
                    if (elementAttributes.ContainsKey("suppress-page-breaks"))
                        suppressPageBreaks = Convert.ToBoolean(elementAttributes["suppress-page-breaks"]);

                    // Each document takes a shallow copy of the global settings, so changes made
                    // for one document do not reach the globals.
                    var settingsScope = RallaRen.DocumentConversion.SettingsScope.Manager.GlobalSettings.ShallowClone();

                    // No other attribute of the document element is read here, since the map is
                    // not passed on.
                    return new Document(suppressPageBreaks, settingsScope);
                case "page-definition":
                    return new PageDefinitionObject(elementAttributes);
                case "resources":
                    return new Resources();
                case "hyperlink-resource":
                    return new HyperlinkResource(elementAttributes);
                case "font-resource":
                    // With no "key" attribute the resource receives an empty string, not null.
                    string key = string.Empty;
                    if (elementAttributes.ContainsKey("key"))
                    {
                        key = elementAttributes["key"];
                    }

                    return new FontResource(key);
                case "header-footer-resource":
                    return new LayoutEngine.Objects.HeaderFooterResource(elementAttributes);
                case "section":
                    // Section, like Text, Bullet and Run below, carries nothing but Properties
                    // built from the whole filtered map.
                    return new Section() { Properties = new Properties(elementAttributes) };
                case "para":
                    // Heading stays 0 when absent. Convert.ToInt32 needs a whole number, so "2.0"
                    // or "h2" throws.
                    int heading = 0;

                    if (elementAttributes.ContainsKey("heading"))
                    {
                        heading = Convert.ToInt32(elementAttributes["heading"]);
                    }

                    var paragraph = new Paragraph(heading);
                    if (elementAttributes.ContainsKey("tab-stops"))
                    {
                        // The raw "tab-stops" value also stays in the map handed to Properties on
                        // the next step.
                        paragraph.TabStops.AddRange(TabStop.ParseTabStops(elementAttributes["tab-stops"]));
                    }

                    paragraph.Properties = new Properties(elementAttributes);
                    return paragraph;
                case "text":
                    return new Text() { Properties = new Properties(elementAttributes) };
                case "bullet":
                    return new Bullet() { Properties = new Properties(elementAttributes) };
                case "drawing":
                    DrawingObject drawingObject = new DrawingObject();

                    // Only the exact value "absolute" sets the flag. "Absolute" or any other value
                    // leaves the default.
                    if (elementAttributes.ContainsKey("pos") && elementAttributes["pos"] == "absolute")
                        drawingObject.IsAbsolutePositioned = true;

                    if (elementAttributes.ContainsKey("x"))
                    {
                        // Each value is read as a double and narrowed to float. The invariant
                        // culture reads "12.5" as twelve and a half on any machine.
                        drawingObject.X = (float)Convert.ToDouble(elementAttributes["x"], CultureInfo.InvariantCulture);
                    }
                    if (elementAttributes.ContainsKey("y"))
                    {
                        drawingObject.Y = (float)Convert.ToDouble(elementAttributes["y"], CultureInfo.InvariantCulture);
                    }
                    if (elementAttributes.ContainsKey("width"))
                    {
                        drawingObject.Width = (float)Convert.ToDouble(elementAttributes["width"]);
                    }
                    if (elementAttributes.ContainsKey("height"))
                    {
                        drawingObject.Height = (float)Convert.ToDouble(elementAttributes["height"]);
                    }
                    if (elementAttributes.ContainsKey("extended-height"))
                    {
                        drawingObject.ExtendedHeight = (float)Convert.ToDouble(elementAttributes["extended-height"]);
                    }
                    if (elementAttributes.ContainsKey("extended-width"))
                    {
                        drawingObject.ExtendedWidth = (float)Convert.ToDouble(elementAttributes["extended-width"]);
                    }

                    // The whole filtered map is stored on the node, including the keys already
                    // read above.
                    drawingObject.Attributes = elementAttributes;
                    return drawingObject;
                case "run":
                    return new Run() { Properties = new Properties(elementAttributes) };
                case "break":
                    // Break defaults to a line break. An unknown type is reported, and a line
                    // break is used in its place.
                    BreakType type = BreakType.Line;

                    if (elementAttributes.ContainsKey("type"))
                    {
                        // Values are matched case-sensitively, so "Page" takes the default branch.
                        switch (elementAttributes["type"])
                        {
                            case "page":
                                type = BreakType.Page;
                                break;
                            case "line":
                                type = BreakType.Line;
                                break;
                            default:
                                // The problem is reported through ErrorHandler rather than thrown,
                                // so the rest of the document is still read.
                                ErrorHandler.ReportError(new NotSupportedException("Break type '" + elementAttributes["type"] + "' not supported, adding a line break."));
                                type = BreakType.Line;
                                break;
                        }
                    }

                    return new Break(type);
                case "bookmark":
                    return new Bookmark(elementAttributes);
                case "tab":
                    return new Tab(elementAttributes);
                case "table":
                    bool allBorders = false;

                    // Only the exact value "1" turns all borders on.
                    if (elementAttributes.ContainsKey("all-borders") && elementAttributes["all-borders"] == "1")
                    {
                        allBorders = true;
                    }
                    // The Properties map still holds "all-borders" alongside the other table
                    // attributes.
                    return new Table(allBorders) { Properties = new Properties(elementAttributes) };
                case "table-column":
                    // Width and Repeat keep the TableColumn defaults when their attributes are
                    // absent. Repeat needs a whole number, so "2.5" throws.
                    TableColumn tableColumn = new TableColumn();

                    if (elementAttributes.ContainsKey("width"))
                    {
                        tableColumn.Width = (float)Convert.ToDouble(elementAttributes["width"]);
                    }
                    if (elementAttributes.ContainsKey("repeat"))
                    {
                        tableColumn.Repeat = Convert.ToInt32(elementAttributes["repeat"]);
                    }
                    return tableColumn;
                case "table-header":
                    return new TableHeader();
                case "table-footer":
                    return new TableFooter();
                case "table-body":
                    return new TableBody();
                case "table-row":
                    TableRow tableRow = new TableRow();

                    if (elementAttributes.ContainsKey("height"))
                    {
                        tableRow.Height = (float)Convert.ToDouble(elementAttributes["height"]);
                    }
                    if (elementAttributes.ContainsKey("header"))
                    {
                        // The "header" value follows the same Convert.ToBoolean rules as
                        // "suppress-page-breaks".
                        tableRow.IsHeader = Convert.ToBoolean(elementAttributes["header"]);
                    }
                    return tableRow;
                case "table-cell":
                    TableCell tableCell = new TableCell();

                    // Spans keep the TableCell defaults when absent. A value such as "2" sets a
                    // span of two.
                    if (elementAttributes.ContainsKey("columnspan"))
                    {
                        tableCell.ColumnSpan = Convert.ToInt32(elementAttributes["columnspan"]);
                    }
                    if (elementAttributes.ContainsKey("rowspan"))
                    {
                        tableCell.RowSpan = Convert.ToInt32(elementAttributes["rowspan"]);
                    }
                    // Only the exact lowercase "false" turns wrapping off. "False" or "0" leave
                    // the default.
                    if (elementAttributes.ContainsKey("wrap") && elementAttributes["wrap"].Equals("false"))
                    {
                        tableCell.WrapText = false;
                    }

                    // Any width other than the literal "0", including "0.0", turns the border on.
                    if (elementAttributes.ContainsKey("border-left-width") && elementAttributes["border-left-width"] != "0")
                    {
                        tableCell.BorderLeft = true;
                    }
                    if (elementAttributes.ContainsKey("border-top-width") && elementAttributes["border-top-width"] != "0")
                    {
                        tableCell.BorderTop = true;
                    }
                    if (elementAttributes.ContainsKey("border-right-width") && elementAttributes["border-right-width"] != "0")
                    {
                        tableCell.BorderRight = true;
                    }
                    if (elementAttributes.ContainsKey("border-bottom-width") && elementAttributes["border-bottom-width"] != "0")
                    {
                        tableCell.BorderBottom = true;
                    }

                    // Properties are attached last and receive the same map, span and border keys
                    // included.
                    tableCell.Properties = new Properties(elementAttributes);
                    return tableCell;
                // Null signals an unknown element to both readers, which then skip it.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Expects six numbers separated by parentheses, commas or spaces, for example
        /// "matrix(1,0,0,1,10,20)". Any words are dropped. Fewer than six parts throws.
        /// </summary>
        public static Matrix ParseTransformAttribute(string matrixAttribute)
        {
            float[] Elements = new float[6];
            string[] Trimmers = new string[] { ")", "(", ",", " " };

            // For "matrix(1,0,0,1,10,20)", the split gives "matrix","1","0","0","1","10","20".
            // "matrix" starts with a letter and is removed, which leaves six numbers. "-5" starts
            // with '-' and is kept. Parts after the sixth are ignored.
            string[] Values = matrixAttribute.Split(Trimmers, StringSplitOptions.RemoveEmptyEntries).Where(v => !char.IsLetter(v[0])).ToArray();

            // The values go in order as m11, m12, m21, m22, dx and dy. In the example, the first
            // four form the identity and the last two translate by 10 along x and 20 along y.
            Elements[0] = (float)Convert.ToDouble(Values[0]);
            Elements[1] = (float)Convert.ToDouble(Values[1]);
            Elements[2] = (float)Convert.ToDouble(Values[2]);
            Elements[3] = (float)Convert.ToDouble(Values[3]);
            Elements[4] = (float)Convert.ToDouble(Values[4]);
            Elements[5] = (float)Convert.ToDouble(Values[5]);

            // Matrix is IDisposable, so the caller owns the returned instance and its disposal.
            return new Matrix(Elements[0], Elements[1], Elements[2], Elements[3], Elements[4], Elements[5]);
        }
    }
}
