using System;
using System.Collections.Generic;
using System.Linq;
using RuleSet = System.Workflow.Activities.Rules.RuleSet;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.SmartPreviews.DAL.Repositories;

namespace RallaRen.Library.ImportRules
{
    /// <summary>
    /// Picks the import rule for a document. The active rules and the filter settings are read
    /// once, when the processor is created.
    /// </summary>
    public class RuleProcessor : IRuleProcessor
    {
        private const string SizeProperty = "size";
        private const string ContentTypeProperty = "contenttype";
        private const string LastModifiedTimeProperty = "lastmodifiedtime";

        private readonly List<Rule> m_Rules;
        private readonly List<FilterSetting> m_FilterSettings;
        private readonly IPreviewDatabaseService m_PreviewDatabaseService;
        private readonly IProcessedDocumentsRepository m_ProcessedDocumentsRepository;
        private readonly IDeletePreviewService m_DeletePreviewService;

        /// <summary>
        /// The workflow rule set the conversion runs with, shared by every processor.
        /// </summary>
        public static RuleSet ConversionRuleSet { get; set; }

        public RuleProcessor(IImportRuleService importRuleService, IPreviewDatabaseService previewDatabaseService,
            IProcessedDocumentsRepository processedDocumentsRepository, IDeletePreviewService deletePreviewService,
            IFilterSettingsService filterSettingsService)
            : this(previewDatabaseService, importRuleService, filterSettingsService)
        {
            m_ProcessedDocumentsRepository = processedDocumentsRepository;
            m_DeletePreviewService = deletePreviewService;
        }

        public RuleProcessor(IPreviewDatabaseService previewDatabaseService, IImportRuleService importRuleService,
            IFilterSettingsService filterSettingsService)
        {
            m_PreviewDatabaseService = previewDatabaseService;
            m_Rules = importRuleService.GetAll().Where(r => r.IsActive).OrderBy(r => r.Order).ToList();
            m_FilterSettings = filterSettingsService.GetFilterSettings().ToList();
            RuleAction.ImportRuleService = importRuleService;
        }

        /// <summary>
        /// A document that a filter setting rules out gets an excluding rule named after the
        /// setting. Otherwise the first rule whose expression matches the URL and whose size, date
        /// and MIME type limits the properties meet.
        /// </summary>
        public Rule GetRule(string url, IDictionary<string, object> properties)
        {
            var filter = m_FilterSettings.FirstOrDefault(f => IsFilteredOut(f, properties));
            if (filter != null)
            {
                return new Rule
                {
                    Action = ActionType.Exclude,
                    Description = string.Format("Filter setting '{0}'", filter.SettingName),
                    State = EntityStates.Unchanged
                };
            }

            return m_Rules.FirstOrDefault(r => r.IsMatch(url) && MeetsLimits(r, properties));
        }

        public Rule ApplyRules(string url, IDictionary<string, object> properties, out string previewErrorIssue)
        {
            Rule rule = GetRule(url, properties);
            if (rule == null)
            {
                previewErrorIssue = string.Format("Document '{0}' does not match any import rule", url);
            }
            else if (rule.Action == ActionType.Exclude)
            {
                previewErrorIssue = string.Format("Document '{0}' was excluded by rule '{1}'", url, rule.Description);
            }
            else
            {
                previewErrorIssue = string.Empty;
            }

            return rule;
        }

        /// <summary>
        /// An excluding setting rules out documents whose property has one of its values; an
        /// including one rules out those whose property has none of them. A missing property rules
        /// nothing out.
        /// </summary>
        private static bool IsFilteredOut(FilterSetting setting, IDictionary<string, object> properties)
        {
            object value;
            if (setting.Values == null || !properties.TryGetValue(setting.SettingName, out value) || value == null)
            {
                return false;
            }

            bool listed = setting.Values.Any(v => string.Equals(v.Trim(), value.ToString(), StringComparison.OrdinalIgnoreCase));
            return setting.Exclude ? listed : !listed;
        }

        private static bool MeetsLimits(Rule rule, IDictionary<string, object> properties)
        {
            object value;
            if (rule.MaxFileSizeKb.HasValue && properties.TryGetValue(SizeProperty, out value) && value != null
                && Convert.ToInt64(value) > rule.MaxFileSizeKb.Value)
            {
                return false;
            }

            if (rule.MinModifiedDate.HasValue && properties.TryGetValue(LastModifiedTimeProperty, out value) && value != null
                && Convert.ToDateTime(value) < rule.MinModifiedDate.Value)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(rule.MimeType) && properties.TryGetValue(ContentTypeProperty, out value) && value != null
                && !string.Equals(rule.MimeType, value.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
    }
}
