/*
 * Turns a PDF link annotation into a clickable area of the output page. The constructor reads the
 * annotation's action and keeps a GoToAction or a URIAction. Process must run before Paint: it
 * builds the page transform and, through LinksUtils, registers a hyperlink resource whose key is
 * stored in Href. Paint writes an absolute drawing with that key, the transform and a rectangle
 * path, and writes nothing when no key was registered.
 */
using System;
using System.Drawing;
using System.Xml;
using RallaRen.DocumentConversion.InMemoryOutput;
using RallaRen.DocumentConversion;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RallaRen
{
    internal class LinkAnnotation : AnnotationObject
    {
        private const string GO_TO_PAGE = "gotopage";
        private const string BOOKMARK = "bookmark";

        /// <summary>
        /// Action dictionary from the A key, whether inline or reached through an indirect
        /// reference; stays null when the key is missing or does not resolve to a dictionary.
        /// </summary>
        private DictionaryObject m_A;
        /// <summary>
        /// Null for action types other than GoTo, GoToR and URI, in which case Process registers no
        /// link.
        /// </summary>
        private ActionObject m_actionObject;

        PDFObject m_Dest;
        String m_Subtype;
        NameObject m_H = null;
        DictionaryObject m_PA = null;
        ArrayObject m_QuadPoints = null;
        DictionaryObject m_BS = null;

        //Some extra fields
        private int? m_href = null;
        /// <summary>
        /// Set by Process and read by Paint; Paint only writes output after Process has stored an
        /// Href, so this is never null when used.
        /// </summary>
        private System.Drawing.Drawing2D.Matrix m_transformMatrix = null;
        /*
        * Constructor for an annotation Object.
        *
        * AnnotationObject inherits from Dictionary Object and all functons for inherited from the dictionary remain valid.
        *
        */

        #region Constructors
        public LinkAnnotation(DictionaryObject obj, PDFDocument document)
            : base(obj,document)
        {
            if (obj == null)
                return;

            //Check if there is an action (A) in the dictionary of the link annotation
            if ((obj.GetValue("A")) is DictionaryObject)
                m_A = obj.GetValue("A") as DictionaryObject;
            else if ((obj.GetValue("A")) is IndirectRef)
                m_A = document.GetPdfObject(obj.GetValueOfType<IndirectRef>("A")) as DictionaryObject;

                // This test runs after either branch above: its else part fires whenever no action
                // dictionary was found, and the destination is then read from the annotation
                // dictionary itself through GoToAction.
                if ( (m_A != null) && (m_A.ObjType == PDFObject.ObjectType.Dictionary))
                {
                    //if the A key is present and its or a name we process it further and square off the Dest if any i.e. Dest will not be processed.
                    PDFObject actionType = m_A.GetValue("S");

                    if (actionType != null && actionType.ObjType == PDFObject.ObjectType.Name)
                    {
                        string actionName = ((NameObject)actionType).Val;
                        // Only the name under S picks the wrapper; GoToR gets the same URIAction
                        // as URI, and any other name leaves the action null.
                        switch (actionName)
                        {
                            case "GoTo":
                                m_actionObject = new GoToAction(m_A);
                                break;

                            case "GoToR":
                            case "URI":
                                {
                                    m_actionObject = new URIAction(m_A);
                                    break;
                                }
                        }
                    }
                }
               else
                {
                    // there is no Action in link annotation so we look for Destinations
                    m_actionObject = new GoToAction(obj);
                }
        }

        #endregion Constructors

        #region Public Methods...

        /// <summary>
        /// Null until Process succeeds; also null when the destination matched no URL, email, www
        /// address or bookmark.
        /// </summary>
        public int? Href { get { return m_href; } }

        #endregion Public Methods...

        public override void Process(ResourcesHandler resourceHandler, Document outputDocument, float pageHeight,
                                     ConcurrentDictionary<int, List<string>> pageBookmarksMap, int pageIndex)
        {
            // Flips the y axis so that PDF's bottom-left origin becomes top-left: on a 792-high
            // page, y = 100 maps to y = 692, and the DPI adjustment is appended after that.
            m_transformMatrix = new System.Drawing.Drawing2D.Matrix(1, 0, 0, -1, 0, pageHeight);
            m_transformMatrix.Multiply(PDFConstants.GraphicStateOperators.DpiAdjustmentMatrix,
                System.Drawing.Drawing2D.MatrixOrder.Append);

            if (m_actionObject == null)
            {
                return;
            }

            //For external links
            if (m_actionObject.IsExternalReference)
            {
                m_href = LinksUtils.HandlePlainTextAsHyperlink(m_actionObject.Destination, outputDocument, resourceHandler, pageIndex);
            } 
            //Continue with internal links
            else
            {
                string destination = m_actionObject.Destination;
                // Bookmark names in pageBookmarksMap are held as Base64 of their UTF-8 bytes, so
                // the destination is encoded the same way before the lookup.
                if (!String.IsNullOrEmpty(destination))
                {
                    //For some reason internal Bookmarks are encoded in Base64 so they must be encoded before checking the key's existence.
                    destination = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(destination));
                }

                var targetPageNumber = -1;
                // The first page whose list holds the encoded name wins; enumeration order of the
                // ConcurrentDictionary decides if several pages hold it.
                foreach (var kvp in pageBookmarksMap)
                {
                    if (kvp.Value.Contains(destination))
                    {
                        targetPageNumber = kvp.Key;
                        break;
                    }
                }
                // Page keys are zero-based while gotopage is one-based, so a match under key 2
                // yields gotopage=3;bookmark= followed by the encoded name. With no match, no link
                // is made.
                if (targetPageNumber >= 0)
                {
                    //One  declared as Int then converted to string in a string that is sent to converter. Converter makes another convertion back to int.
                    //This is so we keep the some constats(GO_TO_PAGE,BOOKMAARK) in the converter engine and keep converter engine indipendent to pdfConverter
                    var destinationString = GO_TO_PAGE + "=" + (targetPageNumber + 1) + ";" + BOOKMARK + "=" + destination;
                    m_href = LinksUtils.HandleInternalHyperlink(outputDocument, resourceHandler, destinationString, pageIndex);
                }
            }
        }

        /// <summary>
        /// Every argument except the writer is ignored.
        /// </summary>
        public override void Paint(XmlWriter pen, PageContentProcessor annotationProcessor, Document document,
            ResourcesHandler resourceHandler, SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            Paint(pen);
        }

        public override void Paint(System.Xml.XmlWriter pen)
        {
            // Without a registered key, or with an empty default rectangle, nothing is written.
            if (!m_href.HasValue)
            {
                return;
            }

            if (m_Rect == default(Rectangle))
            {
                return;
            }

            int width = m_Rect.Width;
            int height = m_Rect.Height;

            //Paint rectangle with x y width height:
            PDFPath p = new PDFPath(false, false, true);
            // With a border the outline is opaque black; otherwise stroke and fill are white at
            // alpha 1 of 255, nearly invisible but still drawn over the link area.
            Color strokeColor = m_hasBorder ? Color.FromArgb(255, 0, 0, 0) :
                        Color.FromArgb(1, 255, 255, 255);
            Color fillColor = Color.FromArgb(1, 255, 255, 255);

            double strokeWeight = 1;
            pen.WriteStartElement("drawing");
            pen.WriteAttributeString("width", width.ToString());
            pen.WriteAttributeString("height", height.ToString());
            pen.WriteAttributeString("pos", "absolute");
            pen.WriteAttributeString("use-transform", Boolean.TrueString);
            pen.WriteAttributeString("href", m_href.ToString());
            // The invariant culture keeps a dot as the decimal separator on any locale, so the six
            // comma-separated elements read the same everywhere.
            pen.WriteAttributeString("transform",
                string.Format("{0}, {1}, {2}, {3}, {4}, {5}", m_transformMatrix.Elements[0].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                              m_transformMatrix.Elements[1].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                              m_transformMatrix.Elements[2].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                              m_transformMatrix.Elements[3].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                              m_transformMatrix.Elements[4].ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                              m_transformMatrix.Elements[5].ToString(System.Globalization.CultureInfo.InvariantCulture)));
            pen.WriteStartElement("path");

            p.DrawRectangle(m_Rect.X.ToString(), m_Rect.Y.ToString(), width.ToString(), height.ToString(), pen);

            pen.WriteStartElement("stroke");
            pen.WriteStartElement("color");
            pen.WriteAttributeString("a", strokeColor.A.ToString());
            pen.WriteAttributeString("r", strokeColor.R.ToString());
            pen.WriteAttributeString("g", strokeColor.G.ToString());
            pen.WriteAttributeString("b", strokeColor.B.ToString());
            pen.WriteEndElement();
            pen.WriteStartElement("weight");
            pen.WriteAttributeString("val", strokeWeight.ToString());
            pen.WriteEndElement();
            pen.WriteEndElement();

            pen.WriteStartElement("fill");
            pen.WriteStartElement("color");
            pen.WriteAttributeString("a", fillColor.A.ToString());
            pen.WriteAttributeString("r", fillColor.R.ToString());
            pen.WriteAttributeString("g", fillColor.G.ToString());
            pen.WriteAttributeString("b", fillColor.B.ToString());
            pen.WriteEndElement();
            pen.WriteEndElement();

            // These close the path element and then the drawing element, in reverse order of
            // opening.
            pen.WriteEndElement();
            pen.WriteEndElement();
        }
    }
}
