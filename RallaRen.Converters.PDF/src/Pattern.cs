/*
 * Turns a PDF pattern object into something that can write a fill to the output. PatternFactory
 * reads PatternType from the pattern's dictionary, or from its stream's dictionary. It builds a
 * TilingPattern for type 1 and a ShadingPattern for type 2, and returns null for any other type or
 * unreadable input. ShadingPattern reduces its shading to one fill color when constructed and
 * writes only that color.
 */
using System.Xml;
using System.Drawing;
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;

namespace RallaRen
{
    /// <summary>
    /// Base for pattern objects written as a fill into the output XML; each subclass chooses what
    /// to emit.
    /// </summary>
    abstract class Pattern : PDFObject
    {
        public abstract void Write(XmlWriter pen, Document document, 
            ResourcesHandler resourceHandler, SourceDocumentProfile profile,
            SettingsScope ss, int pageIndex);

        protected Pattern(ObjectType type) : base(type) { }
    }

    class PatternFactory
    {
        public static Pattern GetPattern(PDFObject obj, PDFDocument doc, PDFResources resources, float pageHeight)
        {
            Pattern pattern = null;
            if (obj == null)
            {
                return pattern;
            }
            // Tiling patterns are streams and shading patterns are plain dictionaries, so the type
            // is read from whichever dictionary applies; a null here means no pattern is built.
            DictionaryObject patternDictObj = GetPatternDictionary(obj);
            NumericObject patternType = null;
            if (patternDictObj != null)
            {
                patternType = patternDictObj.GetValue("PatternType") as NumericObject;
            }

            if (patternType != null)
            {
                switch ((int)patternType.Val)
                {
                    case 1: // Tiling pattern
                        {
                            // Needs the stream itself, so a type 1 pattern given as a plain
                            // dictionary reaches this constructor as null.
                            return new Converters.PDF.Objects.Patterns.TilingPattern(obj as StreamObject, doc);
                        }
                    case 2: // Shading pattern
                        {
                            // Shading may be inline or an indirect reference; the reference is
                            // resolved before the ShadingPattern is built.
                            PDFObject model = (obj as DictionaryObject).GetValue("Shading");
                            if (model is IndirectRef)
                            {
                                model = doc.GetPdfObject(model);
                            }
                            pattern = new ShadingPattern(model, doc, resources, pageHeight);
                            break;
                        }
                    // Unsupported types are logged and yield null, so callers must handle a
                    // missing pattern.
                    default:
                        //Pattern Types other than 1 and 2 are currently not supported.
                        Logger.Warn("Pattern type " + (int)patternType.Val + " is not supported.");
                        break;
                };
            }

            return pattern;
        }

        private static DictionaryObject GetPatternDictionary(PDFObject patternObj)
        {
            if (patternObj is StreamObject)
            {
                return (patternObj as StreamObject).StreamDictionary;
            }
            else if (patternObj is DictionaryObject)
            {
                return (DictionaryObject)patternObj;
            }
            else
            {
                Logger.Warn("Unsupported pattern object type '" + patternObj.GetType().FullName + "'.");
                return null;
            }
        }
    }

    class ShadingPattern : Pattern
    {
        private readonly ShadingObject _shading;
        private readonly Color _fillColor;

        public ShadingPattern(PDFObject obj, PDFDocument doc, PDFResources resources, float pageHeight) : base(ObjectType.ShadingPattern)
        {
            // If no shading object is returned, _fillColor keeps default(Color) with all channels
            // zero, so Write outputs fully transparent black.
            _shading = ShadingFactory.GetShadingObject(obj, doc, pageHeight, resources);
            if (_shading != null)
            {
                _fillColor = _shading.GetFillColor();
            }
        }

        public override void Write(XmlWriter pen, Document document, ResourcesHandler resourceHandler, 
            SourceDocumentProfile profile, SettingsScope ss, int pageIndex)
        {
            // Only the one fill color taken from the shading is written, with none of the
            // shading's geometry.
            pen.WriteStartElement("color");
            pen.WriteAttributeString("a", _fillColor.A.ToString());
            pen.WriteAttributeString("r", _fillColor.R.ToString());
            pen.WriteAttributeString("g", _fillColor.G.ToString());
            pen.WriteAttributeString("b", _fillColor.B.ToString());
            pen.WriteEndElement();
        }
    }
}
