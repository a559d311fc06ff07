namespace PolarionPlug.TrackerApi {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModuleUrisInBaselineBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModuleUrisInBaselineBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string baselineRevision;
        
        public queryModuleUrisInBaselineBySQLRequest() {
        }
        
        public queryModuleUrisInBaselineBySQLRequest(string sqlQuery, string baselineRevision) {
            this.sqlQuery = sqlQuery;
            this.baselineRevision = baselineRevision;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModuleUrisInBaselineBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModuleUrisInBaselineBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryModuleUrisInBaselineBySQLReturn")]
        public string[] queryModuleUrisInBaselineBySQLReturn;
        
        public queryModuleUrisInBaselineBySQLResponse() {
        }
        
        public queryModuleUrisInBaselineBySQLResponse(string[] queryModuleUrisInBaselineBySQLReturn) {
            this.queryModuleUrisInBaselineBySQLReturn = queryModuleUrisInBaselineBySQLReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModules", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModulesRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        public int resultsLimit;
        
        public queryModulesRequest() {
        }
        
        public queryModulesRequest(string query, string sort, string[] fields, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.fields = fields;
            this.resultsLimit = resultsLimit;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModulesResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModulesResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryModulesReturn")]
        public Module[] queryModulesReturn;
        
        public queryModulesResponse() {
        }
        
        public queryModulesResponse(Module[] queryModulesReturn) {
            this.queryModulesReturn = queryModulesReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModulesBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModulesBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryModulesBySQLRequest() {
        }
        
        public queryModulesBySQLRequest(string sqlQuery, string[] fields) {
            this.sqlQuery = sqlQuery;
            this.fields = fields;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModulesBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModulesBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryModulesBySQLReturn")]
        public Module[] queryModulesBySQLReturn;
        
        public queryModulesBySQLResponse() {
        }
        
        public queryModulesBySQLResponse(Module[] queryModulesBySQLReturn) {
            this.queryModulesBySQLReturn = queryModulesBySQLReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModulesInBaseline", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModulesInBaselineRequest {
        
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
        
        public queryModulesInBaselineRequest() {
        }
        
        public queryModulesInBaselineRequest(string query, string sort, string baselineRevision, string[] fields, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.baselineRevision = baselineRevision;
            this.fields = fields;
            this.resultsLimit = resultsLimit;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModulesInBaselineResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModulesInBaselineResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryModulesInBaselineReturn")]
        public Module[] queryModulesInBaselineReturn;
        
        public queryModulesInBaselineResponse() {
        }
        
        public queryModulesInBaselineResponse(Module[] queryModulesInBaselineReturn) {
            this.queryModulesInBaselineReturn = queryModulesInBaselineReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModulesInBaselineBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModulesInBaselineBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string baselineRevision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryModulesInBaselineBySQLRequest() {
        }
        
        public queryModulesInBaselineBySQLRequest(string sqlQuery, string baselineRevision, string[] fields) {
            this.sqlQuery = sqlQuery;
            this.baselineRevision = baselineRevision;
            this.fields = fields;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryModulesInBaselineBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryModulesInBaselineBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryModulesInBaselineBySQLReturn")]
        public Module[] queryModulesInBaselineBySQLReturn;
        
        public queryModulesInBaselineBySQLResponse() {
        }
        
        public queryModulesInBaselineBySQLResponse(Module[] queryModulesInBaselineBySQLReturn) {
            this.queryModulesInBaselineBySQLReturn = queryModulesInBaselineBySQLReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryRevisionUris", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryRevisionUrisRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public bool includeInternal;
        
        public queryRevisionUrisRequest() {
        }
        
        public queryRevisionUrisRequest(string query, string sort, bool includeInternal) {
            this.query = query;
            this.sort = sort;
            this.includeInternal = includeInternal;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryRevisionUrisResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryRevisionUrisResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryRevisionUrisReturn")]
        public string[] queryRevisionUrisReturn;
        
        public queryRevisionUrisResponse() {
        }
        
        public queryRevisionUrisResponse(string[] queryRevisionUrisReturn) {
            this.queryRevisionUrisReturn = queryRevisionUrisReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryRevisions", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryRevisionsRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryRevisionsRequest() {
        }
        
        public queryRevisionsRequest(string query, string sort, string[] fields) {
            this.query = query;
            this.sort = sort;
            this.fields = fields;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryRevisionsResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryRevisionsResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryRevisionsReturn")]
        public Revision[] queryRevisionsReturn;
        
        public queryRevisionsResponse() {
        }
        
        public queryRevisionsResponse(Revision[] queryRevisionsReturn) {
            this.queryRevisionsReturn = queryRevisionsReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPageUris", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPageUrisRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public int resultsLimit;
        
        public queryWikiPageUrisRequest() {
        }
        
        public queryWikiPageUrisRequest(string query, string sort, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.resultsLimit = resultsLimit;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPageUrisResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPageUrisResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWikiPageUrisReturn")]
        public string[] queryWikiPageUrisReturn;
        
        public queryWikiPageUrisResponse() {
        }
        
        public queryWikiPageUrisResponse(string[] queryWikiPageUrisReturn) {
            this.queryWikiPageUrisReturn = queryWikiPageUrisReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPageUrisBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPageUrisBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        public queryWikiPageUrisBySQLRequest() {
        }
        
        public queryWikiPageUrisBySQLRequest(string sqlQuery) {
            this.sqlQuery = sqlQuery;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPageUrisBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPageUrisBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWikiPageUrisBySQLReturn")]
        public string[] queryWikiPageUrisBySQLReturn;
        
        public queryWikiPageUrisBySQLResponse() {
        }
        
        public queryWikiPageUrisBySQLResponse(string[] queryWikiPageUrisBySQLReturn) {
            this.queryWikiPageUrisBySQLReturn = queryWikiPageUrisBySQLReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPageUrisInBaseline", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPageUrisInBaselineRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public string baselineRevision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        public int resultsLimit;
        
        public queryWikiPageUrisInBaselineRequest() {
        }
        
        public queryWikiPageUrisInBaselineRequest(string query, string sort, string baselineRevision, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.baselineRevision = baselineRevision;
            this.resultsLimit = resultsLimit;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPageUrisInBaselineResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPageUrisInBaselineResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWikiPageUrisInBaselineReturn")]
        public string[] queryWikiPageUrisInBaselineReturn;
        
        public queryWikiPageUrisInBaselineResponse() {
        }
        
        public queryWikiPageUrisInBaselineResponse(string[] queryWikiPageUrisInBaselineReturn) {
            this.queryWikiPageUrisInBaselineReturn = queryWikiPageUrisInBaselineReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPageUrisInBaselineBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPageUrisInBaselineBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string baselineRevision;
        
        public queryWikiPageUrisInBaselineBySQLRequest() {
        }
        
        public queryWikiPageUrisInBaselineBySQLRequest(string sqlQuery, string baselineRevision) {
            this.sqlQuery = sqlQuery;
            this.baselineRevision = baselineRevision;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPageUrisInBaselineBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPageUrisInBaselineBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWikiPageUrisInBaselineBySQLReturn")]
        public string[] queryWikiPageUrisInBaselineBySQLReturn;
        
        public queryWikiPageUrisInBaselineBySQLResponse() {
        }
        
        public queryWikiPageUrisInBaselineBySQLResponse(string[] queryWikiPageUrisInBaselineBySQLReturn) {
            this.queryWikiPageUrisInBaselineBySQLReturn = queryWikiPageUrisInBaselineBySQLReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPages", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPagesRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        public int resultsLimit;
        
        public queryWikiPagesRequest() {
        }
        
        public queryWikiPagesRequest(string query, string sort, string[] fields, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.fields = fields;
            this.resultsLimit = resultsLimit;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPagesResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPagesResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWikiPagesReturn")]
        public WikiPage[] queryWikiPagesReturn;
        
        public queryWikiPagesResponse() {
        }
        
        public queryWikiPagesResponse(WikiPage[] queryWikiPagesReturn) {
            this.queryWikiPagesReturn = queryWikiPagesReturn;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPagesBySQL", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPagesBySQLRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string sqlQuery;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryWikiPagesBySQLRequest() {
        }
        
        public queryWikiPagesBySQLRequest(string sqlQuery, string[] fields) {
            this.sqlQuery = sqlQuery;
            this.fields = fields;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWikiPagesBySQLResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWikiPagesBySQLResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWikiPagesBySQLReturn")]
        public WikiPage[] queryWikiPagesBySQLReturn;
        
        public queryWikiPagesBySQLResponse() {
        }
        
        public queryWikiPagesBySQLResponse(WikiPage[] queryWikiPagesBySQLReturn) {
            this.queryWikiPagesBySQLReturn = queryWikiPagesBySQLReturn;
        }
    }
}
