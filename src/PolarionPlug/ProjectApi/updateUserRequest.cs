using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace PolarionPlug.ProjectApi
{
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName = "updateUser", WrapperNamespace = "http://ws.polarion.com/ProjectWebService-impl", IsWrapped = true)]
    internal class updateUserRequest
    {

        [MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-impl", Order = 0)]
        public User in0;

        public updateUserRequest()
        {
        }

        public updateUserRequest(User in0)
        {
            this.in0 = in0;
        }
    }
}
