/*
 * Turns a parsed chart element into a fixed-document string placed in a given rectangle. The chart
 * is first written as an XML fragment into memory, read back as text and parsed into a ChartSpace.
 * That ChartSpace is then handed to BinaryChartHelper, whose Convert, SetCoordinates and
 * GetFixedDocument are called in that order.
 */
using System;
using System.Text;

using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Drawing;
using RallaRen.Charts;

using DocumentFormat.OpenXml.Drawing.Charts;

namespace RallaRen
{
    internal class BinaryChartConverter
    {
        /// <summary>
        /// Takes chart element record, converts it to intermediate Excel format, then converts it
        /// to WPF-compatible fixed document
        /// </summary>
        public static string ConvertToFixedDocument(ChartElement chartElement, RectangleF boundingBox)
        {
            string xmlChartData;
            Stream chartXmlStream = new MemoryStream();

            XmlWriterSettings sett = new XmlWriterSettings();
            // Fragment conformance lets the chart mapping write several top-level elements without
            // one enclosing root.
            sett.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter chartWriter = XmlWriter.Create(chartXmlStream, sett);

            try
            {
                chartElement.ApplyMapping(chartWriter);
            }
            catch(Exception)
            {
                // An empty string signals failure; ChartObject.Write checks for it and then writes
                // nothing.
                return String.Empty;
            }

            chartXmlStream.Seek(0, SeekOrigin.Begin);

            xmlChartData = new StreamReader(chartXmlStream).ReadToEnd();

            ChartSpace cSpace = null;
            try
            {
                cSpace = new ChartSpace(xmlChartData);
            }
            catch (Exception)
            {
                return String.Empty;
            }

            BinaryChartHelper helper = new BinaryChartHelper(cSpace);

            helper.Convert();

            helper.SetCoordinates(boundingBox);

            return helper.GetFixedDocument();
        }
    }
}
