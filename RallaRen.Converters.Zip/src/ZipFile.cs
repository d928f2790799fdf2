/*
 * Holds one archive entry's decompressed bytes as a stream, together with its name, sizes and
 * timestamp, and converts it on demand into an attachment document. Conversion derives request
 * parameters from the caller's base URI and the entry name. It returns null for formats that are
 * not convertible, and otherwise hands the stream to the converter registered for that format.
 * Failures are reported through the error handler and also yield null, so one bad entry does not
 * stop the others.
 */
using RallaRen.DocumentConversion;
using RallaRen.DocumentConversion.InMemoryOutput;
using System;
using System.IO;

namespace RallaRen
{
    class ZipFile
    {
        // - - - - - private members - - - - -
        private Stream m_data;
        private string m_name;
        private Int64 m_size;
        private DateTime m_dateTime;
        private Int64 m_compressedSize;

        public string Name { get { return m_name; } }
        public Int64 Size { get {return m_size; } }
        public DateTime DateTime { get { return m_dateTime; } }
        public Int64 CompressedSize { get { return m_compressedSize; } }
        // ----------------------------------------------------------
        public ZipFile(Stream inputStream, string name, Int64 size, DateTime dateTime, Int64 compressedSize)
        {
            m_data = inputStream;
            m_name = name;
            m_size = size;
            m_dateTime = dateTime;
            m_compressedSize = compressedSize;
        }

        //==================================================================================
        public Document ConvertToFixedDocument(RequestParameters rp)
        {
            Document attachment = null;
            try
            {
                RequestParameters rpa = RequestParameters.FromBaseUriAndFileName(rp.BaseUri, m_name);

                // Attachment does not support the types of input files
                if (!InputFormatProvider.IsConvertible(rpa.InputFormat))
                {

                    return attachment;
                }

                // The nested converter gets a null profile, so a nested zip skips its
                // HasAttachments update.
                attachment = ConverterManager.Instance.GetConverter(ConverterManager.Instance.ConverterInfoProvider
                    .InputFormatToConverterType(rpa.InputFormat)).ConvertToFixedDocument(m_data, rpa, null);
            }
            catch (Exception ex)
            {
                // Report the error and then continue the rest of the attachments
                ErrorHandler.ReportError(new AttachmentFailedException(m_name, ex));
            }

            return attachment;
        }
    }
}
