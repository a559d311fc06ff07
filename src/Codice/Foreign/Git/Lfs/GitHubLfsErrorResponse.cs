using Newtonsoft.Json;

namespace Codice.Foreign.Git.Lfs
{
    /// <summary>
    /// JSON error body of a Git LFS server; only its message is read.
    /// </summary>
    public class GitHubLfsErrorResponse
    {
        [JsonProperty("message")]
        public string Message;
    }
}
