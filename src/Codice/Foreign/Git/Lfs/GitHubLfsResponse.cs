/*
 * Holds the objects array parsed from a batch response body.
 */
using Newtonsoft.Json;

namespace Codice.Foreign.Git.Lfs
{
    public class GitHubLfsResponse
    {
        [JsonProperty("objects")]
        public BlobResponse[] Objects;
    }
}
