/*
 * Processes one crawled file per DoAction call. It first asks the document service whether the
 * file needs work, then applies import rules to decide between exclusion and conversion and to
 * choose the target preview database. It records a pending processed-document row through
 * DatabaseHelper, which removes any earlier preview, and then generates the new preview. Finally
 * it stores an OK row that links to the new container. On failure it stores a Failed row and
 * rethrows. If only the final row cannot be written, the new container is deleted and a
 * DatabaseException is raised. Success, failure and ignored counters accumulate on the instance
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Web;
using RallaRen.Library.ConfigurationStorageDAL;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.DocumentPreviewGenerator.Exceptions;
using RallaRen.Library.Entities;
using RallaRen.Library.Entities.Enums;
using RallaRen.Library.ImportRules;
using RallaRen.Library.ImportRules.Exceptions;
using RallaRen.Longitude;
using RallaRen.Longitude.Converter;
using RallaRen.SmartPreviews.DAL.Repositories;
using Microsoft.Data.SqlClient;
using ConversionResult = RallaRen.Longitude.Import.ConversionResult;
using IFileDocument = RallaRen.Longitude.Import.IFileDocument;
using ProcessedDocument = RallaRen.Library.ConfigurationStorageDAL.Business.ProcessedDocument;

namespace RallaRen.Library.DocumentPreviewGenerator
{
    public class ConvertDocumentsWorker
    {

        #region Private Variables

        private readonly IPreviewStorageFactory m_PreviewStorageFactory;
        private readonly IPreviewGenerator m_PreviewGenerator;
        private readonly TraceSwitch m_ConverterTrace;
        private readonly IRuleProcessor m_RuleProcessor;
        private readonly IPreviewDatabaseService m_PreviewDatabaseService;
        private readonly IReviewService m_ReviewDatabaseService;
        private readonly IDocumentService m_DocumentService;
        /// <summary>
        /// Reset at the start of every DoAction call, so a file that fails early never exposes the
        /// previous file's result.
        /// </summary>
        private ConversionResult m_LastFileConversionResult;
        private readonly IProcessedDocumentsRepository _processedDocumentsRepository;
        private readonly DatabaseHelper m_DatabaseHelper;

        #endregion Private Variables

        #region CTOR

        /// <summary>
        /// The chained private constructor runs first and assigns m_PreviewStorageFactory. This
        /// ordering is required, because the DatabaseHelper built below receives that field.
        /// </summary>
        public ConvertDocumentsWorker(IConfigurationStorage configurationStorage, IPreviewStorageFactory previewStorageFactory,
            IPreviewGenerator previewGenerator, IRuleProcessor ruleProcessor, IPreviewDatabaseService previewDatabaseService,
            IReviewService reviewDatabaseService, IDocumentService documentService, IProcessedDocumentsRepository processedDocumentsRepository)
            : this(configurationStorage, previewStorageFactory, previewGenerator)
        {
            m_RuleProcessor = ruleProcessor;
            m_PreviewDatabaseService = previewDatabaseService;
            m_ReviewDatabaseService = reviewDatabaseService;
            m_DocumentService = documentService;
            _processedDocumentsRepository = processedDocumentsRepository;
            m_DatabaseHelper = new DatabaseHelper(_processedDocumentsRepository, configurationStorage, m_PreviewStorageFactory, m_PreviewDatabaseService, m_ReviewDatabaseService);
        }

        private ConvertDocumentsWorker(IConfigurationStorage configurationStorage, IPreviewStorageFactory previewStorageFactory,
            IPreviewGenerator previewGenerator)
        {
            m_PreviewStorageFactory = previewStorageFactory;
            m_PreviewGenerator = previewGenerator;
            m_ConverterTrace = new TraceSwitch("Convertion Worker", "Log messages from Document Preview Manager");
        }

        #endregion CTOR

        #region Util

        /// <summary>
        /// Returns true only when a new preview was generated and its OK row was stored. It returns
        /// false when validation rejects the file, or when the file is unchanged and the rules
        /// report no issue. Rule failures, exclusions and any conversion or storage error are
        /// thrown.
        /// </summary>
        public bool DoAction(IFileDocument item)
        {
            m_LastFileConversionResult = new ConversionResult();

            DocumentResult conversionStatus;
            // A rejected file returns here without touching TotalFailure. ValidateDocument has
            // already counted it as ignored, except when the service threw.
            if (!ValidateDocument(item, out conversionStatus))
            {
                return false;
            }
            try
            {
                // These keys are the column names handed to ApplyRules. The size entry is the file
                // size divided by 1024 and cast to int.
                var rulesColumns = new Dictionary<string, Object>
                {
                        {"size",(int)(item.FileSize/1024)},
                        {"contentclass", item.ContentClass},
                        {"contenttype", item.ContentType},
                        {"extension", item.OriginalExtension},
                        {"lastmodifiedtime",item.LastModifiedDateTime}
                };
                string previewErrorIssue;
                Rule rule = m_RuleProcessor.ApplyRules(item.DocumentUrl, rulesColumns, out previewErrorIssue);


                if (rule == null)
                {
                    throw new ImportRuleException(previewErrorIssue);
                }
                // An excluded file increments TotalIgnored here. The throw then reaches the outer
                // catch, which also increments TotalFailure.
                if (rule.Action == ActionType.Exclude)
                {
                    TotalIgnored++;
                    throw new ImportRuleException(previewErrorIssue);
                }
                // An unchanged file with no rule issue counts as a success but returns false, so
                // no preview is regenerated. If a rule issue text is present, the unchanged file
                // is reprocessed.
                if (string.IsNullOrEmpty(previewErrorIssue) && ((rule.Action != ActionType.Exclude)
                                                                && (conversionStatus == DocumentResult.DocFoundNotModified)))
                {
                    TotalSuccess++;
                    return false;
                }

                // A rule without a preview database ID looks up ID 0.
                PreviewDatabase previewDatabase = m_PreviewDatabaseService.FindById(rule.PreviewDatabaseId.GetValueOrDefault());
                if (previewDatabase == null)
                {
                    string msg = $"Cannot get information about preview database with ID {rule.PreviewDatabaseId.GetValueOrDefault()} from preview database service";
                    throw new PreviewGeneratorException(msg);
                }

                IPreviewStorage previewStorage = m_PreviewStorageFactory.GetInstance(previewDatabase.ConnectionString);

                int documentContainerId;
                try
                {
                    // This runs before conversion, with deleteReviews false so reviews are kept.
                    // Any earlier preview of the URL is therefore removed even if generation below
                    // fails.
                    m_DatabaseHelper.AddNonprocessedDocument(item.DocumentUrl, item.MD5Hash, item.LastModifiedDateTime, false);
                    m_LastFileConversionResult = m_PreviewGenerator.GenerateDocumentPreview(item.DocumentUrl, item.FilePath, previewStorage);
                    documentContainerId = m_LastFileConversionResult.DocumentPreviewId.Value;
                }
                catch (Exception exc)
                {
                    ProcessedDocument exceptionDoc = new ProcessedDocument
                    {
                        DocumentUri = item.DocumentUrl,
                        ContentSourceId = null,
                        Hash = item.MD5Hash,
                        LastModifiedTime = item.LastModifiedDateTime,
                        PreviewId = null,
                        DocumentStatus = DocumentStatus.Failed
                    };
                    // Recording the failure has its own try, so an error while writing the Failed
                    // row is only logged. The original exception is then rethrown with its stack
                    // intact.
                    try
                    {
                        _processedDocumentsRepository.InsertProcessedDocument(exceptionDoc.ToEntity());
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteError($"Can't update failed document information: {exceptionDoc.DocumentUri}", ex, m_ConverterTrace);
                    }

                    LogHelper.WriteError(exc.Message, $"Can't generate document preview: {item.DocumentUrl}",
                        m_ConverterTrace);
                    throw;
                }

                // ContentSourceId holds the preview database ID.
                // DatabaseHelper.AddNonprocessedDocument later uses it to find the storage and
                // delete this preview when the document is reprocessed.
                ProcessedDocument document = new ProcessedDocument
                {
                    DocumentUri = item.DocumentUrl,
                    ContentSourceId = rule.PreviewDatabaseId,
                    Hash = item.MD5Hash,
                    LastModifiedTime = item.LastModifiedDateTime,
                    PreviewId = documentContainerId,
                    DocumentStatus = DocumentStatus.OK
                };

                try
                {
                    _processedDocumentsRepository.InsertProcessedDocument(document.ToEntity());
                    // The success counter moves only after the row is stored, so a failed insert
                    // counts solely as a failure in the outer catch.
                    TotalSuccess++;
                    return true;
                }
                catch (Exception exc)
                {
                    LogHelper.WriteError($"Can't insert processed document: {document.DocumentUri}", exc, m_ConverterTrace);
                    try
                    {
                        // Removes the just-written container so that no stored preview is left
                        // without a processed-document row. A failure here is only logged, and the
                        // DatabaseException below is still thrown.
                        previewStorage.DeleteDocument(documentContainerId);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.WriteError(
                            $"Can't delete document container from DB. ContainerId = {documentContainerId}", ex,
                            m_ConverterTrace);
                    }
                    throw new DatabaseException(exc.Message);
                }
            }
            catch (Exception exc)
            {
                LogHelper.WriteError("Exception while converting", (exc),
                    m_ConverterTrace);
                // Every exception from the try block lands here, including those thrown by the
                // inner catch blocks and the rule checks.
                TotalFailure++;
                // If the innermost cause is a SqlException, the caller receives a
                // DatabaseException that carries only the outer message. All other exceptions are
                // rethrown unchanged.
                var sqlException = ConverterExceptionManager.GetTheInnerMostException(exc) as SqlException;
                if (sqlException != null)
                    throw new DatabaseException(exc.Message);
                throw;
            }
        }
        #endregion Util

        #region Validate Document
        /// <summary>
        /// Returns true for DocFoundNotModified, DocFoundNotProcessed and DocForceForReprocessing.
        /// DocNotFound and DocFromExcludedContentSource return false and count as ignored. Any
        /// other result returns false without counting.
        /// </summary>
        private bool ValidateDocument(IFileDocument fileDocument, out DocumentResult documentResult)
        {
            bool documentIsValid = false;
            documentResult = DocumentResult.DocNotFound;

            try
            {
                documentResult = m_DocumentService.CheckIfDocumentShouldBeProcessed(fileDocument.DocumentUrl, fileDocument.MD5Hash, fileDocument.LastModifiedDateTime, fileDocument.ContentSource);

                switch (documentResult)
                {
                    case DocumentResult.DocNotFound:
                        TotalIgnored++;
                        LogHelper.WriteInfo(
                            string.Format("File {0} is an out dated document and hence ignored.", fileDocument.DocumentUrl),
                            m_ConverterTrace);
                        break;
                    // Treated as valid so the import rules still run; DoAction then stops early
                    // unless a rule reports an issue.
                    case DocumentResult.DocFoundNotModified:
                        documentIsValid = true;
                        LogHelper.WriteVerbose(
                            string.Format("File {0} has not been modified since last crawl and hence ignored.",
                                fileDocument.DocumentUrl), m_ConverterTrace);
                        break;
                    case DocumentResult.DocFoundNotProcessed:
                        documentIsValid = true;
                        break;
                    case DocumentResult.DocFromExcludedContentSource:
                        TotalIgnored++;
                        LogHelper.WriteVerbose(
                            string.Format("File {0} is from an Excluded content source and hence ignored.",
                                fileDocument.DocumentUrl), m_ConverterTrace);
                        break;
                    case DocumentResult.DocForceForReprocessing:
                        documentIsValid = true;
                        break;
                }
            }
            catch (Exception exception)
            {
                WriteLogMessage(exception, fileDocument.FilePath, "ValidateDocument");
            }
            return documentIsValid;
        }
        /// <summary>
        /// Builds a multi-line warning: the function name, the file path when not null, the
        /// message, the stack trace and the first inner exception's message only.
        /// </summary>
        private void WriteLogMessage(Exception exception, string filePath, string functionName)
        {
            var sb = new StringBuilder();
            sb.Append(functionName + Environment.NewLine);
            if (filePath != null)
            {
                sb.Append("File : " + filePath + Environment.NewLine);
            }
            sb.Append("Message: " + exception.Message + Environment.NewLine);
            sb.Append("Stacktrace: " + exception.StackTrace);
            if (exception.InnerException != null)
            {
                sb.Append(Environment.NewLine + "Inner Exception : " + exception.InnerException.Message);
            }
            LogHelper.WriteWarning(sb.ToString(), m_ConverterTrace);
        }

        #endregion Validate Document

        #region Properties

        /// <summary>
        /// Only this class sets the counters, and the shown code never resets them, so they total
        /// every call made on this instance.
        /// </summary>
        public int TotalSuccess { get; private set; }
        public int TotalFailure { get; private set; }
        public int TotalIgnored { get; private set; }

        public ConversionResult LastFileConversionResult => m_LastFileConversionResult;
        #endregion Properties

    }
}
