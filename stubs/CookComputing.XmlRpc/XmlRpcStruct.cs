// Stand-in for CookComputing.XmlRpc (XML-RPC.NET), which NuGet does not serve: an XML-RPC
// <struct>, member names to values.
using System.Collections.Generic;

namespace CookComputing.XmlRpc
{
    public class XmlRpcStruct : Dictionary<string, object>
    {
    }
}
