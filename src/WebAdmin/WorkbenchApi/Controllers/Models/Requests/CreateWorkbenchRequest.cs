/*
 * Camel-cased request body for creating a workbench: a name plus version-control details
 * (connection id, type, repository, branch, token), where the connection id and type are nullable
 * and may be absent.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CreateWorkbenchRequest
    {
        public string Name { get; set; }
        public Guid? VcsConnectionId { get; set; }
        public VcsType? VcsType { get; set; }
        public string VcsRepository { get; set; }
        public string VcsBranch { get; set; }
        public string VcsToken { get; set; }
    }
}
