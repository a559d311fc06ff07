/*
 * Holds the JSON body for editing a personal access token allow list, as four string lists naming
 * users and groups to remove and to add.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public class PatchPersonalAccessTokenAllowListRequest
    {
        /// <summary>
        /// If this key is left out, the list stays null, but an explicit JSON null makes
        /// deserialization fail. The same rule holds for all four lists.
        /// </summary>
        [JsonProperty("usersToRemove", Required = Required.DisallowNull)]
        public List<string> UsersToRemove { get; set; }

        [JsonProperty("groupsToRemove", Required = Required.DisallowNull)]
        public List<string> GroupsToRemove { get; set; }

        [JsonProperty("usersToAdd", Required = Required.DisallowNull)]
        public List<string> UsersToAdd { get; set; }

        [JsonProperty("groupsToAdd", Required = Required.DisallowNull)]
        public List<string> GroupsToAdd { get; set; }
    }
}
