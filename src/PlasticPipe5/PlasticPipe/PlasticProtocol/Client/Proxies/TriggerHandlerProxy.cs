/*
 * Implements the trigger-handling interface on the client by turning each call into a
 * request/response exchange with a server. Every operation builds a typed request message from its
 * arguments and creates an empty response message of the kind that operation expects. It then
 * passes the stored server, a method identifier from PlasticMethods and both messages to the
 * client transport's InvokeMethod. Operations with a result read it back from the response object
 * after the call returns, and the void operations still supply a VoidMessage as the response. The
 * server and transport are fixed at construction and shared by every call.
 */
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;
namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// All interface members are implemented explicitly, so they can be called only through an
    /// ITriggerHandler or IPlasticProtocolProxy reference, not through a variable typed as
    /// TriggerHandlerProxy.
    /// </summary>
    public class TriggerHandlerProxy : PlasticPipe5.Codice.CM.Interfaces.ITriggerHandler
        , IPlasticProtocolProxy
    {
        PlasticServer mServer;
        IClientTransport mClientTransport;
        /// <summary>
        /// Stores both references as given, with no null checks; a null transport only fails later,
        /// with a NullReferenceException at the first InvokeMethod call.
        /// </summary>
        public TriggerHandlerProxy(PlasticServer server, IClientTransport clientTransport)
        {
            mServer = server;
            mClientTransport = clientTransport;
        }
        TriggerInfo PlasticPipe5.Codice.CM.Interfaces.ITriggerHandler.CreateTrigger(PlasticPipe5.Codice.CM.Common.TriggerInfo trigger)
        {
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.CreateTriggerMessage request = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.CreateTriggerMessage();
            request.Trigger = trigger;
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.TriggerInfoResponseMessage response = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.TriggerInfoResponseMessage();
            // This method sets nothing on the response, so the returned trigger is whatever the
            // transport put into the response object passed to it.
            mClientTransport.InvokeMethod(mServer, PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.PlasticMethods.CreateTrigger, request, response);
            return response.Trigger;
        }
        void PlasticPipe5.Codice.CM.Interfaces.ITriggerHandler.DeleteTrigger(PlasticPipe5.Codice.CM.Common.TriggerInfo trigger)
        {
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.DeleteTriggerMessage request = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.DeleteTriggerMessage();
            request.Trigger = trigger;
            // A VoidMessage is passed as the response even though nothing is returned, so every
            // call keeps the same request/response shape.
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.VoidMessage();
            mClientTransport.InvokeMethod(mServer, PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.PlasticMethods.DeleteTrigger, request, response);
        }
        void PlasticPipe5.Codice.CM.Interfaces.ITriggerHandler.ExecuteAfterTrigger(System.Guid trId)
        {
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.ExecuteAfterTriggerMessage request = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.ExecuteAfterTriggerMessage();
            // Only the identifier travels; this request carries no TriggerInfo.
            request.GUID = trId;
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.VoidMessage();
            mClientTransport.InvokeMethod(mServer, PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.PlasticMethods.ExecuteAfterTrigger, request, response);
        }
        TriggerInfo[] PlasticPipe5.Codice.CM.Interfaces.ITriggerHandler.GetFullTriggerList()
        {
            // With no arguments to send, an empty VoidMessage serves as the request.
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.VoidMessage request = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.VoidMessage();
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.TriggerInfoArrayResponseMessage response = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.TriggerInfoArrayResponseMessage();
            mClientTransport.InvokeMethod(mServer, PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetFullTriggerList, request, response);
            return response.TriggerArray;
        }
        TriggerInfo PlasticPipe5.Codice.CM.Interfaces.ITriggerHandler.GetTrigger(PlasticPipe5.Codice.CM.Common.EnumTriggerType type, PlasticPipe5.Codice.CM.Common.EnumTriggerEventType subtype, int position)
        {
            // Type, subtype and position together select one trigger; position is sent as given,
            // with no range check on this side.
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.GetTriggerMessage request = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.GetTriggerMessage();
            request.TriggerType = type;
            request.TriggerSubtype = subtype;
            request.Position = position;
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.TriggerInfoResponseMessage response = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.TriggerInfoResponseMessage();
            mClientTransport.InvokeMethod(mServer, PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetTrigger, request, response);
            return response.Trigger;
        }
        /// <summary>
        /// Differs from GetTrigger only in leaving out the position, and returns the TriggerArray
        /// field of an array response instead of a single trigger.
        /// </summary>
        TriggerInfo[] PlasticPipe5.Codice.CM.Interfaces.ITriggerHandler.GetTriggerList(PlasticPipe5.Codice.CM.Common.EnumTriggerType type, PlasticPipe5.Codice.CM.Common.EnumTriggerEventType subtype)
        {
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.GetTriggerListMessage request = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.GetTriggerListMessage();
            request.TriggerType = type;
            request.TriggerSubtype = subtype;
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.TriggerInfoArrayResponseMessage response = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.TriggerInfoArrayResponseMessage();
            mClientTransport.InvokeMethod(mServer, PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetTriggerList, request, response);
            return response.TriggerArray;
        }
        void PlasticPipe5.Codice.CM.Interfaces.ITriggerHandler.UpdateTrigger(PlasticPipe5.Codice.CM.Common.TriggerInfo trigger)
        {
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.UpdateTriggerMessage request = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.UpdateTriggerMessage();
            request.Trigger = trigger;
            PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.VoidMessage response = new PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.VoidMessage();
            mClientTransport.InvokeMethod(mServer, PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.PlasticMethods.UpdateTrigger, request, response);
        }
        /// <summary>
        /// Returns the same transport object that was passed to the constructor and that every call
        /// above uses.
        /// </summary>
        IClientTransport IPlasticProtocolProxy.GetTransport()
        {
            return mClientTransport;
        }
    }
}
