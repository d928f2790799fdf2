// Stand-in for the SharePoint search administration object model (Microsoft.Office.Server.Search.dll):
// result types of a site collection (name, display template, property rules), kept by the search
// service application proxy.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.Search.Administration
{
    public enum SearchObjectLevel { Ssa, SPSiteSubscription, SPSite, SPWeb }

    public class SearchObjectOwner
    {
        public SearchObjectOwner(SearchObjectLevel level, SPWeb web)
        {
            Level = level;
            Web = web;
        }

        public SearchObjectLevel Level { get; }

        public SPWeb Web { get; }
    }

    public class PropertyRuleOperator
    {
        public enum DefaultOperator { IsEqual, IsNotEqual, Contains, DoesNotContain, LessThan, GreaterThan, StartsWith }
    }

    public class PropertyRule
    {
        /// <summary>The host's built-in rules live here (not public).</summary>
        public static class MappedPropertyRules { }

        public PropertyRule(string propertyName, PropertyRuleOperator propertyOperator)
        {
            PropertyName = propertyName;
            PropertyOperator = propertyOperator;
        }

        public string PropertyName { get; }

        public PropertyRuleOperator PropertyOperator { get; }

        public List<string> PropertyValues { get; set; } = new List<string>();

        public void AddValue(string value) => PropertyValues.Add(value);
    }

    public class PropertyRuleCollection : List<PropertyRule>
    {
        public PropertyRuleCollection(IEnumerable<PropertyRule> rules) : base(rules) { }
    }

    public class ResultItemType
    {
        public ResultItemType(SearchObjectOwner owner)
        {
            Owner = owner;
        }

        public SearchObjectOwner Owner { get; }

        public string Name { get; set; }

        public string DisplayTemplateUrl { get; set; }

        public Guid SourceID { get; set; }

        public string DisplayProperties { get; set; }

        public PropertyRuleCollection Rules { get; set; }

        public bool OptimizeForFrequentUse { get; set; }
    }

    public partial class SearchServiceApplicationProxy
    {
        internal List<ResultItemType> ResultItemTypes { get; } = new List<ResultItemType>();
    }

    public class ResultItemTypeManager
    {
        private readonly SearchServiceApplicationProxy m_Proxy;

        public ResultItemTypeManager(SearchServiceApplicationProxy proxy)
        {
            m_Proxy = proxy;
        }

        /// <summary>
        /// Unlike SharePoint, which with includeHigherLevel true also returns result types defined
        /// at higher levels such as the site collection or the search service application, this
        /// stub ignores that flag and the owner's Level and returns only types whose owner has the
        /// same Web reference.
        /// </summary>
        public IEnumerable<ResultItemType> GetResultItemTypes(SearchObjectOwner owner, bool includeHigherLevel) =>
            m_Proxy.ResultItemTypes.Where(t => t.Owner.Web == owner.Web).ToList();

        public ResultItemType AddResultItemType(ResultItemType type)
        {
            m_Proxy.ResultItemTypes.Add(type);
            return type;
        }

        public void DeleteResultItemType(ResultItemType type) => m_Proxy.ResultItemTypes.Remove(type);
    }
}

namespace Microsoft.SharePoint
{
    using Microsoft.Office.Server.Search.Administration;

    public partial class SPServiceContext
    {
        /// <summary>The farm's search service application proxy for that type, else null.</summary>
        public object GetDefaultProxy(Type proxyType) => proxyType == typeof(SearchServiceApplicationProxy) ? SearchServiceApplicationProxy.GetProxy(this) : null;
    }
}
