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
    [MessageContractAttribute(WrapperName = "getContainedGroupsResponse", WrapperNamespace = "http://ws.polarion.com/ProjectWebService-impl", IsWrapped = true)]
    internal class getContainedGroupsResponse
    {

        [MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-impl", Order = 0)]
        [XmlElementAttribute("getContainedGroupsReturn")]
        public ProjectGroup[] getContainedGroupsReturn;

        public getContainedGroupsResponse()
        {
        }

        public getContainedGroupsResponse(ProjectGroup[] getContainedGroupsReturn)
        {
            this.getContainedGroupsReturn = getContainedGroupsReturn;
        }
    }
}
