using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace PolarionPlug.ProjectApi
{
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName = "getProjectByURI", WrapperNamespace = "http://ws.polarion.com/ProjectWebService-impl", IsWrapped = true)]
    internal class getProjectByURIRequest
    {

        [MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-impl", Order = 0)]
        public string projectURI;

        public getProjectByURIRequest()
        {
        }

        public getProjectByURIRequest(string projectURI)
        {
            this.projectURI = projectURI;
        }
    }
}
