/*
 * Declares the operations of the configuration store. They cover lookups of parameters, the search
 * service type and preview mappings by document URI, and export file records keyed by Guid. They
 * also cover the list of OCR file extensions, and reading and writing alternate mappings as a
 * whole DataSet.
 */
using System;
using System.Collections.Generic;
using RallaRen.Library.ConfigurationStorageDAL.Business;
using RallaRen.Library.DAL.Interface;

namespace RallaRen.Library.ConfigurationStorageDAL
{
    /// <summary>
    /// The configuration database: parameters, content source mappings, export files and OCR file
    /// types.
    /// ConfigurationStorageFactory gives the SQL Server implementation, SQLConfigurationStorage.
    /// </summary>
    public interface IConfigurationStorage
    {
        string GetConfigurationParameterValue(string parameterName);
        SearchServiceType GetSearchServiceType();
        ContentSourcePreviewMapping GetContentSourcePreviewMappingByDocumentUri(string documentUri);
        /// <summary>
        /// The caller supplies the Guid, and SaveFile, ReportFileProcessingError, GetFile and
        /// DeleteFile take the same fileId to address that record.
        /// </summary>
        void AddFileProcessingRecord(Guid fileId);
        void SaveFile(Guid fileId, byte[] data);
        void ReportFileProcessingError(Guid fileId, string errorMessage);
        ExportResult GetFile(Guid fileId);
        void DeleteFile(Guid fileId);
        List<string> GetOCRSupportingFileTypes();
        void AddOCRFileType(string extension);
        void DeleteOCRFileType(string extension);
        System.Data.DataSet GetAllAlternateMapping();
        void UpdateAlternateMapping(System.Data.DataSet dataSet);
    }
}
