using System;
using System.IO;
using System.Xml;
using System.Drawing;
using DocumentFormat.OpenXml;
using RallaRen.Charts;
using DocumentFormat.OpenXml.Drawing.Charts;

namespace RallaRen
{
    /// <summary>
    /// This class provides functions to convert ole excel chart object to equivalent chart into openxml xaml format.
    /// </summary>
    public static class EmbeddedExcelChartConverter
    {
        /// <summary>
        /// This function provide conversion from binary chart to chart into flat opc openxml format.
        /// </summary>
        /// <param name="streamData">Stream which contains excel chart</param>
        /// <param name="isWorkbookStream">Flag to know that this is only the "Workbook" stream from Excel document</param>
        /// <returns>Chart into openxml xaml format</returns>
        public static string ConvertToFixedDocument(Stream streamData, bool isWorkbookStream, RectangleF boundingBox)
        {
            // An empty result means no chart could be converted, and that empty string is passed
            // on to the caller.
            string data = ConvertToOpenXmlDataString(streamData, isWorkbookStream);

            if (string.IsNullOrEmpty(data))
            {
                return string.Empty;
            }

            return ConvertFromOpenXmlDataStringToFixedDocument(data, boundingBox);
        }

        public static OpenXmlElement ConvertToOpenXmlElement(Stream streamData, bool isWorkbookStream)
        {
            // Any failure, including a missing chart or malformed XML, yields an empty ChartSpace
            // rather than an exception.
            ChartSpace chartSpace = null;
            try
            {
                string data = ConvertToOpenXmlDataString(streamData, isWorkbookStream);
                chartSpace = new ChartSpace(data);
            }
            catch (Exception)
            {
                return new ChartSpace();
            }
            return chartSpace;
        }

        /// <summary>
        /// This function provide conversion from chart (saved as openxml flat format) to chart into openxml flat fixeddocument format.
        /// </summary>
        /// <param name="openXmlData">Chart in openxml format</param>
        /// <returns>Chart into openxml flat fixeddocument format</returns>
        private static string ConvertFromOpenXmlDataStringToFixedDocument(string openXmlData, RectangleF boundingBox)
        {
            ChartSpace chartSpace = null;
            try
            {
                // Parsing failures return an empty string, so callers see no fixed document
                // instead of an exception.
                chartSpace = new ChartSpace(openXmlData);
            }
            catch (Exception)
            {
                return string.Empty;
            }
            BinaryChartHelper chartHelper = new BinaryChartHelper(chartSpace);
            // Convert must run before SetCoordinates, and both before GetFixedDocument reads the
            // output.
            chartHelper.Convert();
            chartHelper.SetCoordinates(boundingBox);

            return chartHelper.GetFixedDocument();
        }

        /// <summary>
        /// This function provide conversion from binary chart to chart into openxml flat opc format.
        /// </summary>
        /// <param name="streamData">Stream which contains binary chart</param>
        /// <param name="isWorkbookStream">Flag to know that this is only the "Workbook" stream from Excel document</param>
        /// <returns>Chart into openxml flat opc format</returns>
        private static string ConvertToOpenXmlDataString(Stream streamData, bool isWorkbookStream)
        {
            Stream tmpStream = new MemoryStream();
            EmbeddedXmlDocument xlsXmlDoc = null;
            // The flag selects between a raw Workbook stream and a compound file holding a
            // Workbook stream.
            if (isWorkbookStream)
            {
                xlsXmlDoc = new EmbeddedXmlDocument(streamData, true);
            }
            else
            {
                xlsXmlDoc = new EmbeddedXmlDocument(streamData);
            }

            // Chart is null when no chart BOF was found, and the calls below then throw; the
            // public callers catch or surface that.
            ChartElement chart = xlsXmlDoc.Chart;
            XmlWriterSettings settings = new XmlWriterSettings();
            // Fragment conformance lets the mapping write a chart element without a document
            // declaration.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            XmlWriter xmlWriter = XmlWriter.Create(tmpStream, settings);
            // The chart needs its owning document to resolve sheet names while it is parsed and
            // mapped.
            chart.XlsDocument = xlsXmlDoc;
            chart.Parse();
            chart.ApplyMapping(xmlWriter);
            // The stream is rewound so the reader starts at the written XML. The writer is not
            // flushed first, so any text it still buffers is not read here.
            tmpStream.Seek(0, SeekOrigin.Begin);

            StreamReader sr = new StreamReader(tmpStream);
            return sr.ReadToEnd();
        }
    }
}
