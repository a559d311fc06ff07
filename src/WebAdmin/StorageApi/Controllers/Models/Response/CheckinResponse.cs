/*
 * Check-in response holding only the resulting changeset Guid, written as resultChangesetGuid.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Response
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CheckinResponse
    {
        public Guid ResultChangesetGuid;
    }
}
