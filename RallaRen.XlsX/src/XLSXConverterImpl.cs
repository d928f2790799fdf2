using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;
using RallaRen.LayoutEngine;
using RallaRen.DocumentConversion;

namespace RallaRen
{
  class XlsXConverterImpl
  {
    public static void Convert(Stream inStm, Stream outStm, List<SpreadSheetInfo> spreadSheetInfoList)
    {
      XmlWriter fileWriter = XmlWriter.Create(outStm);
      fileWriter.WriteStartDocument(true);

      fileWriter.WriteStartElement("document", GlobalConstants.FlowDocumentNamespace);
      fileWriter.WriteAttributeString("suppress-page-breaks", "true");

      var ms = new MemoryStream();
      DeflaterOutputStream deflaterStream = new DeflaterOutputStream(ms, new Deflater(1));
      XmlWriterSettings docWriterSettings = new XmlWriterSettings();
      docWriterSettings.ConformanceLevel = ConformanceLevel.Fragment;
      XmlWriter docWriter = XmlWriter.Create(deflaterStream, docWriterSettings);

      SpreadsheetDocument doc;
      try
      {
        doc = SpreadsheetDocument.Open(inStm, false); // Not editable
      }
      catch(Exception e)
      {
        // attempt to recover document
        Logger.Debug(string.Format("Exception occurred during loading; trying to recover. Exception: {0}", e));
        inStm = new OOXmlCleaner().CleanInputStream(e, inStm);
        doc = SpreadsheetDocument.Open(inStm, false); // Not editable
      }


      WorkbookConverter worksheetConverter = new WorkbookConverter(doc.WorkbookPart.Workbook);
      worksheetConverter.ConvertAndWrite(docWriter, spreadSheetInfoList);

      docWriter.Flush();
      deflaterStream.Flush();
      deflaterStream.Finish();
      ms.Seek(0, SeekOrigin.Begin);

      fileWriter.WriteStartElement("resources");
      fileWriter.WriteRaw(ResourcesUtil.DEFAULT_FONT_RESOURCES);
      worksheetConverter.WorkbookResources.WriteFontResources(fileWriter);
      worksheetConverter.WorkbookResources.WriteHyperlinkResources(fileWriter);
      
      fileWriter.WriteEndElement();

      fileWriter.Flush();
      
      using (InflaterInputStream inputStream = new InflaterInputStream(ms, new Inflater()))
      {
        bool first = false;
        byte[] buffer = new byte[ms.Length];
        int readCount = inputStream.Read(buffer, 0, buffer.Length);
        while (readCount > 0)
        {
          if (!first)
          {
            outStm.Write(buffer, 3, readCount - 3);
            first = true;
          }
          else
          {
            outStm.Write(buffer, 0, readCount);
          }
          readCount = inputStream.Read(buffer, 0, buffer.Length);
        }
      }

      string closingTag = "</document>";
      byte[] ep = System.Text.Encoding.UTF8.GetBytes(closingTag);
      outStm.Write(ep, 0, ep.Length);
    }
  }
}
