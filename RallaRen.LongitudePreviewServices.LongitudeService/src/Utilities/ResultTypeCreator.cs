/*
 * Registers site-collection search result types that render matching documents with the preview
 * item display template, and deletes them again. Creation takes the item template's JS file from
 * the gallery folder that DisplayTemplateUpdater uses. It then builds rules, first eight built-in
 * file-type rules and then a FileType equals "rtf" rule. Each type is added through a
 * ResultItemTypeManager for the site's default search proxy, and names already present are
 * skipped. Clearing deletes each type whose name appears in the shared name list. Some search
 * library members are reached only through reflection on non-public fields and properties.
 */
namespace RallaRen.LongitudePreviewServices.LongitudeService.Utilities
{
    using Microsoft.Office.Server.Search.Administration;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    internal class ResultTypeCreator
    {
        /// <summary>
        /// Index 0 is the built-in file-type result type and index 1 the rtf one; ClearResultType
        /// deletes types with either name.
        /// </summary>
        static readonly string[] ResultTypeNames = new string[] { "Smart Previews Result Type", "Smart Previews Result Type (custom extensions)" };

        private SPSite site;
        public SPSite Site
        {
            get
            {
                return this.site;
            }
            set
            {
                this.site = value;
            }
        }

        /// <summary>
        /// The localized name of the template's managed property mapping field, resolved in the
        /// root web's language.
        /// </summary>
        internal static String ManagePropertyMapping_Source = "$Resources:Microsoft.Office.Server.Search,TemplateCol_ManagedPropertyMapping_Name";
        internal static String DefaultResultTypeResourceFile = "Microsoft.Office.Server.Search";

        internal ResultTypeCreator(SPSite site)
        {
            Site = site;
        }

        internal void CreateResultType()
        {
            // resultTypeName is updated before each creation so the wrapped error names the result
            // type that failed.
            string resultTypeName = ResultTypeNames[0];
            try
            {
                var masterPageGalleryResource = SPUtility.GetLocalizedString(DisplayTemplateUpdater.MasterPageGallerySource, DisplayTemplateUpdater.DefaultDisplayTemplateResourceFile, Site.RootWeb.Language);
                var masterPageGallery = Site.RootWeb.Lists[masterPageGalleryResource];
                var searchFolder = masterPageGallery.RootFolder.SubFolders[DisplayTemplateUpdater.DisplayTemplates].SubFolders[DisplayTemplateUpdater.Search];
                // Returns null when no JS file matches; the later use of its Url then throws, and
                // the catch wraps that.
                var displayTemplate = ExtractJSFileFromGeneratedFile(masterPageGallery, searchFolder);
                var rules = new PropertyRule[] {CommonPropertyRule("Word"),
                    CommonPropertyRule("Excel"),
                    CommonPropertyRule("PowerPoint"),
                    CommonPropertyRule("PDF"),
                    CommonPropertyRule("Text"),
                    CommonPropertyRule("Email"),
                    CommonPropertyRule("Image"),
                    CommonPropertyRule("ZIP")
                };

                // The site field is passed here, the same object as the Site property.
                CreateResultType(site, resultTypeName, displayTemplate, rules);
                resultTypeName = ResultTypeNames[1];
                // The rtf rule is a separate result type, so it is matched independently of the
                // eight built-in rules.
                var customRtfExtensionRule = new PropertyRule("FileType", GetDefaultOperator(PropertyRuleOperator.DefaultOperator.IsEqual));
                customRtfExtensionRule.AddValue("rtf"); 
                CreateResultType(site, resultTypeName, displayTemplate, new[] {customRtfExtensionRule });

            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Creation of result type failed for result type {0}", resultTypeName), e);
            }
        }

        /// <summary>
        /// Scans every item with the preview item title and keeps the last one whose URL contains
        /// ".js" after the first character.
        /// </summary>
        private SPFile ExtractJSFileFromGeneratedFile(SPList masterPageGallery, SPFolder searchFolder)
        {
            SPFile file = null;
            var query = new SPQuery();
            query.Folder = searchFolder;
            query.Query = DisplayTemplateUpdater.PreviewItemQuery;
            foreach (SPListItem item in masterPageGallery.GetItems(query))
            {
                if (item.Url.ToLower().IndexOf(".js") > 0)
                    file = item.File;
            }
            return file;
        }

        #region Internal Methods
        internal void ClearResultType()
        {
            // The proxy is fetched twice; a missing service context throws inside the helper
            // before this null check.
            if (GetSearchServiceApplicationProxy(site) == null)
                throw new Exception("The found search service application doesn't implement the ISearchSiteAdministrationServiceApplication interface. Cannot create result type");
            var manager = new ResultItemTypeManager(GetSearchServiceApplicationProxy(site));
            var owner = new SearchObjectOwner(SearchObjectLevel.SPSite, site.RootWeb);
            var resultItemTypes = manager.GetResultItemTypes(owner, true);
            foreach (ResultItemType type in resultItemTypes)
            {
                // Only types named in ResultTypeNames are deleted; other site-level result types
                // are left alone.
                if (ResultTypeNames.Contains(type.Name))
                    manager.DeleteResultItemType(type);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Creation is skipped if a type with this exact name already exists at site level, so
        /// activating again does not create duplicates.
        /// </summary>
        private void CreateResultType(SPSite site, string name, SPFile displayTemplate, PropertyRule[] rules)
        {
            if (GetSearchServiceApplicationProxy(site) == null)
                throw new Exception("The found search service application doesn't implement the ISearchSiteAdministrationServiceApplication interface. Cannot create result type");
            var manager = new ResultItemTypeManager(GetSearchServiceApplicationProxy(site));
            var owner = new SearchObjectOwner(SearchObjectLevel.SPSite, site.RootWeb);
            var resultItemTypes = manager.GetResultItemTypes(owner, true);
            foreach (ResultItemType type in resultItemTypes)
            {
                if (type.Name == name)
                    return;
            }

            var rit = new ResultItemType(owner);
            rit.Name = name;
            // The "~sitecollection/" prefix makes the template URL relative to the site collection
            // root.
            rit.DisplayTemplateUrl = "~sitecollection/" + displayTemplate.Url;
            rit.SourceID = Guid.Empty;
            var localizedResource = SPUtility.GetLocalizedString(ManagePropertyMapping_Source, DefaultResultTypeResourceFile, site.RootWeb.Language);
            // The raw mapping text of the template's list item is converted to a plain property
            // list; a missing field value makes ToString throw.
            rit.DisplayProperties = ParseManagePropertyMappings(displayTemplate.ListItemAllFields[localizedResource].ToString());
            rit.Rules = new PropertyRuleCollection(new List<PropertyRule>(rules));
            // This property is set by reflection instead of a direct assignment.
            typeof(ResultItemType).GetProperty("OptimizeForFrequentUse").SetValue(rit, true);
            manager.AddResultItemType(rit);
        }

        /// <summary>
        /// Example: "'Title':'Title','X':'A;B'" loses its quotes, is split on commas, keeps the
        /// text after each last colon, and turns semicolons into commas, giving "Title,A,B". An
        /// entry whose only colon is first or last is kept whole.
        /// </summary>
        private string ParseManagePropertyMappings(string mappings)
        {
            var propertyMappings = mappings.Replace("'", "").Replace("\"", "").Split(',');
            for (int i = 0; i < propertyMappings.Length; i++)
            {
                if (propertyMappings[i].Contains(":"))
                {
                    var indexOfLastColon = propertyMappings[i].LastIndexOf(':');
                    if (indexOfLastColon > 0 && indexOfLastColon < propertyMappings[i].Length - 1)
                        propertyMappings[i] = propertyMappings[i].Substring(indexOfLastColon + 1);
                }
                //the js code uses semicolon in place of comma
                propertyMappings[i] = propertyMappings[i].Replace(";", ",");
            }

            return String.Join(",", propertyMappings);
        }

        /// <summary>
        /// Reads a non-public static field named after the content type; an unknown name makes
        /// GetField return null, and GetValue then throws.
        /// </summary>
        private PropertyRule CommonPropertyRule(string typeOfContent)
        {
            return (PropertyRule)typeof(PropertyRule.MappedPropertyRules).GetField(typeOfContent, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Looks the operator up in a non-public static dictionary; an operator missing from it
        /// throws KeyNotFoundException.
        /// </summary>
        static PropertyRuleOperator GetDefaultOperator(PropertyRuleOperator.DefaultOperator op)
        {
            return ((Dictionary<PropertyRuleOperator.DefaultOperator, PropertyRuleOperator>)typeof(PropertyRuleOperator).GetProperty("DefaultOperators", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[op];
        }

        private PropertyRule CustomPropertyRule(string propertyName, PropertyRuleOperator.DefaultOperator propertyOperator, string[] values)
        {
            var defaultOperators = (Dictionary<PropertyRuleOperator.DefaultOperator, PropertyRuleOperator>)typeof(PropertyRuleOperator).GetProperty("DefaultOperators", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return new PropertyRule(propertyName, defaultOperators[propertyOperator]) { PropertyValues = new List<string>(values) };
        }

        /// <summary>
        /// Returns null when the default proxy is not a SearchServiceApplicationProxy, and throws
        /// when the site has no service context.
        /// </summary>
        private SearchServiceApplicationProxy GetSearchServiceApplicationProxy(SPSite site)
        {
            SPServiceContext context = SPServiceContext.GetContext(site);
            if (context != null)
            {
                return context.GetDefaultProxy(typeof(SearchServiceApplicationProxy)) as SearchServiceApplicationProxy;
            }
            throw new Exception("Search Service Application is not found for given site in creation of result type");
        }
        #endregion
    }
}
