/*
 * Accepts WebSocket connections, gives each one a random GUID id, and keeps them in a locked map
 * so messages can be sent to a client by id. Each connection's PlasticWebSocket runs a receive
 * loop that assembles frames into whole text messages in pooled buffers. It hands each message to
 * ReceiveWebSocketMessageProtocol and keeps the login state and organization id that protocol
 * reports. When a connection closes, fails or breaks the protocol, its plugs and triggers are
 * unregistered through CloseWebSocket and its entry is taken out of the map.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.WebSockets
{
    class PlasticWebSocketServer
    {
        internal PlasticWebSocketServer(
            TriggersRegistry triggersRegistry,
            PlugsRegistryPerOrganization plugsRegistryPerOrganization,
            ClientProcessRestarter clientProcessRestarter,
            RequestResponse requestResponse)
        {
            mTriggersRegistry = triggersRegistry;
            mPlugsRegistryPerOrganization = plugsRegistryPerOrganization;
            mClientProcessRestarter = clientProcessRestarter;
            mRequestResponse = requestResponse;
        }

        /// <summary>
        /// The GUID is both the key in mWebSockets and the client id that registration later stores
        /// in the plug and trigger registries, so SendToAsync can reach a plug found there. mServer
        /// is set after construction so RunAsync can remove this entry at the end.
        /// </summary>
        internal PlasticWebSocket RegisterClient(WebSocket webSocket)
        {
            string id = Guid.NewGuid().ToString();
            PlasticWebSocket result = new PlasticWebSocket(id, webSocket,
                mAuthenticateClient,
                mTriggersRegistry,
                mPlugsRegistryPerOrganization, mClientProcessRestarter,
                mRequestResponse);

            result.mServer = this;

            lock (mWebSockets)
                mWebSockets.Add(id, result);

            return result;
        }

        /// <summary>
        /// Sends to each id one after another, awaiting each send. A missing id is logged and
        /// skipped, but an exception from a socket that is not aborted stops the loop.
        /// </summary>
        internal async Task SendToAsync(string message, List<string> clientIds)
        {
            foreach (string clientId in clientIds)
            {
                await SendToAsync(message, clientId);
            }
        }

        internal async Task SendToAsync(string message, string clientId)
        {
            PlasticWebSocket webSocket;
            bool bFound;
            // The lock covers only the lookup. The send itself runs outside the lock, so other
            // lookups, registrations and removals do not wait on it.
            lock (mWebSockets)
                bFound = mWebSockets.TryGetValue(clientId, out webSocket);

            if (!bFound)
            {
                mLog.WarnFormat("Client with clientId '{0}' does not exist.", clientId);
                return;
            }

            try
            {
                await webSocket.WebSocket.SendAsync(
                    new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)),
                    WebSocketMessageType.Text,
                    true,
                    CancellationToken.None);
            }
            catch (WebSocketException ex)
            {
                // Only an aborted socket is treated as gone: it is disposed and dropped from the
                // map, so later sends to that id are logged as missing. Other WebSocket errors are
                // rethrown to the caller.
                if (webSocket.WebSocket.State != WebSocketState.Aborted)
                    throw;

                webSocket.WebSocket.Dispose();

                mLog.ErrorFormat(
                    "Socket for clientId '{0}' is aborted. Removing it...", clientId);

                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);

                RemoveClient(clientId);
            }
        }

        /// <summary>
        /// Called after a send to an aborted socket and when RunAsync ends. Removing an id that is
        /// already gone has no effect, because Dictionary.Remove just returns false.
        /// </summary>
        void RemoveClient(string id)
        {
            lock (mWebSockets)
                mWebSockets.Remove(id);
        }

        readonly TriggersRegistry mTriggersRegistry;
        readonly PlugsRegistryPerOrganization mPlugsRegistryPerOrganization;
        readonly ClientProcessRestarter mClientProcessRestarter;
        readonly RequestResponse mRequestResponse;

        /// <summary>
        /// Locked on itself for every access and keyed by the GUID ids from RegisterClient.
        /// </summary>
        readonly Dictionary<string, PlasticWebSocket> mWebSockets = new Dictionary<string, PlasticWebSocket>();

        /// <summary>
        /// One authenticator is built with the server and shared by every connection it registers.
        /// </summary>
        readonly AuthenticateClient mAuthenticateClient = new AuthenticateClient(
            DevopsStoragePath.Get(),
            Organizations.GetIfConfigured());

        static readonly ILog mLog = LogManager.GetLogger("PlasticWebSocketServer");

        internal class PlasticWebSocket
        {
            internal PlasticWebSocket(
                string id,
                WebSocket ws,
                AuthenticateClient authenticate,
                TriggersRegistry triggersRegistry,
                PlugsRegistryPerOrganization plugsRegistryPerOrganization,
                ClientProcessRestarter clientProcessRestarter,
                RequestResponse requestResponse)
            {
                Id = id;
                WebSocket = ws;
                mAuthenticateClient = authenticate;
                mTriggersRegistry = triggersRegistry;
                mPlugsRegistryPerOrganization = plugsRegistryPerOrganization;
                mClientProcessRestarter = clientProcessRestarter;
                mRequestResponse = requestResponse;
            }

            /// <summary>
            /// Any exception from the loop unregisters the client's plugs and triggers and is
            /// logged. The map entry is removed after both normal and failed ends, and the null
            /// check covers an instance whose mServer was never set.
            /// </summary>
            internal async Task RunAsync()
            {
                try
                {
                    await DoRunAsync();
                }
                catch (Exception ex)
                {
                    CloseWebSocket.Close(
                        mOrganizationIdFromLogin, Id,
                        mTriggersRegistry,
                        mPlugsRegistryPerOrganization,
                        mClientProcessRestarter);

                    mLog.ErrorFormat(
                        "There was an error processing WebSocket requests: {0}", ex.Message);

                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine,
                        ex.StackTrace);
                }

                mServer?.RemoveClient(Id);
            }

            /// <summary>
            /// The outer loop reads one whole message per pass, and the inner loop appends frames
            /// until the end of the message. Passes continue until a received frame carries a close
            /// status; the client is then unregistered and the close is answered with the same
            /// status and description.
            /// </summary>
            async Task DoRunAsync()
            {
                WebSocketReceiveResult result;

                string message;

                var pool = FlexibleBufferPool.Shared;

                do
                {
                    message = string.Empty;

                    // Serves both as the write offset for the next frame and as the total message
                    // length.
                    int messageBytesCount = 0;
                    byte[] buffer = pool.TakeBufferUsingConfiguredWaitTime(INITIAL_BUFFER_SIZE);
                    try
                    {
                        do
                        {
                            // Each receive writes after the bytes already held, into the remaining
                            // space only, so a message split across frames stays contiguous.
                            result = await WebSocket.ReceiveAsync(
                                new ArraySegment<byte>(buffer,
                                    messageBytesCount, buffer.Length - messageBytesCount),
                                CancellationToken.None);

                            messageBytesCount += result.Count;

                            // the buffer is full
                            if (messageBytesCount >= buffer.Length)
                            {
                                // A message that ends exactly at the end of the buffer is complete
                                // and is accepted.
                                if (result.EndOfMessage)
                                    break;

                                // The first overflow grows the buffer straight to the 2097152-byte
                                // maximum rather than step by step. For example, a 10000-byte
                                // message fills the 4096 bytes first requested, grows once, and is
                                // read to its end. The continue jumps to the EndOfMessage check,
                                // which is false here, so reading resumes.
                                if (messageBytesCount < MAXIMUM_BUFFER_SIZE)
                                {
                                    buffer = RedimBuffer(
                                        buffer,
                                        MAXIMUM_BUFFER_SIZE,
                                        pool);
                                    continue;
                                }

                                // Reached when the maximum buffer is full and the message still
                                // has not ended. The client is unregistered and closed with
                                // MessageTooBig, and the stated size is the current buffer length.
                                CloseWebSocket.Close(
                                    mOrganizationIdFromLogin, Id,
                                    mTriggersRegistry,
                                    mPlugsRegistryPerOrganization,
                                    mClientProcessRestarter);

                                // the maximum size of the buffer is 2MB
                                await WebSocket.CloseAsync(
                                    WebSocketCloseStatus.MessageTooBig,
                                    string.Format("The maximum size of the message is {0}B", buffer.Length),
                                    CancellationToken.None);

                                return;
                            }
                        }
                        while (!result.EndOfMessage);

                        // The bytes are decoded before the finally block returns the buffer,
                        // because once returned the pool may hand it out again.
                        message = Encoding.UTF8.GetString(buffer, 0, messageBytesCount);
                    }
                    finally
                    {
                        // Returns whichever buffer is current, which is the grown one if
                        // RedimBuffer ran. RedimBuffer has already returned the old one.
                        pool.ReturnBuffer(buffer);
                    }

                    // The authentication flag is passed by value and updated below from the
                    // result. The organization id is written by the protocol through ref on a
                    // successful login.
                    ReceiveWebSocketMessageProtocol.Result resultProcessingMessage =
                        ReceiveWebSocketMessageProtocol.ProcessMessage(
                            Id,
                            message,
                            mTriggersRegistry,
                            mPlugsRegistryPerOrganization,
                            mRequestResponse,
                            mAuthenticateClient,
                            mbIsAuthenticated,
                            ref mOrganizationIdFromLogin,
                            out ReceiveWebSocketMessageProtocol.Error protocolError);

                    // Inside a do-while, continue jumps to the loop condition. These results
                    // therefore lead, like Authenticated, to the next message, unless the frame
                    // carried a close status.
                    if (resultProcessingMessage == ReceiveWebSocketMessageProtocol.Result.AlreadyAuthenticated ||
                        resultProcessingMessage == ReceiveWebSocketMessageProtocol.Result.Ok)
                        continue;

                    if (resultProcessingMessage == ReceiveWebSocketMessageProtocol.Result.Authenticated)
                        mbIsAuthenticated = true;
                    else
                    {
                        // Any Error result unregisters the client and closes with the protocol's
                        // code (cast back from int) and its message.
                        CloseWebSocket.Close(
                            mOrganizationIdFromLogin, Id,
                            mTriggersRegistry,
                            mPlugsRegistryPerOrganization,
                            mClientProcessRestarter);

                        await WebSocket.CloseAsync(
                            (WebSocketCloseStatus)protocolError.Code,
                            protocolError.Message,
                            CancellationToken.None);

                        return;
                    }
                }
                while (result.CloseStatus == null);

                // Reached after the peer sent a close frame; registrations are dropped before the
                // close is answered.
                CloseWebSocket.Close(
                    mOrganizationIdFromLogin, Id,
                    mTriggersRegistry,
                    mPlugsRegistryPerOrganization,
                    mClientProcessRestarter);

                await WebSocket.CloseAsync(
                    result.CloseStatus.Value,
                    result.CloseStatusDescription,
                    CancellationToken.None);
            }

            /// <summary>
            /// On success, the old buffer goes back to the pool and the new one belongs to the
            /// caller. If the copy throws, the new buffer goes back instead and the caller still
            /// holds the old one, which its own finally returns. All buffer.Length bytes are
            /// copied, so the new size must be at least the old.
            /// </summary>
            static byte[] RedimBuffer(byte[] buffer, int newBufferSize, FlexibleBufferPool pool)
            {
                // copying the old data into a bigger buffer
                byte[] newBuffer = pool.TakeBufferUsingConfiguredWaitTime(newBufferSize);
                byte[] bufferToReturn = newBuffer;
                try
                {
                    Buffer.BlockCopy(buffer, 0, newBuffer, 0, buffer.Length);
                    bufferToReturn = buffer;
                    return newBuffer;
                }
                finally
                {
                    pool.ReturnBuffer(bufferToReturn);
                }
            }

            /// <summary>
            /// The first pooled request is INITIAL_BUFFER_SIZE; no message may exceed
            /// MAXIMUM_BUFFER_SIZE.
            /// </summary>
            const int INITIAL_BUFFER_SIZE = 4096;
            const int MAXIMUM_BUFFER_SIZE = 2097152;

            readonly string Id;
            internal readonly WebSocket WebSocket;
            /// <summary>
            /// Set by RegisterClient and read only at the end of RunAsync.
            /// </summary>
            internal PlasticWebSocketServer mServer;

            /// <summary>
            /// mbIsAuthenticated is only ever set to true, once a login succeeds. Until then
            /// mOrganizationIdFromLogin stays 0, and that 0 is what CloseWebSocket.Close receives
            /// for a client that never logged in.
            /// </summary>
            volatile bool mbIsAuthenticated = false;
            volatile uint mOrganizationIdFromLogin = 0;

            readonly AuthenticateClient mAuthenticateClient;
            readonly TriggersRegistry mTriggersRegistry;
            readonly PlugsRegistryPerOrganization mPlugsRegistryPerOrganization;
            readonly ClientProcessRestarter mClientProcessRestarter;
            readonly RequestResponse mRequestResponse;
        }
    }
}
