using Newtonsoft.Json;
using System.Collections.Generic;

#pragma warning disable // Disable all warnings

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Request to add or remove users or groups from the allow list of a personal access token.
    /// </summary>
    public class PatchPersonalAccessTokenAllowListRequest
    {
        /// <summary>
        /// List of users for which to remove permissions of the personal access token.
        /// </summary>
        [JsonProperty("usersToRemove", Required = Required.DisallowNull)]
        public List<string> UsersToRemove { get; set; }

        /// <summary>
        /// List of groups for which to remove permissions of the personal access token.
        /// </summary>
        [JsonProperty("groupsToRemove", Required = Required.DisallowNull)]
        public List<string> GroupsToRemove { get; set; }

        /// <summary>
        /// List of users for which to add permissions for the personal access token.
        /// </summary>
        [JsonProperty("usersToAdd", Required = Required.DisallowNull)]
        public List<string> UsersToAdd { get; set; }

        /// <summary>
        /// List of groups for which to add permissions for the personal access token.
        /// </summary>
        [JsonProperty("groupsToAdd", Required = Required.DisallowNull)]
        public List<string> GroupsToAdd { get; set; }
    }
}
