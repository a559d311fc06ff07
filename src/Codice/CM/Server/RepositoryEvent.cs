/*
 * Builds repository change events that serialize to JSON through Newtonsoft, with camel-case
 * property names and the enum properties written as strings. Each public factory fixes an action
 * and status pair and hands off to BuildFromRepositoryInfo, which fills the common fields from a
 * RepositoryInfo and stamps the current UTC time. The replication and deletion factories then add
 * their own entries to ExtraData. A null repository yields a null event from every factory, since
 * the null-conditional adds pass it through.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server
{
    public class RepositoryEvent
    {
        /// <summary>
        /// Keys for ExtraData: storage-bytes is added by deletions, transaction-id and clone-result
        /// by replications.
        /// </summary>
        private const string STORAGE_BYTES = "storage-bytes";
        private const string TRANSACTION_ID = "transaction-id";
        private const string CLONE_RESULT = "clone-result";

        [JsonProperty("genesisOrgId")]
        public string GenesisOrgId { get; set; }

        [JsonProperty("repositoryName")]
        public string RepositoryName { get; set; }

        [JsonProperty("fullRepositoryName")]
        public string FullRepositoryName { get; set; }

        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RepositoryType Type { get; set; }

        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        [JsonProperty("projectGuid")]
        public Guid? ProjectGuid { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RepositoryStatus Status { get; set; }

        [JsonProperty("action")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RepositoryAction Action { get; set; }

        [JsonProperty("updatedAt")]
        public DateTimeOffset UpdatedAt { get; set; }

        /// <summary>
        /// Initialized so factories can add entries without a null check; an event with no extra
        /// data serializes this as an empty object.
        /// </summary>
        [JsonProperty("extraData")]
        public Dictionary<string, object> ExtraData { get; set; } = new Dictionary<string, object>();

        public enum RepositoryAction
        {
            Create,
            Rename,
            Restore,
            SoftDelete,
            HardDelete,
            Clone,
        }

        public enum RepositoryStatus
        {
            Created,
            SoftDeleted,
            HardDeleted,
        }

        public enum CloneResult
        {
            Success,
            Error,
        }

        public static RepositoryEvent ForCreation(
            string genesisOrgId,
            RepositoryInfo repo,
            Guid projectId)
        {
            return BuildFromRepositoryInfo(genesisOrgId,
                repo, projectId,
                RepositoryStatus.Created, RepositoryAction.Create);
        }

        /// <summary>
        /// A rename of a deleted repository keeps the SoftDeleted status; otherwise the status is
        /// Created.
        /// </summary>
        public static RepositoryEvent ForRename(
            string genesisOrgId,
            RepositoryInfo repo,
            Guid projectId,
            bool isDeleted)
        {
            return BuildFromRepositoryInfo(genesisOrgId,
                repo, projectId,
                isDeleted ? RepositoryStatus.SoftDeleted : RepositoryStatus.Created,
                RepositoryAction.Rename);
        }

        public static RepositoryEvent ForRestore(
            string genesisOrgId,
            RepositoryInfo repo,
            Guid projectId)
        {
            return BuildFromRepositoryInfo(genesisOrgId,
                repo, projectId,
                RepositoryStatus.Created, RepositoryAction.Restore);
        }

        public static RepositoryEvent ForReplication(
            string genesisOrgId,
            RepositoryInfo repo,
            Guid projectId,
            Guid trId,
            CloneResult result)
        {
            RepositoryEvent message = BuildFromRepositoryInfo(genesisOrgId,
                repo, projectId,
                RepositoryStatus.Created, RepositoryAction.Clone);

            // The transaction id is stored as its string form, while the clone result is stored as
            // the enum value itself.
            message?.ExtraData.Add(TRANSACTION_ID, trId.ToString());
            message?.ExtraData.Add(CLONE_RESULT, result);

            return message;
        }

        public static RepositoryEvent ForDeletion(
            string genesisOrgId,
            RepositoryInfo repo,
            Guid projectId,
            RemoveRepositoryAction action,
            ulong storage)
        {
            // Any action other than SoftDelete is treated as a hard delete for both the status and
            // the action.
            bool isSoftDelete = action == RemoveRepositoryAction.SoftDelete;

            RepositoryEvent message = BuildFromRepositoryInfo(genesisOrgId,
                repo, projectId,
                isSoftDelete ?
                    RepositoryStatus.SoftDeleted :
                    RepositoryStatus.HardDeleted,
                isSoftDelete ?
                    RepositoryAction.SoftDelete :
                    RepositoryAction.HardDelete);

            // Stored as the raw ulong byte count passed in.
            message?.ExtraData.Add(STORAGE_BYTES, storage);

            return message;
        }

        private static RepositoryEvent BuildFromRepositoryInfo(
            string genesisOrgId,
            RepositoryInfo repo,
            Guid projectId,
            RepositoryStatus status,
            RepositoryAction action)
        {
            if (repo == null)
                return null;

            string repoCleanName = RepositoryInfo.GetRepoCleanNameIfDeleted(repo);

            // An empty projectId becomes a null ProjectGuid and leaves RepositoryName equal to
            // FullRepositoryName; both come from the name returned by GetRepoCleanNameIfDeleted,
            // and UpdatedAt is the moment the event is built.
            return new RepositoryEvent
            {
                GenesisOrgId = genesisOrgId,
                RepositoryName = GetProjectChildRepoName(repoCleanName, projectId),
                FullRepositoryName = repoCleanName,
                Type = repo.Type,
                Guid = repo.GUID,
                ProjectGuid = projectId.Equals(Guid.Empty) ? null : projectId,
                Owner = repo.Owner.Data,
                Action = action,
                Status = status,
                UpdatedAt = DateTimeOffset.UtcNow
            };
        }

        /// <summary>
        /// With a non-empty project id, drops everything up to and including the first slash, so
        /// "proj/repo" gives "repo" and "a/b/c" gives "b/c". A name with no slash, or an empty
        /// project id, comes back unchanged.
        /// </summary>
        private static string GetProjectChildRepoName(
            string repoName,
            Guid projectId)
        {
            if (projectId.Equals(Guid.Empty))
                return repoName;

            int slashIndex = repoName.IndexOf('/');
            if (slashIndex != -1)
                return repoName.Substring(slashIndex + 1);

            return repoName;
        }
    }
}
