/*
 * Camel-cased page of workbenches: nullable Offset and Limit alongside an integer Count and the
 * list itself.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkbenchesResponse
    {
        public int? Offset { get; set; }
        public int? Limit { get; set; }
        public int Count { get; set; }
        public List<WorkbenchModel> Workbenches { get; set; }
    }
}
