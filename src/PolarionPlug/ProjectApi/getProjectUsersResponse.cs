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
    [MessageContractAttribute(WrapperName = "getProjectUsersResponse", WrapperNamespace = "http://ws.polarion.com/ProjectWebService-impl", IsWrapped = true)]
    internal class getProjectUsersResponse
    {

        [MessageBodyMemberAttribute(Namespace = "http://ws.polarion.com/ProjectWebService-impl", Order = 0)]
        [XmlElementAttribute("getProjectUsersReturn")]
        public User[] getProjectUsersReturn;

        public getProjectUsersResponse()
        {
        }

        public getProjectUsersResponse(User[] getProjectUsersReturn)
        {
            this.getProjectUsersReturn = getProjectUsersReturn;
        }
    }
}
