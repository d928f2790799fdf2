/*
 * Turns import records into file documents and manages the files behind them: Create wraps a bare
 * path, CreateFileDocument reads a data row's columns, and Deserialize reads an XML metadata file
 * and then locates the document file it names. ExcludeFile, HandleBrokenFile and
 * CheckIfFileIsNestedFile delete the file on disk and log why through m_TraceSwitch. The row
 * reader and the XML reader look up values by the same field-name constants, such as
 * DocumentUrlFieldName and HashFieldName.
 */
namespace RallaRen.Longitude.Import
{
    using System;
    using System.Data;
    using System.IO;
    using System.Security.Cryptography;
    using System.Xml;

    using Longitude.Search.Schema;

    public class FileDocumentFactory : global::RallaRen.Longitude.Import.BaseFileDocumentFactory
    {
        /// <summary>
        /// Size of the buffer that Deserialize fills from the BinHex hash element; every hash read
        /// from XML gets an array of exactly this length.
        /// </summary>
        private const int HashLength = 16;
        public override IFileDocument Create(string path)
        {
            // The factory's MetadataFileExtension is copied onto each new document.
            return new FileDocument(path){MetadataFileExtension =  MetadataFileExtension};
        }

        protected override void ExcludeFile(string file, string fileContentType, string fileContentClass, string path)
        {
            // The file is deleted before the log entry is written, so if Delete throws, nothing is
            // logged and the exception reaches the caller. In the message, {3} is the document
            // path and {1} and {2} are the excluded type and class.
            File.Delete(file);
            LogHelper.WriteInfo(string.Format("File {0} containing document {3} deleted because its content type ({1}) or content class ({2}) is excluded",
                                              Path.GetFileName(file), fileContentType, fileContentClass, path), m_TraceSwitch);
        }

        protected override void HandleBrokenFile(Exception exception, string fileName)
        {
            // Errors from logging or deleting are caught and logged, so a file that cannot be
            // removed does not abort the caller; that file then stays on disk.
            try
            {
                LogHelper.WriteError(string.Format("An error has occured during processing file {0}. Error message is: {1}", 
                                         fileName, exception.ToString()), m_TraceSwitch);
                File.Delete(fileName);
                LogHelper.WriteInfo(string.Format("File {0} deleted", fileName), m_TraceSwitch);
            }
            catch (Exception e)
            {
                LogHelper.WriteError(string.Format("An error has occured during deleting broken file. Error message is: {0}", 
                                         e.ToString()), m_TraceSwitch);
            }
        }
        
        protected override bool CheckIfFileIsNestedFile(string file, DataRow drDocIDs)
                                              {
                                                  bool result = false;
                                                  FileInfo fileInfo = new FileInfo(file);
                                                  // A file whose length differs from the row's Size
                                                  // column is treated as nested and deleted; e.g. Size
                                                  // 2048 with a 4096-byte file returns true, while
                                                  // equal sizes return false and leave the file. Size
                                                  // must hold an integer string, because a DBNull or
                                                  // empty value makes long.Parse throw.
                                                  if(fileInfo.Length != long.Parse(drDocIDs["Size"].ToString()))
                                                  {
                                                      File.Delete(file);
                                                      result = true;
                                                      LogHelper.WriteInfo(string.Format("File {0} containing document {1} deleted because it is a nested file",
                                              file, drDocIDs[DocumentUrlFieldName]), m_TraceSwitch);
                                                      
                                                  }
                                                  return result;
                                              }

        protected override IFileDocument CreateFileDocument(DataRow drDocumentProperties, int sessionID)
        {
            System.DateTime modTime = System.DateTime.MinValue;

            // Both the old and the new URL are read from the same DocumentUrl column.
            string oldDocumentURL = drDocumentProperties[DocumentUrlFieldName].ToString();
            string newDocumentURL = drDocumentProperties[DocumentUrlFieldName].ToString();

            string sourceName = drDocumentProperties[ContentSourceNameFieldName].ToString();
            string contentType = drDocumentProperties[ContentTypeFieldName].ToString();
            string contentClass = drDocumentProperties[ContentClassFieldName].ToString();

            byte[] hash = null;
            // The hash column is optional: when the table lacks it or the value is DBNull, the
            // document gets a null hash.
            if (drDocumentProperties.Table.Columns.Contains(HashFieldName) && drDocumentProperties[HashFieldName] != DBNull.Value)
            {
                hash = (byte[])drDocumentProperties[HashFieldName];
            }
            // The modification time may be stored either as a DateTime or as a file time; with no
            // such column or value it stays DateTime.MinValue.
            if (drDocumentProperties.Table.Columns.Contains(LastModifiedTimeFieldName) && drDocumentProperties[LastModifiedTimeFieldName] != DBNull.Value)
            {
                if(drDocumentProperties.Table.Columns[LastModifiedTimeFieldName].DataType == typeof(DateTime))
                {
                    modTime = (DateTime)drDocumentProperties[LastModifiedTimeFieldName];
                }
                else
                {
                    // Masking with Int64.MaxValue clears the sign bit, so FromFileTimeUtc, which
                    // rejects negative file times, always gets a non-negative value.
                    modTime = DateTime.FromFileTimeUtc(((long)drDocumentProperties[LastModifiedTimeFieldName]) & Int64.MaxValue);
                }
        }

            string filePath = drDocumentProperties[FilePathFieldName].ToString();

            // The identifier column is converted to a string and must hold a GUID; otherwise the
            // Guid constructor throws a FormatException.
            return new FileDocument(new Guid(Convert.ToString(drDocumentProperties[ManagedProperties.LongitudeIdentifierSchemaName])), oldDocumentURL, filePath, newDocumentURL, sourceName, modTime, sessionID, contentType, hash, contentClass);
        }


        public override IFileDocument Deserialize(string sFilePath, string baseDirectory)
        {
            // These are the defaults for missing elements: an empty Guid and empty strings, the
            // current local time, session 0 and a null hash.
            Guid identifier = Guid.Empty;
            String sOldDocumentURL = String.Empty;
            String sDocumentURL = String.Empty;
            String sNewDocumentURL = String.Empty;
            String sSourceName = String.Empty;
            DateTime lastModifiedTime = DateTime.Now;
            int       sessionID = 0;
            string contentType = string.Empty;
            string contentClass = string.Empty;
            byte[] hash = null;
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(sFilePath))
            {
                // Each ReadElementContentAsString call consumes its whole element and moves on, so
                // only the default branch needs an explicit Read to keep the loop advancing.
                while (!reader.EOF)
                {
                    switch (reader.Name)
                    {
                        case "LongitudeIdentifier":
                            string identifierString = reader.ReadElementContentAsString();
                            identifier = new Guid(identifierString);
                            break;

                        case "DocumentUrl":
                            sOldDocumentURL = reader.ReadElementContentAsString();
                            break;

                        // The field-name constants can serve as case labels because C# requires
                        // constant labels. This element holds the local document file path that is
                        // checked below.
                        case FilePathFieldName:
                            sDocumentURL = reader.ReadElementContentAsString();
                            break;

                        case HashFieldName:
                            // A fresh HashLength-byte buffer is filled from the BinHex text, and
                            // the call reads at most that many bytes.
                            hash = new byte[HashLength];
                            reader.ReadElementContentAsBinHex(hash, 0, HashLength);
                            break;

                        case ContentSourceNameFieldName:
                            sSourceName = reader.ReadElementContentAsString();
                            break;

                        case ContentTypeFieldName:
                            contentType = reader.ReadElementContentAsString();
                            break;

                        case ContentClassFieldName:
                            contentClass = reader.ReadElementContentAsString();
                            break;

                        case "LastModifiedDateTime":
                            // Convert.ToDateTime parses the text with the current culture's date
                            // format.
                            lastModifiedTime = System.Convert.ToDateTime(reader.ReadElementContentAsString());
                            break;

                        case "SessionId":
                            sessionID = (int) System.Convert.ToInt64(reader.ReadElementContentAsString());
                            break;

                        default:
                            reader.Read();
                            break;
                    }
                }
            }

            // When the recorded path no longer exists, the same file name is tried under
            // baseDirectory; e.g. a recorded path ending in abc.doc becomes baseDirectory\abc.doc
            // if that file exists, otherwise FileNotFoundException is thrown with the recorded
            // path.
            if(File.Exists(sDocumentURL) == false)
            {
                if(File.Exists(Path.Combine(baseDirectory, Path.GetFileName(sDocumentURL))))
                {
                    sDocumentURL = Path.Combine(baseDirectory, Path.GetFileName(sDocumentURL));
                }
                else
                {
                    throw new FileNotFoundException(string.Format("Document file \"{0}\" does not exist.", sDocumentURL));
                }
            }

            // A missing or zero SessionId is recovered from the document file name. The ghosted
            // session id and content type parsed with it are discarded, so the content type from
            // the XML is kept.
            if(sessionID == 0)
            {
                Guid ghostedSessionId;
                string parsedContentType;
            
                BaseFileDocument.ParseFileName(sDocumentURL, out sessionID, out ghostedSessionId, out parsedContentType);
            }

            FileDocument fileDocument = new FileDocument(identifier, sOldDocumentURL, sDocumentURL, sNewDocumentURL, sSourceName, lastModifiedTime, sessionID, contentType, hash, contentClass);

            return fileDocument;
        }

    }
}
