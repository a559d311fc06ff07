// Stand-in for CookComputing.XmlRpc (XML-RPC.NET), which NuGet does not serve: the proxy
// interface that XmlRpcProxyGen.Create gives, with the endpoint and the credentials it calls with.
using System.Net;

namespace CookComputing.XmlRpc
{
    public interface IXmlRpcProxy
    {
        string Url { get; set; }

        ICredentials Credentials { get; set; }
    }
}
