using System;
using System.Collections.Generic;
using RallaRen.Library.Domain.Services;
using RallaRen.Library.Domain.Services.Interfaces;
using RallaRen.Library.Entities;
using RallaRen.Library.ImportRules;
using Xunit;

namespace Contracts.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("http://server/docs/*", true)]
        [InlineData("http://server/docs/", false)]
        [InlineData("http://server/*/docs/*", false)]
        [InlineData("docs/*", false)]
        public void StartsWithRuleNeedsAbsoluteUrlWithOneTrailingStar(string expression, bool valid)
        {
            var rule = new Rule { Expression = expression, ComparisonType = ComparisonType.StartsWith };
            string message;
            Assert.Equal(valid, rule.Validate(out message));
            Assert.Equal(valid, Rule.EndsWithStar(expression) && Rule.OnlyOneStar(expression) && Rule.MatchesStartsWithTemplate(expression));
            Assert.Equal(valid, message == string.Empty);
        }

        [Fact]
        public void RegularExpressionRuleMustParse()
        {
            string message;
            Assert.True(new Rule { Expression = @"\.pdf$", ComparisonType = ComparisonType.RegularExpression }.Validate(out message));
            Assert.False(new Rule { Expression = "(docs", ComparisonType = ComparisonType.RegularExpression }.Validate(out message));
            Assert.Contains("(docs", message);
        }

        [Fact]
        public void ImportRuleServiceSavesNothingWhenOneRuleIsInvalid()
        {
            var repository = new MemoryRules();
            var service = new ImportRuleService(repository);
            var rules = new List<Rule>
            {
                new Rule { Expression = "http://server/a/*" },
                new Rule { Expression = "http://server/b" }
            };

            Assert.Throws<EntityValidationException>(() => service.Save(rules));
            Assert.Empty(repository.Items);
        }

        private static RuleProcessor CreateProcessor(MemoryRules rules, params FilterSetting[] filters)
        {
            var filterRepository = new MemoryFilterSettings();
            filterRepository.Items.AddRange(filters);
            var previewDatabases = new PreviewDatabaseService(new MemoryPreviewDatabases(), null, rules, new MemorySettings());
            return new RuleProcessor(previewDatabases, new ImportRuleService(rules), new FilterSettingsService(filterRepository));
        }

        [Fact]
        public void RuleProcessorTakesFirstActiveMatchingRuleWithinItsLimits()
        {
            var rules = new MemoryRules();
            rules.Items.Add(new Rule { Order = 3, IsActive = true, Expression = "HTTP://server/*", Action = ActionType.GenerateOnTheFly, PreviewDatabaseId = 2 });
            rules.Items.Add(new Rule { Order = 1, IsActive = false, Expression = "http://server/docs/*", Action = ActionType.Remove });
            rules.Items.Add(new Rule { Order = 2, IsActive = true, Expression = "http://server/docs/*", Action = ActionType.IndexedStaticDocuments, MaxFileSizeKb = 100, PreviewDatabaseId = 1 });
            var processor = CreateProcessor(rules);

            Assert.Equal(1, processor.GetRule("http://server/docs/a.doc", new Dictionary<string, object> { { "size", 50 } }).PreviewDatabaseId);
            Assert.Equal(2, processor.GetRule("http://server/docs/a.doc", new Dictionary<string, object> { { "size", 500 } }).PreviewDatabaseId);

            string issue;
            Assert.Null(processor.ApplyRules("http://other/a.doc", new Dictionary<string, object>(), out issue));
            Assert.Contains("does not match", issue);
            Assert.NotNull(processor.ApplyRules("http://server/a.doc", new Dictionary<string, object>(), out issue));
            Assert.Equal(string.Empty, issue);
        }

        [Fact]
        public void FilterSettingExcludesDocument()
        {
            var rules = new MemoryRules();
            rules.Items.Add(new Rule { Order = 1, IsActive = true, Expression = @".*", ComparisonType = ComparisonType.RegularExpression, Action = ActionType.IndexedStaticDocuments });
            var processor = CreateProcessor(rules, new FilterSetting { Exclude = true, SettingName = "extension", Values = new[] { ".tmp" } });

            string issue;
            Assert.Equal(ActionType.Exclude, processor.ApplyRules("http://server/a.tmp", new Dictionary<string, object> { { "extension", ".TMP" } }, out issue).Action);
            Assert.Contains("excluded", issue);
            Assert.Equal(ActionType.IndexedStaticDocuments, processor.GetRule("http://server/a.doc", new Dictionary<string, object> { { "extension", ".doc" } }).Action);
        }

        [Fact]
        public void PreviewDatabaseServiceRefusesDeletingUsedDatabaseAndAzureCreation()
        {
            var rules = new MemoryRules();
            rules.Items.Add(new Rule { PreviewDatabaseId = 7 });
            var databases = new MemoryPreviewDatabases();
            var settings = new MemorySettings { Storage = RallaRen.SmartPreviews.DAL.Repositories.StorageType.Azure };
            IPreviewDatabaseService service = new PreviewDatabaseService(databases, null, rules, settings);

            Assert.Throws<Exception>(() => service.Delete(7));
            service.Delete(8);
            Assert.Equal(new[] { 8 }, databases.Deleted);
            Assert.Throws<InvalidOperationException>(() => service.Create(new PreviewDatabase { ConnectionString = "Data Source=x;Initial Catalog=P" }, (a, b, c, d) => { }));
        }
    }
}
