/*
 * Camel-cased response body for a save: the guid of the created changeset and, for each saved
 * file, its path and new revision guid.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models.Responses
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SaveWorkbenchItemsResponse
    {
        public Guid CreatedChangesetGuid { get; set; }

        public List<File> Files { get; set; }

        /// <summary>
        /// Nested File carries its own attribute so that its names are camel-cased too.
        /// </summary>
        [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
        public class File
        {
            public string Path { get; set; }
            public Guid NewRevisionGuid { get; set; }
        }
    }
}
