/*
 * Declares an XML-RPC client proxy whose query, get and update methods each map to the remote
 * method named in its XmlRpcMethod attribute.
 */
using CookComputing.XmlRpc;

namespace TracPlug.Api
{
  public interface ITicketHandler : IXmlRpcProxy
  {
    [XmlRpcMethod("ticket.query")]
    int[] Query(string qstr);

    [XmlRpcMethod("ticket.get")]
    object[] GetTicket(int id);

    [XmlRpcMethod("ticket.update")]
    void SetTicket(int id, string comment, XmlRpcStruct attributes);
  }
}
