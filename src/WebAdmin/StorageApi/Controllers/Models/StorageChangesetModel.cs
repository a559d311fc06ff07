/*
 * Changeset record with its Guid, branch Guid, numeric id, comment, owner and date, serialized
 * with camelCase names.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.StorageApi.Controllers.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class StorageChangesetModel
    {
        public Guid Guid;
        public Guid BranchGuid;
        public int ChangesetId;
        public string Comment;
        public string Owner;
        public DateTime Date;
    }
}
