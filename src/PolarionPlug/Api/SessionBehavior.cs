/*
 * Attaches a SessionInspector to the client side of any WCF endpoint this behavior is added to,
 * leaving server dispatch, binding parameters and validation unchanged.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace PolarionPlug.Api
{
    class SessionBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Created once per behavior, so every endpoint that shares this behavior also shares this
        /// inspector.
        /// </summary>
        private IClientMessageInspector mSessionInspector = new SessionInspector();

        void IEndpointBehavior.AddBindingParameters ( ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        void IEndpointBehavior.ApplyClientBehavior( ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Once added, the inspector sees each outgoing request and incoming reply on this
            // client.
            clientRuntime.ClientMessageInspectors.Add(mSessionInspector);
        }


        void IEndpointBehavior.ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        void IEndpointBehavior.Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
