/*
 * Sends a notification text to a notifier plug chosen by name and waits for that plug's reply. Two
 * INotifierPlugService variants share one sending routine. ForInstanceWithExternalPlugs first
 * tries an in-process plug from PlugInstances and only then the WebSocket clients. ForProcess goes
 * straight to the WebSocket clients registered for one organization. In both, when no client has
 * that name, a PlugNotFoundException is thrown.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;

namespace Codice.CM.Server.WebSockets
{
    class NotifierPlugService
    {
        static PlugNotFoundException BuildPlugNotFoundException(string plugName)
        {
            return new PlugNotFoundException(string.Format(
                "The notifier plug '{0}' is not connected.", plugName));
        }

        internal class ForInstanceWithExternalPlugs : INotifierPlugService
        {
            internal ForInstanceWithExternalPlugs(
                PlugInstances instancePlugs,
                PlugsRegistryPerOrganization.Plugs externalPlugs,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                mInstancePlugs = instancePlugs;
                mExternalPlugs = externalPlugs;
                mRequestResponse = requestResponse;
                mWebSocketServer = webSocketServer;
            }

            async Task INotifierPlugService.NotifyMessage(
                string notifierName, string text, List<string> recipients)
            {
                // When an instance plug is found here, it handles the whole notification, and
                // WebSocket clients with the same name are not contacted.
                var instanceNotifier = mInstancePlugs.GetNotifierPlug(notifierName);
                if (instanceNotifier != null)
                {
                    await instanceNotifier.NotifyMessage(text, recipients);
                    return;
                }

                // Falls back to connected clients matching both the NotifierPlug type and this
                // exact name. It then reuses ForProcess's static routine, without the restarter
                // check.
                var clientIds = mExternalPlugs.GetClientsByTypeAndName(
                    ClientType.NotifierPlug, notifierName);
                if (clientIds.Count == 0)
                    throw BuildPlugNotFoundException(notifierName);

                await ForProcess.NotifyMessage(
                    text, recipients, clientIds,
                    mRequestResponse,
                    mWebSocketServer);
            }

            readonly PlugsRegistryPerOrganization.Plugs mExternalPlugs;
            readonly PlugInstances mInstancePlugs;
            readonly RequestResponse mRequestResponse;
            readonly PlasticWebSocketServer mWebSocketServer;
        }

        internal class ForProcess : INotifierPlugService
        {
            internal ForProcess(
                PlugsRegistryPerOrganization.Plugs plugs,
                ClientProcessRestarter clientProcessRestarter,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                mPlugs = plugs;
                mClientProcessRestarter = clientProcessRestarter;
                mRequestResponse = requestResponse;
                mWebSocketServer = webSocketServer;
            }

            async Task INotifierPlugService.NotifyMessage(string notifierName, string text, List<string> recipients)
            {
                List<string> clientIds = mPlugs.GetClientsByTypeAndName(ClientType.NotifierPlug, notifierName);

                if (clientIds.Count == 0)
                    throw BuildPlugNotFoundException(notifierName);

                // The restarter is optional. When present, it is asked about the plug by name
                // after the client list has been taken and before anything is sent.
                if (mClientProcessRestarter != null)
                    mClientProcessRestarter.TryEnsurePlugIsStillRunning(notifierName);

                await NotifyMessage(text, recipients, clientIds, mRequestResponse, mWebSocketServer);
            }

            /// <summary>
            /// Uses one request id for the whole fan-out: the message is built once with that id
            /// and sent to each client in turn. It then waits on the request's task source until
            /// ReceiveWebSocketMessageProtocol finalizes a reply carrying that id. The reply goes
            /// through CheckError, so an "error" field reaches the caller as an Exception.
            /// </summary>
            internal static async Task NotifyMessage(
                string text, List<string> recipients,
                List<string> clientIds,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                // Registration must come first because the id it hands out is written into the
                // message.
                RequestResponse.Request request = requestResponse.RegisterNewRequest();

                string message = Messages.BuildNotifyMessage(request.Id, text, recipients);

                await webSocketServer.SendToAsync(message, clientIds);

                string response = await request.TaskSource.Task;

                Messages.CheckError(response);
            }

            readonly PlugsRegistryPerOrganization.Plugs mPlugs;
            readonly ClientProcessRestarter mClientProcessRestarter;
            readonly RequestResponse mRequestResponse;
            readonly PlasticWebSocketServer mWebSocketServer;
        }
    }
}
