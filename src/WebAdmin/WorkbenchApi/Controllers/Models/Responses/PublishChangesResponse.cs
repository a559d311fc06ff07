/*
 * Camel-cased response body reporting the published changeset and the branch name, both as
 * strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class PublishChangesResponse
    {
        public string Changeset { get; set; }
        public string BranchName { get; set; }
    }
}
