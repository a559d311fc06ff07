using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.Xml.Serialization;

namespace PolarionPlug.ProjectApi
{
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName = "createUser", WrapperNamespace = "http://ws.polarion.com/ProjectWebService-impl", IsWrapped = true)]
    internal class createUserRequest
    {

        [MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-impl", Order = 0)]
        public string in0;

        public createUserRequest()
        {
        }

        public createUserRequest(string in0)
        {
            this.in0 = in0;
        }
    }
}
