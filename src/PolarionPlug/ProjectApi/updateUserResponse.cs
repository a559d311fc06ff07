using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace PolarionPlug.ProjectApi
{
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName = "updateUserResponse", WrapperNamespace = "http://ws.polarion.com/ProjectWebService-impl", IsWrapped = true)]
    internal class updateUserResponse
    {

        public updateUserResponse()
        {
        }
    }
}
