namespace PolarionPlug.TrackerApi {
    using System.Diagnostics;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPagesInBaseline", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWikiPagesInBaselineRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public string baselineRevision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=4)]
        public int resultsLimit;
        
        public queryWikiPagesInBaselineRequest() {
        }
        
        public queryWikiPagesInBaselineRequest(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.baselineRevision = baselineRevision;
            this.fields = fields;
            this.resultsLimit = resultsLimit;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPagesInBaselineResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWikiPagesInBaselineResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWikiPagesInBaselineReturn")]
        public WikiPage[] queryWikiPagesInBaselineReturn;
        
        public queryWikiPagesInBaselineResponse() {
        }
        
        public queryWikiPagesInBaselineResponse(WikiPage[] queryWikiPagesInBaselineReturn) {
            this.queryWikiPagesInBaselineReturn = queryWikiPagesInBaselineReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPagesInBaselineBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWikiPagesInBaselineBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string baselineRevision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryWikiPagesInBaselineBySQLRequest() {
        }
        
        public queryWikiPagesInBaselineBySQLRequest(string sqlQuery, string baselineRevision, string[] fields) {
            this.sqlQuery = sqlQuery;
            this.baselineRevision = baselineRevision;
            this.fields = fields;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPagesInBaselineBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWikiPagesInBaselineBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWikiPagesInBaselineBySQLReturn")]
        public WikiPage[] queryWikiPagesInBaselineBySQLReturn;
        
        public queryWikiPagesInBaselineBySQLResponse() {
        }
        
        public queryWikiPagesInBaselineBySQLResponse(WikiPage[] queryWikiPagesInBaselineBySQLReturn) {
            this.queryWikiPagesInBaselineBySQLReturn = queryWikiPagesInBaselineBySQLReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUris", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        public queryWorkItemUrisRequest() {
        }
        
        public queryWorkItemUrisRequest(string query, string sort) {
            this.query = query;
            this.sort = sort;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemUrisReturn")]
        public string[] queryWorkItemUrisReturn;
        
        public queryWorkItemUrisResponse() {
        }
        
        public queryWorkItemUrisResponse(string[] queryWorkItemUrisReturn) {
            this.queryWorkItemUrisReturn = queryWorkItemUrisReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        public queryWorkItemUrisBySQLRequest() {
        }
        
        public queryWorkItemUrisBySQLRequest(string sqlQuery) {
            this.sqlQuery = sqlQuery;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemUrisBySQLReturn")]
        public string[] queryWorkItemUrisBySQLReturn;
        
        public queryWorkItemUrisBySQLResponse() {
        }
        
        public queryWorkItemUrisBySQLResponse(string[] queryWorkItemUrisBySQLReturn) {
            this.queryWorkItemUrisBySQLReturn = queryWorkItemUrisBySQLReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisInBaseline", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisInBaselineRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public string baselineRevision;
        
        public queryWorkItemUrisInBaselineRequest() {
        }
        
        public queryWorkItemUrisInBaselineRequest(string query, string sort, string baselineRevision) {
            this.query = query;
            this.sort = sort;
            this.baselineRevision = baselineRevision;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisInBaselineResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisInBaselineResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemUrisInBaselineReturn")]
        public string[] queryWorkItemUrisInBaselineReturn;
        
        public queryWorkItemUrisInBaselineResponse() {
        }
        
        public queryWorkItemUrisInBaselineResponse(string[] queryWorkItemUrisInBaselineReturn) {
            this.queryWorkItemUrisInBaselineReturn = queryWorkItemUrisInBaselineReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisInBaselineBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisInBaselineBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string baselineRevision;
        
        public queryWorkItemUrisInBaselineBySQLRequest() {
        }
        
        public queryWorkItemUrisInBaselineBySQLRequest(string sqlQuery, string baselineRevision) {
            this.sqlQuery = sqlQuery;
            this.baselineRevision = baselineRevision;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisInBaselineBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisInBaselineBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemUrisInBaselineBySQLReturn")]
        public string[] queryWorkItemUrisInBaselineBySQLReturn;
        
        public queryWorkItemUrisInBaselineBySQLResponse() {
        }
        
        public queryWorkItemUrisInBaselineBySQLResponse(string[] queryWorkItemUrisInBaselineBySQLReturn) {
            this.queryWorkItemUrisInBaselineBySQLReturn = queryWorkItemUrisInBaselineBySQLReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisInBaselineLimited", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisInBaselineLimitedRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public string baselineRevision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        public int resultsLimit;
        
        public queryWorkItemUrisInBaselineLimitedRequest() {
        }
        
        public queryWorkItemUrisInBaselineLimitedRequest(string query, string sort, string baselineRevision, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.baselineRevision = baselineRevision;
            this.resultsLimit = resultsLimit;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisInBaselineLimitedResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisInBaselineLimitedResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemUrisInBaselineLimitedReturn")]
        public string[] queryWorkItemUrisInBaselineLimitedReturn;
        
        public queryWorkItemUrisInBaselineLimitedResponse() {
        }
        
        public queryWorkItemUrisInBaselineLimitedResponse(string[] queryWorkItemUrisInBaselineLimitedReturn) {
            this.queryWorkItemUrisInBaselineLimitedReturn = queryWorkItemUrisInBaselineLimitedReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisLimited", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisLimitedRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public int resultsLimit;
        
        public queryWorkItemUrisLimitedRequest() {
        }
        
        public queryWorkItemUrisLimitedRequest(string query, string sort, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.resultsLimit = resultsLimit;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemUrisLimitedResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemUrisLimitedResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemUrisLimitedReturn")]
        public string[] queryWorkItemUrisLimitedReturn;
        
        public queryWorkItemUrisLimitedResponse() {
        }
        
        public queryWorkItemUrisLimitedResponse(string[] queryWorkItemUrisLimitedReturn) {
            this.queryWorkItemUrisLimitedReturn = queryWorkItemUrisLimitedReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItems", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemsRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryWorkItemsRequest() {
        }
        
        public queryWorkItemsRequest(string query, string sort, string[] fields) {
            this.query = query;
            this.sort = sort;
            this.fields = fields;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemsResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemsReturn")]
        public WorkItem[] queryWorkItemsReturn;
        
        public queryWorkItemsResponse() {
        }
        
        public queryWorkItemsResponse(WorkItem[] queryWorkItemsReturn) {
            this.queryWorkItemsReturn = queryWorkItemsReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemsBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryWorkItemsBySQLRequest() {
        }
        
        public queryWorkItemsBySQLRequest(string sqlQuery, string[] fields) {
            this.sqlQuery = sqlQuery;
            this.fields = fields;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemsBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemsBySQLReturn")]
        public WorkItem[] queryWorkItemsBySQLReturn;
        
        public queryWorkItemsBySQLResponse() {
        }
        
        public queryWorkItemsBySQLResponse(WorkItem[] queryWorkItemsBySQLReturn) {
            this.queryWorkItemsBySQLReturn = queryWorkItemsBySQLReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInBaseline", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemsInBaselineRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public string baselineRevision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryWorkItemsInBaselineRequest() {
        }
        
        public queryWorkItemsInBaselineRequest(string query, string sort, string baselineRevision, string[] fields) {
            this.query = query;
            this.sort = sort;
            this.baselineRevision = baselineRevision;
            this.fields = fields;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInBaselineResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemsInBaselineResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemsInBaselineReturn")]
        public WorkItem[] queryWorkItemsInBaselineReturn;
        
        public queryWorkItemsInBaselineResponse() {
        }
        
        public queryWorkItemsInBaselineResponse(WorkItem[] queryWorkItemsInBaselineReturn) {
            this.queryWorkItemsInBaselineReturn = queryWorkItemsInBaselineReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInBaselineBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemsInBaselineBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string baselineRevision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryWorkItemsInBaselineBySQLRequest() {
        }
        
        public queryWorkItemsInBaselineBySQLRequest(string sqlQuery, string baselineRevision, string[] fields) {
            this.sqlQuery = sqlQuery;
            this.baselineRevision = baselineRevision;
            this.fields = fields;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInBaselineBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemsInBaselineBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemsInBaselineBySQLReturn")]
        public WorkItem[] queryWorkItemsInBaselineBySQLReturn;
        
        public queryWorkItemsInBaselineBySQLResponse() {
        }
        
        public queryWorkItemsInBaselineBySQLResponse(WorkItem[] queryWorkItemsInBaselineBySQLReturn) {
            this.queryWorkItemsInBaselineBySQLReturn = queryWorkItemsInBaselineBySQLReturn;
        }
    }
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInBaselineLimited", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class queryWorkItemsInBaselineLimitedRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public string baselineRevision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=4)]
        public int resultsLimit;
        
        public queryWorkItemsInBaselineLimitedRequest() {
        }
        
        public queryWorkItemsInBaselineLimitedRequest(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.baselineRevision = baselineRevision;
            this.fields = fields;
            this.resultsLimit = resultsLimit;
        }
    }
}
