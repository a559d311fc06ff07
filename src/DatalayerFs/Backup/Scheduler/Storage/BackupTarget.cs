/*
 * A JSON-mapped pairing of organization id and RepId, together with a flag that says whether that
 * target's backup is in progress.
 */
using Codice.CM.Common;
using Newtonsoft.Json;

namespace DatalayerFs.Backup.Scheduler.Storage
{
    public class BackupTarget
    {
        [JsonProperty("orgId")]
        public uint OrgId { get; set; }

        [JsonProperty("repId")]
        public RepId RepId { get; set; }

        [JsonProperty("isInProgress")]
        public bool IsInProgress { get; set; }
    }
}
