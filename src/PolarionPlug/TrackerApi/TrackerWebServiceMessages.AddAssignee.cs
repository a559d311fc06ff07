using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace PolarionPlug.TrackerApi
{
    // CODEGEN: Generating message contract since the wrapper name (addAssignee) of message addAssigneeRequest does not match the default value (add)
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="addAssignee", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class addAssigneeRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string assigneeId;

        public addAssigneeRequest()
        {
        }

        public addAssigneeRequest(string workitemURI, string assigneeId)
        {
            this.workitemURI = workitemURI;
            this.assigneeId = assigneeId;
        }
    }

    // CODEGEN: Generating message contract since the wrapper name (addAssigneeResponse) of message addAssigneeResponse does not match the default value (addResponse)
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="addAssigneeResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class addAssigneeResponse
    {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public bool addAssigneeReturn;

        public addAssigneeResponse()
        {
        }

        public addAssigneeResponse(bool addAssigneeReturn)
        {
            this.addAssigneeReturn = addAssigneeReturn;
        }
    }
}
