/*
 * Upload request body: Files maps a string key to an Entry whose FileReference names a changeset
 * Guid and a file path, with camelCase JSON names.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Requests
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class UploadFilesRequest
    {
        public Dictionary<string, Entry> Files;

        public class Entry
        {
            public Reference FileReference;

            public class Reference
            {
                public Guid ChangesetGuid;
                public string FilePath;
            }
        }
    }
}
