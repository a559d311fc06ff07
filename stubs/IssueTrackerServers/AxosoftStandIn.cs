// Stand-in for an Axosoft (OnTime) server's REST API, the part the Axosoft extension reads:
// GET /api/oauth2/token (password grant), /api/v4/fields/custom, /api/v4/<items>/<id>,
// /api/v4/users/<id> and /api/v4/picklists/status/<id>, each call but the first carrying the
// issued access_token. It keeps its items, users and statuses in memory.
using System;
using System.Collections.Generic;
using System.Net;

using Newtonsoft.Json.Linq;

namespace IssueTrackerServers
{
    /// <summary>
    /// Axosoft items, users and statuses are served only from what AddItem put in memory, where a
    /// real Axosoft server reads them from its own database.
    /// </summary>
    public class AxosoftStandIn : StandInHttpServer
    {
        public AxosoftStandIn(string user, string password, string clientId, string clientSecret)
        {
            mUser = user;
            mPassword = password;
            mClientId = clientId;
            mClientSecret = clientSecret;
        }

        /// <summary>
        /// itemType is the plural the API uses: defects, tasks, features or incidents.
        /// </summary>
        public void AddItem(string itemType, int id, TrackerTask item)
        {
            lock (mItems)
                mItems[itemType + "/" + id] = item;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            while (path.Contains("//"))
                path = path.Replace("//", "/");

            if (path == "/api/oauth2/token")
            {
                HandleToken(request, response);
                return;
            }

            if (mToken == null || request.QueryString["access_token"] != mToken)
            {
                Reply(response, 401, "application/json", "{\"error\":\"invalid_token\"}");
                return;
            }

            // Gives one fixed custom field whatever the account holds, where a real server lists
            // the custom fields defined for it.
            if (path == "/api/v4/fields/custom")
            {
                Reply(response, 200, "application/json", new JObject(
                    new JProperty("data", new JArray(new JObject(
                        new JProperty("name", "custom_1"),
                        new JProperty("type", "text"),
                        new JProperty("label", "Plastic SCM"))))).ToString());
                return;
            }

            JObject data;

            lock (mItems)
                data = FindData(path);

            if (data == null)
            {
                Reply(response, 404, "application/json", "{\"error\":\"not_found\"}");
                return;
            }

            Reply(response, 200, "application/json",
                new JObject(new JProperty("data", data)).ToString());
        }

        void HandleToken(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.QueryString["grant_type"] != "password" ||
                request.QueryString["username"] != mUser ||
                request.QueryString["password"] != mPassword ||
                request.QueryString["client_id"] != mClientId ||
                request.QueryString["client_secret"] != mClientSecret)
            {
                Reply(response, 200, "application/json",
                    "{\"error\":\"invalid_grant\",\"error_description\":\"Wrong credentials\"}");
                return;
            }

            mToken = Guid.NewGuid().ToString("N");

            Reply(response, 200, "application/json", new JObject(
                new JProperty("access_token", mToken),
                new JProperty("token_type", "bearer")).ToString());
        }

        JObject FindData(string path)
        {
            const string API = "/api/v4/";

            if (!path.StartsWith(API))
                return null;

            string[] parts = path.Substring(API.Length).Split('/');

            if (parts.Length == 3 && parts[0] == "picklists" && parts[1] == "status")
                return FindNamed(mStatuses, parts[2], "name");

            if (parts.Length != 2)
                return null;

            if (parts[0] == "users")
                return FindNamed(mUsers, parts[1], "login_id");

            TrackerTask item;
            if (!mItems.TryGetValue(parts[0] + "/" + parts[1], out item))
                return null;

            return new JObject(
                new JProperty("id", int.Parse(parts[1])),
                new JProperty("name", item.Title),
                new JProperty("description", item.Description),
                new JProperty("item_type", parts[0]),
                new JProperty("assigned_to", new JObject(
                    new JProperty("id", item.Owner == null ? 0 : GetId(mUsers, item.Owner)))),
                new JProperty("status", new JObject(
                    new JProperty("id", GetId(mStatuses, item.Status)))));
        }

        static JObject FindNamed(List<string> names, string id, string nameProperty)
        {
            int index;
            if (!int.TryParse(id, out index) || index < 1 || index > names.Count)
                return null;

            return new JObject(
                new JProperty("id", index),
                new JProperty(nameProperty, names[index - 1]));
        }

        /// <summary>
        /// A user or status gets its id the first time an item naming it is read, counted from 1 in
        /// that order, where a real server's ids are set when the record is created.
        /// </summary>
        static int GetId(List<string> names, string name)
        {
            int index = names.IndexOf(name);

            if (index < 0)
            {
                names.Add(name);
                index = names.Count - 1;
            }

            return index + 1;
        }

        string mToken;

        readonly string mUser;
        readonly string mPassword;
        readonly string mClientId;
        readonly string mClientSecret;

        readonly Dictionary<string, TrackerTask> mItems = new Dictionary<string, TrackerTask>();
        readonly List<string> mUsers = new List<string>();
        readonly List<string> mStatuses = new List<string>();
    }
}
