/*
 * Binds paths to remove with an IgnoreCase flag; each item's revision, sent under "revision", is
 * nullable, so an omitted one reads as null rather than Guid.Empty.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DeleteRequest
    {
        public bool IgnoreCase;
        public List<Item> Items;

        public class Item
        {
            public string Path;
            [JsonProperty("revision")]
            public Guid? CurrentRevisionGuid;
        }
    }
}
