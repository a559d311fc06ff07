/*
 * Response wrapping a list of ExternalItemEntry values under the camelCase key entries.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Response
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ListExternalItemEntriesResponse
    {
        public List<ExternalItemEntry> Entries;
    }
}
