#region Using Directives

using System.Collections.Generic;
using System.Linq;
using RallaRen.DocumentConversion;
using System;
using RallaRen.Library.ConfigurationStorageDAL;

#endregion

namespace RallaRen.Longitude.Import
{
    /// <summary>
    /// This class facilitates the OCR operations for importer
    /// </summary>
    public class OCRManager
    {
        /// <summary>
        /// The field is static, so every new instance replaces the storage used by all existing
        /// instances.
        /// </summary>
        static IConfigurationStorage m_Storage;

        public OCRManager(IConfigurationStorage storage)
        {
            m_Storage = storage;
        }
        /// <summary>
        /// call the storage provider function to get the OCR supporting file types
        /// </summary>
        public List<string> GetOCRSupportingFileTypes()
        {
            return m_Storage.GetOCRSupportingFileTypes();
        }

        /// <summary>
        /// This function enable ocr on file types listed in globalsettings.xml
        /// </summary>
        public void RegisterFileExtensionsForOCR(List<string> extensions)
        {            
            // Turns on DoOCR for each per-format setting whose type matches the extension;
            // settings are never switched off here.
            extensions.ForEach(ext =>
                {
                    // Where is used only for its side effect, and ToList forces it to run over
                    // every item; without ToList nothing would change.
                    Settings.Default.Configuration.PerFormatSettings.Where(item =>
                    {
                        // A dummy file name lets InputFormatProvider resolve the format from the
                        // extension alone, e.g. "pdf" becomes "test.pdf".
                        if (item.Type.Equals(InputFormatProvider.FromFileName("test." + ext)))
                        {
                            item.DoOCR = Boolean.Parse("true");
                            return true;
                        }
                        return false;
                    }).ToList();
                }
            );
        }

        /// <summary>
        /// Lower-cases the extension first, so "PDF" and "pdf" give the same answer; a null
        /// extension throws.
        /// </summary>
        public bool IsFileTypeSupported(String extension)
        {
            InputFormat format = InputFormatProvider.FromFileName("test." + extension.ToLower());
            // Formats that resolve to Unknown or OtherDoOCR count as unsupported.
            return (format != InputFormat.Unknown && format != InputFormat.OtherDoOCR);
        }

        /// <summary>
        /// call the storage provider function to add given file type to ocr supporting types
        /// </summary>

        public void AddOCRSupportingFileType(string fileType)
        {
            m_Storage.AddOCRFileType(fileType);
        }
        
        /// <summary>
        /// call the storage provider function to remove given file type from ocr supporting types
        /// </summary>
        public void RemoveOCRSupportingFileType(String fileType)
        {
            m_Storage.DeleteOCRFileType(fileType);
        }

        /// <summary>
        /// call the function to enable or disable ocr support for given file type
        /// Note: storage support check box check and uncheck
        /// </summary>
        public void SetFileExtensionOCRStatus(String fileType, bool status)
        {
            // true adds the type to storage, false removes it, matching a checked or unchecked
            // box.
            if (status)
            {
                m_Storage.AddOCRFileType(fileType);
            }
            else
            {
                m_Storage.DeleteOCRFileType(fileType);
            }
        }
    }
    
}
