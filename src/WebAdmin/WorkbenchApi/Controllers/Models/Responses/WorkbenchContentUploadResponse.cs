/*
 * Camel-cased response body returning the DataId guid for uploaded content.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkbenchContentUploadResponse
    {
        public Guid DataId { get; set; }
    }
}
