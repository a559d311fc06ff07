/*
 * Camel-cased request body listing item paths to delete, with optional branch and changeset guids;
 * IgnoreCase is false when the JSON leaves it out.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DeleteWorkbenchItemsRequest
    {
        public Guid? BranchGuid { get; set; }
        public Guid? ChangesetGuid { get; set; }
        public bool IgnoreCase { get; set; }

        public List<string> Items { get; set; }
    }
}
