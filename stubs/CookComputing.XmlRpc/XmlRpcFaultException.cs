// Stand-in for CookComputing.XmlRpc (XML-RPC.NET), which NuGet does not serve: the <fault> a
// server answers a call with.
using System;

namespace CookComputing.XmlRpc
{
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString)
            : base(string.Format("Server returned a fault exception: [{0}] {1}", faultCode, faultString))
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        public int FaultCode { get; }

        public string FaultString { get; }
    }
}
