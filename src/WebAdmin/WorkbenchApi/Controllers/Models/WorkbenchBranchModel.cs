/*
 * Camel-cased JSON description of a branch: its guid, its name and its BranchHeadGuid.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkbenchBranchModel
    {
        public Guid BranchGuid { get; set; }
        public string BranchName { get; set; }
        public Guid BranchHeadGuid { get; set; }
    }
}
