/*
 * Camel-cased response body returning the guid of the changeset created by a delete.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DeleteWorkbenchItemsResponse
    {
        public Guid CreatedChangesetGuid { get; set; }
    }
}
