/*
 * Carries a merge-to result as JSON: a status written by StringEnumConverter as its enum name
 * rather than its number, a message, a changeset number, and MergeToXlinkChangeset entries pairing
 * a repository name with a changeset id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server.Devops
{
    public class MergeToResponse
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public MergeToResultStatus Status { get; set; }
        public string Message { get; set; }
        public int ChangesetNumber { get; set; }

        public List<MergeToXlinkChangeset> XlinkChangesets { get; set; }
    }

    public class MergeToXlinkChangeset
    {
        public string RepositoryName;
        public int ChangesetId;
    }
}
