/*
 * Branch record serialized with camelCase names.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class StorageBranchModel
    {
        /// <summary>
        /// JsonIgnore keeps the numeric Id out of JSON in both directions, so clients see only the
        /// Guid.
        /// </summary>
        [JsonIgnore]
        public long Id;
        public Guid Guid;
        public string Name;
        public Guid ChangesetGuid;
        public string Comment;
        public string Owner;
        public DateTime Date;
    }
}
