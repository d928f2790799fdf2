using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Collections.Generic;


namespace RallaRen
{
    /// <summary>
    /// Shapes.BinaryShapes service. It contains the known preset shapes from Microsoft documents.
    /// Preset shapes are stored into BinaryPresetShapes.xml.
    /// </summary>
    internal class BinaryPresetShapesHandler
    {
        #region Public methods
        /// <summary>
        /// Construct a BinaryPresetShapesHandler object
        /// </summary>
        public BinaryPresetShapesHandler()
        {

        }

        /// <summary>
        /// Get a preset shape
        /// </summary>
        /// <param name="shapeType">the shape type</param>
        /// <returns>the shape</returns>
        public BinaryPresetShape GetShape(ShapeTypes shapeType)
        {
            // Returns null for types missing from the resource; ExtractPresetShapesInfo must run
            // first or every lookup misses.
            if (m_shapesMap.ContainsKey(shapeType))
            {
                // Each returned shape shares the cached stream, so its position carries over
                // between uses.
                return new BinaryPresetShape(shapeType, m_shapesMap[shapeType]);
            }
            return null;
        }

        /// <summary>
        /// This function extracts predefined shapes information
        /// from BinaryPresetShapes.xml and place it to dictionary.
        /// </summary>
        public void ExtractPresetShapesInfo()
        {
            // The factory calls this before every lookup; the map is filled once.
            if (m_shapesMap.Count > 0)
            {
                return;
            }
            // The resource name must match the embedded file's namespace path; if it does not, the
            // stream is null and XmlReader.Create throws.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RallaRen.Shapes.BinaryPresetShapes.xml");
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlReader r = XmlReader.Create(s, settings);

            // Read is called before the node is checked, so every node including the last is
            // visited.
            while (!r.EOF)
            {
                r.Read();
                if (r.NodeType == XmlNodeType.Element)
                {
                    OnStartElement(r);
                }
            }
        }
        #endregion
        #region Private methods

        /// <summary>
        /// This callback will handle xml elements
        /// </summary>
        /// <param name="xmlReader">xml reader</param>
        private void OnStartElement(XmlReader xmlReader)
        {
            if (xmlReader.LocalName == "shape")
            {
                uint type = 0;
                // A missing attribute returns null, which passes this check, and
                // Convert.ToUInt32(null) then gives 0, so the element is skipped.
                if (xmlReader.GetAttribute("type") != string.Empty)
                {
                    type = Convert.ToUInt32(xmlReader.GetAttribute("type"));
                }
                if (type != 0)
                {
                    // Copies the element's outer XML into its own stream so each shape can be
                    // parsed on its own later.
                    XmlReader readerclone = xmlReader.ReadSubtree();
                    Stream clone = new MemoryStream();
                    while (readerclone.ReadState == ReadState.Initial)
                    {
                        readerclone.Read();
                    }
                    StreamWriter writer = new StreamWriter(clone);
                    string outerXml = readerclone.ReadOuterXml();
                    writer.Write(outerXml);
                    writer.Flush();
                    // Add throws on a duplicate type, so each type may appear only once in the
                    // resource.
                    m_shapesMap.Add((ShapeTypes)type, clone);
                }
            }
        }

        #endregion
        #region Private members

        /// <summary>
        /// Map with shape type as key, and shape description as value
        /// </summary>
        private Dictionary<ShapeTypes, Stream> m_shapesMap = new Dictionary<ShapeTypes, Stream>(50);

        #endregion
    }
}
