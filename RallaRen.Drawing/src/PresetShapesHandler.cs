/*
 * Holds parsed preset geometry definitions and serves copies of them by name. A PresetShapeElement
 * groups a shape's subpaths, guide formulas, adjustment values and text box rectangle. Each
 * subpath keeps an ordered list of PathCommands, and their string parameters are appended as
 * parsing proceeds. PresetShapesHandler fills two lookup tables, one for shapes and one for text
 * warps, once in its static constructor from embedded XML resources read by ShapesGeometryParser.
 * It then hands callers a clone of the requested entry.
 */
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace RallaRen
{
    public class PresetShapeElement : System.ICloneable
    {
        public string ShapeName;

        /// <summary>
        /// Subpaths are kept in definition order. AddPathElement and AddPathParameter always write
        /// to the last one, so AddSubPath must be called first.
        /// </summary>
        public List<PresetShapeSubpath> SubPaths;

        /// <summary>
        /// Guide name and formula pairs in definition order; since this is a list, repeated names
        /// are all kept.
        /// </summary>
        public List<KeyValuePair<string,string>> Formulas;

        public Dictionary<string, string> AdjustmentValues;

        public Dictionary<string, string> TextBoxRect;

        public PresetShapeElement(string name)
        {
            ShapeName = name;
            SubPaths = new List<PresetShapeSubpath>(2);
            Formulas = new List<KeyValuePair<string, string>>(50);
            AdjustmentValues = new Dictionary<string, string>(10);
            TextBoxRect = new Dictionary<string, string>(4);
        }

        public void AddSubPath(bool _stroke, string _fill)
        {
            SubPaths.Add(new PresetShapeSubpath(ShapeName,_stroke,_fill));
        }

        public void AddSubPath(bool _stroke, string _fill, double _w, double _h)
        {
            SubPaths.Add(new PresetShapeSubpath(ShapeName, _stroke, _fill, _w, _h));
        }

        public void AddPathElement(LineType type)
        {
            // Last throws on an empty list, so this fails if no subpath has been added yet.
            SubPaths.Last().AddPathElement(type);
        }

        public void AddPathParameter(string nextParam)
        {
            // Appends to the last command of the last subpath, so a path element must already
            // exist.
            SubPaths.Last().AddPathParameters(nextParam);
        }

        /// <summary>
        /// Formulas, adjustment values and text box entries are copied into new collections. The
        /// subpath objects themselves are shared with the source element, so changing a subpath
        /// through the copy also changes it on the source.
        /// </summary>
        public object Clone()
        {
            PresetShapeElement newCopy = new PresetShapeElement(this.ShapeName);
            foreach (var sp in this.SubPaths)
            {
                newCopy.SubPaths.Add(sp);
            }

            foreach (var f in this.Formulas)
            {
                newCopy.Formulas.Add(new KeyValuePair<string, string>(f.Key, f.Value));
            }

            foreach (var avKey in this.AdjustmentValues.Keys)
            {
                newCopy.AdjustmentValues.Add(avKey, this.AdjustmentValues[avKey]);
            }

            foreach (var textboxKey in this.TextBoxRect.Keys)
            {
                newCopy.TextBoxRect.Add(textboxKey, this.TextBoxRect[textboxKey]);
            }
            return newCopy;
        }
    }

    public class PresetShapeSubpath
    {
        public string ShapeName;
        public List<PathCommand> PathCommands;
        public string Fill;
        public bool Stroke;
        public double Width;
        public double Height;
        /// <summary>
        /// True only when the five-argument constructor supplied width and height; otherwise both
        /// stay at -1.
        /// </summary>
        public bool HasWHInfo;

        public PresetShapeSubpath(string name, bool _stroke, string _fill)
        {
            ShapeName = name;
            PathCommands = new List<PathCommand>(10);
            this.Stroke = _stroke;
            this.Fill = _fill;
            this.HasWHInfo = false;
            this.Width = -1;
            this.Height = -1;
        }

        public PresetShapeSubpath(string name, bool _stroke, string _fill, double _w, double _h):this(name,_stroke, _fill)
        {
            this.Width = _w;
            this.Height = _h;
            this.HasWHInfo = true;
        }

        public void AddPathElement(LineType type)
        {
            PathCommands.Add(new PathCommand(type));
        }

        public void AddPathParameters(string nextParam)
        {
            PathCommands.Last().Parameters.Add(nextParam);
        }

        internal void SetFill(string p)
        {
            Fill = p;
        }
    }

    public class PathCommand
    {
        public LineType Type;
        public List<string> Parameters;

        public PathCommand(LineType _type)
        {
            this.Type = _type;
            this.Parameters = new List<string>(10);
        }
    }

    static class PresetShapesHandler
    {
        /// <summary>
        /// Both tables are assigned in the static constructor, keyed by shape element name, and
        /// afterwards only read.
        /// </summary>
        static readonly Dictionary<string, PresetShapeElement> _presetShapeList;
        static readonly Dictionary<string, PresetShapeElement> _presetTextWarpsList;

        static PresetShapesHandler()
        {
            // These empty dictionaries are replaced by the parser results below.
            _presetShapeList = new Dictionary<string, PresetShapeElement>(50);
            _presetTextWarpsList = new Dictionary<string, PresetShapeElement>(40);

            var thisAssembly = Assembly.GetExecutingAssembly();

            // The resource name must match the embedded file; a missing resource gives a null
            // stream to LoadShapes.
            using (var presetShapesStream = thisAssembly.GetManifestResourceStream("RallaRen.presetShapeDefinitions.xml"))
            {
                ShapesGeometryParser shapeParser = new ShapesGeometryParser();
                shapeParser.LoadShapes(presetShapesStream);
                _presetShapeList = shapeParser.ParsedShapes;
            }

            using (var presetShapesStream = thisAssembly.GetManifestResourceStream("RallaRen.presetTextWarpDefinitions.xml"))
            {
                ShapesGeometryParser shapeParser = new ShapesGeometryParser();
                shapeParser.LoadShapes(presetShapesStream);
                _presetTextWarpsList = shapeParser.ParsedShapes;
            }
        }

        public static bool HasShape(string shapeName)
        {
            return _presetShapeList.ContainsKey(shapeName);
        }

        /// <summary>
        /// Returns null for unknown names. Otherwise it returns a fresh clone, so callers can
        /// change formulas and adjustment values without affecting the cached definition.
        /// </summary>
        public static PresetShapeElement GetPresetShapeElement(string shapeName)
        {
            if (!_presetShapeList.ContainsKey(shapeName))
                return null;

            return _presetShapeList[shapeName].Clone() as PresetShapeElement;
        }

        public static bool HasTextWarp(string name)
        {
            return _presetTextWarpsList.ContainsKey(name);
        }

        /// <summary>
        /// Follows the same lookup and cloning rules as GetPresetShapeElement, over the text warp
        /// table.
        /// </summary>
        public static PresetShapeElement GetPresetTextWarpElement(string name)
        {
            if (!_presetTextWarpsList.ContainsKey(name))
                return null;

            return _presetTextWarpsList[name].Clone() as PresetShapeElement;
        }
    }
}
