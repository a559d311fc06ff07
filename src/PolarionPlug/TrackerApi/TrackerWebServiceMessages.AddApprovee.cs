using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace PolarionPlug.TrackerApi
{
    // CODEGEN: Generating message contract since the wrapper name (addApprovee) of message addApproveeRequest does not match the default value (add)
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="addApprovee", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class addApproveeRequest
    {

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=0)]
        public string workitemURI;

        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://ws.polarion.com/TrackerWebService-impl", Order=1)]
        public string approveeId;

        public addApproveeRequest()
        {
        }

        public addApproveeRequest(string workitemURI, string approveeId)
        {
            this.workitemURI = workitemURI;
            this.approveeId = approveeId;
        }
    }

    // CODEGEN: Generating message contract since the wrapper name (addApproveeResponse) of message addApproveeResponse does not match the default value (addResponse)
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(WrapperName="addApproveeResponse", WrapperNamespace="http://ws.polarion.com/TrackerWebService-impl", IsWrapped=true)]
    internal class addApproveeResponse
    {

        public addApproveeResponse()
        {
        }
    }
}
