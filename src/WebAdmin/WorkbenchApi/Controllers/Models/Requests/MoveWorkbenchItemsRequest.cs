/*
 * Camel-cased request body for moving items, reusing MovedPathItem from the workspace API; branch
 * and changeset guids are optional, and IgnoreCase is false when the JSON omits it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using WebAdmin.WorkspaceApi.Controllers.Models.Requests;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MoveWorkbenchItemsRequest
    {
        public Guid? BranchGuid { get; set; }
        public Guid? ChangesetGuid { get; set; }
        public List<MovedPathItem> Items { get; set; }
        public bool IgnoreCase { get; set; }
    }
}
