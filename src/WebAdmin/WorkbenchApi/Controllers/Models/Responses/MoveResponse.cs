/*
 * Camel-cased response body carrying the guid of the changeset created by a move.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MoveResponse
    {
        public Guid CreatedChangesetGuid { get; set; }
    }
}
