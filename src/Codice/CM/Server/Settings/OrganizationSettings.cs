/*
 * Defines the JSON shape of per-organization settings: a version number plus merge-request
 * options. Hiding branches after merge has a default value and an ordered list of
 * repository-pattern overrides.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace Codice.CM.Server.Settings
{
    public class OrganizationSettings
    {
        [JsonProperty("version")]
        public int Version { get; set; } = 1;

        [JsonProperty("mergeRequest")]
        public MergeRequestSettings MergeRequest { get; set; }

        public class MergeRequestSettings
        {
            [JsonProperty("hideBranchAfterMerge")]
            public HideBranchAfterMergeSettings HideBranchAfterMerge { get; set; }

            public class HideBranchAfterMergeSettings
            {
                [JsonProperty("defaultValue")]
                public bool DefaultValue { get; set; }

                [JsonProperty("repositories")]
                public List<RepositoryEntry> Repositories { get; set; }

                public class RepositoryEntry
                {
                    [JsonProperty("repositoryPattern")]
                    public string RepositoryPattern { get; set; }

                    [JsonProperty("value")]
                    public bool Value { get; set; }
                }
            }
        }
    }
}
