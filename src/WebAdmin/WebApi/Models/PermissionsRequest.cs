/*
 * Request naming a repository and, by name or id, an optional branch, label, attribute, path or
 * tag, plus one or many permission entries.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public class PermissionsRequest
    {
        public string RepositoryName { get; set; }
        public string BranchName { get; set; }
        public long? BranchId { get; set; }
        /// <summary>
        /// These public fields start as empty arrays or new objects, so when the JSON lacks their
        /// keys they stay empty rather than null.
        /// </summary>
        public long[] BranchIds = new long[0];
        public string[] BranchNames = new string[0];
        public string LabelName { get; set; }
        public long? LabelId { get; set; }
        public string AttributeName { get; set; }
        public long? AttributeId { get; set; }
        public string Path { get; set; }
        public string Tag { get; set; }
        public PermissionsModel Permission = new PermissionsModel();
        public List<PermissionsModel> Permissions = new List<PermissionsModel>();
    }
}
