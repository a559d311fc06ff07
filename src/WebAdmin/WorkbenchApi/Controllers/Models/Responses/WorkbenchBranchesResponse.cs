/*
 * Camel-cased response body wrapping WorkbenchBranchModel entries under a "branches" key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkbenchBranchesResponse
    {
        public List<WorkbenchBranchModel> Branches { get; set; }
    }
}
