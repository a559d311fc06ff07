// Stand-in for the Slack Web API, the methods the Slack plug calls: conversations.list,
// users.list and chat.postMessage under <base>/api/, with a Bearer bot token. It keeps its
// channels, users and the messages posted to each channel or user in memory.
using System.Collections.Generic;
using System.Net;

using IssueTrackerServers;
using Newtonsoft.Json.Linq;

namespace SlackServer
{
    public class SlackWebApiStandIn : StandInHttpServer
    {
        public const string API_PATH = "/api/";

        public SlackWebApiStandIn(string botToken)
        {
            mExpectedAuthorization = "Bearer " + botToken;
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
        readonly List<JObject> mChannels = new List<JObject>();
        readonly List<JObject> mUsers = new List<JObject>();
        readonly Dictionary<string, List<string>> mMessages = new Dictionary<string, List<string>>();
    }
}
