/*
 * Check-in variant carrying ExternalItemEntry values instead of CheckinRequest.File entries,
 * without IgnoreCase; its other fields match CheckinRequest.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ExternalCheckinRequest
    {
        public Guid BranchGuid;
        public Guid BaseChangesetGuid;
        public List<ExternalItemEntry> Entries;
        public Guid ResultChangesetGuid;
        public string Comment;
    }
}
