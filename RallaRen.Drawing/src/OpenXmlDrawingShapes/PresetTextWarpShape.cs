/*
 * Draws a preset text-warp path from the text-warp definitions, at a size the caller gives rather
 * than one taken from a parent element. Convert looks the name up and evaluates the geometry, and
 * Draw writes one path element with all the sub-paths. For an unknown name, Draw only reports an
 * error and writes nothing, unlike the rectangle fallback of preset shapes.
 */
using System;
using System.Drawing;
using System.Xml;
using RallaRen.OpenXmlDrawingShapes.GeometryShapes.PresetShapes;
using DocumentFormat.OpenXml.Drawing;

namespace RallaRen.OpenXmlDrawingShapes
{
    public class PresetTextWarpShape : GeometryShapes.PresetShapes.PresetShapeBase
    {
        private bool m_found;
        protected PresetShapeElement _pathLst;
        private readonly SizeF _size;

        public PresetTextWarpShape(PresetTextWrap presetTextWarp, SizeF size)
            : base(presetTextWarp.Preset.InnerText, presetTextWarp.AdjustValueList)
        {
            _size = size;
        }

        public void Convert()
        {
            if (!PresetShapesHandler.HasTextWarp(_shapeName))
            {
                m_found = false;
                return;
            }
            m_found = true;

            _pathLst = PresetShapesHandler.GetPresetTextWarpElement(_shapeName);
            // The size fixed at construction scales every sub-path.
            ComputePathElements(_pathLst, _size);    
        }

        /// <summary>
        /// Write the path information from the _pathLst into an XMLWriter
        /// </summary>
        /// <param name="writer">xml writer</param>
        public void Draw(XmlWriter writer)
        {
            if (!m_found)
            {
                ErrorHandler.ReportError(new Exception("Preset shape not found in presetTextWarpDefinitions.xml"));
                return;
            }
            writer.WriteStartElement("path");
            foreach (PresetShapeSubpath pss in _pathLst.SubPaths)
            {
                DrawSubPath(pss, writer);
            }
            writer.WriteEndElement();
        }
    }
}
