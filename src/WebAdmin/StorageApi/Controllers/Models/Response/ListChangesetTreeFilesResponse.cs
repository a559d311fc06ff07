/*
 * Changeset tree file listing: Total plus one FileEntry per file holding path, size, hash, hash
 * algorithm and revision Guid, in camelCase JSON.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models.Response
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ListChangesetTreeFilesResponse
    {
        public int Total;
        public List<FileEntry> Files;

        public class FileEntry
        {
            public string Path;
            public long Size;
            public string Hash;
            public Codice.Utils.HashAlgorithmType HashAlgorithm;
            public Guid RevisionGuid;
        }
    }
}
