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
    [MessageContractAttribute(WrapperName = "getRootProjectGroupResponse", WrapperNamespace = "http://ws.polarion.com/ProjectWebService-impl", IsWrapped = true)]
    internal class getRootProjectGroupResponse
    {

        [MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-impl", Order = 0)]
        public ProjectGroup getRootProjectGroupReturn;

        public getRootProjectGroupResponse()
        {
        }

        public getRootProjectGroupResponse(ProjectGroup getRootProjectGroupReturn)
        {
            this.getRootProjectGroupReturn = getRootProjectGroupReturn;
        }
    }
}
