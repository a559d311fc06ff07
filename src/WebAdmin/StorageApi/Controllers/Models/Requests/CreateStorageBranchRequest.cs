/*
 * Request body naming a new branch by Guid, its starting changeset, a comment and free-form string
 * properties, with camelCase JSON names.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CreateStorageBranchRequest
    {
        public Guid BranchGuid;
        public Guid ChangesetGuid;
        public string Comment;
        public Dictionary<string, string> Properties;
    }
}
