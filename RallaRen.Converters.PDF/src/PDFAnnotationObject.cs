/*
 * Builds annotation objects from PDF annotation dictionaries and collects the entries that all
 * annotation types share. The factory picks the subclass from the Subtype name. The base
 * constructor then reads the entries: colour, appearance dictionary, optional content, appearance
 * state, parent page, contents, name, modification string, flags, structure parent, Rect and
 * Border. From the normal appearance it keeps the bounding box, the resources and the decoded
 * content text. Subclasses supply Process, which prepares page-level state, and the two Paint
 * overloads, which write XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RallaRen
{
    /// <summary>
    /// An annotation associates an object such as a note, sound, 
    /// or movie with a location on a page of a PDF document, 
    /// or provides a way to interact with the user by means of the mouse and keyboard.
    /// </summary>
	internal static class AnnotationFactory
    {
        /// <summary>
        /// Returns null when obj is not a dictionary, when Subtype is missing or not a name, or
        /// when it is not one of the four handled subtypes.
        /// </summary>
        public static AnnotationObject GetAnnotation(PDFObject obj, PDFDocument document)
        {
            AnnotationObject annotation = null;
            if (obj != null && obj is DictionaryObject)
            {
                string subType = string.Empty;
                PDFObject subObj = (obj as DictionaryObject).GetValue("Subtype");
                if (subObj != null && subObj is NameObject)
                {
                    subType = (subObj as NameObject).Val;
                    switch (subType)
                    {
                        case "Link": annotation = new LinkAnnotation(obj as DictionaryObject, document); break;
                        case "FreeText": annotation = new FreeTextAnnotation(obj as DictionaryObject, document); break;
                        case "Stamp": annotation = new StampAnnotation(obj as DictionaryObject, document); break;
                        case "Widget": annotation = new WidgetAnnotation(obj as DictionaryObject, document); break;
                    }
                }
            }
            return annotation;
        }
    }

    internal abstract class AnnotationObject
    {
        public DictionaryObject AppearanceStreamResources;
        /// <summary>
        /// Defaults to an empty string, so subclasses can split it without a null check.
        /// </summary>
        protected string m_Contents = string.Empty;
        /// <summary>
        /// Holds the text of the normal appearance stream, or stays empty.
        /// </summary>
        public string AppearanceStreamContent = string.Empty;

        protected PDFDocument m_Document;
        protected DictionaryObject m_P;
        protected string m_NM;
        protected string m_M;
        protected double m_F;
        public DictionaryObject m_AP;
        protected NameObject m_AS;
        protected double m_StructParent;
        protected DictionaryObject m_OC;

        /// <summary>
        /// Colour components, read as numbers by subclasses such as the FreeText fill.
        /// </summary>
        protected ArrayObject m_C;

        /// <summary>
        /// Set only by ParseBorder, and only to true.
        /// </summary>
        protected bool m_hasBorder;
        
        /// <summary>
        /// Normalised so X and Y are the smaller corner and Width and Height are not negative.
        /// </summary>
        protected System.Drawing.Rectangle m_Rect;
        protected System.Drawing.Rectangle m_BBox;

        public abstract void Process(ResourcesHandler resourceHandler, RallaRen.DocumentConversion.InMemoryOutput.Document outputDocument, float pageHeight, System.Collections.Concurrent.ConcurrentDictionary<int, System.Collections.Generic.List<string>> pageBookmarksMap, int pageIndex);
        public abstract void Paint(System.Xml.XmlWriter pen);
        public abstract void Paint(System.Xml.XmlWriter pen, PageContentProcessor annotationProcessor, RallaRen.DocumentConversion.InMemoryOutput.Document document, ResourcesHandler resourceHandler, RallaRen.DocumentConversion.SourceDocumentProfile profile, RallaRen.DocumentConversion.SettingsScope ss, int pageIndex);

        /// <summary>
        /// obj must not be null, because its entries are read directly.
        /// </summary>
        protected AnnotationObject(DictionaryObject obj, PDFDocument document)
        {
            m_Document = document;

            m_C = obj.GetValueOfType<ArrayObject>("C");

            m_AP = obj.GetValueOfType<DictionaryObject>("AP");
            m_OC = obj.GetValueOfType<DictionaryObject>("OC");
            m_AS = obj.GetValueOfType<NameObject>("AS");

            //Applearances stream
            if (m_AP != null)
            {
                PDFObject apN = m_AP.GetValue("N");
                if (apN != null)
                {
                    // Resolves N, which may be an indirect reference, to a stream or an array of
                    // streams.
                    PDFObject appStreamObj = document.GetPdfObject(apN);
                    if (appStreamObj != null)
                    {
                        if (appStreamObj.ObjType == PDFObject.ObjectType.Stream)
                        {
                            DictionaryObject streameDictionary = ((StreamObject)document.GetPdfObject(apN)).StreamDictionary;
                            // BBox and Resources are read only in the single-stream case; in the
                            // array case m_BBox stays default.
                            m_BBox = ParseRectangle(streameDictionary.GetValueOfType<ArrayObject>("BBox"));
                            PDFObject resources = streameDictionary.GetValue("Resources");
                            if (resources != null) 
                            {
                                AppearanceStreamResources = m_Document.ResolvePdfObject<DictionaryObject>(resources);
                            }

                            // add Appearance Stream contents

                            int streamLength = document.GetStreamLength((StreamObject)appStreamObj);
                            // The stream is decompressed using the length obtained from the
                            // document.
                            byte[] objData = PDFDecompressor.DecompressObject((StreamObject)appStreamObj, streamLength);

                            if (objData != null)
                            {
                                // Re-encoding into UTF-8 before decoding as UTF-8 means each byte
                                // is read by the default encoding.
                                objData = Encoding.Convert(RallaRen.DocumentConversion.GlobalConstants.DefaultEncoding, Encoding.UTF8, objData);
                                AppearanceStreamContent = Encoding.UTF8.GetString(objData);
                            }
                        }
                        else if (appStreamObj.ObjType == PDFObject.ObjectType.Array) //sometimes annotation stream contents can be embedded inside an array.
                        {
                            ArrayObject arr = (ArrayObject)appStreamObj;
                            // Each element is resolved and decoded in turn, and every non-empty
                            // result overwrites the previous one, so the last non-empty stream
                            // wins.
                            foreach(PDFObject obj2 in (PDFObject[])arr)
                            {
                                PDFObject stream = document.GetPdfObject(obj2);
                                if(stream != null && stream.ObjType == PDFObject.ObjectType.Stream)
                                {
                                    int streamLength = document.GetStreamLength((StreamObject)stream);
                                    byte[] objData = PDFDecompressor.DecompressObject((StreamObject)stream, streamLength);

                                    if (objData != null)
                                    {
                                        objData = Encoding.Convert(RallaRen.DocumentConversion.GlobalConstants.DefaultEncoding, Encoding.UTF8, objData);
                                        string content = Encoding.UTF8.GetString(objData);
                                        if (!string.IsNullOrEmpty(content))
                                        {
                                            AppearanceStreamContent = content;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // P is kept only when it is an indirect reference that resolves to a dictionary.
            if (obj.GetValueOfType<IndirectRef>("P") != null)
            {
                m_P = document.GetPdfObject(obj.GetValueOfType<IndirectRef>("P")) as DictionaryObject;
            }

            if (obj.GetValueOfType<StringObject>("Contents") != null)
            {
                m_Contents = obj.GetValueOfType<StringObject>("Contents").value;
            }
            
            if (obj.GetValueOfType<StringObject>("NM") != null)
            {
                m_NM = obj.GetValueOfType<StringObject>("NM").value;
            }

            if (obj.GetValueOfType<StringObject>("M") != null)
            {
                m_M = obj.GetValueOfType<StringObject>("M").value;
            }

            if (obj.GetValueOfType<NumericObject>("F") != null)
            {
                m_F = obj.GetValueOfType<NumericObject>("F").Val;
            }

            if (obj.GetValueOfType<NumericObject>("StructParent") != null)
            {
                m_StructParent = obj.GetValueOfType<NumericObject>("StructParent").Val;
            }

            // Rect is parsed here, and a malformed Rect makes FreeText Paint write nothing.
            m_Rect = ParseRectangle(obj.GetValueOfType<ArrayObject>("Rect"));

            ParseBorder(obj);
        }
       
        /// <summary>
        /// Accepts exactly four numeric entries and truncates each to int. [100, 700, 50, 650]
        /// gives X=50, Y=650, Width=50 and Height=50. Any other shape gives Rectangle.Empty.
        /// </summary>
        private static System.Drawing.Rectangle ParseRectangle(ArrayObject rectObj)
        {
            if (rectObj != null && rectObj.Count == 4 && rectObj[0] is NumericObject && rectObj[1] is NumericObject && rectObj[2] is NumericObject && rectObj[3] is NumericObject)
            {
                int x1 = (int)(rectObj[0] as NumericObject).Val;
                int y1 = (int)(rectObj[1] as NumericObject).Val;
                int x2 = (int)(rectObj[2] as NumericObject).Val;
                int y2 = (int)(rectObj[3] as NumericObject).Val;

                return new System.Drawing.Rectangle(System.Math.Min(x1, x2), System.Math.Min(y1,y2), System.Math.Abs (x2-x1), System.Math.Abs(y2-y1));                
            }
            return System.Drawing.Rectangle.Empty;
        }

        /// <summary>
        /// The third Border entry is the width: [0 0 1] sets a border, while [0 0 0], a non-numeric
        /// entry, or fewer than three entries leave none.
        /// </summary>
        private void ParseBorder(DictionaryObject obj)
        {

            ArrayObject arr = obj.GetValueOfType<ArrayObject>("Border");

            if (arr != null && arr.Count > 2)
            {
                NumericObject width = arr[2] as NumericObject;
                if (width != null && width.Val > 0)
                {
                    m_hasBorder = true;
                }
            }
        }
    }
}
