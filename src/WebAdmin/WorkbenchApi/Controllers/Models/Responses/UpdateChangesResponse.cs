/*
 * Camel-cased response body giving the head changeset guid and the loaded VCS changeset as a
 * string.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UpdateChangesResponse
    {
        public Guid HeadChangeset { get; set; }

        public string VcsLoadedChangeset { get; set; }
    }
}
