using System.Collections.Generic;

using Newtonsoft.Json;

namespace Codice.Foreign.Git.Lfs
{
    /// <summary>
    /// Output of "git-lfs-authenticate" run over SSH: the LFS endpoint, the headers to send to
    /// it (Authorization among them) and how many seconds they stay valid.
    /// </summary>
    public class GitHubSshLfsAuthenticateResponse
    {
        [JsonProperty("href")]
        public string Href;

        [JsonProperty("header")]
        public Dictionary<string, string> Headers;

        [JsonProperty("expires_in")]
        public int ExpiresIn;
    }
}
