using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml.Drawing.Charts;
using RallaRen.Charts;

namespace RallaRen
{
    /// <summary>
    /// Lays out a chart mapped from binary chart records through the DrawingML chart converter and
    /// gives the resulting "chart" element as text. Convert, then SetCoordinates, then GetFixedDocument.
    /// </summary>
    public class BinaryChartHelper
    {
        private readonly ChartConverter m_converter;

        public BinaryChartHelper(ChartSpace chartSpace)
        {
            m_converter = new ChartConverter(chartSpace, null);
        }

        public void Convert()
        {
            m_converter.Convert();
        }

        public void SetCoordinates(RectangleF boundingBox)
        {
            m_converter.SetCoordinates(boundingBox);
        }

        public string GetFixedDocument()
        {
            MemoryStream stream = new MemoryStream();
            XmlWriter writer = DrawingWriter.CreateXmlWriter(stream);
            m_converter.Write(writer);
            writer.Flush();
            return new UTF8Encoding(false).GetString(stream.ToArray()).TrimStart('\uFEFF');
        }
    }
}
