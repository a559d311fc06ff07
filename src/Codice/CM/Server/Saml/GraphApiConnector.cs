/*
 * Queries Microsoft Graph for users and groups and turns the results into entries, ids and names
 * for the SAML provider. Every request goes through one GraphApiClient held in a static field.
 * InitializeGraphForUserAuth must set that field before any other method runs, and because it is
 * static, all instances share the last client set. Search methods build OData query URLs and hand
 * them to GetListAsync, which follows paging links. Single-object lookups go through
 * GetValueAsync, and name-to-id lookups take the first search hit in display-name order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.LogWrapper;

using Newtonsoft.Json;

namespace Codice.CM.Server.Saml
{
    public class GraphApiConnector : IGraphApiConnector
    {
        public void InitializeGraphForUserAuth(SamlSettings samlSettings, HttpClient httpClient)
        {
            // Replaces the shared static client, so every instance uses this one from now on.
            mUserClient = new GraphApiClient(samlSettings, httpClient);
        }


        public async Task<List<GraphApiUser>> GetAllUsersAsync(string name)
        {
            // Asks only for the fields GraphApiUser maps, 100 per page and sorted by display name;
            // GetListAsync fetches any further pages.
            StringBuilder requestUri = new(
                mUserClient.BaseUrl +
                "users?$select=displayName,id,mail,lastPasswordChangeDateTime" +
                "&$top=100" +
                "&$orderby=displayName");
            // With a null or empty name no search clause is added, so every user is returned.
            if (!string.IsNullOrEmpty(name))
            {
                // The name is percent-escaped so that characters such as & or quotes stay inside
                // the search value; for example R&D becomes R%26D.
                requestUri.Append($"&$search=\"displayName:{Uri.EscapeDataString(name)}\"&$count=true");
            }

            List<GraphApiUser> users = await GetListAsync<GraphApiUser>(requestUri.ToString());
            return users;
        }

        public async Task<string> GetUserIdByNameAsync(string name)
        {
            string userId = null;
            List<GraphApiUser> users;

            users = await GetAllUsersAsync(name);

            // No exact-name check is made: the id of the first hit in display-name order is
            // returned, and null is returned when nothing matches.
            if(users.Any())
            {
                userId = users[0].Id;
            }

            return userId;
        }

        public async Task<string> GetUserNameByIdAsync(string id)
        {
            // Empty rather than null when the user is not found, which SamlProvider.IsKnownSeid
            // treats as unknown.
            string userName = string.Empty;
            GraphApiUser user;

            user = await GetUserByIdAsync(id);

            // SEID could not exist, so the user will be null in that case
            if (user != null)
            {
                userName = user.DisplayName;
            }

            return userName;
        }

        public async Task<GraphApiUser> GetUserByIdAsync(string id)
        {
            string requestUri = mUserClient.BaseUrl + "users/" + id +
                "?$select=displayName,id,mail,lastPasswordChangeDateTime";

            GraphApiUser user = await GetValueAsync<GraphApiUser>(requestUri);
            return user;
        }

        public async Task<SEID[]> GetUserGroupsAsync(string id)
        {
            // transitiveMemberOf also returns groups reached through nested membership, and the
            // microsoft.graph.group segment keeps only group objects.
            string requestUri = mUserClient.BaseUrl + "users/" + id +
                "/transitiveMemberOf/microsoft.graph.group?$select=displayName,id,mail" +
                "&$top=100" +
                "&$orderby=displayName";

            var groupsResponse = await GetListAsync<GraphApiEntry>(requestUri);

            // Each group becomes a SEID flagged as a group whose data is the group's object id.
            SEID[] groups = new SEID[groupsResponse.Count];
            int counter = 0;
            foreach(GraphApiEntry group in groupsResponse)
            {
                groups[counter++] = new SEID(group.Id, true);
            }

            return groups;
        }

        public async Task<List<GraphApiEntry>> GetAllGroupsAsync(string name)
        {
            StringBuilder requestUri = new(
                mUserClient.BaseUrl +
                "groups?$select=displayName,id,mail" +
                "&$top=100" +
                "&$orderby=displayName");

            // As for users, a null or empty name lists every group.
            if (!string.IsNullOrEmpty(name))
            {
                requestUri.Append($"&$search=\"displayName:{Uri.EscapeDataString(name)}\"&$count=true");
            }

            List<GraphApiEntry> groups = await GetListAsync<GraphApiEntry>(requestUri.ToString());
            return groups;
        }

        public async Task<List<GraphApiUser>> GetGroupMembersAsync(string name)
        {
            List<GraphApiUser> groupMembers = new();
            string groupId;

            // Resolves the name to the first matching group; when none matches, the empty list is
            // returned without a further request.
            groupId = await GetGroupIdByNameAsync(name);
            
            if (!string.IsNullOrEmpty(groupId))
            {
                // transitiveMembers with the user cast also returns users of nested groups, while
                // the member groups themselves are left out.
                StringBuilder requestUri = new(
                    $"{mUserClient.BaseUrl}groups/{groupId}/transitiveMembers/" +
                    $"microsoft.graph.user?$select=displayName,id,mail&" +
                    $"$top=100&$orderby=displayName");

                groupMembers = await GetListAsync<GraphApiUser>(requestUri.ToString());
            }

            return groupMembers;
        }

        public async Task<string> GetGroupIdByNameAsync(string name)
        {
            string groupId = null;
            List<GraphApiEntry> groups;

            groups = await GetAllGroupsAsync(name);

            // As with users, the first hit in display-name order wins, and null is returned when
            // there is none.
            if (groups.Any())
            {
                groupId = groups[0].Id;
            }

            return groupId;
        }

        public async Task<string> GetGroupNameByIdAsync(string id)
        {
            // Empty rather than null when the group is not found.
            string groupName = string.Empty;
            GraphApiEntry group;

            group = await GetGroupByIdAsync(id);

            // SEID could not exist, so the group will be null in that case
            if (group != null)
            {
                groupName = group.DisplayName;
            }

            return groupName;
        }

        public static async Task<GraphApiEntry> GetGroupByIdAsync(string id)
        {
            string requestUri = mUserClient.BaseUrl + "groups/" + id +
                "?$select=displayName,id,mail";

            GraphApiEntry entry = await GetValueAsync<GraphApiEntry>(requestUri);
            return entry;
        }

        public static async Task<List<T>> GetListAsync<T>(string uri)
        {
            List<T> responseValues = new();

            GraphApiListResponse<T> response =
                await mUserClient.RunWithRetryAsync<GraphApiListResponse<T>>(uri);

            while (response != null && !string.IsNullOrEmpty(response.NextPageLink))
            {
                responseValues.AddRange(response.Value);

                response = await mUserClient.RunWithRetryAsync<GraphApiListResponse<T>>(
                    response.NextPageLink);
            }

            // The last page has no link, so its items are added here; a null first response leaves
            // the list empty.
            if (response != null) responseValues.AddRange(response.Value);

            return responseValues;
        }

        public static async Task<T> GetValueAsync<T>(string uri)
        {
             T responseValue = await mUserClient.RunWithRetryAsync<T>(uri);
             return responseValue;
        }

        static readonly ILog mLog = LogManager.GetLogger(
            "SAMLGraphAPIConnector");

        /// <summary>
        /// Shared by all instances and set by InitializeGraphForUserAuth; it is null until then.
        /// </summary>
        static GraphApiClient mUserClient;
    }
}
