/*
 * Declares data contract types the proxy can name when it talks to the Federator, each bound by
 * Name and Namespace to the contract the service writes. No class has a data member, so the
 * DataContractSerializer maps none of a received element's children and keeps them all in
 * ExtensionData, writing them back unchanged when the same instance is serialized again. The enums
 * have no members at all. Matching rests only on the Name strings and the shared namespace
 * constant, not on the CLR type names.
 */
namespace SmartPreview.Federator.FederatorProxy
{
    using System.Runtime.Serialization;

    // The Federator's data contracts that the proxy's types name (as known types and fields); their
    // members are not used by any caller, so each holds only its extension data.
    internal static class ContractNamespace
    {
        /// <summary>
        /// Every contract here uses this namespace, and the serializer matches types by name and
        /// namespace together. Changing a single character means the elements the service sends no
        /// longer bind to these types.
        /// </summary>
        public const string Common = "http://schemas.datacontract.org/2004/07/RallaRen.Longitude.Federator.Common";
    }

    [DataContract(Name = "BackendPerformanceInfo", Namespace = ContractNamespace.Common)]
    public partial class BackendPerformanceInfo : IExtensibleDataObject
    {
        /// <summary>
        /// On read, the serializer fills this with the elements it cannot map to a member, which
        /// here is all of them, and writes them back on write. An instance created with new has it
        /// null and serializes as an empty element.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "BestBetResult", Namespace = ContractNamespace.Common)]
    public partial class BestBetResult : IExtensibleDataObject
    {
        /// <summary>
        /// The interface needs both accessors because the serializer assigns the store while it
        /// reads.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "EvaluationResult", Namespace = ContractNamespace.Common)]
    public partial class EvaluationResult : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "FederatorErrorCollection", Namespace = ContractNamespace.Common)]
    public partial class FederatorErrorCollection : IExtensibleDataObject
    {
        /// <summary>
        /// Although it is named as a collection, this is a plain DataContract and not a
        /// CollectionDataContract, so its items stay unparsed inside ExtensionData instead of
        /// forming a list.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "FederatorPerformanceInfo", Namespace = ContractNamespace.Common)]
    public partial class FederatorPerformanceInfo : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "FederatorPersonalResultSuggestion", Namespace = ContractNamespace.Common)]
    public partial class FederatorPersonalResultSuggestion : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "FederatorQuerySuggestion", Namespace = ContractNamespace.Common)]
    public partial class FederatorQuerySuggestion : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "InterleavedResult", Namespace = ContractNamespace.Common)]
    public partial class InterleavedResult : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "PerformanceInfo", Namespace = ContractNamespace.Common)]
    public partial class PerformanceInfo : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "PersonalFavoriteResult", Namespace = ContractNamespace.Common)]
    public partial class PersonalFavoriteResult : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "PipelinePerformanceInfo", Namespace = ContractNamespace.Common)]
    public partial class PipelinePerformanceInfo : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "PipelinesPerformanceInfo", Namespace = ContractNamespace.Common)]
    public partial class PipelinesPerformanceInfo : IExtensibleDataObject
    {
        /// <summary>
        /// This Name differs from PipelinePerformanceInfo's by one letter, and both strings must
        /// stay exactly as they are for the two contracts to stay apart.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "Refinement", Namespace = ContractNamespace.Common)]
    public partial class Refinement : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "RefinementResult", Namespace = ContractNamespace.Common)]
    public partial class RefinementResult : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "ResultBlock", Namespace = ContractNamespace.Common)]
    public partial class ResultBlock : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "SearchResult", Namespace = ContractNamespace.Common)]
    public partial class SearchResult : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "SearchResultProperty", Namespace = ContractNamespace.Common)]
    public partial class SearchResultProperty : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "SpecialTermResult", Namespace = ContractNamespace.Common)]
    public partial class SpecialTermResult : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "StackedResult", Namespace = ContractNamespace.Common)]
    public partial class StackedResult : IExtensibleDataObject
    {
        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Name = "VisualBestBetResult", Namespace = ContractNamespace.Common)]
    public partial class VisualBestBetResult : IExtensibleDataObject
    {
        /// <summary>
        /// A new contract needs the same three parts as these: the DataContract attribute with its
        /// Name, the shared namespace and an ExtensionData property.
        /// </summary>
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <summary>
    /// None of these enums has a member marked EnumMember, so the serializer has no value it can
    /// map to or from them. They can be named as contract types but cannot carry a value.
    /// </summary>
    [DataContract(Name = "AuthenticationType", Namespace = ContractNamespace.Common)]
    public enum AuthenticationType { }

    [DataContract(Name = "DateTimeFormatFlags", Namespace = ContractNamespace.Common)]
    public enum DateTimeFormatFlags { }

    [DataContract(Name = "KeywordInclusion", Namespace = ContractNamespace.Common)]
    public enum KeywordInclusion { }

    [DataContract(Name = "QueryHint", Namespace = ContractNamespace.Common)]
    public enum QueryHint { }

    [DataContract(Name = "RefinementFilterOperator", Namespace = ContractNamespace.Common)]
    public enum RefinementFilterOperator { }

    [DataContract(Name = "RefinementFilterType", Namespace = ContractNamespace.Common)]
    public enum RefinementFilterType { }

    [DataContract(Name = "ResubmitFlag", Namespace = ContractNamespace.Common)]
    public enum ResubmitFlag { }

    [DataContract(Name = "ResultType", Namespace = ContractNamespace.Common)]
    public enum ResultType { }

    [DataContract(Name = "SPUrlZone", Namespace = ContractNamespace.Common)]
    public enum SPUrlZone { }

    [DataContract(Name = "SearchProvider", Namespace = ContractNamespace.Common)]
    public enum SearchProvider { }

    [DataContract(Name = "SimilarType", Namespace = ContractNamespace.Common)]
    public enum SimilarType { }

    [DataContract(Name = "SortDirection", Namespace = ContractNamespace.Common)]
    public enum SortDirection { }

    [DataContract(Name = "SortType", Namespace = ContractNamespace.Common)]
    public enum SortType { }

    /// <summary>
    /// A member added to any of these enums also needs EnumMember, because the DataContract
    /// attribute makes the serializer ignore members without it.
    /// </summary>
    [DataContract(Name = "SpellcheckMode", Namespace = ContractNamespace.Common)]
    public enum SpellcheckMode { }
}
