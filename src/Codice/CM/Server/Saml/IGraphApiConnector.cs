/*
 * Looks up users and groups through a client set up with SAML settings and an HttpClient. Ids and
 * names map both ways, and a user's groups come back as an SEID array. Member, user and group
 * lists are fetched asynchronously.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using Codice.CM.Common;

namespace Codice.CM.Server.Saml
{
    public interface IGraphApiConnector
    {
        Task<string> GetGroupNameByIdAsync(string id);

        Task<string> GetUserNameByIdAsync(string id);

        Task<GraphApiUser> GetUserByIdAsync(string id);

        Task<SEID[]> GetUserGroupsAsync(string id);

        Task<List<GraphApiUser>> GetGroupMembersAsync(string name);

        Task<List<GraphApiUser>> GetAllUsersAsync(string name);

        Task<List<GraphApiEntry>> GetAllGroupsAsync(string name);

        Task<string> GetGroupIdByNameAsync(string name);

        Task<string> GetUserIdByNameAsync(string name);

        /// <summary>
        /// The only synchronous member; it receives the SamlSettings and the HttpClient the
        /// connector uses.
        /// </summary>
        void InitializeGraphForUserAuth(
            SamlSettings samlSettings,
            HttpClient httpClient);
    }
}
