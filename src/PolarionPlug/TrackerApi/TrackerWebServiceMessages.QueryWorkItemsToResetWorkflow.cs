using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Xml;
using System.ComponentModel;

namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInBaselineLimitedResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWorkItemsInBaselineLimitedResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemsInBaselineLimitedReturn")]
        public WorkItem[] queryWorkItemsInBaselineLimitedReturn;
        
        public queryWorkItemsInBaselineLimitedResponse() {
        }
        
        public queryWorkItemsInBaselineLimitedResponse(WorkItem[] queryWorkItemsInBaselineLimitedReturn) {
            this.queryWorkItemsInBaselineLimitedReturn = queryWorkItemsInBaselineLimitedReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInRevision", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWorkItemsInRevisionRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public string revision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        public queryWorkItemsInRevisionRequest() {
        }
        
        public queryWorkItemsInRevisionRequest(string query, string sort, string revision, string[] fields) {
            this.query = query;
            this.sort = sort;
            this.revision = revision;
            this.fields = fields;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInRevisionResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWorkItemsInRevisionResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemsInRevisionReturn")]
        public WorkItem[] queryWorkItemsInRevisionReturn;
        
        public queryWorkItemsInRevisionResponse() {
        }
        
        public queryWorkItemsInRevisionResponse(WorkItem[] queryWorkItemsInRevisionReturn) {
            this.queryWorkItemsInRevisionReturn = queryWorkItemsInRevisionReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInRevisionLimited", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWorkItemsInRevisionLimitedRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public string revision;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=4)]
        public int resultsLimit;
        
        public queryWorkItemsInRevisionLimitedRequest() {
        }
        
        public queryWorkItemsInRevisionLimitedRequest(string query, string sort, string revision, string[] fields, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.revision = revision;
            this.fields = fields;
            this.resultsLimit = resultsLimit;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsInRevisionLimitedResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWorkItemsInRevisionLimitedResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemsInRevisionLimitedReturn")]
        public WorkItem[] queryWorkItemsInRevisionLimitedReturn;
        
        public queryWorkItemsInRevisionLimitedResponse() {
        }
        
        public queryWorkItemsInRevisionLimitedResponse(WorkItem[] queryWorkItemsInRevisionLimitedReturn) {
            this.queryWorkItemsInRevisionLimitedReturn = queryWorkItemsInRevisionLimitedReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsLimited", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWorkItemsLimitedRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string query;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string sort;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute("fields")]
        public string[] fields;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=3)]
        public int resultsLimit;
        
        public queryWorkItemsLimitedRequest() {
        }
        
        public queryWorkItemsLimitedRequest(string query, string sort, string[] fields, int resultsLimit) {
            this.query = query;
            this.sort = sort;
            this.fields = fields;
            this.resultsLimit = resultsLimit;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="queryWorkItemsLimitedResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class queryWorkItemsLimitedResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("queryWorkItemsLimitedReturn")]
        public WorkItem[] queryWorkItemsLimitedReturn;
        
        public queryWorkItemsLimitedResponse() {
        }
        
        public queryWorkItemsLimitedResponse(WorkItem[] queryWorkItemsLimitedReturn) {
            this.queryWorkItemsLimitedReturn = queryWorkItemsLimitedReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeApprovee", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeApproveeRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string approveeId;
        
        public removeApproveeRequest() {
        }
        
        public removeApproveeRequest(string workitemURI, string approveeId) {
            this.workitemURI = workitemURI;
            this.approveeId = approveeId;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeApproveeResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeApproveeResponse {
        
        public removeApproveeResponse() {
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeAssignee", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeAssigneeRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string assigneeId;
        
        public removeAssigneeRequest() {
        }
        
        public removeAssigneeRequest(string workitemURI, string assigneeId) {
            this.workitemURI = workitemURI;
            this.assigneeId = assigneeId;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeAssigneeResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeAssigneeResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public bool removeAssigneeReturn;
        
        public removeAssigneeResponse() {
        }
        
        public removeAssigneeResponse(bool removeAssigneeReturn) {
            this.removeAssigneeReturn = removeAssigneeReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeCategory", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeCategoryRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string categoryId;
        
        public removeCategoryRequest() {
        }
        
        public removeCategoryRequest(string workitemURI, string categoryId) {
            this.workitemURI = workitemURI;
            this.categoryId = categoryId;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeCategoryResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeCategoryResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public bool removeCategoryReturn;
        
        public removeCategoryResponse() {
        }
        
        public removeCategoryResponse(bool removeCategoryReturn) {
            this.removeCategoryReturn = removeCategoryReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeExternalLinkedRevision", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeExternalLinkedRevisionRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string repositoryName;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public string revisionId;
        
        public removeExternalLinkedRevisionRequest() {
        }
        
        public removeExternalLinkedRevisionRequest(string workitemURI, string repositoryName, string revisionId) {
            this.workitemURI = workitemURI;
            this.repositoryName = repositoryName;
            this.revisionId = revisionId;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeExternalLinkedRevisionResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeExternalLinkedRevisionResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public bool removeExternalLinkedRevisionReturn;
        
        public removeExternalLinkedRevisionResponse() {
        }
        
        public removeExternalLinkedRevisionResponse(bool removeExternalLinkedRevisionReturn) {
            this.removeExternalLinkedRevisionReturn = removeExternalLinkedRevisionReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeExternallyLinkedItem", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeExternallyLinkedItemRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string linkedExternalWorkitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public EnumOptionId role;
        
        public removeExternallyLinkedItemRequest() {
        }
        
        public removeExternallyLinkedItemRequest(string workitemURI, string linkedExternalWorkitemURI, EnumOptionId role) {
            this.workitemURI = workitemURI;
            this.linkedExternalWorkitemURI = linkedExternalWorkitemURI;
            this.role = role;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeExternallyLinkedItemResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeExternallyLinkedItemResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public bool removeExternallyLinkedItemReturn;
        
        public removeExternallyLinkedItemResponse() {
        }
        
        public removeExternallyLinkedItemResponse(bool removeExternallyLinkedItemReturn) {
            this.removeExternallyLinkedItemReturn = removeExternallyLinkedItemReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeHyperlink", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeHyperlinkRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string url;
        
        public removeHyperlinkRequest() {
        }
        
        public removeHyperlinkRequest(string workitemURI, string url) {
            this.workitemURI = workitemURI;
            this.url = url;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeHyperlinkResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeHyperlinkResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public bool removeHyperlinkReturn;
        
        public removeHyperlinkResponse() {
        }
        
        public removeHyperlinkResponse(bool removeHyperlinkReturn) {
            this.removeHyperlinkReturn = removeHyperlinkReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeLinkedItem", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeLinkedItemRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string linkedItemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public EnumOptionId role;
        
        public removeLinkedItemRequest() {
        }
        
        public removeLinkedItemRequest(string workitemURI, string linkedItemURI, EnumOptionId role) {
            this.workitemURI = workitemURI;
            this.linkedItemURI = linkedItemURI;
            this.role = role;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeLinkedItemResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeLinkedItemResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public bool removeLinkedItemReturn;
        
        public removeLinkedItemResponse() {
        }
        
        public removeLinkedItemResponse(bool removeLinkedItemReturn) {
            this.removeLinkedItemReturn = removeLinkedItemReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeLinkedRevision", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeLinkedRevisionRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string revisionId;
        
        public removeLinkedRevisionRequest() {
        }
        
        public removeLinkedRevisionRequest(string workitemURI, string revisionId) {
            this.workitemURI = workitemURI;
            this.revisionId = revisionId;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removeLinkedRevisionResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removeLinkedRevisionResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public bool removeLinkedRevisionReturn;
        
        public removeLinkedRevisionResponse() {
        }
        
        public removeLinkedRevisionResponse(bool removeLinkedRevisionReturn) {
            this.removeLinkedRevisionReturn = removeLinkedRevisionReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removePlaningConstraint", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removePlaningConstraintRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public System.DateTime date;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=2)]
        public EnumOptionId constraint;
        
        public removePlaningConstraintRequest() {
        }
        
        public removePlaningConstraintRequest(string workitemURI, System.DateTime date, EnumOptionId constraint) {
            this.workitemURI = workitemURI;
            this.date = date;
            this.constraint = constraint;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="removePlaningConstraintResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class removePlaningConstraintResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public bool removePlaningConstraintReturn;
        
        public removePlaningConstraintResponse() {
        }
        
        public removePlaningConstraintResponse(bool removePlaningConstraintReturn) {
            this.removePlaningConstraintReturn = removePlaningConstraintReturn;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="resetWorkflow", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class resetWorkflowRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workflowObjectURI;
        
        public resetWorkflowRequest() {
        }
        
        public resetWorkflowRequest(string workflowObjectURI) {
            this.workflowObjectURI = workflowObjectURI;
        }
    }
}
namespace PolarionPlug.TrackerApi {
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="resetWorkflowResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal partial class resetWorkflowResponse {
        
        public resetWorkflowResponse() {
        }
    }
}
