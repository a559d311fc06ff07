/*
 * Keeps a Slack Socket Mode connection open and routes the messages that arrive on it. Start
 * launches the message process queue and then a long-running loop. Every 30 seconds the loop
 * checks whether any socket is alive; if none is, it asks SlackApi for a connection URL and opens
 * a new WebSocket. The socket list is shared by the loop, the socket event handlers and the
 * cancellation callback, and each access goes through a one-slot SemaphoreSlim. Error and close
 * events drop a socket so the next check reconnects; other messages go to the process queue, and
 * any ack it returns is sent back on the same socket.
 */
using Codice.LogWrapper;

using HalBot.Configuration;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;

namespace HalBot.Slack
{
    internal class SlackBotClient
    {
        readonly SlackApi mSlackApi;
        readonly HalBotConfiguration.SlackBotConfiguration mConfiguration;
        readonly SlackWebSocketMessageProcessQueue mProcessQueue;
        readonly List<WebSocketSharp.WebSocket> mWebSockets = new List<WebSocketSharp.WebSocket>();
        /// <summary>
        /// An initial count of 1 makes this a mutex that can be awaited; it guards every read and
        /// change of mWebSockets.
        /// </summary>
        readonly SemaphoreSlim mSyncLock = new SemaphoreSlim(1);

        internal SlackBotClient(
            SlackApi slackApi,
            HalBotConfiguration.SlackBotConfiguration configuration,
            BranchesQueueStorage branchesQueue,
            string plasticBranchPrefix)
        {
            mSlackApi = slackApi;
            mConfiguration = configuration;

            mProcessQueue = new SlackWebSocketMessageProcessQueue(
                slackApi, configuration.BotUid, configuration.BotToken, branchesQueue, plasticBranchPrefix);
        }

        public void Start(CancellationToken ct)
        {
            // The queue is started first, before any socket exists that could hand it messages.
            mProcessQueue.Start(ct);

            // StartNew with an async lambda returns a task that wraps Run's task; neither is
            // awaited, so Run catches and logs its own exceptions.
            Task.Factory.StartNew(
                () => { return Run(ct); },
                TaskCreationOptions.LongRunning);
        }

        async Task Run(CancellationToken ct)
        {
            try
            {
                // When the cancellation token is cancelled, close the websockets
                ct.Register(Disconnect);

                // Task.Delay below does not take the token, so after cancellation the loop can
                // still wait up to 30 seconds before it exits.
                while (!ct.IsCancellationRequested)
                {
                    bool isAnyConnected = await IsAnyConnected();

                    if (!isAnyConnected)
                    {
                        // ConnectNewWebSocket logs its own failures, so a failed attempt is simply
                        // retried on the next pass.
                        await ConnectNewWebSocket();
                    }

                    await Task.Delay(TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error that will stop the SlackBot thread: {0}", ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Called both by the polling loop and when Slack sends "disconnect"; in the second case
        /// the old socket stays in the list until its own close or error event removes it.
        /// </summary>
        async Task ConnectNewWebSocket()
        {
            try
            {
                OpenApplicationConnectionResponse response =
                    await mSlackApi.OpenApplicationConnection(mConfiguration.ApplicationToken);

                if (response.Ok)
                {
                    mLog.InfoFormat("OpenConn response OK. URI: {0}", response.WebSocketUri);
                    await AddWebSocket(response.WebSocketUri);
                    return;
                }

                mLog.ErrorFormat(
                    "Could not connect to the WebSocket, API returned error: '{0}'", response.Error);
            }
            catch (Exception ex)
            {
                LogException("Could not connect to the WebSocket: {0}", ex);
            }
        }

        /// <summary>
        /// It is async void because it serves as a cancellation callback, and the try keeps an
        /// exception from escaping a method that nobody awaits.
        /// </summary>
        async void Disconnect()
        {
            try
            {
                await DisconnectAll();
            }
            catch (Exception ex)
            {
                LogException("There was an error disconnecting from the websocket: {0}", ex);
            }
        }

        /// <summary>
        /// Returns true at the first live socket; the return inside try still runs finally, so the
        /// semaphore is released. An error while checking is logged and counts as not connected,
        /// which makes the loop open a new socket.
        /// </summary>
        async Task<bool> IsAnyConnected()
        {
            await mSyncLock.WaitAsync();
            try
            {
                foreach (WebSocketSharp.WebSocket websocket in mWebSockets)
                {
                    if (websocket.IsAlive)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error checking if a websocket was alive: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
            finally
            {
                mSyncLock.Release();
            }
            return false;
        }

        async Task DisconnectAll()
        {
            await mSyncLock.WaitAsync();
            try
            {
                // This only starts closing; the sockets stay in the list until their close events
                // reach RemoveWebSocket, which waits for this semaphore, so the list cannot change
                // during this loop.
                foreach (WebSocketSharp.WebSocket websocket in mWebSockets)
                {
                    websocket.CloseAsync();
                }
            }
            finally
            {
                mSyncLock.Release();
            }
        }

        async Task AddWebSocket(string webSocketUri)
        {
            await mSyncLock.WaitAsync();
            try
            {
                // Handlers are attached before Connect so that events raised during the handshake
                // reach this class.
                WebSocketSharp.WebSocket websocket = new WebSocketSharp.WebSocket(webSocketUri);

                websocket.OnMessage += Socket_OnMessage;
                websocket.OnError += Socket_OnError;
                websocket.OnClose += Socket_OnClose;
                // Library logging is limited to fatal entries; this class does its own logging
                // through mLog.
                websocket.Log.Level = WebSocketSharp.LogLevel.Fatal;

                // For secure URIs, TLS 1.1 to 1.3 are added to the protocols already enabled
                // rather than replacing them.
                if (websocket.IsSecure)
                {
                    websocket.SslConfiguration.EnabledSslProtocols |=
                        SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
                }

                // Connect blocks while the semaphore is held, so other socket operations wait for
                // the handshake; the socket joins the list only after Connect returns without
                // throwing.
                websocket.Connect();
                mLog.DebugFormat("Connected new socket to {0}", webSocketUri);

                mWebSockets.Add(websocket);
            }
            finally
            {
                mSyncLock.Release();
            }
        }

        async Task RemoveWebSocket(WebSocketSharp.WebSocket webSocket)
        {
            await mSyncLock.WaitAsync();
            try
            {
                // The null check sits inside try so finally still releases the semaphore; sender
                // casts to null when it is not a WebSocket.
                if (webSocket == null)
                {
                    return;
                }

                // Handlers are detached before Close so that the close raised here does not call
                // back into RemoveWebSocket.
                webSocket.OnMessage -= Socket_OnMessage;
                webSocket.OnError -= Socket_OnError;
                webSocket.OnClose -= Socket_OnClose;
                webSocket.Close();

                // Remove from the list of webSockets so that a new one is created if needed
                mWebSockets.Remove(webSocket);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error removing the websocket: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
            finally
            {
                mSyncLock.Release();
            }
        }

        /// <summary>
        /// This event handler is async void, so the catch is the only place its exceptions can be
        /// handled.
        /// </summary>
        async void Socket_OnMessage(object sender, WebSocketSharp.MessageEventArgs e)
        {
            try
            {
                await ProcessSocketMessage(sender as WebSocketSharp.WebSocket, e.Data);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error processing socket message '{0}': {1}",
                    e.Data ?? string.Empty, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        async void Socket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            mLog.WarnFormat("Web socket received OnError event [{0}].", e.Message);

            // The socket is removed on any error, so if no live socket remains the next poll opens
            // a fresh connection.
            await RemoveWebSocket(sender as WebSocketSharp.WebSocket);
        }

        async void Socket_OnClose(object sender, WebSocketSharp.CloseEventArgs e)
        {
            mLog.WarnFormat("Web socket received OnClose event [{0}:{1}].", e.Code, e.Reason);

            await RemoveWebSocket(sender as WebSocketSharp.WebSocket);
        }

        async Task ProcessSocketMessage(WebSocketSharp.WebSocket socket, string rawMessage)
        {
            // JsonConvert gives null for empty or "null" input, which is logged and ignored;
            // malformed JSON throws and is caught in Socket_OnMessage.
            WebSocketMessage message = JsonConvert.DeserializeObject<WebSocketMessage>(rawMessage);
            if (message == null)
            {
                mLog.ErrorFormat("Deserialized message was null");
                return;
            }

            // "hello" and "disconnect" are handled here and are never queued or acknowledged;
            // every other type goes to the process queue.
            switch (message.Type)
            {
                case "hello":
                    {
                        mLog.InfoFormat("Slack WebSocket sent hello - correctly connected.");
                        return;
                    }

                case "disconnect":
                    {
                        mLog.WarnFormat("Slack WebSocket sent disconnect - refreshing connection.");
                        await ConnectNewWebSocket();
                        return;
                    }
            }

            mLog.InfoFormat("Message type '{0}' will be handled by process queue", message.Type);

            // A null ack means nothing is sent back; otherwise the ack is serialized and sent on
            // the socket the message came from.
            WebSocketMessageAck response = mProcessQueue.EnqueueWebSocketMessage(message);
            if (response == null)
            {
                return;
            }

            mLog.InfoFormat("Sending ACK (envelope ID '{0}')", response.EnvelopeId);
            socket.Send(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// The args fill the first placeholders and the exception message fills the last one: with
        /// header "Could not connect: {0}" and no args, {0} becomes e.Message.
        /// </summary>
        static void LogException(
            string header, Exception e, params string[] args)
        {
            object[] formatArgs = new object[args.Length + 1];
            args.CopyTo(formatArgs, 0);
            formatArgs[args.Length] = e.Message;

            mLog.ErrorFormat(header, formatArgs);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBot-SlackApp");
    }
}
