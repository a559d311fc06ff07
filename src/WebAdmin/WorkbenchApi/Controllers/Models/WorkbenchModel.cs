/*
 * Camel-cased JSON view of a workbench: identity, owner, head and verified changesets, last
 * activity, status, and optional version-control link details.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkbenchApi.Controllers.Models
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkbenchModel
    {
        public Guid? ProjectGuid { get; set; }
        public Guid WorkbenchGuid { get; set; }
        public string WorkbenchName { get; set; }
        public string Owner { get; set; }
        public Guid HeadChangeset { get; set; }
        public Guid VerifiedChangeset { get; set; }
        public DateTime LastActivityDate { get; set; }
        /// <summary>
        /// Status and VcsType are written as enum names; no naming strategy is passed to the
        /// converter, so their casing is kept.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public WorkbenchStatus Status { get; set; }
        public Guid? VcsConnectionId { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public VcsType VcsType { get; set; }
        public string VcsRepository { get; set; }
        public string VcsBranch { get; set; }
        public string VcsLoadedChangeset { get; set; }

        /// <summary>
        /// Implicit values run from 0 to 5 in declaration order, with Published as 0 and
        /// PendingChanges as 5, so reordering the members changes any numeric form.
        /// </summary>
        public enum WorkbenchStatus
        {
            Published,
            Verified,
            Dirty,
            Syncing,
            Ready,
            PendingChanges
        }
    }
}
