namespace SmartPreview.Federator.FederatorProxy {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="RefinementInterval", Namespace="http://schemas.datacontract.org/2004/07/RallaRen.Longitude.Federator.Co" +
        "mmon")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.DBNull))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Type))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Reflection.MemberInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Data.DataSetDateTime))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.KeyValuePair<string, string>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SearchQuery))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AuthenticationType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RefinementInterval[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SpellcheckMode))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RefinementFilter[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RefinementFilter))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RefinementFilterOperator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RefinementFilterType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(QueryHint))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(KeywordInclusion))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ResubmitFlag))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ResultType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SearchProvider))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SimilarType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SortOption[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SortOption))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SortDirection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SortType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SPUrlZone))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SearchResults))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(BestBetResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(BestBetResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EvaluationResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EvaluationResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SearchResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SearchResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SearchResultProperty[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SearchResultProperty))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(InterleavedResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(InterleavedResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PerformanceInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PersonalFavoriteResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PersonalFavoriteResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RefinementResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RefinementResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Refinement))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ResultBlock[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ResultBlock))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorErrorCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SpecialTermResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SpecialTermResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(StackedResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(StackedResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(VisualBestBetResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(VisualBestBetResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorPerformanceInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(BackendPerformanceInfo[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(BackendPerformanceInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PipelinesPerformanceInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PipelinePerformanceInfo[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PipelinePerformanceInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Guid[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(int[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, SmartPreview.Federator.FederatorProxy.RefinementInterval[]>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, bool>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<SmartPreview.Federator.FederatorProxy.ResultType, System.Collections.Generic.Dictionary<string, object>>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.CultureInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.Calendar))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.CompareInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.SortVersion))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.DateTimeFormatInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DateTimeFormatFlags))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.NumberFormatInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.TextInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.GregorianCalendar))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.GregorianCalendarTypes))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorQuerySuggestion[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorQuerySuggestion))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorPersonalResultSuggestion[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorPersonalResultSuggestion))]
    public partial struct RefinementInterval : System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CustomValueField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsDateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private object LowerField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private object UpperField;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CustomValue {
            get {
                return this.CustomValueField;
            }
            set {
                if ((object.ReferenceEquals(this.CustomValueField, value) != true)) {
                    this.CustomValueField = value;
                    this.RaisePropertyChanged("CustomValue");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsDate {
            get {
                return this.IsDateField;
            }
            set {
                if ((this.IsDateField.Equals(value) != true)) {
                    this.IsDateField = value;
                    this.RaisePropertyChanged("IsDate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public object Lower {
            get {
                return this.LowerField;
            }
            set {
                if ((object.ReferenceEquals(this.LowerField, value) != true)) {
                    this.LowerField = value;
                    this.RaisePropertyChanged("Lower");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public object Upper {
            get {
                return this.UpperField;
            }
            set {
                if ((object.ReferenceEquals(this.UpperField, value) != true)) {
                    this.UpperField = value;
                    this.RaisePropertyChanged("Upper");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        private void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RefinementFilter", Namespace="http://schemas.datacontract.org/2004/07/RallaRen.Longitude.Federator.Co" +
        "mmon")]
    public partial class RefinementFilter : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ManagedPropertyField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.RefinementFilterOperator OperatorField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool StartWithOperatorField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] TokensField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.RefinementFilterType TypeField;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [System.ComponentModel.Browsable(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ManagedProperty {
            get {
                return this.ManagedPropertyField;
            }
            set {
                if ((object.ReferenceEquals(this.ManagedPropertyField, value) != true)) {
                    this.ManagedPropertyField = value;
                    this.RaisePropertyChanged("ManagedProperty");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.RefinementFilterOperator Operator {
            get {
                return this.OperatorField;
            }
            set {
                if ((this.OperatorField.Equals(value) != true)) {
                    this.OperatorField = value;
                    this.RaisePropertyChanged("Operator");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool StartWithOperator {
            get {
                return this.StartWithOperatorField;
            }
            set {
                if ((this.StartWithOperatorField.Equals(value) != true)) {
                    this.StartWithOperatorField = value;
                    this.RaisePropertyChanged("StartWithOperator");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] Tokens {
            get {
                return this.TokensField;
            }
            set {
                if ((object.ReferenceEquals(this.TokensField, value) != true)) {
                    this.TokensField = value;
                    this.RaisePropertyChanged("Tokens");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.RefinementFilterType Type {
            get {
                return this.TypeField;
            }
            set {
                if ((this.TypeField.Equals(value) != true)) {
                    this.TypeField = value;
                    this.RaisePropertyChanged("Type");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SortOption", Namespace="http://schemas.datacontract.org/2004/07/RallaRen.Longitude.Federator.Co" +
        "mmon")]
    public partial class SortOption : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.SortDirection DirectionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PropertyNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Type PropertyTypeField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.SortType SortTypeField;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [System.ComponentModel.Browsable(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.SortDirection Direction {
            get {
                return this.DirectionField;
            }
            set {
                if ((this.DirectionField.Equals(value) != true)) {
                    this.DirectionField = value;
                    this.RaisePropertyChanged("Direction");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PropertyName {
            get {
                return this.PropertyNameField;
            }
            set {
                if ((object.ReferenceEquals(this.PropertyNameField, value) != true)) {
                    this.PropertyNameField = value;
                    this.RaisePropertyChanged("PropertyName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Type PropertyType {
            get {
                return this.PropertyTypeField;
            }
            set {
                if ((object.ReferenceEquals(this.PropertyTypeField, value) != true)) {
                    this.PropertyTypeField = value;
                    this.RaisePropertyChanged("PropertyType");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.SortType SortType {
            get {
                return this.SortTypeField;
            }
            set {
                if ((this.SortTypeField.Equals(value) != true)) {
                    this.SortTypeField = value;
                    this.RaisePropertyChanged("SortType");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SearchResults", Namespace="http://schemas.datacontract.org/2004/07/RallaRen.Longitude.Federator.Co" +
        "mmon")]
    public partial class SearchResults : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string BackendNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool BelongToSingleSourceField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.BestBetResult[] BestBetResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.EvaluationResult[] EvaluationResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.SearchQuery ExecutedQueryField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.SearchResult[] HighConfidenceResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] IgnoredNoiseWordsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.InterleavedResult[] InterleavedResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IsNotFirstPageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.KeyValuePair<string, string> KeywordInformationField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] PeopleSuggestionsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.PerformanceInfo PerformanceInformationField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.PersonalFavoriteResult[] PersonalFavoriteResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.SearchResult[] QVPeopleResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.FederatorQuerySuggestion[] QuerySuggestionsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private object QueryTermsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.RefinementResult[] RefinementResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.SearchResult[] RelevantResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<string, object> RelevantResultsPropertiesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.ResultBlock[] ResultBlocksField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.FederatorPersonalResultSuggestion[] ResultSuggestionsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<SmartPreview.Federator.FederatorProxy.ResultType, System.Collections.Generic.Dictionary<string, object>> ResultTableOverridesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.FederatorErrorCollection RuntimeErrorsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.SpecialTermResult[] SpecialTermResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SpellingSuggestionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.StackedResult[] StackedResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool SuppressPaginationField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<string, object> TableCollectionPropertiesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>> TablePropertiesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TotalRelevantResultsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TotalRelevantResultsIncludingDuplicatesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TotalRelevantResultsRowCountField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private SmartPreview.Federator.FederatorProxy.VisualBestBetResult[] VisualBestBetResultsField;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [System.ComponentModel.Browsable(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string BackendName {
            get {
                return this.BackendNameField;
            }
            set {
                if ((object.ReferenceEquals(this.BackendNameField, value) != true)) {
                    this.BackendNameField = value;
                    this.RaisePropertyChanged("BackendName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool BelongToSingleSource {
            get {
                return this.BelongToSingleSourceField;
            }
            set {
                if ((this.BelongToSingleSourceField.Equals(value) != true)) {
                    this.BelongToSingleSourceField = value;
                    this.RaisePropertyChanged("BelongToSingleSource");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.BestBetResult[] BestBetResults {
            get {
                return this.BestBetResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.BestBetResultsField, value) != true)) {
                    this.BestBetResultsField = value;
                    this.RaisePropertyChanged("BestBetResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.EvaluationResult[] EvaluationResults {
            get {
                return this.EvaluationResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.EvaluationResultsField, value) != true)) {
                    this.EvaluationResultsField = value;
                    this.RaisePropertyChanged("EvaluationResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.SearchQuery ExecutedQuery {
            get {
                return this.ExecutedQueryField;
            }
            set {
                if ((object.ReferenceEquals(this.ExecutedQueryField, value) != true)) {
                    this.ExecutedQueryField = value;
                    this.RaisePropertyChanged("ExecutedQuery");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.SearchResult[] HighConfidenceResults {
            get {
                return this.HighConfidenceResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.HighConfidenceResultsField, value) != true)) {
                    this.HighConfidenceResultsField = value;
                    this.RaisePropertyChanged("HighConfidenceResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] IgnoredNoiseWords {
            get {
                return this.IgnoredNoiseWordsField;
            }
            set {
                if ((object.ReferenceEquals(this.IgnoredNoiseWordsField, value) != true)) {
                    this.IgnoredNoiseWordsField = value;
                    this.RaisePropertyChanged("IgnoredNoiseWords");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.InterleavedResult[] InterleavedResults {
            get {
                return this.InterleavedResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.InterleavedResultsField, value) != true)) {
                    this.InterleavedResultsField = value;
                    this.RaisePropertyChanged("InterleavedResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsNotFirstPage {
            get {
                return this.IsNotFirstPageField;
            }
            set {
                if ((this.IsNotFirstPageField.Equals(value) != true)) {
                    this.IsNotFirstPageField = value;
                    this.RaisePropertyChanged("IsNotFirstPage");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.KeyValuePair<string, string> KeywordInformation {
            get {
                return this.KeywordInformationField;
            }
            set {
                if ((this.KeywordInformationField.Equals(value) != true)) {
                    this.KeywordInformationField = value;
                    this.RaisePropertyChanged("KeywordInformation");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] PeopleSuggestions {
            get {
                return this.PeopleSuggestionsField;
            }
            set {
                if ((object.ReferenceEquals(this.PeopleSuggestionsField, value) != true)) {
                    this.PeopleSuggestionsField = value;
                    this.RaisePropertyChanged("PeopleSuggestions");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.PerformanceInfo PerformanceInformation {
            get {
                return this.PerformanceInformationField;
            }
            set {
                if ((object.ReferenceEquals(this.PerformanceInformationField, value) != true)) {
                    this.PerformanceInformationField = value;
                    this.RaisePropertyChanged("PerformanceInformation");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.PersonalFavoriteResult[] PersonalFavoriteResults {
            get {
                return this.PersonalFavoriteResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.PersonalFavoriteResultsField, value) != true)) {
                    this.PersonalFavoriteResultsField = value;
                    this.RaisePropertyChanged("PersonalFavoriteResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.SearchResult[] QVPeopleResults {
            get {
                return this.QVPeopleResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.QVPeopleResultsField, value) != true)) {
                    this.QVPeopleResultsField = value;
                    this.RaisePropertyChanged("QVPeopleResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.FederatorQuerySuggestion[] QuerySuggestions {
            get {
                return this.QuerySuggestionsField;
            }
            set {
                if ((object.ReferenceEquals(this.QuerySuggestionsField, value) != true)) {
                    this.QuerySuggestionsField = value;
                    this.RaisePropertyChanged("QuerySuggestions");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public object QueryTerms {
            get {
                return this.QueryTermsField;
            }
            set {
                if ((object.ReferenceEquals(this.QueryTermsField, value) != true)) {
                    this.QueryTermsField = value;
                    this.RaisePropertyChanged("QueryTerms");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.RefinementResult[] RefinementResults {
            get {
                return this.RefinementResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.RefinementResultsField, value) != true)) {
                    this.RefinementResultsField = value;
                    this.RaisePropertyChanged("RefinementResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.SearchResult[] RelevantResults {
            get {
                return this.RelevantResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.RelevantResultsField, value) != true)) {
                    this.RelevantResultsField = value;
                    this.RaisePropertyChanged("RelevantResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, object> RelevantResultsProperties {
            get {
                return this.RelevantResultsPropertiesField;
            }
            set {
                if ((object.ReferenceEquals(this.RelevantResultsPropertiesField, value) != true)) {
                    this.RelevantResultsPropertiesField = value;
                    this.RaisePropertyChanged("RelevantResultsProperties");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.ResultBlock[] ResultBlocks {
            get {
                return this.ResultBlocksField;
            }
            set {
                if ((object.ReferenceEquals(this.ResultBlocksField, value) != true)) {
                    this.ResultBlocksField = value;
                    this.RaisePropertyChanged("ResultBlocks");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.FederatorPersonalResultSuggestion[] ResultSuggestions {
            get {
                return this.ResultSuggestionsField;
            }
            set {
                if ((object.ReferenceEquals(this.ResultSuggestionsField, value) != true)) {
                    this.ResultSuggestionsField = value;
                    this.RaisePropertyChanged("ResultSuggestions");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<SmartPreview.Federator.FederatorProxy.ResultType, System.Collections.Generic.Dictionary<string, object>> ResultTableOverrides {
            get {
                return this.ResultTableOverridesField;
            }
            set {
                if ((object.ReferenceEquals(this.ResultTableOverridesField, value) != true)) {
                    this.ResultTableOverridesField = value;
                    this.RaisePropertyChanged("ResultTableOverrides");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.FederatorErrorCollection RuntimeErrors {
            get {
                return this.RuntimeErrorsField;
            }
            set {
                if ((object.ReferenceEquals(this.RuntimeErrorsField, value) != true)) {
                    this.RuntimeErrorsField = value;
                    this.RaisePropertyChanged("RuntimeErrors");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.SpecialTermResult[] SpecialTermResults {
            get {
                return this.SpecialTermResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.SpecialTermResultsField, value) != true)) {
                    this.SpecialTermResultsField = value;
                    this.RaisePropertyChanged("SpecialTermResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SpellingSuggestion {
            get {
                return this.SpellingSuggestionField;
            }
            set {
                if ((object.ReferenceEquals(this.SpellingSuggestionField, value) != true)) {
                    this.SpellingSuggestionField = value;
                    this.RaisePropertyChanged("SpellingSuggestion");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.StackedResult[] StackedResults {
            get {
                return this.StackedResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.StackedResultsField, value) != true)) {
                    this.StackedResultsField = value;
                    this.RaisePropertyChanged("StackedResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool SuppressPagination {
            get {
                return this.SuppressPaginationField;
            }
            set {
                if ((this.SuppressPaginationField.Equals(value) != true)) {
                    this.SuppressPaginationField = value;
                    this.RaisePropertyChanged("SuppressPagination");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, object> TableCollectionProperties {
            get {
                return this.TableCollectionPropertiesField;
            }
            set {
                if ((object.ReferenceEquals(this.TableCollectionPropertiesField, value) != true)) {
                    this.TableCollectionPropertiesField = value;
                    this.RaisePropertyChanged("TableCollectionProperties");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>> TableProperties {
            get {
                return this.TablePropertiesField;
            }
            set {
                if ((object.ReferenceEquals(this.TablePropertiesField, value) != true)) {
                    this.TablePropertiesField = value;
                    this.RaisePropertyChanged("TableProperties");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalRelevantResults {
            get {
                return this.TotalRelevantResultsField;
            }
            set {
                if ((this.TotalRelevantResultsField.Equals(value) != true)) {
                    this.TotalRelevantResultsField = value;
                    this.RaisePropertyChanged("TotalRelevantResults");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalRelevantResultsIncludingDuplicates {
            get {
                return this.TotalRelevantResultsIncludingDuplicatesField;
            }
            set {
                if ((this.TotalRelevantResultsIncludingDuplicatesField.Equals(value) != true)) {
                    this.TotalRelevantResultsIncludingDuplicatesField = value;
                    this.RaisePropertyChanged("TotalRelevantResultsIncludingDuplicates");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalRelevantResultsRowCount {
            get {
                return this.TotalRelevantResultsRowCountField;
            }
            set {
                if ((this.TotalRelevantResultsRowCountField.Equals(value) != true)) {
                    this.TotalRelevantResultsRowCountField = value;
                    this.RaisePropertyChanged("TotalRelevantResultsRowCount");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public SmartPreview.Federator.FederatorProxy.VisualBestBetResult[] VisualBestBetResults {
            get {
                return this.VisualBestBetResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.VisualBestBetResultsField, value) != true)) {
                    this.VisualBestBetResultsField = value;
                    this.RaisePropertyChanged("VisualBestBetResults");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
