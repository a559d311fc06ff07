// Stand-in for the Slack Web API, the methods the Slack plug calls: conversations.list,
// users.list and chat.postMessage under <base>/api/, with a Bearer bot token. It keeps its
// channels, users and the messages posted to each channel or user in memory. With an app-level
// token it also serves Socket Mode, as halbot's command listener uses it: apps.connections.open
// gives the URL of a web socket that says hello and carries the events_api envelopes that
// MentionApp sends, each to the newest connection as Slack spreads events over an app's
// connections; the acknowledged envelope ids are kept.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using IssueTrackerServers;
using Newtonsoft.Json.Linq;

namespace SlackServer
{
    public class SlackWebApiStandIn : StandInHttpServer
    {
        public const string API_PATH = "/api/";

        public SlackWebApiStandIn(string botToken, string appToken = null)
        {
            mExpectedAuthorization = "Bearer " + botToken;
            mAppAuthorization = "Bearer " + appToken;
        }

        // The Socket Mode connections opened so far.
        public int SocketModeConnections
        {
            get { lock (mSockets) return mSockets.Count; }
        }

        // An app_mention event of the user in the channel, sent over the newest connection.
        public void MentionApp(string channel, string user, string text)
        {
            JObject envelope = new JObject(
                new JProperty("envelope_id", Guid.NewGuid().ToString("N")),
                new JProperty("type", "events_api"),
                new JProperty("accepts_response_payload", false),
                new JProperty("payload", new JObject(
                    new JProperty("type", "event_callback"),
                    new JProperty("event_id", Guid.NewGuid().ToString("N")),
                    new JProperty("event", new JObject(
                        new JProperty("type", "app_mention"), new JProperty("user", user),
                        new JProperty("text", text), new JProperty("channel", channel),
                        new JProperty("ts", "1.000001"))))));

            lock (mSockets)
                Send(mSockets[mSockets.Count - 1], envelope).Wait();
        }

        public List<string> GetAcknowledgedEnvelopes()
        {
            lock (mSockets)
                return new List<string>(mAcknowledged);
        }

        protected override void AcceptWebSocket(HttpListenerContext context)
        {
            Task.Run(async () =>
            {
                WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                // Hello comes a moment after the handshake, as from a remote server: the client
                // library hands a message that arrives while it is still opening to a delegate's
                // BeginInvoke, which .NET does not support, and gives the connection up.
                await Task.Delay(200);
                await Send(socket, new JObject(new JProperty("type", "hello")));
                lock (mSockets)
                    mSockets.Add(socket);

                byte[] buffer = new byte[8192];
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(
                        new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    lock (mSockets)
                        mAcknowledged.Add((string)JObject.Parse(
                            Encoding.UTF8.GetString(buffer, 0, result.Count))["envelope_id"]);
                }
            });
        }

        static Task Send(WebSocket socket, JObject message)
        {
            return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message.ToString())),
                WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public void AddChannel(string id, string name)
        {
            lock (mMessages)
                mChannels.Add(new JObject(new JProperty("id", id), new JProperty("name", name)));
        }

        public void AddUser(string id, string name, string email)
        {
            lock (mMessages)
                mUsers.Add(new JObject(
                    new JProperty("id", id),
                    new JProperty("name", name),
                    new JProperty("profile", new JObject(new JProperty("email", email)))));
        }

        public List<string> GetMessages(string channelOrUserId)
        {
            lock (mMessages)
                return mMessages.TryGetValue(channelOrUserId, out List<string> texts)
                    ? new List<string>(texts) : new List<string>();
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Url.AbsolutePath == API_PATH + "apps.connections.open" &&
                request.Headers["Authorization"] == mAppAuthorization)
            {
                Reply(response, 200, "application/json", new JObject(new JProperty("ok", true),
                    new JProperty("url", BaseUrl.Replace("http://", "ws://") + "/socket")).ToString());
                return;
            }

            if (request.Headers["Authorization"] != mExpectedAuthorization)
            {
                Reply(response, 200, "application/json", "{\"ok\":false,\"error\":\"invalid_auth\"}");
                return;
            }

            string method = request.Url.AbsolutePath.Substring(API_PATH.Length);
            JObject result = new JObject(new JProperty("ok", true));

            lock (mMessages)
            {
                switch (method)
                {
                    case "conversations.list":
                        result["channels"] = new JArray(mChannels);
                        break;
                    case "users.list":
                        result["members"] = new JArray(mUsers);
                        break;
                    case "chat.postMessage":
                        if (!PostMessage(JObject.Parse(ReadBody(request)), result))
                            result = new JObject(
                                new JProperty("ok", false),
                                new JProperty("error", "channel_not_found"));
                        break;
                    default:
                        result = new JObject(
                            new JProperty("ok", false), new JProperty("error", "unknown_method"));
                        break;
                }
            }

            Reply(response, 200, "application/json", result.ToString());
        }

        bool PostMessage(JObject body, JObject result)
        {
            string channel = (string)body["channel"];

            if (!mChannels.Exists(c => (string)c["id"] == channel) &&
                !mUsers.Exists(u => (string)u["id"] == channel))
                return false;

            if (!mMessages.TryGetValue(channel, out List<string> texts))
                mMessages[channel] = texts = new List<string>();

            texts.Add((string)body["text"]);
            result["channel"] = channel;
            return true;
        }

        readonly string mExpectedAuthorization;
        readonly string mAppAuthorization;
        readonly List<WebSocket> mSockets = new List<WebSocket>();
        readonly List<string> mAcknowledged = new List<string>();
        readonly List<JObject> mChannels = new List<JObject>();
        readonly List<JObject> mUsers = new List<JObject>();
        readonly Dictionary<string, List<string>> mMessages = new Dictionary<string, List<string>>();
    }
}
