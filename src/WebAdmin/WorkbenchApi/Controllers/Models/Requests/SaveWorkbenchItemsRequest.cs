/*
 * Camel-cased request body for saving items: Files pairs each path with a DataId guid, and Dirs
 * lists directory paths; optional branch and changeset guids and IgnoreCase come with them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SaveWorkbenchItemsRequest
    {
        public Guid? BranchGuid { get; set; }
        public Guid? ChangesetGuid { get; set; }
        public bool IgnoreCase { get; set; }

        public List<File> Files { get; set; }
        public List<string> Dirs { get; set; }

        /// <summary>
        /// File needs its own attribute, because the outer class's naming strategy does not carry
        /// over to nested types.
        /// </summary>
        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class File
        {
            public string Path { get; set; }

            public Guid DataId { get; set; }
        }
    }
}
