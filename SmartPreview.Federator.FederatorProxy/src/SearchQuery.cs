namespace SmartPreview.Federator.FederatorProxy
{
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SearchQuery", Namespace="http://schemas.datacontract.org/2004/07/RallaRen.Longitude.Federator.Comm" +
        "on")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.GregorianCalendar))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.DBNull))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Type))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Reflection.MemberInfo))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Data.DataSetDateTime))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.KeyValuePair<string, string>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AuthenticationType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RefinementInterval[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RefinementInterval))]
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
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Globalization.GregorianCalendarTypes))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorQuerySuggestion[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorQuerySuggestion))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorPersonalResultSuggestion[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FederatorPersonalResultSuggestion))]
    public class SearchQuery : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string QueryTextField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string QueryTemplateField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SourceLevelField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SourceNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RefinersField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int RowLimitField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] SelectPropertiesField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int StartRowField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool TrimDuplicatesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool ExcludeAuthRequestField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string QueryText {
            get {
                return this.QueryTextField;
            }
            set {
                if ((object.ReferenceEquals(this.QueryTextField, value) != true)) {
                    this.QueryTextField = value;
                    this.RaisePropertyChanged("QueryText");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string QueryTemplate {
            get {
                return this.QueryTemplateField;
            }
            set {
                if ((object.ReferenceEquals(this.QueryTemplateField, value) != true)) {
                    this.QueryTemplateField = value;
                    this.RaisePropertyChanged("QueryTemplate");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SourceName {
            get {
                return this.SourceNameField;
            }
            set {
                if ((object.ReferenceEquals(this.SourceNameField, value) != true)) {
                    this.SourceNameField = value;
                    this.RaisePropertyChanged("SourceName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SourceLevel {
            get {
                return this.SourceLevelField;
            }
            set {
                if ((object.ReferenceEquals(this.SourceLevelField, value) != true)) {
                    this.SourceLevelField = value;
                    this.RaisePropertyChanged("SourceLevel");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Refiners {
            get {
                return this.RefinersField;
            }
            set {
                if ((object.ReferenceEquals(this.RefinersField, value) != true)) {
                    this.RefinersField = value;
                    this.RaisePropertyChanged("Refiners");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false)]
        public int RowLimit {
            get {
                return this.RowLimitField;
            }
            set {
                if ((this.RowLimitField.Equals(value) != true)) {
                    this.RowLimitField = value;
                    this.RaisePropertyChanged("RowLimit");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] SelectProperties {
            get {
                return this.SelectPropertiesField;
            }
            set {
                if ((object.ReferenceEquals(this.SelectPropertiesField, value) != true)) {
                    this.SelectPropertiesField = value;
                    this.RaisePropertyChanged("SelectProperties");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int StartRow {
            get {
                return this.StartRowField;
            }
            set {
                if ((this.StartRowField.Equals(value) != true)) {
                    this.StartRowField = value;
                    this.RaisePropertyChanged("StartRow");
                }
            }
        }
                
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool TrimDuplicates {
            get {
                return this.TrimDuplicatesField;
            }
            set {
                if ((this.TrimDuplicatesField.Equals(value) != true)) {
                    this.TrimDuplicatesField = value;
                    this.RaisePropertyChanged("TrimDuplicates");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool ExcludeAuthRequest {
            get {
                return this.ExcludeAuthRequestField;
            }
            set {
                if ((this.ExcludeAuthRequestField.Equals(value) != true)) {
                    this.ExcludeAuthRequestField = value;
                    this.RaisePropertyChanged("ExcludeAuthRequest");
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
