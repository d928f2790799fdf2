/*
 * Reads a preset geometry XML document in one forward pass and builds a dictionary of
 * PresetShapeElements keyed by shape element name. The private LoadShapes loop forwards each
 * element start and end to OnStartElement and OnEndElement, which track nesting depth in
 * m_stackCount. Depth 1 is the root, and depth 2 starts a new shape. Deeper elements add guides,
 * text box attributes, subpaths and path commands to the most recently added shape, and
 * m_elementStack records whether a gd element sits in an adjustment list or a guide list. When a
 * shape closes, AdjustShape rearranges the subpaths of some bracket and brace shapes, and callers
 * read the result through ParsedShapes.
 */
using System.Xml;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace RallaRen
{
    class ShapesGeometryParser
    {
        /// <summary>
        /// Every element below depth 2 writes to the entry Last returns, which the code takes to be
        /// the shape currently being read.
        /// </summary>
        readonly Dictionary<string, PresetShapeElement> m_presetShapeList = new Dictionary<string, PresetShapeElement>(50);
        /// <summary>
        /// Holds avLst or gdLst while parsing is inside one, so that OnGuideElement can route gd
        /// elements.
        /// </summary>
        private readonly Stack<string> m_elementStack = new Stack<string>(10);
        /// <summary>
        /// Current element depth, raised on each start and lowered on each end.
        /// </summary>
        private int m_stackCount;

        public void LoadShapes(TextReader shapesTextReader)
        {
            XmlReader reader = XmlReader.Create(shapesTextReader);
            LoadShapes(reader);
        }

        public void LoadShapes(Stream shapesStream)
        {
            XmlReader reader = XmlReader.Create(shapesStream);
            LoadShapes(reader);
        }

        private void LoadShapes(XmlReader reader)
        {
            string name = string.Empty;
            // One dictionary is reused for every element and cleared before refilling, so handlers
            // must not keep a reference to it past the call.
            Dictionary<string, string> attributesList = new Dictionary<string, string>(5);
            while (!reader.EOF)
            {
                // The read happens before inspection, and the loop stops once the reader reaches
                // end of file.
                reader.Read();
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            // Captured before the attribute loop, because once the reader moves
                            // onto attributes it no longer reports the element's emptiness.
                            bool LeafElement = reader.IsEmptyElement;
                            name = reader.LocalName;
                            if (attributesList.Count > 0)
                            {
                                attributesList.Clear();
                            }
                            if (reader.HasAttributes)
                            {
                                while (reader.MoveToNextAttribute())
                                {
                                    // Attribute keys use the qualified name, so a namespace
                                    // declaration arrives under the key xmlns.
                                    attributesList.Add(reader.Name, reader.Value);
                                }
                            }
                            OnStartElement(ref name, ref attributesList);
                            // A self-closing element produces no EndElement node, so its end is
                            // signalled here to keep the depth balanced.
                            if (LeafElement)
                            {
                                OnEndElement(name);
                            }
                            break;
                        }

                    case XmlNodeType.EndElement:
                        {
                            OnEndElement(reader.Name);
                            break;
                        }
                    case XmlNodeType.Text:
                        break;
                    case XmlNodeType.SignificantWhitespace:
                        break;
                }
            }
        }

        public Dictionary<string, PresetShapeElement> ParsedShapes
        {
            get
            {
                return m_presetShapeList;
            }
        }

        private void OnStartElement(ref string elementName, ref Dictionary<string, string> attributes)
        {
            m_stackCount ++;
            // The root element only raises the depth.
            if(m_stackCount == 1)
            {
                return;
            }

            if(m_stackCount == 2)
            {
                // A repeated shape name adds no new entry.
                if (!m_presetShapeList.ContainsKey(elementName))
                {
                    m_presetShapeList.Add(elementName, new PresetShapeElement(elementName));
                }
                return;
            }
            switch(elementName)
            {
                case "avLst":
                case "gdLst":
                    m_elementStack.Push(elementName);
                    break;
                case "rect":
                    // Each attribute except the namespace declaration becomes a text box rectangle
                    // entry, and the first value for a key is kept.
                    foreach (KeyValuePair<string, string> kvp in attributes)
                    {
                        if (kvp.Key != "xmlns")
                        {
                            var psElement = m_presetShapeList.Last().Value;
                            if (!psElement.TextBoxRect.ContainsKey(kvp.Key))
                            {
                                psElement.TextBoxRect.Add(kvp.Key, kvp.Value);
                            }
                        }
                    }
                    break;
                case "path":
                    // Defaults for missing attributes: stroked, fill "norm", and -1 for width and
                    // height, meaning no size given.
                    bool stroke = true;
                    string fill = "norm";
                    double w = -1, h = -1;
                    if (attributes.ContainsKey("stroke"))
                    {
                        // bool.Parse throws on any value other than true or false, ignoring case.
                        stroke = bool.Parse(attributes["stroke"]);
                    }
                    if (attributes.ContainsKey("fill"))
                    {
                        fill = (attributes["fill"]);
                    }
                    if (attributes.ContainsKey("w"))
                    {
                        // TryParse writes 0 on failure, so an unparsable w or h counts as given
                        // and becomes 0.
                        double.TryParse(attributes["w"], out w);
                    }
                    if (attributes.ContainsKey("h"))
                    {
                        double.TryParse(attributes["h"], out h);
                    }
                    // Width and height are stored only when both were given; a path with only w
                    // set leaves the subpath without size.
                    if (w != -1 && h != -1)
                    {
                        m_presetShapeList.Last().Value.AddSubPath(stroke, fill, w, h);
                    }
                    else
                    {
                        m_presetShapeList.Last().Value.AddSubPath(stroke, fill);
                    }
                    break;
                case "gd":
                    OnGuideElement(elementName, attributes);
                    break;
                case "ahLst":
                    break;
                case "ahXY":
                    break;
                case "cxnLst":
                    break;
                case "cxn":
                    break;
                case "pos":
                    break;
                case "pathLst":
                    break;
                default:
                    // Any other element name is treated as a path command or point, and names
                    // AddPathElement does not know are ignored.
                    AddPathElement(elementName, attributes);
                    break;
            }
           
        }

        private void OnGuideElement(string elementName, Dictionary<string, string> attributes)
        {
            // Both attributes must be present, because the dictionary indexer throws otherwise.
            string GuideName = attributes["name"];
            string GuideExpression = attributes["fmla"];

            // Peek throws if a gd element appears outside any avLst or gdLst.
            if (m_elementStack.Peek() == "avLst")
            {
                var AV = m_presetShapeList.Last().Value.AdjustmentValues;
                // The first adjustment value for a name wins.
                if (!AV.ContainsKey(GuideName))
                {
                    AV.Add(GuideName, GuideExpression);
                }
            }

            else if (m_elementStack.Peek() == "gdLst")
            {
                m_presetShapeList.Last().Value.Formulas.Add(new KeyValuePair<string, string>(GuideName, GuideExpression));
            }
        }

        private void AddPathElement(string elementName, Dictionary<string, string> attributes)
        {
            switch (elementName)
            {
                case "moveTo":
                    m_presetShapeList.Last().Value.AddPathElement(LineType.MoveTo);
                    break;
                case "lnTo":
                    m_presetShapeList.Last().Value.AddPathElement(LineType.LineTo);
                    break;
                case "arcTo":
                    {
                        m_presetShapeList.Last().Value.AddPathElement(LineType.ArcTo);
                        // Every attribute value becomes a parameter, in the order the reader
                        // returned the attributes.
                        foreach (var pair in attributes)
                        {
                            m_presetShapeList.Last().Value.AddPathParameter(pair.Value);
                        }
                        break;
                    }
                case "quadBezTo":
                    m_presetShapeList.Last().Value.AddPathElement(LineType.QuadBezierTo);
                    break;
                case "cubicBezTo":
                    m_presetShapeList.Last().Value.AddPathElement(LineType.CubicBezierTo);
                    break;
                case "close":
                    m_presetShapeList.Last().Value.AddPathElement(LineType.Close);
                    break;
                case "pt":
                    // A point adds its x and then its y to the last command, so a command element
                    // must come before it.
                    m_presetShapeList.Last().Value.AddPathParameter(attributes["x"]);
                    m_presetShapeList.Last().Value.AddPathParameter(attributes["y"]);
                    break;
            }
        }

        private void AdjustShape()
        {
            var shape = m_presetShapeList.Last();
            PresetShapeElement PSE = shape.Value;
            string shapeName = PSE.ShapeName;
            switch (shapeName)
            {
                case "bracketPair":
                case "bracePair":
                    break;
                case "leftBracket":
                case "leftBrace":
                case "rightBracket":
                case "rightBrace":
                    // Keeps only the second subpath but gives it the first subpath's fill:
                    // subpaths with fills A and B become one subpath with fill A. The shape needs
                    // at least two subpaths here.
                    PSE.SubPaths[1].SetFill(PSE.SubPaths[0].Fill);
                    PSE.SubPaths.RemoveAt(0);
                    break;
                case "arc":

                    break;
            }
        }

        private void OnEndElement(string elementName)
        {
            // Popped before the depth changes, matching the push in OnStartElement.
            if (elementName == "avLst" || elementName == "gdLst")
            {
                m_elementStack.Pop();
            }

            m_stackCount --;
            // Returning to depth 1 means a shape element has just closed, so its subpaths are
            // adjusted once.
            if(m_stackCount == 1)
            {
                AdjustShape();
            }
        }
    }
}
