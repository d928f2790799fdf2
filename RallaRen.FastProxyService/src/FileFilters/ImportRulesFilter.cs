/*
 * Applies import rules to a crawled file: finds the rule matching its URL and properties, then
 * decides whether to process it and which preview deletion to request. A preview status at or
 * above ForceToPreview overrides rule evaluation. Otherwise a missing rule or an Exclude/Remove
 * rule rejects the document, and a rule pointing at a different preview database than the one
 * recorded for the document requests deletion of the cached preview only. Exceptions in the rule
 * branch are logged and rethrown.
 */
using RallaRen.CewsFileFilter;
using RallaRen.CewsFileFilter.FileFilters;
using System;
using System.Collections.Generic;
using RallaRen.Library.Entities;
using RallaRen.Library.ImportRules;
using RallaRen.SmartPreviews.DAL.Repositories;
using log4net;

namespace RallaRen.FastProxyService.FileFilters
{
    public class ImportRulesFilter : IFileFilter
    {
        private readonly ILog m_Logger = LogManager.GetLogger(typeof(ImportRulesFilter));
        private readonly IRuleProcessor m_RulesProcessor;
        private readonly IProcessedDocumentsRepository _processedDocumentsRepository;

        public ImportRulesFilter(IRuleProcessor rulesProcessor, IProcessedDocumentsRepository processedDocumentsRepository)
        {
            m_RulesProcessor = rulesProcessor;
            _processedDocumentsRepository = processedDocumentsRepository;
        }

        /// <summary>
        /// The rule lookup runs on every file, even when the preview status later overrides it,
        /// because GetRule can rewrite the "extension" entry in the properties dictionary, which is
        /// copied back onto the item.
        /// </summary>
        public FileFilterResult ApplyFilter(FileItem fileItem)
        {
            //Parse additional properties
            var additionalParams = fileItem.GetPropertiesDictionary();
            
            //Select matching rule for the document
            Rule matchingRule = m_RulesProcessor.GetRule(fileItem.Url, additionalParams);
            
            //Extension may be changed during GetRule execution, because of document Enhancers.
            if (additionalParams.ContainsKey("extension"))
                fileItem.Extension = additionalParams["extension"].ToString();
            
            var result = new FileFilterResult();
            // Statuses are compared as integers, so every value from ForceToPreview upward counts
            // as an override. Only ForceToBeRemoved and ForceToBeRemovedChunk reject the document;
            // any other override keeps the defaults (process, no deletion) whatever the rule says.
            if (fileItem.PreviewStatusValue >= (int)PreviewStatus.ForceToPreview)
            {
                result.Message.AppendLine(string.Format("Document '{0}' had Preview Status overwritten with '{1}'", fileItem.Url, fileItem.PreviewStatusValue));

                //Update DeletePreviewAction only. Further checks are not required.
                if (fileItem.PreviewStatusValue == (int) PreviewStatus.ForceToBeRemoved)
                {
                    result.ProcessDocument = false;
                    result.DeletePreviewAction = DeletePreviewAction.DeleteAll;
                }
                else if (fileItem.PreviewStatusValue == (int) PreviewStatus.ForceToBeRemovedChunk)
                {
                    result.ProcessDocument = false;
                    result.DeletePreviewAction = DeletePreviewAction.MarkDeletedInChunk;
                }
            }
            else
            {
                try
                {
                    // An unmatched document is rejected and its previews are deleted except
                    // reviews.
                    if (matchingRule == null)
                    {
                        result.Message.AppendLine(string.Format("Document '{0}' is not match any Rule", fileItem.Url));
                        result.DeletePreviewAction = DeletePreviewAction.DeleteAllExceptReviews;
                        result.ProcessDocument = false;
                    }
                    else
                    {
                        if (matchingRule.Action == ActionType.Exclude || matchingRule.Action == ActionType.Remove)
                        {
                            string message = string.Format("Document '{0}' was excluded by Rule {1}", fileItem.Url, matchingRule.Description);
                            m_Logger.Debug(message);
                            result.Message.AppendLine(message);
                            result.ProcessDocument = false;
                            // Exclude keeps reviews; Remove deletes everything.
                            result.DeletePreviewAction = matchingRule.Action == ActionType.Exclude ? DeletePreviewAction.DeleteAllExceptReviews : DeletePreviewAction.DeleteAll;
                        }
                    }

                    //We need to check wheter the preview was not added to the other repository and added to the current one, in this case deletion command of all but review documents will be sent to the ProcessedDocuments DB server, where the preview was originaly added, therefore the current one will contain the document without reference in ProcessedDocuments
                    if (matchingRule != null)
                    {
                        // This check also runs after an exclusion; when it triggers it replaces
                        // the earlier DeleteAll or DeleteAllExceptReviews with DeleteOnlyPreview
                        // while leaving ProcessDocument as set above.
                        if (matchingRule.PreviewDatabaseId.HasValue)
                        {
                            var processedDocument = _processedDocumentsRepository.GetProcessedDocument(fileItem.Url);
                            if (processedDocument != null)
                            {
                                if (processedDocument.ContentSourceId.HasValue)
                                {
                                    if (processedDocument.PreviewId.HasValue)
                                    {
                                        // Triggers only when a stored record exists with both a
                                        // content source and a preview id, and that content source
                                        // differs from the rule's preview database, e.g. stored 3,
                                        // rule 5.
                                        if (processedDocument.ContentSourceId.Value != matchingRule.PreviewDatabaseId.Value)
                                        {
                                            result.DeletePreviewAction = DeletePreviewAction.DeleteOnlyPreview;
                                            result.Message.AppendLine(string.Format("Preview database for document '{0}' was changed", fileItem.Url));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    m_Logger.Warn("Error during applying import rules", exc);
                    // Bare throw rethrows the original exception with its stack trace after
                    // logging.
                    throw;
                }
            }
            return result;
        }
    }
}
