using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System;
using System.Collections.Generic;
using System.Text;

namespace RallaRen 
{
    public class XlsToFlowDocument
    {       
        public static void ConvertToFlowDocument(Stream inStm,Stream outStm)
        {
            XmlWriter xmlWriter = XmlWriter.Create(outStm);
            XlsDocument xlsDocObj = new XlsDocument(xmlWriter);
            List<SpreadSheetInfo> spreadSheetInfoList = new List<SpreadSheetInfo>();
                               
            xlsDocObj.WriteStartDocument(xmlWriter);

            try
            {
                xlsDocObj.ParseXlsDocument(inStm,spreadSheetInfoList);
            }            
            catch(ConversionException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new UnexpectedErrorException("Xls Document parsing",ex);
            }
            xlsDocObj.WriteEndDocument(xmlWriter);
        }        

        public static void ConvertToFlowDocument(Stream inStm,Stream outStm,List<SpreadSheetInfo> spreadSheetInfoList)
        {                        
            XmlWriter xmlWriter = XmlWriter.Create(outStm);           
            
            MemoryStream tempMem = new MemoryStream();
            DeflaterOutputStream deflater = new DeflaterOutputStream(tempMem,new Deflater(1));
            
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.ConformanceLevel = System.Xml.ConformanceLevel.Fragment;
            XmlWriter tempMemWriter = XmlWriter.Create(deflater, settings);
            
            XlsDocument xlsDocObj = new XlsDocument(tempMemWriter);
            xlsDocObj.WriteStartDocument(xmlWriter);

            try
            {
                xlsDocObj.ParseXlsDocument(inStm,spreadSheetInfoList);
            }            
            catch(ConversionException)
            {
                throw;
            }
            catch(Exception ex)
            {
                throw new UnexpectedErrorException("Xls Document processing",ex);
            }

            tempMemWriter.Flush();
            deflater.Flush();
            deflater.Finish();

            tempMem.Seek(0,SeekOrigin.Begin);

            xlsDocObj.WriteFontResources(xmlWriter);
            xmlWriter.Flush();

            using (InflaterInputStream inflater = new InflaterInputStream(tempMem, new Inflater()))
            {
                bool removeExtraHeader = false;
                byte[] buffer = new byte[tempMem.Length];
                int readInt = inflater.Read(buffer,0,buffer.Length);

                while(readInt > 0)
                {
                    if(!removeExtraHeader)
                    {
                        //Skip the three-byte UTF-8 byte order mark written at the start of the fragment
                        outStm.Write(buffer, 3, readInt - 3);
                        removeExtraHeader = true;
                    }
                    else
                        outStm.Write(buffer,0,readInt);
		            readInt = inflater.Read(buffer,0,buffer.Length);
                }
            }

            string docEnd = "</document>";
            byte[] docEndArray = System.Text.Encoding.UTF8.GetBytes(docEnd);
            outStm.Write(docEndArray,0,docEndArray.Length);
        }

    }
}
