/*
 * Carries the comparison between two changesets, named by GUID, as four collections of changed,
 * added, moved and deleted entries, serialized with camelCase property names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ChangesModel
    {
        public Guid SrcChangeset { get; set; }
        public Guid DstChangeset { get; set; }
        public IEnumerable<ChangeModel> Changed { get; set; }
        public IEnumerable<ChangeModel> Added { get; set; }
        public IEnumerable<ChangeModel> Moved { get; set; }
        public IEnumerable<ChangeModel> Deleted { get; set; }
    }
}
