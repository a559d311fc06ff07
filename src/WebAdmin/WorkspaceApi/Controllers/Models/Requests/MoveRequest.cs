/*
 * Binds a list of source-to-destination path pairs and an IgnoreCase flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    public class MovedPathItem
    {
        /// <summary>
        /// MovedPathItem has no naming strategy of its own, so its JSON keys are exactly "srcPath"
        /// and "dstPath" as set here.
        /// </summary>
        [JsonProperty("srcPath")]
        public string SourcePath { get; set; }
        [JsonProperty("dstPath")]
        public string DestinationPath { get; set; }
    }

    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MoveRequest
    {
        public List<MovedPathItem> Items { get; set; }
        public bool IgnoreCase { get; set; }
    }
}
