/*
 * Camel-cased request body for publishing: a token, a comment, a PublishOnBranch flag and a
 * BranchName.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class PublishChangesRequest
    {
        public string Token { get; set; }

        public string Comment { get; set; }

        public bool PublishOnBranch { get; set; }

        public string BranchName { get; set; }
    }
}
