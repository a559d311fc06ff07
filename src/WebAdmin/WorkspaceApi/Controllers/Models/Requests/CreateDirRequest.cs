/*
 * Binds the "dirs" JSON array of directory paths; an absent key leaves Dirs null rather than
 * empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class CreateDirRequest
    {
        public List<string> Dirs { get; set; }
    }
}
