// Stand-in for CookComputing.XmlRpc (XML-RPC.NET), which NuGet does not serve: names the remote
// method an interface method of a proxy calls.
using System;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        public string Method { get; }
    }
}
