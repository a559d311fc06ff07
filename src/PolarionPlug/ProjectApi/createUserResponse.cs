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
    [MessageContractAttribute(WrapperName = "createUserResponse", WrapperNamespace = "http://ws.polarion.com/ProjectWebService-impl", IsWrapped = true)]
    internal class createUserResponse
    {

        [MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-impl", Order = 0)]
        public User createUserReturn;

        public createUserResponse()
        {
        }

        public createUserResponse(User createUserReturn)
        {
            this.createUserReturn = createUserReturn;
        }
    }
}
